// Stand-in for Silverlight's System.Windows.Controls (no rendering): controls keep their state and raise events when the host acts.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace System.Windows.Controls
{
    public class Control : FrameworkElement
    {
        public bool IsEnabled { get; set; } = true;
        public FontFamily FontFamily { get; set; }
        public double FontSize { get; set; }
        public Brush Foreground { get; set; }
        public Brush Background { get; set; }
        public Thickness BorderThickness { get; set; }

        /// <summary>
        /// Returns IsEnabled and moves no focus, raising no focus events; Silverlight's Focus also
        /// returns false for a control that is not visible or not in the visual tree, and on
        /// success it moves the keyboard focus.
        /// </summary>
        public bool Focus()
        {
            return IsEnabled;
        }
    }

    public class ContentControl : Control
    {
        private object content;

        internal override bool StretchesChildren
        {
            get { return !(this is ScrollViewer); }
        }

        public object Content
        {
            get { return content; }
            set
            {
                (content as UIElement)?.SetParent(null);
                content = value;
                (value as UIElement)?.SetParent(this);
            }
        }

        protected internal override IEnumerable<DependencyObject> LogicalChildren
        {
            get { return content is UIElement ? new[] { (DependencyObject)content } : Enumerable.Empty<DependencyObject>(); }
        }
    }

    public class UserControl : Control
    {
        private UIElement content;

        internal override bool StretchesChildren
        {
            get { return true; }
        }

        public UIElement Content
        {
            get { return content; }
            set
            {
                content?.SetParent(null);
                content = value;
                value?.SetParent(this);
            }
        }

        protected internal override IEnumerable<DependencyObject> LogicalChildren
        {
            get { return content == null ? Enumerable.Empty<DependencyObject>() : new DependencyObject[] { content }; }
        }
    }

    // The children of a panel (or a map): adding sets the child's Parent, removing clears it.
    public class UIElementCollection : IList<UIElement>
    {
        private readonly List<UIElement> items = new List<UIElement>();
        private readonly DependencyObject owner;

        public UIElementCollection(DependencyObject owner)
        {
            this.owner = owner;
        }

        public int Count
        {
            get { return items.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public UIElement this[int index]
        {
            get { return items[index]; }
            set
            {
                items[index].SetParent(null);
                items[index] = value;
                value.SetParent(owner);
            }
        }

        public void Add(UIElement item)
        {
            Insert(items.Count, item);
        }

        public void Insert(int index, UIElement item)
        {
            if (item.ParentObject != null)
            {
                throw new InvalidOperationException("Element is already the child of another element.");
            }
            items.Insert(index, item);
            item.SetParent(owner);
        }

        public bool Remove(UIElement item)
        {
            if (!items.Remove(item))
            {
                return false;
            }
            item.SetParent(null);
            return true;
        }

        public void RemoveAt(int index)
        {
            Remove(items[index]);
        }

        public void Clear()
        {
            foreach (UIElement e in items.ToList())
            {
                Remove(e);
            }
        }

        public bool Contains(UIElement item)
        {
            return items.Contains(item);
        }

        public int IndexOf(UIElement item)
        {
            return items.IndexOf(item);
        }

        public void CopyTo(UIElement[] array, int arrayIndex)
        {
            items.CopyTo(array, arrayIndex);
        }

        public IEnumerator<UIElement> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return items.GetEnumerator();
        }
    }

    public abstract class Panel : FrameworkElement
    {
        protected Panel()
        {
            Children = new UIElementCollection(this);
        }

        public UIElementCollection Children { get; }
        public Brush Background { get; set; }

        protected internal override IEnumerable<DependencyObject> LogicalChildren
        {
            get { return Children; }
        }
    }

    public class RowDefinition
    {
        public GridLength Height { get; set; } = new GridLength(1, GridUnitType.Star);
    }

    public class ColumnDefinition
    {
        public GridLength Width { get; set; } = new GridLength(1, GridUnitType.Star);
    }

    public class Grid : Panel
    {
        public List<RowDefinition> RowDefinitions { get; } = new List<RowDefinition>();
        public List<ColumnDefinition> ColumnDefinitions { get; } = new List<ColumnDefinition>();

        internal override bool StretchesChildren
        {
            get { return true; }
        }
    }

    public enum Orientation
    {
        Vertical,
        Horizontal
    }

    public class StackPanel : Panel
    {
        public Orientation Orientation { get; set; }
    }

    public class Border : FrameworkElement
    {
        private UIElement child;

        public Brush Background { get; set; }

        internal override bool StretchesChildren
        {
            get { return true; }
        }

        public UIElement Child
        {
            get { return child; }
            set
            {
                child?.SetParent(null);
                child = value;
                value?.SetParent(this);
            }
        }

        protected internal override IEnumerable<DependencyObject> LogicalChildren
        {
            get { return child == null ? Enumerable.Empty<DependencyObject>() : new DependencyObject[] { child }; }
        }
    }

    public enum ScrollBarVisibility
    {
        Disabled,
        Auto,
        Hidden,
        Visible
    }

    // Offsets are clamped to the content's size beyond the viewport (the ScrollViewer's own size).
    public class ScrollViewer : ContentControl
    {
        public ScrollBarVisibility HorizontalScrollBarVisibility { get; set; } = ScrollBarVisibility.Disabled;
        public ScrollBarVisibility VerticalScrollBarVisibility { get; set; } = ScrollBarVisibility.Visible;
        private double horizontal, vertical;

        // Layout keeps the offsets within the content's extent (e.g. after the content shrinks).
        public double HorizontalOffset
        {
            get { return Math.Max(0, Math.Min(horizontal, (Content is FrameworkElement fe ? fe.ActualWidth : 0) - ViewportWidth)); }
        }

        public double VerticalOffset
        {
            get { return Math.Max(0, Math.Min(vertical, (Content is FrameworkElement fe ? fe.ActualHeight : 0) - ViewportHeight)); }
        }

        public double ViewportWidth
        {
            get { return ActualWidth; }
        }

        public double ViewportHeight
        {
            get { return ActualHeight; }
        }

        // The content moves against the scroll offsets.
        protected internal override Point GetChildOffset(UIElement child)
        {
            return new Point(-HorizontalOffset, -VerticalOffset);
        }

        public void ScrollToHorizontalOffset(double offset)
        {
            // The offset is stored and clamped at once, so HorizontalOffset reads the new value
            // straight away; Silverlight applies a requested scroll offset on the next layout
            // pass.
            horizontal = offset;
            horizontal = HorizontalOffset;
        }

        public void ScrollToVerticalOffset(double offset)
        {
            vertical = offset;
            vertical = VerticalOffset;
        }
    }

    public class TextBlock : FrameworkElement
    {
        public string Text { get; set; } = "";
        public TextWrapping TextWrapping { get; set; }
        public TextTrimming TextTrimming { get; set; }
        public Brush Foreground { get; set; }
    }

    public class TextChangedEventArgs : RoutedEventArgs
    {
    }

    public delegate void TextChangedEventHandler(object sender, TextChangedEventArgs e);

    public class TextBox : Control
    {
        private string text = "";

        public InputScope InputScope { get; set; }

        public string Text
        {
            get { return text; }
            set
            {
                value = value ?? "";
                if (value == text)
                {
                    return;
                }
                text = value;
                TextChanged?.Invoke(this, new TextChangedEventArgs { OriginalSource = this });
            }
        }

        public event TextChangedEventHandler TextChanged;
        public event RoutedEventHandler LostFocus;
        public event KeyEventHandler KeyDown;

        /// <summary>
        /// Empty here, so no selection is kept or changed, whereas Silverlight's SelectAll selects
        /// the whole text.
        /// </summary>
        public void SelectAll()
        {
        }

        // Host: the text box loses the focus.
        public void RaiseLostFocus()
        {
            LostFocus?.Invoke(this, new RoutedEventArgs { OriginalSource = this });
        }

        // Host: a key is pressed; returns whether a handler marked it handled (then it is not typed).
        public bool RaiseKeyDown(Key key)
        {
            KeyEventArgs e = new KeyEventArgs(key) { OriginalSource = this };
            KeyDown?.Invoke(this, e);
            return e.Handled;
        }
    }

    public class Button : System.Windows.Controls.Primitives.ButtonBase
    {
    }

    public class Image : FrameworkElement
    {
        private ImageSource source;

        public Stretch Stretch { get; set; } = Stretch.Uniform;

        public ImageSource Source
        {
            get { return source; }
            set
            {
                source = value;
                if (value is BitmapImage)
                {
                    // ImageOpened is raised for any BitmapImage on the next dispatcher turn
                    // without anything being loaded; Silverlight raises it only once the image has
                    // been downloaded and decoded, and raises ImageFailed instead when that fails.
                    Dispatcher.BeginInvoke(() =>
                    {
                        if (source == value)
                        {
                            ImageOpened?.Invoke(this, new RoutedEventArgs { OriginalSource = this });
                        }
                    });
                }
            }
        }

        public event EventHandler<RoutedEventArgs> ImageOpened;

        // Without a Width/Height the image takes its bitmap's pixel size.
        public override double ActualWidth
        {
            get { return double.IsNaN(Width) && source is BitmapSource b ? b.PixelWidth : base.ActualWidth; }
        }

        public override double ActualHeight
        {
            get { return double.IsNaN(Height) && source is BitmapSource b ? b.PixelHeight : base.ActualHeight; }
        }
    }
}
