// Stand-in for Syncfusion SfChart (paid, not served): a Xamarin.Forms view that draws nothing but
// holds its axes, series and behaviours; axes and series follow the chart's BindingContext, so a
// series' ItemsSource="{Binding Data}" holds the page's data.
using System.Collections;
using System.Collections.ObjectModel;
using Xamarin.Forms;

namespace Syncfusion.SfChart.XForms
{
    public class SfChart : View
    {
        ChartAxis primaryAxis, secondaryAxis;

        public SfChart()
        {
            Series = new ChildCollection<ChartSeries>(this);
        }

        public ChartAxis PrimaryAxis
        {
            get => primaryAxis;
            set { primaryAxis = value; Follow(value); }
        }

        public ChartAxis SecondaryAxis
        {
            get => secondaryAxis;
            set { secondaryAxis = value; Follow(value); }
        }

        public ObservableCollection<ChartSeries> Series { get; }

        public ObservableCollection<ChartBehavior> ChartBehaviors { get; } = new ObservableCollection<ChartBehavior>();

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            Follow(primaryAxis);
            Follow(secondaryAxis);
            foreach (var series in Series)
                Follow(series);
        }

        void Follow(BindableObject child)
        {
            if (child != null)
                SetInheritedBindingContext(child, BindingContext);
        }

        // Looked up by reflection (non-public) by the app to force a redraw; there is nothing to redraw.
        internal void UpdateArea(bool forceUpdate) { }
    }

    /// <summary>A collection whose items take on the owner's BindingContext as they are added.</summary>
    class ChildCollection<T> : ObservableCollection<T> where T : BindableObject
    {
        readonly BindableObject owner;

        public ChildCollection(BindableObject owner) => this.owner = owner;

        protected override void InsertItem(int index, T item)
        {
            base.InsertItem(index, item);
            BindableObject.SetInheritedBindingContext(item, owner.BindingContext);
        }

        protected override void SetItem(int index, T item)
        {
            base.SetItem(index, item);
            BindableObject.SetInheritedBindingContext(item, owner.BindingContext);
        }
    }

    public abstract class ChartAxis : BindableObject
    {
        public ChartLineStyle AxisLineStyle { get; set; }
        public ChartAxisLabelStyle LabelStyle { get; set; }
    }

    public class NumericalAxis : ChartAxis
    {
        public double? Minimum { get; set; }
        public double? Maximum { get; set; }
    }

    public class DateTimeAxis : ChartAxis
    {
        public DateTimeIntervalType IntervalType { get; set; }
        public double LabelRotationAngle { get; set; }
    }

    public enum DateTimeIntervalType { Auto, Milliseconds, Seconds, Minutes, Hours, Days, Months, Years }

    public class ChartLineStyle
    {
        public Color StrokeColor { get; set; }
    }

    public class ChartAxisLabelStyle
    {
        public Color TextColor { get; set; }
        public FontAttributes FontAttributes { get; set; }
        public string LabelFormat { get; set; }
    }

    public abstract class ChartSeries : BindableObject
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(
            nameof(ItemsSource), typeof(IEnumerable), typeof(ChartSeries), null);

        public IEnumerable ItemsSource
        {
            get => (IEnumerable)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        /// <summary>
        /// In this stub the two paths are only stored and never read, unlike the real SfChart,
        /// which reads the named property of each ItemsSource item to place its points.
        /// </summary>
        public string XBindingPath { get; set; }
        public string YBindingPath { get; set; }
        /// <summary>
        /// Only stored in this stub. In the real chart, true makes a series redraw when a property
        /// of one of its data items changes.
        /// </summary>
        public bool ListenPropertyChange { get; set; }
        public DataTemplate TrackballLabelTemplate { get; set; }
    }

    public class FastLineSeries : ChartSeries { }

    public abstract class ChartBehavior { }

    public class ChartZoomPanBehavior : ChartBehavior
    {
        public ZoomMode ZoomMode { get; set; } = ZoomMode.XY;
    }

    public enum ZoomMode { X, Y, XY }

    public class ChartTrackballBehavior : ChartBehavior
    {
        public bool ShowLabel { get; set; } = true;
        public bool ShowLine { get; set; } = true;
    }
}
