/*
 * Shows a dictionary as a table, with each key becoming a titled section and its value's items
 * becoming cells. Setting ItemsSource rebuilds Root through FillContainer. FillContainer turns
 * each item into a templated ViewCell via InflateTemplate or, with no ItemTemplate, a TextCell of
 * the item's text. ItemTemplate is read only during a rebuild, so it must be set before
 * ItemsSource to apply.
 */
using System.Collections;
using System.Linq;
using Xamarin.Forms;

namespace pribeRo {
    public class DynamicTableView : TableView
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create("ItemsSource",
                               typeof(IDictionary),
                               typeof(DynamicTableView), null, propertyChanging: OnItemsSourceChanged);

        /// <summary>
        /// This has no change callback, so assigning a template later leaves existing cells as they
        /// are until ItemsSource is set again.
        /// </summary>
        public static readonly BindableProperty ItemTemplateProperty = BindableProperty.Create("ItemTemplate",
                               typeof(DataTemplate),
                               typeof(DynamicTableView), null);

        public IDictionary ItemsSource
        {
            get { return (IDictionary)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public DataTemplate ItemTemplate
        {
            get { return (DataTemplate)GetValue(ItemTemplateProperty); }
            set { SetValue(ItemTemplateProperty, value); }
        }

        public DynamicTableView() {

        }

        static void OnItemsSourceChanged(BindableObject bindable, object oldValue, object newValue)
        {
            ((DynamicTableView)bindable).OnItemsSourceChangedImpl((IDictionary)oldValue, (IDictionary)newValue);
        }

        /// <summary>
        /// This runs from the propertyChanging callback, so it builds from the incoming newValue. A
        /// null source leaves the table empty.
        /// </summary>
        void OnItemsSourceChangedImpl(IDictionary oldValue, IDictionary newValue)
        {
            Root.Clear();
            if (newValue != null)
                FillContainer(newValue);
        }

        void FillContainer(IDictionary newValue)
        {
            Root.Clear();

            var itemTemplate = ItemTemplate;

            // Sections follow the dictionary's key order. For example, {"A": [1, 2], "B": "x"}
            // gives section A two cells and section B one cell, because a string is not an IList.
            foreach (var key in newValue.Keys)
            {
                TableSection section = new TableSection()
                {
                    Title = key.ToString()
                };

                IList items = newValue[key] as IList;

                //if the value is not a list treat it as a list of 1
                if (items == null)
                    items = Enumerable.Repeat<object>(newValue[key], 1).ToList();

                foreach (object item in items)
                {
                    if (itemTemplate != null)
                    {
                        ViewCell cell = InflateTemplate(itemTemplate, item);
                        
                        if(cell != null)
                            section.Add(cell);
                    }
                    else
                    {
                        TextCell cell = new TextCell()
                        {
                            Text = item.ToString()
                        };
                        section.Add(cell);
                    }
                }
                Root.Add(section);
            }
        }

        ViewCell InflateTemplate(DataTemplate template, object item)
        {
            // A selector picks a concrete template for each item, so items in one section can get
            // different layouts.
            DataTemplateSelector selector = template as DataTemplateSelector;

            if (selector != null)
                template = selector.SelectTemplate(item, this);

            // Content that is not a ViewCell yields null, and FillContainer then skips the item.
            if (template.CreateContent() is ViewCell viewCell) {
                viewCell.BindingContext = item;
                return viewCell;
            }

            return null;
        }
    }

}
