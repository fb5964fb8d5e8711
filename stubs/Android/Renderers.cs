// Stand-in for the renderer classes of Xamarin.Forms.Platform.Android (and FormsViewGroup.dll): the
// bases the head's renderers derive from. The text screen creates a renderer for each shown element
// whose type has one registered, gives it the element and draws it once.
using System;
using System.ComponentModel;
using Xamarin.Forms.Platform.Android.StandIn;
using AView = global::Android.Views.View;
using AContext = global::Android.Content.Context;
using AViewGroup = global::Android.Views.ViewGroup;

namespace Xamarin.Forms.Platform.Android
{
    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement)
        {
            OldElement = oldElement;
            NewElement = newElement;
        }

        public TElement OldElement { get; }
        public TElement NewElement { get; }
    }

    public class FormsViewGroup : AViewGroup
    {
        public FormsViewGroup(AContext context) : base(context) { }
    }

    public interface IVisualElementRenderer : IRegisterable
    {
        VisualElement Element { get; }
        void SetElement(VisualElement element);
    }

    public abstract class VisualElementRenderer<TElement> : FormsViewGroup, IVisualElementRenderer where TElement : VisualElement
    {
        protected VisualElementRenderer(AContext context) : base(context) { }

        public TElement Element { get; private set; }

        VisualElement IVisualElementRenderer.Element => Element;

        void IVisualElementRenderer.SetElement(VisualElement element) => SetElement((TElement)element);

        public void SetElement(TElement element)
        {
            TElement old = Element;
            if (old != null) old.PropertyChanged -= OnElementPropertyChanged;
            Element = element;
            if (element != null)
            {
                element.PropertyChanged += OnElementPropertyChanged;
                element.IsPlatformEnabled = true;
            }
            OnElementChanged(new ElementChangedEventArgs<TElement>(old, element));
        }

        protected virtual void OnElementChanged(ElementChangedEventArgs<TElement> e) { }

        protected virtual void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // In this stub Height is the only property followed, and it is copied straight into
            // the view; the Forms renderer reacts to others, such as BackgroundColor and
            // IsEnabled, and sizes views through layout.
            if (e.PropertyName == VisualElement.HeightProperty.PropertyName && Element != null)
                Height = (int)Math.Max(0, Element.Height);
        }

        public override bool OnTouchEvent(global::Android.Views.MotionEvent e) => false;
        public override bool OnInterceptTouchEvent(global::Android.Views.MotionEvent ev) => false;
    }

    public abstract class ViewRenderer<TView, TNativeView> : VisualElementRenderer<TView>
        where TView : View where TNativeView : AView
    {
        protected ViewRenderer(AContext context) : base(context) { }

        public TNativeView Control { get; private set; }

        protected virtual TNativeView CreateNativeControl() => null;

        protected void SetNativeControl(TNativeView control) { Control = control; }
    }

    public class LabelRenderer : ViewRenderer<Label, global::Android.Widget.TextView>
    {
        public LabelRenderer(AContext context) : base(context) { }

        protected override global::Android.Widget.TextView CreateNativeControl() => new global::Android.Widget.TextView(Context);

        protected override void OnElementChanged(ElementChangedEventArgs<Label> e)
        {
            base.OnElementChanged(e);
            if (e.NewElement != null && Control == null) SetNativeControl(CreateNativeControl());
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e) =>
            base.OnElementPropertyChanged(sender, e);
    }

    public class CellRenderer : IRegisterable
    {
        public AView GetCell(Cell item, AView convertView, AViewGroup parent, AContext context) =>
            GetCellCore(item, convertView, parent, context);

        /// <summary>
        /// In this stub a cell gets the recycled view or an empty ViewGroup, with nothing built
        /// from the cell, unlike Forms, which creates the cell's native view.
        /// </summary>
        protected virtual AView GetCellCore(Cell item, AView convertView, AViewGroup parent, AContext context) =>
            convertView ?? new AViewGroup(context);
    }

    public class ViewCellRenderer : CellRenderer
    {
        protected override AView GetCellCore(Cell item, AView convertView, AViewGroup parent, AContext context) =>
            base.GetCellCore(item, convertView, parent, context);
    }

    public static class ColorExtensions
    {
        public static global::Android.Graphics.Color ToAndroid(this Color self) =>
            new global::Android.Graphics.Color((int)(self.R * 255), (int)(self.G * 255), (int)(self.B * 255), (int)(self.A * 255));
    }
}
