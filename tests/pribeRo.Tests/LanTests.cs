using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using Xunit;

namespace pribeRo.Tests
{
    /// <summary>
    /// LAN mode (issue #6): the phone listens on 32345, dials the device's LAN port with the
    /// handshake, and the device calls back; the requests then travel over that call-back link.
    /// </summary>
    public class LanTests : AppTest
    {
        readonly ConcurrentQueue<string> log = new ConcurrentQueue<string>();

        public LanTests()
        {
            Controller.Log += log.Enqueue;
        }

        /// <summary>Whether device 123 got the request, over its LAN call-back link or through the relay.</summary>
        protected bool Received(string request, bool overLan) =>
            log.Contains("123 <- " + request + (overLan ? "   [lan]" : ""));

        /// <summary>Waits until the list takes the next action, so no action is still ending when the test leaves.</summary>
        protected void WaitForIdleList()
        {
            Retry("tap Postavke", "entry serverUrl:");
            Do("tap Zatvori");
        }

        protected void AddDeviceOverLan(string pin, string ip)
        {
            Retry("tap Dodaj", "sheet: Izaberite akciju:");
            Do("answer Dohvati uređaj preko LAN-a", "type deviceId 123", "type devicePassword " + pin,
               "type deviceAddress " + ip, "tap Spremi");
        }

        /// <summary>Lokalna mreža on, and device 123 added over the LAN, as a LAN-only user has it.</summary>
        protected void LanModeWithDevice()
        {
            SaveSettings(localNetwork: true, lanPort: Controller.LanPort(123));
            Do("tap Zatvori");
            AddDeviceOverLan("1234", "127.0.0.1");
            Expect("Uređaj uspješno dohvaćen!");
        }

        [Fact]
        public void J05_AddDeviceOverLan_RowAppearsFetchedOverTheLanLink()
        {
            SaveSettings();
            Do("tap Zatvori");
            AddDeviceOverLan("1234", "127.0.0.1");
            Expect("Uređaj uspješno dohvaćen!");
            Expect("item: Kuca | 123");
            Assert.True(Received("<GET_ALL>", overLan: true));
            WaitForIdleList();
        }

        [Fact]
        public void J07_OpenDeviceOverLan_PageShowsTilesFromTheLanLink()
        {
            LanModeWithDevice();
            Retry("tap Kuca", "toast: Izabrani je LAN mode!");
            Expect("== Kuca ==");
            Expect("°C | Dnevna soba");
            Assert.True(Received("<BAZA?>", overLan: true));
            Assert.True(Received("?", overLan: true));
            Assert.False(Received("?", overLan: false));
        }

        [Fact]
        public void J37_PauseAndResumeOverLan_ReconnectsOverTheLanLink()
        {
            LanModeWithDevice();
            Retry("tap Kuca", "toast: Izabrani je LAN mode!");
            Expect("°C | Dnevna soba");
            int before = log.Count;
            Do("sleep");
            // The phone stays in the background a moment, as a user's pause does.
            Thread.Sleep(1000);
            Do("resume");
            Expect("Ponovno spojen sa uređajem!");
            var after = log.Skip(before).ToList();
            Assert.Contains("123 lan: handshake from 127.0.0.1", after);
            Assert.Contains("123 <- L1234   [lan]", after);
        }

        [Fact]
        public void LanAdd_WrongPinOrNoDeviceAtTheAddress_RefusedAndTheNextAddWorks()
        {
            SaveSettings();
            Do("tap Zatvori");
            AddDeviceOverLan("9999", "127.0.0.1");
            Expect("toast: Pogrešan PIN!");
            AddDeviceOverLan("1234", "127.0.0.2");
            Expect("toast: Greška u komunikaciji sa serverom");
            Assert.False(Received("<GET_ALL>", overLan: true));
            // Both failures must have let port 32345 go, or this add could not listen for the call-back.
            AddDeviceOverLan("1234", "127.0.0.1");
            Expect("item: Kuca | 123");
            WaitForIdleList();
        }

        [Fact]
        public void LanOpen_DeviceUnreachable_OpensTheOfflinePage()
        {
            LanModeWithDevice();
            Controller.Command("down 123");
            Retry("tap Kuca", "toast: Izabrani je LAN mode!");
            Expect("toolbar: OFFLINE MODE");
            Expect("== Kuca ==");
        }

        [Fact]
        public void LanOpen_LanPortSettingZero_RefusedAndTheListStaysUsable()
        {
            SaveSettings(localNetwork: true, lanPort: 0);
            Do("tap Zatvori");
            AddDevice();
            Retry("tap Kuca", "toast: Molimo unesite url i port servera!");
            Retry("tap Postavke", "entry serverUrl: 127.0.0.1");
        }

        public override void Dispose()
        {
            base.Dispose();
            // The app's LAN listener holds port 32345 while an adapter is open; the next test needs it.
            App.nAdapter?.Close();
            App.nAdapter = null;
        }
    }
}
