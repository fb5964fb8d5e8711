/*
 * Covers the first-run settings form, saving and validating settings, alarm messages, leaving the
 * app and platform services, with each test acting through Do and checking printed lines with
 * Expect and the database through App.Db. The helpers build on each other: SettingsSavedAndClosed
 * saves settings and returns to the device list, DeviceAdded adds device 123 and then waits for
 * the list's worker to go idle, and the device and alarm tests start from there. The private
 * statics of DeviceList and ListOfInputsOutputs are read by reflection to wait for their workers
 * and to check that they end.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using pribeRo.Droid;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android.StandIn;
using Xunit;

namespace pribeRo.Tests
{
    /// <summary>
    /// Tests begin with no settings stored, which is why several start on the settings form.
    /// </summary>
    public class StartAndSettingsTests : AppTest
    {
        [Fact]
        public void J01_Start_ShowsDeviceListAndOpensSettingsOnFirstRun()
        {
            // With nothing saved, the app opens the settings form, and its server URL entry is
            // empty.
            Expect("entry serverUrl:");
            Expect("button: Spremi");
        }

        [Fact]
        public void J02_EditSettings_SavedValuesShownAgain()
        {
            SaveSettings();
            Do("type port 15003", "tap Spremi");
            Expect("Uspješno pohranjeno u bazu!");
            Do("answer OK", "tap Zatvori", "tap Postavke");
            Expect("entry serverUrl: 127.0.0.1");
            Expect("entry port: 15003");
            // Reading settings row 1 back shows that the port shown is the stored value, not just
            // the entry's text.
            Assert.Equal(15003, App.Db.GetSettings(1).TcpPort);
        }

        [Fact]
        public void J02_EditSettings_EmptyUrlOrNonNumericPortIsRefusedAndNotSaved()
        {
            Expect("entry serverUrl:");
            Do("type port 15000", "type devicePortInLocal 15001", "tap Spremi");
            // The empty server URL is refused before the port is looked at.
            Expect("Molim unesite ispravnu vrijednost u server url polje");
            Do("answer OK", "type serverUrl 127.0.0.1", "type port abc", "tap Spremi");
            Expect("Molim unesite ispravnu vrijednost u port polje");
            // RESTserverPort is validated as a port as well and gets the same message as the main
            // port.
            Do("answer OK", "type port 15000", "type RESTserverPort x1", "tap Spremi");
            Expect("Molim unesite ispravnu vrijednost u port polje");
            // Every refusal must leave nothing saved, so settings row 1 still does not exist.
            Assert.Null(App.Db.GetSettings(1));
        }

        [Fact]
        public void J17_ViewAlarmMessages_ListsSerialTimeAndText()
        {
            OpenAlarmMessagesAfterPush("Alarm test");
            // The row holds the serial, a two-two-four digit date, a six-digit time, then a colon
            // and the message text.
            Assert.Matches(@"^item: 123 \| \d\d\.\d\d\.\d{4} \d\d:\d\d:\d\d:Alarm test$", LastScreen().Single(l => l.StartsWith("item:")));
        }

        [Fact]
        public void J18_DeleteOneAlarmMessage_ToastAndRowGone()
        {
            OpenAlarmMessagesAfterPush("Alarm test");
            // Deletes the row through its context menu for serial 123.
            Do("menu 123 Obriši");
            Expect("toast: Poruka alarma uspješno obrisana!");
            Assert.Empty(App.Db.GetMessages());
            Assert.DoesNotContain(LastScreen(), l => l.StartsWith("item:"));
        }

        [Fact]
        public void J19_DeleteAllAlarmMessages_ListEmpty()
        {
            OpenAlarmMessagesAfterPush("Prvi", "Drugi");
            Do("tap Obriši sve");
            Assert.Empty(App.Db.GetMessages());
            Assert.DoesNotContain(LastScreen(), l => l.StartsWith("item:"));
        }

        [Fact]
        public void J20_PrivacyPolicy_OpensItsAddress()
        {
            Expect("label: Privacy Policy");
            // Tapping the label hands its address to the platform to open.
            Do("tap Privacy Policy");
            Expect("open uri: http://privacy.example");
        }

        [Fact]
        public void J21_Leave_BackEndsWorkerAndApp()
        {
            SettingsSavedAndClosed();
            // DeviceList's private static mainThread is its worker, and it must be alive before
            // leaving and ended afterwards.
            var worker = (Thread)typeof(DeviceList).GetField("mainThread", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Assert.True(worker.IsAlive);
            Do("back");
            Expect("app finished");
            // A bounded Join stops a stuck worker from hanging the test; the phone must also
            // report that the app has stopped.
            Assert.True(worker.Join(TimeSpan.FromSeconds(5)));
            Assert.False(Phone.IsRunning);
        }

        [Fact]
        public void J39_ToastsAndVibration_ReachThePlatform()
        {
            // DeviceAdded's toast is shown before the worker goes idle, so it is already among the
            // printed lines.
            DeviceAdded();
            Assert.Contains("toast: Uređaj uspješno dohvaćen!", Phone.Lines);
            OpenDevice123();
            Do("tap Roleta");
            Expect("vibrate");
        }

        [Fact]
        public void J41_BackOverride_DevicePageClosesItsConnection()
        {
            DeviceAdded();
            OpenDevice123();
            // The page's worker is a private static, so it is read repeatedly until it exists and
            // is alive.
            FieldInfo field = typeof(ListOfInputsOutputs).GetField("workerThread", BindingFlags.NonPublic | BindingFlags.Static);
            Thread worker = null;
            // The page is printed just before it gets Appearing, which starts its worker.
            Assert.True(SpinWait.SpinUntil(() => (worker = (Thread)field.GetValue(null))?.IsAlive == true, TimeSpan.FromSeconds(10)));
            // Back while the worker ends an opening step waits on it for good (a known risk), so the page is let settle.
            Assert.True(SpinWait.SpinUntil(() => Controller.Device(123).Requests.Contains("T"), TimeSpan.FromSeconds(10)));
            Thread.Sleep(1000);
            Do("back");
            Expect("== Moji uređaji ==");
            // Only the page's CustomBackButtonAction ends its worker; a plain pop leaves it running.
            Assert.True(worker.Join(TimeSpan.FromSeconds(10)));
            // Once the worker has ended, the shared adapter is cleared as well.
            Assert.Null(App.nAdapter);
        }

        [Fact]
        public void J42_PicturePicker_ResultCompletesTheTask()
        {
            // A real file sits behind the picked URI, so the returned stream can be read back and
            // compared.
            string file = Path.Combine(DataDir, "picked.png");
            File.WriteAllText(file, "picture");
            Assert.Equal("picture", new StreamReader(Pick(Result.Ok, new Intent { Data = Android.Net.Uri.Parse("file://" + file) })).ReadToEnd());
            // A cancelled pick completes with a null stream instead of failing.
            Assert.Null(Pick(Result.Canceled, null));
        }

        /// <summary>
        /// Device 123 added through the relay, and the list's worker idle again: the row and the toast
        /// show a moment before the worker closes the link, and until then a tap or toolbar item is refused.
        /// </summary>
        void DeviceAdded()
        {
            SettingsSavedAndClosed();
            AddDevice();
            FieldInfo state = typeof(DeviceList).GetField("currentState", BindingFlags.NonPublic | BindingFlags.Static);
            // Both conditions must hold: a null adapter means the link is closed, and the state
            // means the list is waiting for the user again.
            Assert.True(SpinWait.SpinUntil(() => App.nAdapter == null && (int)state.GetValue(null) == 11 /* WaitingForUserAction */, TimeSpan.FromSeconds(10)));
        }

        void SettingsSavedAndClosed()
        {
            SaveSettings();
            Do("tap Zatvori");
            Expect("== Moji uređaji ==");
        }

        Stream Pick(Result result, Intent data)
        {
            Task<Stream> task = null;
            Phone.Mark();
            // The picker starts on the UI loop, and its task must stay pending until a result is
            // fed in.
            Emulator.Loop.Invoke(() => task = DependencyService.Get<IPicturePicker>().GetImageStreamAsync());
            Expect("start activity for result");
            Assert.False(task.IsCompleted);
            // Feeds the result under the main activity's pick request code, which completes the
            // task.
            Emulator.ActivityResult(MainActivity.PickImageId, result, data);
            Assert.True(task.Wait(TimeSpan.FromSeconds(10)));
            return task.Result;
        }

        void OpenDevice123()
        {
            Do("tap Kuca");
            Expect("== Kuca ==");
            Expect("°C | Dnevna soba");
        }

        void OpenAlarmMessagesAfterPush(params string[] messages)
        {
            DeviceAdded();
            foreach (string m in messages)
            {
                Do("push 123 " + m);
            }
            Do("tap Postavke", "tap Pogledaj poruke alarma");
            Expect("== Poruke alarma ==");
            // Waiting for the last message ensures every push is on the list before the test goes
            // on.
            Expect(messages.Last());
        }

        /// <summary>The lines of the screen now shown, from its title on.</summary>
        string[] LastScreen()
        {
            // Show reprints the current screen, and waiting for Zatvori's button ensures the
            // reprint has got that far before the lines are read.
            Do("show");
            Expect("button: Zatvori");
            var lines = Phone.Lines;
            // The last title marks the newest print, and earlier screens are dropped: with titles
            // at indexes 3 and 20, lines from index 20 on are returned.
            int title = lines.ToList().FindLastIndex(l => l.StartsWith("== "));
            return lines.Skip(title).ToArray();
        }
    }
}
