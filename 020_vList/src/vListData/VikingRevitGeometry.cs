/*
 * Stores Revit element geometry in three SQLite tables on the shared project connection, and loads
 * it back together with line, piece and outlet data. The writers (`insertElement`, both `insert`
 * overloads and `bulkInsert`) put three kinds of rows into the tables that `create()` drops and
 * rebuilds: element metadata, one row per mesh triangle, and transform records for elements that
 * copy another element's mesh. `read()` rebuilds every public dictionary in a fixed order. It
 * loads meshes first, then duplicates, which are kept only when their target mesh is already
 * loaded. Next it loads labels, line order and line details from the thread and weld tables, and
 * finally `readOutletDetails()` attaches outlets to those line details. Most database errors are
 * written with `log.fatal` and not rethrown, but `create()` has no handler.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Windows.Media.Media3D;
using BelsaVia;
using vList.Managers;

namespace vListData
{
    /// <summary>
    /// Holds the results of `read()` in five dictionaries keyed by Revit element id. The
    /// constructor leaves them all null, so callers must run `read()` before using any of them.
    /// </summary>
    public class VikingRevitGeometry
    {
        /// <summary>
        /// One `ExtractedGeometry` per element that has at least one triangle row, with triangles
        /// appended in the order the query returns them.
        /// </summary>
        public Dictionary<long, ExtractedGeometry> geometries;
        /// <summary>
        /// Transform records for elements drawn from another element's mesh. An entry exists only
        /// when the element named in `duplicate_of` is present in `geometries`.
        /// </summary>
        public Dictionary<long, DuplicatedGeometry> dupes;
        /// <summary>
        /// Text of the form `line_name.piece_name` per element id, for thread and weld pieces that
        /// are not deleted.
        /// </summary>
        public Dictionary<long, string> labels;
        /// <summary>
        /// Neighbour links between pieces of the same line, built from the sorted rows of the third
        /// query in `read()`.
        /// </summary>
        public Dictionary<long, LineOrder> order;
        /// <summary>
        /// Name, length, diameter text and outlet list per piece element id; `readOutletDetails()`
        /// fills the outlet lists.
        /// </summary>
        internal Dictionary<long, Design3DLineDetail> lineDetails;

        public VikingRevitGeometry()
        {
        }

        /// <summary>
        /// Writes a single row to the elements table using bound parameters. It does not delete
        /// first, so a second call for the same id adds a second row; only `bulkInsert` clears old
        /// rows before writing.
        /// </summary>
        public void insertElement(ExtractedGeometry eg)
        {
            try
            {
                using (var cmd = new SQLiteCommand(table.vListPojectSqlConnection))
                {
                    cmd.CommandText = @"INSERT INTO vikingRevitGeometryElements (element_id, family_name, family_type, family_category, fitting_type)
                                             VALUES (:element_id, :family_name, :family_type, :family_category, :fitting_type)";
                    cmd.Parameters.Add("element_id", DbType.Int64).Value = eg.Id;
                    // The `family_category` column receives `FamilyType` and `fitting_type`
                    // receives `FittingType`. `read()` reads them back from the same columns and
                    // passes them in that order to the `ExtractedGeometry` constructor.
                    cmd.Parameters.Add("family_category", DbType.Int64).Value = eg.FamilyType;
                    cmd.Parameters.Add("fitting_type", DbType.Int64).Value = eg.FittingType;
                    cmd.Parameters.Add("family_name", DbType.String).Value = eg.FamilyName;
                    cmd.Parameters.Add("family_type", DbType.String).Value = eg.FamilyTypeName;

                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                // The error is only logged, so `insert(dg, eg)` goes on to write the duplicate row
                // even when this element row failed.
                log.fatal(log.eApp.vListDesign3d, "geometry insertElement() error:" + ex.Message);
            }
        }
        /// <summary>
        /// Writes the element row and then one duplicate row, but no triangles: at read time the
        /// mesh comes from the element named by `DuplicateOf`.
        /// </summary>
        public void insert(DuplicatedGeometry dg, ExtractedGeometry eg)
        {
            insertElement(eg);

            try
            {
                using (var cmd = new SQLiteCommand(table.vListPojectSqlConnection))
                {
                    // Twenty columns and twenty named parameters correspond one to one: the ids,
                    // the flag, two angles, four groups of X/Y/Z, and the offset.
                    cmd.CommandText = @"INSERT INTO vikingRevitGeometryDuplicates(element_id, duplicate_of, needs_rotate, angle, original_angle,
                                            rotate_original_origin_x, rotate_original_origin_y, rotate_original_origin_z,
                                            rotate_original_axis_x, rotate_original_axis_y, rotate_original_axis_z,
                                            rotate_origin_x, rotate_origin_y, rotate_origin_z,
                                            rotate_axis_x, rotate_axis_y, rotate_axis_z,
                                            offset_x, offset_y, offset_z) VALUES
                                            (:element_id, :duplicate_of, :needs_rotate, :angle, :original_angle,
                                            :rotate_original_origin_x, :rotate_original_origin_y, :rotate_original_origin_z,
                                            :rotate_original_axis_x, :rotate_original_axis_y, :rotate_original_axis_z,
                                            :rotate_origin_x, :rotate_origin_y, :rotate_origin_z,
                                            :rotate_axis_x, :rotate_axis_y, :rotate_axis_z,
                                            :offset_x, :offset_y, :offset_z)";
                    cmd.Parameters.Add("element_id", DbType.Int64).Value = dg.Id;
                    cmd.Parameters.Add("duplicate_of", DbType.Int64).Value = dg.DuplicateOf;
                    // Written as a Boolean parameter; `read()` reads the column back as a long and
                    // treats any value above zero as true.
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
            catch (Exception ex)
            {
                log.fatal(log.eApp.vListDesign3d, "geometry insertDG() error:" + ex.Message);
            }
        }

        /// <summary>
        /// Doubles each single quote so that text fits inside the quoted literals that `bulkInsert`
        /// builds; for example, `Tee 1'` becomes `Tee 1''`. Null or empty input is returned
        /// unchanged, and a null then concatenates as nothing, so an empty text value `''` is
        /// stored.
        /// </summary>
        private string sanitize(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            return value.Replace("'", "''");
        }
        /// <summary>
        /// Rewrites many elements in one transaction, in two phases: first meshed elements with
        /// their triangles, then duplicated elements with their transforms. Each phase deletes
        /// existing rows for its ids before inserting, which keeps repeated runs from piling up
        /// rows in tables that have no keys. Every command uses the connection that opened the
        /// transaction.
        /// </summary>
        public void bulkInsert(ConcurrentBag<ExtractedGeometry> extractedGeometries, ConcurrentBag<SimpleDuplicatedGeometry> simpleDuplicatedGeometries)
        {
            // Both try blocks log their errors without rethrowing. A failure in the first one
            // rolls the transaction back; otherwise Commit below runs after both of them.
            using (var trans = table.vListPojectSqlConnection.BeginTransaction())
            {
                try
                {
                    // These lists collect ready-made value tuples so that each table is written
                    // with one multi-row INSERT instead of one statement per row.
                    var insertEGs = new List<string>();
                    var egValues = new List<string>();
                    var eIds = new List<long>();
                    foreach (var eg in extractedGeometries)
                    {
                        // Elements without triangles are skipped entirely in this phase. No
                        // element row is written for them, and their old rows are not deleted.
                        if (eg.MeshTriangles.Count > 0)
                        {
                            eIds.Add(eg.Id);
                            // The tuple follows the column order `create()` gives the elements
                            // table: id, family_name, family_type, family_category, fitting_type.
                            // Every value is quoted text, and the declared column types let SQLite
                            // store numeric-looking text as numbers.
                            var insertMesh = "('" + eg.Id.ToString() + "','" + sanitize(eg.FamilyName) + "','" + sanitize(eg.FamilyTypeName) + "','" + eg.FamilyType.ToString() + "','" + eg.FittingType.ToString() + "')";
                            insertEGs.Add(insertMesh);

                            // Each triangle becomes one row holding the element id followed by X,
                            // Y and Z of each point, matching columns X0 to Z2. Example: element 5
                            // with points (0,0,0), (1,0,0), (0,1,0) gives
                            // `('5','0','0','0','1','0','0','0','1','0')`.
                            var val = "('" + eg.Id.ToString();
                            foreach (var mt in eg.MeshTriangles)
                            {
                                var inner = val;
                                foreach (var point in mt.points)
                                {
                                    // Invariant culture writes the decimal point as `.`, so 1.5
                                    // becomes `1.5` on every machine culture and SQLite can read
                                    // it back as a number.
                                    inner += "','" + point.X.ToString(CultureInfo.InvariantCulture) + "','" + point.Y.ToString(CultureInfo.InvariantCulture) + "','" + point.Z.ToString(CultureInfo.InvariantCulture);
                                }

                                inner += "')";

                                egValues.Add(inner);
                            }
                        }
                    }

                    // delete old entries first
                    if (eIds.Count > 0)
                    {
                        // Old rows are removed from all three tables, so an element that now has
                        // its own mesh also loses any earlier duplicate record.
                        var tables = new List<string>();
                        tables.Add("vikingRevitGeometry");
                        tables.Add("vikingRevitGeometryDuplicates");
                        tables.Add("vikingRevitGeometryElements");

                        foreach (var t in tables)
                        {
                            using (var cmd = new SQLiteCommand(table.vListPojectSqlConnection))
                            {
                                // For ids 5 and 7 this runs `DELETE FROM vikingRevitGeometry WHERE
                                // element_id IN (5,7);`. The count check above keeps the IN list
                                // from being empty.
                                cmd.CommandText = $"DELETE FROM {t} WHERE element_id IN ({string.Join(",", eIds)});";
                                cmd.ExecuteNonQuery();
                            }
                        }
                    }

                    if (insertEGs.Count > 0)
                    {
                        using (var cmd = new SQLiteCommand(table.vListPojectSqlConnection))
                        {
                            // The INSERT lists no column names, so it relies on the column order
                            // set in `create()`.
                            cmd.CommandText = "insert into vikingRevitGeometryElements values ";
                            cmd.CommandText += string.Join(",", insertEGs);

                            cmd.ExecuteNonQuery();
                        }
                    }

                    if (egValues.Count > 0)
                    {
                        using (var cmd = new SQLiteCommand(table.vListPojectSqlConnection))
                        {
                            // All triangle rows of all elements go into this single statement, so
                            // its length grows with the total triangle count.
                            cmd.CommandText = "insert into vikingRevitGeometry values ";
                            cmd.CommandText += string.Join(",", egValues);

                            cmd.ExecuteNonQuery();
                        }
                    }                    
                }
                catch (Exception ex)
                {
                    log.fatal(log.eApp.vListDesign3d, "vikingRevitGeometryElements insert error:" + ex.Message);
                    // Rolling back undoes the deletes already run in this phase, and the return
                    // means the duplicate phase is never attempted.
                    trans.Rollback();
                    return;
                }

                // This phase applies no triangle check: every `SimpleDuplicatedGeometry` gets an
                // element row from its `eg` and a duplicate row from its `dg`.
                try
                {
                    var insertEGs = new List<string>();
                    var dgValues = new List<string>();
                    var dIds = new List<long>();
                    var deIds = new List<long>();
                    foreach (var sdg in simpleDuplicatedGeometries)
                    {
                        dIds.Add(sdg.dg.Id);
                        deIds.Add(sdg.eg.Id);
                        // Same tuple layout as the element rows in the first phase.
                        var insertMesh = "('" + sdg.eg.Id.ToString() + "','" + sanitize(sdg.eg.FamilyName) + "','" + sanitize(sdg.eg.FamilyTypeName) + "','" + sdg.eg.FamilyType.ToString() + "','" + sdg.eg.FittingType.ToString() + "')";
                        insertEGs.Add(insertMesh);

                        // Twenty values in the column order of the duplicates table, with
                        // `NeedsRotate` written as 1 or 0 and every double formatted with
                        // invariant culture.
                        var dgval = "('" + sdg.dg.Id.ToString() + "','" + sdg.dg.DuplicateOf.ToString() + "','" + (sdg.dg.NeedsRotate ? "1" : "0") + "','" + sdg.dg.Angle.ToString(CultureInfo.InvariantCulture) + "','" + sdg.dg.OriginalAngle.ToString(CultureInfo.InvariantCulture)
    + "','" + sdg.dg.RotateOriginalOrigin.X.ToString(CultureInfo.InvariantCulture) + "','" + sdg.dg.RotateOriginalOrigin.Y.ToString(CultureInfo.InvariantCulture) + "','" + sdg.dg.RotateOriginalOrigin.Z.ToString(CultureInfo.InvariantCulture)
    + "','" + sdg.dg.RotateOriginalAxis.X.ToString(CultureInfo.InvariantCulture) + "','" + sdg.dg.RotateOriginalAxis.Y.ToString(CultureInfo.InvariantCulture) + "','" + sdg.dg.RotateOriginalAxis.Z.ToString(CultureInfo.InvariantCulture)
    + "','" + sdg.dg.RotateOrigin.X.ToString(CultureInfo.InvariantCulture) + "','" + sdg.dg.RotateOrigin.Y.ToString(CultureInfo.InvariantCulture) + "','" + sdg.dg.RotateOrigin.Z.ToString(CultureInfo.InvariantCulture)
    + "','" + sdg.dg.RotateAxis.X.ToString(CultureInfo.InvariantCulture) + "','" + sdg.dg.RotateAxis.Y.ToString(CultureInfo.InvariantCulture) + "','" + sdg.dg.RotateAxis.Z.ToString(CultureInfo.InvariantCulture)
    + "','" + sdg.dg.Offset.X.ToString(CultureInfo.InvariantCulture) + "','" + sdg.dg.Offset.Y.ToString(CultureInfo.InvariantCulture) + "','" + sdg.dg.Offset.Z.ToString(CultureInfo.InvariantCulture) + "')";

                        dgValues.Add(dgval);
                    }

                    // Existing rows for the duplicate ids are removed before reinserting them.
                    if (dIds.Count > 0)
                    {
                        // Two DELETE statements share one command text. Duplicate rows are matched
                        // by `dg.Id`, element rows by `eg.Id`.
                        using (var cmd = new SQLiteCommand(table.vListPojectSqlConnection))
                        {
                            cmd.CommandText = $"DELETE FROM vikingRevitGeometryDuplicates WHERE element_id IN ({string.Join(",", dIds)});";
                            cmd.CommandText += $"DELETE FROM vikingRevitGeometryElements WHERE element_id IN ({string.Join(",", deIds)});";
                            cmd.ExecuteNonQuery();
                        }
                    }

                    if (dgValues.Count > 0)
                    {
                        using (var cmd = new SQLiteCommand(table.vListPojectSqlConnection))
                        {
                            // Duplicate rows are inserted before their element rows; both writes
                            // sit inside the same transaction, so the order does not matter for
                            // readers.
                            cmd.CommandText = "insert into vikingRevitGeometryDuplicates values ";
                            cmd.CommandText += string.Join(",", dgValues);

                            cmd.ExecuteNonQuery();
                        }
                    }

                    if (insertEGs.Count > 0)
                    {
                        using (var cmd = new SQLiteCommand(table.vListPojectSqlConnection))
                        {
                            cmd.CommandText = "insert into vikingRevitGeometryElements values ";
                            cmd.CommandText += string.Join(",", insertEGs);

                            cmd.ExecuteNonQuery();
                        }
                    }

                }
                catch (Exception ex)
                {
                    log.fatal(log.eApp.vListDesign3d, "vikingRevitGeometryDuplicates insert error:" + ex.Message);
                }
                trans.Commit();
            }
        }
        /// <summary>
        /// Single-element variant. It opens no transaction and deletes no old rows, so each call
        /// appends rows for the id.
        /// </summary>
        public void insert(ExtractedGeometry eg)
        {
            // Returning here also skips `insertElement`, so an element without triangles leaves no
            // row in either table.
            if (eg.MeshTriangles.Count == 0)
            {
                return;
            }

            insertElement(eg);
            
            // Builds one multi-row INSERT in the same per-triangle layout that `bulkInsert` uses.
            var newModel = "insert into vikingRevitGeometry values ";
            var values = new List<string>();
            var vals = "('" + eg.Id.ToString();
            foreach (var mt in eg.MeshTriangles)
            {
                var inner = vals;
                foreach (var point in mt.points)
                {
                    inner += "','" + point.X.ToString(CultureInfo.InvariantCulture) + "','" + point.Y.ToString(CultureInfo.InvariantCulture) + "','" + point.Z.ToString(CultureInfo.InvariantCulture);
                }

                inner += "')";

                values.Add(inner);
            }

            newModel += string.Join(",", values);
            newModel += ";";

            try
            {
                using (var newCmd = new SQLiteCommand(table.vListPojectSqlConnection))
                {
                    newCmd.CommandText = newModel;

                    newCmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                // If this statement fails, the element row already written by `insertElement`
                // remains without triangles, and the first query in `read()` will not return it.
                log.fatal(log.eApp.vListDesign3d, "vikingRevitGeometry insert error:" + ex.Message);
            }
        }
        /// <summary>
        /// Replaces all five dictionaries before querying. If any query fails, its dictionaries
        /// stay empty or partly filled, and the later steps still run.
        /// </summary>
        public void read()
        {
            geometries = new Dictionary<long, ExtractedGeometry>();
            dupes = new Dictionary<long, DuplicatedGeometry>();
            labels = new Dictionary<long, string>();
            order = new Dictionary<long, LineOrder>();
            lineDetails = new Dictionary<long, Design3DLineDetail>();
            string s;
            using (var cmd = new SQLiteCommand(table.vListPojectSqlConnection))
            {
                // The inner join returns one row per stored triangle. Elements that have no
                // triangle rows, and triangle rows with no element row, are not returned.
                cmd.CommandText = s = @"
                    SELECT vge.element_id, vge.family_name, vge.family_type, vge.family_category, vge.fitting_type, vg.X0, vg.Y0, vg.Z0, vg.X1, vg.Y1, vg.Z1, vg.X2, vg.Y2, vg.Z2
                    FROM vikingRevitGeometryElements vge 
                    JOIN vikingRevitGeometry vg ON vg.element_id = vge.element_id
                    ";

                try
                {
                    SQLiteDataReader reader = cmd.ExecuteReader();
                    DataTable dt = new DataTable();
                    dt.Load(reader);

                    if (dt.Rows.Count > 0)
                    {
                        foreach (DataRow dr in dt.Rows)
                        {
                            var eid = (long)dr["element_id"];
                            // The first row seen for an element creates its object; later rows for
                            // the same id only add triangles.
                            if (!geometries.ContainsKey(eid))
                            {
                                var fc = (long)dr["fitting_type"];
                                var ft = (long)dr["family_category"];
                                var fn = (string)dr["family_name"];
                                var ftn = (string)dr["family_type"];

                                geometries[eid] = new ExtractedGeometry(ft, fc, fn, ftn, eid);
                            }
                            // Coordinates are stored as doubles but narrowed to float here,
                            // because `AddTriangle` takes float values.
                            var x0 = (float)(double)dr["X0"];
                            var x1 = (float)(double)dr["X1"];
                            var x2 = (float)(double)dr["X2"];
                            var y0 = (float)(double)dr["Y0"];
                            var y1 = (float)(double)dr["Y1"];
                            var y2 = (float)(double)dr["Y2"];
                            var z0 = (float)(double)dr["Z0"];
                            var z1 = (float)(double)dr["Z1"];
                            var z2 = (float)(double)dr["Z2"];

                            geometries[eid].AddTriangle(x0,y0,z0,x1,y1,z1,x2,y2,z2);
                        }
                    }
                }
                catch (Exception ex)
                {
                    log.fatal(log.eApp.vListDesign3d, ex.Message);
                }
            }

            using (var cmd = new SQLiteCommand(table.vListPojectSqlConnection))
            {
                // Joining with the elements table drops duplicate rows that have no matching
                // element row.
                cmd.CommandText = s = @"
                    SELECT vd.element_id, duplicate_of, needs_rotate, angle, original_angle,
                                            rotate_original_origin_x, rotate_original_origin_y, rotate_original_origin_z,
                                            rotate_original_axis_x, rotate_original_axis_y, rotate_original_axis_z,
                                            rotate_origin_x, rotate_origin_y, rotate_origin_z,
                                            rotate_axis_x, rotate_axis_y, rotate_axis_z,
                                            offset_x, offset_y, offset_z
                    FROM vikingRevitGeometryElements vge 
                    JOIN vikingRevitGeometryDuplicates vd ON vd.element_id = vge.element_id
                    ";

                try
                {
                    SQLiteDataReader reader = cmd.ExecuteReader();
                    DataTable dt = new DataTable();
                    dt.Load(reader);

                    if (dt.Rows.Count > 0)
                    {
                        foreach (DataRow dr in dt.Rows)
                        {
                            var eid = (long)dr["element_id"];
                            // Only the first row for an element id is used, so extra duplicate
                            // rows for the same id are ignored.
                            if (!dupes.ContainsKey(eid))
                            {
                                var duplicateOf = (long)dr["duplicate_of"];
                                // The target mesh must already be in `geometries`. This is why the
                                // triangle query runs first; duplicates of elements without a
                                // loaded mesh are dropped.
                                if(geometries.ContainsKey(duplicateOf))
                                {
                                    // The column holds an integer whether it was written as a
                                    // Boolean parameter or as the text `'1'` / `'0'`, so it is
                                    // cast to long and compared with zero.
                                    var needsRotate = ((long)dr["needs_rotate"]) > 0;
                                    var angle = (double)dr["angle"];
                                    var origAngle = (double)dr["original_angle"];
                                    var orox = (double)dr["rotate_original_origin_x"];
                                    var oroy = (double)dr["rotate_original_origin_y"];
                                    var oroz = (double)dr["rotate_original_origin_z"];
                                    var rotateOriginalOrigin = new Point3D(orox, oroy, oroz);
                                    var roax = (double)dr["rotate_original_axis_x"];
                                    var roay = (double)dr["rotate_original_axis_y"];
                                    var roaz = (double)dr["rotate_original_axis_z"];
                                    var rotateOriginalAxis = new Vector3D(roax, roay, roaz);
                                    var rox = (double)dr["rotate_origin_x"];
                                    var roy = (double)dr["rotate_origin_y"];
                                    var roz = (double)dr["rotate_origin_z"];
                                    var rotateOrigin = new Point3D(rox, roy, roz);
                                    var raxx = (double)dr["rotate_axis_x"];
                                    var raxy = (double)dr["rotate_axis_y"];
                                    var raxz = (double)dr["rotate_axis_z"];
                                    var rotateAxis = new Vector3D(raxx, raxy, raxz);
                                    var offx = (double)dr["offset_x"];
                                    var offy = (double)dr["offset_y"];
                                    var offz = (double)dr["offset_z"];
                                    var offset = new Vector3D(offx, offy, offz);

                                    // The constructor takes its arguments in a different order
                                    // from the columns: the current rotation origin, axis and
                                    // offset come before the original angle, origin and axis.
                                    dupes[eid] = new DuplicatedGeometry(eid, duplicateOf, needsRotate, angle, rotateOrigin, rotateAxis, offset, origAngle, rotateOriginalOrigin, rotateOriginalAxis);
                                }                                
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    log.fatal(log.eApp.vListDesign3d, ex.Message);
                }
            }

            using (var cmd = new SQLiteCommand(table.vListPojectSqlConnection))
            {
                // Combines thread pieces and weld pieces, leaving out deleted rows. For weld
                // pieces, `detail_length` is the largest `run_length` of the piece's live outlets,
                // or the piece length when it has none. Thread line ids are raised by 1000 in
                // `index_id`, which is only the first sort key; the rows are then grouped by
                // `line_gid` and ordered by `piece_id`.
                cmd.CommandText = s = @"
                    SELECT tl.line_name||'.'||tp.piece_name as name,
                           tp.element_id as id,
                           tp.line_gid,
                           tp.piece_id,
                           tl.id + 1000 as index_id,
                           tp.length as detail_length,
                           tp.diameter_id
                    FROM ThreadLines tl
                    JOIN ThreadPieces tp ON tl.gid = tp.line_gid
                    WHERE tl.deleted_at IS NULL AND tp.deleted_at IS NULL
                    UNION ALL
                    SELECT wl.line_name||'.'||wp.piece_name as name,
                           wp.element_id as id,
                           wp.line_gid,
                           wp.piece_id,
                           wl.id as index_id,
                           IFNULL((SELECT MAX(wo.run_length)
                                   FROM WeldOutlets wo
                                   WHERE wo.weld_piece_gid = wp.gid
                                     AND wo.deleted_at IS NULL), wp.length) as detail_length,
                           wp.diameter_id
                    FROM WeldLines wl
                    JOIN WeldPieces wp ON wl.gid = wp.line_gid
                    WHERE wl.deleted_at IS NULL AND wp.deleted_at IS NULL
                    ORDER BY index_id,line_gid,piece_id ASC;
                ";

                try
                {
                    SQLiteDataReader reader = cmd.ExecuteReader();
                    DataTable dt = new DataTable();
                    dt.Load(reader);

                    // `prev` holds the current `line_gid`, `previousId` the last piece of that
                    // line, and `siblings` the number of links made within the line.
                    string prev = "start";
                    long previousId = -1;
                    int siblings = 0;
                    foreach (DataRow dr in dt.Rows)
                    {
                        var id = (long)dr["id"];
                        var line = (string)dr["line_gid"];
                        labels[id] = (string)dr["name"];
                        // A NULL `diameter_id` becomes 0, and any id not above zero produces an
                        // empty diameter text instead of a lookup in `table.sizes`.
                        var diameterId = dr["diameter_id"] == DBNull.Value ? 0 : (long)dr["diameter_id"];
                        lineDetails[id] = new Design3DLineDetail
                        {
                            ElementId = id,
                            Name = (string)dr["name"],
                            Length = nullableDouble(dr["detail_length"]),
                            Diameter = diameterId > 0 ? table.sizes.getName(diameterId) : ""
                        };

                        // A fresh `LineOrder` per row; a repeated element id replaces the earlier
                        // entry in every dictionary.
                        var lo = new LineOrder();
                        order[id] = lo;

                        // Trace: line A with pieces 10 and 11, then line B with piece 20. At 10
                        // the line changes, so state resets and `previousId` becomes 10. At 11 the
                        // line is the same, so `order[10].Before` becomes 11, `order[11].After`
                        // becomes 10, and `siblings` becomes 1. At 20 the line changes with
                        // `siblings` at 1, so no entry is marked single. After the loop, 20 is
                        // marked `Single`.
                        if (prev != line)
                        {
                            prev = line;
                            //only set as single if there are no other siblings
                            if (siblings == 0 && previousId > 0)
                            {
                                order[previousId].Single =  true;
                            }
                            
                            siblings = 0;
                            previousId = -1;
                        }
                        else
                        {
                            // Ids not above zero are never linked and never marked single, because
                            // `previousId` keeps them from counting as a previous piece.
                            if (previousId > 0)
                            {
                                // `Before` on the earlier piece holds the later piece's id, and
                                // `After` on the later piece holds the earlier one.
                                order[previousId].Before = id;
                                order[id].After = previousId;

                                siblings++;
                            }                           
                        }
                        
                        previousId = id;
                    }

                    //only set as single if there are no other siblings - this is the last child
                    if (siblings == 0 && previousId > 0 && order.ContainsKey(previousId))
                    {
                        // The loop marks a one-piece line only when the next line starts, so the
                        // last line in the results needs this separate check.
                        order[previousId].Single = true;
                    }
                }
                catch (Exception ex)
                {
                    // A NULL in `id`, `line_gid` or `name` makes a cast above throw. The remaining
                    // rows are then not read, but `readOutletDetails()` still runs.
                    log.fatal(log.eApp.vListDesign3d, ex.Message);
                }

            }

            // Must run after the loop above, because outlets are attached only to pieces already
            // in `lineDetails`.
            readOutletDetails();
        }
        /// <summary>
        /// Adds one `Design3DOutletDetail` per live weld outlet to the detail of its weld piece.
        /// The sort means each piece's outlets are appended in `outlet_id` order.
        /// </summary>
        private void readOutletDetails()
        {
            using (var cmd = new SQLiteCommand(table.vListPojectSqlConnection))
            {
                // The LEFT JOINs keep outlets that have no part or component; the component and
                // subcategory names then come back NULL and are turned into empty text below.
                cmd.CommandText = @"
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
                    SQLiteDataReader reader = cmd.ExecuteReader();
                    DataTable dt = new DataTable();
                    dt.Load(reader);

                    foreach (DataRow dr in dt.Rows)
                    {
                        var pipeElementId = (long)dr["pipe_element_id"];
                        // Outlets whose pipe element has no line detail are skipped, for example
                        // when the third query in `read()` failed before reaching that piece.
                        if (!lineDetails.TryGetValue(pipeElementId, out var detail))
                        {
                            continue;
                        }

                        detail.Outlets.Add(new Design3DOutletDetail
                        {
                            OutletId = (long)dr["outlet_id"],
                            Description = outletDescription(dr),
                            Size = valueOrEmpty(dr["fitting_size"]),
                            RunLength = nullableDouble(dr["run_length"]),
                            CenterLength = nullableDouble(dr["center_length"])
                        });
                    }
                }
                catch (Exception ex)
                {
                    log.fatal(log.eApp.vListDesign3d, ex.Message);
                }
            }
        }

        /// <summary>
        /// Builds the outlet's description text. Two pairs of configured component gids map to the
        /// configured no-fitting and do-not-fab texts. Otherwise the names come from the outlet's
        /// part, or from its direct component when the part yields no component name.
        /// </summary>
        private static string outletDescription(DataRow dr)
        {
            var componentGid = valueOrEmpty(dr["component_gid"]);
            if (componentGid == configNameSpace.config_vList.ODINoFitting || componentGid == configNameSpace.config_vList.OINoFitting)
            {
                return configNameSpace.config_vList.NoFitting;
            }

            if (componentGid == configNameSpace.config_vList.OIDoNotFab || componentGid == configNameSpace.config_vList.ODIDoNotFab)
            {
                return configNameSpace.config_vList.DoNotFab;
            }

            var component = valueOrEmpty(dr["part_component_name"]);
            var subcategory = valueOrEmpty(dr["part_subcategory_name"]);
            // An empty part component name (no part, or no component behind it) switches to the
            // component referenced directly by the outlet, together with that component's
            // subcategory.
            if (component.Length == 0)
            {
                component = valueOrEmpty(dr["direct_component_name"]);
                subcategory = valueOrEmpty(dr["direct_subcategory_name"]);
            }

            // Example: subcategory `S` and component `C` give `S-C`. An empty subcategory returns
            // just the component name, which may itself be empty.
            if (subcategory.Length > 0)
            {
                return subcategory + "-" + component;
            }

            return component;
        }

        /// <summary>
        /// NULL and DBNull both become an empty string, so string comparisons and `Length` checks
        /// never meet a null.
        /// </summary>
        private static string valueOrEmpty(object value)
        {
            return value == null || value == DBNull.Value ? "" : value.ToString();
        }

        private static double? nullableDouble(object value)
        {
            return value == null || value == DBNull.Value ? (double?)null : Convert.ToDouble(value, CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Passes only the elements table name to `SqlUtils.IsEmpty`; the triangle and duplicate
        /// tables are not checked here.
        /// </summary>
        public bool isEmpty()
        {
            return SqlUtils.IsEmpty("vikingRevitGeometryElements");
        }
        /// <summary>
        /// Drops and recreates all three tables, discarding any stored geometry. The tables have no
        /// keys or indexes, which is why `bulkInsert` deletes before inserting and `read()` keeps
        /// the first row per id. The positional INSERTs depend on the column order defined here.
        /// Errors are not caught and reach the caller.
        /// </summary>
        public void create()
        {
            using (var fnCmd = new SQLiteCommand(table.vListPojectSqlConnection))
            {
                fnCmd.CommandText = $"DROP TABLE IF EXISTS vikingRevitGeometry;";
                // After the DROP, `IF NOT EXISTS` always creates the table. The ten columns are
                // the element id and the nine coordinates of one triangle.
                fnCmd.CommandText += $"CREATE TABLE IF NOT EXISTS vikingRevitGeometry (element_id LONG, X0 DOUBLE, Y0 DOUBLE, Z0 DOUBLE,  X1 DOUBLE, Y1 DOUBLE, Z1 DOUBLE, X2 DOUBLE, Y2 DOUBLE, Z2 DOUBLE);";
                fnCmd.ExecuteNonQuery();
            }

            using (var fnCmd = new SQLiteCommand(table.vListPojectSqlConnection))
            {
                fnCmd.CommandText = $"DROP TABLE IF EXISTS vikingRevitGeometryElements;";
                fnCmd.CommandText += $"CREATE TABLE IF NOT EXISTS vikingRevitGeometryElements (element_id LONG, family_name TEXT, family_type TEXT, family_category LONG, fitting_type LONG);";
                fnCmd.ExecuteNonQuery();
            }

            using (var fnCmd = new SQLiteCommand(table.vListPojectSqlConnection))
            {
                fnCmd.CommandText = $"DROP TABLE IF EXISTS vikingRevitGeometryDuplicates;";
                // Twenty columns in the order `bulkInsert` uses for its positional duplicate rows.
                fnCmd.CommandText += $@"CREATE TABLE IF NOT EXISTS vikingRevitGeometryDuplicates (element_id LONG, duplicate_of LONG, needs_rotate INTEGER, angle DOUBLE, original_angle DOUBLE,
                                            rotate_original_origin_x DOUBLE, rotate_original_origin_y DOUBLE, rotate_original_origin_z DOUBLE,
                                            rotate_original_axis_x DOUBLE, rotate_original_axis_y DOUBLE, rotate_original_axis_z DOUBLE,
                                            rotate_origin_x DOUBLE, rotate_origin_y DOUBLE, rotate_origin_z DOUBLE,
                                            rotate_axis_x DOUBLE, rotate_axis_y DOUBLE, rotate_axis_z DOUBLE,
                                            offset_x DOUBLE, offset_y DOUBLE, offset_z DOUBLE);";
                fnCmd.ExecuteNonQuery();
            }
        }

    }
}
