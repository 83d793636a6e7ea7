/*
 * Builds end-prep labor charges from the welded and threaded fabrication lists, looks up a labor
 * part number for each, and inserts them into the labor charge table. processEndPrepLabor runs the
 * steps in order. The two get...LaborCharges methods append one LaborCharge per raw pipe piece to
 * the shared labor_charges_end_prep list. getPartNumbers then fills in part numbers on those same
 * objects with one query each, and writeEndPrepLaborCharges inserts the whole list in one
 * transaction. Every step returns 0 on success or -1 after logging, and the driver stops at the
 * first -1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;

namespace vListReports.optimizer
{
    /// <summary>
    /// Its only instance state is the charge list; the fabrication lists it reads come from static
    /// members of Welded and Threaded.
    /// </summary>
    public class Labor
    {
        /// <summary>
        /// Filled by both collectors (welded charges first, then threaded), updated in place by
        /// getPartNumbers and read by writeEndPrepLaborCharges. Nothing in this class empties it,
        /// so charges accumulate across calls on the same instance.
        /// </summary>
        public List<LaborCharge> labor_charges_end_prep { get; set; } = new List<LaborCharge>();

        /// <summary>
        /// One end-prep charge for one raw pipe piece. The collectors set every field except
        /// description, qty and labor_part_number, which keep their initializers until
        /// getPartNumbers finds a matching part number.
        /// </summary>
        public class LaborCharge
        {
            public string description { get; set; } = "End Preps";
            public string type { get; set; }
            public string end_prep { get; set; }  
            /// <summary>
            /// Lets the part-number lookup match a prep written in either order. For example, "GP"
            /// also searches "PG". Reading it while end_prep is null throws NullReferenceException.
            /// </summary>
            public string end_prep_reversed
            {
                get
                {
                    // Reverse the string only if it's 2 characters long
                    if (this.end_prep.Length == 2)
                    {
                        return new string(this.end_prep.Reverse().ToArray());
                    }
                    return this.end_prep; // Otherwise, return the original string
                }
            }
            public string schedule { get; set; }
            /// <summary>
            /// Normalized schedule from GetSchedule. The lookup query and the insert use this
            /// value, not the raw schedule text.
            /// </summary>
            public string sched_lookup { get; set; }
            public string sched_short { get; set; }
            /// <summary>
            /// Third character of the stock pipe's schedule string, taken with Substring(2,1). It
            /// is matched against the finish column in the lookup and stored on insert.
            /// </summary>
            public string finish { get; set; }
            /// <summary>
            /// No code here changes this, so every inserted charge has qty 1 and each piece gets
            /// its own row instead of a summed count.
            /// </summary>
            public double qty { get; set; } = 1;
            /// <summary>
            /// Stock diameter id. It goes into the lookup SQL as a bare number and into the d1
            /// column on insert.
            /// </summary>
            public int size_d1 { get; set; }
            public string size_string { get; set; }            
            /// <summary>
            /// Every charge gets the same config_vList location value, so one run produces charges
            /// for a single location.
            /// </summary>
            public string location_gid { get; set; }
            /// <summary>
            /// getPartNumbers overwrites this only when its query returns a row; otherwise this
            /// initializer value is what gets inserted.
            /// </summary>
            public string labor_part_number { get; set; } = "0000000000";            
            public string labor_part_description
            {
                get
                {
                    // Used as the description column on insert. Example: type "EndPrep", end_prep
                    // "GP", sched_lookup "40", finish "S" and size_string "2" give
                    // "EndPrep-GP-Sch40-S 2". A null part concatenates as empty text.
                    return type + "-" + end_prep + "-Sch" + sched_lookup + "-" + finish + " " + size_string;
                }
            }
        }


        /// <summary>
        /// Processes Welded End Preps Labor
        /// </summary>        
        /// <returns>int. 0 = success, -1 = failre</returns>
        public int processEndPrepLabor()
        {
            try
            {                
                // The order matters. Both collectors must fill the list before part numbers are
                // assigned, and the write runs last so it inserts charges that carry their
                // looked-up numbers. A nonzero result stops the chain, so a part-number failure
                // means nothing is written.
                if (this.getWeldedLaborCharges() != 0) { projOptimizer.opt_log("Error processing Welded EndPrep Labor", "ERR"); return -1; }
                if (this.getThreadedLaborCharges() != 0) { projOptimizer.opt_log("Error processing Threaded EndPrep Labor", "ERR"); return -1; }
                if (this.getPartNumbers() != 0) { projOptimizer.opt_log("Error processing EndPrep Labor Part Numbers", "ERR"); return -1; }
                if (this.writeEndPrepLaborCharges() != 0) { projOptimizer.opt_log("Error writing EndPrep Labor Charges to DB", "ERR"); return -1; }

                return 0;
            }
            catch (Exception ex)
            {
                // Each step catches its own exceptions and returns -1. This catch therefore sees
                // only failures outside those try blocks, such as a throw from a logging call.
                projOptimizer.opt_log("Error processing EndPrep Labor - " + ex.Message, "ERR");
                return -1;
            }          
        }
        /// <summary>
        /// Keeps only the digit characters, in their original order. "Sch 160" gives "160", and
        /// digits in several places are joined, so "5S Sch 160" gives "5160". Input with no digits
        /// gives an empty string.
        /// </summary>
        private static string GetNumbers(string input)
        {
            return new string(input.Where(c => char.IsDigit(c)).ToArray());
        }
        /// <summary>
        /// Maps a schedule description to the schedule number used in the part-number lookup. The
        /// Contains checks run in this order and the first match wins, so text containing "Sch 80"
        /// gives "80". When nothing matches, every digit in the input is returned through
        /// GetNumbers. Null input throws NullReferenceException, which the calling collector
        /// catches.
        /// </summary>
        private static string GetSchedule(string input)
        {
            if(input.Contains("Sch 10"))
            {
                return "10";              
            }
            else if (input.Contains("Sch 40"))
            {
                return "40";
            }
            else if (input.Contains("Sch 80"))
            {
                return "80";
            }
            else if (input.Contains("Sch 30"))
            {
                return "40";
            }
            else if (input.Contains("Sch 7"))
            {
                return "7";
            }
            else
            {
                return GetNumbers(input);
            }            
        }
        /// <summary>
        /// Doubles single quotes so a value can sit inside a quoted SQL literal; for example, O'X
        /// becomes O''X. Null passes through unchanged, and string.Format renders it as empty text.
        /// </summary>
        private static string SqlText(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }
        /// <summary>
        /// Walks every welded stock pipe and adds one EndPrep charge per raw piece cut from it.
        /// Each charge takes the stock pipe's schedule, sub category, finish and size. Only
        /// pre-grooved stock pipes change a piece's prep, based on its position. A lone piece
        /// changes only if it is GG, the first of several gains a leading G, the last gains a
        /// trailing G, and middle pieces keep their own prep.
        /// </summary>
        public int getWeldedLaborCharges()
        {
            try
            {
                projOptimizer.opt_log("Processing Welded End Prep Labor Charges", "MSG");
                                
                if (Welded.weldedFabricationList != null)
                {
                    if (Welded.weldedFabricationList.Count > 0)
                    {
                        foreach (Welded.WeldedFabOptimizedStockPipe weldedFabOptimizedStockPipe in Welded.weldedFabricationList)
                        {
                            // counter is the current piece's 1-based position and pieces is the
                            // total. Together they decide whether a piece is single, first, last
                            // or in the middle.
                            int counter = 1; //iterate through pre-grooving if first and last piece
                            int pieces = weldedFabOptimizedStockPipe.fabPipePieces.Count;

                            if (weldedFabOptimizedStockPipe.fabPipePieces != null)
                            {
                                if (weldedFabOptimizedStockPipe.fabPipePieces.Count > 0)
                                {
                                    foreach (Welded.WRawPipe rawPiece in weldedFabOptimizedStockPipe.fabPipePieces)
                                    {
                                        string current_end_prep = rawPiece.end_prep;

                                        // Without pre-grooving, the piece's own end_prep is
                                        // charged as is.
                                        if(weldedFabOptimizedStockPipe.is_pre_grooved)
                                        {
                                            //First Piece of Grooved Pipe
                                            if(counter == pieces && counter == 1) //Single Piece
                                            {
                                                if(current_end_prep == "GG") //check for cut to length cut end
                                                {
                                                    // A lone GG piece becomes PG when the stock pipe has
                                                    // available_length greater than 0, and PP otherwise.
                                                    // For example, available_length 0 gives PP.
                                                    if(weldedFabOptimizedStockPipe.available_length > 0)
                                                    {
                                                        current_end_prep = "PG";
                                                    }
                                                    else
                                                    {
                                                        current_end_prep = "PP";
                                                    }
                                                }
                                            }
                                            else if (counter == 1 && counter != pieces ) //First of Multiple Pieces
                                            {
                                                if (current_end_prep == "GG") //check for cut to length cut end
                                                {   
                                                    // A GG first piece becomes GP.
                                                    current_end_prep = "GP";                                                    
                                                }
                                                else
                                                {
                                                    // Removes every G from the piece's prep and puts one
                                                    // in front: "PG" becomes "GP", and "GP" stays "GP".
                                                    current_end_prep = "G" + rawPiece.end_prep.Replace("G", ""); 
                                                }
                                            }
                                            else if(counter == pieces)
                                            {
                                                if (counter == pieces && counter != 1) //Last of Multiple Pieces
                                                {
                                                    if (current_end_prep == "GG") //check for cut to length cut end
                                                    {
                                                        // For a GG last piece the result depends on leftover
                                                        // stock. available_length greater than 0 keeps GG,
                                                        // and 0 or less gives PG.
                                                        if (weldedFabOptimizedStockPipe.available_length > 0)
                                                        {
                                                            current_end_prep = "GG";
                                                        }
                                                        else
                                                        {
                                                            current_end_prep = "PG";
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // Mirror of the first-piece rule: removes every G
                                                        // and appends one, so "GP" becomes "PG".
                                                        current_end_prep = rawPiece.end_prep.Replace("G", "") + "G";
                                                    }
                                                }
                                                else
                                                {
                                                    current_end_prep = "ZZ";
                                                }                                                   
                                            }

                                            // Middle pieces of a multi-piece stock pipe pass
                                            // through every branch above and keep their raw prep.
                                            // If stock_pipe_sched is shorter than three
                                            // characters, the finish Substring throws.
                                            LaborCharge endPrepCharge = new Labor.LaborCharge
                                            {
                                                type = "EndPrep",
                                                end_prep = current_end_prep,
                                                schedule = weldedFabOptimizedStockPipe.stock_pipe_sched,
                                                sched_lookup = GetSchedule(weldedFabOptimizedStockPipe.stock_pipe_sched),
                                                sched_short = weldedFabOptimizedStockPipe.pipe_sub_cat,
                                                finish = weldedFabOptimizedStockPipe.stock_pipe_sched.Substring(2,1),
                                                size_d1 = weldedFabOptimizedStockPipe.stock_diameter_id,
                                                size_string = weldedFabOptimizedStockPipe.stock_diameter_str,
                                                location_gid = vListReports.reports.common.config_vList.VikingLocation
                                            };                                            
                                            this.labor_charges_end_prep.Add(endPrepCharge);
                                        }
                                        else
                                        {
                                            //Not Pre-Grooved
                                            LaborCharge endPrepCharge = new Labor.LaborCharge
                                            {
                                                type = "EndPrep",
                                                end_prep = current_end_prep,
                                                schedule = weldedFabOptimizedStockPipe.stock_pipe_sched,
                                                sched_lookup = GetSchedule(weldedFabOptimizedStockPipe.stock_pipe_sched),
                                                sched_short = weldedFabOptimizedStockPipe.pipe_sub_cat,
                                                finish = weldedFabOptimizedStockPipe.stock_pipe_sched.Substring(2, 1),
                                                size_d1 = weldedFabOptimizedStockPipe.stock_diameter_id,
                                                size_string = weldedFabOptimizedStockPipe.stock_diameter_str,
                                                location_gid = vListReports.reports.common.config_vList.VikingLocation                                                
                                            };
                                            this.labor_charges_end_prep.Add(endPrepCharge);
                                        }
                                        // counter advances for every piece, pre-grooved or not, so
                                        // it always equals the next piece's 1-based position.
                                        counter++;
                                    }
                                }
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // Any exception, from a null member to a short schedule string, ends the loop
                // here. Charges added before the exception stay in labor_charges_end_prep.
                projOptimizer.opt_log("Error processing EndPrep Labor - " + ex.Message, "ERR");
                return -1;
            }

            // Also reached when the welded list is null or empty, which counts as success with
            // nothing added.
            return 0;

        }
        /// <summary>
        /// Applies the same position rules and charge fields as getWeldedLaborCharges to
        /// Threaded.threadedFabricationList. Its charges are appended after the welded ones with
        /// type EndPrep, so later steps treat both alike.
        /// </summary>
        public int getThreadedLaborCharges()
        {
            try
            {
                projOptimizer.opt_log("Processing Threaded EndPrep Labor", "MSG");
                if (Threaded.threadedFabricationList != null)
                {
                    if (Threaded.threadedFabricationList.Count > 0)
                    {
                        foreach (Threaded.ThreadedFabOptimizedStockPipe ThreadedFabOptimizedStockPipe in Threaded.threadedFabricationList)
                        {
                            int counter = 1; //iterate through pre-grooving if first and last piece
                            int pieces = ThreadedFabOptimizedStockPipe.fabPipePieces.Count;

                            if (ThreadedFabOptimizedStockPipe.fabPipePieces != null)
                            {
                                if (ThreadedFabOptimizedStockPipe.fabPipePieces.Count > 0)
                                {
                                    foreach (Threaded.TRawPipe rawPiece in ThreadedFabOptimizedStockPipe.fabPipePieces)
                                    {
                                        string current_end_prep = rawPiece.end_prep;

                                        // As in the welded version, only pre-grooved stock pipes
                                        // change the prep; the rest are charged with the raw prep.
                                        if (ThreadedFabOptimizedStockPipe.is_pre_grooved)
                                        {
                                            //First Piece of Grooved Pipe
                                            if (counter == pieces && counter == 1) //Single Piece
                                            {
                                                if (current_end_prep == "GG") //check for cut to length cut end
                                                {
                                                    if (ThreadedFabOptimizedStockPipe.available_length > 0)
                                                    {
                                                        current_end_prep = "PG";
                                                    }
                                                    else
                                                    {
                                                        current_end_prep = "PP";
                                                    }
                                                }
                                            }
                                            else if (counter == 1 && counter != pieces) //First of Multiple Pieces
                                            {
                                                if (current_end_prep == "GG") //check for cut to length cut end
                                                {
                                                    current_end_prep = "GP";
                                                }
                                                else
                                                {
                                                    // Removes every G and prefixes one, as in the welded
                                                    // version; "PG" becomes "GP".
                                                    current_end_prep = "G" + rawPiece.end_prep.Replace("G", "");
                                                }
                                            }
                                            else if (counter == pieces)
                                            {
                                                if (counter == pieces && counter != 1) //Last of Multiple Pieces
                                                {
                                                    if (current_end_prep == "GG") //check for cut to length cut end
                                                    {
                                                        if (ThreadedFabOptimizedStockPipe.available_length > 0)
                                                        {
                                                            current_end_prep = "GG";
                                                        }
                                                        else
                                                        {
                                                            current_end_prep = "PG";
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // Removes every G and appends one; "GP" becomes
                                                        // "PG".
                                                        current_end_prep = rawPiece.end_prep.Replace("G", "") + "G";
                                                    }
                                                }
                                                else
                                                {
                                                    current_end_prep = "ZZ";
                                                }
                                            }

                                            // The same third-character finish rule applies, so a
                                            // short schedule string throws into the catch below.
                                            LaborCharge endPrepCharge = new Labor.LaborCharge
                                            {
                                                type = "EndPrep",
                                                end_prep = current_end_prep,
                                                schedule = ThreadedFabOptimizedStockPipe.stock_pipe_sched,
                                                sched_lookup = GetSchedule(ThreadedFabOptimizedStockPipe.stock_pipe_sched),
                                                sched_short = ThreadedFabOptimizedStockPipe.pipe_sub_cat,
                                                finish = ThreadedFabOptimizedStockPipe.stock_pipe_sched.Substring(2, 1),
                                                size_d1 = ThreadedFabOptimizedStockPipe.stock_diameter_id,
                                                size_string = ThreadedFabOptimizedStockPipe.stock_diameter_str,
                                                location_gid = vListReports.reports.common.config_vList.VikingLocation
                                            };
                                            this.labor_charges_end_prep.Add(endPrepCharge);
                                        }
                                        else
                                        {
                                            //Not Pre-Grooved
                                            LaborCharge endPrepCharge = new Labor.LaborCharge
                                            {
                                                type = "EndPrep",
                                                end_prep = current_end_prep,
                                                schedule = ThreadedFabOptimizedStockPipe.stock_pipe_sched,
                                                sched_lookup = GetSchedule(ThreadedFabOptimizedStockPipe.stock_pipe_sched),
                                                sched_short = ThreadedFabOptimizedStockPipe.pipe_sub_cat,
                                                finish = ThreadedFabOptimizedStockPipe.stock_pipe_sched.Substring(2, 1),
                                                size_d1 = ThreadedFabOptimizedStockPipe.stock_diameter_id,
                                                size_string = ThreadedFabOptimizedStockPipe.stock_diameter_str,
                                                location_gid = vListReports.reports.common.config_vList.VikingLocation
                                            };
                                            this.labor_charges_end_prep.Add(endPrepCharge);
                                        }
                                        counter++;
                                    }
                                }
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                projOptimizer.opt_log("Error processing Threaded EndPrep Labor - " + ex.Message, "ERR");
                return -1;
            }

            // A null or empty threaded list returns success with nothing added.
            return 0;

        }
        /// <summary>
        /// Runs one lookup query per charge against part_numbers_labor. A row matches on category
        /// EndPrep, the prep in either order, the normalized schedule, finish, diameter id and
        /// location. The first returned row wins and later rows are ignored. Text values are quoted
        /// through SqlText, and size_d1 goes in bare because it is an int.
        /// </summary>
        public int getPartNumbers()
        {
            try
            {
                projOptimizer.opt_log("Assigning EndPrep Labor Part Numbers", "MSG");

                if (this.labor_charges_end_prep != null)
                {
                    if (this.labor_charges_end_prep.Count > 0)
                    {
                        foreach (LaborCharge endPrepCharge in this.labor_charges_end_prep)
                        {


                            // Example: end_prep "GP" searches subcategory 'GP' or 'PG', so a table
                            // row stored in either order matches.
                            DataTable part_number_lookup = vListReports.reports.common.SqlUtils.read(
                                string.Format(@"select part_number from part_numbers_labor 
                                        where category='EndPrep' 
                                        and (subcategory='{0}' or subcategory='{1}') 
                                        and schedule='{2}' 
                                        and finish='{3}' 
                                        and d1={4} 
                                        and location_gid='{5}'",
                                        SqlText(endPrepCharge.end_prep),
                                        SqlText(endPrepCharge.end_prep_reversed),
                                        SqlText(endPrepCharge.sched_lookup),
                                        SqlText(endPrepCharge.finish),
                                        endPrepCharge.size_d1,
                                        SqlText(endPrepCharge.location_gid)
                                        )
                                );


                            // A null table or zero rows is not an error; the charge keeps its
                            // current part number.
                            if (part_number_lookup != null)
                            {
                                if (part_number_lookup.Rows.Count > 0)
                                {
                                    endPrepCharge.labor_part_number = part_number_lookup.Rows[0]["part_number"].ToString();
                                }
                            }

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                projOptimizer.opt_log("Error Assigning EndPrep Labor Part Numbers - " + ex.Message, "ERR");
                // A failed query stops assignment for the rest of the list. Charges processed
                // before it keep the numbers they were given.
                return -1;
            }

            return 0;

        }
        /// <summary>
        /// Inserts each charge as a row in alnenex_labor_charge using named parameters, all inside
        /// one transaction on vListComponentSqlConnections[0]. That connection must already be open
        /// for BeginTransaction to succeed. A null or empty list writes nothing and returns 0.
        /// </summary>
        public int writeEndPrepLaborCharges()
        {
            try
            {
                projOptimizer.opt_log("Saving EndPrep Charges to DB", "MSG");
                // Each column has one parameter bound below. category is the constant EndPrep,
                // subcategory is the prep as collected (not reversed), schedule is the normalized
                // sched_lookup, and description is the computed labor_part_description.
                string sqlInsert = "insert into alnenex_labor_charge (" +
                                    "description, " +
                                    "qty, " +
                                    "part_number, " +
                                    "category, " +
                                    "subcategory, " +
                                    "schedule, " +
                                    "finish, " +
                                    "d1, " +
                                    "location_gid" +
                                ") " +
                                 "values (" +
                                    ":description, " +
                                    ":qty, " +
                                    ":part_number, " +
                                    ":category, " +
                                    ":subcategory, " +
                                    ":schedule, " +
                                    ":finish, " +
                                    ":d1, " +
                                    ":location_gid" +
                                ")";

                if (this.labor_charges_end_prep != null)
                {
                    if (this.labor_charges_end_prep.Count > 0)
                    {                        
                        using (var sqlCommand = new System.Data.SQLite.SQLiteCommand(vListReports.reports.common.table.vListComponentSqlConnections[0]))
                        {

                            // If any insert throws, Commit is never reached. Disposing the
                            // transaction then rolls back the rows inserted so far, so a failure
                            // leaves none of this batch in the table.
                            using (var transaction = vListReports.reports.common.table.vListComponentSqlConnections[0].BeginTransaction())
                            {
                                foreach (LaborCharge endPrepCharge in this.labor_charges_end_prep)
                                {

                                    using (var command = vListReports.reports.common.table.vListComponentSqlConnections[0].CreateCommand())
                                    {
                                        // Each charge gets its own command, enlisted in the shared
                                        // transaction so its insert belongs to the same batch.
                                        command.Transaction = transaction;

                                        // SQL insert with named parameters
                                        command.CommandText = sqlInsert;

                                        // Bind parameters using string indices (identifiers)
                                        command.Parameters.AddWithValue(":description", endPrepCharge.labor_part_description);
                                        // qty is bound as a double, which is 1 from the
                                        // LaborCharge initializer.
                                        command.Parameters.AddWithValue(":qty", endPrepCharge.qty);
                                        command.Parameters.AddWithValue(":part_number", endPrepCharge.labor_part_number);
                                        command.Parameters.AddWithValue(":category", "EndPrep");
                                        command.Parameters.AddWithValue(":subcategory", endPrepCharge.end_prep);
                                        command.Parameters.AddWithValue(":schedule", endPrepCharge.sched_lookup);
                                        command.Parameters.AddWithValue(":finish", endPrepCharge.finish);
                                        command.Parameters.AddWithValue(":d1", endPrepCharge.size_d1);
                                        command.Parameters.AddWithValue(":location_gid", endPrepCharge.location_gid);



                                        // Execute the insert command
                                        command.ExecuteNonQuery();
                                    }

                                }

                                // Commit the transaction
                                transaction.Commit();
                            }

                            
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                projOptimizer.opt_log("Error Saving EndPrep Charges to DB - " + ex.Message, "ERR");
                return -1;
            }

            return 0;

        }


    }
}
