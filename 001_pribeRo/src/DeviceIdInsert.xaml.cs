using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace pribeRo
{
    /// <summary>
    /// Asks for the serial and PIN of a device, and its server URL (empty: the one from the
    /// settings) or, on the LAN path, its IP address. DeviceChanged gets a GetDeviceObject as sender.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DeviceIdInsert : ContentPage
    {
        public EventHandler DeviceChanged;

        private bool offline;

        public DeviceIdInsert()
        {
            InitializeComponent();

            btnSave.Clicked += BtnSave_Clicked;
            btnCancel.Clicked += BtnCancel_Clicked;
        }

        public void ChangeTextOnOffline()
        {
            offline = true;
            deviceAddressLabel.Text = "IP adresa:";
        }

        public void ShowOnlyDeviceSerialField()
        {
            devicePasswordLabel.IsVisible = devicePassword.IsVisible = false;
            deviceAddressLabel.IsVisible = deviceAddress.IsVisible = false;
        }

        private async void BtnCancel_Clicked(object sender, EventArgs e)
        {
            btnCancel.IsEnabled = false;
            await Navigation.PopModalAsync();
        }

        private async void BtnSave_Clicked(object sender, EventArgs e)
        {
            if (!int.TryParse(deviceId.Text, out int id))
            {
                DependencyService.Get<IToast>().ShortAlert("Molim unesite ispravan serijski broj!");
                return;
            }
            btnSave.IsEnabled = false;
            GetDeviceObject deviceObject = new GetDeviceObject
            {
                id = id,
                password = devicePassword.Text,
                ipAddress = offline ? deviceAddress.Text : null,
                serverUrl = offline ? null : deviceAddress.Text
            };

            // Raised only after the pop: the list page closes any open connection when it appears
            // again, which would end the connection this starts.
            await Navigation.PopModalAsync();
            DeviceChanged?.Invoke(deviceObject, EventArgs.Empty);
        }
    }
}
