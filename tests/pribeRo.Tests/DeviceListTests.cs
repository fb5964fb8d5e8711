/*
 * Runs the device list and alarm-subscription screens against the relay server the Controller
 * serves. Devices 123 (PIN 1234) and 456 (PIN 4321) are fetched through the Dodaj sheet. The tests
 * then check the printed page, the requests each device received, the app's stored rows and the
 * OneSignal tags. ListWith123 is the usual start: settings saved, list open and device 123 added,
 * which also sets its alarm tag. ExpectGone and the opacity and notification loops poll, because
 * those changes appear some time after the action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using OneSignalSDK.Xamarin;
using Xunit;

namespace pribeRo.Tests
{
    /// <summary>The device list over the relay server, and the alarm subscriptions (J03-J16).</summary>
    public class DeviceListTests : AppTest
    {
        /// <summary>
        /// Device 123's serial as eight hex digits (0x7B is 123); J13 expects the subscriptions
        /// page to list this tag as 123.
        /// </summary>
        const string Tag123 = "0000007B";

        void Add(int serial, string pin)
        {
            Retry("tap Dodaj", "sheet: Izaberite akciju:");
            // Fetches the device by serial and PIN; the caller then expects the success or error
            // text.
            Do("answer Dohvati uređaj preko vanjskog servera", "type deviceId " + serial, "type devicePassword " + pin, "tap Spremi");
        }

        /// <summary>Settings saved, back on the list with device 123 added.</summary>
        void ListWith123()
        {
            SaveSettings();
            Do("tap Zatvori");
            Add(123, "1234");
            Expect("Uređaj uspješno dohvaćen!");
        }

        void OpenSubscriptions()
        {
            Retry("tap Postavke", "entry serverUrl:");
            Do("tap Pogledaj pretplatu na alarme");
            Expect("== Trenutno ste pretplaćeni na ==");
        }

        /// <summary>The lines of the page shown now.</summary>
        List<string> Screen()
        {
            Do("show");
            var lines = Phone.Lines.ToList();
            // Keeps the lines from the last page header ("== ") to the end. With no header,
            // FindLastIndex gives -1 and Skip(-1) keeps every line.
            return lines.Skip(lines.FindLastIndex(l => l.StartsWith("== "))).ToList();
        }

        void ExpectGone(string text)
        {
            // Polls up to 20 times, 500 ms apart, before the final check.
            for (int i = 0; i < 20 && Screen().Any(l => l.Contains(text)); i++) Thread.Sleep(500);
            Assert.DoesNotContain(Screen(), l => l.Contains(text));
        }

        /// <summary>
        /// Blocks on the task's Result until the tags are read.
        /// </summary>
        static Dictionary<string, object> Tags() => OneSignal.Default.GetTags().Result;

        IReadOnlyList<string> Received(int serial) => Controller.Device(serial).Requests;

        [Fact]
        public void J03_DeviceStatus_UnreachableRedReachableGreen()
        {
            ListWith123();
            Add(456, "4321");
            Expect("Uređaj uspješno dohvaćen!");
            // Only 456 is down, so after the status refresh 123 stays green and 456 turns red.
            Controller.Command("down 456");
            Retry("tap Stanje uređaja", "Ažuriram status uređaja!");
            Expect("Stanje uređaja uspješno ažurirano!");
            var screen = Screen();
            Assert.Contains("item: Kuca | 123 (house_green.png)", screen);
            Assert.Contains("item: Vikendica | 456 (house_red.png)", screen);
        }

        [Fact]
        public void J04_AddDeviceViaServer_RowAndAlarmTag()
        {
            ListWith123();
            Expect("item: Kuca | 123");
            // The add sets the tag to "1", and the device saw only a login with PIN 1234 and one
            // GET_ALL.
            Assert.Equal("1", Tags()[Tag123]);
            Assert.Equal(new[] { "L1234", "<GET_ALL>" }, Received(123));
        }

        [Fact]
        public void AddDevice_WrongPinOrUnknownSerial_NoRowNoTag()
        {
            SaveSettings();
            Do("tap Zatvori");
            // A wrong PIN and an unknown serial each leave no list row and no tag.
            Add(123, "9999");
            Expect("Pogrešan PIN!");
            Add(777, "1234");
            Expect("Uređaj ne postoji na tom serveru!", 60);
            Assert.DoesNotContain(Screen(), l => l.StartsWith("item:"));
            Assert.Empty(Tags());
        }

        [Fact]
        public void J06_OpenDeviceViaServer_TilesWithValues()
        {
            ListWith123();
            Retry("tap Kuca", "== Kuca ==");
            Expect("item: 21.5°C | Dnevna soba");
            Expect("item: 8.0°C | Vani");
            var screen = Screen();
            foreach (string tile in new[] { "Ulazna vrata", "Prozor kuhinja", "Grijanje", "Garaza", "Roleta", "Navodnjavanje" })
                Assert.Contains(screen, l => l.StartsWith("item: " + tile + " ("));
            // The first two requests come from the add (L1234, GET_ALL). Opening the page logs in
            // again, then asks BAZA? and then ?.
            Assert.Equal(new[] { "L1234", "<BAZA?>", "?" }, Received(123).Skip(2).Take(3));
        }

        [Fact]
        public void J08_OfflinePage_ServerStopped_DimmedWithStoredValues()
        {
            ListWith123();
            Retry("tap Kuca", "== Kuca ==");
            Expect("item: 21.5°C | Dnevna soba");
            Do("back");
            Expect("== Moji uređaji ==");
            // With the server stopped, the page still opens under OFFLINE MODE and shows stored
            // values.
            Controller.Stop();
            Retry("tap Kuca", "toolbar: OFFLINE MODE");
            Expect("item: 8.0°C | Vani");
            // dimmed as it appears
            var page = ((Xamarin.Forms.NavigationPage)Xamarin.Forms.Application.Current.MainPage).CurrentPage;
            for (int i = 0; i < 20 && page.Opacity != 0.5; i++) Thread.Sleep(250);
            Assert.Equal("Kuca", page.Title);
            Assert.Equal(0.5, page.Opacity);
        }

        [Fact]
        public void J09_ChangedConfiguration_DownloadedAgain()
        {
            ListWith123();
            // bump makes the device report a changed configuration, so the next open prompts.
            Controller.Command("bump 123");
            Retry("tap Kuca", "alert: Konfiguracija! | Konfiguracija je promjenjena od strane drugog korisnika");
            Do("answer Da");
            Expect("Uređaj uspješno dohvaćen!");
            Expect("item: Kuca | 123");
            // Da downloads the configuration again, so there are two GET_ALL requests in all: the
            // add's and this one.
            Assert.Equal(2, Received(123).Count(r => r == "<GET_ALL>"));
            // the new version is stored: the next open does not ask again
            Retry("tap Kuca", "== Kuca ==");
            Expect("item: 21.5°C | Dnevna soba");
            Assert.False(Phone.WaitFor("Konfiguracija je promjenjena", TimeSpan.Zero));
        }

        [Fact]
        public void J10_EditDevice_NameAndPinStoredInDevice()
        {
            ListWith123();
            // a device that takes its time to answer still gets the configuration once
            Controller.RequestReceived += (serial, payload) => { if (payload.StartsWith("<SETTINGS>")) Thread.Sleep(400); };
            Retry("menu Kuca Uredi", "== Uređaj ==");
            Do("type deviceName Garaza kuca", "tap Spremi");
            Expect("Uređaj je uspješno modificiran!");
            Expect("alert: Konfiguracija! | Želite li pohraniti novu konfiguraciju u uređaj?");
            Do("answer Da");
            Expect("Konfiguracija uspješno spremljena u uređaj!");
            Assert.Equal("Garaza kuca", Controller.Device(123).Name);

            Retry("menu Garaza kuca Uredi", "== Uređaj ==");
            // The new PIN is typed into serverUrl and travels as a LOGIN request, which is the
            // last request the device saw.
            Do("tap Promjena PIN-a", "type serverUrl 5555", "tap ACCEPT", "tap Spremi");
            Expect("alert: Konfiguracija!");
            Do("answer Da");
            Expect("Konfiguracija uspješno spremljena u uređaj!");
            Assert.Equal("<LOGIN>5555</LOGIN>", Received(123).Last());
            Assert.Equal("5555", Controller.Device(123).Pin);

            // a PIN with a markup character reaches the device as it was typed
            Retry("menu Garaza kuca Uredi", "== Uređaj ==");
            Do("tap Promjena PIN-a", "type serverUrl 55<5", "tap ACCEPT", "tap Spremi");
            Expect("alert: Konfiguracija!");
            Do("answer Da");
            Expect("Konfiguracija uspješno spremljena u uređaj!");
            Assert.Equal("55<5", Controller.Device(123).Pin);
            // the slow device got the configuration once (the PIN changes send only the PIN)
            Assert.Single(Received(123), r => r.StartsWith("<SETTINGS>"));
        }

        [Fact]
        public void EditDevice_AnswerNo_RenamedOnlyOnPhone()
        {
            ListWith123();
            Retry("menu Kuca Uredi", "== Uređaj ==");
            Do("type deviceName Vila", "tap Spremi");
            Expect("alert: Konfiguracija!");
            Do("answer Ne");
            Assert.Contains("item: Vila | 123 (house_green.png)", Screen());
            Assert.Equal("Kuca", Controller.Device(123).Name);
            // Still only the two requests from the add: answering Ne sent nothing, though the
            // phone's list shows the new name.
            Assert.Equal(2, Received(123).Count);
        }

        [Fact]
        public void J11_DeleteDevice_RowDataAndTagGone()
        {
            ListWith123();
            Retry("menu Kuca Obriši", "alert: Brisanje | Želite li stvarno obrisati uređaj?");
            Do("answer Da");
            Expect("Uspješno obrisano!");
            ExpectGone("item: Kuca");
            // Deleting also removes the tag and the device's input/output and logic rows from the
            // app's store.
            Assert.False(Tags().ContainsKey(Tag123));
            Assert.Empty(App.Db.GetInputOutputsForDevice(123));
            Assert.Empty(App.Db.GetAllLogicForDevice(123));
        }

        [Fact]
        public void J12_OpenFromAlarmNotification_DeviceOpens()
        {
            ListWith123();
            // push raises an alarm notification for 123. Opening it while the app sleeps and then
            // resuming must land on the Kuca page with live values.
            Do("push 123 Alarm!");
            // opening a notification brings the activity back to the front
            Do("sleep", "open 123", "resume");
            Expect("== Kuca ==");
            Expect("item: 21.5°C | Dnevna soba");
        }

        [Fact]
        public void J13_ViewAlarmSubscriptions_TagListedAsSerial()
        {
            ListWith123();
            OpenSubscriptions();
            Expect("item: 123 | Pretplaćeno");
        }

        [Fact]
        public void J14_SubscribeToAlarms_StoredDeviceTagSet()
        {
            ListWith123();
            // The tag is removed first, so only the subscribe step below can set it back to "1".
            OneSignal.Default.DeleteTag(Tag123).Wait();
            OpenSubscriptions();
            Do("tap Dodaj", "type deviceId 123", "tap Spremi");
            Expect("item: 123 | Pretplaćeno");
            Assert.Equal("1", Tags()[Tag123]);
        }

        [Fact]
        public void SubscribeToAlarms_SerialNotStoredOrNotNumber_NoTag()
        {
            // No device has been fetched yet, so a numeric serial is refused as not stored and a
            // non-number as invalid; neither sets a tag.
            SaveSettings();
            Do("tap Pogledaj pretplatu na alarme");
            Expect("== Trenutno ste pretplaćeni na ==");
            Do("tap Dodaj", "type deviceId 123", "tap Spremi");
            Expect("toast: Da bi se pretplatili na alarme uređaja potrebno je najprije dohvatiti konfiguraciju uređaja!");
            Do("tap Dodaj", "type deviceId abc", "tap Spremi");
            Expect("toast: Molim unesite ispravan serijski broj!");
            Assert.Empty(Tags());
        }

        [Fact]
        public void J15_RemoveSubscription_TagAndRowGone()
        {
            ListWith123();
            OpenSubscriptions();
            Expect("item: 123 | Pretplaćeno");
            Do("menu 123 Obriši");
            ExpectGone("item: 123");
            Assert.Empty(Tags());
        }

        [Fact]
        public void J16_ClearNotifications_ShownCleared()
        {
            ListWith123();
            Do("push 123 Alarm!");
            // The push leaves exactly one shown notification. Clearing is then polled up to 20
            // times, 250 ms apart.
            Assert.Single(OneSignal.Default.Shown);
            OpenSubscriptions();
            Do("tap Obriši sve notifikacije");
            for (int i = 0; i < 20 && OneSignal.Default.Shown.Count > 0; i++) Thread.Sleep(250);
            Assert.Empty(OneSignal.Default.Shown);
        }
    }
}
