using System;
using System.Globalization;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;

namespace pribeRo
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class InputOutputLogic : ContentPage
    {
        public EventHandler DeviceChanged;
        public EventHandler UserDissmis;

        public InputOutputLogic()
        {

            InitializeComponent();

        }

        protected override void OnAppearing()
        {
            Appearing += InputOutputLogic_Appearing;
            btnSave.Clicked += BtnSave_Clicked;
            btnCancel.Clicked += BtnCancel_Clicked;
            base.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            // These handlers are attached in OnAppearing and detached here, so the page responds
            // to Save, Cancel and Appearing each time it is shown, with each handler once.
            Appearing -= InputOutputLogic_Appearing;
            btnSave.Clicked -= BtnSave_Clicked;
            btnCancel.Clicked -= BtnCancel_Clicked;
            base.OnDisappearing();
        }

        private async void BtnCancel_Clicked(object sender, EventArgs e)
        {
            btnCancel.IsEnabled = false;
            if (BindingContext != null && UserDissmis != null)
            {
                UserDissmis?.Invoke(BindingContext, EventArgs.Empty);
            }
            await Navigation.PopModalAsync();
        }

        private async void BtnSave_Clicked(object sender, EventArgs e)
        {
            // Disabling the button stops a second tap from running save twice while the alert or
            // the modal pop is awaited.
            btnSave.IsEnabled = false;

            // Longer messages are not trimmed. The user either edits the message again, which
            // re-enables Save, or leaves, which dismisses the page without saving.
            if (deviceMessage.Text.Length > 31)
            {
                var answer = await DisplayAlert("Konfiguracija!", "Poruka je prevelika, želite li promjeniti unos?", "Da", "Ne");
                if (answer)
                {
                    btnSave.IsEnabled = true;
                }
                else
                {
                    if (BindingContext != null && UserDissmis != null)
                    {
                        UserDissmis?.Invoke(BindingContext, EventArgs.Empty);
                    }
                    await Navigation.PopModalAsync();
                }
            }
            else
            {
                if (BindingContext != null && DeviceChanged != null)
                {
                    if (deviceTimeout.Text.Length > 0)
                    {
                        Single timerValue = 0;
                        // The entry is in seconds and Logic.Timeout is stored in units of 10 ms,
                        // so commas become points and the value is scaled by 100: "1,5" gives 150.
                        // The (int) cast truncates, so 0.015 s gives 1. A value that is not a
                        // number is refused with a toast and Save is given back.
                        if (!Single.TryParse(deviceTimeout.Text.Replace(",", "."), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out timerValue))
                        {
                            DependencyService.Get<IToast>().ShortAlert("Krivi format u polju trajanje impulsa!");
                            btnSave.IsEnabled = true;
                            return;
                        }
                        timerValue *= 100;
                        ((Logic)BindingContext).Timeout = (int)timerValue; //save time in 10 ms unit , example 1 second=1*100
                    }
                    else
                        ((Logic)BindingContext).Timeout = 00;

                    DeviceChanged?.Invoke(BindingContext, EventArgs.Empty);
                }
                await Navigation.PopModalAsync();
            }

        }

        private void InputOutputLogic_Appearing(object sender, EventArgs e)
        {
            if (BindingContext != null)
            {
                Single tValue = 0;
                // This converts back from 10 ms units to seconds for display, so 250 shows as
                // "2.50". It is formatted with the invariant culture and no group separator to
                // match the parsing in save, so 1500 s shows as "1500.00".
                tValue = (float)((Logic)BindingContext).Timeout / 100;
                deviceTimeout.Text = tValue.ToString("F2", CultureInfo.InvariantCulture);
            }
        }

        protected override void OnSizeAllocated(double width, double height)
		{
            base.OnSizeAllocated(width, height);

            if (Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.iOS)
            {
                // The content grid is inset by the iOS safe area so the title and buttons stay
                // clear of the notch and the home indicator.
                var safeInsets = On<Xamarin.Forms.PlatformConfiguration.iOS>().SafeAreaInsets();

                ContentGrid.Margin = new Thickness(0, safeInsets.Top, 0, safeInsets.Bottom);

            }
        }
    }
}
