/*
 * Provides shared WinForms styling constants, a mouse-wheel handler for NumericUpDown controls,
 * and a static converter that switches the whole application between Imperial and Metric units.
 * convertMetricImperial keeps global state in two parts. MassSystem picks which label each str*
 * property returns, and convert decides whether each numeric converter applies its factor or
 * passes the value through, so the two must be set together through init or setImperialMetric.
 * init changes state silently. setImperialMetric raises massSystemChangedEvent only when the
 * system actually changes, and only after the new state is in place. Lookup helpers translate
 * nominal pipe sizes between millimetres, inch fractions and feet, and return a sentinel instead
 * of throwing for unknown sizes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace utilsNameSpace

{
    /// <summary>
    /// A mutable static palette and fonts read by any form that uses them. Reassigning a field
    /// changes what every later reader gets, and each Font field holds a single instance shared by
    /// all readers.
    /// </summary>
    public static class configWinForm
    {
        /// <summary>
        /// Built from an HTML hex string; the other colors are given as explicit RGB components.
        /// </summary>
        public static Color colorCellShade = System.Drawing.ColorTranslator.FromHtml("#aad2e8");
        public static Color colorBackgroundGrey = Color.FromArgb(250, 250, 250);
        public static Color borderBlue = Color.FromArgb(46, 49, 146);
        public static Color colorVikingHeaderBlueLine = Color.FromArgb(176, 190, 215);
        public static Color colorVikingHeaderGreyeLine = Color.FromArgb(218, 218, 218);
        public static Color colorHoverBlue = Color.FromArgb(106, 158, 255);
        public static Color pickVideoBlue = Color.FromArgb(51, 173, 255);
        public static Color colorVikingHeaderBlueText = Color.FromArgb(0, 64, 139);
        public static Color HiExStepLabelBlue = Color.FromArgb(0, 51, 142);
        /// <summary>
        /// All three fonts use the same face and differ only in point size: 9, 10 and 12.
        /// </summary>
        public static Font font9 = new Font("Arial Unicode MS",9);
        public static Font font10 = new Font("Arial Unicode MS", 10);
        public static Font font12 = new Font("Arial Unicode MS", 12);
    }

    /// <summary>
    /// Holds static event handlers, so one method can serve many controls and finds its control
    /// through sender.
    /// </summary>
    class controls
    {
        /// <summary>
        /// Attach this to a NumericUpDown MouseWheel event. It moves the value by exactly one
        /// Increment per event, whatever the size of Delta, and clamps it to the control's range.
        /// Example: Value 9.5, Increment 1 and Maximum 10, scrolling up, gives 10.5, which is
        /// clamped to 10.
        /// </summary>
        public static void numericUpDownMouseScroll(object sender, MouseEventArgs e)
        {
            // The cast throws InvalidCastException for any sender that is not a NumericUpDown. The
            // cast of e below likewise needs the HandledMouseEventArgs that WinForms supplies for
            // MouseWheel. The clamp at the end matters because assigning a Value outside
            // Minimum..Maximum throws ArgumentOutOfRangeException.
            NumericUpDown nud = (NumericUpDown)sender;

            // Ensure the focus is on the NumericUpDown control
            nud.Focus();

            // Prevent further processing by the form
            ((HandledMouseEventArgs)e).Handled = true;

            // Adjust the value based on scroll direction and increment
            decimal newValue = nud.Value + (e.Delta > 0 ? nud.Increment : -nud.Increment);

            // Ensure the value is within the Minimum and Maximum bounds
            nud.Value = Math.Max(nud.Minimum, Math.Min(newValue, nud.Maximum));
        }
    }

    /// <summary>
    /// All members are static, so one mode applies to the whole process. Numeric converters test
    /// convert, and labels test MassSystem. Methods that round use decimalPts_ft, decimalPts_ft3,
    /// decimalPts_lb or a fixed count of places, and they round even when convert is false and the
    /// value passes through unchanged.
    /// </summary>
    public static class convertMetricImperial
    {
        /// <summary>
        /// Stored as a long in MassSystem and passed to massSystemChangedEvent, so comparisons cast
        /// these members to long.
        /// </summary>
        public enum MassSystemType
        {
            Imperial = 1,
            Metric = 2
        }

        /// <summary>
        /// Handlers receive the new MassSystem value as a long: 1 for Imperial, 2 for Metric.
        /// </summary>
        public delegate void massSystemChangedEventDelegate(long newMassSystem);
        /// <summary>
        /// Raised only from setImperialMetric, synchronously, after MassSystem has been updated;
        /// init never raises it.
        /// </summary>
        public static event massSystemChangedEventDelegate massSystemChangedEvent;

        /// <summary>
        /// Decimal places for the length converters InchtoMm, MmToInch, MmToFeet and MtoF; init
        /// overwrites it.
        /// </summary>
        public static int decimalPts_ft { get; set; } = 2;
        /// <summary>
        /// Decimal places for M2toF2 and M3toF3.
        /// </summary>
        public static int decimalPts_ft3 { get; set; } = 2;
        /// <summary>
        /// Decimal places for KgToLb and LbF3ToKgM3.
        /// </summary>
        public static int decimalPts_lb { get; set; } = 2;
        /// <summary>
        /// True means metric mode, where converters apply their factors. setImperialMetric and init
        /// keep this equal to the negation of imperial.
        /// </summary>
        public static bool convert { get; set; } = true;
        /// <summary>
        /// Assigning this directly leaves convert unchanged and raises no event. isImperial and
        /// isMetric test for exactly 1 and 2, so any other value makes both false.
        /// </summary>
        public static long MassSystem { get; set; } = (long)MassSystemType.Imperial;
        public static bool isImperial { get { return MassSystem == (long)MassSystemType.Imperial; } }
        public static bool isMetric { get { return MassSystem == (long)MassSystemType.Metric; } }

        /// <summary>
        /// Keys must match exactly, including the space in mixed fractions such as "1 1/4". Read by
        /// mapInchToMM.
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
        /// The reverse of dInchToMm plus an entry mapping 0 to "0". validInch drops that entry when
        /// it builds its list, and mapMmToInch reads the table.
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

        /// <summary>
        /// Maps decimal inch sizes to fraction labels, e.g. 1.25 to "1 1/4". A lookup needs the
        /// exact double key.
        /// </summary>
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
        /// Rounded to two places, the values for keys 15 through 100 each land in the mapFToMM band
        /// for their own key. For example, 90 gives 0.2953, which rounds to 0.30 and maps back to
        /// 90. The values for 125, 150 and 300 fall outside every band and map to 0.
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
        /// Resets to Imperial with convert set to false and stores the rounding precision. It does
        /// not raise massSystemChangedEvent.
        /// </summary>
        public static void init(int decimalPts_ft_, int decimalPts_ft3_, int decimalPts_lb_)
        {
            // Both fields are reset together, so numeric conversions and unit labels agree on
            // Imperial.
            convert = false;
            MassSystem = (long)MassSystemType.Imperial;
            decimalPts_ft = decimalPts_ft_;
            decimalPts_ft3 = decimalPts_ft3_;
            decimalPts_lb = decimalPts_lb_;
        }

        /// <summary>
        /// Writes convert on every call, but writes MassSystem and raises massSystemChangedEvent
        /// only when the requested system differs. Example: from Imperial, setImperialMetric(false)
        /// sets convert to true and MassSystem to 2, then raises the event with 2; a second
        /// identical call raises nothing. Pass createEvent false to switch without notifying
        /// anyone.
        /// </summary>
        public static void setImperialMetric(bool setToImperial=true, bool createEvent = true)
        {
            convert = !setToImperial;
            long newMassSystem = setToImperial ? (long)MassSystemType.Imperial : (long)MassSystemType.Metric;

            if (newMassSystem != MassSystem)
            {
                MassSystem = newMassSystem;

                // The null check skips the raise when there are no subscribers. Handlers run on
                // the caller's thread before this method returns, so they see the new labels and
                // the new convert.
                if (createEvent && massSystemChangedEvent != null)
                {
                    massSystemChangedEvent(newMassSystem);
                }
            }
        } 

        /// <summary>
        /// Every label property tests isImperial == false, so metric labels appear for any
        /// MassSystem other than 1, not only for 2.
        /// </summary>
        public static string strInch
        {
            get
            {
                if (isImperial == false) return "mm";
                return "in";
            }
        }

        /// <summary>
        /// Pairs feet with millimetres, unlike strFeet, which pairs feet with metres.
        /// </summary>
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
        /// A one-argument call binds to this overload rather than the optional-parameter one below,
        /// because C# prefers a candidate that leaves no defaults unfilled. Both give the same
        /// rounded result. Example with convert true and decimalPts_ft 2: 1.5 gives 38.1.
        /// </summary>
        public static double InchtoMm(double c)
        {
            return Math.Round(convert ? c * 25.4 : c, decimalPts_ft);
        }

        /// <summary>
        /// With bRound false the raw product comes back unrounded.
        /// </summary>
        public static double InchtoMm(double c, bool bRound=true)
        {
            double converted = (convert ? c * 25.4 : c);
            if (bRound==false) return converted;
            return Math.Round(converted, decimalPts_ft);
        }

        /// <summary>
        /// With convert true, 50 gives 1.9685, rounded to 1.97 at two places.
        /// </summary>
        public static double MmToInch(double c)
        {
            return Math.Round(convert ? c / 25.4 : c, decimalPts_ft);
        }

        public static double MmToInch(double c, bool bRound=true)
        {
            double converted = (convert ? c / 25.4 : c);
            if (bRound == false) return converted;
            return Math.Round(converted, decimalPts_ft);
        }

        /// <summary>
        /// Divides by 25.4 and then by 12, i.e. by 304.8: 304.8 gives 1.0, and 50 gives 0.164,
        /// rounded to 0.16.
        /// </summary>
        public static double MmToFeet(double c, bool bRound=true)
        {
            double converted = (convert ? c / 25.4 / 12.0 : c);
            if (bRound == false) return converted;
            return Math.Round(converted, decimalPts_ft);
        }

        /// <summary>
        /// Rounds to a fixed 2 places and ignores decimalPts_ft; 1 gives 6.45.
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
        /// Builds a new list from the dMmToInch values on each call and removes the "0" entry. That
        /// leaves 11 fraction strings, which callers may modify without touching the dictionary.
        /// </summary>
        public static List<string> validInch()
        {
            List<string> listInch = dMmToInch.Values.ToList();
            listInch.Remove("0");
            return listInch;
        }

        /// <summary>
        /// A size missing from dMmToInch throws KeyNotFoundException in the indexer, and the catch
        /// turns it into "?". A size of 0 maps to "0", not to "?".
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
        /// Unknown strings and null both throw inside the dictionary lookup and return 0.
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
        /// A switch on a double matches only exact values, so 10.5 or 150 fall to the default of 0.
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
        /// Returns the nominal inch size over 12. For example, 50 mm is 2 inches, giving 0.1667 ft.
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
        /// Works in two passes. The first is an exact match, after rounding to 4 places, against
        /// the nominal values from mapMMtoF. The second, at 2 places, uses tolerance bands that
        /// also accept nearby sizes. Example: 0.0417 matches 1/2" in the first pass and returns 15.
        /// Then 0.082 misses the first pass, rounds to 0.08 and returns 25 from a band. Finally,
        /// 0.06 matches nothing and returns 0.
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

            // Only this pass can return 90, which mapMMtoF has no entry for. The 3/8" size (10) is
            // found only by the first pass.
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
        /// When converting, 10 gives 32.8084, rounded to 32.81 at two places.
        /// </summary>
        public static double MtoF(double c, bool bRound = true)
        {
            double converted = convert ? c * 3.28084 : c;
            if (bRound == false) return converted;
            return Math.Round(converted, decimalPts_ft);
        }

        /// <summary>
        /// Never rounds. With alwaysConvert true it divides even when convert is false.
        /// </summary>
        public static double FtoM(double c, bool alwaysConvert = false)
        {
            if (convert == false && alwaysConvert == false) return c;
            return c / 3.28084;
        }

        /// <summary>
        /// The area and volume converters round to decimalPts_ft3, while F2toM2 and F3toM3 return
        /// unrounded quotients.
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
        /// With forceConvert true the factor is applied even when convert is false. Rounding uses
        /// decimalPts_lb, so 10 gives 22.046225, rounded to 22.05.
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

        /// <summary>
        /// Multiplies by 16.018 and rounds to decimalPts_lb; KgM3ToLbF3 below divides and does not
        /// round.
        /// </summary>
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
        /// Rounds to whole degrees even when not converting: 20 gives 68, and 21.5 gives 70.7,
        /// rounded to 71.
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

        /// <summary>
        /// Uses the same factor as KgToLb but rounds to a fixed 2 places instead of decimalPts_lb.
        /// </summary>
        public static double KgSecToLbSec(double c, bool bRound = true)
        {
            double converted = convert ? c * 2.2046225 : c;
            if (bRound == false) return converted;
            return Math.Round(converted, 2);
        }

        /// <summary>
        /// 1 gives 14.503, rounded to 14.5.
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
        /// Like fpsToMps, this only multiplies and never rounds.
        /// </summary>
        public static double gallonToLiter(double c)
        {
            if (convert == false) return c;
            return c * 3.785;
        }

        /// <summary>
        /// 10 gives 2.642..., rounded to 2.64.
        /// </summary>
        public static double literToGallon(double c, bool bRound = true)
        {
            double converted = convert ? c / 3.785 : c;
            if (bRound == false) return converted;
            return Math.Round(converted, 2);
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
        /// Paired with gpm_f2_to_mm_min, and both round to 2 places. There, 0.2 gives 8.148,
        /// rounded to 8.15; here, 8.15 gives 0.20005, rounded to 0.2.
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
        /// The factor is 1, so only the 2-place rounding ever changes the value.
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
