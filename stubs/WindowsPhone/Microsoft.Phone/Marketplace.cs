// Stand-in for Microsoft.Phone.Marketplace: the app is never paid for here, so it is always a trial.
namespace Microsoft.Phone.Marketplace
{
    public sealed class LicenseInformation
    {
        public bool IsTrial()
        {
            return true;
        }
    }
}
