using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using AndroidHost;
using Controller;
using Xamarin.Forms.Platform.Android.StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace pribeRo.Tests
{
    /// <summary>
    /// One run of the app as a user has it: the Controller on free loopback ports, the phone
    /// stand-in started from the head's launcher activity in a fresh ANDROID_DATA, and commands
    /// typed on its text screen.
    /// </summary>
    public abstract class AppTest : IDisposable
    {
        // The proxy setting is read once per process, so the logger keeps one port for every test.
        static readonly int HttpPort = FreePort();

        static AppTest()
        {
            Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + HttpPort);
            Environment.SetEnvironmentVariable("no_proxy", "127.0.0.1,localhost");
        }

        protected readonly Simulator Controller;
        protected readonly string DataDir;
        protected Phone Phone;

        protected AppTest()
        {
            DataDir = Path.Combine(Path.GetTempPath(), "pribeRo-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataDir);
            Controller = new Simulator(0, HttpPort, Path.Combine(AppContext.BaseDirectory, "devices"),
                new Dictionary<int, int> { { 123, 0 }, { 456, 0 } });
            Controller.Start();
            StartApp();
        }

        static void EndWorker(Type page, string thread, string state)
        {
            const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Static;
            var worker = (Thread)page.GetField(thread, flags).GetValue(null);
            FieldInfo field = page.GetField(state, flags);
            object exit = field.FieldType.IsEnum ? Enum.Parse(field.FieldType, "ExitThread") : (object)28;
            // After an await the list's worker goes on on the thread pool, with its thread ended, so
            // the state is set at least once and the loop is given time to see it.
            for (int i = 0; i < 100 && (i < 6 || (worker != null && worker.IsAlive)); i++)
            {
                field.SetValue(null, exit);
                DeviceList.cannOpenNexTView.Set();
                Thread.Sleep(50);
            }
        }

        protected void StartApp()
        {
            Phone = Phone.Start(DataDir, TextWriter.Null);
            Phone.Mark();
            Expect("== Moji uređaji ==");
            // The list refuses its toolbar until the status sweep of its first appearing is done.
            Expect("Stanje uređaja uspješno ažurirano!");
        }

        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>Types the commands; the following Expect looks only at what is printed after them.</summary>
        protected void Do(params string[] commands)
        {
            Phone.Mark();
            foreach (string c in commands)
            {
                Phone.Send(c);
            }
        }

        protected void Expect(string text, int seconds = 30)
        {
            Assert.True(Phone.WaitFor(text, TimeSpan.FromSeconds(seconds)),
                "not printed: " + text + "\n" + string.Join("\n", Phone.Lines.Skip(Math.Max(0, Phone.Lines.Count - 40))));
        }

        /// <summary>
        /// The list refuses its toolbar, rows and context actions until its worker is idle again,
        /// which happens just after the toast of the job before: the user tries again.
        /// </summary>
        protected void Retry(string command, string shows)
        {
            for (int i = 0; i < 10; i++)
            {
                Do(command);
                if (Phone.WaitFor(shows, TimeSpan.FromSeconds(3))) return;
            }
            Expect(shows, 1);
        }

        protected static void WaitUntil(Func<bool> condition, string what, int seconds = 15)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < end, "timed out: " + what);
                Thread.Sleep(100);
            }
        }

        /// <summary>Reads the screen's elements on the main loop.</summary>
        protected static T OnMain<T>(Func<T> read)
        {
            T value = default;
            Emulator.Loop.Invoke(() => value = read());
            return value;
        }

        /// <summary>The requests device 123 got, in order.</summary>
        protected IReadOnlyList<string> Requests => Controller.Device(123).Requests;

        /// <summary>Settings saved, device 123 "Kuca" added through the relay and its page open.</summary>
        protected void OpenKuca()
        {
            SaveSettings();
            Do("tap Zatvori");
            AddDevice(123, "1234");
            Retry("tap Kuca", "== Kuca ==");
            Expect("item: Navodnjavanje");
        }

        /// <summary>Fills the settings page (open by itself on a first run) and saves it.</summary>
        protected void SaveSettings(bool localNetwork = false, int? lanPort = null)
        {
            Expect("== ", 10);
            Do("type serverUrl 127.0.0.1", "type port " + Controller.RelayPort,
               "type RESTserverUrl 127.0.0.1", "type RESTserverPort " + Controller.HttpPort,
               "type devicePortInLocal " + (lanPort ?? Controller.LanPort(123)));
            if (localNetwork)
            {
                Do("toggle useOffline");
            }
            Do("tap Spremi");
            Expect("Uspješno pohranjeno u bazu!");
            Do("answer OK");
        }

        /// <summary>Adds a device through the relay server, as the Dodaj toolbar item does.</summary>
        protected void AddDevice(int serial = 123, string pin = "1234")
        {
            Do("tap Dodaj");
            Expect("sheet: Izaberite akciju:");
            Do("answer Dohvati uređaj preko vanjskog servera", "type deviceId " + serial, "type devicePassword " + pin, "tap Spremi");
            Expect("Uređaj uspješno dohvaćen!");
        }

        /// <summary>
        /// Ends the app's static workers (the device list's and the device page's) and its link, so
        /// the next test's App runs alone in this process. Back is not used here: pressed while the
        /// list's worker ends a step, it waits for that worker for good.
        /// </summary>
        public virtual void Dispose()
        {
            App.nAdapter?.Close();
            App.nAdapter = null;
            // A new process starts awake with no notification to open.
            App.AppisInPause = false;
            App.NextDeviceOpen = 0;
            EndWorker(typeof(ListOfInputsOutputs), "workerThread", "currentAppState");
            EndWorker(typeof(DeviceList), "mainThread", "currentState");
            Phone.Stop();
            Controller.Stop();
            try { Directory.Delete(DataDir, true); } catch (IOException) { }
        }
    }
}
