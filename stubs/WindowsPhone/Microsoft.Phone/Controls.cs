// Stand-in for Microsoft.Phone.Controls (no rendering): page orientations, Pivot, PivotItem and a WebBrowser without network.
using System;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Microsoft.Phone.Controls
{
    public enum SupportedPageOrientation
    {
        Portrait,
        Landscape,
        PortraitOrLandscape
    }

    public enum PageOrientation
    {
        Portrait,
        Landscape
    }

    // Shows its first item once loaded (raising SelectionChanged, after the page's fields are set).
    public class Pivot : Selector
    {
        public Pivot()
        {
            Loaded += (sender, e) =>
            {
                if (SelectedIndex < 0 && Items.Count > 0)
                {
                    SelectedIndex = 0;
                }
            };
        }

        public object Title { get; set; }
    }

    public class PivotItem : ContentControl
    {
        public object Header { get; set; }
    }

    // Keeps what it was told to show; loads nothing.
    public class WebBrowser : Control
    {
        public Uri Source { get; private set; }
        public string Html { get; private set; }

        public void Navigate(Uri uri)
        {
            Source = uri;
            Html = null;
        }

        public void NavigateToString(string html)
        {
            Source = null;
            Html = html;
        }
    }
}
