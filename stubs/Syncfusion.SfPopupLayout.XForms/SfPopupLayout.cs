// Stand-in for Syncfusion SfPopupLayout (paid, not served): a Xamarin.Forms layout that draws nothing.
// Its children are Content (the page body it wraps) and, while open, the PopupView, whose content is
// made fresh from ContentTemplate at each Show() and inherits the layout's BindingContext.
using System;
using System.ComponentModel;
using Xamarin.Forms;

namespace Syncfusion.XForms.PopupLayout
{
    [ContentProperty(nameof(Content))]
    public class SfPopupLayout : Layout<View>
    {
        public static readonly BindableProperty ContentProperty = BindableProperty.Create(
            nameof(Content), typeof(View), typeof(SfPopupLayout), null,
            propertyChanged: (b, o, n) => ((SfPopupLayout)b).OnContentChanged((View)o, (View)n));

        public static readonly BindableProperty IsOpenProperty = BindableProperty.Create(
            nameof(IsOpen), typeof(bool), typeof(SfPopupLayout), false, BindingMode.TwoWay,
            propertyChanged: (b, o, n) => ((SfPopupLayout)b).OnIsOpenChanged((bool)n));

        PopupView shown;

        public View Content
        {
            get => (View)GetValue(ContentProperty);
            set => SetValue(ContentProperty, value);
        }

        public bool IsOpen
        {
            get => (bool)GetValue(IsOpenProperty);
            set => SetValue(IsOpenProperty, value);
        }

        /// <summary>Never null; may be replaced from XAML (property element) before the popup opens.</summary>
        public PopupView PopupView { get; set; } = new PopupView();

        /// <summary>Raised by Dismiss() (and the footer buttons); setting Cancel keeps the popup open.</summary>
        public event EventHandler<CancelEventArgs> Closing;

        public void Show() => IsOpen = true;

        public void Dismiss()
        {
            if (!IsOpen)
                return;
            var args = new CancelEventArgs();
            Closing?.Invoke(this, args);
            if (!args.Cancel)
                IsOpen = false;
        }

        void OnContentChanged(View oldValue, View newValue)
        {
            if (oldValue != null)
                Children.Remove(oldValue);
            if (newValue != null)
                Children.Insert(0, newValue);
        }

        void OnIsOpenChanged(bool open)
        {
            if (shown != null)
                Children.Remove(shown);
            shown = null;
            if (open)
            {
                shown = PopupView;
                shown.Build(this);
                Children.Add(shown);
            }
        }

        protected override void LayoutChildren(double x, double y, double width, double height)
        {
            foreach (var child in Children)
                child.Layout(new Rectangle(x, y, width, height));
        }
    }

    /// <summary>The popup itself: an optional header, the templated content and the footer buttons.</summary>
    public class PopupView : ContentView
    {
        public DataTemplate ContentTemplate { get; set; }
        public string HeaderTitle { get; set; }
        public bool ShowHeader { get; set; } = true;
        public bool ShowFooter { get; set; } = true;
        public AppearanceMode AppearanceMode { get; set; } = AppearanceMode.OneButton;
        public string AcceptButtonText { get; set; } = "ACCEPT";
        public string DeclineButtonText { get; set; } = "DECLINE";

        internal void Build(SfPopupLayout owner)
        {
            var stack = new StackLayout();
            if (ShowHeader && !string.IsNullOrEmpty(HeaderTitle))
                stack.Children.Add(new Label { Text = HeaderTitle });
            if (ContentTemplate?.CreateContent() is View body)
                stack.Children.Add(body);
            if (ShowFooter)
            {
                var accept = new Button { Text = AcceptButtonText };
                accept.Clicked += (s, e) => owner.Dismiss();
                stack.Children.Add(accept);
                if (AppearanceMode == AppearanceMode.TwoButton)
                {
                    var decline = new Button { Text = DeclineButtonText };
                    decline.Clicked += (s, e) => owner.Dismiss();
                    stack.Children.Add(decline);
                }
            }
            Content = stack;
        }
    }

    public enum AppearanceMode { OneButton, TwoButton }
}
