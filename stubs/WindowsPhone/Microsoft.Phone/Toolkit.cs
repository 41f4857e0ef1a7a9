// Stand-in for the Silverlight for Windows Phone Toolkit (no rendering): tiles, wrap panel, toggle switch, pickers, context menus.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Microsoft.Phone.Controls
{
    public class HubTile : Control
    {
        public string Title { get; set; }
        public ImageSource Source { get; set; }
        public string GroupTag { get; set; }

        public bool IsFrozen
        {
            get { return GroupTag != null && HubTileService.FrozenGroups.Contains(GroupTag); }
        }
    }

    // Freezing stops the animation of every tile of a group; here it is only remembered.
    public static class HubTileService
    {
        internal static readonly HashSet<string> FrozenGroups = new HashSet<string>();

        public static void FreezeGroup(string group)
        {
            FrozenGroups.Add(group);
        }

        public static void UnfreezeGroup(string group)
        {
            FrozenGroups.Remove(group);
        }
    }

    public class WrapPanel : Panel
    {
    }

    // A toggle: the host's PerformClick flips IsChecked (Checked/Unchecked) and raises Click.
    public class ToggleSwitch : ToggleButton
    {
        public object Header { get; set; }
    }

    // Like the phone's picker, it always has a selection once it has items.
    public class ListPicker : Selector
    {
        public object Header { get; set; }

        internal override void Inserted(int index, object item)
        {
            base.Inserted(index, item);
            if (SelectedIndex < 0)
            {
                SelectedIndex = 0;
            }
        }
    }

    public class DateTimeValueChangedEventArgs : EventArgs
    {
        public DateTimeValueChangedEventArgs(DateTime? oldDateTime, DateTime? newDateTime)
        {
            OldDateTime = oldDateTime;
            NewDateTime = newDateTime;
        }

        public DateTime? OldDateTime { get; }
        public DateTime? NewDateTime { get; }
    }

    public class DatePicker : Control
    {
        private DateTime? value;

        public object Header { get; set; }

        public DateTime? Value
        {
            get { return value; }
            set
            {
                if (this.value == value)
                {
                    return;
                }
                DateTime? old = this.value;
                this.value = value;
                ValueChanged?.Invoke(this, new DateTimeValueChangedEventArgs(old, value));
            }
        }

        public event EventHandler<DateTimeValueChangedEventArgs> ValueChanged;
    }

    public static class ContextMenuService
    {
        private static readonly ConditionalWeakTable<DependencyObject, ContextMenu> menus = new ConditionalWeakTable<DependencyObject, ContextMenu>();

        // The menu becomes a logical child of the element (its DataContext, its Loaded).
        public static void SetContextMenu(DependencyObject element, ContextMenu value)
        {
            ContextMenu old = GetContextMenu(element);
            if (old != null)
            {
                old.Parent = null;
            }
            menus.Remove(element);
            if (value != null)
            {
                menus.Add(element, value);
                value.Parent = element;
            }
        }

        public static ContextMenu GetContextMenu(DependencyObject element)
        {
            ContextMenu menu;
            return menus.TryGetValue(element, out menu) ? menu : null;
        }
    }

    public class ContextMenu : ItemsControl
    {
    }

    public class MenuItem : ButtonBase
    {
        public object Header { get; set; }
    }
}
