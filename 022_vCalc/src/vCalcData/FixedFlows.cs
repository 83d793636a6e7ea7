/*
 * Keeps one table of fixed flows (node, flow, pressure) in step with the project SQLite database
 * and exposes one row at a time through typed properties. read() loads every row, joined to node
 * names, and converts flow and pressure in place with ConvertMetricImperial; save() applies the
 * reverse conversions before writing. The properties act on whichever row setRow() or read() last
 * selected. Each property setter saves only its own row immediately. insert, delete and save raise
 * the static fixedFlowChanged event and mark the hydraulic calculation out of date; the validate
 * methods report the first offending row to table.messages.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using BelsaVia;
using vCalc.Calculations;

namespace vCalcData
{
    public class FixedFlows
    {
        /// <summary>
        /// The row that every property reads and writes; read() leaves it on the first loaded row,
        /// or unchanged when nothing loads.
        /// </summary>
        DataRow row;
        public long Id { get { return (long)row["id"]; } }
        public long NodeId { get { return (long)row["node"]; } set { write("node", value); } }
        /// <summary>
        /// Setting a name stores it on the row, then writes the id returned by
        /// table.nodeNames.setNodeName, so the node change is saved at once.
        /// </summary>
        public string NodeName
        {
            get { return (string)row["nodeName"]; }
            set
            {
                row["nodeName"] = value;
                long id = table.nodeNames.setNodeName(value);
                write("node", id);

            }
        }
        public double Flow { get { return (double)row["flow"]; } set { write("flow", value); } }
        /// <summary>
        /// Sets the value on the row without marking it dirty or saving, so read() can convert
        /// values in place without issuing updates.
        /// </summary>
        public double FlowNoWrite { get { return (double)row["flow"]; } set { row["flow"] = value; } }

        public double Pressure { get { return (double)row["pressure"]; } set { write("pressure", value); } }
        public double PressureNoWrite { get { return (double)row["pressure"]; } set { row["pressure"] = value; } }

        public delegate void fixedFlowChangedEventDelegate(string action, long id);
        /// <summary>
        /// Static, so subscribers hear changes from every instance; the action is "update",
        /// "insert" or "delete".
        /// </summary>
        public static event fixedFlowChangedEventDelegate fixedFlowChanged;
        public bool isDirty { get; internal set; }
        /// <summary>
        /// Skips equal values, so repeating a value causes no database write. For "nodeName" it
        /// also assigns NodeId, which runs write("node") and its own save before this call's save.
        /// </summary>
        void write(string index, object newVal)
        {
            if (row[index].Equals(newVal))
            {
                return;
            }
            row[index] = newVal;
            if (index == "nodeName")
            {
                NodeId = table.nodeNames.setNodeName((string)newVal);
            }
            isDirty = true;
            save(Id);

        }
        internal void setFieldValue(string fieldName, object value)
        {
            write(fieldName, value);
        }
        /// <summary>
        /// Replaced by each read(), so rows taken from an earlier load belong to a table that
        /// read() no longer uses.
        /// </summary>
        public DataTable dt = new DataTable();
        public readonly string TableName = "fixed_flows";

        public FixedFlows()
        {
            // A change of unit system reloads the rows so the in-memory values are converted
            // again.
            ConvertMetricImperial.massSystemChangedEvent += FixedFlows_massSystemChangedEvent;
        }

        private void FixedFlows_massSystemChangedEvent(long newMassSystem)
        {
            read();
        }

        public void setRow(DataRow r)
        {
            row = r;
        }
        /// <summary>
        /// Returns 0 when the id is among the loaded rows and 1 when it is not.
        /// </summary>
        public int isValidRow(long id)
        {

            foreach (DataRow r in dt.Rows)
            {
                if (id == (long)r["id"])
                {
                    return 0;
                }
            }
            return 1;
        }

        public void read()
        {
            // With no open project connection there is nothing to load and dt is left as it was.
            if (table.vCalcProjectSqlConnection == null)
            {
                return;
            }
            try
            {
                using (var tSql = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    // The left join gives rows whose node has no name the name 'unassigned'; the
                    // two image paths come back as constant columns of every row.
                    tSql.CommandText = "select f.*,iif(node_name is null,'unassigned',node_name) as nodeName,'" + configNameSpace.configCommon.showMePng + "' as locate_image,'" + configNameSpace.configCommon.delPng + "' as delete_image " +
                        " from " + TableName + " f " +
                        " left join node_names n on f.node=n.node";


                    dt = new DataTable();
                    SQLiteDataReader reader = tSql.ExecuteReader();
                    dt.Load(reader);
                    // Each row is selected in turn and its stored flow and pressure replaced by
                    // the converted values, using the NoWrite setters so nothing is saved back.
                    foreach (DataRow r in dt.Rows)
                    {
                        setRow(r);
                        FlowNoWrite = ConvertMetricImperial.gpmToLpm(Flow, true);
                        PressureNoWrite = ConvertMetricImperial.psiToBar(Pressure );

                    }
                    if (dt.Rows.Count > 0)
                    {
                        row = dt.Rows[0];
                    }
                }

            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vCalc, TableName + " read() error:" + ex.Message, true);
            }
        }
        public void save(long idx)
        {
            //  save only done one field at a time for this form, so only one dirty record
            if (!isDirty)
            {
                return;
            }
            // Cleared before the update runs, so a failed update is not retried on the next call.
            isDirty = false;
            try
            {
                using (var tSql = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    // Writes all three fields, not only the one that changed, from the currently
                    // selected row, using the ":name" parameter style.
                    tSql.CommandText = "update " + TableName + " set " +
                        "node =:node," +
                        "flow =:flow," +
                        "pressure =:pressure " +
                        "where id =:id";


                    tSql.Parameters.Add("id", DbType.Int64).Value = idx;
                    tSql.Parameters.Add("node", DbType.Int64).Value = NodeId;
                    // The reverse conversions turn the in-memory values back into the form read()
                    // loads.
                    tSql.Parameters.Add("flow", DbType.Double).Value = ConvertMetricImperial.lpmToGpm(Flow, false);
                    tSql.Parameters.Add("pressure", DbType.Double).Value = ConvertMetricImperial.barToPsi(Pressure, true);
                    tSql.ExecuteNonQuery();
                    fixedFlowChanged?.Invoke("update", idx);
                    hydraulicCalculation.calcState = eCalcStatus.outofDate;
                }
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vCalc, TableName + " save() error:" + ex.Message, true);
            }
        }
        public void insert()
        {
            try
            {
                using (var tSql = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    // New rows start with node -1, which validate_Unassigned reports until a real
                    // node is set.
                    string sql = "Insert into " + TableName + "( node,flow, pressure) values (-1,0.0, 0.0) ";
                    tSql.CommandText = sql;
                    tSql.ExecuteNonQuery();
                    // The event carries the id returned by table.lastInsertedProjectId.
                    fixedFlowChanged?.Invoke("insert", table.lastInsertedProjectId());
                    hydraulicCalculation.calcState = eCalcStatus.outofDate;
                }
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vCalc, TableName + " insert() error:" + ex.Message, true);
            }
        }
        public void delete(long idx)
        {
            try
            {
                using (var tSql = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    tSql.CommandText = "delete from " + TableName + " where id='" + idx.ToString() + "'";
                    tSql.ExecuteNonQuery();
                    fixedFlowChanged?.Invoke("delete", idx);
                    hydraulicCalculation.calcState = eCalcStatus.outofDate;
                }
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vCalc, TableName + " delete() error:" + ex.Message, true);
            }
        }
        public double GetTotalFixedFlow()
        {
            double totalFlow = 0;
            using (var tSql = new SQLiteCommand(table.vCalcProjectSqlConnection))
            {
                // Sums the stored column directly, so the total skips the conversion read()
                // applies to each row.
                tSql.CommandText = "select  sum(flow) from " + TableName;
                var result = tSql.ExecuteScalar();
                // SUM over an empty table yields NULL, read as DBNull, so the total stays 0.
                if (result.GetType() != typeof(DBNull) && result != null)
                {
                    totalFlow = (double)result;
                }



            }
            return totalFlow;
        }

        internal void insert(List<long> nodes)
        {
            try
            {
                using (var tSql = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    string sql = "";
                    // One insert per node, concatenated into one batch; for nodes {4, 9} the text
                    // holds two statements sent in a single ExecuteNonQuery.
                    foreach (long node in nodes)
                    {
                        sql +=
                            "Insert into " + TableName + "( node,flow, pressure)" +
                            " values (" + node.ToString() + ",0.0, 0.0); ";
                    }

                    tSql.CommandText = sql;
                    tSql.ExecuteNonQuery();
                }

                // A batch insert reports id 0, not the new row ids.
                fixedFlowChanged?.Invoke("insert", 0);
                hydraulicCalculation.calcState = eCalcStatus.outofDate;

            }
            catch (Exception ex)
            {

                log.fatal(log.eApp.vCalc, TableName + " insert(list) error:" + ex.Message, true);

            }
        }

        /// <summary>
        /// Returns the stored node of each row, including -1 for unassigned rows; after an error it
        /// returns the nodes read so far, possibly none.
        /// </summary>
        internal List<long> getNodes()
        {
            List<long> ret = new List<long>();
            try
            {
                using (var tSql = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    string sql = "select node from " + TableName + ";";
                    tSql.CommandText = sql;
                    SQLiteDataReader reader = tSql.ExecuteReader();
                    DataTable dt = new DataTable();
                    dt.Load(reader);
                    foreach (DataRow r in dt.Rows)
                    {
                        ret.Add((long)r[0]);
                    }

                }
            }

            catch (Exception ex)
            {
                log.fatal(log.eApp.vCalc, TableName + " fixed flow getnodes error:" + ex.Message, true);

            }
            return ret;
        }



        internal long validate_Unassigned()
        {
            // Reports only the first row whose node is negative; returns 0 when there is none,
            // otherwise the value table.messages.log returns.
            object obj = SqlUtils.executeScalar("SELECT id FROM " + TableName + " WHERE node < 0 LIMIT 1;", true);
            if (obj == null)
            {
                return 0;
            }
            return table.messages.log(Messages.eNumber.eFixedFlowUnassigned, TableName, (long)obj, "fixed_nodeName", "", 0);


        }

        internal long validate_Exists()
        {
            // A node counts as existing only if some pipe has it as start or end; only the first
            // missing one is reported.
            DataTable dt2 = SqlUtils.read("SELECT  id,node  FROM  " + TableName + "  WHERE node NOT IN (SELECT DISTINCT start AS NODE FROM pipes UNION SELECT DISTINCT end FROM pipes) LIMIT 1");
            if (dt2.Rows.Count == 0) { return 0; }
            DataRow row = dt2.Rows[0];

            return table.messages.log(Messages.eNumber.eFixedFlowDoesNotExist, TableName, (long)row["id"], "fixed_nodeName", "", (long)row["node"]);
        }
        internal long validate_zero()
        {
            // A row fails only when both flow and pressure are at most 0; flow 0 with pressure 5
            // passes.
            DataTable dt2 = SqlUtils.read("SELECT id,node  FROM   " + TableName + "  WHERE flow <= 0 and pressure <= 0 LIMIT 1");
            if (dt2.Rows.Count == 0) { return 0; }
            DataRow row = dt2.Rows[0];

            return table.messages.log(Messages.eNumber.eFixedFlowGt0, TableName, (long)row["id"], "flow", "", (long)row["node"]);
        }





        /// <summary>
        /// Runs the checks in order unassigned, exists, zero and stops at the first that reports a
        /// message, returning 1; 0 means all passed. Unassigned rows (node -1) are thus reported
        /// before the existence check would also catch them.
        /// </summary>
        internal int validateFixedFlows()
        {
            if (validate_Unassigned() != 0)
            {
                return 1;
            }
            if (validate_Exists() != 0)
            {
                return 1;
            }
            if (validate_zero() != 0) { return 1; }
            return 0;
        }


    }
}
