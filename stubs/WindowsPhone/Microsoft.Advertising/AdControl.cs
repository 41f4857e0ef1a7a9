// Stand-in for Microsoft Advertising's AdControl: keeps its properties, shows and fetches no ads.
using System.Windows;

namespace Microsoft.Advertising.Mobile.UI
{
    public class AdControl : FrameworkElement
    {
        public string AdUnitId { get; set; }
        public string ApplicationId { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }
}
