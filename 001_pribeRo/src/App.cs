using System;
using OneSignalSDK.Xamarin;
using OneSignalSDK.Xamarin.Core;
using Xamarin.Forms;

namespace pribeRo
{
    /// <summary>
    /// The application: one database for the process, the device link the pages hand to each
    /// other, and the alarm notifications (a shown one is stored, an opened one names the device
    /// DeviceList opens next).
    /// </summary>
    public class App : Application
    {
        public static DBAdmin Db { get; private set; }
        public static volatile NetworkAdapter nAdapter;
        public static bool AppisInPause { get; set; }
        /// <summary>
        /// RowId (decimal serial) of the device to open on DeviceList's next appearing, 0 for none.
        /// </summary>
        public static int NextDeviceOpen { get; set; }

        public App()
        {
            Db = new DBAdmin();
            OneSignal.Default.Initialize("pribeRo");
            OneSignal.Default.NotificationWillShow += OnNotificationWillShow;
            OneSignal.Default.NotificationOpened += OnNotificationOpened;
            MainPage = new NavigationPage(new DeviceList());
        }

        private Notification OnNotificationWillShow(Notification notification)
        {
            Db.CreateMessage(new OneSignalMessages
            {
                SerialNumber = int.Parse(notification.additionalData["serial"].ToString()),
                Message = notification.body,
                DateTimeOfMessageReceived = DateTime.Now
            });
            return notification;
        }

        private void OnNotificationOpened(NotificationOpenedResult result)
        {
            NextDeviceOpen = int.Parse(result.notification.additionalData["serial"].ToString());
        }

        protected override void OnSleep()
        {
            AppisInPause = true;
        }
    }
}
