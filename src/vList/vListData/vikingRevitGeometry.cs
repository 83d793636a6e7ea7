/*
 * Stores geometry extracted from Revit elements in three SQLite tables on the shared connection
 * table.vListPojectSqlConnection, and rebuilds in-memory lookups from them. The tables hold
 * per-element metadata, mesh triangles, and duplicate placements (rotation and offset relative to
 * another element). create() drops and recreates the tables. insert, insertElement and bulkInsert
 * write rows. read() clears and refills the public dictionaries, then builds piece labels, line
 * ordering and line details from the thread and weld line tables, and finally attaches weld
 * outlets to those details. Database errors are logged through log.fatal and not rethrown, so
 * callers get no failure signal.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Timers;
using System.Windows.Media.Media3D;
using System.Xml.Linq;
using vList.Managers;
using BelsaVia;

namespace vListData
{
    /// <summary>
    /// Holds the loaded geometry and line data in dictionaries keyed by Revit element id. All of
    /// them stay null until read() runs, and read() replaces them all on every call.
    /// </summary>
    public class VikingRevitGeometry
    {
        /// <summary>
        /// One entry per element that has both an element row and at least one triangle row, filled
        /// by the first query in read().
        /// </summary>
        public Dictionary<long, ExtractedGeometry> geometries;
        /// <summary>
        /// Holds only duplicates whose duplicate_of id is already a key of geometries, so
        /// geometries must be loaded first.
        /// </summary>
        public Dictionary<long, DuplicatedGeometry> dupes;
        /// <summary>
        /// Maps a piece's element id to "line_name.piece_name" for both thread and weld pieces.
        /// </summary>
        public Dictionary<long, string> labels;
        /// <summary>
        /// Links each piece to the next and previous piece of the same line, or marks it Single
        /// when its line has one piece.
        /// </summary>
        public Dictionary<long, LineOrder> order;
        /// <summary>
        /// Holds name, length and diameter per piece element id; readOutletDetails() appends weld
        /// outlets to these entries.
        /// </summary>
        internal Dictionary<long, Design3DLineDetail> lineDetails;
        /// <summary>
        /// Does nothing, so read() must be called before any dictionary is used.
        /// </summary>
        public VikingRevitGeometry()
        {

        }

        /// <summary>
        /// Writes one element metadata row using bound parameters, so quotes in family names need
        /// no escaping here. A failure is logged and swallowed.
        /// </summary>
        public void insertElement(ExtractedGeometry eg)
        {

            try
            {


                using (SQLiteCommand cmd = new SQLiteCommand(table.vListPojectSqlConnection))
                {
                    cmd.CommandText = "INSERT INTO vikingRevitGeometryElements (element_id, family_name, family_type, family_category, fitting_type)\r\n" +
                                    "                                             VALUES (:element_id, :family_name, :family_type, :family_category, :fitting_type)";


                    cmd.Parameters.Add("element_id", DbType.Int64).Value = eg.Id;
                    // The column named family_category receives FamilyType, and family_type
                    // receives FamilyTypeName. read() applies the same mapping in reverse, so both
                    // sides must change together.
                    cmd.Parameters.Add("family_category", DbType.Int64).Value = eg.FamilyType;
                    cmd.Parameters.Add("fitting_type", DbType.Int64).Value = eg.FittingType;
                    cmd.Parameters.Add("family_name", DbType.String).Value = eg.FamilyName;
                    cmd.Parameters.Add("family_type", DbType.String).Value = eg.FamilyTypeName;

                    cmd.ExecuteNonQuery();

                }



            }
            catch (Exception e)
            {
                log.fatal(log.eApp.vList, $"geometry insertElement() error:{e.Message}", true);
            }


        }

        /// <summary>
        /// Writes the element row first, then the duplicate row. Each write has its own try, so if
        /// the second fails the element row stays in the table.
        /// </summary>
        public void insert(DuplicatedGeometry dg, ExtractedGeometry eg)
        {
            insertElement(eg);
            try
            {

                using (SQLiteCommand cmd = new SQLiteCommand(table.vListPojectSqlConnection))
                {
                    cmd.CommandText = "INSERT INTO vikingRevitGeometryDuplicates(element_id, duplicate_of, needs_rotate, angle, original_angle,\r\n" +
                    "                                            rotate_original_origin_x, rotate_original_origin_y, rotate_original_origin_z,\r\n" +
                    "                                            rotate_original_axis_x, rotate_original_axis_y, rotate_original_axis_z,\r\n" +
                    "                                            rotate_origin_x, rotate_origin_y, rotate_origin_z,\r\n" +
                    "                                            rotate_axis_x, rotate_axis_y, rotate_axis_z,\r\n" +
                    "                                            offset_x, offset_y, offset_z) VALUES\r\n" +
                    "                                            (:element_id, :duplicate_of, :needs_rotate, :angle, :original_angle,\r\n" +
                    "                                            :rotate_original_origin_x, :rotate_original_origin_y, :rotate_original_origin_z,\r\n" +
                    "                                            :rotate_original_axis_x, :rotate_original_axis_y, :rotate_original_axis_z,\r\n" +
                    "                                            :rotate_origin_x, :rotate_origin_y, :rotate_origin_z,\r\n" +
                    "                                            :rotate_axis_x, :rotate_axis_y, :rotate_axis_z,\r\n" +
                    "                                            :offset_x, :offset_y, :offset_z)";

                    // Parameter names must match the :name placeholders above; the vector and
                    // point members are split into one REAL column per axis.
                    cmd.Parameters.Add("element_id", DbType.Int64).Value = dg.Id;
                    cmd.Parameters.Add("duplicate_of", DbType.Int64).Value = dg.DuplicateOf;
                    cmd.Parameters.Add("needs_rotate", DbType.Boolean).Value = dg.NeedsRotate;
                    cmd.Parameters.Add("angle", DbType.Double).Value = dg.Angle;
                    cmd.Parameters.Add("original_angle", DbType.Double).Value = dg.OriginalAngle;
                    cmd.Parameters.Add("rotate_original_origin_x", DbType.Double).Value = dg.RotateOriginalOrigin.X;
                    cmd.Parameters.Add("rotate_original_origin_y", DbType.Double).Value = dg.RotateOriginalOrigin.Y;
                    cmd.Parameters.Add("rotate_original_origin_z", DbType.Double).Value = dg.RotateOriginalOrigin.Z;
                    cmd.Parameters.Add("rotate_original_axis_x", DbType.Double).Value = dg.RotateOriginalAxis.X;
                    cmd.Parameters.Add("rotate_original_axis_y", DbType.Double).Value = dg.RotateOriginalAxis.Y;
                    cmd.Parameters.Add("rotate_original_axis_z", DbType.Double).Value = dg.RotateOriginalAxis.Z;
                    cmd.Parameters.Add("rotate_origin_x", DbType.Double).Value = dg.RotateOrigin.X;
                    cmd.Parameters.Add("rotate_origin_y", DbType.Double).Value = dg.RotateOrigin.Y;
                    cmd.Parameters.Add("rotate_origin_z", DbType.Double).Value = dg.RotateOrigin.Z;
                    cmd.Parameters.Add("rotate_axis_x", DbType.Double).Value = dg.RotateAxis.X;
                    cmd.Parameters.Add("rotate_axis_y", DbType.Double).Value = dg.RotateAxis.Y;
                    cmd.Parameters.Add("rotate_axis_z", DbType.Double).Value = dg.RotateAxis.Z;
                    cmd.Parameters.Add("offset_x", DbType.Double).Value = dg.Offset.X;
                    cmd.Parameters.Add("offset_y", DbType.Double).Value = dg.Offset.Y;
                    cmd.Parameters.Add("offset_z", DbType.Double).Value = dg.Offset.Z;

                    cmd.ExecuteNonQuery();

                }



            }
            catch (Exception e)
            {
                log.fatal(log.eApp.vList, $"geometry insertDG() error:{e.Message}", true);
            }
        }

        /// <summary>
        /// Doubles every single quote so the value can sit inside a single-quoted SQL literal, for
        /// example Tee's becomes Tee''s.
        /// </summary>
        private string sanitize(string value)
        {
            // Null and empty values come back unchanged; when concatenated, a null becomes nothing
            // between the quotes, so it is stored as an empty string.
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            return value.Replace("'", "''");
        }

        /// <summary>
        /// Replaces the stored rows for a batch of extracted elements and duplicate placements
        /// using multi-row positional INSERT statements built as text.
        /// </summary>
        public void bulkInsert(ConcurrentBag<ExtractedGeometry> extractedGeometries, ConcurrentBag<SimpleDuplicatedGeometry> simpleDuplicatedGeometries)
        {
            // The element, geometry and duplicate inserts all run inside this one transaction.
            // Each group has its own try. An error in the first group rolls back the whole
            // transaction; otherwise the commit below runs even if the duplicate group logged one.
            using (SQLiteTransaction sqlt = table.vListPojectSqlConnection.BeginTransaction())
            {

                // First group: element and triangle rows for extracted geometries.
                try
                {
                    List<string> insertElements = new List<string>();
                    List<string> insertGeometries = new List<string>();

                    List<long> insertedElementsIds = new List<long>();

                    foreach (ExtractedGeometry eg in extractedGeometries)
                    {
                        // Elements without triangles are skipped entirely: they get no element
                        // row, and their earlier rows are not deleted.
                        if (eg.MeshTriangles.Count > 0)
                        {
                            insertedElementsIds.Add(eg.Id);
                            // Builds one positional tuple in the column order create() defines:
                            // element_id, family_name, family_type, family_category, fitting_type.
                            // Every value is quoted text; SQLite column affinity turns the numeric
                            // ones back into numbers, which read() depends on for its long casts.
                            string element_str = "('" + eg.Id.ToString() + "'," +
                                        "'" + sanitize(eg.FamilyName) + "'," +
                                        "'" + sanitize(eg.FamilyTypeName) + "'," +
                                        "'" + eg.FamilyType.ToString() + "'," +
                                        "'" + eg.FittingType.ToString() +
                                        "')";

                            insertElements.Add(element_str);

                            // Each triangle row starts with the opening quote and id, and each
                            // point appends three more quoted values. With three points per
                            // triangle this gives the ten columns element_id, X0..Z2. For id 42
                            // and points (0,0,0), (1,0,0), (0,1.5,0) the result is
                            // ('42','0','0','0','1','0','0','0','1.5','0').
                            string str = "('" + eg.Id.ToString();

                            foreach (var triangle in eg.MeshTriangles)
                            {
                                string s = str;
                                foreach (var point in triangle.points)
                                {
                                    // Uses invariant culture so decimals are written with a period
                                    // whatever the machine's locale; a comma decimal would split a
                                    // value across columns.
                                    s += $"','{point.X.ToString(CultureInfo.InvariantCulture)}','{point.Y.ToString(CultureInfo.InvariantCulture)}','{point.Z.ToString(CultureInfo.InvariantCulture)}";
                                }
                                s += "')";
                                insertGeometries.Add(s);
                            }
                        }

                    }


                    // Deletes existing rows for these ids in all three tables before inserting.
                    // Re-running a batch therefore replaces the rows, because the schema allows
                    // repeated element_id values.
                    if (insertedElementsIds.Count > 0)
                    {
                        List<string> allGeometryTables = new List<string>();

                        allGeometryTables.Add("vikingRevitGeometry");
                        allGeometryTables.Add("vikingRevitGeometryDuplicates");
                        allGeometryTables.Add("vikingRevitGeometryElements");

                        foreach (string tbl in allGeometryTables)
                        {
                            //remove current ones that may have been added previously because of a duplicate
                            using (SQLiteCommand cmd = new SQLiteCommand(table.vListPojectSqlConnection))
                            {
                                // Ids are longs joined with commas, for example IN (5,7,9).
                                cmd.CommandText = $"DELETE FROM {tbl} WHERE element_id IN ({string.Join(",", insertedElementsIds)});";
                                cmd.ExecuteNonQuery();
                            }

                        }
                    }

                    // All element tuples go into a single INSERT statement; the triangle tuples
                    // follow in a second one.
                    if (insertElements.Count > 0)
                    {
                        using (SQLiteCommand cmd = new SQLiteCommand(table.vListPojectSqlConnection))
                        {
                            cmd.CommandText = $"insert into vikingRevitGeometryElements values ";
                            cmd.CommandText += string.Join(",", insertElements);
                            cmd.ExecuteNonQuery();
                        }
                    }

                    if (insertGeometries.Count > 0)
                    {

                        using (SQLiteCommand cmd = new SQLiteCommand(table.vListPojectSqlConnection))
                        {
                            cmd.CommandText = $"insert into vikingRevitGeometry values ";
                            cmd.CommandText += string.Join(",", insertGeometries);
                            cmd.ExecuteNonQuery();
                        }
                    }


                }
                catch (Exception error)
                {
                    // Any failure in the first group rolls back the deletes and inserts done so
                    // far, and the method returns without running the duplicate group.
                    log.fatal(log.eApp.vList, $"vikingRevitGeometryElements insert error:{error.Message}", true);
                    sqlt.Rollback();
                    return;
                }

               

                try
                {
                    // Second group: each duplicate contributes one element row and one duplicate
                    // row, so the two lists always have the same length.
                    List<string> insertSDG = new List<string>();
                    List<string> insertDG = new List<string>();


                    foreach (SimpleDuplicatedGeometry sdg in simpleDuplicatedGeometries)
                    {
                        // Unlike the first group, no triangle count is checked here; every
                        // duplicate's element row is written.
                        string element_str = "('" + sdg.eg.Id.ToString() + "'," +
                                                               "'" + sanitize(sdg.eg.FamilyName) + "'," +
                                                               "'" + sanitize(sdg.eg.FamilyTypeName) + "'," +
                                                               "'" + sdg.eg.FamilyType.ToString() + "'," +
                                                               "'" + sdg.eg.FittingType.ToString() +
                                                               "')";


                        insertSDG.Add(element_str);

                        // Builds 20 positional values in the column order of
                        // vikingRevitGeometryDuplicates. NeedsRotate is written as 1 or 0 for the
                        // INTEGER column, and read() treats any value above 0 as true.
                        string dup_str = "('" + sdg.dg.Id.ToString() + "'," +
                                                               "'" + sdg.dg.DuplicateOf.ToString() + "'," +
                                                               "'" + (sdg.dg.NeedsRotate ? "1" : "0") + "'," +
                                                               "'" + sdg.dg.Angle.ToString(CultureInfo.InvariantCulture) + "'," +
                                                               "'" + sdg.dg.OriginalAngle.ToString(CultureInfo.InvariantCulture) + "'," +

                                                               "'" + sdg.dg.RotateOriginalOrigin.X.ToString(CultureInfo.InvariantCulture) + "'," +
                                                               "'" + sdg.dg.RotateOriginalOrigin.Y.ToString(CultureInfo.InvariantCulture) + "'," +
                                                               "'" + sdg.dg.RotateOriginalOrigin.Z.ToString(CultureInfo.InvariantCulture) + "'," +
                                                               "'" + sdg.dg.RotateOriginalAxis.X.ToString(CultureInfo.InvariantCulture) + "'," +
                                                               "'" + sdg.dg.RotateOriginalAxis.Y.ToString(CultureInfo.InvariantCulture) + "'," +
                                                               "'" + sdg.dg.RotateOriginalAxis.Z.ToString(CultureInfo.InvariantCulture) + "'," +
                                                               "'" + sdg.dg.RotateOrigin.X.ToString(CultureInfo.InvariantCulture) + "'," +
                                                               "'" + sdg.dg.RotateOrigin.Y.ToString(CultureInfo.InvariantCulture) + "'," +
                                                               "'" + sdg.dg.RotateOrigin.Z.ToString(CultureInfo.InvariantCulture) + "'," +
                                                               "'" + sdg.dg.RotateAxis.X.ToString(CultureInfo.InvariantCulture) + "'," +
                                                               "'" + sdg.dg.RotateAxis.Y.ToString(CultureInfo.InvariantCulture) + "'," +
                                                               "'" + sdg.dg.RotateAxis.Z.ToString(CultureInfo.InvariantCulture) + "'," +
                                                               "'" + sdg.dg.Offset.X.ToString(CultureInfo.InvariantCulture) + "'," +
                                                               "'" + sdg.dg.Offset.Y.ToString(CultureInfo.InvariantCulture) + "'," +
                                                               "'" + sdg.dg.Offset.Z.ToString(CultureInfo.InvariantCulture) +
                                                               "')";
                        insertDG.Add(dup_str);
                    }


                    // Because both lists grow together, this check also covers insertSDG below.
                    if (insertDG.Count > 0)
                    {
                        // Rows an earlier trace wrote for these ids are removed first.
                        using (SQLiteCommand cmd = new SQLiteCommand(table.vListPojectSqlConnection))
                        {
                            // Two DELETE statements in one command: duplicate rows keyed by dg.Id
                            // and element rows keyed by eg.Id. If an eg.Id was also inserted by
                            // the first group, that element row is removed here and replaced by
                            // this group's row, while its triangles stay.
                            cmd.CommandText = $"DELETE FROM vikingRevitGeometryDuplicates WHERE element_id IN ({string.Join(",", simpleDuplicatedGeometries.Select(d => d.dg.Id))});" +
                                $"DELETE FROM vikingRevitGeometryElements WHERE element_id IN ({string.Join(",", simpleDuplicatedGeometries.Select(d => d.eg.Id))});";
                            cmd.ExecuteNonQuery();
                        }

                        using (SQLiteCommand cmd = new SQLiteCommand(table.vListPojectSqlConnection))
                        {
                            cmd.CommandText = $"insert into vikingRevitGeometryDuplicates values ";
                            cmd.CommandText += string.Join(",", insertDG);
                            cmd.ExecuteNonQuery();
                        }
                    }

                    // The element rows are inserted after the delete above; reversing the order
                    // would delete them again.
                    if (insertSDG.Count > 0)
                    {
                        using (SQLiteCommand cmd = new SQLiteCommand(table.vListPojectSqlConnection))
                        {
                            cmd.CommandText = $"insert into vikingRevitGeometryElements values ";
                            cmd.CommandText += string.Join(",", insertSDG);
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
                catch (Exception error)
                {
                    // The first group's work is not rolled back here.
                    log.fatal(log.eApp.vList, $"vikingRevitGeometryDuplicates insert error:{error.Message}", true);
                }
                // Rows the duplicate group wrote before an exception are committed here along with
                // the rest.
                sqlt.Commit();
            }


        }



        /// <summary>
        /// Adds one element's triangles without a transaction or any delete, so rows already stored
        /// for the same id stay alongside the new ones.
        /// </summary>
        public void insert(ExtractedGeometry eg)
        {
            // With no triangles nothing is written, not even the element row.
            if (eg.MeshTriangles.Count == 0)
            {
                return;
            }
            // The element row is written before the triangle statement is built, so a later
            // triangle failure leaves it in place.
            insertElement(eg);
            string cmd = "insert into vikingRevitGeometry values ";
            List<string> values = new List<string>();

            // Same tuple layout as in bulkInsert: a quoted id followed by the X, Y and Z of each
            // point.
            string str = "('" + eg.Id.ToString();

            foreach(var triangle in eg.MeshTriangles)
            {
                string s = str;
                foreach(var point in triangle.points)
                {
                    s += $"','{point.X.ToString(CultureInfo.InvariantCulture)}','{point.Y.ToString(CultureInfo.InvariantCulture)}','{point.Z.ToString(CultureInfo.InvariantCulture)}";
                }
                s += "')";
                values.Add(s);
            }

            cmd += string.Join(",", values);
            cmd += ";";

            // Only the triangle insert is guarded here; insertElement logs its own errors.
            try
            {
                using (SQLiteCommand c = new SQLiteCommand(table.vListPojectSqlConnection))
                {


                    c.CommandText = cmd;
                    c.ExecuteNonQuery();

                }
            }
            catch (Exception e)
            {
                log.fatal(log.eApp.vList, $"vikingRevitGeometry insert error:{e.Message}", true);


            }
        }
        /// <summary>
        /// Resets all five dictionaries, then runs the queries in a fixed order. Triangles come
        /// first because duplicates are filtered against geometries, and lineDetails must exist
        /// before readOutletDetails fills it.
        /// </summary>
        public void read()
        {
            this.geometries = new Dictionary<long, ExtractedGeometry>();
            this.dupes = new Dictionary<long, DuplicatedGeometry>();
            this.labels = new Dictionary<long, string>();
            this.order = new Dictionary<long, LineOrder>();
            this.lineDetails = new Dictionary<long, Design3DLineDetail>();
            string cmd;
            using (SQLiteCommand c = new SQLiteCommand(table.vListPojectSqlConnection))
            {


                // The inner join returns one row per stored triangle and drops elements that have
                // no triangle rows, as well as triangle rows that have no element row.
                c.CommandText = cmd = "\r\n" +
                    "                    SELECT vge.element_id, vge.family_name, vge.family_type, vge.family_category, vge.fitting_type, vg.X0, vg.Y0, vg.Z0, vg.X1, vg.Y1, vg.Z1, vg.X2, vg.Y2, vg.Z2\r\n" +
                    "                    FROM vikingRevitGeometryElements vge \r\n" +
                    "                    JOIN vikingRevitGeometry vg ON vg.element_id = vge.element_id\r\n" +
                    "                    ";
                try
                {
                    // Loading into a DataTable gives typed columns; an exception on any row stops
                    // that query's loop, but rows already added stay in the dictionaries.
                    SQLiteDataReader sdr = c.ExecuteReader();



                    DataTable dtSqlQuery = new DataTable();
                    dtSqlQuery.Load(sdr);

                    if (dtSqlQuery.Rows.Count > 0)
                    {


                        foreach (DataRow dr in dtSqlQuery.Rows)
                        {
                            long element_id = (long)dr["element_id"];
                            // The first row for an id builds the element from its metadata
                            // columns; later rows for the same id only add triangles.
                            if (!geometries.ContainsKey(element_id))
                            {
                                // create the base from the first element
                                long fitting_type = (long)dr[$"fitting_type"];
                                // family_category holds the value insertElement took from
                                // FamilyType, so it becomes the first constructor argument.
                                long family_type = (long)dr[$"family_category"];
                                string family_name = (string)dr[$"family_name"];
                                string family_type_name = (string)dr[$"family_type"];

                                geometries[element_id] = new ExtractedGeometry(family_type, fitting_type, family_name, family_type_name, element_id);
                            }


                            // Unboxing must name the exact boxed type, so each REAL value is
                            // unboxed as double and then narrowed to float. Precision beyond about
                            // seven significant digits is lost.
                            float X0 = (float)(double)dr["X0"];
                            float X1 = (float)(double)dr["X1"];
                            float X2 = (float)(double)dr["X2"];
                            float Y0 = (float)(double)dr["Y0"];
                            float Y1 = (float)(double)dr["Y1"];
                            float Y2 = (float)(double)dr["Y2"];
                            float Z0 = (float)(double)dr["Z0"];
                            float Z1 = (float)(double)dr["Z1"];
                            float Z2 = (float)(double)dr["Z2"];




                            geometries[element_id].AddTriangle(X0, Y0, Z0, X1, Y1, Z1, X2, Y2, Z2);

                        }
                    }
                }
                catch (Exception e)
                {
                    // Only the message is logged; the remaining queries still run.
                    log.fatal(log.eApp.vList, e.Message, true);
                }

            }
            using (SQLiteCommand c = new SQLiteCommand(table.vListPojectSqlConnection))
            {

                //this battery of doubles is gross but the conversions should be safe
                c.CommandText = cmd = "\r\n" +
                    "                    SELECT vd.element_id, duplicate_of, needs_rotate, angle, original_angle,\r\n" +
                    "                                            rotate_original_origin_x, rotate_original_origin_y, rotate_original_origin_z,\r\n" +
                    "                                            rotate_original_axis_x, rotate_original_axis_y, rotate_original_axis_z,\r\n" +
                    "                                            rotate_origin_x, rotate_origin_y, rotate_origin_z,\r\n" +
                    "                                            rotate_axis_x, rotate_axis_y, rotate_axis_z,\r\n" +
                    "                                            offset_x, offset_y, offset_z\r\n" +
                    "                    FROM vikingRevitGeometryElements vge \r\n" +
                    "                    JOIN vikingRevitGeometryDuplicates vd ON vd.element_id = vge.element_id\r\n" +
                    "                    ";
                try
                {
                    SQLiteDataReader sdr = c.ExecuteReader();

                    DataTable dtSqlQuery = new DataTable();
                    dtSqlQuery.Load(sdr);

                    if (dtSqlQuery.Rows.Count > 0)
                    {


                        foreach (DataRow dr in dtSqlQuery.Rows)
                        {
                            long element_id = (long)dr["element_id"];
                            // When an id has several duplicate rows, the first one read wins and
                            // later rows are ignored.
                            if (!dupes.ContainsKey(element_id))
                            {
                                // create the base from the first element
                                long duplicate_of = (long)dr[$"duplicate_of"];
                                // Duplicates of elements without loaded geometry are dropped, for
                                // example when the original had no triangles.
                                if (geometries.ContainsKey(duplicate_of))
                                {
                                    // needs_rotate comes back as an integer, so any value above 0
                                    // means true.
                                    bool needs_rotate = (long)dr[$"needs_rotate"] > 0;
                                    double angle = (double)dr[$"angle"];
                                    double original_angle = (double)dr[$"original_angle"];

                                    double rotate_original_origin_x = (double)dr["rotate_original_origin_x"];
                                    double rotate_original_origin_y = (double)dr["rotate_original_origin_y"];
                                    double rotate_original_origin_z = (double)dr["rotate_original_origin_z"];
                                    Point3D rotate_original_origin = new Point3D(rotate_original_origin_x, rotate_original_origin_y, rotate_original_origin_z);

                                    double rotate_original_axis_x = (double)dr["rotate_original_axis_x"];
                                    double rotate_original_axis_y = (double)dr["rotate_original_axis_y"];
                                    double rotate_original_axis_z = (double)dr["rotate_original_axis_z"];
                                    Vector3D rotate_original_axis = new Vector3D(rotate_original_axis_x, rotate_original_axis_y, rotate_original_axis_z);


                                    double rotate_origin_x = (double)dr["rotate_origin_x"];
                                    double rotate_origin_y = (double)dr["rotate_origin_y"];
                                    double rotate_origin_z = (double)dr["rotate_origin_z"];
                                    Point3D rotate_origin = new Point3D(rotate_origin_x, rotate_origin_y, rotate_origin_z);

                                    double rotate_axis_x = (double)dr["rotate_axis_x"];
                                    double rotate_axis_y = (double)dr["rotate_axis_y"];
                                    double rotate_axis_z = (double)dr["rotate_axis_z"];
                                    Vector3D rotate_axis = new Vector3D(rotate_axis_x, rotate_axis_y, rotate_axis_z);

                                    double offset_x = (double)dr["offset_x"];
                                    double offset_y = (double)dr["offset_y"];
                                    double offset_z = (double)dr["offset_z"];
                                    Vector3D offset = new Vector3D(offset_x, offset_y, offset_z);

                                    // The constructor argument order differs from the column
                                    // order: the current angle, origin, axis and offset come
                                    // first, then original_angle and the original origin and axis.
                                    dupes[element_id] = new DuplicatedGeometry(element_id, duplicate_of, needs_rotate, angle, rotate_origin, rotate_axis, offset, original_angle, rotate_original_origin, rotate_original_axis);
                                }
                            }




                        }
                    }
                }
                catch (Exception e)
                {
                    log.fatal(log.eApp.vList, e.Message, true);
                }

            }

            // this initializes the order table for our ordering checks comparing displayed lines with these triangles
            using (SQLiteCommand c = new SQLiteCommand(table.vListPojectSqlConnection))
            {


                c.CommandText = "\r\n                    SELECT tl.line_name||'.'||tp.piece_name as name,\r\n                           tp.element_id as id,\r\n                           tp.line_gid,\r\n                           tp.piece_id,\r\n                           tl.id + 1000 as index_id,\r\n                           tp.length as detail_length,\r\n                           tp.diameter_id\r\n                    FROM ThreadLines tl\r\n                    JOIN ThreadPieces tp ON tl.gid = tp.line_gid\r\n                    WHERE tl.deleted_at IS NULL AND tp.deleted_at IS NULL\r\n                    UNION ALL\r\n                    SELECT wl.line_name||'.'||wp.piece_name as name,\r\n                           wp.element_id as id,\r\n                           wp.line_gid,\r\n                           wp.piece_id,\r\n                           wl.id as index_id,\r\n                           IFNULL((SELECT MAX(wo.run_length)\r\n                                   FROM WeldOutlets wo\r\n                                   WHERE wo.weld_piece_gid = wp.gid\r\n                                     AND wo.deleted_at IS NULL), wp.length) as detail_length,\r\n                           wp.diameter_id\r\n                    FROM WeldLines wl\r\n                    JOIN WeldPieces wp ON wl.gid = wp.line_gid\r\n                    WHERE wl.deleted_at IS NULL AND wp.deleted_at IS NULL\r\n                    ORDER BY index_id,line_gid,piece_id ASC;\r\n                ";
                try
                {
                    SQLiteDataReader sdr = c.ExecuteReader();



                    DataTable dtSqlQuery = new DataTable();
                    dtSqlQuery.Load(sdr);

                    // this iterates through the list of line pieces, bracketing the order of each
                    string currentLine = "start";
                    // -1 means there is no previous piece in the current line; the checks below
                    // only link ids greater than 0.
                    long lastId = -1;
                    int cnt = 0;
                    foreach (DataRow dr in dtSqlQuery.Rows)
                    {
                        long id = (long)dr["id"];
                        // line_gid is read as a string and only compared with the previous row's
                        // value to detect a new line.
                        string lineName = (string)dr["line_gid"];
                        labels[id] = (string)dr["name"];
                        // A null diameter becomes 0, which leaves Diameter as an empty string
                        // instead of calling table.sizes.getName.
                        long diameterId = dr["diameter_id"] == DBNull.Value ? 0 : (long)dr["diameter_id"];
                        lineDetails[id] = new Design3DLineDetail()
                        {
                            ElementId = id,
                            Name = (string)dr["name"],
                            Length = nullableDouble(dr["detail_length"]),
                            Diameter = diameterId > 0 ? table.sizes.getName(diameterId) : ""
                        };
                        // Every piece gets a fresh LineOrder, so a repeated element id loses the
                        // links made for its earlier row.
                        order[id] = new LineOrder();

                        // The first row of a new line closes the previous line.
                        if (currentLine != lineName)
                        {
                            currentLine = lineName;

                            //single takeoff case
                            if (cnt == 0 && lastId>0)
                            {
                                // cnt counts links made in the previous line, so 0 with a valid
                                // lastId means that line had exactly one piece.
                                order[lastId].Single = true;
                            }
                            cnt = 0;

                            // Clears lastId so the first piece of the new line is not linked to
                            // the last piece of the previous line.
                            lastId = -1;
                        }
                        else
                        {
                            if (lastId > 0)
                            {
                                // Before points to the following piece and After to the preceding
                                // one. For rows 10 and 11 in line A followed by 20 in line B:
                                // 10.Before=11 and 11.After=10, cnt becomes 1 so line A is not
                                // single, and after the loop 20 is marked Single.
                                order[lastId].Before = id;
                                order[id].After = lastId;
                                cnt += 1;
                            }
                        }
                        lastId = id;

                    }

                    //for last item added have to see if its a single
                    if (cnt == 0 && lastId > 0 && order.ContainsKey(lastId))
                    {
                        // ContainsKey guards the case where no row was read, though lastId is also
                        // -1 then.
                        order[lastId].Single = true;
                    }
                }
                catch (Exception e)
                {
                    log.fatal(log.eApp.vList, e.Message, true);
                }

            }
            // Must run last, because outlets attach only to entries already in lineDetails.
            readOutletDetails();
        }

        /// <summary>
        /// Loads the weld outlets of non-deleted pieces and lines in line, piece and outlet order,
        /// and appends them to the matching line detail. The LEFT JOINs keep an outlet when its
        /// part, component or subcategory is missing. Names are fetched both through the component
        /// part and through the outlet's direct component.
        /// </summary>
        private void readOutletDetails()
        {
            using (SQLiteCommand c = new SQLiteCommand(table.vListPojectSqlConnection))
            {
                c.CommandText = @"
                    SELECT wp.element_id as pipe_element_id,
                           wo.outlet_id,
                           wo.component_gid,
                           wo.run_length,
                           wo.center_length,
                           cp.name as fitting_size,
                           c.name as part_component_name,
                           s.short_name as part_subcategory_name,
                           cx.name as direct_component_name,
                           sx.short_name as direct_subcategory_name
                    FROM WeldOutlets wo
                    JOIN WeldPieces wp ON wp.gid = wo.weld_piece_gid
                    JOIN WeldLines wl ON wl.gid = wp.line_gid
                    LEFT JOIN components_parts cp ON cp.gid = wo.component_part_gid
                    LEFT JOIN components c ON c.gid = cp.component_gid
                    LEFT JOIN subcategory s ON s.gid = c.subcategory_gid
                    LEFT JOIN components cx ON cx.gid = wo.component_gid
                    LEFT JOIN subcategory sx ON sx.gid = cx.subcategory_gid
                    WHERE wo.deleted_at IS NULL
                      AND wp.deleted_at IS NULL
                      AND wl.deleted_at IS NULL
                    ORDER BY wl.id, wp.piece_id, wo.outlet_id;";

                try
                {
                    SQLiteDataReader sdr = c.ExecuteReader();
                    DataTable dtSqlQuery = new DataTable();
                    dtSqlQuery.Load(sdr);

                    foreach (DataRow dr in dtSqlQuery.Rows)
                    {
                        long pipeElementId = (long)dr["pipe_element_id"];
                        // Outlets whose piece has no line detail are skipped silently.
                        if (!lineDetails.TryGetValue(pipeElementId, out var detail))
                        {
                            continue;
                        }

                        detail.Outlets.Add(new Design3DOutletDetail()
                        {
                            OutletId = (long)dr["outlet_id"],
                            Description = outletDescription(dr),
                            Size = valueOrEmpty(dr["fitting_size"]),
                            RunLength = nullableDouble(dr["run_length"]),
                            CenterLength = nullableDouble(dr["center_length"])
                        });
                    }
                }
                catch (Exception e)
                {
                    log.fatal(log.eApp.vList, e.Message, true);
                }
            }
        }

        /// <summary>
        /// Builds the outlet's display text. Configured "no fitting" and "do not fab" component
        /// gids map to fixed labels. Otherwise the part's component name is preferred over the
        /// direct component, and the result is prefixed with the subcategory when one exists, for
        /// example ABC and X1 give ABC-X1.
        /// </summary>
        private static string outletDescription(DataRow dr)
        {
            string componentGid = valueOrEmpty(dr["component_gid"]);
            // Both configured variants of each marker are checked.
            if (componentGid == configNameSpace.config_vList.ODINoFitting ||
                componentGid == configNameSpace.config_vList.OINoFitting)
            {
                return configNameSpace.config_vList.NoFitting;
            }

            if (componentGid == configNameSpace.config_vList.OIDoNotFab ||
                componentGid == configNameSpace.config_vList.ODIDoNotFab)
            {
                return configNameSpace.config_vList.DoNotFab;
            }

            string componentName = valueOrEmpty(dr["part_component_name"]);
            string subcategory = valueOrEmpty(dr["part_subcategory_name"]);
            // The direct route replaces both names together, even when the part route had a
            // subcategory; if both routes are empty the result is "".
            if (componentName.Length == 0)
            {
                componentName = valueOrEmpty(dr["direct_component_name"]);
                subcategory = valueOrEmpty(dr["direct_subcategory_name"]);
            }

            if (subcategory.Length > 0)
            {
                return $"{subcategory}-{componentName}";
            }

            return componentName;
        }

        /// <summary>
        /// Turns null or DBNull into "" and anything else into its ToString() text.
        /// </summary>
        private static string valueOrEmpty(object value)
        {
            return value == null || value == DBNull.Value ? "" : value.ToString();
        }

        /// <summary>
        /// Returns null for null or DBNull, so a missing length stays distinct from 0. Other values
        /// are converted with invariant culture, so text such as "2.5" parses with a period.
        /// </summary>
        private static double? nullableDouble(object value)
        {
            if (value == null || value == DBNull.Value)
            {
                return null;
            }

            return Convert.ToDouble(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Checks only the element table; triangle or duplicate rows alone do not count.
        /// </summary>
        public bool isEmpty()
        {
            return SqlUtils.IsEmpty("vikingRevitGeometryElements");
        }

        /// <summary>
        /// Drops and recreates all three tables, erasing every stored row. The column order defined
        /// here is the order that the positional inserts in bulkInsert and insert(eg) rely on. No
        /// keys or indexes are declared, so repeated element_id rows are possible and bulkInsert
        /// deletes old rows itself.
        /// </summary>
        public void create()
        {
            using (SQLiteCommand c = new SQLiteCommand(table.vListPojectSqlConnection))
            {
                c.CommandText = "DROP TABLE IF EXISTS vikingRevitGeometry;";
                c.CommandText += "CREATE TABLE IF NOT EXISTS vikingRevitGeometry (" +
                    "element_id LONG, X0 DOUBLE, Y0 DOUBLE, Z0 DOUBLE,  " +
                    "X1 DOUBLE, Y1 DOUBLE, Z1 DOUBLE, X2 DOUBLE, Y2 DOUBLE, Z2 DOUBLE);";
                c.ExecuteNonQuery();
            }
            using (SQLiteCommand c = new SQLiteCommand(table.vListPojectSqlConnection))
            {
                c.CommandText = "DROP TABLE IF EXISTS vikingRevitGeometryElements;";
                c.CommandText += "CREATE TABLE IF NOT EXISTS vikingRevitGeometryElements (" +
                    "element_id LONG, family_name TEXT, family_type TEXT, family_category LONG, fitting_type LONG);";
                c.ExecuteNonQuery();
            }
            using (SQLiteCommand c = new SQLiteCommand(table.vListPojectSqlConnection))
            {
                c.CommandText = "DROP TABLE IF EXISTS vikingRevitGeometryDuplicates;";
                // needs_rotate is INTEGER so the 1 or 0 written by the insert paths reads back as
                // a long.
                c.CommandText += "CREATE TABLE IF NOT EXISTS vikingRevitGeometryDuplicates (" +
                    "element_id LONG, duplicate_of LONG, needs_rotate INTEGER, angle DOUBLE, original_angle DOUBLE,\r\n" +
                    "                                            rotate_original_origin_x DOUBLE, rotate_original_origin_y DOUBLE, rotate_original_origin_z DOUBLE,\r\n" +
                    "                                            rotate_original_axis_x DOUBLE, rotate_original_axis_y DOUBLE, rotate_original_axis_z DOUBLE,\r\n" +
                    "                                            rotate_origin_x DOUBLE, rotate_origin_y DOUBLE, rotate_origin_z DOUBLE,\r\n" +
                    "                                            rotate_axis_x DOUBLE, rotate_axis_y DOUBLE, rotate_axis_z DOUBLE,\r\n" +
                    "                                            offset_x DOUBLE, offset_y DOUBLE, offset_z DOUBLE);";
                c.ExecuteNonQuery();
            }
        }

    }
}
