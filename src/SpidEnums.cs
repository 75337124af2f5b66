/*
 * Enumerations for blink criteria, blink speed, displayed data source and shift-light mode, each
 * with explicit numeric values. Only SpidDisplayData carries Description attributes, so
 * EnumDescriptionConverter shows friendly labels for its members and plain member names for the
 * other three enums.
 */
using System.ComponentModel;

namespace SimHubSPID
{
    public enum SpidBlinkCriteria
    {
        GreaterThan = 0,
        LessThan = 1,
        EqualTo = 2,
    }

    /// <summary>
    /// The settings control lists this enum in two combo boxes: the blink-mode combo and the
    /// shift-light blink combo.
    /// </summary>
    public enum SpidBlinkMode
    {
        Off = 0,
        Slow = 1,
        Normal = 2,
        Fast = 3,
    }

    /// <summary>
    /// The Description texts are used only for display, so a label can change without changing the
    /// enum values.
    /// </summary>
    public enum SpidDisplayData
    {
        [Description("Speed (km/h)")]
        SpeedKmh = 0,
        [Description("Speed (mph)")]
        SpeedMph = 1,
        [Description("Gear")]
        Gear = 2,
        [Description("RPM")]
        Rpm = 3,
        [Description("RPM (/10)")]
        RpmDiv10 = 4,
        [Description("RPM (/100)")]
        RpmDiv100 = 5,
        [Description("RPM %")]
        RpmPercent = 6,
        [Description("Fuel (litres)")]
        FuelLitres = 7,
        [Description("Fuel (gallons)")]
        FuelGallons = 8,
        [Description("Fuel %")]
        FuelPercent = 9,
        [Description("Position")]
        Position = 10,
        [Description("Current lap")]
        CurrentLap = 11,
        [Description("Oil temperature (°C)")]
        OilTemperatureC = 12,
        [Description("Oil temperature (°F)")]
        OilTemperatureF = 13,
        [Description("Oil pressure")]
        OilPressure = 14,
        [Description("Water temperature (°C)")]
        WaterTemperatureC = 15,
        [Description("Water temperature (°F)")]
        WaterTemperatureF = 16,
        /// <summary>
        /// This is the only data source the settings control pairs with a formula picker that uses
        /// an NCalc engine.
        /// </summary>
        [Description("SimHub property / formula")]
        Formula = 17,
    }

    public enum SpidShiftLightMode
    {
        Off = 0,
        GameRedline = 1,
        RpmThreshold = 2,
    }
}
