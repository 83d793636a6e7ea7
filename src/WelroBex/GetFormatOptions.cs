/*
 * Static helpers read and change the length and pipe-size format options of a Revit Units object,
 * and convert between imperial text and numeric lengths. The get, switch and set helpers can be
 * chained: read options from a Units, change their display unit, then store them back with the
 * matching set method.
 */
namespace WelroBex
{
    using AG = Autodesk.Revit.Attributes;
    using AR = Autodesk.Revit.ApplicationServices;
    using AV = Autodesk.Revit.DB.Analysis;
    using ADB = Autodesk.Revit.DB;

    public static class GetFormatOptions
    {
        public static ADB.FormatOptions getLengthFormatOption(ADB.Units units)
        {
            return units.GetFormatOptions(ADB.SpecTypeId.Length);
        }

        public static ADB.FormatOptions getPipeSizeFormatOptions(ADB.Units units)
        {
            return units.GetFormatOptions(ADB.SpecTypeId.PipeSize);
        }

        /// <summary>
        /// Shows lengths as feet with fractional inches.
        /// </summary>
        public static void setFractionalDisplayFormat(ADB.FormatOptions fo)
        {
            fo.SetUnitTypeId(ADB.UnitTypeId.FeetFractionalInches);
        }

        /// <summary>
        /// Shows the whole length in fractional inches, with no feet part.
        /// </summary>
        public static void setFractionalInchesDisplayFormat(ADB.FormatOptions fo)
        {
            fo.SetUnitTypeId(ADB.UnitTypeId.FractionalInches);
        }

        public static void setLengthFormatOptions(ADB.Units units, ADB.FormatOptions fo)
        {
            units.SetFormatOptions(ADB.SpecTypeId.Length, fo);
        }

        public static void setPipeSizeFormatOptions(ADB.Units units, ADB.FormatOptions fo)
        {
            units.SetFormatOptions(ADB.SpecTypeId.PipeSize, fo);
        }

        /// <summary>
        /// Formats a length in feet with a new imperial Units, so no document settings affect the
        /// text; accuracy is given in inches.
        /// </summary>
        public static string getFormattedLength(double value, double accuracy)
        {
            ADB.Units rev_format_unit = new ADB.Units(ADB.UnitSystem.Imperial);
            ADB.FormatValueOptions rev_format_value_option = new ADB.FormatValueOptions();
            ADB.FormatOptions rev_format_option = new ADB.FormatOptions(ADB.UnitTypeId.FeetFractionalInches);
            // Accuracy for this unit is in feet, so an inch step is divided by 12: 0.125 (one
            // eighth inch) becomes about 0.0104.
            rev_format_option.Accuracy = accuracy / 12;
            rev_format_value_option.SetFormatOptions(rev_format_option);
            return ADB.UnitFormatUtils.Format(rev_format_unit, ADB.SpecTypeId.Length, value, true, rev_format_value_option);
        }

        /// <summary>
        /// Unlike the length formatter, this uses the caller's Units, so that object's pipe-size
        /// settings decide the text.
        /// </summary>
        public static string getFormattedDiameter(ADB.Units unit, double value)
        {
            return ADB.UnitFormatUtils.Format(unit, ADB.SpecTypeId.PipeSize, value, true);
        }

        /// <summary>
        /// Parses imperial length text into a number in Revit's internal units.
        /// </summary>
        public static double getRevitLength(string value)
        {
            ADB.Units rev_format_unit = new ADB.Units(ADB.UnitSystem.Imperial);
            double outParse = 0.0d;
            // Holds the parser's message, which becomes the exception text on failure.
            string outParseString;
            // Text that fails to parse raises an error rather than returning a value.
            if (!ADB.UnitFormatUtils.TryParse(rev_format_unit, ADB.SpecTypeId.Length, value, out outParse, out outParseString))
                throw new System.ArgumentException(outParseString, "value");
            return outParse;
        }
    }
}
