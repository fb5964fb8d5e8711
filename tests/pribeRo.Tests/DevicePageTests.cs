/*
 * Drives the device page of device 123 through the running app: each test opens it with OpenKuca,
 * taps or holds tiles, then checks what the phone printed, what the device received and the colour
 * bar under each tile. Requests holds the payloads the device got from the app's own worker, so
 * checks poll it with WaitUntil instead of asserting once. Tile trees belong to the UI loop and
 * are read inside OnMain, where Bar walks a tile's logical children down to its five-unit-high
 * StackLayout. Device-side changes come through Controller commands.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android.StandIn;
using Xunit;

namespace pribeRo.Tests
{
    /// <summary>The device page (ListOfInputsOutputs) of device 123 "Kuca": J22-J27, J38, J40.</summary>
    public class DevicePageTests : AppTest
    {
        /// <summary>
        /// Bars are compared against these exact colours, so a shade that differs in any channel
        /// keeps ExpectBar polling.
        /// </summary>
        static readonly Color Yellow = Color.Yellow, Grey = Color.FromHex("#515151");

        /// <summary>
        /// Each request is matched whole, so an XML payload must equal the sent string exactly, tag
        /// order included.
        /// </summary>
        void WaitForRequest(string payload) => WaitUntil(() => Requests.Contains(payload), "device got " + payload);

        /// <summary>
        /// Pre-order, depth-first walk: the element first, then each logical child's subtree in
        /// turn. Callers run it inside OnMain, because the tree belongs to the UI loop.
        /// </summary>
        static IEnumerable<Element> Tree(Element e) =>
            new[] { e }.Concat(((IElementController)e).LogicalChildren.SelectMany(Tree));

        /// <summary>
        /// J40 expects eight tile targets here once Navodnjavanje has been printed.
        /// </summary>
        static List<Element> Tiles() => OnMain(() => Emulator.Screen.Targets.Where(t => t.Kind == "tile").Select(t => t.Element).ToList());

        /// <summary>The colour bar under a tile's icon (yellow on, grey off, blue confirmed, red pending).</summary>
        static Color Bar(string tile) => OnMain(() => Tree(Emulator.Screen.Targets.First(t => t.Kind == "tile" && t.Keys.Contains(tile)).Element)
            .OfType<StackLayout>().First(s => s.HeightRequest == 5).BackgroundColor);

        /// <summary>
        /// Polls rather than reading once, because a tile's colour changes only after the device
        /// answers. Garaza, for instance, turns red while pending and grey again after its pulse,
        /// so a single read could land on the red.
        /// </summary>
        static void ExpectBar(string tile, Color color) => WaitUntil(() => Bar(tile) == color, tile + " bar " + color);

        [Fact]
        public void J22_LiveValues_PollsAtOnceShowsChangesAndLogsTemps()
        {
            // Logger resolves its file once per process, and this process runs one app per test.
            string log = DependencyService.Get<IFileHelper>().GetSharedFilePath("Log_sytatra_TEMP.txt");
            // Setting Logger's private static url by reflection makes the log land in a file the
            // test reads back at the end.
            typeof(Logger).GetField("url", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, log);
            // Checks that the log path lies under this test's data directory.
            Assert.StartsWith(DataDir, log);
            OpenKuca();
            // The page opens with the readings of the status asked before it (stored, then shown).
            WaitUntil(() => Phone.Lines.SkipWhile(l => l != "== Kuca ==").Count() > 10, "the page printed");
            // Take(11) keeps the check inside the page block, which is the title plus the ten
            // lines waited for above.
            Assert.Contains("item: 21.5°C | Dnevna soba (temp.png)", Phone.Lines.SkipWhile(l => l != "== Kuca ==").Take(11));
            // T is the page's live-values request; after it is seen, the grey bar reflects the
            // opening status rather than a later change.
            WaitForRequest("T");
            Assert.Equal(Grey, Bar("Ulazna vrata"));
            Phone.Mark();
            // Input 1 of device 123 is Ulazna vrata, so switching it on at the device must turn
            // the bar yellow without any tap.
            Controller.Command("input 123 1 1");
            ExpectBar("Ulazna vrata", Yellow);
            Controller.Command("temp 123 1 25.5");
            // The longer wait covers a polling cycle, since the new reading appears only after a
            // later answer.
            Expect("item: 25.5°C | Dnevna soba", 45);
            // The log line pairs the room with its value, which proves the changed temperature is
            // written as well as shown.
            WaitUntil(() => File.ReadAllText(log).Contains(": Dnevna soba ==> 25.5°C"), "log line");
        }

        [Fact]
        public void J23_Refresh_SendsStatusRequestAndRedraws()
        {
            OpenKuca();
            Expect("item: 8.0°C | Vani");
            WaitForRequest("T");
            // Counting the status requests sent so far lets the check below require exactly one
            // more after the tap.
            int asked = Requests.Count(r => r == "?");
            // Only the device's reading changes here, so 3.5 can appear only if Dodaj asks again
            // and the page redraws.
            Controller.Command("temp 123 2 3.5");
            Do("tap Dodaj");
            Expect("item: 3.5°C | Vani", 10);
            Assert.Equal(asked + 1, Requests.Count(r => r == "?"));
        }

        [Fact]
        public void J23_RefreshFails_ToastAndTheListTakesTapsAgain()
        {
            OpenKuca();
            // The page's first T is answered before the device goes down, or it heads the queue instead.
            WaitForRequest("T");
            Thread.Sleep(1000);
            Controller.Command("down 123");
            // After the failed refresh the page must toast, and the list must not stay blocked:
            // the Roleta tap that follows still vibrates.
            Do("tap Dodaj");
            Expect("toast: Greška prilikom ažuriranja podataka", 45);
            Do("tap Roleta");
            Expect("vibrate", 5);
        }

        [Fact]
        public void J24_SwitchOutput_EachSubtypeSendsItsCommandAndTheTileFollows()
        {
            OpenKuca();
            // The device handle is kept so output states can be read after each command.
            var device = Controller.Device(123);
            Do("tap Grijanje");
            Expect("vibrate");
            // Grijanje starts on, so its tap sends ACT D with ST 0 and leaves output 1 at 0.
            WaitForRequest("<OUTPUT><O><ID>1</ID><ACT>D</ACT><ST>0</ST></O></OUTPUT>");
            Assert.Equal(0, device.OutputState(1));
            ExpectBar("Grijanje", Grey);

            Do("tap Garaza");
            WaitForRequest("<OUTPUT><O><ID>2</ID><ACT>T</ACT><TM>20</TM></O></OUTPUT>");
            ExpectBar("Garaza", Grey);   // back from pending red after the 2 s pulse

            Do("tap Roleta");
            // Roleta's ACT P leaves output 3 at 1, which turns its bar yellow.
            WaitForRequest("<OUTPUT><O><ID>3</ID><ACT>P</ACT></O></OUTPUT>");
            Assert.Equal(1, device.OutputState(3));
            ExpectBar("Roleta", Yellow);

            Do("tap Navodnjavanje");
            // A tap sends START:5 as an EXT_CMD; the long press in J25 sends 15 instead.
            WaitForRequest("<EXT_CMD><ID>4</ID><CMD>START:5</CMD></EXT_CMD>");
            Assert.Equal(1, device.OutputState(4));
            ExpectBar("Navodnjavanje", Yellow);
        }

        [Fact]
        public void J24_Interlock_RefusesWhileTheLockingOutputIsOn()
        {
            // Another phone configured Garaza (2) to be locked by Grijanje (1), which is on.
            Controller.Device(123).Handle("<BAZA><OS><O><D>1</D><IM>4</IM></O><O><D>2</D><L>1</L><IM>18</IM></O></OS><IS></IS><V>1</V></BAZA>", new List<string>());
            OpenKuca();
            Do("tap Garaza");
            Expect("vibrate");
            Thread.Sleep(2000);   // a refusal shows nothing
            // A request naming ID 2 would mean the lock was ignored.
            Assert.DoesNotContain(Requests, r => r.Contains("<ID>2</ID>"));

            Do("tap Grijanje");
            // Waiting for grey makes sure output 1 is off before the retry; only then may Garaza's
            // timed command go out.
            ExpectBar("Grijanje", Grey);
            Do("tap Garaza");
            WaitForRequest("<OUTPUT><O><ID>2</ID><ACT>T</ACT><TM>20</TM></O></OUTPUT>");
        }

        [Fact]
        public void J25_LongPressTimer_StartsWithTheSecondDuration()
        {
            OpenKuca();
            // Holding instead of tapping picks the second duration, 15 rather than the tap's 5.
            Do("hold Navodnjavanje");
            Expect("vibrate");
            WaitForRequest("<EXT_CMD><ID>4</ID><CMD>START:15</CMD></EXT_CMD>");
            ExpectBar("Navodnjavanje", Yellow);
        }

        [Fact]
        public void J26_SettingsMode_GearsAndTheTileMenuInsteadOfSwitching()
        {
            OpenKuca();
            // Postavke toggles settings mode, and the toast plus the added settings.png icon
            // confirm that it is on.
            Do("tap Postavke");
            Expect("toast: Aktivirali ste mod postavki!");
            Expect("item: Grijanje (settings.png, heating.png)");
            Do("tap Grijanje");
            // In settings mode a tile tap opens an action sheet instead of switching, and each
            // tile kind lists its own first action.
            Expect("sheet: Izaberite akciju: [Reset grijanja|Promjena naziva|Odustani]");
            Do("answer Odustani", "tap Ulazna vrata");
            Expect("sheet: Izaberite akciju: [Alarm vrata|Promjena naziva|Odustani]");
            Do("answer Odustani", "tap Postavke");
            Expect("toast: Deaktivirali ste mod postavki!");
            Expect("item: Grijanje (heating.png)");
            // No OUTPUT request may exist, which proves that no tap in settings mode switched
            // anything.
            Assert.DoesNotContain(Requests, r => r.StartsWith("<OUTPUT>"));
        }

        [Fact]
        public void J26_ReopenedDevice_StartsOutOfSettingsMode()
        {
            OpenKuca();
            Do("tap Postavke");
            Expect("toast: Aktivirali ste mod postavki!");
            // Leaving and reopening must clear settings mode, so the first tap afterwards switches
            // Grijanje again.
            Do("back");
            Expect("== Moji uređaji ==");
            // Retry repeats the tap until the title shows, because the list may refuse taps for a
            // moment after returning.
            Retry("tap Kuca", "== Kuca ==");
            Do("tap Grijanje");
            WaitForRequest("<OUTPUT><O><ID>1</ID><ACT>D</ACT><ST>0</ST></O></OUTPUT>");
        }

        /// <summary>
        /// Shared path for the J27 tests: settings mode, then Grijanje's sheet, then Promjena
        /// naziva, which leads to the ChangeNameIcon page.
        /// </summary>
        void OpenRenameOfGrijanje()
        {
            OpenKuca();
            Do("tap Postavke", "tap Grijanje");
            Expect("sheet: Izaberite akciju:");
            Do("answer Promjena naziva");
            Expect("== ChangeNameIcon ==");
        }

        [Fact]
        public void J27_RenameTile_SendsSetThenBazaAndShowsNameAndIcon()
        {
            OpenRenameOfGrijanje();
            Do("type deviceName Radijator", "pick deviceImage Power", "tap Spremi");
            Expect("toast: Konfiguracija uspješno spremljena!");
            Expect("item: Radijator (settings.png, power.png)");
            // FindIndex gives -1 when no matching request exists, and the assertion below rejects
            // that, as it does a BAZA sent before the SET.
            int set = Requests.ToList().FindIndex(r => r.StartsWith("<SET><OUTPUT><ID>1</ID>") && r.Contains("<NAME>Radijator</NAME>"));
            int baza = Requests.ToList().FindIndex(r => r.StartsWith("<BAZA>") && r.Contains("<O><D>1</D><IM>29</IM></O>"));
            Assert.True(set >= 0 && baza > set, "SET then BAZA");
            // Reading the name back from the device's OUTPUT_SETTINGS slot 1 shows the SET was
            // applied, not merely sent.
            Assert.Equal("Radijator", Controller.Device(123).SlotFields("OUTPUT_SETTINGS", 1)["NAME"]);
        }

        [Fact]
        public void J27_NameOver31Characters_AsksAndNoSendsUnlessKept()
        {
            OpenRenameOfGrijanje();
            // The typed name is longer than 31 characters, so Spremi asks before doing anything.
            Do("type deviceName Grijanje dnevnog boravka i kuhinje", "tap Spremi");
            Expect("alert: Konfiguracija! | Naziv je prevelik, želite li promjeniti unos? [Da|Ne]");
            Do("answer Da", "tap Spremi");   // Da: stays for a correction
            Expect("alert: Konfiguracija! | Naziv je prevelik");
            // Ne returns to the device page without sending anything.
            Do("answer Ne");
            Expect("== Kuca ==");
            // The pause gives a late SET time to show up before the check that none was sent.
            Thread.Sleep(1000);
            Assert.DoesNotContain(Requests, r => r.StartsWith("<SET>"));
        }

        [Fact]
        public void J38_ConnectionLost_AlertAndThePageCloses()
        {
            OpenKuca();
            // Taking the device down while the page runs must end in the lost-connection alert;
            // the long wait gives the page time to notice the silence.
            Controller.Command("down 123");
            Expect("alert: Greška | Izgubljena veza sa uređajem [OK]", 100);
            Do("answer OK");
            Expect("== Moji uređaji ==");
        }

        [Fact]
        public void J38_ServerClosesTheLink_AlertAtOnce()
        {
            OpenKuca();
            WaitForRequest("T");
            // Stopping the controller closes the link from the server side, so the alert must
            // arrive within 8, far sooner than in J38's silent-device case.
            Controller.Stop();
            Expect("alert: Greška | Izgubljena veza sa uređajem [OK]", 8);
        }

        [Fact]
        public void J40_TileRenderers_RegisteredAndRunForEveryTile()
        {
            OpenKuca();
            Expect("item: Navodnjavanje");
            List<Element> tiles = Tiles();
            Assert.Equal(8, tiles.Count);
            foreach (Element tile in tiles)
            {
                List<Element> tree = OnMain(() => Tree(tile).ToList());
                var stacks = tree.OfType<GradientColorStack>().ToList();
                // Each tile carries three gradient stacks, and each stack's renderer must hold the
                // same StartColor, read from a private property.
                Assert.Equal(3, stacks.Count);
                foreach (var stack in stacks)
                {
                    object r = Emulator.Screen.RendererOf(stack);
                    Assert.Equal("GradientColorStackRenderer", r?.GetType().Name);
                    Assert.Equal(stack.StartColor, r.GetType().GetProperty("StartColor", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(r));
                }
                object press = Emulator.Screen.RendererOf(tree.OfType<StackLayoutLongPress>().Single());
                Assert.Equal("StackLayoutCustomRenderer", press?.GetType().Name);
                // The long-press layout's renderer is a native view that takes focus in touch
                // mode.
                Assert.True(((Android.Views.View)press).FocusableInTouchMode);
                object label = Emulator.Screen.RendererOf(tree.OfType<MyLabel>().Single());
                Assert.Equal("LabelCustomRenderer", label?.GetType().Name);
                // The label renderer keeps its native text to a single line.
                Assert.Equal(1, ((Xamarin.Forms.Platform.Android.LabelRenderer)label).Control.Lines);
            }
            // The list stand-in, like SfListView, shows the cell's view, not the cell: MyCell's renderer is only registered.
            Assert.Equal("MyCellRenderer", Registrar.Registered.GetHandlerType(typeof(MyCell))?.Name);
        }
    }
}
