/*
 * Round-trips plugin settings through the common settings store. The written JSON is read raw as a
 * JObject to check field names, and also read back as SpidPluginSettings. Every test uses the same
 * key and so the same file, which is why each test saves before it reads.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using SimHub.Plugins;
using SimHubSPID;
using Xunit;

public class SettingsTests
{
    private const string Key = "SpidSettingsTest";

    /// <summary>
    /// The host's side of the settings store: it hands the plugin to the store's extension methods.
    /// </summary>
    private class Plugin : IPlugin
    {
        public PluginManager PluginManager { get; set; }
        public void Init(PluginManager pluginManager) { }
        public void End(PluginManager pluginManager) { }
    }

    /// <summary>
    /// This object serves only as the receiver for the extension methods; the stub store uses the
    /// key alone.
    /// </summary>
    private static readonly Plugin Host = new Plugin();

    [Fact]
    public void SettingsAreSavedAndReadBack()
    {
        var device = new SpidDeviceSettings { SerialNumber = "A1", Name = "Dash", Brightness = 20, DisplayData = SpidDisplayData.RpmPercent };
        // Runtime state is set after construction and must not reach the file.
        device.TestMode = true;
        device.ConnectedUnits = 2;
        device.FirmwareVersion = 2;
        Host.SaveCommonSettings(Key, new SpidPluginSettings { Devices = { device } });

        var stored = Host.ReadCommonSettings<JObject>(Key, () => null)["Devices"][0];
        // The display kind is written under Show as its enum name, and neither the runtime fields
        // nor the old DisplayData name appear.
        Assert.Equal("RpmPercent", (string) stored["Show"]);
        foreach (string runtime in new[] { "TestMode", "ConnectedUnits", "IsConnected", "FirmwareVersion", "StatusText", "DisplayData" })
            Assert.Null(stored[runtime]);

        var read = Host.ReadCommonSettings(Key, () => new SpidPluginSettings()).Devices[0];
        // A brightness saved as 20 comes back as 15.
        Assert.Equal(("A1", "Dash", 15, SpidDisplayData.RpmPercent), (read.SerialNumber, read.Name, read.Brightness, read.DisplayData));
        Assert.False(read.TestMode);
        Assert.False(read.IsConnected);
    }

    /// <summary>
    /// Old files kept a DisplayData number plus unit fields. 0 is speed, with SpeedUnit 1 turning
    /// it to mph. 2 is rpm, shown /100 unless RpmScale 0 or 1 picks whole or /10. FuelUnit 1 picks
    /// gallons, TemperatureUnit 1 picks °F, and TemperatureUnit 0 keeps °C.
    /// </summary>
    [Theory]
    [InlineData(0, null, null, null, null, SpidDisplayData.SpeedKmh)]
    [InlineData(0, 1, null, null, null, SpidDisplayData.SpeedMph)]
    [InlineData(1, null, null, null, null, SpidDisplayData.Gear)]
    [InlineData(2, null, null, null, null, SpidDisplayData.RpmDiv100)]
    [InlineData(2, null, null, null, 0, SpidDisplayData.Rpm)]
    [InlineData(2, null, null, null, 1, SpidDisplayData.RpmDiv10)]
    [InlineData(4, null, null, 1, null, SpidDisplayData.FuelGallons)]
    [InlineData(8, null, 1, null, null, SpidDisplayData.OilTemperatureF)]
    [InlineData(10, null, 0, null, null, SpidDisplayData.WaterTemperatureC)]
    public void OldFilesAreMigrated(int data, int? speedUnit, int? temperatureUnit, int? fuelUnit, int? rpmScale, SpidDisplayData expected)
    {
        var old = new Dictionary<string, object> { ["SerialNumber"] = "B2", ["DisplayData"] = data };
        if (speedUnit.HasValue) old["SpeedUnit"] = speedUnit;
        if (temperatureUnit.HasValue) old["TemperatureUnit"] = temperatureUnit;
        if (fuelUnit.HasValue) old["FuelUnit"] = fuelUnit;
        if (rpmScale.HasValue) old["RpmScale"] = rpmScale;
        // An anonymous object writes the old layout, so no current field is present.
        Host.SaveCommonSettings(Key, new { Devices = new[] { old } });

        var settings = Host.ReadCommonSettings(Key, () => new SpidPluginSettings());
        Assert.Equal(expected, settings.Devices[0].DisplayData);

        // Saved again, the file holds the new name only.
        Host.SaveCommonSettings(Key, settings);
        var stored = Host.ReadCommonSettings<JObject>(Key, () => null)["Devices"][0];
        Assert.Equal(expected.ToString(), (string) stored["Show"]);
        Assert.Null(stored["DisplayData"]);
        Assert.Null(stored["RpmScale"]);
    }

    [Fact]
    public void ShowWinsOverOldFields()
    {
        // When both are present, Show decides, even though DisplayData 1 alone would mean Gear.
        Host.SaveCommonSettings(Key, new { Devices = new[] { new { Show = "Position", DisplayData = 1 } } });
        Assert.Equal(SpidDisplayData.Position, Host.ReadCommonSettings(Key, () => new SpidPluginSettings()).Devices[0].DisplayData);
    }
}
