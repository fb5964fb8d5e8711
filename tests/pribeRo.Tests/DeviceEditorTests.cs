/*
 * Drives device 123's page with text commands (Do) and waits for the printed screen lines
 * (Expect). It then checks what the app sent, by matching the raw request strings in Requests, and
 * what the device now holds, by reading the logic and output fields the Controller keeps for it.
 * Each test starts with OpenKuca. Editor tests reach their editor through EditTile, while the
 * gauge and chart tests read the Syncfusion views on the main thread through OnMain. A save is
 * proven twice: by the order of the frames (a LOGIC or SET, then a BAZA) and by the stored field
 * values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Syncfusion.SfChart.XForms;
using Syncfusion.SfGauge.XForms;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android.StandIn;
using Xunit;

namespace pribeRo.Tests
{
    /// <summary>The editors of device 123 "Kuca"'s page, its gauge and chart, and pause/resume: J28-J37.</summary>
    public class DeviceEditorTests : AppTest
    {
        /// <summary>
        /// Fields of the logic entry with this id as device 123 now stores it, keyed by field name
        /// such as DT or TXT.
        /// </summary>
        IReadOnlyDictionary<string, string> LogicOnDevice(int id) => Controller.Device(123).LogicFields(id);

        /// <summary>Settings mode, a tap on the tile, and the chosen entry of its menu.</summary>
        protected void EditTile(string tile, string action)
        {
            // Each call taps Postavke once, and that tap toggles settings mode (J31 shows a second
            // tap switching it off). A test that edits again in the same visit therefore taps the
            // tile directly, as J28 does.
            Do("tap Postavke");
            Expect("Aktivirali ste mod postavki!");
            Do("tap " + tile);
            Expect("sheet: Izaberite akciju:");
            Do("answer " + action);
        }

        /// <summary>
        /// The last page of type T in the shown chain, read on the main thread. It is null when
        /// none is open, which the settings refusal test uses to prove its page stayed.
        /// </summary>
        protected static T Top<T>() where T : Page => OnMain(() => Emulator.Screen.Chain().OfType<T>().LastOrDefault());

        /// <summary>The scale of the open gauge: its range and its pointer (TSet).</summary>
        protected static (double, double, double) Gauge() => OnMain(() =>
        {
            // Last() throws when no CircularDesiredTemp page is open, and only the first scale and
            // its first pointer are read.
            Scale s = Emulator.Screen.Chain().OfType<CircularDesiredTemp>().Last().FindByName<SfCircularGauge>("circularGauge").Scales[0];
            return (s.StartValue, s.EndValue, s.Pointers[0].Value);
        });

        /// <summary>
        /// Gives the index of the first request at or after from that starts with start, compared
        /// ordinally (exact characters and case), or -1 if there is none.
        /// </summary>
        int IndexOf(string start, int from = 0)
        {
            var r = Requests;
            for (int i = from; i < r.Count; i++)
                if (r[i].StartsWith(start, StringComparison.Ordinal)) return i;
            return -1;
        }

        /// <summary>The LOGIC of that SEL was sent, and a BAZA after it.</summary>
        void ExpectLogicThenBaza(int sel)
        {
            // The tests pass one less than the logic type in their names, e.g. J28's type 1 as SEL
            // 0 and J30's type 6 as SEL 5.
            int logic = IndexOf("<LOGIC><SEL>" + sel + "</SEL>");
            Assert.True(logic >= 0, "no LOGIC SEL " + sel);
            // The BAZA search starts at the LOGIC's index, so a BAZA sent earlier does not count;
            // if there is none, the -1 fails the check.
            Assert.True(IndexOf("<BAZA><OS>", logic) > logic, "no BAZA after the LOGIC");
        }

        [Fact]
        public void J28_InputLogic_SendsLogicType1ThenBaza()
        {
            OpenKuca();
            EditTile("Ulazna vrata", "Alarm vrata");
            Expect("entry deviceTimeout: 1.00");
            // a duration that is not a number is refused and the page stays
            Do("type deviceTimeout 2,5s", "tap Spremi");
            Expect("toast: Krivi format u polju trajanje impulsa!");
            // The comma is read as the decimal mark: 2,5 is saved as DT 250, the typed value times
            // 100. SMS is stored as REP 1.
            Do("type deviceTimeout 2,5", "type deviceMessage Vrata otvorena", "pick deviceReporting SMS", "tap Spremi");
            Expect("toast: Konfiguracija uspješno spremljena!");
            ExpectLogicThenBaza(0);
            var l = LogicOnDevice(1);
            Assert.Equal(("250", "Vrata otvorena", "1", "1"), (l["DT"], l["TXT"], l["REP"], l["IID"]));
            // a duration of 1000 s or more is shown as it is saved, and saved again unchanged
            Do("tap Ulazna vrata");
            Expect("sheet: Izaberite akciju:");
            Do("answer Alarm vrata", "type deviceTimeout 1500", "tap Spremi");
            Expect("toast: Konfiguracija uspješno spremljena!");
            Do("tap Ulazna vrata");
            Expect("sheet: Izaberite akciju:");
            Do("answer Alarm vrata");
            Expect("entry deviceTimeout: 1500.00");
            Do("tap Spremi");
            Expect("toast: Konfiguracija uspješno spremljena!");
            // 1500 becomes 150000 by the same factor of 100. Since the reopened editor showed
            // 1500.00, the value went through display and save without being scaled twice.
            Assert.Equal("150000", LogicOnDevice(1)["DT"]);
        }

        [Fact]
        public void J29_PulseOutputDuration_SendsSetAndBaza()
        {
            OpenKuca();
            EditTile("Garaza", "Promjena parametra");
            Expect("entry timeout: 20");
            Do("type timeout 35", "tap Spremi");
            Expect("toast: Senzor je uspješno modificiran!");
            // The app asks before sending. Only after Da should the SET for output 2 appear,
            // followed by a BAZA.
            Expect("alert: Konfiguracija! | Želite li poslati novu konfiguraciju u uređaj? [Da|Ne]");
            Do("answer Da");
            Expect("toast: Konfiguracija uspješno spremljena!");
            int set = IndexOf("<SET><OUTPUT><ID>2</ID>");
            Assert.True(set >= 0 && IndexOf("<BAZA><OS>", set) > set, "SET then BAZA");
            // The typed 35 is stored unscaled as TM of slot 2 in OUTPUT_SETTINGS, unlike the DT of
            // the door logic, which is times 100.
            Assert.Equal("35", Controller.Device(123).SlotFields("OUTPUT_SETTINGS", 2)["TM"]);
        }

        [Fact]
        public void J30_ResetLogic_SendsLogicType6()
        {
            OpenKuca();
            EditTile("Grijanje", "Reset grijanja");
            Expect("entry logicTimeout: 5");
            // logicName goes to TXT, logicTimeoutInactive to IT and logicTimeout to OT, as the
            // assert below reads them; OID is expected to be 1.
            Do("type logicName Reset peci", "type logicTimeoutInactive 20", "type logicTimeout 7", "tap Spremi");
            Expect("toast: Logika je uspješno modificirana!");
            Do("answer Da");
            Expect("toast: Konfiguracija uspješno spremljena!");
            ExpectLogicThenBaza(5);
            var l = LogicOnDevice(5);
            Assert.Equal(("Reset peci", "20", "7", "1"), (l["TXT"], l["IT"], l["OT"], l["OID"]));
        }

        [Fact]
        public void J31_TimerLogic_SendsLogicType5AndTapStartsWithNewTimeout()
        {
            OpenKuca();
            EditTile("Navodnjavanje", "Promjena parametra");
            Expect("entry timeout2: 15");
            // timeout is stored as OT and timeout2 as OTM2.
            Do("type timeout 3", "type timeout2 9", "tap Spremi");
            Expect("alert: Konfiguracija!");
            Do("answer Da");
            Expect("toast: Konfiguracija uspješno spremljena!");
            ExpectLogicThenBaza(4);
            Assert.Equal(("3", "9"), (LogicOnDevice(4)["OT"], LogicOnDevice(4)["OTM2"]));
            // With settings mode off, a tap runs the timer instead of opening the menu. The START
            // command must carry the newly saved OT of 3.
            Do("tap Postavke");
            Expect("Deaktivirali ste mod postavki!");
            Do("tap Navodnjavanje");
            WaitUntil(() => Requests.Contains("<EXT_CMD><ID>4</ID><CMD>START:3</CMD></EXT_CMD>"), "START:3", 30);
        }

        [Fact]
        public void J32_TemperatureAlarm_SendsLogicType2()
        {
            OpenKuca();
            EditTile("Vani", "Promjena parametra");
            Expect("entry deviceT1: 2");
            // A negative value with a decimal point is kept as typed (-3.5), and "SMS i TCP/IP" is
            // stored as REP 3.
            Do("type deviceT1 -3.5", "type deviceMessage Mraz vani", "pick deviceReporting SMS i TCP/IP", "tap Spremi");
            Expect("toast: Konfiguracija uspješno spremljena!");
            ExpectLogicThenBaza(1);
            var l = LogicOnDevice(2);
            Assert.Equal(("-3.5", "Mraz vani", "3", "2"), (l["T1"], l["TXT"], l["REP"], l["SIG"]));
        }

        [Fact]
        public void J33_TemperatureLogger_SendsLogicType7()
        {
            OpenKuca();
            EditTile("Dnevna soba", "Logika/e logiranja temperature");
            Expect("picker selectedTemp: Dnevna soba");
            // After the toggle, ACTIVE must read 0. Picking Vani gives SIG 2, the same SIG J32's
            // Vani alarm holds. "Oboje" is stored as REP 3, like "SMS i TCP/IP".
            Do("toggle deviceactive0", "type deviceTimeout 600", "pick selectedTemp Vani", "type deviceTXT Log vani",
               "pick deviceReporting Oboje", "tap Spremi");
            Expect("toast: Konfiguracija uspješno spremljena!");
            ExpectLogicThenBaza(6);
            var l = LogicOnDevice(6);
            Assert.Equal(("0", "2", "600", "Log vani", "3"), (l["ACTIVE"], l["SIG"], l["DS"], l["TXT"], l["REP"]));
        }

        [Fact]
        public void J34_DesiredTemperature_GaugeReadsChangesAndSendsTSet()
        {
            OpenKuca();
            Do("tap Dnevna soba");
            Expect("== Podešavanje temperature ==");
            Expect("label: 22 °C");
            // Opening the gauge asks the device for logic SEL 2, index 0, and shows the stored 22.
            Assert.Contains("<LOGIC_GET><SEL>2</SEL><IX>0</IX></LOGIC_GET>", Requests);
            // The scale runs 15 to 30 with the pointer at 22, read from the gauge view itself
            // rather than from the label.
            Assert.Equal((15.0, 30.0, 22.0), Gauge());
            // Two plus taps and one minus tap move 22 to 23, which closing sends as TS 23.
            Do("tap btnPlus", "tap btnPlus", "tap btnMinus");
            Expect("label: 23 °C");
            Do("tap btnClose");
            Expect("toast: Postavke su uspješno pohranjene u uređaj!");
            Assert.Equal(("23", "1"), (LogicOnDevice(3)["TS"], LogicOnDevice(3)["OID"]));
        }

        [Fact]
        public void J35_GaugeRangeAndMode_StoredAndUsedByTheGauge()
        {
            OpenKuca();
            Do("tap Dnevna soba");
            Expect("label: 22 °C");
            Do("tap Postavke");
            Expect("entry txtMinimum: 15");
            // The pointer starts at 22 and the maximum is now 23, so three plus taps stop at 23
            // instead of reaching 25. Hlađenje is stored as CON 0.
            Do("type txtMinimum 20", "type txtMaximum 23", "pick deviceControl Hlađenje", "tap Spremi");
            Expect("== Podešavanje temperature ==");
            // the new maximum stops the plus button at 23
            Do("tap btnPlus", "tap btnPlus", "tap btnPlus", "tap btnClose");
            Expect("toast: Postavke su uspješno pohranjene u uređaj!");
            Assert.Equal(("23", "0"), (LogicOnDevice(3)["TS"], LogicOnDevice(3)["CON"]));
            // reopened, the gauge and the settings show the stored range
            Do("tap Dnevna soba");
            Expect("label: 23 °C");
            // A scale of 20 to 23 with the pointer at 23 shows the stored range reached the gauge,
            // not only the settings page.
            Assert.Equal((20.0, 23.0, 23.0), Gauge());
            Do("tap Postavke");
            Expect("entry txtMaximum: 23");
            Expect("picker deviceControl: Hlađenje");
        }

        [Fact]
        public void J36_TemperatureChart_DayWeekMonthLoadTheLoggerReadings()
        {
            OpenKuca();
            EditTile("Dnevna soba", "Prikaz grafa temperature");
            Expect("button: Mjesec");
            ShowChart chart = Top<ShowChart>();
            // Points counts the ChartData items in the chart's first series. Readings counts the
            // device's readings for 1 whose date lies from from's date to today, both ends
            // included.
            int Points() => OnMain(() => chart.FindByName<SfChart>("sfchart").Series[0].ItemsSource.Cast<ChartData>().Count());
            int Readings(DateTime from) => Controller.Device(123).Readings(1).Count(r => r.Key.Date >= from.Date && r.Key.Date <= DateTime.Today);
            // Ending with Dan after Mjesec checks that the series is replaced by the shorter day
            // set, not added to. For example, with 30 readings in the month and 4 today, the last
            // step must come back down to 4.
            foreach (var (button, from) in new[] { ("Dan", DateTime.Today), ("Tjedan", DateTime.Now.AddDays(-7)),
                                                   ("Mjesec", DateTime.Now.AddMonths(-1)), ("Dan", DateTime.Today) })
            {
                Do("tap " + button);
                WaitUntil(() => Points() == Readings(from), button + ": " + Readings(from) + " points", 30);
            }
            // Without more readings in the week than in the day, the Dan and Tjedan steps could
            // pass on the same count and prove nothing.
            Assert.True(Readings(DateTime.Now.AddDays(-7)) > Readings(DateTime.Today));
            // closing while a day loads waits for the load without holding the screen, then closes
            Do("tap Dan");
            // The close runs on a pool thread, so a close that blocked until the load ended shows
            // up as Wait returning false after 20 seconds rather than as a hung test.
            Assert.True(Task.Run(() => Do("tap btnCancel")).Wait(TimeSpan.FromSeconds(20)), "the close held the screen");
            Expect("== Kuca ==");
        }

        [Fact]
        public void J37_PauseAndResume_ReconnectsOnTheDevicePage()
        {
            OpenKuca();
            // Requests sent before the sleep are skipped, so only a login made after the resume
            // counts.
            int before = Requests.Count;
            Do("sleep", "resume");
            Expect("toast: Ponovno spojen sa uređajem!");
            // a new login, the refresh, then the temperature polling again
            int login = IndexOf("L1234", before);
            Assert.True(login >= before, "no login after the resume");
            // The condition holds once a request starting with T follows a request starting with
            // ?, which itself follows the login.
            WaitUntil(() => IndexOf("T", IndexOf("?", login) + 1) > login, "refresh and polling after the reconnect", 30);
        }

        [Fact]
        public void PulseOutputDuration_DeviceDoesNotAnswer_OneToastAndTheTilesTakeTapsAgain()
        {
            OpenKuca();
            EditTile("Garaza", "Promjena parametra");
            Do("type timeout 35", "tap Spremi");
            Expect("alert: Konfiguracija! | Želite li poslati novu konfiguraciju u uređaj?");
            // The device goes down after the alert is shown but before Da, so the send itself
            // fails.
            Controller.Command("down 123");
            Do("answer Da");
            Expect("toast: Konfiguracija nije uspješno spremljena, molimo pokušajte ponovno!", 60);
            // The pause gives a second failure toast time to appear, so Assert.Single would catch
            // a doubled report.
            Thread.Sleep(1000);
            Assert.Single(Phone.Lines, l => l == "toast: Konfiguracija nije uspješno spremljena, molimo pokušajte ponovno!");
            // The menu opening again shows the tiles take taps after the failed send.
            Do("tap Garaza");
            Expect("sheet: Izaberite akciju:");
        }

        [Fact]
        public void Editors_DeclinedOrTooLongMessage_SendNothing()
        {
            OpenKuca();
            EditTile("Ulazna vrata", "Alarm vrata");
            Expect("entry deviceTimeout: 1.00");
            // A 32-character message brings up the too-long prompt. Answering Ne drops the edit
            // and returns to the device page rather than to the editor.
            Do("type deviceMessage " + new string('x', 32), "tap Spremi");
            Expect("alert: Konfiguracija! | Poruka je prevelika, želite li promjeniti unos? [Da|Ne]");
            Do("answer Ne");
            Expect("== Kuca ==");
            Do("tap Garaza");
            Expect("sheet: Izaberite akciju:");
            Do("answer Promjena parametra", "type timeout 35", "tap Spremi");
            Expect("alert: Konfiguracija! | Želite li poslati novu konfiguraciju u uređaj?");
            Do("answer Ne");
            // The wait gives any send time to arrive before the check that no LOGIC, SET or BAZA
            // request went out and that the logic text kept its earlier value.
            Thread.Sleep(2000);
            Assert.DoesNotContain(Requests, r => r.StartsWith("<LOGIC>") || r.StartsWith("<SET>") || r.StartsWith("<BAZA><OS>"));
            Assert.Equal("Alarm vrata", LogicOnDevice(1)["TXT"]);
        }

        [Fact]
        public void TemperatureSettings_EmptyOrNonNumeric_RefusedWithToasts()
        {
            OpenKuca();
            Do("tap Dnevna soba");
            Expect("label: 22 °C");
            Do("tap Postavke");
            Expect("entry txtMinimum: 15");
            // Nothing after the field name clears the maximum, which gives the empty-field toast;
            // "2x" then gives the format toast.
            Do("type txtMaximum ", "tap Spremi");
            Expect("toast: Molimo unesite vrijednosti u polje minimum i maksimum!");
            Do("type txtMaximum 2x", "tap Spremi");
            Expect("toast: Krivi format u polju min i/ili max!");
            Assert.NotNull(Top<TemperatureSettings>());
        }

        [Fact]
        public void SensorWithoutThermostat_TapOpensNoGauge()
        {
            OpenKuca();
            // Vani opens no gauge, so its tap only vibrates.
            Do("tap Vani");
            Expect("vibrate");
            // the tap is given back (taps while it is handled are ignored): the sensor with the
            // thermostat then opens its gauge, and only it asked for its logic
            for (int i = 0; i < 5 && !Phone.WaitFor("== Podešavanje temperature ==", TimeSpan.FromSeconds(2)); i++)
            {
                Do("tap Dnevna soba");
            }
            Expect("== Podešavanje temperature ==");
            // A single LOGIC_GET shows that the Vani tap sent no logic request of its own.
            Assert.Single(Requests, r => r.StartsWith("<LOGIC_GET>"));
        }
    }
}
