using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace pribeRo
{
    /// <summary>
    /// Edits a reset logic (LogicType 6) of an output: its name and its inactive and active times,
    /// bound to the Logic given as BindingContext.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ResetLogic : ContentPage
    {
        public EventHandler DeviceChanged;

        public EventHandler UserDissmis;

        public ResetLogic()
        {
            InitializeComponent();

            btnSave.Clicked += BtnSave_Clicked;
            btnCancel.Clicked += BtnCancel_Clicked;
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
