// Stand-in for Silverlight's System.Net.HttpUtility: %-escapes (a space is %20), so Uri-unescaping the query string gives the text back.
namespace System.Net
{
    public static class HttpUtility
    {
        public static string UrlEncode(string url)
        {
            return url == null ? null : Uri.EscapeDataString(url);
        }
    }
}
