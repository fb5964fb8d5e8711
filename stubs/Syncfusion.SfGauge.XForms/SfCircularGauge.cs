// Stand-in for Syncfusion SfCircularGauge (paid, not served): a Xamarin.Forms layout that draws no dial.
// Its scales (with pointers, ranges and gradient stops), headers and annotations follow the gauge's
// BindingContext, so their bound values track the bound object. Each header is shown as a child
// Label bound to the header's Text, so a text screen walking the children prints the headers.
using System.Collections.ObjectModel;
using Xamarin.Forms;

namespace Syncfusion.SfGauge.XForms
{
    public class SfCircularGauge : Layout<View>
    {
        public SfCircularGauge()
        {
            Scales = new ChildCollection<Scale>(this);
            Headers = new ChildCollection<Header>(this);
            Annotations = new ChildCollection<GaugeAnnotation>(this);
            Headers.CollectionChanged += (s, e) => ShowHeaders();
        }

        public ObservableCollection<Scale> Scales { get; }
        public ObservableCollection<Header> Headers { get; }
        public ObservableCollection<GaugeAnnotation> Annotations { get; }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            ((ChildCollection<Scale>)Scales).Follow();
            ((ChildCollection<Header>)Headers).Follow();
            ((ChildCollection<GaugeAnnotation>)Annotations).Follow();
        }

        void ShowHeaders()
        {
            Children.Clear();
            foreach (var header in Headers)
            {
                var label = new Label { TextColor = header.ForegroundColor, FontAttributes = header.FontAttributes };
                label.SetBinding(Label.TextProperty, new Binding(nameof(Header.Text), source: header));
                Children.Add(label);
            }
        }

        protected override void LayoutChildren(double x, double y, double width, double height)
        {
            // The dial is not drawn, so the header labels are not placed.
        }
    }

    /// <summary>A collection whose items take on the owner's BindingContext.</summary>
    class ChildCollection<T> : ObservableCollection<T> where T : BindableObject
    {
        readonly BindableObject owner;

        public ChildCollection(BindableObject owner) => this.owner = owner;

        public void Follow()
        {
            foreach (var item in this)
                BindableObject.SetInheritedBindingContext(item, owner.BindingContext);
        }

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

    public class GaugeAnnotation : BindableObject
    {
        View view;

        public double Angle { get; set; }
        public double Offset { get; set; }

        public View View
        {
            get => view;
            set
            {
                view = value;
                if (view != null)
                    SetInheritedBindingContext(view, BindingContext);
            }
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            if (view != null)
                SetInheritedBindingContext(view, BindingContext);
        }
    }

    public class Header : BindableObject
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create(
            nameof(Text), typeof(string), typeof(Header), null);

        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public Color ForegroundColor { get; set; }
        /// <summary>
        /// ShowHeaders never applies TextSize or Position to the label it builds. The real gauge
        /// draws each header at that size and place.
        /// </summary>
        public double TextSize { get; set; }
        public FontAttributes FontAttributes { get; set; }
        public Point Position { get; set; }
    }

    public class Scale : BindableObject
    {
        public static readonly BindableProperty StartValueProperty = BindableProperty.Create(
            nameof(StartValue), typeof(double), typeof(Scale), 0.0);

        public static readonly BindableProperty EndValueProperty = BindableProperty.Create(
            nameof(EndValue), typeof(double), typeof(Scale), 100.0);

        public Scale()
        {
            Pointers = new ChildCollection<Pointer>(this);
            Ranges = new ChildCollection<Range>(this);
        }

        public double StartValue
        {
            get => (double)GetValue(StartValueProperty);
            set => SetValue(StartValueProperty, value);
        }

        public double EndValue
        {
            get => (double)GetValue(EndValueProperty);
            set => SetValue(EndValueProperty, value);
        }

        public double StartAngle { get; set; }
        public double SweepAngle { get; set; }
        public double Interval { get; set; }
        public bool EnableAutoInterval { get; set; }
        public bool EnableAutoAngle { get; set; }
        public int MinorTicksPerInterval { get; set; }
        public double LabelFontSize { get; set; }
        public Color LabelColor { get; set; }
        public double LabelOffset { get; set; }
        public double RimThickness { get; set; }
        public Color RimColor { get; set; }
        public bool ShowRim { get; set; } = true;
        public TickSettings MajorTickSettings { get; set; } = new TickSettings();
        public TickSettings MinorTickSettings { get; set; } = new TickSettings();
        public ObservableCollection<Pointer> Pointers { get; }
        public ObservableCollection<Range> Ranges { get; }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            ((ChildCollection<Pointer>)Pointers).Follow();
            ((ChildCollection<Range>)Ranges).Follow();
        }
    }

    public class TickSettings
    {
        public Color Color { get; set; }
    }

    public abstract class Pointer : BindableObject
    {
        public static readonly BindableProperty ValueProperty = BindableProperty.Create(
            nameof(Value), typeof(double), typeof(Pointer), 0.0);

        public double Value
        {
            get => (double)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        public Color Color { get; set; }
        public bool EnableAnimation { get; set; }
        /// <summary>
        /// Both flags are only stored in this stub: no animation runs, and a drag never changes
        /// Value. In the real gauge, EnableDragging lets the user move the pointer and so set
        /// Value.
        /// </summary>
        public bool EnableDragging { get; set; }
    }

    public class MarkerPointer : Pointer
    {
        public MarkerShape MarkerShape { get; set; }
        public double MarkerHeight { get; set; }
        public double MarkerWidth { get; set; }
    }

    public enum MarkerShape { Triangle, InvertedTriangle, Circle, Diamond, Rectangle }

    public class Range : BindableObject
    {
        public static readonly BindableProperty StartValueProperty = BindableProperty.Create(
            nameof(StartValue), typeof(double), typeof(Range), 0.0);

        public static readonly BindableProperty EndValueProperty = BindableProperty.Create(
            nameof(EndValue), typeof(double), typeof(Range), 0.0);

        public Range()
        {
            GradientStops = new ChildCollection<GaugeGradientStop>(this);
        }

        public double StartValue
        {
            get => (double)GetValue(StartValueProperty);
            set => SetValue(StartValueProperty, value);
        }

        public double EndValue
        {
            get => (double)GetValue(EndValueProperty);
            set => SetValue(EndValueProperty, value);
        }

        public double Thickness { get; set; }
        public double Offset { get; set; }
        public ObservableCollection<GaugeGradientStop> GradientStops { get; }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            ((ChildCollection<GaugeGradientStop>)GradientStops).Follow();
        }
    }

    public class GaugeGradientStop : BindableObject
    {
        public static readonly BindableProperty ValueProperty = BindableProperty.Create(
            nameof(Value), typeof(double), typeof(GaugeGradientStop), 0.0);

        public double Value
        {
            get => (double)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        public Color Color { get; set; }
    }
}
