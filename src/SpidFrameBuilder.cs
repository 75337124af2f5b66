/*
 * Turns one telemetry snapshot and one device's settings into the five-byte frame that SpidDevice
 * sends after the set-displays command. Bytes 0 to 2 hold the three digit patterns, byte 3 the
 * shift light and byte 4 the blink mode. Build picks a source by DisplayData: gear text, a
 * formula, or a numeric channel converted to the chosen unit. It renders that source through
 * WriteNumber or WriteGear and keeps the rendered number so Blink can compare it with the
 * threshold. The class holds no state, so calls don't depend on each other.
 */
using System;
using System.Globalization;
using GameReaderCommon;
using SimHub.Plugins.OutputPlugins.Dash.TemplatingCommon;

namespace SimHubSPID
{
    internal static class SpidFrameBuilder
    {
        /// <summary>
        /// All zeros: every digit position is SpidProtocol.Blank and the shift light and blinking
        /// are off, matching the zero values ShiftLight and Blink return when inactive.
        /// </summary>
        public static readonly byte[] BlankFrame = new byte[5];

        /// <summary>
        /// Shows the same digit in all three positions with byte 3 set to 1 and no blinking; digit
        /// must be 0 to 9 or the Digits lookup throws.
        /// </summary>
        public static byte[] TestFrame(int digit = 8)
        {
            byte value = SpidProtocol.Digits[digit];
            return new byte[] { value, value, value, 0x01, 0x00 };
        }

        /// <summary>
        /// numericValue is the number as displayed, not the raw telemetry, and Blink compares
        /// against it. For example, 7543 rpm under RpmDiv100 gives 75.43, which rounds to 75, so a
        /// GreaterThan threshold of 74 blinks. Bytes 3 and 4 are set after the digits so all three
        /// paths share them.
        /// </summary>
        public static byte[] Build(StatusDataBase data, SpidDeviceSettings settings, NCalcEngineBase formulaEngine)
        {
            var frame = new byte[5];
            double numericValue;
            if (settings.DisplayData == SpidDisplayData.Gear)
            {
                numericValue = WriteGear(frame, data.Gear);
            }
            else if (settings.DisplayData == SpidDisplayData.Formula)
            {
                numericValue = WriteFormula(frame, settings, formulaEngine);
            }
            else
            {
                // Rounding happens here because WriteNumber truncates with an int cast; Math.Round
                // takes halves to even, so 75.6 shows 76 but 74.5 shows 74.
                numericValue = Math.Round(GetValue(data, settings));
                WriteNumber(frame, numericValue, settings.ShowLeadingZeros);
            }
            frame[3] = ShiftLight(data, settings);
            frame[4] = Blink(numericValue, settings);
            return frame;
        }

        /// <summary>
        /// Returns the chosen channel in display units. Gear and Formula never reach here, and any
        /// other value gives 0.
        /// </summary>
        private static double GetValue(StatusDataBase d, SpidDeviceSettings s)
        {
            switch (s.DisplayData)
            {
                case SpidDisplayData.SpeedKmh: return d.SpeedKmh;
                case SpidDisplayData.SpeedMph: return d.SpeedMph;
                case SpidDisplayData.Rpm: return d.Rpms;
                case SpidDisplayData.RpmDiv10: return d.Rpms / 10.0;
                case SpidDisplayData.RpmDiv100: return d.Rpms / 100.0;
                // Gives 0 instead of dividing when MaxRpm is zero or negative; for example, 6000
                // of 8000 gives 75.
                case SpidDisplayData.RpmPercent: return d.MaxRpm > 0 ? d.Rpms / d.MaxRpm * 100.0 : 0;
                case SpidDisplayData.FuelLitres: return ConvertFuel(d.Fuel, d.FuelUnit, false);
                case SpidDisplayData.FuelGallons: return ConvertFuel(d.Fuel, d.FuelUnit, true);
                case SpidDisplayData.FuelPercent: return d.FuelPercent;
                case SpidDisplayData.Position: return d.Position;
                case SpidDisplayData.CurrentLap: return d.CurrentLap;
                case SpidDisplayData.OilTemperatureC: return ConvertTemperature(d.OilTemperature, d.TemperatureUnit, false);
                case SpidDisplayData.OilTemperatureF: return ConvertTemperature(d.OilTemperature, d.TemperatureUnit, true);
                case SpidDisplayData.WaterTemperatureC: return ConvertTemperature(d.WaterTemperature, d.TemperatureUnit, false);
                case SpidDisplayData.WaterTemperatureF: return ConvertTemperature(d.WaterTemperature, d.TemperatureUnit, true);
                case SpidDisplayData.OilPressure: return d.OilPressure;
                default: return 0;
            }
        }

        /// <summary>
        /// Evaluates the device's formula and renders whatever type comes back. Every failure
        /// returns 0 and leaves the frame blank: no engine, a blank formula, an exception, a null
        /// result or an unconvertible value.
        /// </summary>
        private static double WriteFormula(byte[] frame, SpidDeviceSettings s, NCalcEngineBase engine)
        {
            var expression = s.Formula;
            if (engine == null || expression == null || expression.ExpressionIsNullOrWhiteSpace)
                return 0;
            object value;
            // The lambda hands the engine a label naming this device by its serial number.
            try { value = engine.ParseValue(expression, () => "SPI-D " + s.SerialNumber); }
            catch (Exception) { return 0; }

            if (value == null) return 0;
            if (value is bool boolValue)
            {
                WriteNumber(frame, boolValue ? 1 : 0, s.ShowLeadingZeros);
                return boolValue ? 1 : 0;
            }
            // Numeric text is parsed with invariant culture, so "12.6" becomes 13 whatever the
            // system locale. Other text goes to WriteGear, so N, R, P or an integer string shows
            // as a gear, and anything else leaves the digits blank.
            if (value is string text)
            {
                if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double numeric))
                {
                    numeric = Math.Round(numeric);
                    WriteNumber(frame, numeric, s.ShowLeadingZeros);
                    return numeric;
                }
                return WriteGear(frame, text);
            }
            if (value is TimeSpan time)
            {
                // Durations show as whole seconds, so 1:05.4 gives 65; anything past 999 s is
                // clamped to 999 by WriteNumber.
                double seconds = Math.Round(time.TotalSeconds);
                WriteNumber(frame, seconds, s.ShowLeadingZeros);
                return seconds;
            }
            try
            {
                // Covers any other numeric type; a type with no conversion to double throws and
                // gives 0.
                double numeric = Math.Round(Convert.ToDouble(value, CultureInfo.InvariantCulture));
                WriteNumber(frame, numeric, s.ShowLeadingZeros);
                return numeric;
            }
            catch (Exception) { return 0; }
        }

        /// <summary>
        /// Fahrenheit source is detected only by an uppercase F in the unit text; null or empty
        /// counts as Celsius. For example, 90 C shown in F gives 90*9/5+32 = 194.
        /// </summary>
        private static double ConvertTemperature(double value, string sourceUnit, bool fahrenheit)
        {
            bool sourceFahrenheit = !string.IsNullOrEmpty(sourceUnit) && sourceUnit.IndexOf('F') >= 0;
            if (fahrenheit && !sourceFahrenheit) return value * 9.0 / 5.0 + 32.0;
            if (!fahrenheit && sourceFahrenheit) return (value - 32.0) * 5.0 / 9.0;
            return value;
        }

        private static double ConvertFuel(double value, string sourceUnit, bool gallons)
        {
            // The source counts as gallons when its unit text contains "gal" in any case,
            // otherwise litres (including null). For example, 10 gallons shown in litres gives
            // about 37.85.
            bool sourceGallons = !string.IsNullOrEmpty(sourceUnit) && sourceUnit.IndexOf("gal", StringComparison.OrdinalIgnoreCase) >= 0;
            if (gallons && !sourceGallons) return value / 3.785411784;
            if (!gallons && sourceGallons) return value * 3.785411784;
            return value;
        }

        private static double WriteGear(byte[] frame, string gear)
        {
            // Trimming and upper-casing mean " r " still shows the R letter. Letters only ever go
            // in position 2.
            gear = (gear ?? string.Empty).Trim().ToUpperInvariant();
            switch (gear)
            {
                case "": return 0;
                case "N": frame[2] = SpidProtocol.LetterN; return 0;
                // Reverse returns -1 so a LessThan 0 blink rule can match it, while N and P return
                // 0.
                case "R": frame[2] = SpidProtocol.LetterR; return -1;
                case "P": frame[2] = SpidProtocol.LetterP; return 0;
                default:
                    int parsed;
                    if (int.TryParse(gear, out parsed))
                    {
                        // Gears never get leading zeros, whatever ShowLeadingZeros says, so "3"
                        // fills only position 2.
                        WriteNumber(frame, parsed, false);
                        return parsed;
                    }
                    return 0;
            }
        }

        private static void WriteNumber(byte[] frame, double value, bool leadingZeros)
        {
            // The clamp to -99..999 reflects that three positions, one taken by the minus sign,
            // can't show more.
            int rounded = (int) Math.Max(-99, Math.Min(999, value));
            bool negative = rounded < 0;
            int v = Math.Abs(rounded);
            var buffer = new[] { v / 100, (v / 10) % 10, v % 10 };
            // Every number keeps at least one digit visible, including 0.
            int first = v >= 100 ? 0 : v >= 10 ? 1 : 2;
            for (int index = 0; index < 3; index++)
            {
                // Leading zeros are never used for negatives, so the position before first stays
                // free for the minus sign.
                frame[index] = index >= first || (leadingZeros && !negative)
                    ? SpidProtocol.Digits[buffer[index]] : SpidProtocol.Blank;
            }
            // For example, -7 gives blank, blank, 7 with first 2, then the minus goes at index 1.
            // A negative v is at most 99, so first is at least 1 and the index is never -1.
            if (negative) frame[first - 1] = SpidProtocol.Minus;
        }

        /// <summary>
        /// Off sends 0 whatever the value; otherwise byte 4 carries the BlinkMode enum value while
        /// the rule holds.
        /// </summary>
        private static byte Blink(double value, SpidDeviceSettings s)
        {
            if (s.BlinkMode == SpidBlinkMode.Off) return 0;
            bool active;
            switch (s.BlinkCriteria)
            {
                case SpidBlinkCriteria.GreaterThan: active = value > s.BlinkThreshold; break;
                case SpidBlinkCriteria.LessThan: active = value < s.BlinkThreshold; break;
                // Any other criteria matches within half a unit, so threshold 5 matches values
                // above 4.5 and below 5.5; rounded values therefore match only exactly.
                default: active = Math.Abs(value - s.BlinkThreshold) < 0.5; break;
            }
            return active ? (byte) s.BlinkMode : (byte) 0;
        }

        /// <summary>
        /// Byte 3 is 0 when off and 1 plus the ShiftLightBlink enum value when on, so a lit state
        /// is never 0. RpmThreshold compares raw Rpms, not the scaled number on the digits.
        /// </summary>
        private static byte ShiftLight(StatusDataBase d, SpidDeviceSettings s)
        {
            bool active;
            switch (s.ShiftLightMode)
            {
                case SpidShiftLightMode.GameRedline: active = d.CarSettings_RPMRedLineReached > 0; break;
                case SpidShiftLightMode.RpmThreshold: active = d.Rpms >= s.ShiftLightRpm; break;
                default: active = false; break;
            }
            return (byte) (active ? 1 + (int) s.ShiftLightBlink : 0);
        }
    }
}
