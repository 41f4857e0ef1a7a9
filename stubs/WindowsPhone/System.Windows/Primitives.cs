// Stand-in for Silverlight's System.Windows.Controls.Primitives and the toggles: buttons, toggles, radio groups, ranges, popups.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace System.Windows.Controls.Primitives
{
    public abstract class ButtonBase : ContentControl
    {
        public event RoutedEventHandler Click;

        // Host: the user clicks the button (nothing happens while it is disabled).
        public virtual void PerformClick()
        {
            if (IsEnabled)
            {
                OnClick();
            }
        }

        protected void OnClick()
        {
            Click?.Invoke(this, new RoutedEventArgs { OriginalSource = this });
        }
    }

    public class ToggleButton : ButtonBase
    {
        private bool? isChecked = false;

        public bool? IsChecked
        {
            get { return isChecked; }
            set
            {
                if (isChecked == value)
                {
                    return;
                }
                isChecked = value;
                OnToggled();
                // Setting null raises neither Checked nor Unchecked here, unlike Silverlight,
                // which raises Indeterminate.
                if (value == true)
                {
                    Checked?.Invoke(this, new RoutedEventArgs { OriginalSource = this });
                }
                else if (value == false)
                {
                    Unchecked?.Invoke(this, new RoutedEventArgs { OriginalSource = this });
                }
            }
        }

        public event RoutedEventHandler Checked;
        public event RoutedEventHandler Unchecked;

        internal virtual void OnToggled()
        {
        }

        public override void PerformClick()
        {
            if (IsEnabled)
            {
                // This stub has no IsThreeState, so a click only switches between true and false,
                // and a radio button is only checked. Unlike a three-state Silverlight
                // ToggleButton, a click never gives null.
                IsChecked = this is RadioButton ? true : IsChecked != true;
                OnClick();
            }
        }
    }

    public abstract class RangeBase : Control
    {
        private double minimum, maximum = 1, value, requested;

        public double SmallChange { get; set; } = 0.1;
        public double LargeChange { get; set; } = 1;

        public double Minimum
        {
            get { return minimum; }
            set
            {
                minimum = value;
                maximum = Math.Max(maximum, value);
                Coerce();
            }
        }

        public double Maximum
        {
            get { return maximum; }
            set
            {
                maximum = Math.Max(minimum, value);
                Coerce();
            }
        }

        // Clamped to Minimum..Maximum; the value asked for is kept and comes back when the range widens, as in Silverlight; a change raises ValueChanged.
        public double Value
        {
            get { return value; }
            set
            {
                requested = value;
                Coerce();
            }
        }

        private void Coerce()
        {
            double old = value;
            value = Math.Max(minimum, Math.Min(maximum, requested));
            if (old != value)
            {
                ValueChanged?.Invoke(this, new RoutedPropertyChangedEventArgs<double>(old, value) { OriginalSource = this });
            }
        }

        public event RoutedPropertyChangedEventHandler<double> ValueChanged;
    }

    public class Popup : FrameworkElement
    {
        private static readonly List<Popup> open = new List<Popup>();
        private UIElement child;
        private bool isOpen;

        // Host: the popups now shown, in the order they were opened.
        public static IReadOnlyList<Popup> OpenPopups
        {
            get { return open; }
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

        // A new Application starts with no popup shown.
        internal static void Reset()
        {
            open.Clear();
        }

        public bool IsOpen
        {
            get { return isOpen; }
            set
            {
                if (isOpen == value)
                {
                    return;
                }
                isOpen = value;
                if (value)
                {
                    open.Add(this);
                    (child as FrameworkElement)?.RaiseLoaded();
                }
                else
                {
                    open.Remove(this);
                    (child as FrameworkElement)?.ResetLoaded();
                }
            }
        }

        internal override bool LoadsChildren
        {
            get { return isOpen; }
        }

        protected internal override IEnumerable<DependencyObject> LogicalChildren
        {
            get { return child == null ? Enumerable.Empty<DependencyObject>() : new DependencyObject[] { child }; }
        }
    }
}

namespace System.Windows.Controls
{
    public class CheckBox : ToggleButton
    {
    }

    // Checking one unchecks the others of its GroupName (no name: of its parent) under the same root.
    public class RadioButton : ToggleButton
    {
        public string GroupName { get; set; }

        internal override void OnToggled()
        {
            if (IsChecked != true)
            {
                return;
            }
            DependencyObject root = this;
            while ((root as UIElement)?.ParentObject != null)
            {
                root = ((UIElement)root).ParentObject;
            }
            foreach (RadioButton r in Descendants(root).OfType<RadioButton>().ToList())
            {
                bool same = GroupName == null ? r.GroupName == null && r.Parent == Parent : r.GroupName == GroupName;
                if (r != this && same)
                {
                    r.IsChecked = false;
                }
            }
        }

        private static IEnumerable<DependencyObject> Descendants(DependencyObject d)
        {
            yield return d;
            foreach (DependencyObject c in d.AllChildren)
            {
                foreach (DependencyObject x in Descendants(c))
                {
                    yield return x;
                }
            }
        }
    }

    public class Slider : RangeBase
    {
        public Slider()
        {
            Maximum = 10;
        }
    }
}
