/*
 * Holds the program-wide choice between Imperial and Metric display units, and converts values and
 * unit labels to match it. MassSystem stores the choice, isImperial is derived from it, and
 * convert simply mirrors isImperial. So every conversion method multiplies or divides only in
 * Imperial mode; otherwise it returns its input, rounded where that method rounds.
 * setImperialMetric changes the choice and notifies subscribers through massSystemChangedEvent,
 * and labels and conversions then follow the new system with no further call. Pipe sizes move
 * between millimetres, inch-fraction text and feet through the lookup tables and the map methods.
 */
using System.Collections.Generic;
using System.Linq;

namespace ConvertMetricImperialCAA
{
    public static class convertMetricImperialCAA
    {
        /// <summary>
        /// Every conversion method tests this. Any MassSystem value other than Imperial turns
        /// conversion off, whether Metric or some other number.
        /// </summary>
        public static bool convert
        {
            get
            {
                return isImperial;
            }
        }

        /// <summary>
        /// The keys are the same texts strDisplayUnitsText returns, so a selected label can be
        /// mapped back to a MassSystem code. Values are stored as int, while MassSystem is a long.
        /// </summary>
        public static Dictionary<string, int> dUnits = new() { { "Metric", (int)eMassSystemType.Metric }, { "US Imperial", (int)eMassSystemType.Imperial } };

        /// <summary>
        /// Keys must match exactly, spaces included, e.g. "1 1/4" gives 32. This table is the
        /// inverse of dMmToInch without its 0 entry.
        /// </summary>
        public static Dictionary<string, int> dInchToMm = new()
        {
            { "3/8", 10 }, { "1/2", 15 }, { "3/4", 20 }, { "1", 25 }, { "1 1/4", 32 }, { "1 1/2", 40 },
            { "2", 50 }, { "2 1/2", 65 }, { "3", 80 }, { "4", 100 }, { "6", 150 }
        };

        /// <summary>
        /// mapMmToInch and validInch read this table; the 0 → "0" entry is the default that
        /// validInch removes.
        /// </summary>
        public static Dictionary<long, string> dMmToInch = new()
        {
            { 0, "0" }, { 10, "3/8" }, { 15, "1/2" }, { 20, "3/4" }, { 25, "1" }, { 32, "1 1/4" }, { 40, "1 1/2" },
            { 50, "2" }, { 65, "2 1/2" }, { 80, "3" }, { 100, "4" }, { 150, "6" }
        };

        /// <summary>
        /// Double keys need an exact match, e.g. 1.25 gives "1 1/4".
        /// </summary>
        public static Dictionary<double, string> dPipeSizesInch = new()
        {
            { 0.5, "1/2" }, { 0.75, "3/4" }, { 1, "1" }, { 1.25, "1 1/4" }, { 1.5, "1 1/2" },
            { 2, "2" }, { 2.5, "2 1/2" }, { 3, "3" }, { 4, "4" }, { 6, "6" }
        };

        /// <summary>
        /// Each value equals its millimetre key divided by 304.8, i.e. the size in feet (15 / 304.8
        /// = 0.04921...). Rounded to two places, the entries from 15 to 100 fall inside the
        /// fallback ranges of mapFToMM and map back to their key; 125, 150 and 300 give 0 there.
        /// </summary>
        public static Dictionary<int, double> dPipeSizesMetric = new()
        {
            { 15, 0.049212598425196846 }, { 20, 0.06561679790026247 }, { 25, 0.08202099737532809 },
            { 32, 0.10498687664041995 }, { 40, 0.13123359580052493 }, { 50, 0.16404199475065617 },
            { 65, 0.21325459317585302 }, { 80, 0.26246719160104987 }, { 90, 0.2952755905511811 },
            { 100, 0.32808398950131235 }, { 125, 0.41010498687664043 }, { 150, 0.4921259842519685 },
            { 300, 0.98425196 }
        };

        /// <summary>
        /// decimalPts_ft sets the rounding of InchtoMm, MmToInch, MmToFeet and MtoF, decimalPts_ft3
        /// that of M2toF2 and M3toF3, and decimalPts_lb that of KgToLb, lToFt3 and LbF3ToKgM3.
        /// Math.Round throws ArgumentOutOfRangeException for digit counts outside 0 to 15.
        /// </summary>
        public static int decimalPts_ft { get; set; } = 2;
        public static int decimalPts_ft3 { get; set; } = 2;
        public static int decimalPts_lb { get; set; } = 2;
        /// <summary>
        /// Assigning this directly bypasses setImperialMetric and raises no event. It starts as
        /// Imperial, so conversions are active until it is switched to Metric.
        /// </summary>
        public static long MassSystem { get; set; } = (long)eMassSystemType.Imperial;

        public enum eMassSystemType
        {
            Imperial = 1,
            Metric = 2
        }

        #region massSystemEvent

        /// <summary>
        /// Handlers receive the new MassSystem value, 1 or 2.
        /// </summary>
        public delegate void massSystemChangedEventDelegate(long newMassSystem);

        /// <summary>
        /// Declare an event so that observers can register with the change of MassSystem
        /// </summary>
        public static event massSystemChangedEventDelegate massSystemChangedEvent;

        #endregion massSystemEvent
        /// <summary>
        /// Replaces all three rounding settings together and leaves MassSystem as it is.
        /// </summary>
        public static void init(int decimalPts_ft_, int decimalPts_ft3_, int decimalPts_lb_)
        {
            decimalPts_ft = decimalPts_ft_;
            decimalPts_ft3 = decimalPts_ft3_;
            decimalPts_lb = decimalPts_lb_;
        }

        /// <summary>
        /// Does nothing when the requested system is already set, so repeated calls raise no
        /// duplicate events. MassSystem is assigned before handlers run, so they already see the
        /// new labels and conversion direction. Passing createEvent false switches silently.
        /// Handlers run synchronously, and an exception from one reaches the caller after
        /// MassSystem has already changed.
        /// </summary>
        public static void setImperialMetric(bool setToImperial = true, bool createEvent = true)
        {
            long newMassSystem = setToImperial ? (int)eMassSystemType.Imperial : (int)eMassSystemType.Metric;

            if (newMassSystem != MassSystem)
            {
                MassSystem = newMassSystem;
                if (createEvent && massSystemChangedEvent != null)
                    massSystemChangedEvent(newMassSystem);
            }
        }

        /// <summary>
        /// isImperial and isMetric are both false when MassSystem holds anything other than 1 or 2.
        /// Labels then show their Metric text and conversions pass values through.
        /// </summary>
        public static bool isImperial
        {
            get
            {
                return (MassSystem == (int)eMassSystemType.Imperial);
            }
        }

        public static bool isMetric
        {
            get
            {
                return (MassSystem == (int)eMassSystemType.Metric);
            }
        }

        /// <summary>
        /// This and each label getter below return the Imperial text when isImperial is true and
        /// the Metric text otherwise, so labels agree with whether the conversion methods convert.
        /// </summary>
        public static string strDisplayUnitsText
        {
            get
            {
                return isImperial ? "US Imperial" : "Metric";
            }
        }

        public static string strInch
        {
            get
            {
                return isImperial ? "in" : "mm";
            }
        }

        /// <summary>
        /// Unlike strFeet, the Metric text here is mm, which matches MmToFeet passing millimetres
        /// through unchanged in Metric mode.
        /// </summary>
        public static string strFeetMM
        {
            get
            {
                return isImperial ? "ft" : "mm";
            }
        }

        public static string strInch2
        {
            get
            {
                return isImperial ? "in²" : "cm²";
            }
        }

        public static string strFeet
        {
            get
            {
                return isImperial ? "ft" : "m";
            }
        }

        public static string strFeet2
        {
            get
            {
                return isImperial ? "ft²" : "m²";
            }
        }

        public static string strFeet3
        {
            get
            {
                return isImperial ? "ft³" : "m³";
            }
        }

        public static string strLb
        {
            get
            {
                return isImperial ? "lb" : "kg";
            }
        }

        /// <summary>
        /// Pairs with lToFt3 and ft3ToL, which convert between litres and cubic feet.
        /// </summary>
        public static string strF3Liter
        {
            get
            {
                return isImperial ? "ft³" : "l";
            }
        }

        public static string strLbL
        {
            get
            {
                return isImperial ? "lb" : "l";
            }
        }

        public static string strDegrees
        {
            get
            {
                return isImperial ? "°F" : "°C";
            }
        }

        public static string strPsf
        {
            get
            {
                return isImperial ? "psf" : "Pa";
            }
        }

        public static string strLb3
        {
            get
            {
                return isImperial ? "lb/ft³" : "kg/m³";
            }
        }

        public static string strLbSec
        {
            get
            {
                return isImperial ? "lb/s" : "kg/s";
            }
        }

        public static string strPsi
        {
            get
            {
                return isImperial ? "psi" : "bar";
            }
        }

        public static string strGallons
        {
            get
            {
                return isImperial ? "gallons" : "liters";
            }
        }

        public static string strGpm
        {
            get
            {
                return isImperial ? "gpm" : "lpm";
            }
        }

        public static string strGpmFt2
        {
            get
            {
                // Pairs with mm_min_to_gpm_f2 and gpm_f2_to_mm_min.
                return isImperial ? "gpm/ft²" : "mm/min";
            }
        }

        public static string strFPS
        {
            get
            {
                return isImperial ? "fps" : "mps";
            }
        }

        public static string strViscosity
        {
            get
            {
                return isImperial ? "cP" : "mPa⋅s";
            }
        }

        /// <summary>
        /// In Imperial mode, 2 gives 50.8. Rounding also applies in Metric mode, so a
        /// passed-through value still loses digits beyond decimalPts_ft.
        /// </summary>
        public static double InchtoMm(double c)
        {
            return System.Math.Round(convert ? c * 25.4 : c, decimalPts_ft);
        }

        /// <summary>
        /// A call with a single argument binds to this overload rather than the bRound one below;
        /// both give the same rounded result.
        /// </summary>
        public static double MmToInch(double c)
        {
            return System.Math.Round(convert ? (c / 25.4) : c, decimalPts_ft);
        }

        /// <summary>
        /// Divides by 25.4 and then by 12, e.g. 609.6 gives 2. In Metric mode it returns
        /// millimetres unchanged, though still rounded.
        /// </summary>
        public static double MmToFeet(double c)
        {
            return System.Math.Round(convert ? ((c / 25.4) / 12.0) : c, decimalPts_ft);
        }

        /// <summary>
        /// This overload is reached only with an explicit bRound argument; passing false keeps full
        /// precision for further calculation.
        /// </summary>
        public static double MmToInch(double c, bool bRound = true)
        {
            double d = convert ? (c / 25.4) : c;
            return bRound ? System.Math.Round(d, decimalPts_ft) : d;
        }

        /// <summary>
        /// For example, 1 gives 6.452, rounded to 6.45.
        /// </summary>
        public static double Inch2toCm2(double c)
        {
            return System.Math.Round(convert ? c * 6.452 : c, 2);    // Adjust for 2 point decimal
        }

        public static double Cm2ToInch2(double c)
        {
            return System.Math.Round(convert ? c / 6.452 : c, 2);    // Adjust for 2 point decimal
        }

        /// <summary>
        /// Builds a new list on each call. Removing the "0" default leaves the eleven sizes from
        /// 3/8 to 6.
        /// </summary>
        public static List<string> validInch()
        {
            List<string> l = dMmToInch.Values.ToList();
            l.Remove("0");      // zero is default
            return l;
        }

        /// <summary>
        /// In Metric mode it returns the millimetre number as text (32 gives "32"). Otherwise 32
        /// gives "1 1/4", and a size missing from dMmToInch throws KeyNotFoundException, which the
        /// catch turns into "?".
        /// </summary>
        public static string mapMmToInch(long mm)
        {
            try
            {
                if (isMetric)
                    return mm.ToString();
                else
                    return dMmToInch[(int)mm];
            }
            catch
            {
                return "?";
            }
        }

        /// <summary>
        /// Exact-text lookup, e.g. "1 1/2" gives 40. Unknown text gives 0, and so does null, whose
        /// ArgumentNullException is caught as well. Unlike mapMmToInch, this ignores MassSystem.
        /// </summary>
        public static int mapInchToMM(string inch)
        {
            try
            {
                return dInchToMm[inch];
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Matches the double exactly and ignores MassSystem. Only 10 to 100 are listed, so 150 and
        /// any fractional value such as 32.0001 return 0.
        /// </summary>
        public static double mapMMtoInch(double mm)
        {
            switch (mm)
            {
                case 10:
                    return 0.375;
                case 15:
                    return 0.5;
                case 20:
                    return 0.75;
                case 25:
                    return 1;
                case 32:
                    return 1.25;
                case 40:
                    return 1.5;
                case 50:
                    return 2;
                case 65:
                    return 2.5;
                case 80:
                    return 3;
                case 100:
                    return 4;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Returns the mapMMtoInch table divided by 12, giving feet, e.g. 32 gives 1.25 / 12 =
        /// 0.104166...; the first block of mapFToMM reverses these results.
        /// </summary>
        public static double mapMMtoF(double mm)
        {
            switch (mm)
            {
                case 10:
                    return 0.375 / 12.0;
                case 15:
                    return 0.5 / 12.0;
                case 20:
                    return 0.75 / 12.0;
                case 25:
                    return 1 / 12.0;
                case 32:
                    return 1.25 / 12.0;
                case 40:
                    return 1.5 / 12.0;
                case 50:
                    return 2 / 12.0;
                case 65:
                    return 2.5 / 12.0;
                case 80:
                    return 3 / 12.0;
                case 100:
                    return 4 / 12.0;
                default:
                    return 0;
            }
        }

        public static long mapFToMM(double cIn)
        {
            // First matches the exact feet values that mapMMtoF produces, compared at four
            // decimals so small floating error still matches: 0.104166... rounds to 0.1042 and
            // returns 32.
            double c = System.Math.Round(cIn, 4);
            if (c == System.Math.Round(0.03125, 4))
                return 10;
            if (c == System.Math.Round(0.041666666666666664, 4))
                return 15;
            if (c == System.Math.Round(0.0625, 4))
                return 20;
            if (c == System.Math.Round(0.0833333333333333, 4))
                return 25;
            if (c == System.Math.Round(0.104166666666667, 4))
                return 32;
            if (c == System.Math.Round(0.125, 4))
                return 40;
            if (c == System.Math.Round(0.166666666666667, 4))
                return 50;
            if (c == System.Math.Round(0.2083333333333334, 4))
                return 65;
            if (c == System.Math.Round(0.25, 4))
                return 80;
            if (c == System.Math.Round(0.333333333333333, 4))
                return 100;

            // previous metric to standard
            c = System.Math.Round(cIn, 2);
            // These ranges, compared at two decimals, catch millimetre sizes divided by 304.8 such
            // as the dPipeSizesMetric values. For example, 25 mm gives 0.08202, which misses
            // 0.0833 above, rounds to 0.08 and falls in the 1 inch range. Only this path yields
            // 90. Values outside every range, such as 0.06 or 0.35 and above, return 0.
            if (c == 0.05)
                return 15;  // 1/2"
            if (c == 0.07)
                return 20;  // 3/4"
            if (c > 0.07 && c <= 0.09)
                return 25;  // 1"
            if (c >= 0.1 && c <= 0.11)
                return 32;  // 1 1/4"
            if (c >= 0.12 && c <= 0.14)
                return 40;  // 1 1/2"
            if (c >= 0.15 && c <= 0.18)
                return 50;  // 2"
            if (c >= 0.19 && c <= 0.24)
                return 65;  // 2 1/2"
            if (c >= 0.25 && c <= 0.28)
                return 80;  // 3"
            if (c >= 0.29 && c <= 0.31)
                return 90;  // 3.5"
            if (c >= 0.32 && c <= 0.34)
                return 100;  // 4"
            return 0;  // unknown
        }

        /// <summary>
        /// Multiplies by 3.28084, e.g. 10 gives 32.8084, rounded by default to 32.81. alwaysConvert
        /// forces conversion even in Metric mode, and passing bRound false keeps full precision.
        /// </summary>
        public static double MtoF(double c, bool bRound = true, bool alwaysConvert = false)
        {
            double d = (convert || alwaysConvert) ? c * 3.28084 : c;
            return bRound ? System.Math.Round(d, decimalPts_ft) : d;
        }

        /// <summary>
        /// The inverse of MtoF but unrounded, so a value entered in feet keeps its precision once
        /// converted. alwaysConvert works as in MtoF.
        /// </summary>
        public static double FtoM(double c, bool alwaysConvert = false)
        {
            return (convert || alwaysConvert) ? c / 3.28084 : c;
        }

        /// <summary>
        /// Rounds with decimalPts_ft3, not decimalPts_ft.
        /// </summary>
        public static double M2toF2(double c)
        {
            return System.Math.Round(convert ? c * 10.764 : c, decimalPts_ft3);
        }

        public static double F2toM2(double c)
        {
            return convert ? c / 10.764 : c;
        }

        /// <summary>
        /// For example, 2 gives 70.63 with two decimals.
        /// </summary>
        public static double M3toF3(double c)
        {

            return System.Math.Round(convert ? c * 35.315 : c, decimalPts_ft3);
        }

        public static double F3toM3(double c, bool forceConvert = false)
        {
            return (convert || forceConvert) ? c / 35.315 : c;
        }

        /// <summary>
        /// forceConvert multiplies even in Metric mode; passing bRound false skips rounding with
        /// decimalPts_lb.
        /// </summary>
        public static double KgToLb(double c, bool bRound = true, bool forceConvert = false)
        {
            double d = (convert || forceConvert) ? c * 2.2046225 : c;
            return bRound ? System.Math.Round(d, decimalPts_lb) : d;
        }

        public static double LbToKg(double c)
        {
            return convert ? c / 2.2046225 : c;
        }

        /// <summary>
        /// Divides by 28.3168, so 28.32 gives 1; rounding uses decimalPts_lb.
        /// </summary>
        public static double lToFt3(double c, bool bRound = true, bool forceConvert = false)
        {
            // forceConvert divides even in Metric mode.
            double d = (convert || forceConvert) ? c / 28.3168 : c;
            return bRound ? System.Math.Round(d, decimalPts_lb) : d;
        }

        public static double ft3ToL(double c)
        {
            return convert ? c * 28.3168 : c;
        }

        /// <summary>
        /// Multiplies by 16.018 in Imperial mode and rounds with decimalPts_lb; the reverse,
        /// KgM3ToLbF3, does not round.
        /// </summary>
        public static double LbF3ToKgM3(double c)
        {
            return System.Math.Round(convert ? c * 16.018 : c, decimalPts_lb);
        }

        public static double KgM3ToLbF3(double c)
        {
            return convert ? c / 16.018 : c;
        }

        /// <summary>
        /// Uses a fixed two decimals regardless of the shared settings, e.g. 500 gives 10.4425,
        /// rounded to 10.44.
        /// </summary>
        public static double paToPsf(double c)
        {
            return System.Math.Round(convert ? c * 0.020885 : c, 2);
        }

        public static double PsfToPa(double c)
        {
            return convert ? c / 0.020885 : c;
        }

        /// <summary>
        /// Rounds to whole degrees by default, e.g. 21 gives 69.8, rounded to 70; CtoF2 is the
        /// one-decimal variant.
        /// </summary>
        public static double CtoF(double c, bool bRound = true)
        {
            double d = convert ? c * 1.8 + 32 : c;
            return bRound ? System.Math.Round(d, 0) : d;
        }

        /// <summary>
        /// Unrounded, e.g. 70 gives 21.11...; FtoC2 would give 21.1.
        /// </summary>
        public static double FtoC(double c)
        {
            return convert ? (c - 32) * (5.0 / 9.0) : c;
        }

        public static double CtoF2(double c, bool bRound = true)
        {
            double d = convert ? c * 1.8 + 32 : c;
            return bRound ? System.Math.Round(d, 1) : d;
        }

        /// <summary>
        /// Rounds in both modes, so a Metric value is also cut to one decimal.
        /// </summary>
        public static double FtoC2(double c)
        {
            return System.Math.Round(convert ? (c - 32) * (5.0 / 9.0) : c, 1);
        }

        public static double KgSecToLbSec(double c, bool bRound = true)
        {
            double d = convert ? c * 2.2046225 : c;
            return bRound ? System.Math.Round(d, 2) : d;
        }

        /// <summary>
        /// Multiplies by 14.503 with a fixed two decimals; psiToBar divides without rounding.
        /// </summary>
        public static double barToPsi(double c, bool bRound = true)
        {
            double d = convert ? c * 14.503 : c;
            return bRound ? System.Math.Round(d, 2) : d;
        }

        public static double psiToBar(double c)
        {
            return convert ? c / 14.503 : c;
        }

        /// <summary>
        /// Uses the same 3.785 factor as gpmToLpm but does not round.
        /// </summary>
        public static double gallonToLiter(double c)
        {
            return convert ? c * 3.785 : c;
        }

        public static double literToGallon(double c, bool bRound = true)
        {
            double d = convert ? c / 3.785 : c;
            return bRound ? System.Math.Round(d, 2) : d;
        }

        /// <summary>
        /// Multiplies by 0.305 and returns the result unrounded.
        /// </summary>
        public static double fpsToMps(double c)
        {
            return convert ? c * 0.305 : c;
        }

        public static double gpmToLpm(double c, bool bRound = true)
        {
            double d = convert ? c * 3.785 : c;
            return bRound ? System.Math.Round(d, 2) : d;
        }

        public static double lpmToGpm(double c, bool bRound = true)
        {
            double d = convert ? c / 3.785 : c;
            return bRound ? System.Math.Round(d, 2) : d;
        }

        /// <summary>
        /// Multiplies by 14.4 and rounds to one decimal, e.g. 5.6 gives 80.64, rounded to 80.6.
        /// </summary>
        public static double kFactor_ImperialToMetric(double c, bool bRound = true)
        {
            double d = convert ? c * 14.4 : c;
            return bRound ? System.Math.Round(d, 1) : d;
        }

        public static double kFactor_MetricToImperial(double c, bool bRound = true)
        {
            double d = convert ? c / 14.4 : c;
            return bRound ? System.Math.Round(d, 1) : d;
        }

        /// <summary>
        /// For example, 10 gives 0.24545..., rounded to 0.25.
        /// </summary>
        public static double mm_min_to_gpm_f2(double c, bool bRound = true)
        {
            double d = convert ? c / 40.74 : c;
            return bRound ? System.Math.Round(d, 2) : d;
        }

        public static double gpm_f2_to_mm_min(double c, bool bRound = true)
        {
            double d = convert ? c * 40.74 : c;
            return bRound ? System.Math.Round(d, 2) : d;
        }

        /// <summary>
        /// The factor is 1.0, so in either mode only the two-decimal rounding changes the value.
        /// </summary>
        public static double mpasTocP(double c, bool bRound = true)
        {
            double d = convert ? c / 1.0 : c;
            return bRound ? System.Math.Round(d, 2) : d;
        }

        public static double cPtompas(double c, bool bRound = true)
        {
            double d = convert ? c * 1.0 : c;
            return bRound ? System.Math.Round(d, 2) : d;
        }
    }
}
