/*
 * Modal page for editing the minimum and maximum temperature stored for one device serial and one
 * Logic row. The constructor loads the saved record, or shows 15 and 30 when there is none, and
 * binds the page to the Logic. Saving checks both fields, creates or updates the record through
 * App.Db, copies the range onto the Logic, raises DeviceChanged and closes the modal; cancelling
 * raises UserDissmis and closes it.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace pribeRo
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TemperatureSettings : ContentPage
    {
        public EventHandler DeviceChanged;
        public EventHandler UserDissmis;
        /// <summary>
        /// Null until a record exists; the first save creates it and keeps the reference, so later
        /// saves update it instead.
        /// </summary>
        public DesiredTemperatureSettings settings;
        string deviceSerial;
        public TemperatureSettings()
        {
            InitializeComponent();
        }
        public TemperatureSettings(Logic temperatureLogic, string deviceSerial)
        {
            InitializeComponent();

            // The record is looked up by serial and the Logic's RowId.
            settings = App.Db.GetDesiredTemperatureSettingsDevice(deviceSerial, temperatureLogic.RowId);
            if(settings != null)
            {
                txtMinimum.Text = settings.Min.ToString();
                txtMaximum.Text = settings.Max.ToString();
            }
            else
            {
                txtMinimum.Text = "15";
                txtMaximum.Text = "30";
            }
            BindingContext = temperatureLogic;
            this.deviceSerial = deviceSerial;
         
            btnCancel.Clicked += BtnCancel_Clicked;
            btnSave.Clicked += BtnSave_Clicked;
        }

        private async void BtnSave_Clicked(object sender, EventArgs e)
        {
            // Disabled while saving and re-enabled on every path that stays on the page, so
            // repeated taps cannot save twice.
            btnSave.IsEnabled = false;
            Logic temperature = (Logic)BindingContext;

            int
                min = 0,
                max = 0;
            if(string.IsNullOrEmpty(txtMaximum.Text) || string.IsNullOrEmpty(txtMinimum.Text))
            {
                DependencyService.Get<IToast>().ShortAlert("Molimo unesite vrijednosti u polje minimum i maksimum!");
                btnSave.IsEnabled = true;
                return;
            }
            // Both fields must parse: "20" with "abc" shows the format toast and saves nothing.
            if (Int32.TryParse(txtMaximum.Text, out max) && Int32.TryParse(txtMinimum.Text, out min))
            {
                if(settings == null)
                {
                    settings = new DesiredTemperatureSettings();
                    settings.DeviceSerial = deviceSerial;
                    settings.LogicId = temperature.RowId;
                    settings.Min = min;
                    settings.Max = max;
                    App.Db.CreateDesiredTemperatureSettings(settings);
                }
                else
                {
                    settings.Min = min;
                    settings.Max = max;
                    App.Db.UpdateDesiredTemperatureSettings(settings);
                }

                // The bound Logic gets the new range so the page that opened this one sees it.
                temperature.MinScale = min;
                temperature.MaxScale = max;

                DeviceChanged.Invoke(BindingContext, EventArgs.Empty);
                await Navigation.PopModalAsync();
            }
            else
            {
                DependencyService.Get<IToast>().ShortAlert("Krivi format u polju min i/ili max!");
                btnSave.IsEnabled = true;
            }


        }

        private async void BtnCancel_Clicked(object sender, EventArgs e)
        {
            btnCancel.IsEnabled = false;
            UserDissmis?.Invoke(BindingContext, EventArgs.Empty);
            await Navigation.PopModalAsync();
        }
    }
}
