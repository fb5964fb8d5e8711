/*
 * Shows and edits a single settings record with Id 1 held in App.Db, and opens two modal
 * notification pages. The constructor copies the stored record into the entry fields and remembers
 * whether it exists. The Save handler validates the port fields, builds a fresh record and either
 * updates or inserts it based on that flag. Both modal-opening handlers share a lock and a
 * volatile flag so that only one modal push runs at a time, and OnAppearing clears the flag each
 * time the page appears. On iOS the content grid is padded by the safe-area insets whenever the
 * page is resized.
 */
using SQLite;
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;
using NavigationPage = Xamarin.Forms.NavigationPage;

namespace pribeRo
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Page1 : ContentPage
    {
        /// <summary>
        /// Static, so one lock object is shared by every Page1 instance, while the flag it guards
        /// belongs to each instance.
        /// </summary>
        private static readonly object _lockOpeningModal = new object();
        /// <summary>
        /// True once row 1 was read in the constructor or saved successfully; on Save it selects
        /// UpdateSettings instead of CreateSettings.
        /// </summary>
        bool settingsAllreadyExist = false;
        /// <summary>
        /// Set when a modal push begins and cleared only by OnAppearing or by a failed internet
        /// check, so further taps during a push or a check are ignored.
        /// </summary>
        private volatile bool oneSignalModalOpen;

        public Page1()
        {
            Title = "Settings";
            InitializeComponent();

            //Load data to page

            try
            {
                // Any exception here is swallowed and treated as "no stored settings", leaving the
                // fields at their XAML defaults.
                var settings = App.Db.GetSettings(1);

                if (settings != null)
                {
                    settingsAllreadyExist = true;
                    serverUrl.Text = settings.ServerURL == null ? "" : settings.ServerURL;
                    RESTserverUrl.Text = settings.RESTServerIP == null ? "" : settings.RESTServerIP;
                    devicePortInLocal.Text = settings.PortInLocalNetwork.ToString();
                    // A REST port of 0 counts as unset and shows as an empty field; the TCP and
                    // local ports always show their number, even 0.
                    RESTserverPort.Text = settings.RESTServerPort == 0 ? "" : settings.RESTServerPort.ToString();
                    port.Text = settings.TcpPort.ToString();
                    useOffline.IsToggled = settings.LocalNetwork == 1 ? true : false;
                }
                else
                {
                    settingsAllreadyExist = false;
                }
            }
            catch (Exception)
            {
                settingsAllreadyExist = false;
            }

            btnCancel.Clicked += async (sender, e) =>
            {
                await Navigation.PopModalAsync();
            };

            btnSave.Clicked += async (sender, e) =>
            {
                int serverPort = 0;
                int devicePort = 0;
                int RESTport = 0;

                if (string.IsNullOrEmpty(serverUrl.Text))
                {
                    await DisplayAlert("Greška prilikom unosa podataka", "Molim unesite ispravnu vrijednost u server url polje", "OK");
                    return;
                }

                // Both the TCP port and the local port must parse as integers; no range is
                // checked, so negative values or values above 65535 are accepted.
                if (int.TryParse(port.Text, out serverPort) && int.TryParse(devicePortInLocal.Text, out devicePort))
                {
                    // The REST port is optional: null or empty leaves RESTport at 0, which the
                    // constructor later shows as blank. For example, "" saves 0, "8080" saves
                    // 8080, and "abc" shows the port error.
                    if (RESTserverPort.Text == null || RESTserverPort.Text.Length == 0 || int.TryParse(RESTserverPort.Text, out RESTport) == true)
                    {
                        Settings newSettings = new Settings();
                        newSettings.Id = 1;
                        
                        newSettings.ServerURL = serverUrl.Text;
                        newSettings.RESTServerIP = RESTserverUrl.Text;
                        if (newSettings.RESTServerIP == null)
                            newSettings.RESTServerIP = "";
                        newSettings.RESTServerPort = RESTport;
                        newSettings.TcpPort = serverPort;
                        newSettings.LocalNetwork = useOffline.IsToggled ? 1 : 0;
                        newSettings.PortInLocalNetwork = devicePort;

                        int ret = 0;
                        // Decides between update and insert from what the constructor found or a
                        // successful save made; if loading threw, an insert is attempted even when
                        // row 1 may exist.
                        if (settingsAllreadyExist)
                        {
                            ret = App.Db.UpdateSettings(newSettings);
                        }
                        else
                        {
                            ret = App.Db.CreateSettings(newSettings);
                        }
                        // Success is judged by the return value equalling 1, the fixed Id; any
                        // other value shows the failure alert and leaves settingsAllreadyExist
                        // unchanged.
                        if (ret != newSettings.Id)
                        {
                            await DisplayAlert("Pohranjivanje zapisa", "Pohranjivanje podataka u bazu nije uspjelo! Molimo pokušajte ponovno!", "OK");
                        }
                        else
                        {
                            settingsAllreadyExist = true;
                            await DisplayAlert("Pohranjivanje zapisa", "Uspješno pohranjeno u bazu!", "OK");
                        }
                    }
                    else
                    {
                        await DisplayAlert("Greška prilikom unosa podataka", "Molim unesite ispravnu vrijednost u port polje", "OK");
                    }

                }
                else
                {
                    await DisplayAlert("Greška prilikom unosa podataka", "Molim unesite ispravnu vrijednost u port polje", "OK");
                }


            };


            btnOpenOneSignal.Clicked += async (sender, e) =>
            {
                lock (_lockOpeningModal)
                {
                    if (oneSignalModalOpen)
                        return;
                    oneSignalModalOpen = true;
                }
                // The check takes up to 10 seconds off the UI thread; the lock has already been
                // taken, so repeated taps meanwhile are ignored.
                if (await Task.Run(() => CheckInternetConnection()))
                {
                    NavigationPage navigationPage = new NavigationPage(new OneSignalTags())
                    {
                        BarBackgroundColor = Color.Black,
                        BarTextColor = Color.White
                    };
                    await Navigation.PushModalAsync(navigationPage);
                }
                else
                {
                    await DisplayAlert("Internet konekcija", "Trenutno niste povezani na internet, molimo pokušajte kasnije!", "OK");

                    lock (_lockOpeningModal)
                    {
                        oneSignalModalOpen = false;
                    }
                }
            };
            btnOpenSignalMessages.Clicked += BtnOpenSignalMessages_Clicked;
        }
        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

            if (Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.iOS)
            {
                // The top and bottom insets are recomputed on every size change, such as a
                // rotation, so the margin follows the current orientation.
                var safeInsets = this.On<iOS>().SafeAreaInsets();
                ContentGrid.Margin = new Thickness(0, safeInsets.Top, 0, safeInsets.Bottom);
            }
        }
        /// <summary>
        /// Unlike the other modal button, this one pushes without a connectivity check, and the
        /// flag stays set until OnAppearing runs again.
        /// </summary>
        private async void BtnOpenSignalMessages_Clicked(object sender, EventArgs e)
        {
            lock (_lockOpeningModal)
            {
                if (oneSignalModalOpen)
                    return;
                oneSignalModalOpen = true;
            }
            NavigationPage navigationPage = new NavigationPage(new OneSignalMessagesForm())
            {
                BarBackgroundColor = Color.Black,
                BarTextColor = Color.White
            };
            await Navigation.PushModalAsync(navigationPage);
        }

        protected override void OnAppearing()
        {

            // Re-enables both modal buttons whenever this page becomes visible again.
            lock (_lockOpeningModal)
            {
                oneSignalModalOpen = false;
            }

            base.OnAppearing();
        }
        /// <summary>
        /// Blocking call, which the handler runs through Task.Run. It returns true when any
        /// response arrives within the 10 second timeout. A WebException, which covers timeouts and
        /// error status codes raised by GetResponse, gives false, and other exception types reach
        /// the caller.
        /// </summary>
        public bool CheckInternetConnection()
        {
            string CheckUrl = "http://google.com";

            try
            {
                HttpWebRequest iNetRequest = (HttpWebRequest)WebRequest.Create(CheckUrl);
                iNetRequest.Timeout = 10000;

                // Get response  
                iNetRequest.GetResponse().Close();

                return true;
            }
            catch (WebException)
            {
                return false;
            }
        }

        /// <summary>
        /// Hands the privacy URI to the platform, which opens it in the default handler outside the
        /// app.
        /// </summary>
        void GoPrivacy(object sender, EventArgs e)
        {
            Xamarin.Forms.Device.OpenUri(new Uri("http://privacy.example"));
        }
    }
}
