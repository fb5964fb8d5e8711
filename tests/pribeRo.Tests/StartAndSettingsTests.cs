using Xunit;

namespace pribeRo.Tests
{
    public class StartAndSettingsTests : AppTest
    {
        [Fact]
        public void J01_Start_ShowsDeviceListAndOpensSettingsOnFirstRun()
        {
            Expect("entry serverUrl:");
            Expect("button: Spremi");
        }

        [Fact]
        public void J02_EditSettings_SavedValuesShownAgain()
        {
            SaveSettings();
            Do("tap Zatvori", "tap Postavke");
            Expect("entry serverUrl: 127.0.0.1");
            Expect("entry port: " + Controller.RelayPort);
        }
    }
}
