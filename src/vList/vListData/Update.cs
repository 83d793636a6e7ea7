/*
 * Turns edits to project tables into SQL text. For most edits it records a forward and an undo
 * statement with UtilityFunctions.manager.insert, under UnDo.CurrentTab and a transaction id,
 * before running the forward statement through SqlUtils.executeScalar. Bulk changes first collect
 * the gids of affected rows so the undo can target exactly those rows. Deletes are soft:
 * cascadeDeleteProject stamps deleted_at on a parent and its child rows with one shared stamp, and
 * commitSoftDeletes later removes stamped rows for good. Listeners learn of some changes through
 * propertyChangedEvent; escapeText and inClause quote values for the generated SQL.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SQLite;
using System.Data;
using System.Windows.Forms;
using System.Globalization;
using BelsaVia;
using Newtonsoft.Json;
using FenmeRia;
using System.Runtime.CompilerServices;
using System.Data.Common;
using configNameSpace;

namespace vListData
{
    class Update
    {
        public delegate void propertyChangedDelegate(string tableName, string columnName, object newValue);
        /// <summary>
        /// Raised by saveNowComponent, saveNowProject and cascadeDeleteProject with the table, the
        /// column and the new value.
        /// </summary>
        public static event propertyChangedDelegate propertyChangedEvent;

        /// <summary>
        /// where is appended right after the closing quote, so it must start with a space, e.g. "
        /// where gid='x'". The version stamp uses DateTime.Now.ToString(), whose format depends on
        /// the current culture.
        /// </summary>
        public static void saveNowComponent(string tableName, string column, object value, string where = "", bool updateComponents = false)
        {
            string updates = "; update version set 'components' = '" + DateTime.Now.ToString() + "';";
            updates += "update " + tableName +
                " set " + column + "='" + ComponentCommon.fixText(string.Format(CultureInfo.InvariantCulture, "{0}", value)) + "'" +
                where;
            // Without updateComponents nothing is written, yet the event below still fires. With
            // it, the combined text goes to SqlUtils.execute, which runs it on every connection.
            if (updateComponents)
            {
                SqlUtils.execute(updates);
            }
            if (propertyChangedEvent != null)
                propertyChangedEvent(tableName, column, value);
        }

        public static void saveNowProject(string tableName, string column, object value, string where = "" ,string transactionId = "")
        {
            // Reads the current value with the same where. If where matches several rows, only the
            // first row's value is compared and kept for undo.
            object oldValue = SqlUtils.executeScalar("select " + column + " from " + tableName + " " + where);
            if (value == null && oldValue == null)
                return;
            // object.Equals needs matching types: a boxed int 5 and a long 5 read from SQLite are
            // not equal, so the update still runs.
            if (object.Equals(value, oldValue))
                return;
            // A null value formats as an empty string, so it is stored as ''.
            string updateString = "update " + tableName +
                " set " + column + "='" + ComponentCommon.fixText(string.Format(CultureInfo.InvariantCulture, "{0}", value)) + "' " +
                where + ";";
            string updateStringUndo = "update " + tableName +
                " set " + column + "='" + ComponentCommon.fixText(string.Format(CultureInfo.InvariantCulture, "{0}", oldValue)) + "' " +
                where + ";";
            // The pair is recorded before the update runs; the undo writes oldValue back,
            // formatted the same way.
            UtilityFunctions.manager.insert("Update", tableName,UnDo.CurrentTab, updateString, updateStringUndo, transactionId);
            // Rebuilds the same text as updateString and runs it on the first connection only.
            SqlUtils.executeScalar("update " + tableName +
            " set " + column + "='" + ComponentCommon.fixText(string.Format(CultureInfo.InvariantCulture, "{0}", value)) + "' " +
            where + ";");
            if (propertyChangedEvent != null)
                propertyChangedEvent(tableName, column, value);
        }

        public static void bulkChangeProject(string tableName, string column, object oldValue, string column2, object oldValue2, 
            object newValue, string transactionId = "")
        {
            // == on object compares references, so equal boxed values or separately built equal
            // strings pass this check, and the update then rewrites rows with the same value.
            if (oldValue == newValue)
                return;
            // Only live rows (deleted_at null) holding the old value are collected, and the undo
            // later targets exactly these gids.
            string gidStatement = "select gid from " + tableName + " "+ 
                " where deleted_at is null and  " + column + "='" + SqlUtils.fixText(oldValue?.ToString()) + "'";
            // An empty column2 means the rows are filtered on column alone.
            if (column2!="")
            {
                gidStatement+= " and " + column2 + " = '" + SqlUtils.fixText(oldValue2?.ToString()) + "'";
            }
            var gidData = SqlUtils.read(gidStatement).AsEnumerable();
            List<string> gidList = gidData.Select(p => p.Field<string>("gid")).ToList();
            // For example, gids a and b give ('a','b'), while no matches give ('').
            string gids = inClause(gidList);
            string updateString = "update " + tableName + 
                " set " + column + "='" + ComponentCommon.fixText(string.Format(CultureInfo.InvariantCulture, "{0}", newValue)) + "' " + 
                "where gid in " + gids + "; ";
            // The undo puts oldValue back only on the collected gids, so rows that already held
            // newValue before the change keep it.
            string updateStringUndo = "update " + tableName + 
                " set " + column + "='" + SqlUtils.fixText(oldValue?.ToString()) + "' " + 
                "where gid in " + gids + "; ";
            UtilityFunctions.manager.insert("bulkChange", tableName, UnDo.CurrentTab, updateString, updateStringUndo, transactionId);
            SqlUtils.executeScalar(updateString);
        }

        /// <param name="makeOn">0:Start 1:End</param>
        public static void bulkChangeComponentPartProject(string tableName, string oldComponentPartGid,
            string newComponentPartGid, string makeOn = "", string transactionId = null)
        {
            // makeOn must be non-empty: only its first character is compared, and Substring(0,1)
            // throws on the default empty string.
            if (oldComponentPartGid == newComponentPartGid)
                return;
            // currently you can only update fittings in one piece at a time
            // so it is ok to update all the fittings that match onStart true/false.
            string partGidStatement = "select gid from " + tableName + " where deleted_at is null and component_part_gid='" + escapeText(oldComponentPartGid) +
                "' and make_on='" + escapeText(makeOn.Substring(0,1)) + "'; ";
            // Captures the matching gids before the update so the undo can restore only these
            // rows.
            string partGids = inClause(SqlUtils.read(partGidStatement).AsEnumerable().Select(p => p.Field<string>("gid")).ToList());
            // The forward update reapplies the same filters instead of using the gid list; at this
            // point both select the same rows.
            string update = "update " + tableName + " set component_part_gid ='" + escapeText(newComponentPartGid) + "' " +
                "where deleted_at is null and component_part_gid='" + escapeText(oldComponentPartGid) + 
                "' and make_on='" + escapeText(makeOn.Substring(0,1)) + "'; ";
            string updateUndo = "update " + tableName + " set component_part_gid  = '" + escapeText(oldComponentPartGid) + "' " +
                "where gid in " + partGids + "; ";
            UtilityFunctions.manager.insert("bulkChange", tableName, UnDo.CurrentTab, update, updateUndo, transactionId);
            SqlUtils.executeScalar(update);
        }

        public static void bulkChangeProjectComponent(string tableName, string column, object oldValue, object newValue, 
            string transactionId = "")
        {
            // Reference comparison, as in bulkChangeProject.
            if (oldValue == newValue)
                return;
            // oldValue must not be null, since ToString is called on it.
            string newValueStr = ComponentCommon.fixText(string.Format(CultureInfo.InvariantCulture, "{0}", newValue));
            string oldValueStr = oldValue.ToString();
            string gidStatement = "select gid from " + tableName + " " +
                " where deleted_at is null and  " + column + "='" + SqlUtils.fixText(oldValueStr) + "'";
            var gidData = SqlUtils.read(gidStatement).AsEnumerable();
            List<string> gidList = gidData.Select(p => p.Field<string>("gid")).ToList();
            string gids = inClause(gidList);
            List<string> alreadyExist = new List<string>();
            int countFittingsChanged = 0;
            // Fetches each collected row's current part sizes d1 to d4 and its component type, so
            // that a part of the new component with the same sizes can be found.
            gidStatement = @"select cp.gid as component_part_gid,cp.d1,cp.d2,cp.d3,cp.d4, t.gid as line_gid, c.component_type
                    from components_parts cp
                    join components c on c.gid=cp.component_gid
                    join " + tableName + @" t on t.component_part_gid = cp.gid
                    where t.gid in "+gids+";";
            foreach (DataRow row in SqlUtils.read(gidStatement).Rows)
            {
                string selectComponentPartGidOld = row["component_part_gid"].ToString();
                string lineGid = row["line_gid"].ToString();
                long d1 = (long)row["d1"];
                long d2 =(long)row["d2"];
                long d3 = (long)row["d3"];
                long d4 = (long)row["d4"];
                // For MechTee components d3 is matched as 0, so the new part must have d3 = 0.
                if ((long)row["component_type"] == (long)Components.eComponentType.MechTee)
                {
                    d3 = 0;
                }
                // The size values are compared as quoted text, and the first matching part is
                // taken.
                string selectCpGid = @"select cp.gid from components_parts cp
                    where cp.component_gid='" + newValueStr + "' and cp.d1='" + d1 + "' and d2='" + d2 + "' and d3='" + d3 + "' and d4='" + d4 + "'";
                object selectCpGidValue = SqlUtils.executeScalar(selectCpGid);
                // When no part of the new component has these sizes, the row is left unchanged
                // and, if a label can be found, listed for the user.
                if (selectCpGidValue == null)
                {
                    // this fitting does not exist, get piece and id to display to user and do not convert
                    selectCpGid = "";
                    // Labels are line_name.piece_id, e.g. line L1 with piece 3 gives L1.3; weld
                    // outlets take the label of their piece and line. Table names outside these
                    // three get no label query.
                    switch(tableName)
                    {
                        case "ThreadPieces":
                            selectCpGid = "select line_name||'.'||p.piece_id from threadLines l join threadPieces p on l.gid=p.line_gid where p.deleted_at is null and p.gid='" + escapeText(lineGid) + "'";
                            break;
                        case "ISPDropPieces":
                            selectCpGid = "select line_name||'.'||p.piece_id from ispdroplines l join ispdroppieces p on l.gid=p.line_gid where p.deleted_at is null and p.gid='" + escapeText(lineGid) + "'";
                            break;
                        case "WeldOutLets":
                            selectCpGid = "select line_name||'.'||p.piece_id from weldlines l join weldpieces p on p.line_gid=l.gid join weldoutlets o on o.weld_piece_gid=p.gid where o.deleted_at is null and o.gid='" + escapeText(lineGid) + "'";
                            break;
                    }
                    object lineName = SqlUtils.executeScalar(selectCpGid);
                    if (lineName!=null)
                        alreadyExist.Add(lineName.ToString());
                    // The row is skipped whether or not a label was found.
                    continue;
                }
                string selectComponentPartGidNew = selectCpGidValue.ToString();
                string updateString = "update " + tableName +
                    " set component_gid='" + newValueStr + "' , component_part_gid='" + escapeText(selectComponentPartGidNew) +
                    "' where gid='" + escapeText(lineGid) + "'; ";
                // this sets the detail to old gid so that ux steps and dets still work on undo.
                string updateStringUndo = "update " + tableName +
                    " set component_gid='" + escapeText(oldValueStr) + "' , component_part_gid='" + escapeText(selectComponentPartGidOld) +
                    "' where gid='" + escapeText(lineGid) + "'; ";
                // Each converted row gets its own undo pair under the same transactionId.
                UtilityFunctions.manager.insert("bulkChange", tableName, UnDo.CurrentTab, updateString, updateStringUndo, transactionId);
                SqlUtils.executeScalar(updateString);
                countFittingsChanged++;
            }
            // For example, 2 changed and 1 skipped gives "Fittings changed:2", then "Fittings
            // unchanged:1" and " See lines: L1.3" on new lines. The message is shown even when
            // nothing matched.
            string displayMsg = "Fittings changed:" + countFittingsChanged.ToString();
            if (alreadyExist.Count != 0)
            {
                displayMsg = displayMsg +
                    "\nFittings unchanged:" + alreadyExist.Count().ToString();
                displayMsg = displayMsg +
                    "\n See lines: " + string.Join(", ", alreadyExist);
            }
            MsgBox.Show(displayMsg, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Blanks component_part_gid on live rows that use both the given component and the given
        /// part; the undo restores the part gid on those same rows.
        /// </summary>
        public static void bulkChangeClearComponentPartProject(string tableName, string oldComponent, string componentPartGid,
            string transactionId = null)
        {
            string gidStatement = "select gid from " + tableName + " where deleted_at is null and component_gid='" + escapeText(oldComponent) + "' " +
                "and component_part_gid='" + escapeText(componentPartGid) + "';";
            var gidData = SqlUtils.read(gidStatement).AsEnumerable();
            List<string> gidList = gidData.Select(p => p.Field<string>("gid")).ToList();
            string gids = inClause(gidList);
            string updateString = " update " + tableName + " set component_part_gid='' where gid in " + gids + "; ";
            string updateStringUndo = " update " + tableName + "  set component_part_gid='" + escapeText(componentPartGid) + "' where gid in " + gids + "; ";
            UtilityFunctions.manager.insert("bulkChange", tableName, UnDo.CurrentTab, updateString, updateStringUndo, transactionId);
            SqlUtils.executeScalar(updateString);
        }

        internal static void bulkChangePipeDiameterProject(string tableName, string oldDiameterId, string newDiameterId, string transactionId)
        {
            // Thread pieces are handled row by row below; any other table name falls through to
            // weld outlets.
            if (tableName == table.threadPieces.TableName)
            {
                string gidStatement = @"select tp.gid,tp.component_gid,tp.component_part_gid,tp.component_part_gid_start,tp.component_part_gid_second
 from " + tableName +
                " tp " +
                " where deleted_at is null and tp.diameter_id  = '" + escapeText(oldDiameterId) + "'; ";
                foreach (DataRow row in SqlUtils.read(gidStatement).Rows)
                {
                    string rowGid = row["gid"].ToString();
                    string component_gid = row["component_gid"].ToString();
                    string component_part_gid = row["component_part_gid"].ToString();
                    string component_parg_part_gid_start = row["component_part_gid_start"].ToString();
                    string component_part_gid_second = row["component_part_gid_second"].ToString();
                    // Maps the main part to the same component's part at the new diameter through
                    // table.componentParts.getComponentPartGid.
                    string newComponentPartGid = table.componentParts.getComponentPartGid(component_gid, component_part_gid, newDiameterId);
                    string updateString = "update " + tableName + " set component_part_gid='" + escapeText(newComponentPartGid) + "'";
                    string updateStringUndo = "update " + tableName + " set component_part_gid='" + escapeText(component_part_gid) + "'";
                    string newComponentPartGidStart = component_parg_part_gid_start;
                    // The start part is remapped only when its component can be found; otherwise
                    // its old gid is written back unchanged.
                    if (!string.IsNullOrEmpty(component_parg_part_gid_start))
                    {
                        //find the component from gid
                        string gidComponentPartStart = (string)SqlUtils.executeScalar("select component_gid from components_parts where gid='" + escapeText(component_parg_part_gid_start) + "'");
                        if (!string.IsNullOrEmpty(gidComponentPartStart))
                        {
                            //update to the new diameter id
                            newComponentPartGidStart = table.componentParts.getComponentPartGid(gidComponentPartStart, component_parg_part_gid_start, newDiameterId);
                        }
                        updateString += ", component_part_gid_start='" + escapeText(newComponentPartGidStart) + "'";
                        updateStringUndo += ", component_part_gid_start='" + escapeText(component_parg_part_gid_start) + "'";
                    }
                    string newComponentGidSecond = component_part_gid_second;
                    // The second part is remapped only when the main part's d1 equals its d2 and
                    // the second part's component is found; in every other case its old gid is
                    // written back unchanged.
                    if (!string.IsNullOrEmpty(component_part_gid_second))
                    {
                        //get the d1 and d2
                        DataTable componentPartDistance = SqlUtils.read("select  cp.d1, cp.d2 from components_parts cp where cp.gid='" + escapeText(component_part_gid) + "'");
                        if (componentPartDistance.Rows.Count > 0
                            &&  (long)componentPartDistance.Rows[0]["d1"] == (long)componentPartDistance.Rows[0]["d2"])
                        {
                            //find the component from gid
                            object valComponentGidSecond = SqlUtils.executeScalar("select cp.component_gid from components_parts cp where cp.gid='" + escapeText(component_part_gid_second) + "'");
                            if (valComponentGidSecond != null)
                            {
                                string gidComponent = valComponentGidSecond.ToString();
                                //update to the new diameter id
                                newComponentGidSecond = table.componentParts.getComponentPartGid(gidComponent, component_part_gid_second, newDiameterId);
                            }
                        }
                        updateString += ", component_part_gid_second='" + escapeText(newComponentGidSecond) + "'";
                        updateStringUndo += ", component_part_gid_second='" + escapeText(component_part_gid_second) + "'";
                    }
                    // Both statements end with the row gid, so each piece gets its own undo pair
                    // under the shared transactionId.
                    updateString += " where gid='" + escapeText(rowGid) + "';";
                    updateStringUndo += " where gid='" + escapeText(rowGid) + "';";
                    UtilityFunctions.manager.insert("bulkChange", tableName, UnDo.CurrentTab, updateString, updateStringUndo, transactionId);
                    SqlUtils.executeScalar(updateString);
                }
            }
            else
            {
                // Selects outlets on weld pieces of the old diameter. component_type comes from
                // left joins, so an outlet with no matching component has NULL there and the !=
                // tests exclude it, as they exclude types 3 and 4.
                string gidStatement = @"select wo.gid,wo.component_gid,wo.component_part_gid
 from " + table.weldOutlet.TableNameOutlets +
               @" wo 
 left join components_parts cp on cp.gid=component_part_gid 
 left join components c on c.gid=cp.component_gid 
 join '" + table.weldOutlet.TableName +
                @"' wp on wp.gid=wo.weld_piece_gid 
 where wp.diameter_id  = '" + escapeText(oldDiameterId) + @"'
 and component_type!='4' 
 and component_type!='3' ";
                // From here on, statements and undo records name the outlet table, not the table
                // passed in.
                tableName = table.weldOutlet.TableNameOutlets;
                foreach (DataRow row in SqlUtils.read(gidStatement).Rows)
                {
                    // The columns are read by position in select order: gid, component_gid,
                    // component_part_gid.
                    string rowGid = row[0].ToString();
                    string component_gid = row[1].ToString();
                    string component_part_gid = row[2].ToString();
                    string newComponentPartGid = table.componentParts.getComponentPartGid(component_gid, component_part_gid, newDiameterId);
                    string updateString = "update " + tableName + " set component_part_gid='" + escapeText(newComponentPartGid) + "' where gid='" + escapeText(rowGid) + "';";
                    string updateStringUndo = "update " + tableName + " set component_part_gid='" + escapeText(component_part_gid) + "' where gid='" + escapeText(rowGid) + "';";
                    UtilityFunctions.manager.insert("bulkChange", tableName, UnDo.CurrentTab, updateString, updateStringUndo, transactionId);
                    SqlUtils.executeScalar(updateString);
                }
            }
        }

        public static void cascadeDeleteProject(string tableName, List<string> listGids, string transactionId = "")
        {
            // A new Guid groups the parent update, the child updates and the length recalculation
            // below under one transaction id.
            if (string.IsNullOrEmpty(transactionId))
            {
                transactionId = Guid.NewGuid().ToString();
            }
            string gids = inClause(listGids);
            string where = "where gid in " + gids;
            // One stamp string is shared by the parent and child statements. The child undo clears
            // deleted_at only where it equals this stamp, so children deleted earlier with another
            // stamp stay deleted.
            string stamp = DateTime.Now.ToString();
            string updateString = "update " + tableName + " set deleted_at='" + stamp + "' " + where + ";";
            string updateStringUndo = "update " + tableName + " set deleted_at=null " + where + ";";
            // Tables not listed here get no child statements, so only their own rows are stamped.
            switch (tableName)
            {
                case "ThreadLines":
                    updateString += processPiecesSubTableDo("ThreadPieces", gids, stamp);
                    updateStringUndo += processPiecesSubTableUnDo("ThreadPieces", gids, stamp);
                    break;
                case "WeldLines":
                    updateString += processPiecesSubTableDo("WeldPieces", gids, stamp);
                    updateStringUndo += processPiecesSubTableUnDo("WeldPieces", gids, stamp);
                    // For weld lines, outlets are found through the line_gid of their pieces.
                    updateString += processOutletsSubTableDo(gids, stamp);
                    updateStringUndo += processOutletsSubTableUnDo(gids, stamp);
                    break;
                case "WeldPieces":
                    // For weld pieces, the same helper matches on the pieces' own gid.
                    updateString += processOutletsSubTableDo(gids, stamp);
                    updateStringUndo += processOutletsSubTableUnDo(gids, stamp);
                    break;
                case "ISPDropLines":
                    updateString += processPiecesSubTableDo("ISPDropPieces", gids, stamp);
                    updateStringUndo += processPiecesSubTableUnDo("ISPDropPieces", gids, stamp);
                    break;
                case "HangerLines":
                    updateString += processPiecesSubTableDo("HangerParts", gids, stamp, "hanger_line_gid");
                    updateStringUndo += processPiecesSubTableUnDo("HangerParts", gids, stamp, "hanger_line_gid");
                    break;
            }
            UtilityFunctions.manager.insert("delete", tableName, UnDo.CurrentTab, updateString, updateStringUndo, transactionId);
            SqlUtils.executeScalar(updateString);
            // After the delete, lengths are recomputed: run lengths when InputByCenter is 1,
            // center lengths otherwise.
            if (table.project.InputByCenter == 1)
            {
                table.weldOutlet.setAllRunLengths(transactionId);
            }
            else
            {
                table.weldOutlet.setAllCenterLengths(transactionId);
            }
            // The event value is a new DateTime.Now string, which may differ from the stamp
            // written.
            if (propertyChangedEvent != null)
                propertyChangedEvent(tableName, "deleted_at", DateTime.Now.ToString());
        }

        /// <summary>
        /// The OR lets one helper serve weld lines (pieces whose line_gid is listed) and weld
        /// pieces (pieces whose own gid is listed); only outlets not yet deleted get the stamp.
        /// </summary>
        static string processOutletsSubTableDo(string gids, string stamp)
        {
            string where = " where weld_piece_gid in (select gid from WeldPieces where ( line_gid in " + gids + " OR gid in " + gids + " ))";
            return "update WeldOutLets set deleted_at='" + stamp + "' " + where + " and deleted_at is null;";
        }

        /// <summary>
        /// Mirrors processOutletsSubTableDo but clears only outlets that carry this exact stamp.
        /// </summary>
        static string processOutletsSubTableUnDo(string gids, string stamp)
        {
            string where = " where weld_piece_gid in (select gid from WeldPieces where ( line_gid in " + gids + " OR gid in " + gids + " ))";
            return "update WeldOutLets set deleted_at=null " + where + " and deleted_at='" + stamp + "';";
        }

        /// <summary>
        /// column is the child's link to the parent: HangerParts use hanger_line_gid, the other
        /// child tables line_gid.
        /// </summary>
        static string processPiecesSubTableUnDo(string subTableName, string gids, string stamp, string column = "line_gid")
        {
            string where = " where " + column + " in " + gids + " ";
            return "update '" + subTableName + "' set deleted_at=null " + where + " and deleted_at='" + stamp + "';";
        }

        /// <summary>
        /// Stamps only children not already deleted, so their earlier stamps, which the undo relies
        /// on, are kept.
        /// </summary>
        static string processPiecesSubTableDo(string subTableName, string gids, string stamp, string column = "line_gid")
        {
            string where = " where  " + column + " in " + gids + " ";
            return "update '" + subTableName + "' set deleted_at='" + stamp + "' " + where + " and deleted_at is null;";
        }

        internal static void commitSoftDeletes()
        {
            // Returns without purging when the weld line table is not set.
            if (table.weldLines == null) return;
            List<string> tableNames = new List<string>();
            tableNames.Add(table.weldLines.TableName);
            tableNames.Add(table.weldOutlet.TableName);
            tableNames.Add(table.weldOutlet.TableNameOutlets);
            tableNames.Add(table.threadLines.TableName);
            tableNames.Add(table.threadPieces.TableName);
            tableNames.Add(table.ispDropLines.TableName);
            tableNames.Add(table.ispDropPieces.TableName);
            tableNames.Add(table.hangers.TableName);
            tableNames.Add(table.hangers.TableNameParts);
            // All nine tables are purged by one transaction script passed as a single command
            // text. Nothing is recorded for undo, so soft-deleted rows cannot be restored
            // afterwards.
            string sql = "begin transaction;";
            foreach (string tblName in tableNames)
            {
                sql += "delete from " + tblName + " where deleted_at is not null;";
            }
            sql += "commit;";
            SqlUtils.executeScalar(sql);
        }

        internal static void bulkChangeLineName(string tableName, string column, string oldValue, string newValue, string transactionId)
        {
            if (oldValue == newValue)
                return;
            // Selects every row, deleted or not, whose column starts with oldValue, by comparing
            // the first oldValue.Length characters.
            string gidStatement = "select gid from " + tableName + " where substr(" + column + ",1," + oldValue.Length.ToString() + ")='" + oldValue.Replace("'", "''") + "'; ";
            var gidData = SqlUtils.read(gidStatement).AsEnumerable();
            List<string> gidList = gidData.Select(p => p.Field<string>("gid")).ToList();
            string gids = inClause(gidList);
            // Replaces the prefix and keeps the rest: with oldValue A and newValue B2, A.5 becomes
            // 'B2'||substr(col,2) = B2.5. The undo cuts newValue.Length characters instead, so
            // B2.5 becomes 'A'||substr(col,3) = A.5.
            string updateString = " update " + tableName + 
                " set " + column + "='" + newValue?.Replace("'", "''") + "'||substr(" + column+ "," + (oldValue.Length + 1).ToString()+" ) " +
                " where gid in " + gids + "; ";
            string updateStringUndo = " update " + tableName +
                " set " + column + "='" + oldValue.Replace("'", "''") + "'||substr(" + column + "," + (newValue.Length + 1).ToString() + " ) " +
                " where gid in " + gids + "; ";
            UtilityFunctions.manager.insert("bulkChange", tableName, UnDo.CurrentTab, updateString, updateStringUndo, transactionId);
            SqlUtils.executeScalar(updateString);
        }

        internal static void bulkChangHangerKit(List<string> hangerGidsToChange, string newValue)
        {
            // Each hanger is handled on its own, and no undo pair is recorded.
            foreach (string gid in hangerGidsToChange)
            {
                string where = " where hanger_line_gid='" + escapeText(gid) + "' ";
                string tableName = table.hangers.TableNameParts;
                // Before the parts are deleted, reads the D1 diameter (imperial_val from sizes2)
                // and the L1, T, TR1 and TR2 lengths from the hanger's live parts, using 0 for any
                // missing value; these feed insertParts below.
                object d1 = SqlUtils.executeScalar("select  imperial_val  from " + tableName + " join sizes2 s on s.id=diameter_id " + where + " and  d_code='D1' and deleted_at is null group by d_code ");
                double d1Value =  d1 == null ? 0 : (double)d1;
                object l1 = SqlUtils.executeScalar("select  length from " + tableName + where + "and  l_code='L1' and deleted_at is null group by l_code");
                double l1Value = l1 == null ? 0 : (double)l1;
                object t = SqlUtils.executeScalar("select  length  from " + tableName + where + "and  l_code='T' and deleted_at is null group by l_code");
                double tValue = t == null ? 0 : (double)t;
                object tr1 = SqlUtils.executeScalar("select length from " + tableName + where + "and  l_code='TR1' and deleted_at is null  group by l_code");
                double tr1Value = tr1 == null ? 0 : (double)tr1;
                object tr2 = SqlUtils.executeScalar("select  length from " + tableName + where + "and  l_code='TR2' and deleted_at is null group by l_code");
                double tr2Value = tr2 == null ? 0 : (double)tr2;
                // The kit change and the removal of every part of the hanger, live or
                // soft-deleted, run in one transaction.
                string statement = "begin transaction;" +
                    "update " + table.hangers.TableName + " set hanger_kit_gid='" + escapeText(newValue) + "' where gid='" + escapeText(gid) + "' and deleted_at is null; " +
                    @"delete from " + tableName + where + 
                    ";commit;";
                SqlUtils.executeScalar(statement);
                // Recreates the parts for the new kit from the measurements captured above.
                table.hangers.insertParts(gid, newValue, l1Value, d1Value, false,false,tValue, tr1Value, tr2Value);
            }
        }

        /// <summary>
        /// Doubles single quotes; unlike SqlUtils.fixText, it keeps null as null and does not trim.
        /// </summary>
        private static string escapeText(string value)
        {
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// For example, a and b'c give ('a','b''c'), and an empty sequence gives ('').
        /// </summary>
        internal static string inClause(IEnumerable<string> values)
        {
            return "('" + string.Join("','", values.Select(escapeText)) + "')";
        }
    }//EOF
}//EONS
