// Stand-in for the OneSignal push-notification SDK 4.x (OneSignalSDK.Xamarin, not served): tags are kept
// per key for the life of the process, and a platform stand-in delivers pushes through Receive/Open.
// A push for a device is delivered only while the tag named by its serial (8 upper-case hex digits) is "1".
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using OneSignalSDK.Xamarin.Core;

namespace OneSignalSDK.Xamarin
{
    public class OneSignal
    {
        readonly object gate = new object();
        readonly Dictionary<string, object> tags = new Dictionary<string, object>();
        readonly List<Notification> shown = new List<Notification>();

        public static OneSignal Default { get; private set; } = new OneSignal();

        /// <summary>Starts over with a fresh Default (no tags, notifications or handlers), for in-process tests.</summary>
        public static void Reset() => Default = new OneSignal();

        public string AppId { get; private set; }

        /// <summary>Called with the returned notification to show, or null to show none.</summary>
        public event NotificationWillShowDelegate NotificationWillShow;
        public event NotificationOpenedDelegate NotificationOpened;

        /// <summary>The notifications shown so far (cleared by ClearOneSignalNotifications).</summary>
        public IReadOnlyList<Notification> Shown
        {
            get { lock (gate) return shown.ToList(); }
        }

        public void Initialize(string appId) => AppId = appId;

        public Task<bool> SendTag(string key, object value)
        {
            lock (gate) tags[key] = value?.ToString();
            return Task.FromResult(true);
        }

        public Task<bool> DeleteTag(string key)
        {
            lock (gate) tags.Remove(key);
            return Task.FromResult(true);
        }

        public Task<Dictionary<string, object>> GetTags()
        {
            lock (gate) return Task.FromResult(new Dictionary<string, object>(tags));
        }

        public void ClearOneSignalNotifications()
        {
            lock (gate) shown.Clear();
        }

        /// <summary>
        /// A push for the device with this decimal serial. Returns false when the phone is not subscribed
        /// (its tag is not "1"); otherwise raises NotificationWillShow, records the notification as shown
        /// unless a handler returned null, and returns true.
        /// </summary>
        public bool Receive(string serial, string message)
        {
            if (!int.TryParse(serial, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number))
                return false;
            string key = number.ToString("X8");
            lock (gate)
            {
                if (!tags.TryGetValue(key, out var value) || (string)value != "1")
                    return false;
            }
            var notification = new Notification
            {
                notificationId = System.Guid.NewGuid().ToString(),
                body = message,
                additionalData = new Dictionary<string, object> { ["serial"] = serial },
            };
            var handler = NotificationWillShow;
            if (handler != null)
                notification = handler(notification);
            if (notification != null)
                lock (gate) shown.Add(notification);
            return true;
        }

        /// <summary>The user opens the last shown notification of this serial; false if there is none.</summary>
        public bool Open(string serial)
        {
            Notification notification;
            lock (gate)
                notification = shown.LastOrDefault(n => n.additionalData != null
                    && n.additionalData.TryGetValue("serial", out var s) && s?.ToString() == serial);
            if (notification == null)
                return false;
            NotificationOpened?.Invoke(new NotificationOpenedResult { notification = notification });
            return true;
        }
    }
}

namespace OneSignalSDK.Xamarin.Core
{
    public delegate Notification NotificationWillShowDelegate(Notification notification);
    public delegate void NotificationOpenedDelegate(NotificationOpenedResult result);

    public class Notification
    {
        public string notificationId;
        public string title;
        public string body;
        public Dictionary<string, object> additionalData;
    }

    public class NotificationOpenedResult
    {
        public Notification notification;
    }
}
