using System;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;

namespace pribeRo
{
    /// <summary>
    /// Page to create new alarm or edit existing
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TempAlarmLogic : ContentPage
    {
        /// <summary>
        /// Event for saving alarm
        /// </summary>
        public EventHandler DeviceChanged;

        /// <summary>
        /// Event for dismissing alarm
        /// </summary>
        public EventHandler UserDissmis;

        /// <summary>
        /// Constructor for form setup and defining events
        /// </summary>
        public TempAlarmLogic()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Defining events each time the page is shown
        /// </summary>
        protected override void OnAppearing()
        {
            Appearing += TempAlarmLogic_Appearing;
            btnSave.Clicked += BtnSave_Clicked;
            btnCancel.Clicked += BtnCancel_Clicked;
            base.OnAppearing();
        }

        /// <summary>
        /// Disposing events
        /// </summary>
        protected override void OnDisappearing()
        {
            // OnDisappearing also runs when another page covers this one; OnAppearing attaches
            // the handlers again when it returns.
            Appearing -= TempAlarmLogic_Appearing;
            btnSave.Clicked -= BtnSave_Clicked;
            btnCancel.Clicked -= BtnCancel_Clicked;
            base.OnDisappearing();
        }

        /// <summary>
        /// On Cancel click event handler
        /// </summary>
        /// <param name="sender">Event button</param>
        /// <param name="e">Event</param>
        private async void BtnCancel_Clicked(object sender, EventArgs e)
        {
            // Disabled before awaiting the pop so a second tap cannot raise the event twice or pop
            // twice.
            btnCancel.IsEnabled = false;
            if (BindingContext != null && UserDissmis != null)
                UserDissmis.Invoke(BindingContext, EventArgs.Empty);

            await Navigation.PopModalAsync();
        }

        /// <summary>
        /// On Save click event handler
        /// </summary>
        /// <param name="sender">Event button</param>
        /// <param name="e">Event</param>
        private async void BtnSave_Clicked(object sender, EventArgs e)
        {
            // Same guard as Cancel; it is only re-enabled on the path that keeps the page open.
            btnSave.IsEnabled = false;
            // More than 31 characters is rejected; exactly 31 passes. Throws if deviceMessage.Text
            // is null, for example when Message is bound to null.
            if (deviceMessage.Text.Length > 31)
            {
                bool answer = await DisplayAlert("Konfiguracija!", "Poruka je prevelika, želite li promjeniti unos?", "Da", "Ne");
                // "Da" keeps the page open for editing and re-enables Save; "Ne" treats the save
                // as a cancel.
                if (answer)
                {
                    btnSave.IsEnabled = true;
                    return;
                }
                else
                {
                    // Declining the edit raises UserDissmis, not DeviceChanged, so the caller
                    // never receives the over-long message as a saved change.
                    if (BindingContext != null && UserDissmis != null)
                        UserDissmis.Invoke(BindingContext, EventArgs.Empty);

                    await Navigation.PopModalAsync();
                }
            }
            else
            {
                if (BindingContext != null && DeviceChanged != null)
                    DeviceChanged.Invoke(BindingContext, EventArgs.Empty);

                await Navigation.PopModalAsync();
            }
        }

        /// <summary>
        /// On Appearing event handler
        /// </summary>
        /// <param name="sender">Event sender</param>
        /// <param name="e">Event</param>
        private void TempAlarmLogic_Appearing(object sender, EventArgs e)
        {
            // Algorithm below 2 leaves the maximum temperature read-only; 2 and above make it
            // editable. Throws if BindingContext is not a Logic, so the caller must set it before
            // the page is pushed.
            if (((Logic)BindingContext).Algorithm < 2)
            {
                deviceT2.IsEnabled = false;
            }
            else
            {
                deviceT2.IsEnabled = true;
            }
        }

        /// <summary>
        /// On size allocated event handler
        /// </summary>
        /// <param name="width">width</param>
        /// <param name="height">height</param>
        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

            if (Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.iOS)
            {
                // Replaces the XAML top margin of 20 with the device safe-area insets on iOS.
                var safeInsets = On<Xamarin.Forms.PlatformConfiguration.iOS>().SafeAreaInsets();
                ContentGrid.Margin = new Thickness(0, safeInsets.Top, 0, safeInsets.Bottom);
            }
        }
    }
}
