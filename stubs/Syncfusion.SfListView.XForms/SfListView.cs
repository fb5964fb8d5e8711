// Stand-in for Syncfusion SfListView (paid, not served): a Xamarin.Forms Grid (as the real control is,
// so Grid.ColumnSpacing/RowSpacing set on it in XAML are valid) that draws nothing and holds one child
// view per item of ItemsSource, made from ItemTemplate, in item order.
// A platform stand-in feeds touches in through NotifyItemTapped / NotifyItemHolding.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using Xamarin.Forms;

namespace Syncfusion.ListView.XForms
{
    public class SfListView : Grid
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(
            nameof(ItemsSource), typeof(IEnumerable), typeof(SfListView), null,
            propertyChanged: (b, o, n) => ((SfListView)b).OnItemsSourceChanged((IEnumerable)o, (IEnumerable)n));

        public static readonly BindableProperty ItemTemplateProperty = BindableProperty.Create(
            nameof(ItemTemplate), typeof(DataTemplate), typeof(SfListView), null,
            propertyChanged: (b, o, n) => ((SfListView)b).Rebuild());

        public static readonly BindableProperty SelectedItemProperty = BindableProperty.Create(
            nameof(SelectedItem), typeof(object), typeof(SfListView), null, BindingMode.TwoWay);

        // The cells made by the template, parallel to Children; kept so their bindings stay alive.
        readonly List<Cell> cells = new List<Cell>();

        public IEnumerable ItemsSource
        {
            get => (IEnumerable)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public DataTemplate ItemTemplate
        {
            get => (DataTemplate)GetValue(ItemTemplateProperty);
            set => SetValue(ItemTemplateProperty, value);
        }

        public object SelectedItem
        {
            get => GetValue(SelectedItemProperty);
            set => SetValue(SelectedItemProperty, value);
        }

        public SelectionMode SelectionMode { get; set; } = SelectionMode.Single;
        public TouchGesture SelectionGesture { get; set; } = TouchGesture.Tap;
        public Color SelectionBackgroundColor { get; set; }
        public AutoFitMode AutoFitMode { get; set; }
        public Thickness ItemSpacing { get; set; }
        public LayoutBase LayoutManager { get; set; }

        public event EventHandler<ItemSelectionChangedEventArgs> SelectionChanged;
        public event EventHandler<ItemHoldingEventArgs> ItemHolding;

        /// <summary>A tap on the row or tile of itemData (called by the platform stand-in).</summary>
        public void NotifyItemTapped(object itemData)
        {
            if (!IsEnabled || SelectionMode == SelectionMode.None || SelectionGesture != TouchGesture.Tap)
                return;
            SelectedItem = itemData;
            SelectionChanged?.Invoke(this, new ItemSelectionChangedEventArgs());
        }

        /// <summary>A long press on the row or tile of itemData (called by the platform stand-in).</summary>
        public void NotifyItemHolding(object itemData)
        {
            if (!IsEnabled)
                return;
            ItemHolding?.Invoke(this, new ItemHoldingEventArgs(itemData));
        }

        void OnItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue)
        {
            if (oldValue is INotifyCollectionChanged oldNotifier)
                oldNotifier.CollectionChanged -= OnCollectionChanged;
            if (newValue is INotifyCollectionChanged newNotifier)
                newNotifier.CollectionChanged += OnCollectionChanged;
            Rebuild();
        }

        void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add when e.NewStartingIndex >= 0:
                    for (int i = 0; i < e.NewItems.Count; i++)
                        InsertItem(e.NewStartingIndex + i, e.NewItems[i]);
                    break;
                case NotifyCollectionChangedAction.Remove when e.OldStartingIndex >= 0:
                    for (int i = 0; i < e.OldItems.Count; i++)
                        RemoveItemAt(e.OldStartingIndex);
                    break;
                default:
                    Rebuild();
                    break;
            }
        }

        void Rebuild()
        {
            while (Children.Count > 0)
                RemoveItemAt(Children.Count - 1);
            if (ItemsSource == null)
                return;
            int index = 0;
            foreach (var item in ItemsSource)
                InsertItem(index++, item);
        }

        void InsertItem(int index, object item)
        {
            var content = ItemTemplate?.CreateContent();
            var cell = content as Cell;
            if (cell != null)
                cell.BindingContext = item;
            var view = (content as ViewCell)?.View ?? content as View ?? new Label { Text = item?.ToString() };
            // Set explicitly: the view now hangs under the list, not under its cell.
            view.BindingContext = item;
            cells.Insert(index, cell);
            Children.Insert(index, view);
        }

        void RemoveItemAt(int index)
        {
            cells.RemoveAt(index);
            Children.RemoveAt(index);
        }

        protected override void LayoutChildren(double x, double y, double width, double height)
        {
            // Nothing is drawn, so the items are not placed.
        }
    }

    public enum SelectionMode { None, Single }

    public enum TouchGesture { Tap, DoubleTap, Hold }

    public enum AutoFitMode { None, Height }

    public abstract class LayoutBase { }

    public class GridLayout : LayoutBase
    {
        public int SpanCount { get; set; } = 1;
    }

    public class ItemSelectionChangedEventArgs : EventArgs { }

    public class ItemHoldingEventArgs : EventArgs
    {
        public ItemHoldingEventArgs(object itemData) => ItemData = itemData;
        public object ItemData { get; }
    }
}
