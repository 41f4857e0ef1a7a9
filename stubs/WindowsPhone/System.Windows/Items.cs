// Stand-in for Silverlight's item controls: one container per item (from Items or ItemsSource; made while the control is loaded, as layout makes them), selection, no virtualization.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;

namespace System.Windows.Controls
{
    // The items of an ItemsControl; read-only from outside while ItemsSource is set.
    public sealed class ItemCollection : Collection<object>
    {
        private readonly ItemsControl owner;
        internal bool FromSource;

        internal ItemCollection(ItemsControl owner)
        {
            this.owner = owner;
        }

        private void Check()
        {
            if (owner.ItemsSource != null && !FromSource)
            {
                throw new InvalidOperationException("Operation not supported while ItemsSource is in use.");
            }
        }

        protected override void InsertItem(int index, object item)
        {
            Check();
            base.InsertItem(index, item);
            owner.Inserted(index, item);
        }

        protected override void RemoveItem(int index)
        {
            Check();
            object item = this[index];
            base.RemoveItem(index);
            owner.Removed(index, item);
        }

        protected override void SetItem(int index, object item)
        {
            RemoveItem(index);
            InsertItem(index, item);
        }

        protected override void ClearItems()
        {
            Check();
            while (Count > 0)
            {
                RemoveItem(Count - 1);
            }
        }
    }

    public class ItemsControl : Control
    {
        private readonly List<UIElement> containers = new List<UIElement>();
        private IEnumerable itemsSource;
        private DataTemplate itemTemplate;

        public ItemsControl()
        {
            Items = new ItemCollection(this);
        }

        public ItemCollection Items { get; }
        /// <summary>
        /// Stored but never used: containers become direct logical children of the control, whereas
        /// Silverlight builds a panel from ItemsPanel and places the containers in it.
        /// </summary>
        public ItemsPanelTemplate ItemsPanel { get; set; }

        public DataTemplate ItemTemplate
        {
            get { return itemTemplate; }
            set
            {
                itemTemplate = value;
                for (int i = 0; i < containers.Count; i++)
                {
                    if (containers[i] == null)
                    {
                        continue;
                    }
                    containers[i].SetParent(null);
                    containers[i] = Container(Items[i]);
                }
            }
        }

        public IEnumerable ItemsSource
        {
            get { return itemsSource; }
            set
            {
                if (itemsSource is INotifyCollectionChanged old)
                {
                    old.CollectionChanged -= SourceChanged;
                }
                itemsSource = value;
                if (value is INotifyCollectionChanged now)
                {
                    now.CollectionChanged += SourceChanged;
                }
                Refill();
            }
        }

        private void Refill()
        {
            Items.FromSource = true;
            Items.Clear();
            if (itemsSource != null)
            {
                foreach (object o in itemsSource.Cast<object>().ToList())
                {
                    Items.Add(o);
                }
            }
            Items.FromSource = false;
        }

        private void SourceChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            Items.FromSource = true;
            if (e.Action == NotifyCollectionChangedAction.Add && e.NewStartingIndex >= 0)
            {
                for (int i = 0; i < e.NewItems.Count; i++)
                {
                    Items.Insert(e.NewStartingIndex + i, e.NewItems[i]);
                }
            }
            else if (e.Action == NotifyCollectionChangedAction.Remove && e.OldStartingIndex >= 0)
            {
                for (int i = 0; i < e.OldItems.Count; i++)
                {
                    Items.RemoveAt(e.OldStartingIndex);
                }
            }
            else
            {
                Refill();
            }
            Items.FromSource = false;
        }

        // A UIElement item is its own container; else the template's content with the item as DataContext; else a TextBlock.
        private UIElement Container(object item)
        {
            // No item container type is used: a Silverlight ListBox wraps each data item in a
            // ListBoxItem that holds the templated content, while here the template's root itself
            // becomes the child.
            UIElement c = item as UIElement;
            if (c == null)
            {
                c = itemTemplate == null ? null : itemTemplate.LoadContent() as UIElement;
                if (c == null)
                {
                    c = new TextBlock { Text = item == null ? "" : item.ToString() };
                }
                ((FrameworkElement)c).DataContext = item;
            }
            c.SetParent(this);
            return c;
        }

        // A UIElement item is a child at once; a data item gets its container once the control is loaded.
        internal virtual void Inserted(int index, object item)
        {
            containers.Insert(index, item is UIElement || IsLoaded ? Container(item) : null);
        }

        internal override void OnLoading()
        {
            for (int i = 0; i < containers.Count; i++)
            {
                containers[i] = containers[i] ?? Container(Items[i]);
            }
        }

        internal virtual void Removed(int index, object item)
        {
            UIElement c = containers[index];
            containers.RemoveAt(index);
            c?.SetParent(null);
        }

        protected internal override IEnumerable<DependencyObject> LogicalChildren
        {
            get { return containers.Where(c => c != null); }
        }
    }

    public class SelectionChangedEventArgs : RoutedEventArgs
    {
        public SelectionChangedEventArgs(IList removedItems, IList addedItems)
        {
            RemovedItems = removedItems;
            AddedItems = addedItems;
        }

        public IList RemovedItems { get; }
        public IList AddedItems { get; }
    }

    public delegate void SelectionChangedEventHandler(object sender, SelectionChangedEventArgs e);
}

namespace System.Windows.Controls.Primitives
{
    // SelectedIndex and SelectedItem follow each other; a change raises SelectionChanged.
    public abstract class Selector : ItemsControl
    {
        private int selectedIndex = -1;

        public event SelectionChangedEventHandler SelectionChanged;

        public int SelectedIndex
        {
            get { return selectedIndex; }
            set
            {
                if (value < -1 || value >= Items.Count)
                {
                    throw new ArgumentOutOfRangeException("value");
                }
                Select(value);
            }
        }

        public object SelectedItem
        {
            get { return selectedIndex < 0 ? null : Items[selectedIndex]; }
            set { Select(Items.IndexOf(value)); }
        }

        private void Select(int index)
        {
            if (index == selectedIndex)
            {
                return;
            }
            object old = SelectedItem;
            selectedIndex = index;
            SelectionChanged?.Invoke(this, new SelectionChangedEventArgs(
                old == null ? new object[0] : new[] { old }, index < 0 ? new object[0] : new[] { Items[index] }) { OriginalSource = this });
        }

        internal override void Inserted(int index, object item)
        {
            base.Inserted(index, item);
            if (selectedIndex >= index)
            {
                selectedIndex++;
            }
        }

        internal override void Removed(int index, object item)
        {
            base.Removed(index, item);
            if (selectedIndex > index)
            {
                selectedIndex--;
            }
            else if (selectedIndex == index)
            {
                selectedIndex = -1;
                SelectionChanged?.Invoke(this, new SelectionChangedEventArgs(new[] { item }, new object[0]) { OriginalSource = this });
            }
        }
    }
}

namespace System.Windows.Controls
{
    public class ListBox : System.Windows.Controls.Primitives.Selector
    {
        /// <summary>
        /// Empty here, so nothing scrolls, whereas Silverlight's ScrollIntoView scrolls the list
        /// until the item's container is shown.
        /// </summary>
        public void ScrollIntoView(object item)
        {
        }
    }
}
