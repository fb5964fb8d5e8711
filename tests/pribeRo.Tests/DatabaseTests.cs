/*
 * Checks two rules of the app's data layer that device editing rests on. The first is how
 * GetMissingSignalIndex picks the next free signal number for one device and type. The second is
 * what CreateDevice and CreateInputOutput return on success and on a duplicate.
 */
using Xunit;

namespace pribeRo.Tests
{
    /// <summary>Rules of the started app's database (App.Db) that adding and editing devices rest on.</summary>
    public class DatabaseTests : AppTest
    {
        [Fact]
        public void GetMissingSignalIndex_GivesLowestFreeNumberOfThatDeviceAndType()
        {
            // With no rows for device 900 and type 1, the lowest free number is 0.
            Assert.Equal(0, App.Db.GetMissingSignalIndex(900, 1));
            // Added out of order, signals 3, 0 and 1 leave a gap at 2. A result of 3 (the row
            // count) or 4 (one past the highest) would both be wrong.
            foreach (int signal in new[] { 3, 0, 1 })
            {
                AddSignal(900, 1, signal);
            }
            // Other types and other devices do not take numbers from this one.
            AddSignal(900, 2, 2);
            AddSignal(901, 1, 2);
            Assert.Equal(2, App.Db.GetMissingSignalIndex(900, 1));
            // Filling the gap leaves 0 to 3 taken, so the next free number is 4.
            AddSignal(900, 1, 2);
            Assert.Equal(4, App.Db.GetMissingSignalIndex(900, 1));
        }

        [Fact]
        public void CreateObject_ReturnsNewIdForDeviceAndInputOutput_MinusOneOnFailure()
        {
            int first = App.Db.CreateDevice(new Device { RowId = 900, SerialNumber = "900", Name = "A" });
            int second = App.Db.CreateDevice(new Device { RowId = 901, SerialNumber = "901", Name = "B" });
            // The returned id is the key GetDevice takes, and it leads back to the RowId that was
            // given.
            Assert.Equal(900, App.Db.GetDevice(first).RowId);
            Assert.Equal(901, App.Db.GetDevice(second).RowId);
            // RowId is unique: the same device twice is refused.
            Assert.Equal(-1, App.Db.CreateDevice(new Device { RowId = 900, SerialNumber = "900", Name = "C" }));

            int io1 = App.Db.CreateInputOutput(new InputOutput { DeviceId = 900, TypeId = 1, Signal = 1, Name = "Grijanje" });
            int io2 = App.Db.CreateInputOutput(new InputOutput { DeviceId = 900, TypeId = 2, Signal = 1, Name = "Vrata" });
            Assert.Equal("Grijanje", App.Db.GetInputOutput(io1).Name);
            Assert.Equal("Vrata", App.Db.GetInputOutput(io2).Name);
        }

        void AddSignal(int deviceId, int type, int signal)
        {
            // Each insert must give a positive id, so a refused row fails here rather than quietly
            // changing the later results.
            Assert.True(App.Db.CreateInputOutput(new InputOutput { DeviceId = deviceId, TypeId = type, Signal = signal, Name = "s" + signal }) > 0);
        }
    }
}
