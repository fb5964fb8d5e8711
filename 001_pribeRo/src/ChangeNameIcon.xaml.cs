/*
 * A modal page that reports the user's choice to its opener through two event fields, passing the
 * page's BindingContext as sender, then closes itself with PopModalAsync. Save checks the name
 * length first; an over-long name leads to a prompt where the user either stays to edit or the
 * page is dismissed.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace pribeRo
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChangeNameIcon : ContentPage
    {
        // vlastiti eventovi

        public EventHandler DeviceChanged;

        /// <summary>
        /// Raised on cancel, and also when the user declines to correct a too-long name; neither
        /// event is raised while BindingContext is null.
        /// </summary>
        public EventHandler UserDissmis;

        public ChangeNameIcon()
        {
            InitializeComponent();

            // nove metode

            btnSave.Clicked += BtnSave_Clicked;
            btnCancel.Clicked += BtnCancel_Clicked;
        }


        private async void BtnCancel_Clicked(object sender, EventArgs e)
        {
            // Disabling first stops repeated taps from popping the modal page twice while the pop
            // is awaited.
            btnCancel.IsEnabled = false;
            if (BindingContext != null && UserDissmis != null)
            {
                UserDissmis(BindingContext, EventArgs.Empty);
            }

            // zatvori stranicu
            await Navigation.PopModalAsync();
        }

        private async void BtnSave_Clicked(object sender, EventArgs e)
        {
            btnSave.IsEnabled = false;

            // A null Text counts as length 0, so an empty name passes; 31 characters pass, 32
            // trigger the prompt.
            if ((deviceName.Text?.Length ?? 0) > 31)
            {
                var answer = await DisplayAlert("Konfiguracija!", "Naziv je prevelik, želite li promjeniti unos?", "Da", "Ne");
                // ostanak na stranici za korekciju
                if (answer)
                {
                    // Re-enabled only on this path, because every other path closes the page.
                    btnSave.IsEnabled = true;
                    return;
                }

                // odustajem od unosa
                if (BindingContext != null && UserDissmis != null)
                {
                    UserDissmis(BindingContext, EventArgs.Empty);
                }

                // zatvori stranicu
                await Navigation.PopModalAsync();
                return;
            }

            if (BindingContext != null && DeviceChanged != null)
            {
                DeviceChanged(BindingContext, EventArgs.Empty);
            }

            // zatvori stranicu
            await Navigation.PopModalAsync();
        }
    }
}
