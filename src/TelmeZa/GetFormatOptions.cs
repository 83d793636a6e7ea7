/*
 * Reads and replaces the length and pipe-size format options of a Units object, and converts
 * between length values and imperial feet-and-fractional-inch text. The two display-format setters
 * change only the FormatOptions object they receive, while setLengthFormatOptions and
 * setPipeSizeFormatOptions store such an object into a Units object.
 */
using Autodesk.Revit.DB;

namespace TelmeZa
{
	public static class GetFormatOptions
    {

		public static FormatOptions getLengthFormatOption(Units units) {
            return units.GetFormatOptions(UnitType.UT_Length);
        }

		public static FormatOptions getPipeSizeFormatOption(Units units) {
            return units.GetFormatOptions(UnitType.UT_PipeSize);
        }

		public static void setFractionalDisplayFormat(FormatOptions fo) {
            fo.DisplayUnits = DisplayUnitType.DUT_FEET_FRACTIONAL_INCHES;
        }

		public static void setFractionalInchesDisplayFormat(FormatOptions fo) {
            fo.DisplayUnits = DisplayUnitType.DUT_FRACTIONAL_INCHES;
        }

		public static void setLengthFormatOptions(Units units, FormatOptions fo) {
            units.SetFormatOptions(UnitType.UT_Length, fo);
        }

		public static void setPipeSizeFormatOptions(Units units, FormatOptions fo) {
            units.SetFormatOptions(UnitType.UT_PipeSize, fo);
        }

		public static string getFormattedLength(double value, double accuracy) {
            // A fresh imperial Units object is used, so a document's own unit settings do not
            // affect the text.
            var units = new Units(UnitSystem.Imperial);
            var fvo = new FormatValueOptions();
            var fo = new FormatOptions(DisplayUnitType.DUT_FEET_FRACTIONAL_INCHES);
            // The accuracy is given in inches and divided by 12; for example, 0.25 becomes about
            // 0.0208.
            fo.Accuracy = accuracy / 12;
            fvo.SetFormatOptions(fo);
            return UnitFormatUtils.Format(units, UnitType.UT_Length, value, true, true, fvo);
        }

		public static string getFormattedDiameter(Units unit, double value) {
            return UnitFormatUtils.Format(unit, UnitType.UT_PipeSize, value, true, true);
        }

		public static double getRevitLength(string str) {
            double value;
            // The text is read with imperial units, and the parsed double is returned.
            var units = new Units(UnitSystem.Imperial);
            // Text that fails to parse raises an error rather than returning a value.
            if (!UnitFormatUtils.TryParse(units, UnitType.UT_Length, str, out value))
                throw new System.ArgumentException("Length text could not be parsed.", "str");
            return value;
        }

    }
}
