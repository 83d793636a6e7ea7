// Stand-in for Revit's units: a document's display units per measurable spec, and the formatting
// and parsing of lengths in feet-and-fractional-inches, fractional inches and millimetres. It holds
// both the ForgeTypeId API (Revit 2021+) and the UnitType/DisplayUnitType one older shims call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Autodesk.Revit.DB
{
    public enum UnitSystem { Metric, Imperial }

    public enum UnitType { UT_Length, UT_PipeSize }

    public enum DisplayUnitType { DUT_FEET_FRACTIONAL_INCHES, DUT_FRACTIONAL_INCHES }

    public class ForgeTypeId : IEquatable<ForgeTypeId>
    {
        internal ForgeTypeId(string typeId) { TypeId = typeId; }

        internal string TypeId { get; }
        public bool Equals(ForgeTypeId other) => other is not null && other.TypeId == TypeId;
        public override bool Equals(object obj) => Equals(obj as ForgeTypeId);
        public override int GetHashCode() => TypeId.GetHashCode();
        public override string ToString() => TypeId;
    }

    /// <summary>The measurable kinds of value.</summary>
    public static class SpecTypeId
    {
        public static ForgeTypeId Length { get; } = new ForgeTypeId("spec:length");
        public static ForgeTypeId PipeSize { get; } = new ForgeTypeId("spec:pipe-size");

        internal static ForgeTypeId Of(UnitType unitType) => unitType == UnitType.UT_PipeSize ? PipeSize : Length;
    }

    /// <summary>The display units.</summary>
    public static class UnitTypeId
    {
        public static ForgeTypeId FeetFractionalInches { get; } = new ForgeTypeId("unit:feet-fractional-inches");
        public static ForgeTypeId FractionalInches { get; } = new ForgeTypeId("unit:fractional-inches");
        internal static ForgeTypeId Millimeters { get; } = new ForgeTypeId("unit:millimeters");

        internal static ForgeTypeId Of(DisplayUnitType unit) => unit == DisplayUnitType.DUT_FRACTIONAL_INCHES ? FractionalInches : FeetFractionalInches;
    }

    /// <summary>A display unit and its rounding; Accuracy is in the display unit (feet for feet-and-inches).</summary>
    public class FormatOptions
    {
        private ForgeTypeId unit;

        public FormatOptions(ForgeTypeId unitTypeId) { unit = unitTypeId; Accuracy = DefaultAccuracy(unitTypeId); }
        public FormatOptions(DisplayUnitType displayUnits) : this(UnitTypeId.Of(displayUnits)) { }

        public double Accuracy { get; set; }

        public DisplayUnitType DisplayUnits
        {
            get => unit.Equals(UnitTypeId.FractionalInches) ? DisplayUnitType.DUT_FRACTIONAL_INCHES : DisplayUnitType.DUT_FEET_FRACTIONAL_INCHES;
            set => unit = UnitTypeId.Of(value);
        }

        internal ForgeTypeId GetUnitTypeId() => unit;
        public void SetUnitTypeId(ForgeTypeId unitTypeId) => unit = unitTypeId;

        internal FormatOptions Copy() => new FormatOptions(unit) { Accuracy = Accuracy };

        private static double DefaultAccuracy(ForgeTypeId unit) =>
            unit.Equals(UnitTypeId.FeetFractionalInches) ? 1.0 / 192 : unit.Equals(UnitTypeId.FractionalInches) ? 1.0 / 8 : 1;
    }

    public class FormatValueOptions
    {
        private FormatOptions options;

        public void SetFormatOptions(FormatOptions formatOptions) => options = formatOptions.Copy();
        internal FormatOptions GetFormatOptions() => options?.Copy();
    }

    /// <summary>The display settings of a document: format options per spec.</summary>
    public class Units
    {
        private readonly Dictionary<ForgeTypeId, FormatOptions> options = new Dictionary<ForgeTypeId, FormatOptions>();

        public Units(UnitSystem unitSystem)
        {
            bool imperial = unitSystem == UnitSystem.Imperial;
            options[SpecTypeId.Length] = new FormatOptions(imperial ? UnitTypeId.FeetFractionalInches : UnitTypeId.Millimeters);
            options[SpecTypeId.PipeSize] = new FormatOptions(imperial ? UnitTypeId.FractionalInches : UnitTypeId.Millimeters);
        }

        public FormatOptions GetFormatOptions(ForgeTypeId specTypeId) => options[specTypeId].Copy();
        public FormatOptions GetFormatOptions(UnitType unitType) => GetFormatOptions(SpecTypeId.Of(unitType));
        public void SetFormatOptions(ForgeTypeId specTypeId, FormatOptions formatOptions) => options[specTypeId] = formatOptions.Copy();
        public void SetFormatOptions(UnitType unitType, FormatOptions formatOptions) => SetFormatOptions(SpecTypeId.Of(unitType), formatOptions);

        internal Units Copy()
        {
            var copy = new Units(UnitSystem.Imperial);
            foreach (var pair in options) copy.options[pair.Key] = pair.Value.Copy();
            return copy;
        }

        /// <summary>A diameter in feet as fractional inches to the eighth, e.g. 1 1/2".</summary>
        internal static string FormatInches(double feet) => UnitFormatUtils.Format(new FormatOptions(UnitTypeId.FractionalInches), feet);
    }

    public static class UnitFormatUtils
    {
        public static string Format(Units units, ForgeTypeId specTypeId, double value, bool forEditing) =>
            Format(units.GetFormatOptions(specTypeId), value);

        public static string Format(Units units, ForgeTypeId specTypeId, double value, bool forEditing, FormatValueOptions formatValueOptions) =>
            Format(formatValueOptions.GetFormatOptions() ?? units.GetFormatOptions(specTypeId), value);

        public static string Format(Units units, UnitType unitType, double value, bool maxAccuracy, bool forEditing) =>
            Format(units, SpecTypeId.Of(unitType), value, forEditing);

        public static string Format(Units units, UnitType unitType, double value, bool maxAccuracy, bool forEditing, FormatValueOptions formatValueOptions) =>
            Format(units, SpecTypeId.Of(unitType), value, forEditing, formatValueOptions);

        public static bool TryParse(Units units, ForgeTypeId specTypeId, string stringToParse, out double value, out string message)
        {
            message = null;
            if (Parse(units.GetFormatOptions(specTypeId).GetUnitTypeId(), stringToParse, out value)) return true;
            message = "The value entered is not valid.";
            return false;
        }

        public static bool TryParse(Units units, UnitType unitType, string stringToParse, out double value) =>
            TryParse(units, SpecTypeId.Of(unitType), stringToParse, out value, out _);

        /// <summary>A value in feet, rounded to the accuracy and written in the display unit.</summary>
        internal static string Format(FormatOptions options, double feet)
        {
            ForgeTypeId unit = options.GetUnitTypeId();
            if (unit.Equals(UnitTypeId.Millimeters))
                return (Math.Round(feet * 304.8 / options.Accuracy) * options.Accuracy).ToString("0.###", CultureInfo.InvariantCulture) + " mm";
            bool withFeet = unit.Equals(UnitTypeId.FeetFractionalInches);
            double step = withFeet ? options.Accuracy * 12 : options.Accuracy;
            long steps = (long)Math.Round(Math.Abs(feet) * 12 / step);
            double inches = steps * step;
            string sign = feet < 0 && steps > 0 ? "-" : "";
            if (!withFeet) return sign + Fraction(inches, step) + "\"";
            long wholeFeet = (long)Math.Floor(inches / 12 + 1e-9);
            return sign + wholeFeet + "' - " + Fraction(inches - wholeFeet * 12, step) + "\"";
        }

        /// <summary>Inches as a whole number and a reduced fraction of the rounding step, e.g. 6 1/2.</summary>
        private static string Fraction(double inches, double step)
        {
            if (step >= 1 || step <= 0) return Math.Round(inches).ToString(CultureInfo.InvariantCulture);
            long denominator = (long)Math.Round(1 / step);
            long parts = (long)Math.Round(inches * denominator);
            long whole = parts / denominator, numerator = parts % denominator;
            if (numerator == 0) return whole.ToString(CultureInfo.InvariantCulture);
            long gcd = Gcd(numerator, denominator);
            string fraction = numerator / gcd + "/" + denominator / gcd;
            return whole == 0 ? fraction : whole + " " + fraction;
        }

        private static long Gcd(long a, long b) => b == 0 ? a : Gcd(b, a % b);

        private static readonly Regex FeetInches = new Regex(
            @"^\s*(?<sign>-)?\s*(?:(?<feet>[\d.]+(?:\s+\d+/\d+)?|\d+/\d+)\s*')?\s*-?\s*(?:(?<inches>[\d.]+(?:\s+\d+/\d+)?|\d+/\d+)\s*"")?\s*$");

        private static readonly Regex Plain = new Regex(@"^\s*(?<sign>-)?\s*(?<value>[\d.]+(?:\s+\d+/\d+)?|\d+/\d+)\s*(?<mm>mm)?\s*$");

        /// <summary>Reads feet and inches marked with ' and ", or a bare number in the display unit.</summary>
        private static bool Parse(ForgeTypeId unit, string text, out double feet)
        {
            feet = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            Match plain = Plain.Match(text);
            if (plain.Success)
            {
                double v = Number(plain.Groups["value"].Value);
                feet = plain.Groups["mm"].Success || unit.Equals(UnitTypeId.Millimeters) ? v / 304.8
                    : unit.Equals(UnitTypeId.FractionalInches) ? v / 12 : v;
                if (plain.Groups["sign"].Success) feet = -feet;
                return !double.IsNaN(v);
            }
            Match m = FeetInches.Match(text);
            if (!m.Success || (!m.Groups["feet"].Success && !m.Groups["inches"].Success)) return false;
            double ft = m.Groups["feet"].Success ? Number(m.Groups["feet"].Value) : 0;
            double inch = m.Groups["inches"].Success ? Number(m.Groups["inches"].Value) : 0;
            if (double.IsNaN(ft) || double.IsNaN(inch)) return false;
            feet = ft + inch / 12;
            if (m.Groups["sign"].Success) feet = -feet;
            return true;
        }

        /// <summary>A decimal, a fraction or a whole number and a fraction; NaN if none.</summary>
        private static double Number(string text)
        {
            double total = 0;
            foreach (string part in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                string[] ratio = part.Split('/');
                if (ratio.Length == 2 && double.TryParse(ratio[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double n)
                    && double.TryParse(ratio[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double d) && d != 0)
                    total += n / d;
                else if (ratio.Length == 1 && double.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                    total += v;
                else
                    return double.NaN;
            }
            return total;
        }
    }
}
