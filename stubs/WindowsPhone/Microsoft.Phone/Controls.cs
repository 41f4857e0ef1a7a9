// Stand-in for Microsoft.Phone.Controls (no rendering): page orientations, Pivot, PivotItem and a WebBrowser without network.
using System;
using System.Windows;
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

    // Shows its first item once loaded (raising SelectionChanged, after the page's fields are set); only the shown item's content is loaded.
    public class Pivot : Selector
    {
        public Pivot()
        {
            SelectionChanged += (sender, e) =>
            {
                if (IsLoaded && SelectedItem is PivotItem p)
                {
                    (p.Content as FrameworkElement)?.RaiseLoaded();
                }
            };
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

        internal override bool LoadsChildren
        {
            get { return !(Parent is Pivot p) || p.SelectedItem == this; }
        }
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
