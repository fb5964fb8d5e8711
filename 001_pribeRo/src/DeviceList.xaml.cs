/*
 * Keeps a list of stored devices and runs all network work for them on one background loop that
 * reads a shared state value. The constructor loads devices from App.Db, binds them to
 * DeviceListArray and starts a thread running ApplicationState, which handles currentState every
 * 50 ms. Toolbar items, taps, edit and delete handlers, and the NetworkAdapter callbacks
 * (successfullyConnected, errorDuringConnection, disconnected, receivedNewMessage into onReceive)
 * move the loop on by writing currentState. The loop acts on the new state and then parks in a
 * waiting state. Fetching a device asks for its whole configuration as XML and parses it into
 * Device, InputOutput and Logic rows saved in App.Db. App.nAdapter is the one shared connection,
 * and every path closes it and sets it to null before a new one is opened.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.IO;
using System.Globalization;
using System.Xml.Linq;
using OneSignalSDK.Xamarin;

namespace pribeRo
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DeviceList : ContentPage
    {
        /// <summary>
        /// Starts unsignaled. GetStatusForDevice resets it and then blocks on it, and
        /// afterDisconnected sets it. Once set it stays set until the next Reset, so one Set
        /// releases the single WaitOne in the worker.
        /// </summary>
        public static ManualResetEvent cannOpenNexTView = new ManualResetEvent(false);

        /// <summary>
        /// Thread that runs ApplicationState. It is static so that OnBackButtonPressed can ask it
        /// to stop and then join it.
        /// </summary>
        private static Thread mainThread;

        /// <summary>
        /// Holds an ip and port pair.
        /// </summary>
        private class ObjectForSearch
        {
            public String ip { get; set; }
            public int port { get; set; }
        }

        /// <summary>
        /// States of the loop, stored in currentState as their int value. The loop's switch has no
        /// case for any Waiting* value or for SuccessfullyConnected, ErrorDuringConnection or
        /// Disconnected, so in those states it only sleeps until a handler or callback writes a new
        /// state.
        /// </summary>
        private enum NETWORK_STATUS
        {
            InitConnection = 0,
            SuccessfullyConnected = 1,
            ErrorDuringConnection = 2,
            NeedToSendNewConfiguration = 3,
            NeedToSendNewPassword = 4,
            UpdatePasswordFailed = 5,
            UpdatePasswordSuccess = 6,
            Disconnected = 7,
            DeviceDoesntExitst = 8,
            LoginNotOk = 9,
            WaitingForNetworkAction = 10,
            WaitingForUserAction = 11,
            WaitingForLogin = 12,
            WaitingForLoginNewDevice = 13,
            UpdateConfigurationFailed = 14,
            UpdateConfigurationSuccess = 15,
            OpenDevice = 16,
            GetDeviceDb = 17,
            CheckVersion = 18,
            GetExistingDevice = 19,
            GetNewDevice = 20,
            GetStatusForDevice = 21,
            ErrorOcurred = 22,
            OpenDeviceView = 23,
            GetConfigurationofDevice = 24,
            ErrorOccuredWhileGettingWholeConfiguration = 25,
            ConfigurationOfNewDeviceGetSuccessfuly = 26,
            ErrorOccuredDeviceStatus = 27,
            ExitThread = 28,
            CheckIfDevicesIsAvailable = 29,
            DeviceIsAvailable = 30,
            DeviceIsNotAvailable = 31,
            WaitingForDeviceIsAvailableResponse = 32
        }
        /// <summary>
        /// Bound to DeviceListArray. The availability sweep walks it in order through
        /// currentDeviceIndex, and rows are added or removed on the UI thread.
        /// </summary>
        private ObservableCollection<Device> devices;
        /// <summary>
        /// Device page that is reused across opens. It is replaced by a new one only when its
        /// OfflineEnabled mode differs from the mode about to be opened.
        /// </summary>
        private ListOfInputsOutputs deviceMainPage;
        /// <summary>
        /// The device the current operation works on. It is set by a tap, by the sweep, by
        /// GetNewDevice (a fresh placeholder), by the connection error callback (from its sender)
        /// and by the edit handler.
        /// </summary>
        private Device selectedDevice;
        /// <summary>
        /// The device's Login as it was when the edit page opened. After the edit it is compared
        /// with the new Login to decide whether the device must first get a new PIN.
        /// </summary>
        private string devicePIN;
        /// <summary>
        /// Local Id returned by CreateDevice for a freshly fetched device. Both
        /// ConfigurationOfNewDeviceGetSuccessfuly and GetDBParseAndUpdate read that row through it.
        /// </summary>
        private static int newDeviceID;
        /// <summary>
        /// RowId parsed from the fetched device's DEVID. New InputOutput and Logic rows are keyed
        /// on it, not on the local Id.
        /// </summary>
        private static int newDEviceRowId;
        /// <summary>
        /// Version from the last &lt;BAZA?&gt; reply, or -1 when the reply had no V node.
        /// </summary>
        private int versionNumber;
        private static GetDeviceObject deviceObject;
        /// <summary>
        /// Set by the constructor when settings are incomplete. While it is true, OnAppearing shows
        /// Page1, and closing that page clears it.
        /// </summary>
        private static volatile bool NeedToOpenSettings;
        /// <summary>
        /// True until the first OnAppearing that finds the loop idle, which then starts one
        /// availability sweep.
        /// </summary>
        private static volatile bool NeedToRefreshOnStart;
        /// <summary>
        /// Lets only one toolbar action run at a time. It is cleared when the page that was opened
        /// disappears, or at once when the action sheet is cancelled.
        /// </summary>
        private bool isToolBarClicked;
        private Thread handleItemTapped;
        /// <summary>
        /// State of the loop. The worker, the UI thread and the adapter callbacks all write it
        /// without a lock, so the last write wins. That is why several cases store their waiting
        /// state before they send a request.
        /// </summary>
        private static int currentState;
        /// <summary>
        /// Describes the device to fetch: id, password, an optional ipAddress (LAN path when set)
        /// and serverUrl. The add modal or GetExistingDevice fills it in.
        /// </summary>
        private static GetDeviceObject deviceObjectToGet;
        /// <summary>
        /// DeviceServer row that maps a device serial to the server URL remembered for it.
        /// </summary>
        private static DeviceServer deviceServerObject;

        /// <summary>
        /// Position in devices for the availability sweep. Each sweep result adds one, and it goes
        /// back to 0 when the sweep ends.
        /// </summary>
        private static int currentDeviceIndex;

        /// <summary>
        /// Makes the unsubscribe, Close and null of App.nAdapter one step shared by the worker and
        /// the callbacks. Two of them closing at once cannot both pass the null check.
        /// </summary>
        private object _lockOnDisconnected = new object();

        private static Object _lockVersionNumber = new Object();

        /// <summary>
        /// The adapter callback thread writes it in onReceive and the worker reads it in
        /// CheckVersion, so both go through the lock.
        /// </summary>
        public int VersionNumber
        {
            get { lock (_lockVersionNumber) { return versionNumber; } }
            set
            {
                lock (_lockVersionNumber)
                {
                    versionNumber = value;
                }
            }
        }

        /// <summary>
        /// True while an edit or a delete prompt is in progress. OnEdit and OnDelete refuse to
        /// start while it is set.
        /// </summary>
        private static volatile bool lockEditDelete = false;
        private static Object _lockEditDelete = new Object();
        /// <summary>
        /// Makes the check-and-set of LockEditDelete in OnEdit and OnDelete one step, so two menu
        /// taps cannot both start.
        /// </summary>
        private static Object _lockaftereditDelete = new Object();

        public bool LockEditDelete
        {
            get { lock (_lockEditDelete) { return lockEditDelete; } }
            set
            {
                lock (_lockEditDelete)
                {
                    lockEditDelete = value;
                }
            }
        }

        /// <summary>
        /// A tap that is accepted sets it to false. MakeLayoutNormalWithMessage, OpenDeviceView,
        /// the update result cases and OnAppearing set it back to true.
        /// </summary>
        private static volatile bool canPressAgain = true;
        private static Object _lockCanPressAgain = new Object();

        public bool CanPressAgain
        {
            get { lock (_lockCanPressAgain) { return canPressAgain; } }
            set
            {
                lock (_lockCanPressAgain)
                {
                    canPressAgain = value;
                }
            }
        }

        /// <summary>
        /// True when the connection is opened to push an edited configuration instead of opening
        /// the device. AfterSuccessfullyConnected and the USER_LOGIN reply handling branch on it.
        /// </summary>
        private static volatile bool sendNewConfiguration = false;
        private static Object _lockSendNewConfiguration = new Object();

        public bool SendNewConfiguration
        {
            get { lock (_lockSendNewConfiguration) { return sendNewConfiguration; } }
            set
            {
                lock (_lockSendNewConfiguration)
                {
                    sendNewConfiguration = value;
                }
            }
        }

        /// <summary>
        /// Order matters: the toolbar items are added, InitializeComponent creates DeviceListArray
        /// before it is used, the devices are bound, the worker starts in WaitingForUserAction, and
        /// then the settings decide whether OnAppearing must open Page1.
        /// </summary>
        public DeviceList()
        {
            Title = "Moji uređaji";

            isToolBarClicked = false;

            // Status refresh. It works only from the idle state. The flag is set under the lock,
            // so two quick taps cannot both start a sweep.
            ToolbarItems.Add(new ToolbarItem("Stanje uređaja", "refresh.png", async () =>
            {
                lock (_lockToolbarItem)
                {
                    if (isToolBarClicked || currentState != (int)NETWORK_STATUS.WaitingForUserAction)
                        return;
                    isToolBarClicked = true;
                }
                // currentState can change between the lock and this line, so the sweep starts only
                // if the loop is still idle. A finished sweep left currentDeviceIndex at 0, so it
                // starts from the first device.
                if(currentState == (int)NETWORK_STATUS.WaitingForUserAction)
                    currentState = (int)NETWORK_STATUS.CheckIfDevicesIsAvailable;
                isToolBarClicked = false;
            }, ToolbarItemOrder.Default, 0));


            // Add device. Both choices open DeviceIdInsert, the LAN one with its offline text, and
            // its DeviceChanged event leads to AfterModalConnect. Cancelling clears the flag at
            // once; otherwise the modal's Disappearing clears it.
            ToolbarItems.Add(new ToolbarItem("Dodaj", "plusSmall.png", async () =>
            {
                lock (_lockToolbarItem)
                {
                    if (isToolBarClicked || currentState != (int)NETWORK_STATUS.WaitingForUserAction)
                        return;
                    isToolBarClicked = true;
                }
                var action = await DisplayActionSheet("Izaberite akciju:", "Odustani", null, "Dohvati uređaj preko LAN-a", "Dohvati uređaj preko vanjskog servera");
                switch (action)
                {
                    case ("Dohvati uređaj preko LAN-a"):
                        OpenModalAndStartConnectionOffline();
                        break;
                    case ("Dohvati uređaj preko vanjskog servera"):
                        OpenModalAndStartConnection();
                        break;
                    default:
                        isToolBarClicked = false;
                        break;
                }
            }, ToolbarItemOrder.Default, 0));

            // Settings. Page1 is pushed inside the lock, and its Disappearing handler releases the
            // toolbar again.
            ToolbarItems.Add(new ToolbarItem("Postavke", "settings.png", () =>
            {
                lock (_lockToolbarItem)
                {
                    if (isToolBarClicked || currentState != (int)NETWORK_STATUS.WaitingForUserAction)
                        return;
                    isToolBarClicked = true;
                    Page1 page1 = new Page1();
                    page1.Disappearing += (sender, obj) =>
                    {
                        isToolBarClicked = false;
                    };
                    Navigation.PushModalAsync(page1);
                }
            }, ToolbarItemOrder.Default, 0));
            InitializeComponent();
            devices = new ObservableCollection<Device>();

            // Copies every stored device into the collection before binding, so the list shows
            // them on first display.
            App.Db.GetDevices().ToList().ForEach(devices.Add);
            DeviceListArray.ItemsSource = devices;
            DeviceListArray.ItemTapped += DeviceListArray_ItemTapped;
            #region ApplicationStateMachine

            // The loop starts idle and begins polling at once. Nothing connects until a tap, a
            // toolbar action or OnAppearing changes the state.
            currentState = (int)NETWORK_STATUS.WaitingForUserAction;
            currentDeviceIndex = 0;
            mainThread = new Thread(new ThreadStart(ApplicationState));
            mainThread.Start();

            #endregion
            // Settings row 1 missing, or a missing server URL or a zero TCP port, makes
            // OnAppearing push Page1.
            Settings settings = App.Db.GetSettings(1);
            if (settings == null || String.IsNullOrEmpty(settings.ServerURL) || settings.TcpPort == 0)
            {
                NeedToOpenSettings = true;
            }
            else
            {
                NeedToOpenSettings = false;
            }
            // The first appearance of the page starts one availability sweep.
            NeedToRefreshOnStart = true;
        }

        #region HandleApplicationState

        /// <summary>
        /// Runs until ExitThread. Each pass reads currentState, handles that one case and sleeps 50
        /// ms. Most cases write the next state before their slow or asynchronous step, so a
        /// callback that answers quickly can overwrite it with the reply's state.
        /// </summary>
        private async void ApplicationState()
        {
            while (true)
            {
                switch (currentState)
                {
                    case (int)NETWORK_STATUS.InitConnection:
                        // Opens a connection to selectedDevice. settings.LocalNetwork == 1 picks
                        // the LAN path, and any other value picks the server path.
                        Settings settings = App.Db.GetSettings(1);
                        // Set first so the next pass does not connect again while this connection
                        // is being made. The adapter callbacks replace it.
                        currentState = (int)NETWORK_STATUS.WaitingForNetworkAction;
                        if (App.nAdapter != null)
                        {
                            // Any connection left from an earlier operation is closed before a new
                            // one is made.
                            App.nAdapter.Close();
                            App.nAdapter = null;
                        }
                        // Missing settings, or missing server or port for the chosen mode, stop
                        // here with a message, and the state goes back to WaitingForUserAction.
                        if (settings == null)
                        {
                            MakeLayoutNormalWithMessage("Molimo pritisnite u desnom gornjem uglu na kotačić i popunite postavke aplikacije!");
                            currentState = (int)NETWORK_STATUS.WaitingForUserAction;
                        }
                        else if ((settings.LocalNetwork != 1 && (String.IsNullOrEmpty(settings.ServerURL) || settings.TcpPort == 0)) ||
                                (settings.LocalNetwork == 1 && settings.PortInLocalNetwork == 0))
                        {
                            MakeLayoutNormalWithMessage("Molimo unesite url i port servera!");
                            currentState = (int)NETWORK_STATUS.WaitingForUserAction;
                        }
                        else if (settings.LocalNetwork != 1)
                        {
                            MakeLayoutTransparent();

                            // Server mode: the device's own ServerURL wins over
                            // settings.ServerURL, and the port always comes from settings.TcpPort.
                            // A device with an empty ServerURL uses the settings URL.
                            App.nAdapter = new NetworkAdapter(selectedDevice,(String.IsNullOrEmpty(selectedDevice.ServerURL) ? settings.ServerURL : selectedDevice.ServerURL), settings.TcpPort, false);
                            App.nAdapter.successfullyConnected += AfterSuccessfullyConnected;
                            App.nAdapter.errorDuringConnection += AfterErrorDuringConnected;
                            await App.nAdapter.startConnection(false, false);
                        }
                        else
                        {
                            MakeLayoutTransparentWithMessage("Izabrani je LAN mode!");

                            // LAN mode connects to the device's stored WiFi IP and TCP port.
                            // startConnection is not awaited here, so the loop goes on polling at
                            // once.
                            App.nAdapter = new NetworkAdapter(selectedDevice, selectedDevice.IpAddressWifi, selectedDevice.TcpPort, true);
                            App.nAdapter.successfullyConnected += AfterSuccessfullyConnected;
                            App.nAdapter.errorDuringConnection += AfterErrorDuringConnected;
                            App.nAdapter.startConnection(true, false);
                        }

                        break;

                    // The device refused the PIN. The connection is dropped and the loop goes back
                    // to idle. The message call also re-enables the list.
                    case (int)NETWORK_STATUS.LoginNotOk:
                        MakeLayoutNormalWithMessage("Pogrešan PIN!");
                        if (App.nAdapter != null)
                        {
                            App.nAdapter.Close();
                            App.nAdapter = null;
                        }
                        currentState = (int)NETWORK_STATUS.WaitingForUserAction;
                        break;

                    // Reached when USER_LOGIN fails outside a sweep. Handled like a wrong PIN,
                    // with a different message.
                    case (int)NETWORK_STATUS.DeviceDoesntExitst:
                        MakeLayoutNormalWithMessage("Uređaj ne postoji na tom serveru!");
                        if (App.nAdapter != null)
                        {
                            App.nAdapter.Close();
                            App.nAdapter = null;
                        }
                        currentState = (int)NETWORK_STATUS.WaitingForUserAction;
                        break;

                    case (int)NETWORK_STATUS.NeedToSendNewConfiguration:
                        // Adds the disconnect handler only now that login succeeded, so a drop
                        // during the push ends in ErrorOcurred.
                        App.nAdapter.disconnected += afterDisconnected;
                        // When the edited Login differs from the PIN saved before the edit, this
                        // path goes to NeedToSendNewPassword, which sends only the new Login.
                        if (!selectedDevice.Login.Equals(devicePIN))
                        {
                            currentState = (int)NETWORK_STATUS.NeedToSendNewPassword;
                        }
                        else
                        {
                            // Set before sending, so the push is sent once and a fast reply's state
                            // is not overwritten.
                            currentState = (int)NETWORK_STATUS.WaitingForNetworkAction;
                            App.nAdapter.sendNewConfiguration(selectedDevice);
                        }
                        break;
                    case (int)NETWORK_STATUS.NeedToSendNewPassword:
                        // The reply comes back as request "<LOGIN></LOGIN>", and onReceive maps it
                        // to UpdatePasswordSuccess or UpdatePasswordFailed.
                        currentState = (int)NETWORK_STATUS.WaitingForNetworkAction;
                        App.nAdapter.sendNewPassword(selectedDevice.Login);
                        break;
                    case ((int)NETWORK_STATUS.UpdatePasswordFailed):
                        // The four update result cases end a push: they close the connection, let
                        // taps through again, clear SendNewConfiguration and show the result.
                        if (App.nAdapter != null)
                        {
                            App.nAdapter.Close();
                            App.nAdapter = null;
                        }
                        CanPressAgain = true;
                        // IsEnabled is a UI property, so the change is sent to the main thread
                        // from this worker.
                        Xamarin.Forms.Device.BeginInvokeOnMainThread(() => DeviceListArray.IsEnabled = true);
                        SendNewConfiguration = false;
                        MakeLayoutNormalWithMessage("Konfiguracija nije spremljena u uređaj!");
                        currentState = (int)NETWORK_STATUS.WaitingForUserAction;
                        break;
                    case ((int)NETWORK_STATUS.UpdatePasswordSuccess):
                        if (App.nAdapter != null)
                        {
                            App.nAdapter.Close();
                            App.nAdapter = null;
                        }
                        CanPressAgain = true;
                        Xamarin.Forms.Device.BeginInvokeOnMainThread(() => DeviceListArray.IsEnabled = true);
                        SendNewConfiguration = false;
                        MakeLayoutNormalWithMessage("Konfiguracija uspješno spremljena u uređaj!");
                        currentState = (int)NETWORK_STATUS.WaitingForUserAction;
                        break;

                    case (int)NETWORK_STATUS.UpdateConfigurationFailed:
                        // Reached from a SETTINGS_SET reply that is neither Success nor End.
                        MakeLayoutNormalWithMessage("Konfiguracija nije uspješno spremljena u uređaj!");
                        if (App.nAdapter != null)
                        {
                            App.nAdapter.Close();
                            App.nAdapter = null;
                        }
                        CanPressAgain = true;
                        Xamarin.Forms.Device.BeginInvokeOnMainThread(() => DeviceListArray.IsEnabled = true);
                        SendNewConfiguration = false;
                        currentState = (int)NETWORK_STATUS.WaitingForUserAction;
                        break;

                    case (int)NETWORK_STATUS.UpdateConfigurationSuccess:
                        // Reached from a SETTINGS_SET reply with End status.
                        MakeLayoutNormalWithMessage("Konfiguracija uspješno spremljena u uređaj!");
                        if (App.nAdapter != null)
                        {
                            App.nAdapter.Close();
                            App.nAdapter = null;
                        }
                        CanPressAgain = true;
                        Xamarin.Forms.Device.BeginInvokeOnMainThread(() => DeviceListArray.IsEnabled = true);
                        SendNewConfiguration = false;
                        currentState = (int)NETWORK_STATUS.WaitingForUserAction;
                        break;
                    case (int)NETWORK_STATUS.GetDeviceDb:
                        // Set before sending, so a fast reply's CheckVersion is not overwritten.
                        currentState = (int)NETWORK_STATUS.WaitingForNetworkAction;
                        // The <BAZA?> reply stores VersionNumber and moves to CheckVersion.
                        App.nAdapter.sendGetDB();
                        break;
                    case (int)NETWORK_STATUS.CheckVersion:
                        // Compares the version in the local row with the one just read from the
                        // device. Stored 3 and reply 4 asks the user. Stored 4 and reply 4, or a
                        // reply of -1, opens the device at once.
                        int storedVersionNumber = App.Db.GetDevice(selectedDevice.Id).VersionNumber;
                        if (VersionNumber != -1 && storedVersionNumber != VersionNumber)
                        {
                            bool result = true;
                            // The dialog runs on the UI thread. Its callback sets the next state,
                            // so the worker parks in WaitingForNetworkAction, set first, until the
                            // user answers.
                            currentState = (int)NETWORK_STATUS.WaitingForNetworkAction;
                            Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
                            {
                                result = await DisplayAlert("Konfiguracija!", "Konfiguracija je promjenjena od strane drugog korisnika, želite li preuzeti novu konfiguraciju?", "Da", "Ne");
                                if (result)
                                {
                                    // Yes drops the stale row from the list and fetches the device
                                    // again through GetExistingDevice. No opens it with the local
                                    // configuration.
                                    DeviceListArray.SelectedItem = null;
                                    devices.Remove(selectedDevice);
                                    DeviceListArray.ItemsSource = devices;
                                    currentState = (int)NETWORK_STATUS.GetExistingDevice;
                                }
                                else
                                {
                                    currentState = (int)NETWORK_STATUS.OpenDevice;
                                }
                            });
                        }
                        else
                        {
                            currentState = (int)NETWORK_STATUS.OpenDevice;
                        }
                        break;
                    case (int)NETWORK_STATUS.GetExistingDevice:
                        // Drops the current connection first, because GetNewDevice opens a fresh
                        // one to fetch the full configuration.
                        App.nAdapter.receivedNewMessage -= onReceive;
                        App.nAdapter.Close();
                        App.nAdapter = null;
                        deviceObjectToGet = new GetDeviceObject();

                        // A null ipAddress makes GetNewDevice take the server path. The stored
                        // RowId and Login become the id and password of the request.
                        deviceObjectToGet.ipAddress = null;
                        deviceObjectToGet.id = selectedDevice.RowId;
                        deviceObjectToGet.password = selectedDevice.Login;


                        // Child rows are keyed by the device RowId, so they are removed before the
                        // device row itself.
                        List<InputOutput> inputOutputListToDelete = App.Db.GetInputOutputsForDevice(deviceObjectToGet.id).ToList();
                        if (inputOutputListToDelete != null && inputOutputListToDelete.Count > 0)
                        {
                            foreach (InputOutput inputOutput in inputOutputListToDelete)
                            {
                                App.Db.DeleteInputOutput(inputOutput.Id);
                            }
                        }
                        List<Logic> logicListToDelete = App.Db.GetAllLogicForDevice(deviceObjectToGet.id).ToList();
                        if (logicListToDelete != null && logicListToDelete.Count > 0)
                        {
                            foreach (Logic logic in logicListToDelete)
                            {
                                App.Db.DeleteLogic(logic.Id);
                            }

                        }
                        // Carries the server URL remembered for this serial into the request. Only
                        // the device row is deleted, so that DeviceServer row is kept.
                        deviceServerObject = App.Db.GetServerUrlForDeviceSerial(selectedDevice.SerialNumber);
                        if (deviceServerObject != null && !String.IsNullOrEmpty(deviceServerObject.ServerURL))
                        {
                            deviceObjectToGet.serverUrl = deviceServerObject.ServerURL;
                        }
                        App.Db.DeleteDevice(selectedDevice.Id);
                        currentState = (int)NETWORK_STATUS.GetNewDevice;
                        break;
                    case (int)NETWORK_STATUS.GetNewDevice:
                        // Fetches a device from deviceObjectToGet. It is entered from
                        // AfterModalConnect or from GetExistingDevice.
                        currentState = (int)NETWORK_STATUS.WaitingForNetworkAction;
                        Settings settings1 = App.Db.GetSettings(1);
                        // A fresh Device stands for the device during the connection. It only gets
                        // the fields the connection needs.
                        selectedDevice = new Device();
                        // Both paths need settings.ServerURL and settings.TcpPort, even the LAN
                        // one, before any connection is made.
                        if (settings1 == null || String.IsNullOrEmpty(settings1.ServerURL) || settings1.TcpPort == 0)
                        {
                            MakeLayoutNormalWithMessage("Molimo unesite url i port servera!");
                            currentState = (int)NETWORK_STATUS.WaitingForUserAction;
                        }
                        else if (deviceObjectToGet.ipAddress == null || deviceObjectToGet.ipAddress.Length == 0)
                        {
                            // Server path: the numeric id becomes the serial the adapter connects
                            // with. An id of 1234 gives SerialNumber "1234".
                            int deviceId = deviceObjectToGet.id;
                            if (String.IsNullOrEmpty(deviceObjectToGet.serverUrl))
                            {
                                deviceObjectToGet.serverUrl = settings1.ServerURL;
                            }
                            selectedDevice.SerialNumber = deviceId.ToString();
                            selectedDevice.Login = deviceObjectToGet.password;
                            MakeLayoutTransparent();

                            // New-device handlers: a connect error goes to ErrorOcurred, and a
                            // successful login goes on to GetConfigurationofDevice.
                            App.nAdapter = new NetworkAdapter(selectedDevice, deviceObjectToGet.serverUrl, settings1.TcpPort, false);
                            App.nAdapter.successfullyConnected += AfterSuccessfullyConnectedNewDevice;
                            App.nAdapter.errorDuringConnection += AfterErrorDuringConnectedNewDevice;
                            App.nAdapter.disconnected += afterDisconnected;
                            App.nAdapter.receivedNewMessage += onReceive;
                            await App.nAdapter.startConnection(false, false);
                        }
                        else
                        {
                            MakeLayoutTransparent();
                            selectedDevice.IpAddressWifi = deviceObjectToGet.ipAddress;
                            // LAN path: connects to the given IP on settings.PortInLocalNetwork.
                            // The IP is later copied onto the saved row.
                            selectedDevice.TcpPort = settings1.PortInLocalNetwork;
                            selectedDevice.Login = deviceObjectToGet.password;
                            App.nAdapter = new NetworkAdapter(selectedDevice, selectedDevice.IpAddressWifi, selectedDevice.TcpPort, true);
                            App.nAdapter.successfullyConnected += AfterSuccessfullyConnectedNewDevice;
                            App.nAdapter.errorDuringConnection += AfterErrorDuringConnectedNewDevice;
                            App.nAdapter.disconnected += afterDisconnected;
                            App.nAdapter.receivedNewMessage += onReceive;
                            await App.nAdapter.startConnection(true, false);
                        }
                        break;
                    case ((int)NETWORK_STATUS.GetConfigurationofDevice):
                        currentState = (int)NETWORK_STATUS.WaitingForNetworkAction;
                        // The reply is the whole configuration. onReceive parses it under request
                        // "<GET_ALL>".
                        App.nAdapter.sendGetAllConfigurationMessage();
                        break;

                    case ((int)NETWORK_STATUS.ErrorOccuredWhileGettingWholeConfiguration):
                        MakeLayoutNormalWithMessage("Greška prilikom dohvaćanja konfiguracije");
                        if (App.nAdapter != null)
                        {
                            App.nAdapter.Close();
                            App.nAdapter = null;
                        }
                        currentState = (int)NETWORK_STATUS.WaitingForUserAction;
                        break;
                    case ((int)NETWORK_STATUS.ConfigurationOfNewDeviceGetSuccessfuly):
                        // Reloads the row that onReceive created. If it is missing, its child
                        // rows, looked up by newDEviceRowId, are removed.
                        Device device = App.Db.GetDevice(newDeviceID);
                        if (device == null)
                        {
                            List<InputOutput> inputOutputList = App.Db.GetInputOutputsForDevice(newDEviceRowId).ToList();
                            if (inputOutputList != null && inputOutputList.Count > 0)
                            {
                                foreach (InputOutput inputOutput in inputOutputList)
                                {
                                    App.Db.DeleteInputOutput(inputOutput.Id);
                                }
                            }
                            List<Logic> logicList = App.Db.GetAllLogicForDevice(newDEviceRowId).ToList();
                            if (logicList != null && logicList.Count > 0)
                            {
                                foreach (Logic logic in logicList)
                                {
                                    App.Db.DeleteLogic(logic.Id);
                                }

                            }
                            App.Db.DeleteDevice(newDeviceID);
                            Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
                            {
                                DependencyService.Get<IToast>().ShortAlert("Ne mogu pohraniti uređaj!");
                            });
                            // Leaves this state, so the deletes and the toast run once, and the
                            // error state closes the adapter and gives the list back.
                            currentState = (int)NETWORK_STATUS.ErrorOccuredWhileGettingWholeConfiguration;
                        }
                        else
                        {
                            // The stored row gets the password used for the fetch and the server
                            // it came from. The LAN IP is copied only when the fetch went over
                            // LAN.
                            device.Login = deviceObjectToGet.password;
                            device.ServerURL = deviceObjectToGet.serverUrl;
                            if (selectedDevice.IpAddressWifi != null && selectedDevice.IpAddressWifi.Length > 0)
                            {
                                device.IpAddressWifi = selectedDevice.IpAddressWifi;
                            }
                            App.Db.UpdateDevice(device);
                            // Tags this OneSignal installation with the device's GetSerialNumber
                            // value set to "1". OnDelete removes the same tag.
                            await OneSignal.Default.SendTag(device.GetSerialNumber, "1");
                            // Makes sure a DeviceServer row for this serial holds the server URL
                            // used. It is created when missing or empty, updated when different,
                            // and left alone when equal.
                            deviceServerObject = App.Db.GetServerUrlForDeviceSerial(device.SerialNumber);
                            if (deviceServerObject == null || String.IsNullOrEmpty(deviceServerObject.ServerURL))
                            {
                                deviceServerObject = new DeviceServer();
                                deviceServerObject.DeviceId = device.Id;
                                deviceServerObject.DeviceSerial = device.SerialNumber;
                                deviceServerObject.ServerURL = deviceObjectToGet.serverUrl;
                                App.Db.CreateDeviceServer(deviceServerObject);
                            }
                            else if (deviceServerObject.ServerURL != deviceObjectToGet.serverUrl)
                            {
                                deviceServerObject.ServerURL = deviceObjectToGet.serverUrl;
                                App.Db.UpdateDeviceServer(deviceServerObject);
                            }
                            MakeLayoutNormalWithMessage("Uređaj uspješno dohvaćen!");
                            // 2 is the same value DeviceIsAvailable writes, and 1 is the one
                            // DeviceIsNotAvailable writes.
                            device.DeviceAvailable = 2;
                            // The bound list is changed on the UI thread.
                            Xamarin.Forms.Device.BeginInvokeOnMainThread(() => devices.Add(device));
                            if (App.nAdapter != null)
                            {
                                App.nAdapter.receivedNewMessage -= onReceive;
                                App.nAdapter.Close();
                                App.nAdapter = null;
                            }

                            currentState = (int)NETWORK_STATUS.WaitingForUserAction;
                        }

                        break;

                    case (int)NETWORK_STATUS.OpenDevice:
                        // A page that was last used offline is replaced, because this path opens
                        // the device online.
                        if (deviceMainPage == null)
                        {
                            deviceMainPage = new ListOfInputsOutputs();
                        }
                        else
                        {
                            if (deviceMainPage.OfflineEnabled)
                            {
                                deviceMainPage = null;
                                deviceMainPage = new ListOfInputsOutputs();
                            }
                        }
                        deviceMainPage.Title = selectedDevice.Name;
                        deviceMainPage.OfflineEnabled = false;
                        // From here the adapter's replies and errors go to the device page and no
                        // longer to onReceive.
                        App.nAdapter.receivedNewMessage -= onReceive;
                        App.nAdapter.disconnected += afterDisconnected;
                        App.nAdapter.receivedNewMessage += deviceMainPage.OnReceive;
                        App.nAdapter.errorDuringConnection += deviceMainPage.onErrorDuringConnection;
                        currentState = (int)NETWORK_STATUS.GetStatusForDevice;
                        break;

                    // Asks for all statuses, then blocks the worker until the device page's
                    // handling (or a disconnect) sets cannOpenNexTView. It is reset before the
                    // send, so a fast reply's signal is not cleared.
                    case (int)NETWORK_STATUS.GetStatusForDevice:
                        cannOpenNexTView.Reset();
                        App.nAdapter.GetAllStatus();
                        cannOpenNexTView.WaitOne();
                        // Once released, the page is opened whatever released it.
                        currentState = (int)NETWORK_STATUS.OpenDeviceView;
                        break;

                    case (int)NETWORK_STATUS.OpenDeviceView:
                        // In the offline path from AfterErrorDuringConnected the adapter is
                        // already null, so no handler is moved.
                        if (App.nAdapter != null)
                        {
                            App.nAdapter.disconnected -= afterDisconnected;
                            // The device page now handles drops of the connection it keeps using.
                            App.nAdapter.disconnected += deviceMainPage.onDisconected;
                        }
                        // Set to idle before the page is pushed, so the list is ready for input
                        // when the user comes back.
                        currentState = (int)NETWORK_STATUS.WaitingForUserAction;
                        OpenDeviceView();
                        break;

                    case (int)NETWORK_STATUS.ErrorOccuredDeviceStatus:
                        // Reached when the "?" status request fails while an adapter exists.
                        MakeLayoutNormalWithMessage("Greška prilikom dohvaćanja stanja uređaja");
                        if (App.nAdapter != null)
                        {
                            App.nAdapter.Close();
                            App.nAdapter = null;
                        }
                        currentState = (int)NETWORK_STATUS.WaitingForUserAction;
                        break;

                    case (int)NETWORK_STATUS.ErrorOcurred:
                        // General communication failure. Disconnects, connect errors on the
                        // new-device path and unknown failed replies all end here.
                        MakeLayoutNormalWithMessage("Greška u komunikaciji sa serverom");
                        if (App.nAdapter != null)
                        {
                            App.nAdapter.Close();
                            App.nAdapter = null;
                        }
                        currentState = (int)NETWORK_STATUS.WaitingForUserAction;
                        break;
                    case (int)NETWORK_STATUS.CheckIfDevicesIsAvailable:
                        // Availability sweep, one device per round. It closes the previous
                        // connection, then connects to devices[currentDeviceIndex] with
                        // startConnection(false, true). With 3 devices it checks indexes 0, 1 and
                        // 2 and ends when the index reaches 3. An empty list ends at once.
                        if (App.nAdapter != null)
                        {
                            App.nAdapter.Close();
                            App.nAdapter = null;
                        }
                        if (currentDeviceIndex < devices.Count)
                        {
                            // The progress message is shown once, at the start of the sweep.
                            if (currentDeviceIndex == 0)
                            {
                                MakeLayoutTransparentWithMessage("Ažuriram status uređaja!");
                            }

                            // onReceive and the callbacks check this state to tell a sweep reply
                            // from a normal login.
                            currentState = (int)NETWORK_STATUS.WaitingForDeviceIsAvailableResponse;
                            selectedDevice = devices[currentDeviceIndex];
                            String serverUrl = "";
                            Settings tempSettings = App.Db.GetSettings(1);
                            deviceServerObject = App.Db.GetServerUrlForDeviceSerial(selectedDevice.SerialNumber);
                            // Uses the server remembered for this serial, or else the one in
                            // settings.
                            if (deviceServerObject != null && !String.IsNullOrEmpty(deviceServerObject.ServerURL))
                            {
                                serverUrl = deviceServerObject.ServerURL;
                            }
                            else
                            {
                                serverUrl = tempSettings.ServerURL;
                            }
                            App.nAdapter = new NetworkAdapter(selectedDevice, serverUrl, tempSettings.TcpPort, false);
                            App.nAdapter.successfullyConnected += NAdapter_successfullyConnected;
                            App.nAdapter.errorDuringConnection += AfterErrorDuringConnected;
                            App.nAdapter.disconnected += afterDisconnected;
                            App.nAdapter.receivedNewMessage += onReceive;
                            await App.nAdapter.startConnection(false, true);
                        }
                        else
                        {
                            currentDeviceIndex = 0;
                            currentState = (int)NETWORK_STATUS.WaitingForUserAction;
                            MakeLayoutNormalWithMessage("Stanje uređaja uspješno ažurirano!");
                        }
                        break;
                    case (int)NETWORK_STATUS.DeviceIsAvailable:
                        // Marks the device as reachable, removes every sweep handler, closes the
                        // connection and moves on to the next index.
                        selectedDevice.DeviceAvailable = 2;
                        lock (_lockOnDisconnected)
                        {
                            if (App.nAdapter != null)
                            {
                                App.nAdapter.successfullyConnected -= NAdapter_successfullyConnected;
                                App.nAdapter.disconnected -= afterDisconnected;
                                App.nAdapter.receivedNewMessage -= onReceive;
                                App.nAdapter.errorDuringConnection -= AfterErrorDuringConnected;
                                App.nAdapter.Close();
                                App.nAdapter = null;
                            }
                        }
                        
                        currentDeviceIndex++;
                        currentState = (int)NETWORK_STATUS.CheckIfDevicesIsAvailable;
                        break;
                    case (int)NETWORK_STATUS.DeviceIsNotAvailable:
                        // Marks the device as not reachable. The rest is the same as
                        // DeviceIsAvailable.
                        selectedDevice.DeviceAvailable = 1;
                        lock (_lockOnDisconnected)
                        {
                            if (App.nAdapter != null)
                            {
                                App.nAdapter.successfullyConnected -= NAdapter_successfullyConnected;
                                App.nAdapter.disconnected -= afterDisconnected;
                                App.nAdapter.receivedNewMessage -= onReceive;
                                App.nAdapter.errorDuringConnection -= AfterErrorDuringConnected;
                                App.nAdapter.Close();
                                App.nAdapter = null;
                            }
                        }
                        currentDeviceIndex++;
                        currentState = (int)NETWORK_STATUS.CheckIfDevicesIsAvailable;
                        break;
                    case (int)NETWORK_STATUS.ExitThread:
                        // Ends the loop. OnBackButtonPressed sets this state.
                        return;
                }
                // Polling interval, so a state change can wait up to about 50 ms before it is
                // handled.
                Thread.Sleep(50);
            }
        }
        /// <summary>
        /// Sweep connect handler. It runs once, because it removes itself and the sweep's error
        /// handler, and then sends the device's Login. The USER_LOGIN reply decides whether the
        /// device is available.
        /// </summary>
        private void NAdapter_successfullyConnected(object sender, EventArgs e)
        {
            App.nAdapter.successfullyConnected -= NAdapter_successfullyConnected;
            App.nAdapter.errorDuringConnection -= AfterErrorDuringConnected;
            App.nAdapter.SendPIN(((Device)sender).Login);
        }

        /// <summary>
        /// Connect handler for opening or pushing to an existing device. It removes itself, starts
        /// routing replies to onReceive and sends the PIN. When a changed PIN is being pushed, the
        /// old PIN in devicePIN is sent, because the device does not have the new one yet.
        /// </summary>
        public async void AfterSuccessfullyConnected(object sender, EventArgs e)
        {
            App.nAdapter.successfullyConnected -= AfterSuccessfullyConnected;
            App.nAdapter.errorDuringConnection -= AfterErrorDuringConnected;
            App.nAdapter.receivedNewMessage += onReceive;
            currentState = (int)NETWORK_STATUS.WaitingForLogin;
            if (SendNewConfiguration && !(devicePIN.Equals((((Device)sender).Login))))
            {
                App.nAdapter.SendPIN(devicePIN);
            }
            else
            {
                App.nAdapter.SendPIN(((Device)sender).Login);
            }
        }
        /// <summary>
        /// Connect handler for a device being fetched. The WaitingForLoginNewDevice state makes a
        /// good USER_LOGIN reply go on to GetConfigurationofDevice.
        /// </summary>
        public async void AfterSuccessfullyConnectedNewDevice(object sender, EventArgs e)
        {
            App.nAdapter.successfullyConnected -= AfterSuccessfullyConnectedNewDevice;
            App.nAdapter.errorDuringConnection -= AfterErrorDuringConnected;
            currentState = (int)NETWORK_STATUS.WaitingForLoginNewDevice;
            App.nAdapter.SendPIN(((Device)sender).Login);
        }

        /// <summary>
        /// Removes every handler and closes the connection under the shared lock. During a sweep
        /// the device is marked unavailable. Otherwise the sender device is opened offline on a
        /// device page created with true.
        /// </summary>
        public async void AfterErrorDuringConnected(object sender, EventArgs e)
        {
            lock(_lockOnDisconnected)
            {
                if (App.nAdapter != null)
                {
                    App.nAdapter.successfullyConnected -= AfterSuccessfullyConnected;
                    App.nAdapter.successfullyConnected -= NAdapter_successfullyConnected;
                    App.nAdapter.disconnected -= afterDisconnected;
                    App.nAdapter.receivedNewMessage -= onReceive;
                    App.nAdapter.errorDuringConnection -= AfterErrorDuringConnected;
                    App.nAdapter.Close();
                    App.nAdapter = null;
                }
            }

            selectedDevice = (Device)sender;

            if(currentState == (int)NETWORK_STATUS.WaitingForDeviceIsAvailableResponse)
            {
                currentState = (int)NETWORK_STATUS.DeviceIsNotAvailable;
            }
            else
            {
                if (deviceMainPage == null)
                {
                    deviceMainPage = new ListOfInputsOutputs(true);
                }
                else
                {
                    // A page last used online is replaced by one built for offline use.
                    if (deviceMainPage.OfflineEnabled == false)
                    {
                        deviceMainPage = null;
                        deviceMainPage = new ListOfInputsOutputs(true);
                    }
                }
                deviceMainPage.Title = selectedDevice.Name;
                deviceMainPage.OfflineEnabled = true;
                // The worker opens the page with the stored configuration and no connection.
                currentState = (int)NETWORK_STATUS.OpenDeviceView;
            }

        }
        /// <summary>
        /// Connect error while fetching a new device. It drops the connection and reports a general
        /// error.
        /// </summary>
        public async void AfterErrorDuringConnectedNewDevice(object sender, EventArgs e)
        {
            if (App.nAdapter != null)
            {
                App.nAdapter.receivedNewMessage -= onReceive;
                App.nAdapter.successfullyConnected -= AfterSuccessfullyConnected;
                App.nAdapter.successfullyConnected -= AfterSuccessfullyConnectedNewDevice;
                App.nAdapter.errorDuringConnection -= AfterErrorDuringConnected;
                App.nAdapter.disconnected -= afterDisconnected;
                App.nAdapter.Close();
                App.nAdapter = null;
            }
            currentState = (int)NETWORK_STATUS.ErrorOcurred;
        }



        /// <summary>
        /// Handles every reply the adapter passes in, on the adapter's thread. It branches first on
        /// status (Success, End, anything else) and then on the Request string, and answers by
        /// writing currentState for the worker.
        /// </summary>
        public async void onReceive(object sender, EventArgs e)
        {
            Reponse reponse = (Reponse)sender;
            if(reponse.status == (int)TerminalAdapter.STATUS.Success)
            {
                if (reponse.Request.Equals("<GET_ALL>"))
                {
                    try
                    {
                        XmlDocument xmlDocGetAllSettings = new XmlDocument();
                        // The message bytes are loaded as an XML document. The SETTINGS child is
                        // copied into its own document so ParseConfigurationFromXml can read it as
                        // the root.
                        using (MemoryStream stream = new MemoryStream(reponse.message))
                        {
                            xmlDocGetAllSettings.Load(stream);
                        }
                        var xmlElementAll = xmlDocGetAllSettings.FirstChild;
                        var SettingsNode = searchInNode(xmlElementAll, "SETTINGS");
                        XmlDocument xmlDocSettings = new XmlDocument();
                        var xmldocSettingsNode = xmlDocSettings.ImportNode(SettingsNode, true);
                        xmlDocSettings.AppendChild(xmldocSettingsNode);

                        Device deviceObject = ParseConfigurationFromXml(xmlDocSettings);
                        // Fetched devices are stored with TypeId 1. The RowId from DEVID keys all
                        // child rows created below.
                        deviceObject.TypeId = 1;
                        newDEviceRowId = deviceObject.RowId;


                        newDeviceID = App.Db.CreateDevice(deviceObject);
                        // A non-positive Id means the device row was not created, and nothing else
                        // is saved.
                        if (newDeviceID <= 0)
                        {
                            currentState = (int)NETWORK_STATUS.ErrorOccuredWhileGettingWholeConfiguration;
                        }
                        else
                        {
                            bool errorInDb = false;
                            // Walks the top-level sections. Each item is copied into a new
                            // document so the parsers can read it at a fixed depth.
                            foreach (XmlNode element in xmlElementAll.ChildNodes)
                            {
                                xmlDocSettings = new XmlDocument();
                                switch (element.LocalName)
                                {
                                    case ("TEMPERATURE_SETTINGS"):
                                        foreach (XmlNode tempInput in element.ChildNodes)
                                        {
                                            xmlDocSettings = new XmlDocument();
                                            // ParseTemp reads FirstChild.ChildNodes[0], so the
                                            // sensor node is wrapped in a PARENT root.
                                            var parent = xmlDocSettings.CreateElement("PARENT");
                                            var xmldocInputOutput = parent.OwnerDocument.ImportNode(tempInput, true);
                                            parent.AppendChild(xmldocInputOutput);
                                            xmlDocSettings.AppendChild(parent);
                                            InputOutput inputOutput = ParseTemp(xmlDocSettings, newDEviceRowId);
                                            // A null from the parser means the entry is skipped,
                                            // not an error. Only a failed insert stops the walk.
                                            if (inputOutput != null && App.Db.CreateInputOutput(inputOutput) <= 0)
                                            {
                                                errorInDb = true;
                                                // Leaves this section's loop. The errorInDb check
                                                // after the switch then leaves the outer loop too.
                                                break;
                                            }
                                        }
                                        break;
                                    case ("INPUT_SETTINGS"):
                                        foreach (XmlNode inputNode in element.ChildNodes)
                                        {
                                            xmlDocSettings = new XmlDocument();
                                            var tempNode = xmlDocSettings.CreateElement("INPUT_SETTINGS");
                                            var xmldocInputOutput = tempNode.OwnerDocument.ImportNode(inputNode, true);
                                            tempNode.AppendChild(xmldocInputOutput);
                                            xmlDocSettings.AppendChild(tempNode);
                                            InputOutput inputOutput = ParseInputOutput(xmlDocSettings, newDEviceRowId, (int)InputOutput.TYPE.INPUT);
                                            if (inputOutput != null && App.Db.CreateInputOutput(inputOutput) <= 0)
                                            {
                                                errorInDb = true;
                                                break;
                                            }
                                        }
                                        break;
                                    case ("OUTPUT_SETTINGS"):
                                        foreach (XmlNode outputNode in element.ChildNodes)
                                        {
                                            xmlDocSettings = new XmlDocument();
                                            var tempNode = xmlDocSettings.CreateElement("OUTPUT_SETTINGS");
                                            var xmldocInputOutput = tempNode.OwnerDocument.ImportNode(outputNode, true);
                                            tempNode.AppendChild(xmldocInputOutput);
                                            xmlDocSettings.AppendChild(tempNode);
                                            InputOutput inputOutput = ParseInputOutput(xmlDocSettings, newDEviceRowId, (int)InputOutput.TYPE.OUTPUT);
                                            if (inputOutput != null && App.Db.CreateInputOutput(inputOutput) <= 0)
                                            {
                                                errorInDb = true;
                                                break;
                                            }
                                        }
                                        break;
                                    case ("LOGICS"):
                                        foreach (XmlNode logicNode in element.ChildNodes)
                                        {
                                            xmlDocSettings = new XmlDocument();
                                            // The logic node itself becomes the root, matching
                                            // parseXmlAndGetLogic, which reads
                                            // ChildNodes[0].ChildNodes.
                                            var xmldocInputOutput = xmlDocSettings.ImportNode(logicNode, true);
                                            xmlDocSettings.AppendChild(xmldocInputOutput);
                                            Logic logic = parseXmlAndGetLogic(xmlDocSettings, newDEviceRowId);
                                            if (App.Db.CreateLogic(logic) <= 0)
                                            {
                                                errorInDb = true;
                                                break;
                                            }
                                        }
                                        break;
                                    case ("BAZA"):
                                        // GetDBParseAndUpdate finds rows by signal, so it only
                                        // updates rows whose sections came before BAZA in the
                                        // document.
                                        var xmldoc = xmlDocSettings.ImportNode(element, true);
                                        xmlDocSettings.AppendChild(xmldoc);
                                        GetDBParseAndUpdate(xmlDocSettings);
                                        break;
                                }
                                if (errorInDb)
                                {
                                    break;
                                }
                            }
                            if (errorInDb)
                            {
                                currentState = (int)NETWORK_STATUS.ErrorOccuredWhileGettingWholeConfiguration;
                            }
                            else
                            {
                                currentState = (int)NETWORK_STATUS.ConfigurationOfNewDeviceGetSuccessfuly;
                            }
                        }

                    }
                    catch(Exception ex)
                    {
                        Console.WriteLine("=========================================================");
                        Console.WriteLine("ERROR: " + ex.Message);
                        Console.WriteLine("=========================================================");
                        // Any parse or database exception ends in the configuration error state.
                        currentState = (int)NETWORK_STATUS.ErrorOccuredWhileGettingWholeConfiguration;
                    }
                }
                else if (reponse.Request.Equals("?"))
                {
                    string tempString = Encoding.ASCII.GetString(reponse.message);
                    XmlDocument xmlDocument = new XmlDocument();
                    xmlDocument.LoadXml(tempString);
                    var xmlElement = xmlDocument.FirstChild;
                    var inputOutputNode = searchInNode(xmlElement, "INPUTS");
                    var outputNode = searchInNode(xmlElement, "OUTPUTS");
                    // A successful status reply moves to OpenDeviceView.
                    currentState = (int)NETWORK_STATUS.OpenDeviceView;

                }
                else if (reponse.Request.Equals("<BAZA?>"))
                {
                    string tempString = Encoding.ASCII.GetString(reponse.message);
                    Console.WriteLine(tempString);
                    XmlDocument xmlDocument = new XmlDocument();
                    xmlDocument.LoadXml(tempString);
                    var xmlElement = xmlDocument.FirstChild;
                    var version = searchInNode(xmlElement, "V");
                    if (version != null)
                    {
                        // int.Parse here has no catch. A V node that is not numeric throws out of
                        // this handler.
                        VersionNumber = int.Parse((version.InnerText));
                    }
                    else
                    {
                        VersionNumber = -1;
                    }
                    // The worker compares this version with the stored one.
                    currentState = (int)NETWORK_STATUS.CheckVersion;
                }
            }
            else if (reponse.status == (int)TerminalAdapter.STATUS.End)
            {
                if (reponse.Request.Equals("SETTINGS_SET"))
                {
                    currentState = (int)NETWORK_STATUS.UpdateConfigurationSuccess;
                }
                else if (reponse.Request.Equals("<GET_ALL>"))
                {
                    // A GET_ALL reply with End status goes to the configuration error state.
                    if (reponse.message[0] == (byte)'X')
                    {
                        currentState = (int)NETWORK_STATUS.ErrorOccuredWhileGettingWholeConfiguration;
                    }
                    else
                    {
                        currentState = (int)NETWORK_STATUS.ErrorOccuredWhileGettingWholeConfiguration;
                    }
                }
                else if (reponse.Request.Equals("USER_LOGIN"))
                {
                    // During a sweep the login reply only decides availability, and no session
                    // goes on from it.
                    if (currentState == (int)NETWORK_STATUS.WaitingForDeviceIsAvailableResponse)
                    {
                        // A first byte 'Y' means the device accepted the login.
                        if (reponse.message[0] == (byte)'Y') //DeviceIsAvailable
                        {
                            currentState = (int)NETWORK_STATUS.DeviceIsAvailable;
                        }
                        else
                        {
                            currentState = (int)NETWORK_STATUS.DeviceIsNotAvailable;
                        }
                    }
                    else
                    {
                        if (reponse.message[0] != (byte)'Y') //LoginNotOk
                        {
                            currentState = (int)NETWORK_STATUS.LoginNotOk;
                        }
                        else
                        {
                            // WaitingForLogin comes from an existing device: it either pushes the
                            // edit or checks the version. Any other state here comes from a device
                            // being fetched and asks for its full configuration.
                            if (currentState == (int)NETWORK_STATUS.WaitingForLogin)
                            {
                                Console.WriteLine("WaitingForLogin");
                                if (SendNewConfiguration)
                                {
                                    Console.WriteLine("SendNewConfiguration");
                                    currentState = (int)NETWORK_STATUS.NeedToSendNewConfiguration;
                                }
                                else
                                {
                                    currentState = (int)NETWORK_STATUS.GetDeviceDb;
                                }
                            }
                            else
                            {
                                Console.WriteLine("WaitingForConfiguration:" + currentState.ToString());
                                currentState = (int)NETWORK_STATUS.GetConfigurationofDevice;
                            }
                        }
                    }
                }
                else if (reponse.Request.Equals("<LOGIN></LOGIN>"))
                {
                    // Result of sending a new PIN.
                    if (reponse.message[0] != (byte)'Y')
                    {
                        currentState = (int)NETWORK_STATUS.UpdatePasswordFailed;
                    }
                    else
                    {
                        currentState = (int)NETWORK_STATUS.UpdatePasswordSuccess;
                    }
                }
            }
            else
            {
                if (reponse.Request.Equals("SETTINGS_SET"))
                {
                    // Any status other than Success or End counts as a failure for the request it
                    // answers.
                    currentState = (int)NETWORK_STATUS.UpdateConfigurationFailed;
                }
                else if (reponse.Request.Equals("<GET_ALL>"))
                {
                    currentState = (int)NETWORK_STATUS.ErrorOccuredWhileGettingWholeConfiguration;
                }
                else if (reponse.Request.Equals("<LOGIN></LOGIN>"))
                {
                    currentState = (int)NETWORK_STATUS.UpdatePasswordFailed;
                }
                else if (reponse.Request.Equals("USER_LOGIN"))
                {
                    if (currentState == (int)NETWORK_STATUS.WaitingForDeviceIsAvailableResponse)
                    {
                        currentState = (int)NETWORK_STATUS.DeviceIsNotAvailable;
                    }
                    else
                    {
                        // Leaves a sweep result that another callback has already written. Any
                        // other failed login means the device does not exist on that server.
                        if (currentState != (int)NETWORK_STATUS.DeviceIsNotAvailable
                        && currentState != (int)NETWORK_STATUS.DeviceIsAvailable)
                        {
                            currentState = (int)NETWORK_STATUS.DeviceDoesntExitst;
                        }
                    }
                    
                }
                else if (reponse.Request.Equals("?") && App.nAdapter != null)
                {
                    currentState = (int)NETWORK_STATUS.ErrorOccuredDeviceStatus;

                }
                else
                {
                    currentState = (int)NETWORK_STATUS.ErrorOcurred;
                }
            }
        }
        #endregion




        /// <summary>
        /// Runs when the adapter reports a drop. It cleans up under the shared lock like
        /// AfterErrorDuringConnected. During a sweep the device is marked unavailable; otherwise
        /// the worker's status wait is released and a general error is reported.
        /// </summary>
        public async void afterDisconnected(object sender, EventArgs e)
        {
            lock(_lockOnDisconnected)
            {
                if (App.nAdapter != null)
                {
                    App.nAdapter.successfullyConnected -= AfterSuccessfullyConnected;
                    App.nAdapter.successfullyConnected -= NAdapter_successfullyConnected;
                    App.nAdapter.disconnected -= afterDisconnected;
                    App.nAdapter.receivedNewMessage -= onReceive;
                    App.nAdapter.errorDuringConnection -= AfterErrorDuringConnected;
                    App.nAdapter.Close();
                    App.nAdapter = null;
                }
            }
            
            if(currentState == (int)NETWORK_STATUS.WaitingForDeviceIsAvailableResponse
                || currentState == (int)NETWORK_STATUS.DeviceIsNotAvailable
                || currentState == (int)NETWORK_STATUS.DeviceIsAvailable)
            {
                currentState = (int)NETWORK_STATUS.DeviceIsNotAvailable;
            }
            else
            {
                // Releases GetStatusForDevice if the worker is blocked in WaitOne, so the drop
                // cannot leave it waiting forever.
                DeviceList.cannOpenNexTView.Set();
                currentState = (int)NETWORK_STATUS.ErrorOcurred;
            }
        }

        /// <summary>
        /// Dims the list and shows the spinner. It is called from the worker, so the work is sent
        /// to the main thread.
        /// </summary>
        private void MakeLayoutTransparent()
        {
            Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
            {
                scrollViewer.Opacity = 0.5;
                progressBar.IsVisible = true;
                progressBar.IsRunning = true;
            });
        }
        private void MakeLayoutTransparentWithMessage(String message)
        {
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
            {
                DependencyService.Get<IToast>().ShortAlert(message);
                scrollViewer.Opacity = 0.5;
                progressBar.IsVisible = true;
                progressBar.IsRunning = true;
            });
        }
        /// <summary>
        /// Ends a busy phase: it shows the message, restores the layout and re-enables taps. Each
        /// path that ends with it makes the list usable again.
        /// </summary>
        private void MakeLayoutNormalWithMessage(String message)
        {
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
            {
                DependencyService.Get<IToast>().ShortAlert(message);
                scrollViewer.Opacity = 1;
                progressBar.IsVisible = false;
                progressBar.IsRunning = false;
                // Clears the selection so the same device can be tapped again.
                DeviceListArray.SelectedItem = null;
                CanPressAgain = true;
                DeviceListArray.IsEnabled = true;
            });
        }
        private void Toast(String message)
        {
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
            {
                DependencyService.Get<IToast>().ShortAlert(message);
            });
        }


        /// <summary>
        /// Runs on the main thread. It gives the list back to the user, fills the device page from
        /// selectedDevice and pushes it.
        /// </summary>
        private void OpenDeviceView()
        {
            Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
            {
                CanPressAgain = true;
                DeviceListArray.IsEnabled = true;
                DeviceListArray.Opacity = 1;
                progressBar.IsVisible = false;
                progressBar.IsRunning = false;
                deviceMainPage.initList(selectedDevice);
                while (deviceMainPage.IsBusy)
                {
                    
                }
                await Navigation.PushAsync(deviceMainPage);
            }
            );
        }
        #region DeviceList tapAction
        /// <summary>
        /// Closing the popup ends any edit or delete lock.
        /// </summary>
        private void PopupLayout1_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            lock (_lockaftereditDelete)
            {
                LockEditDelete = false;
            }
        }

        /// <summary>
        /// Selects the device with this RowId and runs the tap handler directly with null
        /// arguments, which it does not read. An unknown RowId does nothing.
        /// </summary>
        public void setSelectedDevice(int rowId)
        {
            var item = devices.FirstOrDefault(x => x.RowId == rowId);
            if (item != null)
            {
                DeviceListArray.SelectedItem = item;
                DeviceListArray_ItemTapped(null, null);
            }
        }
        /// <summary>
        /// Same as OpenModalAndStartConnection, but the modal shows its offline text first.
        /// </summary>
        private void OpenModalAndStartConnectionOffline()
        {
            DeviceIdInsert deviceIdModal = new DeviceIdInsert();
            deviceIdModal.ChangeTextOnOffline();
            deviceIdModal.DeviceChanged += AfterModalConnect;
            deviceIdModal.Disappearing += (sender, obj) =>
            {
                isToolBarClicked = false;
            };
            Navigation.PushModalAsync(deviceIdModal);
        }
        private void OpenModalAndStartConnection()
        {
            DeviceIdInsert deviceIdModal = new DeviceIdInsert();
            deviceIdModal.DeviceChanged += AfterModalConnect;
            deviceIdModal.Disappearing += (sender, obj) =>
            {
                isToolBarClicked = false;
            };
            Navigation.PushModalAsync(deviceIdModal);
        }
        /// <summary>
        /// The sender is the request that the modal filled in. The worker fetches it on its next
        /// pass.
        /// </summary>
        private async void AfterModalConnect(object sender, EventArgs e)
        {
            deviceObjectToGet = (GetDeviceObject)sender;
            currentState = (int)NETWORK_STATUS.GetNewDevice;
        }
        /// <summary>
        /// Looks through the children of nodes and returns the first one whose Name matches, or
        /// null. The value returned is always a direct child of nodes or null.
        /// </summary>
        private XmlNode searchInNode(XmlNode nodes, String name)
        {
            foreach (XmlNode node in nodes.ChildNodes)
            {
                if (node.Name == name)
                {
                    return node;
                }
                else
                {
                    if (nodes.ChildNodes.Count > 0)
                    {
                        searchInNode(node, name);
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Builds a Logic from the children of the document root and links it to deviceRowId.
        /// Unknown tags are ignored. int.Parse and float.Parse throw on text that is not a number,
        /// except for IX.
        /// </summary>
        private Logic parseXmlAndGetLogic(XmlDocument xmlDoc, int deviceRowId)
        {
            Logic logic = new Logic();
            logic.DeviceId = deviceRowId;
            foreach (XmlNode xmlNode in xmlDoc.ChildNodes[0].ChildNodes)
            {
                switch (xmlNode.LocalName)
                {
                    case ("SEL"):
                        // The device counts logic types from 0 and this code from 1, so SEL 0
                        // gives LogicType 1.
                        logic.LogicType = int.Parse(xmlNode.InnerText) + 1;
                        break;
                    case ("IX"):
                        // A bad or empty IX falls back to index 0 instead of throwing.
                        try
                        {
                            logic.Index = int.Parse(xmlNode.InnerText);
                        }
                        catch(Exception)
                        {
                            logic.Index = 0;
                        }
                        
                        break;
                    case ("ID"):
                        logic.RowId = int.Parse(xmlNode.InnerText);
                        break;
                    case ("INV"):
                        logic.Invert = int.Parse(xmlNode.InnerText);
                        break;
                    case ("DEB"):
                        logic.Debouncing = int.Parse(xmlNode.InnerText);
                        break;
                    case ("DT"):
                        // DT depends on LogicType, so the result depends on SEL coming before DT.
                        // Types below 5 store it as Timeout, and the rest as Debouncing.
                        if (logic.LogicType < 5)
                        {
                            logic.Timeout = int.Parse(xmlNode.InnerText);
                        }
                        else
                        {
                            logic.Debouncing = int.Parse(xmlNode.InnerText);
                        }
                        break;
                    case ("REP"):
                        logic.Reporting = int.Parse(xmlNode.InnerText);
                        break;
                    case ("TXT"):
                        logic.Message = xmlNode.InnerText;
                        logic.Name = xmlNode.InnerText;
                        break;
                    case ("ALG"):
                        logic.Algorithm = int.Parse(xmlNode.InnerText);
                        break;
                    case ("T1"):
                        // Commas become dots before the invariant parse, so both "21,5" and "21.5"
                        // give 21.5.
                        logic.T1 = float.Parse(xmlNode.InnerText.Replace(",", "."), CultureInfo.InvariantCulture);
                        break;
                    case ("T2"):
                        logic.T2 = float.Parse(xmlNode.InnerText.Replace(",", "."), CultureInfo.InvariantCulture);
                        break;
                    case ("Td"):
                        logic.TDelta = float.Parse(xmlNode.InnerText.Replace(",", "."), CultureInfo.InvariantCulture);
                        break;
                    case ("AT"):
                        logic.TimeoutActive = int.Parse(xmlNode.InnerText);
                        break;
                    case ("IT"):
                        logic.TimeoutInactive = int.Parse(xmlNode.InnerText);
                        break;
                    case ("TS"):
                        logic.TSet = float.Parse(xmlNode.InnerText.Replace(",", "."), CultureInfo.InvariantCulture);
                        break;
                    case ("OID"):
                        logic.ControlOutput = int.Parse(xmlNode.InnerText);
                        break;
                    case ("TH"):
                        logic.Th = float.Parse(xmlNode.InnerText.Replace(",", "."), CultureInfo.InvariantCulture);
                        break;
                    case ("NS"):
                        logic.Num = int.Parse(xmlNode.InnerText);
                        break;
                    case ("IID"):
                        // For type 1 the input id is the Signal, and for other types it is the
                        // ControlInput. It uses LogicType as set by an earlier SEL.
                        if (logic.LogicType == 1)
                        {
                            logic.Signal = int.Parse(xmlNode.InnerText);
                        }
                        else
                        {
                            logic.ControlInput = int.Parse(xmlNode.InnerText);
                        }
                        break;
                    case ("ST"):
                        logic.Timeout = int.Parse(xmlNode.InnerText);
                        break;
                    case ("CON"):
                        logic.Control = int.Parse(xmlNode.InnerText);
                        break;
                    case ("CTY"):
                        logic.ControlType = int.Parse(xmlNode.InnerText);
                        break;
                    case ("SIG"):
                        logic.Signal = int.Parse(xmlNode.InnerText);
                        break;
                    case ("DT1"):
                        logic.Debouncing = int.Parse(xmlNode.InnerText);
                        break;
                    case ("DT2"):
                        logic.Debouncing2 = int.Parse(xmlNode.InnerText);
                        break;
                    case ("DT3"):
                        logic.Debouncing3 = int.Parse(xmlNode.InnerText);
                        break;
                    case ("DT4"):
                        logic.Debouncing4 = int.Parse(xmlNode.InnerText);
                        break;
                    case ("DT5"):
                        logic.Debouncing5 = int.Parse(xmlNode.InnerText);
                        break;
                    case ("DT6"):
                        logic.Debouncing6 = int.Parse(xmlNode.InnerText);
                        break;
                    case ("DT7"):
                        logic.Debouncing7 = int.Parse(xmlNode.InnerText);
                        break;
                    case ("DT8"):
                        logic.Debouncing8 = int.Parse(xmlNode.InnerText);
                        break;
                    case ("OT"):
                        logic.Timeout = int.Parse(xmlNode.InnerText);
                        break;
                    case ("OT1"):
                        logic.Timeout = int.Parse(xmlNode.InnerText);
                        break;
                    case ("OT2"):
                        logic.Timeout2 = int.Parse(xmlNode.InnerText);
                        break;
                    case ("OT3"):
                        logic.Timeout3 = int.Parse(xmlNode.InnerText);
                        break;
                    case ("OT4"):
                        logic.Timeout4 = int.Parse(xmlNode.InnerText);
                        break;
                    case ("OT5"):
                        logic.Timeout5 = int.Parse(xmlNode.InnerText);
                        break;
                    case ("OT6"):
                        logic.Timeout6 = int.Parse(xmlNode.InnerText);
                        break;
                    case ("OT7"):
                        logic.Timeout7 = int.Parse(xmlNode.InnerText);
                        break;
                    case ("OT8"):
                        logic.Timeout8 = int.Parse(xmlNode.InnerText);
                        break;
                    case ("INV1"):
                        logic.Invert = int.Parse(xmlNode.InnerText);
                        break;
                    case ("INV2"):
                        logic.Invert2 = int.Parse(xmlNode.InnerText);
                        break;
                    case ("INV3"):
                        logic.Invert3 = int.Parse(xmlNode.InnerText);
                        break;
                    case ("INV4"):
                        logic.Invert4 = int.Parse(xmlNode.InnerText);
                        break;
                    case ("INV5"):
                        logic.Invert5 = int.Parse(xmlNode.InnerText);
                        break;
                    case ("INV6"):
                        logic.Invert6 = int.Parse(xmlNode.InnerText);
                        break;
                    case ("INV7"):
                        logic.Invert7 = int.Parse(xmlNode.InnerText);
                        break;
                    case ("INV8"):
                        logic.Invert8 = int.Parse(xmlNode.InnerText);
                        break;
                    case ("IID1"):
                        logic.ControlInput = int.Parse(xmlNode.InnerText);
                        break;
                    case ("IID2"):
                        logic.ControlInput2 = int.Parse(xmlNode.InnerText);
                        break;
                    case ("IID3"):
                        logic.ControlInput3 = int.Parse(xmlNode.InnerText);
                        break;
                    case ("IID4"):
                        logic.ControlInput4 = int.Parse(xmlNode.InnerText);
                        break;
                    case ("IID5"):
                        logic.ControlInput5 = int.Parse(xmlNode.InnerText);
                        break;
                    case ("IID6"):
                        logic.ControlInput6 = int.Parse(xmlNode.InnerText);
                        break;
                    case ("IID7"):
                        logic.ControlInput7 = int.Parse(xmlNode.InnerText);
                        break;
                    case ("IID8"):
                        logic.ControlInput8 = int.Parse(xmlNode.InnerText);
                        break;
                    case ("OID1"):
                        logic.ControlOutput = int.Parse(xmlNode.InnerText);
                        break;
                    case ("OID2"):
                        logic.ControlOutput2 = int.Parse(xmlNode.InnerText);
                        break;
                    case ("OID3"):
                        logic.ControlOutput3 = int.Parse(xmlNode.InnerText);
                        break;
                    case ("OID4"):
                        logic.ControlOutput4 = int.Parse(xmlNode.InnerText);
                        break;
                    case ("OID5"):
                        logic.ControlOutput5 = int.Parse(xmlNode.InnerText);
                        break;
                    case ("OID6"):
                        logic.ControlOutput6 = int.Parse(xmlNode.InnerText);
                        break;
                    case ("OID7"):
                        logic.ControlOutput7 = int.Parse(xmlNode.InnerText);
                        break;
                    case ("OID8"):
                        logic.ControlOutput8 = int.Parse(xmlNode.InnerText);
                        break;
                    case ("ACTIVE"):
                        logic.Active = int.Parse(xmlNode.InnerText);
                        break;
                    case ("DS"):
                        logic.DS = int.Parse(xmlNode.InnerText);
                        break;
                    case ("OTM2"):
                        logic.Timeout2 = int.Parse(xmlNode.InnerText);
                        break;
                }
            }
            // Checked after the loop, so for type 7 this name replaces any TXT value.
            if(logic.LogicType == 7)
            {
                logic.Name = "Logiranje Temperature";
            }
            return logic;
        }
        /// <summary>
        /// Applies the BAZA section to rows already created for newDEviceRowId. In OS each D signal
        /// can carry L (lock on activate) and IM (image), and in IS a D signal can carry IM. Then
        /// the V version is stored on the new device row.
        /// </summary>
        private void GetDBParseAndUpdate(XmlDocument xmlDoc)
        {
            var xmlElement = xmlDoc.FirstChild;
            var outputs = searchInNode(xmlElement, "OS");
            var inputs = searchInNode(xmlElement, "IS");
            var version = searchInNode(xmlElement, "V");
            int deviceSignal = 0;
            int onActivateLock = 0;
            int imageNumber = 0;
            InputOutput inputOutput = null;
            if (outputs != null && outputs.ChildNodes.Count > 0)
            {
                foreach (XmlNode output in outputs.ChildNodes)
                {
                    // -1 means the tag was absent. An output with D=3 and IM=2 but no L updates
                    // only ImageNumber of output signal 3.
                    deviceSignal = -1;
                    onActivateLock = -1;
                    imageNumber = -1;
                    inputOutput = null;

                    foreach (XmlNode element in output.ChildNodes)
                    {
                        switch (element.LocalName)
                        {
                            case ("D"):
                                deviceSignal = int.Parse(element.InnerText);
                                break;
                            case ("L"):
                                onActivateLock = int.Parse(element.InnerText);
                                break;
                            case ("IM"):
                                imageNumber = int.Parse(element.InnerText);
                                break;
                        }
                    }

                    if (deviceSignal >= 0)
                    {
                        if (onActivateLock >= 0 || imageNumber >= 0)
                        {
                            inputOutput = App.Db.GetInputOutputBySignalId(newDEviceRowId, deviceSignal, (int)InputOutput.TYPE.OUTPUT);
                            if (inputOutput != null)
                            {
                                if (onActivateLock >= 0)
                                {
                                    inputOutput.OnActivateLock = onActivateLock;
                                }
                                if (imageNumber >= 0)
                                {
                                    inputOutput.ImageNumber = imageNumber;
                                }
                                App.Db.UpdateInputOutput(inputOutput);
                            }
                        }
                    }

                }
            }
            if (inputs != null && inputs.ChildNodes.Count > 0)
            {
                foreach (XmlNode input in inputs.ChildNodes)
                {
                    deviceSignal = -1;
                    imageNumber = -1;
                    inputOutput = null;

                    foreach (XmlNode element in input.ChildNodes)
                    {
                        switch (element.LocalName)
                        {
                            case ("D"):
                                deviceSignal = int.Parse(element.InnerText);
                                break;
                            case ("IM"):
                                imageNumber = int.Parse(element.InnerText);
                                break;
                        }
                    }
                    // Inputs are updated only when both D and IM are present.
                    if (deviceSignal >= 0 && imageNumber >= 0)
                    {

                        inputOutput = App.Db.GetInputOutputBySignalId(newDEviceRowId, deviceSignal, (int)InputOutput.TYPE.INPUT);
                        if (inputOutput != null)
                        {
                            inputOutput.ImageNumber = imageNumber;
                            App.Db.UpdateInputOutput(inputOutput);
                        }
                    }

                }
            }
            // A missing or non-numeric V is stored as version -1, the same value onReceive uses
            // for a reply without a version.
            int versionAlready = -1;
            if (version != null)
            {
                try
                {
                    versionAlready = int.Parse((version.InnerText));
                }
                catch (Exception)
                {
                }
            }
            // The row exists, because onReceive reaches this method only after CreateDevice
            // returned a positive Id.
            Device deviceSaveNew = App.Db.GetDevice(newDeviceID);
            deviceSaveNew.VersionNumber = versionAlready;
            App.Db.UpdateDevice(deviceSaveNew);
        }
        /// <summary>
        /// Reads the item under the wrapper root and links it to deviceRowId with the given type. A
        /// NAME that is empty or starts with "none" (for example "none2") returns null, and the
        /// caller then skips the entry.
        /// </summary>
        private InputOutput ParseInputOutput(XmlDocument xmlDoc, int deviceRowId, int inputOutputType)
        {
            InputOutput inputOutput = new InputOutput();
            inputOutput.TypeId = inputOutputType;
            inputOutput.DeviceId = deviceRowId;
            foreach (XmlNode xmlNode in xmlDoc.FirstChild.ChildNodes[0].ChildNodes)
            {
                switch (xmlNode.LocalName)
                {
                    case ("ID"):
                        inputOutput.Signal = int.Parse(xmlNode.InnerText);
                        break;
                    case ("IID"):
                        inputOutput.IID = int.Parse(xmlNode.InnerText);
                        break;
                    case ("OID"):
                        // Both IID and OID go into the same IID field, so inputs and outputs share
                        // one id column.
                        inputOutput.IID = int.Parse(xmlNode.InnerText);
                        break;
                    case ("ADDR"):
                        inputOutput.RsAddress = xmlNode.InnerText;
                        break;
                    case ("TM"):
                        inputOutput.Timeout = int.Parse(xmlNode.InnerText);
                        break;
                    case ("NAME"):
                        if(xmlNode.InnerText.Equals("none") || (xmlNode.InnerText.IndexOf("none") == 0) || xmlNode.InnerText.Length == 0)
                        {
                            return null;
                        }
                        else
                        {
                            inputOutput.Name = xmlNode.InnerText;
                        }
                        
                        break;
                    case ("TYPE"):
                        inputOutput.SubTypeId = int.Parse(xmlNode.InnerText);
                        break;
                    case("APP_IX"):
                        inputOutput.PositionIndexInApp = int.Parse(xmlNode.InnerText);
                        break;
                }
            }
            return inputOutput;
        }

        /// <summary>
        /// Like ParseInputOutput but for TEMP rows. It also reads OFFSET as a culture-free float.
        /// It returns null for a NAME starting with "none" or for a MAC equal to the value compared
        /// here.
        /// </summary>
        private InputOutput ParseTemp(XmlDocument xmlDoc, int deviceRowId)
        {
            InputOutput inputOutput = new InputOutput();
            inputOutput.TypeId = (int)InputOutput.TYPE.TEMP;
            inputOutput.DeviceId = deviceRowId;
            foreach (XmlNode xmlNode in xmlDoc.FirstChild.ChildNodes[0].ChildNodes)
            {
                switch (xmlNode.LocalName)
                {
                    case ("ID"):
                        inputOutput.Signal = int.Parse(xmlNode.InnerText);
                        break;
                    case ("IID"):
                        inputOutput.IID = int.Parse(xmlNode.InnerText);
                        break;
                    case ("ADDR"):
                        inputOutput.RsAddress = xmlNode.InnerText;
                        break;
                    case ("TM"):
                        inputOutput.Timeout = int.Parse(xmlNode.InnerText);
                        break;
                    case ("NAME"):
                        if (xmlNode.InnerText.Equals("none") || (xmlNode.InnerText.IndexOf("none") == 0))
                        {
                            return null;
                        }
                        else
                        {
                            inputOutput.Name = xmlNode.InnerText;
                        }
                        break;
                    case ("OFFSET"):
                        inputOutput.CorrectionValue = float.Parse(xmlNode.InnerText.Replace(",", "."), CultureInfo.InvariantCulture);
                        break;
                    case ("MAC"):
                        if (xmlNode.InnerText.Equals("00:00:00:00:00:00:00:00"))
                        {
                            return null;
                        }
                        else
                        {
                            inputOutput.Address = xmlNode.InnerText;
                        }
                        break;
                    case ("TYPE"):
                        inputOutput.SubTypeId = int.Parse(xmlNode.InnerText);
                        break;
                    case ("APP_IX"):
                        inputOutput.PositionIndexInApp = int.Parse(xmlNode.InnerText);
                        break;
                }
            }
            return inputOutput;
        }
        /// <summary>
        /// Maps the SETTINGS children onto a new Device. Unknown tags are ignored, and numeric tags
        /// throw on text that is not a number.
        /// </summary>
        private Device ParseConfigurationFromXml(XmlDocument xmlDoc)
        {
            Device deviceObject = new Device();

            foreach (XmlNode xmlNode in xmlDoc.FirstChild.ChildNodes)
            {
                switch (xmlNode.LocalName)
                {
                    case ("CONTRAST"):
                        deviceObject.Contrast = int.Parse(xmlNode.InnerText);
                        break;
                    case ("IFC"):
                        // Stored one lower than received, so IFC 1 becomes 0.
                        deviceObject.IFC = int.Parse(xmlNode.InnerText) - 1;
                        break;
                    case ("DHCP_E"):
                        deviceObject.Dhcp_e = int.Parse(xmlNode.InnerText);
                        break;
                    case ("DHCP_W"):
                        deviceObject.Dhcp_w = int.Parse(xmlNode.InnerText);
                        break;
                    case ("GSM"):
                        deviceObject.Gsm = int.Parse(xmlNode.InnerText);
                        break;
                    case ("ICTM"):
                        deviceObject.Ictm = int.Parse(xmlNode.InnerText);
                        break;
                    case ("DEVID"):
                        deviceObject.SerialNumber = xmlNode.InnerText;
                        // DEVID is both the serial text and the numeric RowId, so "1234" gives
                        // RowId 1234. A DEVID that is not numeric throws.
                        deviceObject.RowId = int.Parse(deviceObject.SerialNumber);
                        break;
                    case ("ROAM"):
                        deviceObject.Roam = int.Parse(xmlNode.InnerText);
                        break;
                    case ("IP_E"):
                        deviceObject.IPAddressEthernet = xmlNode.InnerText;
                        break;
                    case ("MASK_E"):
                        deviceObject.MaskE = xmlNode.InnerText;
                        break;
                    case ("GATE_E"):
                        deviceObject.GateE = xmlNode.InnerText;
                        break;
                    case ("PRIM_DNS_E"):
                        deviceObject.Prim_DNS = xmlNode.InnerText;
                        break;
                    case ("SEC_DNS_E"):
                        deviceObject.Sec_DNS = xmlNode.InnerText;
                        break;
                    case ("DEVNM_E"):
                        deviceObject.Devnm_E = xmlNode.InnerText;
                        break;
                    case ("ENC_W"):
                        deviceObject.Enc_w = int.Parse(xmlNode.InnerText);
                        break;
                    case ("IP_W"):
                        deviceObject.IpAddressWifi = xmlNode.InnerText;
                        break;
                    case ("MASK_W"):
                        deviceObject.MaskW = xmlNode.InnerText;
                        break;
                    case ("GATE_W"):
                        deviceObject.GateW = xmlNode.InnerText;
                        break;
                    case ("PRIM_DNS_W"):
                        deviceObject.Prim_DNS_W = xmlNode.InnerText;
                        break;
                    case ("SEC_DNS_W"):
                        deviceObject.Sec_DNS_W = xmlNode.InnerText;
                        break;
                    case ("DEVNM_W"):
                        deviceObject.Devnm_W = xmlNode.InnerText;
                        break;
                    case ("PASS"):
                        deviceObject.Pass = xmlNode.InnerText;
                        break;
                    case ("SSID"):
                        deviceObject.Ssid = xmlNode.InnerText;
                        break;
                    case ("PORT_S"):
                        deviceObject.TcpPort = int.Parse(xmlNode.InnerText);
                        break;
                    case ("TM_S"):
                        deviceObject.SessionTimeoutServer = int.Parse(xmlNode.InnerText);
                        break;
                    case ("PORT_C"):
                        deviceObject.TcpPortClient = int.Parse(xmlNode.InnerText);
                        break;
                    case ("TM_C"):
                        deviceObject.SessiontimeoutClient = int.Parse(xmlNode.InnerText);
                        break;
                    case ("IP_C"):
                        deviceObject.Ip_c = xmlNode.InnerText;
                        break;
                    case ("TM_H"):
                        deviceObject.Tm_h = int.Parse(xmlNode.InnerText);
                        break;
                    case ("TM_CON"):
                        deviceObject.Tm_con = int.Parse(xmlNode.InnerText);
                        break;
                    case ("SIGN"):
                        deviceObject.Sign = xmlNode.InnerText;
                        deviceObject.Name = xmlNode.InnerText;
                        break;
                    case ("REST"):
                        deviceObject.Rest = int.Parse(xmlNode.InnerText);
                        break;
                    case ("AUTH"):
                        deviceObject.UseAuth = int.Parse(xmlNode.InnerText);
                        break;
                }
            }
            return deviceObject;
        }

        /// <summary>
        /// Removes this page's connect and connect-error handlers from any open adapter when
        /// another page covers it.
        /// </summary>
        protected override void OnDisappearing()
        {
            if (App.nAdapter != null)
            {
                App.nAdapter.successfullyConnected -= AfterSuccessfullyConnected;
                App.nAdapter.errorDuringConnection -= AfterErrorDuringConnected;
            }
            base.OnDisappearing();
        }
        /// <summary>
        /// Runs when the list shows again, for example back from a device page. It clears that
        /// page's list, closes any connection and resets the UI. Then it opens a device waiting in
        /// App.NextDeviceOpen, or shows settings when they are needed, and starts the first sweep
        /// if the loop is idle.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            scrollViewer.Opacity = 1;
            if (deviceMainPage != null)
            {
                deviceMainPage.clearList(true);
            }
            if (App.nAdapter != null)
            {
                App.nAdapter.Close();
                App.nAdapter = null;
            }
            DeviceListArray.SelectedItem = null;
            if (handleItemTapped != null && handleItemTapped.IsAlive)
            {
                try
                {
                    handleItemTapped.Interrupt();
                }
                catch (Exception)
                {

                }
            }
            // A finished tap thread is dropped and the list is made usable again.
            if (handleItemTapped != null && handleItemTapped.ThreadState == ThreadState.Stopped)
            {
                handleItemTapped = null;
                CanPressAgain = true;
                DeviceListArray.Opacity = 1;
                DeviceListArray.IsEnabled = true;
                progressBar.IsVisible = false;
                progressBar.IsRunning = false;
            }
            GC.Collect();
            if (App.NextDeviceOpen != 0)
            {
                // Cleared before use, so the device is opened only once.
                int temp = App.NextDeviceOpen;
                App.NextDeviceOpen = 0;
                setSelectedDevice(temp);
            }
            else
            {
                if (NeedToOpenSettings)
                {
                    // Pushes Page1 only when no modal is shown or the top modal is not already a
                    // Page1, so repeated appearances do not stack copies.
                    if (Navigation.ModalStack == null || Navigation.ModalStack.Count == 0 || Navigation.ModalStack[Navigation.ModalStack.Count - 1].GetType() != typeof(Page1))
                    {
                        Page1 page1 = new Page1();
                        page1.Disappearing += (sender, obj) =>
                        {
                            isToolBarClicked = false;
                            NeedToOpenSettings = false;

                        };
                        Navigation.PushModalAsync(page1);
                    }
                }
            }
            if (currentState == (int)NETWORK_STATUS.WaitingForUserAction && NeedToRefreshOnStart)
            {
                currentState = (int)NETWORK_STATUS.CheckIfDevicesIsAvailable;
                NeedToRefreshOnStart = false;
            }
        }
        #endregion

        #region DeviceList CRUD

        /// <summary>
        /// Raised by DeviceDetail with the edited device. It syncs the type id and the remembered
        /// server URL, saves the row, and on success can start a push that goes InitConnection,
        /// login and then NeedToSendNewConfiguration.
        /// </summary>
        private async void HandleDeviceDetailChanged(object sender, EventArgs e)
        {
            try
            {
                Device device = (Device)sender;
                device.TypeId = device.Type == null ? 0 : device.Type.RowId;
                deviceServerObject = App.Db.GetServerUrlForDeviceSerial(device.SerialNumber);
                // The DeviceServer row is changed only when the new URL is not empty and differs
                // from the stored one.
                if (deviceServerObject.ServerURL != device.ServerURL && !String.IsNullOrEmpty(device.ServerURL))
                {
                    deviceServerObject.ServerURL = device.ServerURL;
                    App.Db.UpdateDeviceServer(deviceServerObject);
                }


                Device deviceOld = App.Db.GetDevice(device.Id);
                selectedDevice = device;
                // UpdateDevice returning the device's Id counts as success here.
                if (App.Db.UpdateDevice(device) == device.Id)
                {
                    DependencyService.Get<IToast>().ShortAlert("Uređaj je uspješno modificiran!");
                    if (await DisplayAlert("Konfiguracija!", "Želite li pohraniti novu konfiguraciju u uređaj?", "Da", "Ne"))
                    {
                        // Marks the connection as a push, so AfterSuccessfullyConnected and the
                        // login reply take the configuration path.
                        SendNewConfiguration = true;
                        currentState = (int)NETWORK_STATUS.InitConnection;
                    }
                }
                else
                {
                    DependencyService.Get<IToast>().ShortAlert("Nešto je pošlo po zlu, molimo pokušajte ponovno!");
                }

                LockEditDelete = false;
            }
            catch { }
        }
        private static Object _lockpress = new Object();
        private static Object _lockToolbarItem = new Object();

        /// <summary>
        /// Accepts a tap only when taps are allowed, an item is selected and no connection is open.
        /// It then disables the list and has the worker open the selected device.
        /// </summary>
        private async void DeviceListArray_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            lock (_lockpress)
            {
                if (CanPressAgain == false || DeviceListArray.SelectedItem == null || App.nAdapter != null)
                {
                    // The selection is cleared only while the loop is busy, so a refused tap while
                    // idle keeps it.
                    if (currentState != (int)NETWORK_STATUS.WaitingForUserAction)
                    {
                        DeviceListArray.SelectedItem = null;
                    }
                    return;
                }
                else
                {
                    CanPressAgain = false;
                    DeviceListArray.IsEnabled = false;
                }
            }
            if (handleItemTapped != null && handleItemTapped.IsAlive)
            {
                try
                {
                    handleItemTapped.Interrupt();
                }
                catch (Exception)
                {

                }
            }
            // A tap opens the device, and never pushes a configuration.
            SendNewConfiguration = false;
            selectedDevice = (Device)DeviceListArray.SelectedItem;
            currentState = (int)NETWORK_STATUS.InitConnection;
        }
        public void OnUserDissmisFromEdit(object sender, EventArgs e)
        {
            LockEditDelete = false;
        }
        /// <summary>
        /// Opens DeviceDetail for the device bound to the context menu, if no edit or delete is
        /// running and the loop is idle.
        /// </summary>
        public async void OnEdit(object sender, EventArgs e)
        {
            lock (_lockaftereditDelete)
            {
                if ((LockEditDelete) || (currentState != (int)NETWORK_STATUS.WaitingForUserAction))
                {
                    return;
                }
                LockEditDelete = true;
            }
            MenuItem mi = ((MenuItem)sender);
            Device device = ((Device)mi.CommandParameter);
            DeviceDetail deviceDetail = new DeviceDetail();
            device.TypeList = App.Db.GetDeviceTypes().ToList();
            device.Type = App.Db.GetDeviceType(device.TypeId);
            // Saved before editing, so HandleDeviceDetailChanged can later tell whether the Login
            // changed.
            devicePIN = device.Login;
            deviceDetail.BindingContext = device;
            deviceDetail.DeviceChanged += HandleDeviceDetailChanged;
            deviceDetail.UserDissmis += OnUserDissmisFromEdit;
            DeviceListArray.SelectedItem = null;
            await Navigation.PushAsync(deviceDetail);
            // Runs once the push finishes, not when the edit page closes, so the lock lasts only
            // while the page is being pushed.
            LockEditDelete = false;
        }

        /// <summary>
        /// Stops the worker before leaving. The worker exits on its next pass (within about 50 ms),
        /// unless it is blocked in WaitOne. After an await it runs on the thread pool and
        /// mainThread has ended, so ExitThread is set either way, and Join waits only while it is
        /// still on its own thread.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            if (handleItemTapped != null && handleItemTapped.IsAlive)
            {
                try
                {
                    handleItemTapped.Interrupt();
                }
                catch (Exception)
                {

                }
            }
            if (mainThread != null)
            {
                // The loop returns on its next pass that sees this state.
                currentState = (int)NETWORK_STATUS.ExitThread;
                if (mainThread.IsAlive || mainThread.ThreadState != System.Threading.ThreadState.Stopped)
                {
                    mainThread.Join();
                }
            }
            return base.OnBackButtonPressed();
        }

        /// <summary>
        /// Asks for confirmation, removes the OneSignal tag, then deletes the child rows by RowId
        /// and the device row by Id. The list entry is removed only when exactly one device row was
        /// deleted.
        /// </summary>
        public async void OnDelete(object sender, EventArgs e)
        {
            try
            {
                lock (_lockaftereditDelete)
                {
                    if ((LockEditDelete) || (currentState != (int)NETWORK_STATUS.WaitingForUserAction))
                    {
                        return;
                    }
                    LockEditDelete = true;
                }
            }
            catch (Exception) { }
            MenuItem mi = ((MenuItem)sender);
            Device deviceToDelete = (Device)mi.CommandParameter;
            if (deviceToDelete == null)
                return;
            if (await DisplayAlert("Brisanje", "Želite li stvarno obrisati uređaj?", "Da", "Ne"))
            {
                // Removes the tag set when the device was fetched.
                await OneSignal.Default.DeleteTag(deviceToDelete.GetSerialNumber);
                List<InputOutput> inputOutputListToDelete = App.Db.GetInputOutputsForDevice(deviceToDelete.RowId).ToList();
                if (inputOutputListToDelete != null && inputOutputListToDelete.Count > 0)
                {
                    foreach (InputOutput inputOutput in inputOutputListToDelete)
                    {
                        App.Db.DeleteInputOutput(inputOutput.Id);
                    }
                }
                List<Logic> logicListToDelete = App.Db.GetAllLogicForDevice(deviceToDelete.RowId).ToList();
                if (logicListToDelete != null && logicListToDelete.Count > 0)
                {
                    foreach (Logic logic in logicListToDelete)
                    {
                        App.Db.DeleteLogic(logic.Id);
                    }

                }
                if ((App.Db.DeleteDevice(deviceToDelete.Id) == 1))
                {
                    devices.Remove(deviceToDelete);
                    DependencyService.Get<IToast>().ShortAlert("Uspješno obrisano!");
                }
                else
                {
                    DependencyService.Get<IToast>().ShortAlert("Nešto je pošlo po zlu, molimo pokušajte ponovno!");
                }
            }
            // Also runs when the user declines, so a cancelled delete releases the lock too.
            LockEditDelete = false;
        }
        #endregion
    }
}
