// Stand-in for Silverlight's System.Windows element tree (no rendering): parents, logical children, DataContext, Loaded, gestures.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Phone.Controls;

namespace System.Windows
{
    public class DependencyObject
    {
        public Dispatcher Dispatcher
        {
            get { return Deployment.Current.Dispatcher; }
        }

        protected internal virtual IEnumerable<DependencyObject> LogicalChildren
        {
            get { return Enumerable.Empty<DependencyObject>(); }
        }

        // The logical children plus the context menu attached by ContextMenuService: what every tree walk visits.
        internal IEnumerable<DependencyObject> AllChildren
        {
            get
            {
                DependencyObject menu = ContextMenuService.GetContextMenu(this);
                return menu == null ? LogicalChildren : LogicalChildren.Concat(new[] { menu });
            }
        }
    }

    public class UIElement : DependencyObject
    {
        private DependencyObject parent;

        public Visibility Visibility { get; set; }
        public double Opacity { get; set; } = 1;
        public bool IsHitTestVisible { get; set; } = true;

        public Size RenderSize
        {
            get
            {
                FrameworkElement fe = this as FrameworkElement;
                return fe == null ? new Size() : new Size(fe.ActualWidth, fe.ActualHeight);
            }
        }

        public event EventHandler<GestureEventArgs> Tap;
        public event EventHandler<GestureEventArgs> DoubleTap;
        public event MouseEventHandler MouseEnter;
        public event MouseEventHandler MouseLeave;

        internal DependencyObject ParentObject
        {
            get { return parent; }
        }

        // Every Children/Content/Child/Items setter calls this.
        internal void SetParent(DependencyObject value)
        {
            if (parent == value)
            {
                return;
            }
            parent = value;
            FrameworkElement fe = this as FrameworkElement;
            if (fe == null)
            {
                return;
            }
            if (value == null)
            {
                fe.ResetLoaded();
            }
            if (!fe.HasOwnDataContext)
            {
                fe.OnEffectiveDataContextChanged();
            }
            FrameworkElement p = value as FrameworkElement;
            if (p != null && p.IsLoaded && p.LoadsChildren)
            {
                fe.RaiseLoaded();
            }
        }

        protected internal virtual Point GetChildOffset(UIElement child)
        {
            return new Point();
        }

        internal Point AbsolutePosition
        {
            get
            {
                double x = 0, y = 0;
                UIElement e = this;
                UIElement p = e.parent as UIElement;
                while (p != null)
                {
                    Point o = p.GetChildOffset(e);
                    x += o.X;
                    y += o.Y;
                    e = p;
                    p = e.parent as UIElement;
                }
                return new Point(x, y);
            }
        }

        /// <summary>
        /// Only GetChildOffset is summed along the parents, and it is zero except inside a
        /// ScrollViewer, so margins, alignment and panel arrangement add nothing; Silverlight's
        /// transform reflects arranged positions and any render transforms.
        /// </summary>
        public GeneralTransform TransformToVisual(UIElement visual)
        {
            Point a = AbsolutePosition;
            Point b = visual == null ? new Point() : visual.AbsolutePosition;
            return new Translation(a.X - b.X, a.Y - b.Y);
        }

        /// <summary>
        /// Empty here, since every size and position is computed when read; Silverlight's
        /// UpdateLayout measures and arranges the tree synchronously.
        /// </summary>
        public void UpdateLayout()
        {
        }

        // Host: a tap at position (relative to this element); bubbles up the parents until handled.
        public void RaiseTap(Point position)
        {
            Raise(new GestureEventArgs(this, position), false);
        }

        public void RaiseDoubleTap(Point position)
        {
            Raise(new GestureEventArgs(this, position), true);
        }

        private void Raise(GestureEventArgs e, bool dbl)
        {
            // Bubbling ignores Visibility and IsHitTestVisible, so a collapsed or non-hit-testable
            // element still gets the gesture if the host raises it there; Silverlight never
            // delivers a tap to such elements.
            for (UIElement el = this; el != null && !e.Handled; el = el.parent as UIElement)
            {
                EventHandler<GestureEventArgs> h = dbl ? el.DoubleTap : el.Tap;
                if (h != null)
                {
                    h(el, e);
                }
            }
        }
    }

    public class FrameworkElement : UIElement
    {
        private object dataContext;
        private ResourceDictionary resources;

        public string Name { get; set; }
        public double Width { get; set; } = double.NaN;
        public double Height { get; set; } = double.NaN;
        public Thickness Margin { get; set; }
        public HorizontalAlignment HorizontalAlignment { get; set; } = HorizontalAlignment.Stretch;
        public VerticalAlignment VerticalAlignment { get; set; } = VerticalAlignment.Stretch;
        public object Tag { get; set; }
        public Style Style { get; set; }
        internal Dictionary<string, object> NameScope;
        internal bool IsLoaded;
        internal bool HasOwnDataContext;

        // Width/Height, else stretched over a parent that stretches its children (a 480x800 frame down), else 0.
        public virtual double ActualWidth
        {
            // No content is measured: an element without a Width that its parent does not stretch
            // reads 0 whatever it holds, whereas Silverlight reports the size that layout measured
            // and arranged, and 0 before the first layout.
            get
            {
                FrameworkElement p = Parent as FrameworkElement;
                return !double.IsNaN(Width) ? Width : p != null && p.StretchesChildren && HorizontalAlignment == HorizontalAlignment.Stretch
                    ? Math.Max(0, p.ActualWidth - Margin.Left - Margin.Right) : 0;
            }
        }

        public virtual double ActualHeight
        {
            get
            {
                FrameworkElement p = Parent as FrameworkElement;
                return !double.IsNaN(Height) ? Height : p != null && p.StretchesChildren && VerticalAlignment == VerticalAlignment.Stretch
                    ? Math.Max(0, p.ActualHeight - Margin.Top - Margin.Bottom) : 0;
            }
        }

        internal virtual bool StretchesChildren
        {
            get { return false; }
        }

        public ResourceDictionary Resources
        {
            get { return resources ?? (resources = new ResourceDictionary()); }
            set { resources = value; }
        }

        public DependencyObject Parent
        {
            get { return ParentObject; }
            internal set { SetParent(value); }
        }

        public object DataContext
        {
            get
            {
                if (HasOwnDataContext)
                {
                    return dataContext;
                }
                FrameworkElement p = Parent as FrameworkElement;
                return p == null ? null : p.DataContext;
            }
            set
            {
                dataContext = value;
                HasOwnDataContext = true;
                OnEffectiveDataContextChanged();
            }
        }

        internal event EventHandler EffectiveDataContextChanged;

        public event RoutedEventHandler Loaded;
        public event SizeChangedEventHandler SizeChanged;

        internal void OnEffectiveDataContextChanged()
        {
            EffectiveDataContextChanged?.Invoke(this, EventArgs.Empty);
            foreach (FrameworkElement c in AllChildren.OfType<FrameworkElement>().ToList())
            {
                if (!c.HasOwnDataContext)
                {
                    c.OnEffectiveDataContextChanged();
                }
            }
        }

        public object FindName(string name)
        {
            for (FrameworkElement e = this; e != null; e = e.Parent as FrameworkElement)
            {
                if (e.NameScope != null)
                {
                    object o;
                    return e.NameScope.TryGetValue(name, out o) ? o : null;
                }
            }
            return null;
        }

        // False while the children are not shown (a closed Popup).
        internal virtual bool LoadsChildren
        {
            get { return true; }
        }

        // Before its children load (an ItemsControl makes its containers here).
        internal virtual void OnLoading()
        {
        }

        // Host: raises Loaded on the descendants, then on this element (once per element until it is removed).
        public void RaiseLoaded()
        {
            if (IsLoaded)
            {
                return;
            }
            IsLoaded = true;
            OnLoading();
            if (LoadsChildren)
            {
                foreach (FrameworkElement c in AllChildren.OfType<FrameworkElement>().ToList())
                {
                    c.RaiseLoaded();
                }
            }
            Loaded?.Invoke(this, new RoutedEventArgs { OriginalSource = this });
        }

        internal void ResetLoaded()
        {
            IsLoaded = false;
            foreach (FrameworkElement c in AllChildren.OfType<FrameworkElement>())
            {
                c.ResetLoaded();
            }
        }
    }

    public enum Visibility
    {
        Visible,
        Collapsed
    }

    public enum HorizontalAlignment
    {
        Left,
        Center,
        Right,
        Stretch
    }

    public enum VerticalAlignment
    {
        Top,
        Center,
        Bottom,
        Stretch
    }

    public enum TextWrapping
    {
        NoWrap,
        Wrap
    }

    public enum TextTrimming
    {
        None,
        WordEllipsis
    }

    public struct Point
    {
        public Point(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }
        public double Y { get; set; }

        public override string ToString()
        {
            return X + "," + Y;
        }
    }

    public struct Size
    {
        public Size(double width, double height)
        {
            Width = width;
            Height = height;
        }

        public double Width { get; set; }
        public double Height { get; set; }
    }

    public struct Thickness
    {
        public Thickness(double uniform) : this(uniform, uniform, uniform, uniform)
        {
        }

        public Thickness(double left, double top, double right, double bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public double Left { get; set; }
        public double Top { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }
    }

    public enum GridUnitType
    {
        Auto,
        Pixel,
        Star
    }

    public struct GridLength
    {
        public GridLength(double pixels) : this(pixels, GridUnitType.Pixel)
        {
        }

        public GridLength(double value, GridUnitType type)
        {
            Value = value;
            GridUnitType = type;
        }

        public static GridLength Auto
        {
            get { return new GridLength(1, GridUnitType.Auto); }
        }

        public double Value { get; }
        public GridUnitType GridUnitType { get; }
    }

    public class RoutedEventArgs : EventArgs
    {
        public object OriginalSource { get; set; }
    }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public class RoutedPropertyChangedEventArgs<T> : RoutedEventArgs
    {
        public RoutedPropertyChangedEventArgs(T oldValue, T newValue)
        {
            OldValue = oldValue;
            NewValue = newValue;
        }

        public T OldValue { get; }
        public T NewValue { get; }
    }

    public delegate void RoutedPropertyChangedEventHandler<T>(object sender, RoutedPropertyChangedEventArgs<T> e);

    public class SizeChangedEventArgs : RoutedEventArgs
    {
        public SizeChangedEventArgs(Size previous, Size now)
        {
            PreviousSize = previous;
            NewSize = now;
        }

        public Size PreviousSize { get; }
        public Size NewSize { get; }
    }

    public delegate void SizeChangedEventHandler(object sender, SizeChangedEventArgs e);
}
