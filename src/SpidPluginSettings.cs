/*
 * Holds the persisted plugin configuration: a list of per-device settings serialized with
 * Newtonsoft JSON and bound to the UI through INotifyPropertyChanged. Every setter goes through
 * Set, which raises PropertyChanged only on a real change. Some setters also notify computed
 * properties that depend on them, such as DisplayName, IsFormula and StatusText. Private fields
 * read from the legacy JSON keys are turned into DisplayData in OnDeserialized and then cleared.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using SimHub.Plugins.OutputPlugins.Dash.GLCDTemplating;

namespace SimHubSPID
{
    public class SpidPluginSettings
    {
        /// <summary>
        /// Starts empty rather than null, and stays empty when the JSON has no Devices key.
        /// </summary>
        public List<SpidDeviceSettings> Devices { get; set; } = new List<SpidDeviceSettings>();
    }

    /// <summary>
    /// Persisted per-device configuration. Runtime status properties are ignored in JSON.
    /// </summary>
    public class SpidDeviceSettings : INotifyPropertyChanged
    {
        private string serialNumber;
        private string name;
        private bool enabled = true;
        private int brightness = 6;
        private SpidDisplayData displayData;
        private ExpressionValue formula = new ExpressionValue();
        private bool showLeadingZeros;
        private SpidBlinkMode blinkMode;
        private SpidBlinkCriteria blinkCriteria;
        private double blinkThreshold;
        private SpidShiftLightMode shiftLightMode;
        /// <summary>
        /// Default RPM at which the RpmThreshold shift light turns on.
        /// </summary>
        private double shiftLightRpm = 7000;
        private SpidBlinkMode shiftLightBlink;

        /// <summary>
        /// Runtime state set while the plugin runs. A firmware version of -1 means unknown or no
        /// reply, the same convention SpidDevice uses.
        /// </summary>
        private int connectedUnits;
        private bool isConnected;
        private int firmwareVersion = -1;
        private bool testMode;
        /// <summary>
        /// Set whenever DisplayData is assigned, including when the deserializer reads the Show
        /// key; OnDeserialized uses it to decide whether the legacy keys apply.
        /// </summary>
        private bool showLoaded;

        /// <summary>
        /// These private fields capture the integer JSON keys DisplayData, SpeedUnit,
        /// TemperatureUnit, FuelUnit and RpmScale. The public DisplayData property is written under
        /// Show, so the keys don't collide. Once the fields are nulled, NullValueHandling.Ignore
        /// keeps them out of saved JSON.
        /// </summary>
        [JsonProperty("DisplayData", NullValueHandling = NullValueHandling.Ignore)]
        private int? legacyDisplayData;
        [JsonProperty("SpeedUnit", NullValueHandling = NullValueHandling.Ignore)]
        private int? legacySpeedUnit;
        [JsonProperty("TemperatureUnit", NullValueHandling = NullValueHandling.Ignore)]
        private int? legacyTemperatureUnit;
        [JsonProperty("FuelUnit", NullValueHandling = NullValueHandling.Ignore)]
        private int? legacyFuelUnit;
        [JsonProperty("RpmScale", NullValueHandling = NullValueHandling.Ignore)]
        private int? legacyRpmScale;

        public string SerialNumber { get => serialNumber; set => Set(ref serialNumber, value); }
        public string Name
        {
            get => name;
            set { if (Set(ref name, value)) OnPropertyChanged(nameof(DisplayName)); }
        }
        public bool Enabled { get => enabled; set => Set(ref enabled, value); }
        /// <summary>
        /// The value is clamped before comparison, so setting 20 stores MaxBrightness (15) and
        /// notifies only if that differs from the current value.
        /// </summary>
        public int Brightness { get => brightness; set => Set(ref brightness, value < 0 ? 0 : value > SpidProtocol.MaxBrightness ? SpidProtocol.MaxBrightness : value); }
        /// <summary>
        /// Saved under the key Show as the enum's name, not its number.
        /// </summary>
        [JsonProperty("Show")]
        [JsonConverter(typeof(StringEnumConverter))]
        public SpidDisplayData DisplayData
        {
            get => displayData;
            // showLoaded is set before the equality check, so even assigning the current value
            // marks it as loaded.
            set { showLoaded = true; if (Set(ref displayData, value)) OnPropertyChanged(nameof(IsFormula)); }
        }
        public ExpressionValue Formula
        {
            get => formula;
            // Null is replaced by an empty ExpressionValue, so this setter never leaves formula
            // null.
            set => Set(ref formula, value ?? new ExpressionValue());
        }
        public bool ShowLeadingZeros { get => showLeadingZeros; set => Set(ref showLeadingZeros, value); }
        public SpidBlinkMode BlinkMode { get => blinkMode; set => Set(ref blinkMode, value); }
        public SpidBlinkCriteria BlinkCriteria { get => blinkCriteria; set => Set(ref blinkCriteria, value); }
        public double BlinkThreshold { get => blinkThreshold; set => Set(ref blinkThreshold, value); }
        public SpidShiftLightMode ShiftLightMode { get => shiftLightMode; set => Set(ref shiftLightMode, value); }
        public double ShiftLightRpm { get => shiftLightRpm; set => Set(ref shiftLightRpm, value); }
        public SpidBlinkMode ShiftLightBlink { get => shiftLightBlink; set => Set(ref shiftLightBlink, value); }

        /// <summary>
        /// Runs after Newtonsoft fills the object, and converts only when Show was absent, so a
        /// file with both keys keeps Show. Missing unit keys default to 0 and RpmScale to 2, which
        /// selects RpmDiv100. Writing the field directly avoids setting showLoaded or raising
        /// change events.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            if (!showLoaded && legacyDisplayData.HasValue)
            {
                displayData = FromLegacy(legacyDisplayData.Value,
                    legacySpeedUnit.GetValueOrDefault(), legacyTemperatureUnit.GetValueOrDefault(),
                    legacyFuelUnit.GetValueOrDefault(), legacyRpmScale.GetValueOrDefault(2));
            }
            // Cleared so the next save omits these keys.
            legacyDisplayData = legacySpeedUnit = legacyTemperatureUnit = legacyFuelUnit = legacyRpmScale = null;
            if (formula == null) formula = new ExpressionValue();
        }

        /// <summary>
        /// A unit code of 1 selects mph, gallons or Fahrenheit, and any other code the metric
        /// choice; unknown data codes fall back to SpeedKmh. For example, data 2 with rpmScale 1
        /// gives RpmDiv10.
        /// </summary>
        private static SpidDisplayData FromLegacy(int data, int speedUnit, int temperatureUnit, int fuelUnit, int rpmScale)
        {
            switch (data)
            {
                case 0: return speedUnit == 1 ? SpidDisplayData.SpeedMph : SpidDisplayData.SpeedKmh;
                case 1: return SpidDisplayData.Gear;
                case 2:
                    switch (rpmScale)
                    {
                        case 1: return SpidDisplayData.RpmDiv10;
                        case 0: return SpidDisplayData.Rpm;
                        default: return SpidDisplayData.RpmDiv100;
                    }
                case 3: return SpidDisplayData.RpmPercent;
                case 4: return fuelUnit == 1 ? SpidDisplayData.FuelGallons : SpidDisplayData.FuelLitres;
                case 5: return SpidDisplayData.FuelPercent;
                case 6: return SpidDisplayData.Position;
                case 7: return SpidDisplayData.CurrentLap;
                case 8: return temperatureUnit == 1 ? SpidDisplayData.OilTemperatureF : SpidDisplayData.OilTemperatureC;
                case 9: return SpidDisplayData.OilPressure;
                case 10: return temperatureUnit == 1 ? SpidDisplayData.WaterTemperatureF : SpidDisplayData.WaterTemperatureC;
                default: return SpidDisplayData.SpeedKmh;
            }
        }

        [JsonIgnore] public bool IsFormula => DisplayData == SpidDisplayData.Formula;
        /// <summary>
        /// Setting the unit count also derives IsConnected (any count above zero) and refreshes
        /// StatusText. IsConnected has a private setter, so this is its only path.
        /// </summary>
        [JsonIgnore] public int ConnectedUnits { get => connectedUnits; set { if (Set(ref connectedUnits, value)) { IsConnected = value > 0; OnPropertyChanged(nameof(StatusText)); } } }
        [JsonIgnore] public bool IsConnected { get => isConnected; private set { if (Set(ref isConnected, value)) OnPropertyChanged(nameof(StatusText)); } }
        [JsonIgnore] public int FirmwareVersion { get => firmwareVersion; set { if (Set(ref firmwareVersion, value)) OnPropertyChanged(nameof(StatusText)); } }
        [JsonIgnore] public bool TestMode { get => testMode; set => Set(ref testMode, value); }
        /// <summary>
        /// Falls back to "SPI-D " plus the serial when Name is blank; the Name setter raises the
        /// change for this property.
        /// </summary>
        [JsonIgnore] public string DisplayName => string.IsNullOrWhiteSpace(Name) ? "SPI-D " + SerialNumber : Name;
        [JsonIgnore] public string StatusText
        {
            get
            {
                // Checked in order: disconnected, then firmware mismatch (a negative version means
                // no reply), then several units on one serial, then normal. For example, 2 units
                // on firmware 2 give the WARNING text.
                if (!IsConnected) return "Disconnected";
                if (FirmwareVersion != SpidProtocol.RequiredFirmwareVersion)
                    return FirmwareVersion >= 0 ? "Connected - unsupported firmware v" + FirmwareVersion : "Connected - firmware not responding";
                if (ConnectedUnits > 1) return "Connected - firmware v" + FirmwareVersion + " - WARNING: " + ConnectedUnits + " displays share this serial number";
                return "Connected - firmware v" + FirmwareVersion;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Returns whether the value changed, so callers raise notifications for dependent
        /// properties only then; CallerMemberName supplies the calling property's name.
        /// </summary>
        private bool Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
