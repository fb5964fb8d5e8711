using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace pribeRo
{
    /// <summary>
    /// Edits the duration of a pulse output (an InputOutput's Timeout) or the two START durations
    /// of a timer logic (a Logic's Timeout and Timeout2), whichever is the BindingContext.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AskUserForTimeout : ContentPage
    {
        public EventHandler DeviceChanged;

        public EventHandler UserDissmis;

        public AskUserForTimeout()
        {
            InitializeComponent();

            btnSave.Clicked += BtnSave_Clicked;
            btnCancel.Clicked += BtnCancel_Clicked;
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            // Only a logic has the second duration.
            timeout2Label.IsVisible = timeout2.IsVisible = BindingContext is Logic;
        }

        private async void BtnCancel_Clicked(object sender, EventArgs e)
        {
            btnCancel.IsEnabled = false;
            UserDissmis?.Invoke(BindingContext, EventArgs.Empty);
            await Navigation.PopModalAsync();
        }

        private async void BtnSave_Clicked(object sender, EventArgs e)
        {
            btnSave.IsEnabled = false;
            DeviceChanged?.Invoke(BindingContext, EventArgs.Empty);
            await Navigation.PopModalAsync();
        }
    }
}
