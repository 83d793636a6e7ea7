/*
 * Builds fixed-width digit strings for pipe barcodes from dimensions and descriptive text. Three
 * nested classes each keep per-instance char arrays, one array per field. Callers run the set_
 * methods to fill those arrays, then read the code property, which joins them in a fixed order:
 * ten characters for robot_pipe, nine for robot_outlet and eight for nap_outlet with the default
 * array sizes. Some setters leave their field unchanged on zero or empty input, while others write
 * a default digit. An element never written stays '\0' and still appears in the code. Each setter
 * returns 0 whatever its input.
 */
using System;

namespace vListReports.optimizer
{
    public class Barcode_Generator
    {
        public int input_center { get; set; }
        /// <summary>
        /// Has no setter and is true exactly when input_center holds 0; any other value, negatives
        /// included, makes it false.
        /// </summary>
        bool use_run_dim { get { return input_center == 0; } }

        /// <summary>
        /// Each robot_pipe instance holds its own diameter, type, length, outlet count and QR gid.
        /// </summary>
        public class robot_pipe
        {
            /// <summary>
            /// Each new robot_pipe starts with its own random Guid. The private setter means that,
            /// within the shown code, only assign_pipe_qr_code can replace it afterwards.
            /// </summary>
            public Guid pipe_qr_code { get; private set; } = Guid.NewGuid();
            public string robot_pipe_code   // get robot code
            {
                get
                {
                    // Joins the fields as diameter(1), type(2), feet(2), inches(2), quarters(1)
                    // and outlets(2), so "4" + "01" + "04" + "05" + "3" + "12" gives "4010405312".
                    return new string(pipe_diameter) + new string(pipe_type)
                        + new string(pipe_length_feet) + new string(pipe_length_inches) + new string(pipe_length_quarters)
                        + new string(number_of_outlets);
                }
            }
            /// <summary>
            /// An empty or omitted gid replaces the code with a new random Guid.
            /// </summary>
            public int assign_pipe_qr_code(Guid pipe_gid = default)
            {
                if (pipe_gid != Guid.Empty)
                    pipe_qr_code = pipe_gid;
                else
                    pipe_qr_code = Guid.NewGuid();
                return 0;
            }
            public int set_pipe_diameter(double diameter_dbl = 0.0)    // get robot diameter code
            {
                // Zero, the default, leaves the current digit as it is. A nonzero value outside
                // every band below also leaves it unchanged, since each band is half-open and 8.00
                // and above match none.
                if(diameter_dbl != 0.0)
                {
                    // Rounding to two places first moves values just under a boundary up a band:
                    // 2.499 becomes 2.5 and gets '4', not '3'.
                    diameter_dbl = Math.Round(diameter_dbl, 2);
                    if (diameter_dbl >= 1.25 && diameter_dbl < 1.50)
                        pipe_diameter[0] = '1'; // 1-1/4' - 1/2'
                    else if (diameter_dbl >= 1.50 && diameter_dbl < 2.00)
                        pipe_diameter[0] = '2'; // 1-1/2' - 3/4'
                    else if (diameter_dbl >= 2.00 && diameter_dbl < 2.50)
                        pipe_diameter[0] = '3'; // 2' - 1'
                    else if (diameter_dbl >= 2.50 && diameter_dbl < 3.00)
                        pipe_diameter[0] = '4'; // 2-1/2' - 1-1/4'
                    else if (diameter_dbl >= 3.00 && diameter_dbl < 3.50)
                        pipe_diameter[0] = '5'; // 3' - 1-1/2'
                    else if (diameter_dbl >= 3.50 && diameter_dbl < 4.00)
                        pipe_diameter[0] = '6'; // 3-1/2' - 2'
                    else if (diameter_dbl >= 4.00 && diameter_dbl < 5.00)
                        pipe_diameter[0] = '7'; // 4' - 2-1/2'
                    else if (diameter_dbl >= 5.00 && diameter_dbl < 6.00)
                        pipe_diameter[0] = '8'; // 5' - 3'
                    else if (diameter_dbl >= 6.00 && diameter_dbl < 8.00)
                        pipe_diameter[0] = '9'; // 6' - 4'
                }
                return 0;
            }
            public int set_pipe_length(double pipe_length_dbl = 0.0) // Get pipe length code
            {
                // A zero length leaves the feet, inches and quarter fields as they were.
                if (pipe_length_dbl != 0.0)
                {
                    // The cast applies to pipe_length_dbl before the division, so feet come from
                    // integer division of the truncated length. For 53.75: (int)53.75 = 53 and 53
                    // / 12 = 4 feet. That leaves 5.75 inches, so 5 whole inches and (0.75 * 4) = 3
                    // quarters, giving "04", "05" and "3".
                    int feet = (int)pipe_length_dbl / 12;
                    double remainingInches = pipe_length_dbl - (feet * 12);
                    int inches = (int)remainingInches;
                    // The fractional part is under one inch, so for non-negative lengths quarters
                    // is 0 to 3 and fits one character. The value is truncated, not rounded: 0.6
                    // of an inch gives (int)2.4 = 2.
                    int quarters = (int)(((remainingInches - inches) * 4));
                    // Digits are zero-padded on the left, so 4 feet becomes "04" and 2 inches
                    // becomes "02". Three-digit feet lose their last digit.
                    pipe_length_feet[0] = feet.ToString("00")[0];
                    pipe_length_feet[1] = feet.ToString("00")[1];
                    pipe_length_inches[0] = inches.ToString("00")[0];
                    pipe_length_inches[1] = inches.ToString("00")[1];
                    pipe_length_quarters[0] = quarters.ToString()[0];
                }
                return 0;
            }
            public int set_number_of_outlets(int num_outlets = 0)  // get number of outlets
            {
                // Zero leaves the outlet count unchanged.
                if (num_outlets != 0)
                {
                    // Counts above 99 are clamped so that positive counts fit two characters. For
                    // example, 7 becomes "07" and 150 becomes "99".
                    num_outlets = Math.Min(num_outlets, 99);
                    if (num_outlets < 10)
                    {
                        number_of_outlets[0] = '0';
                        number_of_outlets[1] = num_outlets.ToString()[0];
                    }
                    else
                    {
                        number_of_outlets[0] = num_outlets.ToString()[0];
                        number_of_outlets[1] = num_outlets.ToString()[1];
                    }
                }
                return 0;
            }
            public int set_pipe_type(string pipe_type_str = "") // get robot code if pipe
            {
                // Both branches write "01", so after any call, with any string or null, the type
                // field reads "01".
                if (!string.IsNullOrEmpty(pipe_type_str))
                {
                    pipe_type[0] = '0';
                    pipe_type[1] = '1';
                }
                else
                {
                    pipe_type[0] = '0';
                    pipe_type[1] = '1';
                }
                return 0;
            }

            /// <summary>
            /// The array lengths set each field's width in robot_pipe_code. The setters write by
            /// fixed index, so a shorter array assigned through these public setters would make
            /// them throw IndexOutOfRangeException.
            /// </summary>
            public char[] pipe_diameter { get; set; } = new char[1];
            public char[] pipe_type { get; set; } = new char[2];
            public char[] pipe_length_feet { get; set; } = new char[2];
            public char[] pipe_length_inches { get; set; } = new char[2];
            public char[] pipe_length_quarters { get; set; } = new char[1];
            public char[] number_of_outlets { get; set; } = new char[2];
        }
        /// <summary>
        /// Encodes one outlet as feet(2) inches(2) quarters(1) diameter(2) type(1) position(1), 9
        /// characters. These arrays belong to each instance, as in robot_pipe.
        /// </summary>
        public class robot_outlet
        {
            public string robot_outlet_code // get robot code
            {
                get {
                    // Each char is converted on its own and joined as feet, inches, quarters,
                    // diameter, type, position; an element never written adds '\0'.
                    return location_feet[0].ToString() + location_feet[1].ToString() + location_inches[0].ToString() + location_inches[1].ToString()
                        + location_quarters[0].ToString() + outlet_diameter[0].ToString() + outlet_diameter[1].ToString() + outlet_type[0].ToString() + outlet_position[0].ToString();
                }}
            /// <summary>
            /// The argument is a distance in total inches, split into two-digit feet, two-digit
            /// inches and one quarter digit. For 30.5: 30.5 / 12 truncates to 2 feet ("02"), 30.5 -
            /// 24 = 6.5 gives 6 inches ("06"), and (6.5 - 6) * 4 = 2 quarters.
            /// </summary>
            public int set_location_feet(double location_inches_dbl = 0.0) // get feet
            {
                // A zero location leaves all three location fields untouched.
                if (location_inches_dbl != 0.0)
                {
                    int feet = (int)(location_inches_dbl / 12);
                    if (feet < 10)
                    {
                        location_feet[0] = '0';
                        location_feet[1] = feet.ToString()[0];
                    }
                    else
                    {
                        // At 100 feet or more only the first two digits are kept, so 100 feet
                        // writes "10".
                        location_feet[0] = feet.ToString()[0];
                        location_feet[1] = feet.ToString()[1];
                    }
                    int inches = (int)(location_inches_dbl - (feet * 12));
                    if (inches < 10)
                    {
                        location_inches[0] = '0';
                        location_inches[1] = inches.ToString()[0];
                    }
                    else
                    {
                        location_inches[0] = inches.ToString()[0];
                        location_inches[1] = inches.ToString()[1];
                    }
                    // The remainder under one inch times four, truncated, gives quarters 0 to 3
                    // for non-negative input.
                    int quarters = (int)(((location_inches_dbl - (feet * 12)) - inches) * 4);
                    location_quarters[0] = quarters.ToString()[0];
                }
                return 0;
            }
            public int set_outlet_diameter(double diameter_dbl = 0.0) // get robot diameter code
            {
                // Zero writes "00". Any other value outside [0.25, 8.00) leaves the previous two
                // digits in place. Values inside that range map through the bands to "01" up to
                // "13".
                if (diameter_dbl != 0.0)
                {
                    // Rounding first means 0.749 becomes 0.75 and falls in the "03" band rather
                    // than "02".
                    diameter_dbl = Math.Round(diameter_dbl, 2);
                    if (diameter_dbl >= 0.25 && diameter_dbl < 0.50)
                    {
                        outlet_diameter[0] = '0'; outlet_diameter[1] = '1'; // 1/4'
                    }
                    else if (diameter_dbl >= 0.50 && diameter_dbl < 0.75)
                    {
                        outlet_diameter[0] = '0'; outlet_diameter[1] = '2'; // 1/2'
                    }
                    else if (diameter_dbl >= 0.75 && diameter_dbl < 1.00)
                    {
                        outlet_diameter[0] = '0'; outlet_diameter[1] = '3'; // 3/4'
                    }
                    else if (diameter_dbl >= 1.00 && diameter_dbl < 1.25)
                    {
                        outlet_diameter[0] = '0'; outlet_diameter[1] = '4'; // 1'
                    }
                    else if (diameter_dbl >= 1.25 && diameter_dbl < 1.50)
                    {
                        outlet_diameter[0] = '0'; outlet_diameter[1] = '5'; // 1 1/4'
                    }
                    else if (diameter_dbl >= 1.50 && diameter_dbl < 2.00)
                    {
                        outlet_diameter[0] = '0'; outlet_diameter[1] = '6'; // 1 1/2'
                    }
                    else if (diameter_dbl >= 2.00 && diameter_dbl < 2.50)
                    {
                        outlet_diameter[0] = '0'; outlet_diameter[1] = '7'; // 2'
                    }
                    else if (diameter_dbl >= 2.50 && diameter_dbl < 3.00)
                    {
                        outlet_diameter[0] = '0'; outlet_diameter[1] = '8'; // 2 1/2'
                    }
                    else if (diameter_dbl >= 3.00 && diameter_dbl < 3.50)
                    {
                        outlet_diameter[0] = '0'; outlet_diameter[1] = '9'; // 3'
                    }
                    else if (diameter_dbl >= 3.50 && diameter_dbl < 4.00)
                    {
                        outlet_diameter[0] = '1'; outlet_diameter[1] = '0'; // 3 1/2'
                    }
                    else if (diameter_dbl >= 4.00 && diameter_dbl < 5.00)
                    {
                        outlet_diameter[0] = '1'; outlet_diameter[1] = '1'; // 4' or consecutive 4'n.b.
                    }
                    else if (diameter_dbl >= 5.00 && diameter_dbl < 6.00)
                    {
                        outlet_diameter[0] = '1'; outlet_diameter[1] = '2'; // 5' or consecutive 5'n.b.
                    }
                    else if (diameter_dbl >= 6.00 && diameter_dbl < 8.00)
                    {
                        outlet_diameter[0] = '1'; outlet_diameter[1] = '3'; // 6' or consecutive 6'n.b.
                    }
                    
                }
                else
                {
                    outlet_diameter[0] = '0'; outlet_diameter[1] = '0'; // NA
                }
                return 0;
            }
            public int set_outlet_type(string outlet_type_str = "") // get robot outlet type code
            {
                if(!string.IsNullOrEmpty(outlet_type_str))
                {
                    // Matching is case-insensitive and by substring, and the first test that
                    // matches wins. A description containing both GOL and POL therefore gets '1'.
                    // Text matching none of the keywords gets '0', the same as empty or null.
                    if (outlet_type_str.ToUpper().Contains("GOL"))
                        outlet_type[0] = '1';
                    else if (outlet_type_str.ToUpper().Contains("POL"))
                        outlet_type[0] = '2';
                    else if (outlet_type_str.ToUpper().Contains("ISP"))
                        outlet_type[0] = '3';
                    else if (outlet_type_str.ToUpper().Contains("DRILL") || outlet_type_str.ToUpper().Contains("MT") || outlet_type_str.ToUpper().Contains("HOLE"))
                        outlet_type[0] = '4';
                    else
                        outlet_type[0] = '0';
                }
                else
                {
                    outlet_type[0] = '0'; // not predefined = NA
                }
                return 0;
            }
            public int set_outlet_position(string outlet_position_str = "") // get robot position code
            {
                if(!string.IsNullOrEmpty(outlet_position_str))
                {
                    // Tests run in order, so text naming two directions, such as "UPPER LEFT",
                    // gets '1'. Codes here run clockwise: top '1', right '2', bottom '3', left
                    // '4'.
                    if (outlet_position_str.ToUpper().Contains("TOP")  || outlet_position_str.ToUpper().Contains("UP"))
                        outlet_position[0] = '1'; // 12:00
                    else if (outlet_position_str.ToUpper().Contains("BOTTOM")  || outlet_position_str.ToUpper().Contains("DOWN"))
                        outlet_position[0] = '3'; // 6:00
                    else if (outlet_position_str.ToUpper().Contains("LEFT")  || outlet_position_str.ToUpper().Contains("LT"))
                        outlet_position[0] = '4'; // 09:00
                    else if (outlet_position_str.ToUpper().Contains("RIGHT")  || outlet_position_str.ToUpper().Contains("RT"))
                        outlet_position[0] = '2'; // 03:00
                    else
                        outlet_position[0] = '0'; // not predefined = NA
                }
                else
                {
                    outlet_position[0] = '0'; // not predefined = NA
                }
                
                return 0;
            }

            /// <summary>
            /// Widths 2 + 2 + 1 + 2 + 1 + 1 give the nine characters of robot_outlet_code.
            /// </summary>
            public char[] location_feet { get; set; } = new char[2];
            public char[] location_inches { get; set; } = new char[2];
            public char[] location_quarters { get; set; } = new char[1];

            public char[] outlet_diameter { get; set; } = new char[2];
            public char[] outlet_type { get; set; } = new char[1];
            public char[] outlet_position { get; set; } = new char[1];
        }
        /// <summary>
        /// Shares robot_outlet's location layout but has a one-character diameter, so
        /// nap_outlet_code is eight characters. Diameter and type each have two setters with
        /// different lookup tables, and the code shows whichever setter ran last.
        /// </summary>
        public class nap_outlet
        {
            public string nap_outlet_code // get robot code
            {
                get {
                    return location_feet[0].ToString() + location_feet[1].ToString() + location_inches[0].ToString() + location_inches[1].ToString()
                        + location_quarters[0].ToString() + outlet_diameter[0].ToString() + outlet_type[0].ToString() + outlet_position[0].ToString();
                }
            }
            /// <summary>
            /// Uses the same inches-to-feet, inches and quarter split as
            /// robot_outlet.set_location_feet; zero leaves the fields unchanged.
            /// </summary>
            public int set_location(double location_dbl = 0.0) // get feet
            {
                if(location_dbl != 0.0)
                {
                    int feet = (int)(location_dbl / 12);
                    if (feet < 10)
                    {
                        location_feet[0] = '0';
                        location_feet[1] = feet.ToString()[0];
                    }
                    else
                    {
                        location_feet[0] = feet.ToString()[0];
                        location_feet[1] = feet.ToString()[1];
                    }
                    int inches = (int)(location_dbl - (feet * 12));
                    if (inches < 10)
                    {
                        location_inches[0] = '0';
                        location_inches[1] = inches.ToString()[0];
                    }
                    else
                    {
                        location_inches[0] = inches.ToString()[0];
                        location_inches[1] = inches.ToString()[1];
                    }
                    int quarters = (int)(((location_dbl - (feet * 12)) - inches) * 4);
                    location_quarters[0] = quarters.ToString()[0];
                }
                return 0;
            }
            public int set_outlet_diameter_hydra(string outlet_sizes = "") // get robot diameter code
            {
                int index = 0;
                // Only the empty string is skipped, and it keeps the previous diameter digit.
                if (outlet_sizes != "")
                {
                    // For a reducing size such as "2 X 1 ½", only the text after the first X, in
                    // either case, is kept: here " 1 ½".
                    if (outlet_sizes.ToUpper().Contains("X"))
                    {
                        index = outlet_sizes.ToUpper().IndexOf("X");
                        outlet_sizes = outlet_sizes.Substring(index + 1, outlet_sizes.Length - index - 1);
                    }
                    // The "¼" here is replaced with "1/4". Also, 1 1/4 only matches the hyphenated
                    // "1-1/4"; a spaced "1 1/4" matches "1/4"'s neighbour test "1/2" no, and falls
                    // through to '0'.
                    outlet_sizes = outlet_sizes.Replace(" ½", "½").Replace("½", " 1/2").Replace("¼", "1/4");
                    // The two Replace calls on "½" turn both "1½" and "1 ½" into "1 1/2", so " 1
                    // ½" becomes " 1 1/2" and gets '5'. Mixed sizes are tested before plain "1/2"
                    // because "2 1/2" and "1 1/2" both contain "1/2". Whole sizes must equal "1"
                    // to "4" after Trim, so "10" gets '0'.
                    if (outlet_sizes.Contains("2 1/2"))
                        outlet_diameter[0] = '7'; // 2 1/2'
                    else if (outlet_sizes.Contains("1 1/2"))
                        outlet_diameter[0] = '5'; // 1 1/2'
                    else if (outlet_sizes.Contains("1-1/4"))
                        outlet_diameter[0] = '4'; // 1 1/4'
                    else if (outlet_sizes.Contains("1/2"))
                        outlet_diameter[0] = '1'; // 1/2'
                    else if (outlet_sizes.Contains("3/4"))
                        outlet_diameter[0] = '2'; // 3/4'
                    else if (outlet_sizes.Trim() == "1")
                        outlet_diameter[0] = '3'; // 1'
                    else if (outlet_sizes.Trim() == "2")
                        outlet_diameter[0] = '6'; // 2'
                    else if (outlet_sizes.Trim() == "3")
                        outlet_diameter[0] = '8'; // 3'
                    else if (outlet_sizes.Trim() == "4")
                        outlet_diameter[0] = '9'; // 4'
                    else
                        outlet_diameter[0] = '0'; // Not predefined
                }
                return 0;
            }
            public int set_outlet_diameter_vlist(int diameter_id = 0) // get robot diameter code
            {
                #region
                // Id 3 maps to '1' and id 5 to '2'; ids 7 through 13 map to '3' through '9'. Every
                // other id, 0 included, writes '0'. These digits differ from
                // set_outlet_diameter_hydra's table: size "1" writes '3' there, while '3' here
                // comes from id 7.
                if(diameter_id != 0) 
                {
                    if (diameter_id == 3)
                        outlet_diameter[0] = '1'; // 1'
                    else if (diameter_id == 5)
                        outlet_diameter[0] = '2'; // 1 1/2'
                    else if (diameter_id == 7)
                        outlet_diameter[0] = '3'; // 2'
                    else if (diameter_id == 8)
                        outlet_diameter[0] = '4'; // 2 1/2'
                    else if (diameter_id == 9)
                        outlet_diameter[0] = '5'; // 3'
                    else if (diameter_id == 10)
                        outlet_diameter[0] = '6'; // 3 1/2'
                    else if (diameter_id == 11)
                        outlet_diameter[0] = '7'; // 4'
                    else if (diameter_id == 12)
                        outlet_diameter[0] = '8'; // 5'
                    else if (diameter_id == 13)
                        outlet_diameter[0] = '9'; // 6'
                    else
                        outlet_diameter[0] = '0'; // Not predefined
                }
                else
                {
                    outlet_diameter[0] = '0'; // NA
                }
                #endregion
                return 0;
            }
            public int set_outlet_type_hydra(string outlet_type_str = "") // get robot outlet type code
            {
                // There is no empty check: empty text matches nothing and gets '0'. Matching needs
                // the dotted forms, so plain "POL" or "GOL" also gets '0'. GR is a bare substring;
                // with P.O.L it gives '2', and P.O.L without GR gives '1'.
                if (outlet_type_str.ToUpper().Contains("INSTSL"))
                    outlet_type[0] = '3';
                else if (outlet_type_str.ToUpper().Contains("GR") && outlet_type_str.ToUpper().Contains("P.O.L"))
                    outlet_type[0] = '2';
                else if (outlet_type_str.ToUpper().Contains("DOM") && outlet_type_str.ToUpper().Contains("WELD") && outlet_type_str.ToUpper().Contains("THD"))
                    outlet_type[0] = '1';
                else if (!outlet_type_str.ToUpper().Contains("GR") && outlet_type_str.ToUpper().Contains("P.O.L"))
                    outlet_type[0] = '1';
                else if (outlet_type_str.ToUpper().Contains("G.O.L"))
                    outlet_type[0] = '2';
                else if (outlet_type_str.ToUpper().Contains("HOLE"))
                    outlet_type[0] = '0';
                else
                    outlet_type[0] = '0';
                return 0;
            }
            public int set_outlet_type_vlist(string rpt_fit_desc = "") // get robot outlet type code
            {
                // Unmatched or empty text gets '4' here, not '0'. GOL gives '1' and POL gives '2',
                // the reverse of set_outlet_type_hydra, where G.O.L gives '2' and plain P.O.L
                // gives '1'.
                if (rpt_fit_desc.ToUpper().Contains("INSTA") )
                    outlet_type[0] = '3';
                else if (rpt_fit_desc.ToUpper().Contains("GOL"))
                    outlet_type[0] = '1';
                else if (rpt_fit_desc.ToUpper().Contains("POL"))
                    outlet_type[0] = '2';
                else 
                    outlet_type[0] = '4';
                return 0;
            }
            public int set_outlet_position(string outlet_position_str = "") // get robot position code
            {
                if(!string.IsNullOrEmpty(outlet_position_str))
                {
                    // Same substring tests and order as robot_outlet.set_outlet_position, but
                    // bottom is '2' and right is '3' here, not '3' and '2'.
                    if (outlet_position_str.ToUpper().Contains("TOP") || outlet_position_str.ToUpper().Contains("UP"))
                        outlet_position[0] = '1'; // 12:00
                    else if (outlet_position_str.ToUpper().Contains("BOTTOM") || outlet_position_str.ToUpper().Contains("DOWN"))
                        outlet_position[0] = '2'; // 06:00
                    else if (outlet_position_str.ToUpper().Contains("LEFT") || outlet_position_str.ToUpper().Contains("LT"))
                        outlet_position[0] = '4'; // 09:00
                    else if (outlet_position_str.ToUpper().Contains("RIGHT") || outlet_position_str.ToUpper().Contains("RT"))
                        outlet_position[0] = '3'; // 03:00
                    else
                        outlet_position[0] = '0'; // Not prefixed
                }
                else
                {
                    outlet_position[0] = '0'; // Not prefixed
                }
                
                return 0;
            }

            /// <summary>
            /// Widths 2 + 2 + 1 + 1 + 1 + 1 give the eight characters of nap_outlet_code.
            /// </summary>
            public char[] location_feet { get; set; } = new char[2];
            public char[] location_inches { get; set; } = new char[2];
            public char[] location_quarters { get; set; } = new char[1];

            public char[] outlet_diameter { get; set; } = new char[1];
            public char[] outlet_type { get; set; } = new char[1];
            public char[] outlet_position { get; set; } = new char[1];
        }
    }
}
