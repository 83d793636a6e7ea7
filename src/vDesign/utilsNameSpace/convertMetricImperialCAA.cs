/*
 * Holds a second, independent set of unit-conversion state and helpers. Its static convert,
 * MassSystem and decimal-place settings are separate from convertMetricImperial's, so switching
 * one class leaves the other as it was. init resets to Imperial with the given rounding.
 * setImperialMetric writes convert and MassSystem on every call and raises no event, so anything
 * showing these units must refresh itself after switching. The str* labels read MassSystem, while
 * the numeric converters test convert and apply their factor only when it is true.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace utilsNameSpace
{
    /// <summary>
    /// Converters round to decimalPts_ft, decimalPts_ft3, decimalPts_lb or a fixed count of places,
    /// and that rounding also applies when convert is false.
    /// </summary>
    public static class convertMetricImperialCAA
    {
        /// <summary>
        /// Has the same values as convertMetricImperial.MassSystemType but is a distinct type;
        /// MassSystem stores it as a long.
        /// </summary>
        public enum MassSystemType
        {
            Imperial = 1,
            Metric = 2
        }
        /// <summary>
        /// Precision for InchtoMm, MmToInch, MmToFeet and MtoF.
        /// </summary>
        public static int decimalPts_ft { get; set; } = 2;
        /// <summary>
        /// Precision for M2toF2 and M3toF3.
        /// </summary>
        public static int decimalPts_ft3 { get; set; } = 2;
        /// <summary>
        /// Precision for KgToLb and LbF3ToKgM3.
        /// </summary>
        public static int decimalPts_lb { get; set; } = 2;
        /// <summary>
        /// True means metric mode, where converters apply their factors. setImperialMetric and init
        /// keep this equal to the negation of imperial.
        /// </summary>
        public static bool convert { get; set; } = true;
        /// <summary>
        /// isImperial and isMetric compare against exactly 1 and 2. Any other value makes both
        /// false and gives metric labels.
        /// </summary>
        public static long MassSystem { get; set; } = (long) MassSystemType.Imperial;
        public static bool isImperial { get { return MassSystem == (long) MassSystemType.Imperial; } }
        public static bool isMetric { get { return MassSystem == (long) MassSystemType.Metric; } }

        /// <summary>
        /// Keys are exact strings, including the space in mixed fractions; read by mapInchToMM.
        /// </summary>
        public static Dictionary<string, int> dInchToMm = new Dictionary<string, int>()
        {
            { "3/8",10},
            { "1/2",15},
            { "3/4",20},
            { "1",25},
            { "1 1/4",32},
            { "1 1/2",40},
            { "2",50},
            { "2 1/2",65},
            { "3",80},
            { "4",100},
            { "6",150},
        };

        /// <summary>
        /// The 0 entry lets mapMmToInch return "0" for 0; validInch removes that entry.
        /// </summary>
        public static Dictionary<long, string> dMmToInch = new Dictionary<long, string>()
        {
            { 0,"0"},
            { 10,"3/8"},
            { 15,"1/2"},
            { 20,"3/4"},
            { 25,"1"},
            { 32,"1 1/4"},
            { 40,"1 1/2"},
            { 50,"2"},
            { 65,"2 1/2"},
            { 80,"3"},
            { 100,"4"},
            { 150,"6"},
        };

        public static Dictionary<double, string> dPipeSizesInch = new Dictionary<double, string>()
        {
            { 0.5,"1/2"},
            { 0.75,"3/4"},
            { 1,"1"},
            { 1.25,"1 1/4"},
            { 1.5,"1 1/2"},
            { 2,"2"},
            { 2.5,"2 1/2"},
            { 3,"3"},
            { 4,"4"},
            { 6,"6"}
        };

        /// <summary>
        /// Rounded to two places, the values for keys 15 to 100 land in the mapFToMM band for their
        /// key. For example, 25 gives 0.0820, rounded to 0.08, which maps back to 25. The values
        /// for 125, 150 and 300 match no band and map to 0.
        /// </summary>
        public static Dictionary<int, double> dPipeSizesMetric = new Dictionary<int, double>()
        {
            { 15,0.049212598425196846},
            { 20,0.06561679790026247},
            { 25,0.08202099737532809},
            { 32,0.10498687664041995},
            { 40,0.13123359580052493},
            { 50,0.16404199475065617},
            { 65,0.21325459317585302},
            { 80,0.26246719160104987},
            { 90,0.2952755905511811},
            { 100,0.32808398950131235},
            { 125,0.41010498687664043},
            { 150,0.4921259842519685},
            { 300,0.98425196}
        };

        /// <summary>
        /// Resets to Imperial with convert false and stores the rounding precision.
        /// </summary>
        public static void init(int decimalPts_ft_, int decimalPts_ft3_, int decimalPts_lb_)
        {
            // Both fields are reset together, so labels and conversions agree on Imperial.
            convert = false;
            MassSystem = (long) MassSystemType.Imperial;
            decimalPts_ft = decimalPts_ft_;
            decimalPts_ft3 = decimalPts_ft3_;
            decimalPts_lb = decimalPts_lb_;

        }

        /// <summary>
        /// Writes both fields unconditionally and notifies nobody; setImperialMetric(false) gives
        /// convert true and MassSystem 2.
        /// </summary>
        public static void setImperialMetric(bool setToImperial=true)
        {
            convert = !setToImperial;
            MassSystem = setToImperial ? (long) MassSystemType.Imperial : (long) MassSystemType.Metric;
        }

        /// <summary>
        /// Each label tests isImperial == false, so any MassSystem other than 1 yields the metric
        /// label.
        /// </summary>
        public static string strInch
        {
            get
            {
                if (isImperial == false) return "mm";
                return "in";
            }
        }

        public static string strFeetMM
        {
            get
            {
                if (isImperial == false) return "mm";
                return "ft";
            }
        }

        public static string strInch2
        {
            get
            {
                if (isImperial == false) return "cm²";
                return "in²";
            }
        }

        public static string strFeet
        {
            get
            {
                if (isImperial == false) return "m";
                return "ft";
            }
        }

        public static string strFeet2
        {
            get
            {
                if (isImperial == false) return "m²";
                return "ft²";
            }
        }

        public static string strFeet3
        {
            get
            {
                if (isImperial == false) return "m³";
                return "ft³";
            }
        }

        public static string strLb
        {
            get
            {
                if (isImperial == false) return "kg";
                return "lb";
            }
        }

        public static string strDegrees
        {
            get
            {
                if (isImperial == false) return "°C";
                return "°F";
            }
        }

        public static string strPsf
        {
            get
            {
                if (isImperial == false) return "Pa";
                return "psf";
            }
        }

        public static string strLb3
        {
            get
            {
                if (isImperial == false) return "kg/m³";
                return "lb/ft³";
            }
        }

        public static string strLbSec
        {
            get
            {
                if (isImperial == false) return "kg/s";
                return "lb/s";
            }
        }

        public static string strPsi
        {
            get
            {
                if (isImperial == false) return "bar";
                return "psi";
            }
        }

        public static string strGallons
        {
            get
            {
                if (isImperial == false) return "liters";
                return "gallons";
            }
        }

        public static string strGpm
        {
            get
            {
                if (isImperial == false) return "lpm";
                return "gpm";
            }
        }

        public static string strGpmFt2
        {
            get
            {
                if (isImperial == false) return "mm/min";
                return "gpm/ft²";
            }
        }

        public static string strFPS
        {
            get
            {
                if (isImperial == false) return "mps";
                return "fps";
            }
        }

        public static string strViscosity
        {
            get
            {
                if (isImperial == false) return "mPa⋅s";
                return "cP";
            }
        }

        /// <summary>
        /// Rounds to decimalPts_ft even when convert is false; with convert true, 2 gives 50.8.
        /// </summary>
        public static double InchtoMm(double c)
        {
            return Math.Round(convert ? c * 25.4 : c, decimalPts_ft);
        }

        /// <summary>
        /// A one-argument call binds to this overload rather than the optional-parameter one,
        /// because C# prefers a candidate with no unfilled defaults; both give the same result.
        /// </summary>
        public static double MmToInch(double c)
        {
            return Math.Round(convert ? c / 25.4 : c, decimalPts_ft);
        }

        /// <summary>
        /// Always rounds to decimalPts_ft: 304.8 gives 1.0, and 50 gives 0.164, rounded to 0.16.
        /// </summary>
        public static double MmToFeet(double c)
        {
            return Math.Round(convert ? c / 25.4/12.0 : c, decimalPts_ft);
        }

        /// <summary>
        /// With bRound false the quotient comes back unrounded.
        /// </summary>
        public static double MmToInch(double c, bool bRound=true)
        {
            double converted = (convert ? c / 25.4 : c);
            if (bRound==false) return converted;
            return Math.Round(converted, decimalPts_ft);
        }

        /// <summary>
        /// Rounds to a fixed 2 places; 10 gives 64.52.
        /// </summary>
        public static double Inch2toCm2(double c)
        {
            return Math.Round(convert ? c * 6.452 : c, 2);
        }

        public static double Cm2ToInch2(double c)
        {
            return Math.Round(convert ? c / 6.452 : c, 2);
        }

        /// <summary>
        /// Returns a fresh list of 11 fraction strings, without the "0" entry.
        /// </summary>
        public static List<string> validInch()
        {
            List<string> listInch = dMmToInch.Values.ToList();
            listInch.Remove("0");
            return listInch;
        }

        /// <summary>
        /// An unknown size raises KeyNotFoundException in the lookup and comes back as "?".
        /// </summary>
        public static string mapMmToInch(long c)
        {
            try
            {
                return dMmToInch[(int)c];
            }
            catch
            {
                return "?";
            }
        }

        /// <summary>
        /// Unknown or null strings come back as 0.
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
        /// Matches exact doubles only, so 150 or 12.5 return 0.
        /// </summary>
        public static double mapMMtoInch(double c)
        {
            switch (c)
            {
                    case 10:    return 0.375;   //3/8" //mm to inch
                    case 15:    return 0.50;    //1/2"
                    case 20:    return 0.75;    //3/4"
                    case 25:    return 1.00;     //1"
                    case 32:    return 1.25;     //1 1/4"
                    case 40:    return 1.50;     //1 1/2"
                    case 50:    return 2.00;     //2"
                    case 65:    return 2.50;     //2 1/2"
                    case 80:    return 3.00;     //3"
                    case 100:   return 4.00;     //4"
                    default: return 0.000;      // cannot find inch in dict
                }
        }

        /// <summary>
        /// Returns the nominal inches over 12; for example, 80 mm is 3 inches, which gives 0.25 ft.
        /// </summary>
        public static double mapMMtoF(double c)
        {
            switch (c)
            {
                case 10: return 0.03125;   //3/8" //mm to feet
                case 15: return 0.041666666666666664;     //1/2"
                case 20: return 0.0625;     //3/4"
                case 25: return 0.08333333333333333;     //1"
                case 32: return 0.1041666666666666666;     //1 1/4"
                case 40: return 0.125;     //1 1/2"
                case 50: return 0.16666666666666666;     //2"
                case 65: return 0.20833333333333334;     //2 1/2"
                case 80: return 0.25;     //3"
                case 100: return 0.3333333333333333;      //4"

                default: return 0.000;      // cannot find feet in dict
            }
        }

        /// <summary>
        /// First tries an exact 4-place match with mapMMtoF's values, then tries 2-place bands.
        /// Example: 0.1042 returns 32 in the first pass; 0.106 misses it, rounds to 0.11 and
        /// returns 32 from a band.
        /// </summary>
        public static long mapFToMM(double cIn)
        {
            double cFeet = Math.Round(cIn, 4);
            if (cFeet == Math.Round(0.03125, 4))   return 10;    //3/8" //mm to feet
            if (cFeet == Math.Round(0.041666666666666664, 4))  return 15;     //1/2"
            if (cFeet == Math.Round(0.0625, 4))  return 20;     //3/4"
            if (cFeet == Math.Round(0.08333333333333333, 4))  return 25;     //1"
            if (cFeet == Math.Round(0.1041666666666666666, 4))  return 32;     //1 1/4"
            if (cFeet == Math.Round(0.125, 4))  return 40;     //1 1/2"
            if (cFeet == Math.Round(0.16666666666666666, 4))  return 50;     //2"
            if (cFeet == Math.Round(0.20833333333333334, 4))  return 65;     //2 1/2"
            if (cFeet == Math.Round(0.25, 4))  return 80;     //3"
            if (cFeet == Math.Round(0.3333333333333333, 4)) return 100;      //4"

            // After rounding, each value is either in exactly one band or outside all of them. So
            // 0.06, anything below 0.05 and anything above 0.34 return 0.
            cFeet = Math.Round(cIn, 2);
            if (cFeet == 0.05) return 15;     //1/2"
            if (cFeet == 0.07) return 20;     //3/4"
            if (cFeet > 0.07 && cFeet <= 0.09) return 25;     //1"
            if (cFeet >= 0.1 && cFeet <= 0.11) return 32;     //1 1/4"
            if (cFeet >= 0.12 && cFeet <= 0.14) return 40;     //1 1/2"
            if (cFeet >= 0.15 && cFeet <= 0.18) return 50;     //2"
            if (cFeet >= 0.19 && cFeet <= 0.24) return 65;     //2 1/2"
            if (cFeet >= 0.25 && cFeet <= 0.28) return 80;     //3"
            if (cFeet >= 0.29 && cFeet <= 0.31) return 90;     //see internal diameter list
            if (cFeet >= 0.32 && cFeet <= 0.34) return 100;    //4"

            return 0; // cannot find feet in dict
        }

        /// <summary>
        /// 10 gives 32.8084, rounded to 32.81 at two places.
        /// </summary>
        public static double MtoF(double c, bool bRound = true)
        {
            double converted = convert ? c * 3.28084 : c;
            if (bRound == false) return converted;
            return Math.Round(converted, decimalPts_ft);
        }

        /// <summary>
        /// Never rounds; with alwaysConvert true it divides even when convert is false.
        /// </summary>
        public static double FtoM(double c, bool alwaysConvert = false)
        {
            if (convert == false && alwaysConvert == false) return c;
            return c / 3.28084;
        }

        /// <summary>
        /// Rounds to decimalPts_ft3, while F2toM2 below returns its quotient unrounded.
        /// </summary>
        public static double M2toF2(double c)
        {
            return Math.Round(convert ? c * 10.764 : c, decimalPts_ft3);
        }

        public static double F2toM2(double c)
        {
            if (convert == false) return c;
            return c / 10.764;
        }

        public static double M3toF3(double c)
        {
            return Math.Round(convert ? c * 35.315 : c, decimalPts_ft3);
        }

        public static double F3toM3(double c)
        {
            if (convert == false) return c;
            return c / 35.315;
        }

        /// <summary>
        /// With forceConvert true the factor is applied regardless of convert; 10 gives 22.046225,
        /// rounded to 22.05.
        /// </summary>
        public static double KgToLb(double c, bool bRound = true, bool forceConvert = false)
        {
            double converted = (convert || forceConvert) ? c * 2.2046225 : c;
            if (bRound == false) return converted;
            return Math.Round(converted, decimalPts_lb);
        }

        public static double LbToKg(double c)
        {
            if (convert == false) return c;
            return c / 2.2046225;
        }

        public static double LbF3ToKgM3(double c)
        {
            return Math.Round(convert ? c * 16.018 : c, decimalPts_lb);
        }

        public static double KgM3ToLbF3(double c)
        {
            if (convert == false) return c;
            return c / 16.018;
        }

        /// <summary>
        /// Rounds to a fixed 2 places: 500 gives 10.4425, rounded to 10.44.
        /// </summary>
        public static double paToPsf(double c)
        {
            return Math.Round(convert ? c * 0.020885 : c, 2);
        }

        public static double PsfToPa(double c)
        {
            if (convert == false) return c;
            return c / 0.020885;
        }

        /// <summary>
        /// Rounds to whole degrees in both modes: 37 gives 98.6, rounded to 99.
        /// </summary>
        public static double CtoF(double c)
        {
            return Math.Round(convert ? c * 1.8 + 32 : c, 0);
        }

        /// <summary>
        /// Unrounded: 32 gives 0.
        /// </summary>
        public static double FtoC(double c)
        {
            if (convert == false) return c;
            return (c - 32) * (5.0 / 9.0);
        }

        public static double KgSecToLbSec(double c, bool bRound = true)
        {
            double converted = convert ? c * 2.2046225 : c;
            if (bRound == false) return converted;
            return Math.Round(converted, 2);
        }

        /// <summary>
        /// 2 gives 29.006, rounded to 29.01.
        /// </summary>
        public static double barToPsi(double c, bool bRound = true)
        {
            double converted = convert ? c * 14.503 : c;
            if (bRound == false) return converted;
            return Math.Round(converted, 2);
        }

        public static double psiToBar(double c)
        {
            if (convert == false) return c;
            return c / 14.503;
        }

        /// <summary>
        /// gallonToLiter and fpsToMps only multiply and never round.
        /// </summary>
        public static double gallonToLiter(double c)
        {
            if (convert == false) return c;
            return c * 3.785;
        }

        public static double fpsToMps(double c)
        {
            if (convert == false) return c;
            return c * 0.305;
        }

        public static double gpmToLpm(double c, bool bRound = true)
        {
            double converted = convert ? c * 3.785 : c;
            if (bRound == false) return converted;
            return Math.Round(converted, 2);
        }

        public static double lpmToGpm(double c, bool bRound = true)
        {
            double converted = convert ? c / 3.785 : c;
            if (bRound == false) return converted;
            return Math.Round(converted, 2);
        }

        /// <summary>
        /// Rounds to one place: 5.6 gives 80.64, rounded to 80.6.
        /// </summary>
        public static double kFactor_ImperialToMetric(double c, bool bRound = true)
        {
            double converted = convert ? c * 14.4 : c;
            if (bRound == false) return converted;
            return Math.Round(converted, 1);
        }

        public static double kFactor_MetricToImperial(double c, bool bRound = true)
        {
            double converted = convert ? c / 14.4 : c;
            if (bRound == false) return converted;
            return Math.Round(converted, 1);
        }

        /// <summary>
        /// 8.15 gives 0.20005, rounded to 0.2.
        /// </summary>
        public static double mm_min_to_gpm_f2(double c, bool bRound = true)
        {
            double converted = convert ? c / 40.74 : c;
            if (bRound == false) return converted;
            return Math.Round(converted, 2);
        }

        public static double gpm_f2_to_mm_min(double c, bool bRound = true)
        {
            double converted = convert ? c * 40.74 : c;
            if (bRound == false) return converted;
            return Math.Round(converted, 2);
        }

        /// <summary>
        /// The factor is 1, so only the 2-place rounding changes the value.
        /// </summary>
        public static double mpasTocP(double c, bool bRound = true)
        {
            double converted = convert ? c / 1 : c;
            if (bRound == false) return converted;
            return Math.Round(converted, 2);
        }

        public static double cPtompas(double c, bool bRound = true)
        {
            double converted = convert ? c * 1 : c;
            if (bRound == false) return converted;
            return Math.Round(converted, 2);
        }
    }
}
