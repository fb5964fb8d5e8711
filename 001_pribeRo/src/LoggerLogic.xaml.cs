/*
 * A modal page for editing a Logic object held in BindingContext. A picker of InputOutput items
 * copies the chosen item's Signal into the Logic. Save copies Message into Name and raises
 * DeviceChanged, Cancel raises UserDissmis, and both then close the modal. On appearing, the
 * picker is preselected from the Logic's current Signal, and on iOS the content is inset to the
 * safe area.
 */
using System;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace pribeRo
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoggerLogic : ContentPage
    {
        /// <summary>
        /// Raised by Save with the edited Logic as sender, just before the page closes.
        /// </summary>
        public EventHandler DeviceChanged;
        /// <summary>
        /// Raised by Cancel with the Logic as sender, just before the page closes.
        /// </summary>
        public EventHandler UserDissmis;

        public LoggerLogic()
        {
            InitializeComponent ();
            Appearing += LoggerLogic_Appearing;
        }

        protected override void OnAppearing()
        {
            selectedTemp.SelectedIndexChanged += SelectedTemp_SelectedIndexChanged;
            btnSave.Clicked += BtnSave_Clicked;
            btnCancel.Clicked += BtnCancel_Clicked;
            base.OnAppearing();
        }

        private void LoggerLogic_Appearing(object sender, EventArgs e)
        {
            InputOutput selectedItem = (InputOutput)selectedTemp.SelectedItem;

            // Preselects only when nothing is selected yet and the picker has items.
            if (selectedItem == null && selectedTemp.ItemsSource != null && selectedTemp.ItemsSource.Count > 0)
            {
                // BindingContext must be a Logic before the page appears, or this cast throws.
                int previouslySelectedID = ((Logic)BindingContext).Signal;
                // ItemsSource must be a List<InputOutput>. If no item's Signal matches, for
                // example a stored Signal of 7 with items 1 to 3, the selection stays null.
                selectedItem = ((System.Collections.Generic.List<InputOutput>)selectedTemp.ItemsSource)
                    .FirstOrDefault(x => x.Signal == previouslySelectedID);
                selectedTemp.SelectedItem = selectedItem;
            }
        }

        /// <summary>
        /// Handlers are detached here and attached again in OnAppearing, so the buttons and picker
        /// work each time the page is shown.
        /// </summary>
        protected override void OnDisappearing()
        {
            selectedTemp.SelectedIndexChanged -= SelectedTemp_SelectedIndexChanged;
            btnSave.Clicked -= BtnSave_Clicked;
            btnCancel.Clicked -= BtnCancel_Clicked;
            base.OnDisappearing();
        }

        private void SelectedTemp_SelectedIndexChanged(object sender, EventArgs e)
        {
            InputOutput selectedItem = (InputOutput)((Picker)sender).SelectedItem;

            // A cleared selection leaves the Logic's Signal unchanged.
            if (selectedItem == null )
            {
                return;
            }

            ((Logic)BindingContext).Signal = selectedItem.Signal;
        }

        async void BtnCancel_Clicked(object sender, EventArgs e)
        {
            // Disabling the button stops a second tap from raising the event again while the pop
            // is awaited.
            btnCancel.IsEnabled = false;

            if (BindingContext != null)
            {
                UserDissmis?.Invoke(BindingContext, EventArgs.Empty);
            }
            await Navigation.PopModalAsync();
        }

        async void BtnSave_Clicked(object sender, EventArgs e)
        {
            btnSave.IsEnabled = false;

            ((Logic)BindingContext).Name = ((Logic)BindingContext).Message;
            if (BindingContext != null)
            {
                DeviceChanged?.Invoke(BindingContext, EventArgs.Empty);
            }
            await Navigation.PopModalAsync();
        }
        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            if (Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.iOS)
            {
                // The top and bottom insets become grid margins, so content stays clear of the
                // notch and home indicator.
                Thickness safe = Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.SafeAreaInsets(On<Xamarin.Forms.PlatformConfiguration.iOS>());
                ContentGrid.Margin = new Thickness(0, safe.Top, 0, safe.Bottom);
            }
        }
    }
}
