/*
 * A content page with a bindable back-button flag that defaults to false and flows one way into
 * the page, plus an instance action and a static action; nothing in this class reads the flag or
 * invokes either action.
 */
using System;
using Xamarin.Forms;

namespace pribeRo
{
    public class BackButtonContentPage : ContentPage
    {

        public static readonly BindableProperty EnableBackButtonOverrideProperty =
            BindableProperty.Create("EnableBackButtonOverride",
                                      typeof(bool),
                                      typeof(BackButtonContentPage),
                                      false,
                                      BindingMode.OneWay);

        public bool EnableBackButtonOverride
        {
            get { return (bool)GetValue(EnableBackButtonOverrideProperty); }
            set { SetValue(EnableBackButtonOverrideProperty, value); }
        }

        public Action CustomBackButtonAction { get; set; }
                
        /// <summary>
        /// Static, so a single action is shared by every page instance.
        /// </summary>
        public static Action InitCustomBackButtonAction { get; set; }
        

    }
}
