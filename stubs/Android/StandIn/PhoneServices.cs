// Stand-in for the services Xamarin.Forms.Platform.Android gives Forms (Device.PlatformServices,
// Device.Info, the system resources): the main thread is the emulator's main loop; OpenUri prints
// `open uri: <uri>`.
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.Android.StandIn
{
    sealed class PhoneServices : IPlatformServices
    {
        readonly MainLoop loop = Emulator.Loop;
        readonly Assembly head;

        public PhoneServices(Assembly head) { this.head = head; }

        public bool IsInvokeRequired => !loop.IsMainThread;
        /// <summary>
        /// This is always Light in this stub, whereas on Android it follows the system's night mode
        /// setting.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;
        public string RuntimePlatform => Device.Android;

        public void BeginInvokeOnMainThread(Action action) => loop.Post(action);

        public Ticker CreateTicker() => new PhoneTicker(loop);

        public Assembly[] GetAssemblies()
        {
            foreach (AssemblyName name in head.GetReferencedAssemblies())
                try { Assembly.Load(name); } catch (IOException) { }
            return AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).ToArray();
        }

        public string GetHash(string input) =>
            string.Concat(MD5.HashData(Encoding.UTF8.GetBytes(input)).Select(b => b.ToString("x2")));

        public string GetMD5Hash(string input) => GetHash(input);

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
        {
            NamedSize.Micro => 10,
            NamedSize.Small => 14,
            NamedSize.Medium => 17,
            NamedSize.Large => 22,
            NamedSize.Body => 16,
            NamedSize.Header => 96,
            NamedSize.Title => 24,
            NamedSize.Subtitle => 16,
            NamedSize.Caption => 12,
            _ => 14,
        };

        public Color GetNamedColor(string name) => Color.Default;

        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) =>
            new HttpClient().GetStreamAsync(uri, cancellationToken);

        /// <summary>
        /// This throws in this stub, whereas Forms on Android returns the app's isolated storage.
        /// </summary>
        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException("no isolated storage on the stand-in");

        public void OpenUriAction(Uri uri) => Emulator.Print("open uri: " + uri.OriginalString);

        public void StartTimer(TimeSpan interval, Func<bool> callback) => loop.StartTimer(interval, callback);

        public void QuitApplication() => Emulator.Quit();

        /// <summary>
        /// In this stub every element measures 0 by 0, whereas Forms on Android measures the
        /// element's native view.
        /// </summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) =>
            new SizeRequest(new Size(0, 0));
    }

    /// <summary>Drives Forms animations from the main loop, one frame every 16 ms while any runs.</summary>
    sealed class PhoneTicker : Ticker
    {
        readonly MainLoop loop;
        int generation;

        public PhoneTicker(MainLoop loop) { this.loop = loop; }

        protected override void EnableTimer()
        {
            int mine = ++generation;
            loop.StartTimer(TimeSpan.FromMilliseconds(16), () =>
            {
                if (mine != generation) return false;
                SendSignals();
                return mine == generation;
            });
        }

        protected override void DisableTimer() => generation++;
    }

    sealed class PhoneInfo : DeviceInfo
    {
        public override Size PixelScreenSize => new Size(1080, 1920);
        public override Size ScaledScreenSize => new Size(360, 640);
        public override double ScalingFactor => 3;
    }

    sealed class PhoneResources : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }
}
