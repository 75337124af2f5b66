/*
 * Pins how SpidFrameBuilder turns one car state and one device's settings into a five-byte frame:
 * three digit codes from SpidProtocol, then a shift-light byte and a blink byte. Digits builds the
 * expected frame from a readable string. Car gives one fixed state, in litres and °F, for every
 * display kind to read. The engine argument is null because no test here shows a formula.
 */
using GameReaderCommon;
using SimHubSPID;
using Xunit;

public class FrameTests
{
    /// <summary>
    /// The digits as the display shows them: ' ' blank, '-' minus, 'n', 'r' and 'P' the gear letters.
    /// </summary>
    internal static byte[] Digits(string shown, byte shiftLight = 0, byte blink = 0)
    {
        var frame = new byte[5];
        for (int index = 0; index < 3; index++)
        {
            // Only indexes 0 to 2 are read. Any character other than the five named must be a
            // digit 0–9, since it indexes SpidProtocol.Digits.
            char c = shown[index];
            frame[index] = c == ' ' ? SpidProtocol.Blank : c == '-' ? SpidProtocol.Minus : c == 'n' ? SpidProtocol.LetterN
                : c == 'r' ? SpidProtocol.LetterR : c == 'P' ? SpidProtocol.LetterP : SpidProtocol.Digits[c - '0'];
        }
        frame[3] = shiftLight;
        frame[4] = blink;
        return frame;
    }

    /// <summary>
    /// The values are picked to make conversions easy to trace: 160.9344 km/h is exactly 100 mph,
    /// and 212 °F is 100 °C.
    /// </summary>
    private static StatusDataBase Car() => new StatusDataBase
    {
        SpeedKmh = 160.9344, Gear = "4", Rpms = 6543, MaxRpm = 8000, Fuel = 10, FuelUnit = "Liters", FuelPercent = 42.4,
        Position = 7, CurrentLap = 12, OilTemperature = 100, WaterTemperature = 212, TemperatureUnit = "°F", OilPressure = 4.6,
    };

    [Fact]
    public void LiveTelemetryBecomesFrame()
    {
        var frame = SpidFrameBuilder.Build(Car(), new SpidDeviceSettings { DisplayData = SpidDisplayData.SpeedKmh }, null);
        Assert.Equal(Digits("161"), frame);
    }

    /// <summary>
    /// Rpm 6543 cannot fit, so it clamps to 999, while /10 and /100 give 654 and 65. 6543/8000 is
    /// 81.8 %, shown as 82. 10 L is 2.64 gal, shown as 3, and 100 °F oil is 37.8 °C, shown as 38.
    /// </summary>
    [Theory]
    [InlineData(SpidDisplayData.SpeedMph, "100")]
    [InlineData(SpidDisplayData.Gear, "  4")]
    [InlineData(SpidDisplayData.Rpm, "999")]
    [InlineData(SpidDisplayData.RpmDiv10, "654")]
    [InlineData(SpidDisplayData.RpmDiv100, " 65")]
    [InlineData(SpidDisplayData.RpmPercent, " 82")]
    [InlineData(SpidDisplayData.FuelLitres, " 10")]
    [InlineData(SpidDisplayData.FuelGallons, "  3")]
    [InlineData(SpidDisplayData.FuelPercent, " 42")]
    [InlineData(SpidDisplayData.Position, "  7")]
    [InlineData(SpidDisplayData.CurrentLap, " 12")]
    [InlineData(SpidDisplayData.OilTemperatureC, " 38")]
    [InlineData(SpidDisplayData.OilTemperatureF, "100")]
    [InlineData(SpidDisplayData.WaterTemperatureC, "100")]
    [InlineData(SpidDisplayData.OilPressure, "  5")]
    public void EachDisplayedDataKind(SpidDisplayData data, string shown)
    {
        Assert.Equal(Digits(shown), SpidFrameBuilder.Build(Car(), new SpidDeviceSettings { DisplayData = data }, null));
    }

    /// <summary>
    /// With gallons and °C as the game units, 10 gal shows as 38 litres (37.85) and 212 °C as 414
    /// °F (413.6).
    /// </summary>
    [Theory]
    [InlineData("Gallons", "°C", SpidDisplayData.FuelLitres, " 38")]
    [InlineData("Gallons", "°C", SpidDisplayData.FuelGallons, " 10")]
    [InlineData("Liters", "°C", SpidDisplayData.WaterTemperatureF, "414")]
    [InlineData("Liters", "°C", SpidDisplayData.WaterTemperatureC, "212")]
    public void UnitsConvertFromTheGameUnit(string fuelUnit, string temperatureUnit, SpidDisplayData data, string shown)
    {
        var car = Car();
        car.FuelUnit = fuelUnit;
        car.TemperatureUnit = temperatureUnit;
        Assert.Equal(Digits(shown), SpidFrameBuilder.Build(car, new SpidDeviceSettings { DisplayData = data }, null));
    }

    /// <summary>
    /// An upper-case N shows as the lower-case n pattern, and a null gear blanks all three digits.
    /// </summary>
    [Theory]
    [InlineData("N", "  n")]
    [InlineData("r", "  r")]
    [InlineData("P", "  P")]
    [InlineData(null, "   ")]
    public void GearLetters(string gear, string shown)
    {
        var car = new StatusDataBase { Gear = gear };
        Assert.Equal(Digits(shown), SpidFrameBuilder.Build(car, new SpidDeviceSettings { DisplayData = SpidDisplayData.Gear }, null));
    }

    /// <summary>
    /// No DisplayData is set, so the default shows SpeedKmh. A minus sign takes one place, so -5
    /// ignores leading zeros and -150 clamps to -99, while 1234.6 clamps to 999.
    /// </summary>
    [Theory]
    [InlineData(0, false, "  0")]
    [InlineData(7, true, "007")]
    [InlineData(-5, false, " -5")]
    [InlineData(-5, true, " -5")]
    [InlineData(-150, false, "-99")]
    [InlineData(1234.6, true, "999")]
    public void NumbersLeadingZerosSignAndClamp(double speed, bool leadingZeros, string shown)
    {
        var settings = new SpidDeviceSettings { ShowLeadingZeros = leadingZeros };
        Assert.Equal(Digits(shown), SpidFrameBuilder.Build(new StatusDataBase { SpeedKmh = speed }, settings, null));
    }

    /// <summary>
    /// In byte 3, Off never lights. GameRedline follows only the game's redline flag and ignores
    /// rpm, and RpmThreshold lights from ShiftLightRpm upward, 7000 included. When lit, the blink
    /// setting picks 1 for steady, 2 for slow or 4 for fast.
    /// </summary>
    [Theory]
    [InlineData(SpidShiftLightMode.Off, 1, 9000, SpidBlinkMode.Off, 0)]
    [InlineData(SpidShiftLightMode.GameRedline, 1, 0, SpidBlinkMode.Off, 1)]
    [InlineData(SpidShiftLightMode.GameRedline, 0, 9000, SpidBlinkMode.Off, 0)]
    [InlineData(SpidShiftLightMode.GameRedline, 1, 0, SpidBlinkMode.Fast, 4)]
    [InlineData(SpidShiftLightMode.RpmThreshold, 0, 7000, SpidBlinkMode.Slow, 2)]
    [InlineData(SpidShiftLightMode.RpmThreshold, 1, 6999, SpidBlinkMode.Off, 0)]
    public void ShiftLight(SpidShiftLightMode mode, double redlineReached, double rpms, SpidBlinkMode blink, byte expected)
    {
        var car = new StatusDataBase { CarSettings_RPMRedLineReached = redlineReached, Rpms = rpms };
        var settings = new SpidDeviceSettings { ShiftLightMode = mode, ShiftLightRpm = 7000, ShiftLightBlink = blink };
        Assert.Equal(expected, SpidFrameBuilder.Build(car, settings, null)[3]);
    }

    /// <summary>
    /// Byte 4 uses codes other than byte 3's: 1 slow, 2 normal, 3 fast. GreaterThan and LessThan
    /// are strict, so 100 against 100 does not blink. EqualTo accepts 100.4 but not 101.
    /// </summary>
    [Theory]
    [InlineData(SpidBlinkMode.Normal, SpidBlinkCriteria.GreaterThan, 120, 2)]
    [InlineData(SpidBlinkMode.Normal, SpidBlinkCriteria.GreaterThan, 100, 0)]
    [InlineData(SpidBlinkMode.Fast, SpidBlinkCriteria.LessThan, 80, 3)]
    [InlineData(SpidBlinkMode.Fast, SpidBlinkCriteria.LessThan, 100, 0)]
    [InlineData(SpidBlinkMode.Slow, SpidBlinkCriteria.EqualTo, 100.4, 1)]
    [InlineData(SpidBlinkMode.Slow, SpidBlinkCriteria.EqualTo, 101, 0)]
    [InlineData(SpidBlinkMode.Off, SpidBlinkCriteria.GreaterThan, 120, 0)]
    public void ValueBlink(SpidBlinkMode mode, SpidBlinkCriteria criteria, double speed, byte expected)
    {
        var settings = new SpidDeviceSettings { BlinkMode = mode, BlinkCriteria = criteria, BlinkThreshold = 100 };
        Assert.Equal(expected, SpidFrameBuilder.Build(new StatusDataBase { SpeedKmh = speed }, settings, null)[4]);
    }

    [Fact]
    public void ReverseGearIsMinusOneForTheBlink()
    {
        // Reverse shows as r but counts as -1, which passes the LessThan test against the default
        // threshold and gives the fast code 3.
        var settings = new SpidDeviceSettings { DisplayData = SpidDisplayData.Gear, BlinkMode = SpidBlinkMode.Fast, BlinkCriteria = SpidBlinkCriteria.LessThan };
        Assert.Equal(Digits("  r", 0, 3), SpidFrameBuilder.Build(new StatusDataBase { Gear = "R" }, settings, null));
    }
}
