/*
 * Reads the outlet rows of one weld piece from SQLite and turns them into one 40-character barcode
 * string. getFullPipeBarCodes queries WeldOutLets, joined to the component tables, for
 * weld_piece_gid. It converts each row with getBarCode into a short segment and spreads the
 * segments over three strings in the order the reader returns them. bar_code_index then picks
 * which of the three is padded and returned. An exception anywhere in the query or loop yields
 * "ERROR".
 */
using System;
using System.Runtime.InteropServices;
using System.Data;
using System.Data.SQLite;
using vListReports.reports.common;

namespace vListReports.optimizer
{
    class Barcodes
    {
        public Guid weld_piece_gid { get; set; }
        public int bar_code_index { get; set; }

        public string getFullPipeBarCodes()
        {
            #region
            // Forty zeros come back unchanged when bar_code_index is not 1, 2 or 3, or when the
            // reader is null.
            string full_pipe = "0000000000000000000000000000000000000000";
            int fitting_pos;
            string fitting;
            string fit_sizes;
            double lengthDbl;
            int index = 0;
            string barCodes1 = "";
            string barCodes2 = "";
            string barCodes3 = "";
            string barCodes;
            // Picks the length passed to getBarCode: 1 passes each row's own run_length, while any
            // other value passes the running total runReal.
            int CL_RL = 1; //1-Center Dimension, 2-Run
            double runReal = 0;
            CL_RL = 1;
            try
            {
                #region retrieve each fitting in sequence for each pipe
                // Fetches every outlet row of the weld piece except those with the two listed
                // component gids, with fitting name, size text, position and lengths.
                string weld_piece_select = "select components.name as fitting, o.component_gid, cp.name as fit_sizes, o.fitting_pos, o.component_part_gid, o.center_length, o.run_length from WeldOutLets o left join components on components.gid=o.component_gid left join components_parts cp on cp.gid=o.component_parts_gid left join subcategory on subcategory.gid=components.subcategory_gid where o.weld_piece_gid = :weld_piece_gid and o.component_gid not in('00f48461-81ab-4e18-86f3-84c8e30b41c7','759af78c-2c05-43c0-b815-3cc9a9b170e6');";

                using (SQLiteCommand cmdWPC = new SQLiteCommand(table.vListComponentSqlConnections[0]))
                {
                    cmdWPC.CommandText = weld_piece_select;
                    cmdWPC.Parameters.Add(":weld_piece_gid", DbType.String).Value = weld_piece_gid;

                    using (SQLiteDataReader readerWPC = cmdWPC.ExecuteReader())
                    if (readerWPC != null)
                    {
                        while (readerWPC.Read())
                        {
                            // DBNull converts to "", which int.Parse rejects. A missing
                            // fitting_pos therefore throws, and the catch turns the whole result
                            // into "ERROR".
                            fitting_pos = int.Parse(readerWPC["fitting_pos"].ToString());
                            fitting = readerWPC["fitting"].ToString();
                            fit_sizes = readerWPC["fit_sizes"].ToString();
                            lengthDbl = readerWPC.GetDouble(readerWPC.GetOrdinal("run_length"));
                            // runReal sums run lengths across rows and restarts at 0 whenever a
                            // row has a zero run length.
                            if (lengthDbl == 0)
                            {
                                runReal = 0;
                            }
                            else
                            {
                                runReal += lengthDbl;
                            }
                            index += 1;
                            if (CL_RL == 1)
                            {
                                barCodes = getBarCode(fitting_pos, fitting, fit_sizes, lengthDbl);
                            }
                            else
                            {
                                barCodes = getBarCode(fitting_pos, fitting, fit_sizes, runReal);
                            }
                            // Rows go by 1-based index: rows 1 to 4 fill the first string, and row
                            // 5 closes it with eight zeros and opens the second. Rows 6 to 9
                            // extend the second, row 10 closes it and opens the third, and rows 11
                            // and 12 extend the third; later rows are read but not stored. With
                            // eight-character segments, 4 × 8 + 8 = 40 and 5 × 8 = 40. Drill or
                            // hole rows add "" yet still use an index.
                            if (index < 5)
                            {
                                barCodes1 += barCodes;
                            }
                            else if (index > 5 && index < 10)
                            {
                                barCodes2 += barCodes;
                            }
                            else if (index > 10 && index < 12)
                            {
                                barCodes3 += barCodes;
                            }
                            else if (index == 5)
                            {
                                barCodes1 += "00000000";
                                barCodes2 = barCodes;
                            }
                            else if (index == 10)
                            {
                                // The tenth row likewise closes the second barcode, padding it
                                // to 40 characters with zeros, and starts the third.
                                barCodes2 = barCodes2.PadRight(40, '0');
                                barCodes3 = barCodes;
                            }
                            else if (index == 12)
                            {
                                barCodes3 += barCodes;
                            }
                        }

                        readerWPC.Close();

                        // Only the selected string is padded to 40 with '0'. Rows 10 to 12 give 24
                        // characters, so sixteen zeros are added.
                        if (bar_code_index == 1)
                        {
                            barCodes1 = barCodes1.PadRight(40, '0');
                            full_pipe = barCodes1;
                        }
                        if (bar_code_index == 2)
                        {
                            barCodes2 = barCodes2.PadRight(40, '0');
                            full_pipe = barCodes2;
                        }
                        if (bar_code_index == 3)
                        {
                            barCodes3 = barCodes3.PadRight(40, '0');
                            full_pipe = barCodes3;
                        }
                    }
                }
                #endregion retrieve each fitting in sequence for each pipe
                return full_pipe;
            }
            catch
            {
                full_pipe = "ERROR";
                return full_pipe;
            }
            #endregion
        }

        /// <summary>
        /// Builds one segment as feet(2), inches(2), quarters(1), port size(1), fitting type(1) and
        /// position(1). lengthDbl is in inches, and lengths under 100 feet give eight characters.
        /// </summary>
        public string getBarCode(int fit_pos, string fitting, string fit_sizes, double lengthDbl)
        {
            #region
            string feet = "00", inches = "00";

            int quarters = 0, port_size_code = 0, fit_code = 0, coord_location_code = 0;

            // These case-sensitive name tests return an empty segment, so such fittings add
            // nothing to the barcode.
            if (fitting.Contains("Drill") || fitting.Contains("Hole") || fitting.Contains("Flange") || fitting.Contains("SLP FLG"))
                return "";

            // A length of zero or less keeps "00", "00" and quarter 0.
            if (lengthDbl > 0)
            {
                // For 50.6: 50.6 / 12 ≈ 4.217, so 4 feet. (4.217 - 4) * 12 ≈ 2.6 gives 2 inches
                // and a remainder of about 0.6.
                double intFt = Math.Floor(lengthDbl / 12);
                double intInch = Math.Floor((lengthDbl / 12 - intFt) * 12);
                double frac = (((lengthDbl / 12) - intFt) * 12 - intInch);

                if (intFt >= 10)
                    feet = intFt.ToString();
                else
                    feet = intFt.ToString().PadLeft(2, '0');

                if (intInch >= 10)
                    inches = intInch.ToString();
                else
                    inches = intInch.ToString().PadLeft(2, '0');

                if (frac > 0)
                {
                    // Unlike robot_pipe.set_pipe_length, which truncates, the remainder rounds up
                    // to the next quarter: 0.1 gives 1 and 0.6 gives 3.
                    if (frac > 0 && frac <= 0.25)
                        quarters = 1;
                    if (frac > 0.25 && frac <= 0.50)
                        quarters = 2;
                    if (frac > 0.50 && frac <= 0.75)
                        quarters = 3;
                    // A remainder above 0.75 rounds up to the next whole inch, carrying into feet.
                    if (frac > 0.75)
                    {
                        quarters = 0;
                        intInch += 1;
                        // For 143.9: 11 feet and 11.9 inches, remainder 0.9. The inches become 12,
                        // roll to 0, and the feet become 12, giving "12", "00" and quarter 0.
                        if (intInch >= 12)
                        {
                            intInch = 0;
                            intFt += 1;
                            feet = intFt >= 10 ? intFt.ToString() : intFt.ToString().PadLeft(2, '0');
                        }
                    }
                    if (intInch < 10)
                        inches = intInch.ToString().PadLeft(2, '0');
                    else
                        inches = intInch.ToString();
                }
                else
                    quarters = 0;
            }

            // IndexOf("x") > 0 means a reducing size such as "2 x 1". In that case the port size
            // is taken from the part after the last "x".
            if (fit_sizes.IndexOf("x") > 0)
            {
                // Only a lowercase "x" takes this path. The port is the text after the last x, and
                // only whole sizes 1 to 4 map, so "2 x 1/2" gives 0.
                string portSize = fit_sizes.Substring(fit_sizes.LastIndexOf("x") + 1).Trim();
                if (portSize == "1")
                    port_size_code = 3;
                if (portSize == "2")
                    port_size_code = 6;
                if (portSize == "3")
                    port_size_code = 8;
                if (portSize == "4")
                    port_size_code = 9;
            }
            else
            {
                // Mixed sizes are tested before "1/2" because they contain it; text matching no
                // test leaves port_size_code at 0.
                string newSize = fit_sizes.Replace("½", "1/2").Replace("¼", "1/4");
                if (newSize.Contains("2 1/2"))
                    port_size_code = 7;
                else if (newSize.Contains("1 1/2"))
                    port_size_code = 5;
                else if (newSize.Contains("1 1/4"))
                    port_size_code = 4;
                else if (newSize.Contains("1/2"))
                    port_size_code = 1;
                else if (newSize.Contains("3/4"))
                    port_size_code = 2;
                else if (newSize.Trim() == "1")
                    port_size_code = 3;
                else if (newSize.Trim() == "2")
                    port_size_code = 6;
                else if (newSize.Trim() == "3")
                    port_size_code = 8;
                else if (newSize.Trim() == "4")
                    port_size_code = 9;
            }
            fit_code = 0;
            // Follows the order of nap_outlet.set_outlet_type_hydra but is case-sensitive and
            // looks for "Insta" instead of "INSTSL"; unmatched names give 0.
            if (fitting.Contains("Insta"))
                fit_code = 3;
            else if (fitting.Contains("GR") && fitting.Contains("P.O.L"))
                fit_code = 2;
            else if (fitting.Contains("DOM") && fitting.Contains("WELD") && fitting.Contains("THD"))
                fit_code = 1;
            else if (!fitting.Contains("GR") && fitting.Contains("P.O.L"))
                fit_code = 1;
            else if (fitting.Contains("G.O.L"))
                fit_code = 2;
            else if (fitting.Contains("HOLE"))
                fit_code = 0;


            // Only fit_pos 1, 2 and 3 map to nonzero values; every other position gives 0.
            coord_location_code = 0;
            if (fit_pos == 1)
                coord_location_code = 1;
            if (fit_pos == 2)
                coord_location_code = 3;
            if (fit_pos == 3)
                coord_location_code = 4;
            if (fit_pos == 5)
                coord_location_code = 0;
            if (fit_pos == 6)
                coord_location_code = 0;
            if (fit_pos == 7)
                coord_location_code = 0;
            if (fit_pos == 8)
                coord_location_code = 0;
            // For 50.6 inches, sizes "2 x 1", fitting "GR P.O.L" and position 1, the result is
            // "04" + "02" + "3" + "3" + "2" + "1" = "04023321".
            return feet.ToString() + inches.ToString() + quarters.ToString() + port_size_code.ToString() + fit_code.ToString() + coord_location_code.ToString();
            #endregion
        }
    }
}
