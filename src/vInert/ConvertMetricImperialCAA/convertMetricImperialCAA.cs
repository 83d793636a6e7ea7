/*
 * Holds process-wide unit-system state and converts values and unit labels between metric and US
 * imperial. The state is MassSystem (Imperial by default), set through init or setImperialMetric,
 * plus the decimal places used when rounding lengths, areas/volumes and masses. Conversion methods
 * apply their factor only when convert is true, which happens only in imperial mode, and otherwise
 * return the input unchanged; a few take an alwaysConvert or forceConvert flag to apply the factor
 * in metric mode too. Lookup tables and switch methods translate nominal pipe sizes between
 * millimetres, inch fraction strings and feet.
 */
using CleanAgentAssistant.helpers;
using BelsaVia;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ConvertMetricImperialCAA
{
    public static class convertMetricImperialCAA
    {
        // mass system conversion
        public static int decimalPts_ft { get; set; } = 2; // feet
        /// <summary>
        /// Decimal places used when rounding areas and volumes (M2toF2, M3toF3).
        /// </summary>
        public static int decimalPts_ft3 { get; set; } = 2;
        /// <summary>
        /// Decimal places used by KgToLb, lToFt3 and LbF3ToKgM3.
        /// </summary>
        public static int decimalPts_lb { get; set; } = 2;
        /// <summary>
        /// Metric gets the implicit value 2; MassSystem stores these values as a long, so every
        /// comparison casts.
        /// </summary>
        public enum eMassSystemType
        {
            Imperial = 1,
            Metric,
        }
        public static long MassSystem { get; set; } = (long)eMassSystemType.Imperial;   // initial value = Imperial
        /// <summary>
        /// Alias for isImperial: conversion factors are applied only when imperial is active.
        /// </summary>
        public static bool convert
        {
            get
            {
                return isImperial;
            }
        }

        public static bool isImperial
        {
            get
            {
                return MassSystem == (long)eMassSystemType.Imperial;
            }
        }
        /// <summary>
        /// If MassSystem holds any value other than 1 or 2, both isImperial and isMetric are false;
        /// convert is then false and values pass through unconverted.
        /// </summary>
        public static bool isMetric
        {
            get
            {
                return MassSystem == (long)eMassSystemType.Metric;
            }
        }
        /// <summary>
        /// Reads the mass system straight from the config table without raising
        /// massSystemChangedEvent, so subscribers are not told about the initial value.
        /// </summary>
        public static void init(int decimalPts_ft_, int decimalPts_ft3_, int decimalPts_lb_)
        {
            MassSystem = xDesignManagerData.table.config.massSystem;
            decimalPts_ft = decimalPts_ft_;
            decimalPts_ft3 = decimalPts_ft3_;
            decimalPts_lb = decimalPts_lb_;
        }

        public delegate void massSystemChangedEventDelegate(long newMassSystem);
        public static event massSystemChangedEventDelegate? massSystemChangedEvent;

        /// <summary>
        /// Assigns and raises the event only when the system actually changes; createEvent false
        /// switches silently. MassSystem is updated before the event fires, so handlers already see
        /// the new state through isImperial and the label properties.
        /// </summary>
        public static void setImperialMetric(bool setToImperial = true, bool createEvent = true)
        {
            long newMassSystem = setToImperial ? (long)eMassSystemType.Imperial : (long)eMassSystemType.Metric;
            if (newMassSystem != MassSystem)
            {
                MassSystem = newMassSystem;
                if (createEvent && massSystemChangedEvent != null)
                {
                    massSystemChangedEvent(newMassSystem);
                }
            }
        }

        /// <summary>
        /// The two strings returned here are the keys of dUnits, so the label can be mapped back to
        /// the enum value.
        /// </summary>
        public static string strDisplayUnitsText
        {
            get
            {
                return isImperial ? "US Imperial" : "Metric";
            }
        }

        /// <summary>
        /// This and the label properties below choose their text only from isImperial, so the
        /// metric text is also shown when MassSystem is neither value.
        /// </summary>
        public static string strInch
        {
            get
            {
                return isImperial ? "in" : "mm";
            }
        }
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
        /// Maps the display text from strDisplayUnitsText back to the enum value.
        /// </summary>
        public static Dictionary<string, int> dUnits = new Dictionary<string, int>()
        {
            { "Metric", (int) eMassSystemType.Metric },
            { "US Imperial", (int) eMassSystemType.Imperial },
        };

        // keys are inch, items are metric
        public static Dictionary<string, int> dInchToMm = new Dictionary<string, int>()
        {
            { "3/8", 10},
            { "1/2", 15},
            { "3/4", 20},
            { "1", 25},
            { "1 1/4", 32 },
            { "1 1/2", 40},
            { "2", 50},
            { "2 1/2", 65},
            { "3", 80},
            { "4", 100},
            { "6", 150},
        };
        // ---- keys are metric, values are inches
        public static Dictionary<long, string> dMmToInch = new Dictionary<long, string>()
        {
            { 0,   "0"},
            { 10,  "3/8"},
            { 15,  "1/2"},
            { 20,  "3/4"},
            { 25,  "1"},
            { 32,  "1 1/4" },
            { 40,  "1 1/2"},
            { 50,  "2"},
            { 65,  "2 1/2"},
            { 80,  "3"},
            { 100, "4"},
            { 150, "6"},
        };
        /// <summary>
        /// Keys are decimal inches. Lookups need exact double equality, which holds for 0.5 and
        /// 0.75 since they are exact in binary; 3/8 has no entry here.
        /// </summary>
        public static Dictionary<double, string> dPipeSizesInch = new Dictionary<double, string>()
        {
            { 1.0 / 2.0, "1/2" },
            { 3.0   / 4.0, "3/4" },
            { 1,  "1" },
            { 1.25,  "1 1/4" },
            { 1.5, "1 1/2"},
            { 2,  "2" },
            { 2.5,  "2 1/2" },
            { 3,  "3" },
            { 4,  "4"},
            { 6,  "6"},
        };
        /// <summary>
        /// Each value is the nominal size in feet, millimetres ÷ 304.8; for example, 100 gives
        /// 0.32808…. Passing these values to mapFToMM maps them back to their keys for 15 through
        /// 100.
        /// </summary>
        public static Dictionary<int, double> dPipeSizesMetric = new Dictionary<int, double>()
        {
            { 15,  0.049212598425196846 },
            { 20,  0.06561679790026247 },
            { 25,  0.08202099737532809 },
            { 32,  0.10498687664041995 },
            { 40,  0.13123359580052493 },
            { 50,  0.16404199475065617 },
            { 65,  0.21325459317585302 },
            { 80,  0.26246719160104987 },
            { 90,  0.2952755905511811 },
            { 100,  0.32808398950131235 },
            { 125,  0.41010498687664043 },
            { 150, 0.4921259842519685 },
            { 300, 0.98425196 },
        };

        /// <summary>
        /// Returns a new list of the inch strings from dMmToInch without the "0" entry, so callers
        /// can change it without touching the table.
        /// </summary>
        public static List<string> validInch()
        {
            List<string> l = dMmToInch.Values.ToList();
            l.Remove("0");
            return l;
        }

        /// <summary>
        /// In metric mode the millimetre value is returned as text. In imperial mode it is looked
        /// up, and a missing key throws and is caught, so 32 gives "1 1/4" and 33 gives "?".
        /// </summary>
        public static string mapMmToInch(long x)
        {
            try
            {
                if (isMetric)
                {
                    return x.ToString();
                }
                return dMmToInch[(int)x];
            }
            catch
            {
                return "?";
            }
        }

        /// <summary>
        /// Independent of the unit mode; unknown or null text makes the lookup throw, and the catch
        /// returns 0. For example, "1 1/2" gives 40.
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
        /// Matches exact millimetre values only, so any size not listed, 150 included, returns 0.
        /// </summary>
        public static double mapMMtoInch(double x)
        {
            switch (x)
            {
                case 10: return 3.0 / 8.0;
                case 15: return 1.0 / 2.0;
                case 20: return 3.0 / 4.0;
                case 25: return 1.0;
                case 32: return 1.25;
                case 40: return 1.50;
                case 50: return 2.0;
                case 65: return 2.5;
                case 80: return 3.0;
                case 100: return 4.0;
                default: return 0;
            }
        }

        /// <summary>
        /// Same sizes as mapMMtoInch, divided by 12 to give feet; for example, 50 gives 2/12 ≈
        /// 0.1667.
        /// </summary>
        public static double mapMMtoF(double x)
        {
            switch (x)
            {
                case 10: return 3.0 / 8.0 / 12.0;
                case 15: return 1.0 / 2.0 / 12.0;
                case 20: return 3.0 / 4.0 / 12.0;
                case 25: return 1.0 / 12.0;
                case 32: return 1.25 / 12.0;
                case 40: return 1.5 / 12.0;
                case 50: return 2.0 / 12.0;
                case 65: return 2.5 / 12.0;
                case 80: return 3.0 / 12.0;
                case 100: return 4.0 / 12.0;
                default: return 0;
            }
        }

        /// <summary>
        /// Two passes. First, the input rounded to 4 decimals is compared with each nominal inch
        /// size in feet; for example, 0.10417 becomes 0.1042 and matches 1.25/12, giving 32. Values
        /// that miss fall through to bands at 2 decimals, which catch metric-derived feet. For
        /// example, 0.2952756 (90 mm) misses every 4-decimal value, rounds to 0.30 and returns 90.
        /// Anything outside the bands, such as 0.41 or 0.06, returns 0.
        /// </summary>
        public static long mapFToMM(double fIn)
        {
            double f = Math.Round(fIn, 4);
            if (f == Math.Round(3.0 / 8.0 / 12.0, 4))
            {
                return 10;
            }
            if (f == Math.Round(1.0 / 2.0 / 12.0, 4))
            {
                return 15;
            }
            if (f == Math.Round(3.0 / 4.0 / 12.0, 4))
            {
                return 20;
            }
            if (f == Math.Round(1.0 / 12.0, 4))
            {
                return 25;
            }
            if (f == Math.Round(1.25 / 12.0, 4))
            {
                return 32;
            }
            if (f == Math.Round(1.5 / 12.0, 4))
            {
                return 40;
            }
            if (f == Math.Round(2.0 / 12.0, 4))
            {
                return 50;
            }
            if (f == Math.Round(2.5 / 12.0, 4))
            {
                return 65;
            }
            if (f == Math.Round(3.0 / 12.0, 4))
            {
                return 80;
            }
            if (f == Math.Round(4.0 / 12.0, 4))
            {
                return 100;
            }

            // Second pass: in effect, the 2-decimal bands catch feet values not exactly equal to
            // an inch size, such as those in dPipeSizesMetric; 0.0492 (15 mm) becomes 0.05, giving
            // 15.
            f = Math.Round(fIn, 2);

            if (f == 0.05) // 1/2 =CF7
            {
                return 15;
            }
            if (f == 0.07) // 3/4 =CF8
            {
                return 20;
            }
            if (f > 0.07 && f <= 0.09) // 25 = CF9
            {
                return 25;
            }
            if (f >= 0.1 && f <= 0.11) // 32 = CF10
            {
                return 32;
            }
            if (f >= 0.12 && f <= 0.14) // 40 = CF11
            {
                return 40;
            }
            if (f >= 0.15 && f <= 0.18)    // 50 = CF12
            {
                return 50;
            }
            if (f >= 0.19 && f <= 0.24)   // 65 = CF13
            {
                return 65;
            }
            if (f >= 0.25 && f <= 0.28)     // 80 = CF14
            {
                return 80;
            }
            if (f >= 0.29 && f <= 0.31)    //CF15
            {
                return 90;
            }
            if (f >= 0.32 && f <= 0.34)    //CF16
            {
                return 100;
            }

            return 0;
        }


        /// <summary>
        /// Multiplies metres by 3.28084 in imperial mode, or when alwaysConvert is set, and rounds
        /// to decimalPts_ft unless bRound is false. For example, 2 m gives 6.56168, which rounds to
        /// 6.56.
        /// </summary>
        public static double MtoF(this double x, bool bRound = true, bool alwaysConvert = false)
        {
            double ret = (convert || alwaysConvert) ? x * 3.28084 : x;
            return bRound ? Math.Round(ret, decimalPts_ft) : ret;
        }

        /// <summary>
        /// Reverse of MtoF without any rounding.
        /// </summary>
        public static double FtoM(double x, bool alwaysConvert = false)
        {
            return (convert || alwaysConvert) ? x / 3.28084 : x;
        }

        /// <summary>
        /// The result is in inches but is rounded with the feet decimal setting.
        /// </summary>
        public static double MmToInch(this double x)
        {
            return Math.Round(convert ? x / 25.4 : x, decimalPts_ft);
        }
        public static double MmToFeet(double x)
        {
            // Dividing by 25.4 and then 12 is the same as dividing by 304.8. For example, 600 mm
            // gives 1.9685, which rounds to 1.97 ft at 2 decimals; in metric mode the millimetres
            // are returned rounded.
            return Math.Round(convert ? x / 25.4 / 12 : x, decimalPts_ft);
        }
        public static double InchtoMm(double x)
        {
            // Also rounds the millimetre result to decimalPts_ft.
            return Math.Round(convert ? x * 25.4 : x, decimalPts_ft);
        }

        /// <summary>
        /// Same conversion as the extension form, but rounding can be turned off with bRound.
        /// </summary>
        public static double MmToInch(double x, bool bRound = true)
        {
            double ret = convert ? x / 25.4 : x;
            return bRound ? Math.Round(ret, decimalPts_ft) : ret;
        }

        /// <summary>
        /// Square metres to square feet (×10.764), rounded with the area/volume decimal setting.
        /// </summary>
        public static double M2toF2(double x)
        {
            return Math.Round(convert ? x * 10.764 : x, decimalPts_ft3);
        }

        public static double F2toM2(double x)
        {
            return convert ? x / 10.764 : x;
        }
        public static double M3toF3(double x)
        {
            // Cubic metres to cubic feet (×35.315), rounded with decimalPts_ft3; F3toM3 divides
            // back without rounding.
            return Math.Round(convert ? x * 35.315 : x, decimalPts_ft3);
        }
        public static double F3toM3(double x, bool forceConvert = false)
        {
            return (convert || forceConvert) ? x / 35.315 : x;
        }
        /// <summary>
        /// forceConvert applies the factor even in metric mode; for example, 10 kg gives 22.046225,
        /// which rounds to 22.05 at 2 decimals.
        /// </summary>
        public static double KgToLb(this double x, bool bRound = true, bool forceConvert = false)
        {
            double ret = (convert || forceConvert) ? x * 2.2046225 : x;
            return bRound ? Math.Round(ret, decimalPts_lb) : ret;
        }

        public static double LbToKg(this double x)
        {
            return convert ? x / 2.2046225 : x;
        }
        /// <summary>
        /// Converts liters to ft³ (÷ 28.3168), and rounds using the lb
        /// decimal setting.
        /// </summary>
        public static double lToFt3(double x, bool bRound = true, bool forceConvert = false)
        {
            // forceConvert applies the factor even in metric mode, as in KgToLb.
            double ret = (convert || forceConvert) ? x / 28.3168 : x;
            return bRound ? Math.Round(ret, decimalPts_lb) : ret;
        }

        public static double ft3ToL(double x)
        {
            return convert ? x * 28.3168 : x;
        }
        public static double LbF3ToKgM3(double x)
        {
            // Multiplies by 16.018 and rounds to decimalPts_lb; KgM3ToLbF3 divides without
            // rounding.
            return Math.Round(convert ? x * 16.018 : x, decimalPts_lb);
        }

        public static double KgM3ToLbF3(double x)
        {
            return convert ? x / 16.018 : x;
        }
        public static double paToPsf(double x)
        {
            // Rounds to a fixed 2 decimals regardless of the decimal-place settings.
            return Math.Round(convert ? x * 0.020885 : x, 2);
        }
        public static double PsfToPa(double x)
        {
            return convert ? x / 0.020885 : x;
        }

        /// <summary>
        /// Rounds to whole degrees; for example, 20 °C gives 68 °F. CtoF2 is the same conversion
        /// rounded to one decimal.
        /// </summary>
        public static double CtoF(double x, bool bRound = true)
        {
            double ret = convert ? x * 1.8 + 32 : x;
            return bRound ? Math.Round(ret, 0) : ret;
        }
        public static double FtoC(double x)
        {
            return convert ? (x - 32) * (5.0 / 9.0) : x;
        }
        public static double CtoF2(double x, bool bRound = true)
        {
            double ret = convert ? x * 1.8 + 32 : x;
            return bRound ? Math.Round(ret, 1) : ret;
        }
        public static double FtoC2(double x)
        {
            // Always rounds to one decimal; for example, 70 °F gives 21.111…, shown as 21.1 °C.
            return Math.Round(convert ? (x - 32) * (5.0 / 9.0) : x, 1);
        }

        /// <summary>
        /// Same factor as KgToLb, but rounded to a fixed 2 decimals.
        /// </summary>
        public static double KgSecToLbSec(double x, bool bRound = true)
        {
            double ret = convert ? x * 2.2046225 : x;
            return bRound ? Math.Round(ret, 2) : ret;
        }
        /// <summary>
        /// Extension method; for example, 2 bar gives 29.006, which rounds to 29.01 psi.
        /// </summary>
        public static double barToPsi(this double x, bool bRound = true)
        {
            double ret = convert ? x * 14.503 : x;
            return bRound ? Math.Round(ret, 2) : ret;
        }

        public static double psiToBar(double x)
        {
            return convert ? x / 14.503 : x;
        }
        public static double gallonToLiter(double x)
        {
            return convert ? x * 3.785 : x;
        }
        public static double literToGallon(double x, bool bRound = true)
        {
            double ret = convert ? x / 3.785 : x;
            return bRound ? Math.Round(ret, 2) : ret;
        }

        /// <summary>
        /// Uses 0.305 m per foot and does not round.
        /// </summary>
        public static double fpsToMps(double x)
        {
            return convert ? x * 0.305 : x;
        }
        /// <summary>
        /// Uses 3.785 litres per gallon, as gallonToLiter and literToGallon do.
        /// </summary>
        public static double gpmToLpm(double x, bool bRound = true)
        {
            double ret = convert ? x * 3.785 : x;
            return bRound ? Math.Round(ret, 2) : ret;
        }
        public static double lpmToGpm(double x, bool bRound = true)
        {
            double ret = convert ? x / 3.785 : x;
            return bRound ? Math.Round(ret, 2) : ret;
        }

        /// <summary>
        /// Multiplies by 14.4 and rounds to one decimal; for example, 5.6 gives 80.64, which rounds
        /// to 80.6. The reverse gives 80.6 ÷ 14.4 = 5.597, which rounds to 5.6.
        /// </summary>
        public static double kFactor_ImperialToMetric(double x, bool bRound = true)
        {
            double ret = convert ? x * 14.4 : x;
            return bRound ? Math.Round(ret, 1) : ret;
        }

        public static double kFactor_MetricToImperial(double x, bool bRound = true)
        {
            double ret = convert ? x / 14.4 : x;
            return bRound ? Math.Round(ret, 1) : ret;
        }
        /// <summary>
        /// Uses 6.452 cm² per in² and rounds to a fixed 2 decimals in both directions.
        /// </summary>
        public static double Inch2toCm2(double x)
        {
            return Math.Round(convert ? x * 6.452 : x, 2);
        }
        public static double Cm2ToInch2(double x)
        {
            return Math.Round(convert ? x / 6.452 : x, 2);
        }

        /// <summary>
        /// 40.74 mm/min corresponds to 1 gpm/ft² here; for example, 0.1 gpm/ft² gives 4.074 mm/min,
        /// which rounds to 4.07.
        /// </summary>
        public static double mm_min_to_gpm_f2(double x, bool bRound = true)
        {
            double ret = convert ? x / 40.74 : x;
            return bRound ? Math.Round(ret, 2) : ret;
        }
        public static double gpm_f2_to_mm_min(double x, bool bRound = true)
        {
            double ret = convert ? x * 40.74 : x;
            return bRound ? Math.Round(ret, 2) : ret;
        }

        /// <summary>
        /// The factor is 1 because 1 mPa·s equals 1 cP, so only the 2-decimal rounding can change
        /// the value, and it applies in both modes.
        /// </summary>
        public static double mpasTocP(double x, bool bRound = true)
        {
            double ret = convert ? x / 1 : x;
            return bRound ? Math.Round(ret, 2) : ret;
        }
        public static double cPtompas(double x, bool bRound = true)
        {
            double ret = convert ? x * 1 : x;
            return bRound ? Math.Round(ret, 2) : ret;
        }
    }
}
