/*
 * Loads flow results from the Massenstrom table and checks the pipe network in table.pipe against
 * a fixed list of SQL rules. PipeFlowData loads all rows of one flow table into dt and exposes one
 * current row through typed properties, so setRow or getNode must pick a row before those
 * properties are read. pipeValidate.validate first empties the Error column of table.pipe.dt. It
 * then runs the reducer check (OXEO only), the manifold-length check and each SQL check that
 * applies to the configured system. Every offending segment is matched back to its pipe row by
 * start and end node through updateMsg. Subscribers to pipeValidationEvent are told once to clear
 * the pipe tab and once more with a fatal level and the last error message.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Windows.Controls;

using BelsaVia;

using FenmeRia;

namespace xDesignManagerData
{
    /// <summary>
    /// Pairs a DataTable of flow results with a cursor row; the numeric properties read and write
    /// columns of whichever row is current, while the Str properties return text looked up by
    /// ZenbeRel.res.Str for a fixed key and never touch the row.
    /// </summary>
    public class PipeFlowData
    {
        /// <summary>
        /// Table name.
        /// </summary>
        public const string TableName = "Massenstrom";

        /// <summary>
        /// Data table.
        /// </summary>
        public DataTable dt;

        /// <summary>
        /// Data row.
        /// </summary>
        public DataRow row { get; set; }

        /// <summary>
        /// RP_ein.
        /// </summary>
        public long RP_ein
        {
            // Unboxing needs the cell to hold an Int64 exactly; a null row or a DBNull cell throws
            // here, unlike the double properties below, which fall back to 0.
            get { return (long)row["RP_ein"]; }
            set { row["RP_ein"] = value; }
        }

        /// <summary>
        /// RP_aus.
        /// </summary>
        public long RP_aus
        {
            get { return (long)row["RP_aus"]; }
            set { row["RP_aus"] = value; }
        }

        /// <summary>
        /// p_aus.
        /// </summary>
        public double p_aus
        {
            // Any failure, whether a null row, a DBNull cell or a value that is not a boxed
            // double, is swallowed and read as 0, so 0 also stands for a missing value.
            get { try {return (double)row["p_aus"]; } catch { return 0; } }
            set { row["p_aus"] = value; }
        }

        /// <summary>
        /// MP_GES.
        /// </summary>
        public double MP_GES
        {
            // MP_GES is the divisor in gasPortion and falls back to 0 the same way as p_aus, which
            // gasPortion checks before dividing.
            get { try { return (double)row["MP_GES"]; } catch { return 0; } }
            set { row["MP_GES"] = value; }
        }

        /// <summary>
        /// MP_GAS.
        /// </summary>
        public double MP_GAS
        {
            // MP_GAS is the numerator of gasPortion; when it cannot be read it becomes 0, and
            // gasPortion then also comes out as 0.
            get { try { return (double)row["MP_GAS"]; } catch { return 0; } }
            set { row["MP_GAS"] = value; }
        }

        /// <summary>
        /// Starting node.
        /// </summary>
        public string RP_einStr
        {
            // The key is fixed and the result does not depend on row, so this label can be read
            // before any row is selected.
            get { return ZenbeRel.res.Str("Starting Node"); }
        }
        /// <summary>
        /// Ending node.
        /// </summary>
        public string RP_ausStr
        {
            get { return ZenbeRel.res.Str("Ending Node"); }
        }

        /// <summary>
        /// Starting pressure.
        /// </summary>
        public string p_ausStartStr
        {
            // Label only; like p_ausStr it reads no column of the current row.
            get { return ZenbeRel.res.Str("Starting Pressure"); }
        }

        /// <summary>
        /// End pressure.
        /// </summary>
        public string p_ausStr
        {
            get { return ZenbeRel.res.Str("Ending Pressure"); }
        }

        /// <summary>
        /// Gas portion.
        /// </summary>
        public double gasPortion
        {
            // A non-numeric value for MP_GAS or MP_GES already reads as 0 in its getter, so the
            // catch is only reached if something else throws. Floating-point division does not
            // throw, so MP_GES of 0 is checked first and returns 0. For example, MP_GAS 1.5
            // and MP_GES 4 gives 0.375.
            get { try { if (MP_GES == 0) { return 0; } return Math.Round(MP_GAS / MP_GES,4); } catch { return 0; } }
        }
        /// <summary>
        /// Caption for gasPortion, looked up through the same key-based call as the other labels.
        /// </summary>
        public string gasPortionStr
        {
            get { return ZenbeRel.res.Str("Gas portion"); }
        }

        /// <summary>
        /// Set row.
        /// </summary>
        public void setRow(DataRow r)
        {
            // Sets the cursor used by every data property; passing null makes RP_ein and RP_aus
            // throw and makes the double properties read 0.
            row = r;
        }

        /// <summary>
        /// Select the row whose ending node matches the given node.
        /// dt must be loaded.
        /// </summary>
        public void getNode(long node)
        {
            // Walks the rows in the order read loaded them, which is ascending RP_ein, and stops
            // at the first row whose RP_aus equals node. Each pass assigns row before the test, so
            // the match is left selected without a separate assignment.
            foreach (DataRow r in dt.Rows)
            {
                row = r;
                if (RP_aus == node) { return; } 
            }
            // When nothing matches, the cursor ends up null rather than on the last row. For
            // example, with rows ending at 2, 3 and 4, getNode(9) leaves row null, so callers must
            // check row before reading RP_ein or RP_aus.
            row=null;
        }

        /// <summary>
        /// Loads the plain Massenstrom table with no zone suffix into a new DataTable and replaces
        /// dt; row still points into the old table. Unlike read(zoneId), errors are not caught here
        /// and reach the caller.
        /// </summary>
        public void read()
        {
            using (SQLiteCommand cmd = new SQLiteCommand(table.dbProject))
            {
                // Sorting by RP_ein fixes the order getNode searches in, so when two rows end at
                // the same node, the one with the lower start node is found.
                cmd.CommandText = "Select RP_ein,RP_aus,p_aus,MP_GES,MP_GAS FROM Massenstrom ORDER BY RP_ein ASC;";
                SQLiteDataReader rdr0 = cmd.ExecuteReader();
                dt = new DataTable();
                // DataTable.Load takes its column types from the reader, and the unboxing casts in
                // the properties depend on those types.
                dt.Load(rdr0);
            }
        }

        /// <summary>
        /// Read pipe flow data results.
        /// </summary>
        /// <returns>0 on success, 1 on error.</returns>
        internal int read(long zoneId)
        {
            using (SQLiteCommand cmd = new SQLiteCommand(table.dbProject))
            {
                try
                {
                    cmd.CommandText = "Select RP_ein,RP_aus,p_aus,MP_GES,MP_GAS FROM Massenstrom";
                    // In multi-zone projects each zone has its own table with the zone id
                    // appended, so zoneId 3 reads Massenstrom_3; otherwise zoneId is ignored and
                    // the plain table is read.
                    if (table.selneRix.isMultiZone)
                    {
                        cmd.CommandText += "_" + zoneId.ToString();
                    }
                    // The ORDER BY clause is appended only after the optional suffix, so that it
                    // follows the complete table name.
                    cmd.CommandText += " ORDER BY RP_ein ASC;";
                    SQLiteDataReader rdr0 = cmd.ExecuteReader();
                    dt = new DataTable();
                    dt.Load(rdr0);
                    return 0;
                }
                catch (Exception ex)
                {
                    // A failing query, such as a missing zone table, is only logged as a warning
                    // and reported by returning 1; when ExecuteReader throws, dt keeps its
                    // previous content.
                    log.warn(log.eApp.Inertgas, ex.Message);
                    return 1;
                }
            }
        }
    }

    /// <summary>
    /// Static validator for the pipe network held by table.pipe. hasErrors and pipeValidationEvent
    /// are shared by all callers, so hasErrors keeps the outcome of the last validate call until
    /// the next one. Each entry in tests pairs a message with a query that returns RP_ein and
    /// RP_aus for the segments that break one rule.
    /// </summary>
    public static class pipeValidate
    {
        /// <summary>
        /// Has validation errors.
        /// </summary>
        public static bool hasErrors { get; set; }

        /// <summary>
        /// Decides for which system configuration a check in tests is run; validate filters on this
        /// value before it executes the query.
        /// </summary>
        private enum eValidationType
        {
            /// <summary>
            /// Checks marked All run regardless of configuration; they cover overlaps, disconnected
            /// segments, node use counts, manifold placement, reserved node 0 and the .33 ft
            /// minimum length.
            /// </summary>
            All,
            /// <summary>
            /// CHEMIE checks run only when table.systemConfig.isMX1230 is set. The tee-spacing
            /// check among them flags a segment between two tees when Laenge / .3048 is below the
            /// size mapped for its Nennweite, divided by 12 and multiplied by 10 for MX1230 or by 6
            /// for MX200. For example, Nennweite 25 on MX1230 gives (1.0/12)*10 = 0.83, so a Laenge
            /// under 0.254 is flagged. A Nennweite missing from the list yields NULL and is never
            /// flagged.
            /// </summary>
            CHEMIE,
            /// <summary>
            /// INERT checks run only when table.systemConfig.isOXEO is set.
            /// </summary>
            INERT,
        }

        /// <summary>
        /// Storage of error messages for each error check.
        /// </summary>
        private static readonly Dictionary<long, Validation> tests = new Dictionary<long, Validation>
        {
            {1, new Validation(eValidationType.All, "Pipe segments overlap in the same direction", "SELECT re.RP_ein, re.RP_aus " +
                "FROM RohrnetzEx re " +
                "JOIN(" +
                    "SELECT RP_ein, COUNT(*) as rowcount, Ausrichtung " +
                    "FROM RohrnetzEx " +
                    "GROUP BY RP_ein, Ausrichtung " +
                    "HAVING rowcount > 1" +
                ") AS dup ON dup.RP_ein = re.RP_ein AND dup.Ausrichtung = re.Ausrichtung")},
            {2, new Validation(eValidationType.All, "Pipe segments overlap in contrary directions", "SELECT RP_ein, RP_aus " +
                "FROM RohrnetzEx " +
                "WHERE (((RP_ein IN (SELECT RP_ein FROM RohrnetzEx WHERE RP_ein IN (SELECT RP_aus FROM RohrnetzEx WHERE Ausrichtung = 9) AND Ausrichtung = 3) AND Ausrichtung = 3)" +
                        "OR(RP_ein IN (SELECT RP_ein FROM RohrnetzEx WHERE RP_ein IN (SELECT RP_aus FROM RohrnetzEx WHERE Ausrichtung = 3) AND Ausrichtung = 9) AND Ausrichtung = 9))" +
                    "OR((RP_ein IN (SELECT RP_ein FROM RohrnetzEx WHERE RP_ein IN (SELECT RP_aus FROM RohrnetzEx WHERE Ausrichtung = 8) AND Ausrichtung = 2) AND Ausrichtung = 2)" +
                        "OR(RP_ein IN (SELECT RP_ein FROM RohrnetzEx WHERE RP_ein IN (SELECT RP_aus FROM RohrnetzEx WHERE Ausrichtung = 2) AND Ausrichtung = 8) AND Ausrichtung = 8))" +
                    "OR((RP_ein IN (SELECT RP_ein FROM RohrnetzEx WHERE RP_ein IN (SELECT RP_aus FROM RohrnetzEx WHERE Ausrichtung = 6) AND Ausrichtung = 4) AND Ausrichtung = 4)" +
                        "OR(RP_ein IN (SELECT RP_ein FROM RohrnetzEx WHERE RP_ein IN (SELECT RP_aus FROM RohrnetzEx WHERE Ausrichtung = 4) AND Ausrichtung = 6) AND Ausrichtung = 6)))" +
                    "OR(((RP_aus IN (SELECT RP_aus FROM RohrnetzEx WHERE RP_aus IN (SELECT RP_ein FROM RohrnetzEx WHERE Ausrichtung = 3) AND Ausrichtung = 9) AND Ausrichtung = 9)" +
                        "OR(RP_aus IN (SELECT RP_aus FROM RohrnetzEx WHERE RP_aus IN (SELECT RP_ein FROM RohrnetzEx WHERE Ausrichtung = 9) AND Ausrichtung = 3) AND Ausrichtung = 3))" +
                    "OR((RP_aus IN (SELECT RP_aus FROM RohrnetzEx WHERE RP_aus IN (SELECT RP_ein FROM RohrnetzEx WHERE Ausrichtung = 2) AND Ausrichtung = 8) AND Ausrichtung = 8)" +
                        "OR(RP_aus IN (SELECT RP_aus FROM RohrnetzEx WHERE RP_aus IN (SELECT RP_ein FROM RohrnetzEx WHERE Ausrichtung = 8) AND Ausrichtung = 2) AND Ausrichtung = 2))" +
                    "OR((RP_aus IN (SELECT RP_aus FROM RohrnetzEx WHERE RP_aus IN (SELECT RP_ein FROM RohrnetzEx WHERE Ausrichtung = 4) AND Ausrichtung = 6) AND Ausrichtung = 6)" +
                        "OR(RP_aus IN (SELECT RP_aus FROM RohrnetzEx WHERE RP_aus IN (SELECT RP_ein FROM RohrnetzEx WHERE Ausrichtung = 6) AND Ausrichtung = 4) AND Ausrichtung = 4)))")},
            {3, new Validation(eValidationType.All, "Disconnected pipe segment – missing preceding section", "SELECT RP_ein, RP_aus FROM RohrnetzEx WHERE RP_ein NOT IN (SELECT RP_aus FROM RohrnetzEx) AND RP_ein > 0")},
            {4, new Validation(eValidationType.All, "Starting node used too many times (max 2)", "SELECT re.RP_ein, re.RP_aus FROM RohrnetzEx re " +
                "JOIN (SELECT RP_ein, COUNT(*) as rowcount FROM RohrnetzEx WHERE RP_aus > 0 GROUP BY RP_ein HAVING rowcount > 2) AS dup ON dup.RP_ein = re.RP_ein")},
            {5, new Validation(eValidationType.All, "End node used too many times (max 1)", "SELECT re.RP_ein, re.RP_aus FROM RohrnetzEx re " +
                "JOIN (SELECT RP_aus, COUNT(*) as rowcount FROM RohrnetzEx WHERE RP_aus > 0 GROUP BY RP_aus HAVING rowcount > 1) AS dup ON dup.RP_aus = re.RP_aus")},
            {6, new Validation(eValidationType.CHEMIE, "Invalid tee orientation, see manual", "SELECT re.RP_ein, re.RP_aus " +
                "FROM RohrnetzEx re " +
                "JOIN (SELECT RP_ein FROM RohrnetzEx " +
                " WHERE RP_aus > 0 GROUP BY RP_ein HAVING COUNT(*) > 1) AS dup ON dup.RP_ein = re.RP_ein " +
                "WHERE re.Ausrichtung = 3 OR re.Ausrichtung = 9"
                )},
            {7, new Validation(eValidationType.CHEMIE, "Invalid tee combination, check directions", "SELECT re.RP_ein, re.RP_aus " +
                "FROM RohrnetzEx re WHERE " +
                " ( (SELECT COUNT(*) FROM RohrnetzEx rc WHERE re.RP_ein = rc.RP_ein AND re.RP_aus > 0 AND rc.RP_aus > 0) = 2" +
                " AND NOT(2 IN (SELECT rs.Ausrichtung FROM RohrnetzEx rs WHERE re.RP_ein = rs.RP_ein OR re.RP_ein = rs.RP_aus)" +
                " AND 8 IN (SELECT rs.Ausrichtung FROM RohrnetzEx rs WHERE re.RP_ein = rs.RP_ein OR re.RP_ein = rs.RP_aus))" +
                " AND NOT (4 IN (SELECT rs.Ausrichtung FROM RohrnetzEx rs WHERE re.RP_ein = rs.RP_ein OR re.RP_ein = rs.RP_aus)" +
                " AND 6 IN (SELECT rs.Ausrichtung FROM RohrnetzEx rs WHERE re.RP_ein = rs.RP_ein OR re.RP_ein = rs.RP_aus))" +
                "AND NOT((SELECT rs.Ausrichtung FROM RohrnetzEx rs WHERE rs.RP_aus = re.RP_ein) IN (2, 6)" +
                " AND 2 IN (SELECT rs.Ausrichtung FROM RohrnetzEx rs WHERE re.RP_ein = rs.RP_ein)" +
                " AND 6 IN (SELECT rs.Ausrichtung FROM RohrnetzEx rs WHERE re.RP_ein = rs.RP_ein))" +
                "AND NOT((SELECT rs.Ausrichtung FROM RohrnetzEx rs WHERE rs.RP_aus = re.RP_ein) IN (6, 8)" +
                " AND 8 IN (SELECT rs.Ausrichtung FROM RohrnetzEx rs WHERE re.RP_ein = rs.RP_ein)" +
                " AND 6 IN (SELECT rs.Ausrichtung FROM RohrnetzEx rs WHERE re.RP_ein = rs.RP_ein))" +
                "AND NOT((SELECT rs.Ausrichtung FROM RohrnetzEx rs WHERE rs.RP_aus = re.RP_ein) IN (4, 8)" +
                " AND 4 IN (SELECT rs.Ausrichtung FROM RohrnetzEx rs WHERE re.RP_ein = rs.RP_ein)" +
                " AND 8 IN (SELECT rs.Ausrichtung FROM RohrnetzEx rs WHERE re.RP_ein = rs.RP_ein)) AND NOT(" +
                " (SELECT rs.Ausrichtung FROM RohrnetzEx rs WHERE rs.RP_aus = re.RP_ein) IN (4, 2)" +
                " AND 4 IN (SELECT rs.Ausrichtung FROM RohrnetzEx rs WHERE re.RP_ein = rs.RP_ein)" +
                " AND 2 IN (SELECT rs.Ausrichtung FROM RohrnetzEx rs WHERE re.RP_ein = rs.RP_ein))) OR" +
                " ((SELECT COUNT(*) FROM RohrnetzEx rc WHERE re.RP_aus = rc.RP_ein AND re.RP_aus > 0 AND rc.RP_aus > 0) = 2" +
                " AND NOT(2 IN (SELECT rs.Ausrichtung FROM RohrnetzEx rs WHERE re.RP_aus = rs.RP_ein OR re.RP_aus = rs.RP_aus)" +
                " AND 8 IN (SELECT rs.Ausrichtung FROM RohrnetzEx rs WHERE re.RP_aus = rs.RP_ein OR re.RP_aus = rs.RP_aus))" +
                " AND NOT(4 IN (SELECT rs.Ausrichtung FROM RohrnetzEx rs WHERE re.RP_aus = rs.RP_ein OR re.RP_aus = rs.RP_aus)" +
                " AND 6 IN (SELECT rs.Ausrichtung FROM RohrnetzEx rs WHERE re.RP_aus = rs.RP_ein))" +
                " AND NOT((SELECT rs.Ausrichtung FROM RohrnetzEx rs WHERE rs.RP_aus = re.RP_aus) IN (6, 8)" +
                "AND 8 IN (SELECT rs.Ausrichtung FROM RohrnetzEx rs WHERE re.RP_aus = rs.RP_ein)" +
                "AND 6 IN (SELECT rs.Ausrichtung FROM RohrnetzEx rs WHERE re.RP_aus = rs.RP_ein)) AND NOT(" +
                " (SELECT rs.Ausrichtung FROM RohrnetzEx rs WHERE rs.RP_aus = re.RP_aus) IN (2, 6)" +
                " AND 2 IN (SELECT rs.Ausrichtung FROM RohrnetzEx rs WHERE re.RP_aus = rs.RP_ein)" +
                " AND 6 IN (SELECT rs.Ausrichtung FROM RohrnetzEx rs WHERE re.RP_aus = rs.RP_ein))" +
                " AND NOT((SELECT rs.Ausrichtung FROM RohrnetzEx rs WHERE rs.RP_aus = re.RP_aus) IN (4, 8)" +
                " AND 4 IN (SELECT rs.Ausrichtung FROM RohrnetzEx rs WHERE re.RP_aus = rs.RP_ein)" +
                " AND 8 IN (SELECT rs.Ausrichtung FROM RohrnetzEx rs WHERE re.RP_aus = rs.RP_ein)) AND NOT(" +
                " (SELECT rs.Ausrichtung FROM RohrnetzEx rs WHERE rs.RP_aus = re.RP_aus) IN (2, 4)" +
                " AND 4 IN (SELECT rs.Ausrichtung FROM RohrnetzEx rs WHERE re.RP_aus = rs.RP_ein)" +
                " AND 2 IN (SELECT rs.Ausrichtung FROM RohrnetzEx rs WHERE re.RP_aus = rs.RP_ein)))  ")},
            {8, new Validation(eValidationType.CHEMIE, "Pipe section between tees is too short", "SELECT r.RP_ein, r.RP_aus," +
                "CASE (SELECT System FROM Projekt LIMIT 1)" +
                "\tWHEN " + (int)Configuration.eAgent.MX1230 + " THEN" +
                        "\t\tCASE r.Nennweite" +
                            "\t\t\tWHEN 10 THEN ROUND(((3/8.0) / 12) * 10, 2)" +
                            "\t\t\tWHEN 15 THEN ROUND(((0.5) / 12) * 10, 2)" +
                            "\t\t\tWHEN 20 THEN ROUND(((0.75) / 12) * 10, 2)" +
                            "\t\t\tWHEN 25 THEN ROUND(((1.0) / 12) * 10, 2)" +
                            "\t\t\tWHEN 32 THEN ROUND(((1.25) / 12) * 10, 2)" +
                            "\t\t\tWHEN 40 THEN ROUND(((1.5) / 12) * 10, 2)" +
                            "\t\t\tWHEN 50 THEN ROUND(((2.0) / 12) * 10, 2)" +
                            "\t\t\tWHEN 65 THEN ROUND(((2.5) / 12) * 10, 2)" +
                            "\t\t\tWHEN 80 THEN ROUND(((3.0) / 12) * 10, 2)" +
                            "\t\t\tWHEN 100 THEN ROUND(((4.0) / 12) * 10, 2)" +
                        "\t\tEND" +
                "\tWHEN " + (int)Configuration.eAgent.MX200 + " THEN" +
                        "\t\tCASE r.Nennweite" +
                            "\t\t\tWHEN 10 THEN ROUND(((3/8.0) / 12) * 6, 2)" +
                            "\t\t\tWHEN 15 THEN ROUND(((0.5) / 12) * 6, 2)" +
                            "\t\t\tWHEN 20 THEN ROUND(((0.75) / 12) * 6, 2)" +
                            "\t\t\tWHEN 25 THEN ROUND(((1.0) / 12) * 6, 2)" +
                            "\t\t\tWHEN 32 THEN ROUND(((1.25) / 12) * 6, 2)" +
                            "\t\t\tWHEN 40 THEN ROUND(((1.5) / 12) * 6, 2)" +
                            "\t\t\tWHEN 50 THEN ROUND(((2.0) / 12) * 6, 2)" +
                            "\t\t\tWHEN 65 THEN ROUND(((2.5) / 12) * 6, 2)" +
                            "\t\t\tWHEN 80 THEN ROUND(((3.0) / 12) * 6, 2)" +
                            "\t\t\tWHEN 100 THEN ROUND(((4.0) / 12) * 6, 2)" +
                        "\t\tEND END AS minimum " +
                "FROM Rohrnetz r WHERE ((SELECT COUNT(*) FROM RohrnetzEx rc WHERE r.RP_ein = rc.RP_ein) = 2 " +
                "AND(SELECT COUNT(*) FROM RohrnetzEx rc WHERE r.RP_aus = rc.RP_ein) = 2) AND " +
                "CASE (SELECT System FROM Projekt LIMIT 1) " +
                "\tWHEN " + (int)Configuration.eAgent.MX1230 + " THEN " +
                        "\t\tCASE r.Nennweite" +
                            "\t\t\tWHEN 10 THEN r.Laenge / .3048  < ((3/8.0) / 12) * 10" +
                            "\t\t\tWHEN 15 THEN r.Laenge / .3048  < ((0.5) / 12) * 10" +
                            "\t\t\tWHEN 20 THEN r.Laenge / .3048  < ((0.75) / 12) * 10" +
                            "\t\t\tWHEN 25 THEN r.Laenge / .3048  < ((1.0) / 12) * 10" +
                            "\t\t\tWHEN 32 THEN r.Laenge / .3048  < ((1.25) / 12) * 10" +
                            "\t\t\tWHEN 40 THEN r.Laenge / .3048  < ((1.5) / 12) * 10" +
                            "\t\t\tWHEN 50 THEN r.Laenge / .3048  < ((2.0) / 12) * 10" +
                            "\t\t\tWHEN 65 THEN r.Laenge / .3048  < ((2.5) / 12) * 10" +
                            "\t\t\tWHEN 80 THEN r.Laenge / .3048  < ((3.0) / 12) * 10" +
                            "\t\t\tWHEN 100 THEN r.Laenge / .3048  < ((4.0) / 12) * 10" +
                        "\t\tEND" +
                "\tWHEN " + (int)Configuration.eAgent.MX200 + " THEN" +
                        "\t\tCASE r.Nennweite" +
                            "\t\t\tWHEN 10 THEN r.Laenge / .3048  < ((3/8.0) / 12) * 6" +
                            "\t\t\tWHEN 15 THEN r.Laenge / .3048  < ((0.5) / 12) * 6" +
                            "\t\t\tWHEN 20 THEN r.Laenge / .3048  < ((0.75) / 12) * 6" +
                            "\t\t\tWHEN 25 THEN r.Laenge / .3048  < ((1.0) / 12) * 6" +
                            "\t\t\tWHEN 32 THEN r.Laenge / .3048  < ((1.25) / 12) * 6" +
                            "\t\t\tWHEN 40 THEN r.Laenge / .3048  < ((1.5) / 12) * 6" +
                            "\t\t\tWHEN 50 THEN r.Laenge / .3048  < ((2.0) / 12) * 6" +
                            "\t\t\tWHEN 65 THEN r.Laenge / .3048  < ((2.5) / 12) * 6" +
                            "\t\t\tWHEN 80 THEN r.Laenge / .3048  < ((3.0) / 12) * 6" +
                            "\t\t\tWHEN 100 THEN r.Laenge / .3048  < ((4.0) / 12) * 6" +
                        "\t\tEND END")},
            {9, new Validation(eValidationType.CHEMIE, "Diameter expansion error, downstream pipe cannot be larger than upstream pipe", "SELECT r.RP_ein, r.RP_aus FROM Rohrnetz r WHERE r.Nennweite > " +
                "(SELECT rs.Nennweite FROM Rohrnetz rs WHERE rs.RP_aus = r.RP_ein) AND r.RP_ein > 1")},
            {10, new Validation(eValidationType.All, "Multiple manifold sections, please define manifold at starting node 1 only", "SELECT r.RP_ein, r.RP_aus FROM Rohrnetz r WHERE (SELECT COUNT(*) FROM Rohrnetz rs WHERE rs.Anlagenteil = 'MF') > 1" +
                " AND r.Anlagenteil = 'MF'")},
            {11, new Validation(eValidationType.All, "Manifold sections can NOT be oriented in the +Z or –Z direction", "SELECT r.RP_ein, r.RP_aus FROM Rohrnetz r " +
                "JOIN RohrnetzEx re ON re.RP_ein = r.RP_ein AND r.RP_aus = re.RP_aus WHERE r.Anlagenteil = 'MF' AND " +
                " (re.Ausrichtung = 9 OR re.Ausrichtung = 3)") },
            {12, new Validation(eValidationType.All, "Pipe length too short, minimum: .33 ft", "SELECT r.RP_ein, r.RP_aus FROM Rohrnetz r WHERE r.Laenge / .3048 < .33 AND r.RP_ein > 1 AND Component!='1020'") },
            {13, new Validation(eValidationType.CHEMIE, "Invalid tee location / cannot have multiple manifolds", "SELECT re.RP_ein, re.RP_aus FROM RohrnetzEx re WHERE re.RP_ein = 1 AND" +
                " (SELECT COUNT(*) FROM RohrnetzEx rc WHERE rc.RP_ein = 1) > 1") },
            {14, new Validation(eValidationType.All, "Invalid node designation, 0 is reserved for supply",
                "SELECT re.RP_ein, re.RP_aus FROM Rohrnetz re WHERE re.RP_ein = 0 AND re.RP_aus != 1") },
            {15, new Validation(eValidationType.All, "Cross fitting are not permitted. Start node used more than 2 times",
            " select re.RP_ein, re.RP_aus FROM Rohrnetz re group by re.rp_ein having count(re.rp_ein)>2 ") },
        };

        /// <summary>
        /// Storage for validation error check.
        /// </summary>
        private class Validation
        {
            /// <summary>
            /// Validation message
            /// </summary>
            public string message { get; set; }

            /// <summary>
            /// SQL command.
            /// </summary>
            public string sql { get; set; }

            /// <summary>
            /// Validation type.
            /// </summary>
            public eValidationType typ { get; set; }

            /// <summary>
            /// The third argument holds the SQL text and is stored in sql, not in message. Each
            /// query must return columns named RP_ein and RP_aus, because validate reads the
            /// results by those names.
            /// </summary>
            public Validation(eValidationType typ, string message, string error)
            {
                this.message = message;
                this.sql = error;
                this.typ = typ;
            }
        }

        /// <summary>
        /// Pipe validation delegate support for updating Tab item. 
        /// </summary>
        /// <param name="tabItem">Tab item to update.</param>
        /// <param name="level">Error level.</param>
        /// <param name="message">Error message.</param>
        public delegate void pipeValidationDelegate(TabItem tabItem, CleanAgentAssistant.helpers.tabManager.eTabErrorLevel level = CleanAgentAssistant.helpers.tabManager.eTabErrorLevel.clearAllTabs, string message = null);

        /// <summary>
        /// Validation event support.
        /// </summary>
        public static event pipeValidationDelegate pipeValidationEvent;

        /// <summary>
        /// Validate pipe network.
        /// </summary>
        /// <returns>true if error false if no errors.</returns>
        public static bool validate()
        {
            // Holds the message of the last check that marked a row, or the text of the last query
            // exception; it is the only message sent with the fatal event.
            string lastMessage = "";
            // Invoked with only the tab, the delegate defaults to clearAllTabs and a null message,
            // so subscribers clear earlier marks before this run; a missing main window passes a
            // null tab.
            pipeValidationEvent?.Invoke(DalsaVia.appInfo.CAAMainWindow?.tabPipe);
            // Every Error cell is emptied first because updateMsg writes only into empty cells;
            // without this step, segments marked by an earlier run would block new messages.
            foreach (DataRow dr in table.pipe.dt.Rows)
            {
                dr["Error"] = "";
            }
            // The reducer check runs only for OXEO systems and before every SQL check; a failure
            // that matches a pipe row ends validation at once with that single error.
            if(table.systemConfig.isOXEO)
            {
                string message;
                long start;
                long end;
                if(!table.pipe.validateReducer(out message,out start,out end))
                {
                    // If the reported nodes match no pipe row with an empty Error cell, updateMsg
                    // returns false and validation goes on as if the check had passed.
                    if (updateMsg(start, end, message))
                    {
                        // Same two-step notification as at the end of the method: a clear, then
                        // the fatal level with the message.
                        pipeValidationEvent?.Invoke(DalsaVia.appInfo.CAAMainWindow?.tabPipe);
                        pipeValidationEvent?.Invoke(DalsaVia.appInfo.CAAMainWindow?.tabPipe, CleanAgentAssistant.helpers.tabManager.eTabErrorLevel.fatal, message);
                        hasErrors = true;
                        return true;
                    }
                }
            }

            string manifoldMessage;
            long manifoldStart;
            long manifoldEnd;
            // Manifold length is checked for every system, with the same early return once the
            // failing segment has been marked.
            if (!table.pipe.validateManifoldLength(out manifoldMessage, out manifoldStart, out manifoldEnd))
            {
                if (updateMsg(manifoldStart, manifoldEnd, manifoldMessage))
                {
                    pipeValidationEvent?.Invoke(DalsaVia.appInfo.CAAMainWindow?.tabPipe);
                    pipeValidationEvent?.Invoke(DalsaVia.appInfo.CAAMainWindow?.tabPipe, CleanAgentAssistant.helpers.tabManager.eTabErrorLevel.fatal, manifoldMessage);
                    hasErrors = true;
                    return true;
                }
            }

            using (SQLiteCommand cmd = new SQLiteCommand(table.dbProject))
            {
                // hasErrors is reset only here, after the early checks, so returning from one of
                // those checks leaves it true.
                hasErrors = false;
                DataTable dt = new DataTable();
                // Checks run in the dictionary's enumeration order, and a segment keeps the
                // message of the first check that marks it.
                foreach (Validation v in tests.Values)
                {
                    if (v.typ != eValidationType.All)
                    {
                        if ((v.typ == eValidationType.CHEMIE) && (!table.systemConfig.isMX1230))
                        {
                            continue;
                        }
                        if ((v.typ == eValidationType.INERT) && (!table.systemConfig.isOXEO))
                        {
                            continue;
                        }
                    }
                    // One command object is reused for all checks; only its text changes. The
                    // contrary-direction query treats the codes 3 and 9, 2 and 8, 4 and 6 as
                    // pairs, so segments 4→5 with 9 and 5→6 with 3 are both returned.
                    cmd.CommandText = v.sql;
                    try
                    {
                        dt = new DataTable();
                        // ExecuteReader runs inside the try, so a malformed query or a missing
                        // table goes to the outer catch and the loop moves on to the next check.
                        SQLiteDataReader rdr0 = cmd.ExecuteReader();
                        dt.Load(rdr0);
                        // An empty result means the rule holds for the whole network.
                        if (dt.Rows.Count == 0) { continue; }
                        long start = 0;
                        long end = 0;
                        // A grouped query such as the cross-fitting check returns one row per
                        // offending start node, so only one of that node's segments can be marked.
                        foreach (DataRow row in dt.Rows)
                        {
                            try
                            {
                                // Result cells can hold RP_ein boxed as Int32 or as Int64, and
                                // unboxing must name the exact type, so the type name is tested
                                // first.
                                if (row["RP_ein"].GetType().Name == "Int32")
                                {
                                    start = (int)row["RP_ein"];
                                    end = (int)row["RP_aus"];
                                }
                                else
                                {
                                    start = (long)row["RP_ein"];
                                    end = (long)row["RP_aus"];
                                }
                            }
                            catch(Exception ex)
                            {
                                log.warn(log.eApp.Inertgas, ">>> Sql error " + ex.Message);
                                log.warn(log.eApp.Inertgas, ">>> Sql command " + v.sql);
                            }
                            // Each check marks only the first returned row that lands in an empty
                            // Error cell and then stops. For example, if check 3 already marked
                            // 5→6 and check 5 returns 5→6 and then 7→6, updateMsg refuses 5→6 and
                            // marks 7→6. If every returned row is already marked, the check adds
                            // nothing.
                            if (updateMsg(start, end, v.message))
                            {
                                lastMessage = v.message;
                                hasErrors = true;
                                break;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A check that could not run leaves the network unchecked, not free of errors.
                        log.warn(log.eApp.Inertgas, ">>> Sql error " + ex.Message);
                        // The exception text becomes the fatal message unless a later check marks
                        // a row.
                        lastMessage = ex.Message;
                        hasErrors = true;
                    }
                }
                // The clear is sent again before the fatal event so the tab shows only the result
                // of this run.
                if (hasErrors)
                {
                    pipeValidationEvent?.Invoke(DalsaVia.appInfo.CAAMainWindow?.tabPipe);
                    pipeValidationEvent?.Invoke(DalsaVia.appInfo.CAAMainWindow?.tabPipe, CleanAgentAssistant.helpers.tabManager.eTabErrorLevel.fatal, lastMessage);
                }
                // True when a row was marked or a query failed; the per-segment detail is left in
                // the Error column of table.pipe.dt.
                return hasErrors;
            }
        }

        /// <summary>
        /// Update error message and error condition.
        /// </summary>
        /// <param name="start">Starting node.</param>
        /// <param name="end">Ending node.</param>
        /// <param name="msg">Error message.</param>
        /// <returns>true if the message was set on a pipe row.</returns>
        public static bool updateMsg(long start, long end, string msg)
        {
            // Requires table.pipe.dt to be loaded with RP_ein and RP_aus as Int64 and with an
            // Error column. The scan looks for the exact start and end pair; direction matters, so
            // 6→5 does not match a request for 5→6.
            foreach (DataRow dr in table.pipe.dt.Rows)
            {
                long s = (long)dr["RP_ein"];
                long e = (long)dr["RP_aus"];
                if ((s == start) && (e == end))
                {
                    // A DBNull cell also reads as empty through ToString, so unset cells count as
                    // free. A cell that already has a message is kept, and the scan goes on to any
                    // other row with the same node pair.
                    if (dr["Error"].ToString() == "")
                    {
                        log.info(log.eApp.Inertgas, " Start=" + s.ToString()+ " End="+e.ToString() + " Message:" + msg);
                        dr["Error"] = msg;
                        return true;
                    }
                }
            }
            // False means no row with this node pair has an empty Error cell, including when no
            // such row exists.
            return false;
        }
    }
}
