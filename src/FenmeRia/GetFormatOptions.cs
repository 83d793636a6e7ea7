/*
 * Reads and changes unit format options for pipe sizes and lengths, and formats or parses length
 * text. SetPipeSizeRounding works on the document's Units: it fetches the pipe-size options, sets
 * their accuracy and fractional-inch display, stores them back into the Units and applies those
 * Units to the document. The formatting and parsing helpers use either the Units they are given or
 * fresh imperial Units.
 */
using Autodesk.Revit.DB;

namespace FenmeRia
{
    public static class GetFormatOptions
    {
        public static void SetPipeSizeRounding(Document doc, double roundTo)
        {
            var unit = doc.GetUnits();
            var fo = getPipeSizeFormatOptions(doc, unit);
            fo.Accuracy = roundTo;
            setFractionalInchesDisplayUnit(doc, fo);
            setPipeSizeFormatOptions(doc, unit, fo);
            // The edits above act on the Units object; the document's settings change only through
            // this call.
            doc.SetUnits(unit);
        }


        public static FormatOptions getLengthFormatOptions(Document doc, Units unit)
        {
            return unit.GetFormatOptions(SpecTypeId.Length);
        }

        public static FormatOptions getPipeSizeFormatOptions(Document doc, Units unit)
        {
            return unit.GetFormatOptions(SpecTypeId.PipeSize);
        }

        public static void setFractionalDisplayUnit(Document doc, FormatOptions fo)
        {
            fo.SetUnitTypeId(UnitTypeId.FeetFractionalInches);
        }
        public static void setFractionalInchesDisplayUnit(Document doc, FormatOptions fo)
        {
            fo.SetUnitTypeId(UnitTypeId.FractionalInches);

        }

        public static void setPipeSizeFormatOptions(Document doc, Units units, FormatOptions fo)
        {
            units.SetFormatOptions(SpecTypeId.PipeSize, fo);
        }

        public static void setLengthFormatOptions(Document doc, Units units, FormatOptions fo)
        {
            units.SetFormatOptions(SpecTypeId.Length, fo);
        }

        public static string getFormattedDiameter(Document doc, double value, Units unit)
        {
            return UnitFormatUtils.Format(
                unit,
                SpecTypeId.PipeSize,
                value,
                true);
        }

        /// <summary>
        /// Formats a length as feet and fractional inches with its own imperial Units, independent
        /// of the document's settings.
        /// </summary>
        public static string getFormattedLength(Document doc, double value, double accuracy = 0.25)
        {
            Units imperialUnits = new Units(UnitSystem.Imperial);
            // need this for some reason
            FormatValueOptions valueOptions = new FormatValueOptions();
            FormatOptions formatOptions = new FormatOptions(UnitTypeId.FeetFractionalInches);
            // The accuracy argument is in inches and the display unit counts feet, so it is
            // divided by 12; the default 0.25 becomes 1/48 foot, a quarter inch.
            formatOptions.Accuracy = accuracy / 12;
            valueOptions.SetFormatOptions(formatOptions);

            return UnitFormatUtils.Format(imperialUnits, SpecTypeId.Length, value, true, valueOptions);
        }

        /// <summary>
        /// Parses text with imperial Units regardless of the document's own unit settings.
        /// </summary>
        public static double getRevitLength(Document doc, string value)
        {
            Units imperialUnits = new Units(UnitSystem.Imperial);
            double result;
            string errorMsg;
            UnitFormatUtils.TryParse(imperialUnits, SpecTypeId.Length, value, out result, out errorMsg);

            return result;
        }
    }
}
