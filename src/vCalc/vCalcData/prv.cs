/*
 * Keeps the prv rows, joined with their node names, in a DataTable and writes single-field edits
 * straight through to the database. Maximum pressures are converted with
 * ConvertMetricImperial.psiToBar on load and back with barToPsi on save. The property setters go
 * through write, which compares against the current row value, marks the object dirty and calls
 * save for the current row. save, both insert paths and delete raise prvChanged and mark the
 * hydraulic calculation out of date. A change of mass system reloads everything, and the validate
 * methods each log the first row that breaks one rule.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using BelsaVia;
using vCalc.Calculations;

namespace vCalcData
{
    public class PRV
    {
        /// <summary>
        /// Current row that every property reads and writes; read and setRow move it, and it is
        /// null until one of them runs.
        /// </summary>
        private DataRow row;
        public DataTable dt = new DataTable();

        public delegate void prvChangedEventDelegate(string action, long id);

        public long Id
        {
            get { return (long)row["id"]; }
        }

        public long NodeId
        {
            get { return (long)row["node"]; }
            set { write("node", value); }
        }

        public string NodeName
        {
            get {return (string)row["nodeName"]; }
            // The name is stored on the row only; setNodeName returns the node id for that name,
            // and that id is what gets saved through write.
            set {
                row["nodeName"] = value;
                long nodeId = table.nodeNames.setNodeName(value);
                write("node", nodeId);
            }
        }

        public double MaxPressure
        {
            get { return (double)row["max_pressure"]; }
            set { write("max_pressure", value); }
        }
        /// <summary>
        /// Changes only the in-memory row, without marking it dirty or saving; read uses it for the
        /// unit conversion.
        /// </summary>
        public double MaxPressureNoWrite
        {
            get { return (double)row["max_pressure"]; }
            set { row["max_pressure"] = value; }
        }
        public readonly string TableName = "prv";

        public static event prvChangedEventDelegate prvChanged;

        public bool isDirty { get; internal set; }

        private void write(string index, object newVal)
        {
            // Returning on an equal value keeps an unchanged assignment from causing a database
            // update or a prvChanged event.
            if (row[index].Equals(newVal))
                return;

            row[index] = newVal;
            // Reached only when setFieldValue is called with "nodeName"; the NodeId setter then
            // runs write again for the node column, and that call saves on its own.
            if (index == "nodeName")
            {
                NodeId = table.nodeNames.setNodeName((string)newVal);
            }
            isDirty = true;
            // Saves the row the row field currently points at, so callers must select it first
            // with setRow.
            save(Id);
        }

        internal void setFieldValue(string fieldName, object value)
        {
            write(fieldName, value);
        }

        /// <summary>
        /// Node id to converted max pressure, rebuilt on each read; when a node appears in several
        /// rows, the value from the last row wins.
        /// </summary>
        public Dictionary<long, double> PRVMap = new Dictionary<long, double>();

        public PRV()
        {  
            ConvertMetricImperial.massSystemChangedEvent += PRV_massSystemChangedEvent;
        }

        void PRV_massSystemChangedEvent(long newMassSystem)
        {
            this.read();
        }

        public void setRow(DataRow r)
        {
            row = r;
        }

        /// <summary>
        /// Returns 0 when a row with this id is loaded in dt and 1 when none is, so 0 means found.
        /// </summary>
        public int isValidRow(long id)
        {
            foreach (DataRow dr in dt.Rows)
            {
                if (id == (long)dr["id"])
                {
                    return 0;
                }
            }
            return 1;
        }

        public int read()
        {
            PRVMap.Clear();

            using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
            {
                // Rows without a matching node name get the text unassigned; the two image names
                // come back as constant columns on every row.
                cmd.CommandText = "select f.*,iif(node_name is null,'unassigned',node_name) as nodeName,'"+ configNameSpace.configCommon.showMePng+"' as locate_image,'"+ configNameSpace.configCommon.delPng + "' as delete_image  from " + TableName + " f ";
                cmd.CommandText += " left join node_names n on f.node=n.node";
                SQLiteDataReader r = cmd.ExecuteReader();
                dt = new DataTable();
                dt.Load(r);

                foreach (DataRow dr in dt.Rows)
                {
                    setRow(dr);
                    // Converts in memory only, so dt and PRVMap hold converted values while the
                    // database keeps the stored units; save converts back.
                    MaxPressureNoWrite = ConvertMetricImperial.psiToBar(MaxPressure);
                    PRVMap[NodeId] = MaxPressure;

                }
                if (dt.Rows.Count > 0)
                {
                    // Leaves the properties pointing at the first row; with no rows, row keeps
                    // whatever it pointed at before.
                    row = dt.Rows[0];
                }
            }
            return dt.Rows.Count;
        }

        public void save(long idx)
        {
            if (!isDirty)
                return;

            // The flag is cleared before the try block and set again if the update fails, so a later save retries it.
            isDirty = false;
            
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    cmd.CommandText = "update " + TableName + " set node =:node,max_pressure =:max_pressure where id =:id";
                    cmd.Parameters.Add("id", DbType.Int64).Value = idx;
                    cmd.Parameters.Add("node", DbType.Int64).Value = NodeId;
                    // Reverses the psiToBar step done in read before the value is stored.
                    cmd.Parameters.Add("max_pressure", DbType.Double).Value = ConvertMetricImperial.barToPsi(MaxPressure,true);
                    cmd.ExecuteNonQuery();
                    if (prvChanged != null)
                    {
                        prvChanged("update", idx);
                    }
                    // Any successful change marks the hydraulic results out of date.
                    hydraulicCalculation.calcState = eCalcStatus.outofDate;
                }
            }
            catch (Exception ex)
            {
                isDirty = true;
                log.fatal(log.eApp.SQLData, TableName + " save() error:" + ex.Message);
            }
        }

        public void insert()
        {

            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    // The new row gets node -1, which validate_Unassigned reports until a node is
                    // chosen, and pressure 0.0, which validate_zero reports.
                    string sql = "Insert into " + TableName + "( node,max_pressure) values (-1,0.0) ";
                    cmd.CommandText = sql;
                    cmd.ExecuteNonQuery();

                    if (prvChanged != null)
                    {
                        // Passes the id of the row just inserted, as returned by
                        // table.lastInsertedProjectId.
                        prvChanged("insert", table.lastInsertedProjectId());
                    }
                    hydraulicCalculation.calcState = eCalcStatus.outofDate;
                }
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.SQLData, TableName + " insert() error:" + ex.Message);
            }
        }

        public void delete(long idx)
        {
            try
            {

                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    cmd.CommandText = "delete from " + TableName + " where id=:id";
                    cmd.Parameters.Add("id", DbType.Int64).Value = idx;
                    cmd.ExecuteNonQuery();
                    if (prvChanged != null)
                    {
                        prvChanged("delete", idx);
                    }
                    hydraulicCalculation.calcState = eCalcStatus.outofDate;
                }
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.SQLData, TableName + " delete() error:" + ex.Message);
            }
        }

        internal void insert(List<long> nodes)
        {
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    string sql = "";
                    foreach (long node in nodes)
                    {
                        // All inserts go out as one multi-statement command; node ids are numbers,
                        // so they are formatted straight into the text.
                        sql += "Insert into " + TableName + "( node,max_pressure) values (" + node.ToString() + ", 0.0); ";
                    }
                    cmd.CommandText = sql;
                    cmd.ExecuteNonQuery();
                }
                if (prvChanged != null)
                {
                    // The event carries id 0 because several rows may have been added.
                    prvChanged("insert", 0);
                }
                hydraulicCalculation.calcState = eCalcStatus.outofDate;
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.SQLData, TableName + " insert(list) error:" + ex.Message);
            }
        }

        internal List<long> getNodes()
        {
            List<long> nodes = new List<long>();
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    string sql = "select node from " + TableName + ";";
                    cmd.CommandText = sql;
                    SQLiteDataReader r = cmd.ExecuteReader();
                    DataTable t = new DataTable();
                    t.Load(r);
                    foreach (DataRow row in t.Rows)
                    {
                        nodes.Add((long)row[0]);
                    }
                }
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.SQLData, TableName + " prv getNodes error:" + ex.Message);
            }
            // After a logged failure the list holds only the nodes read before it, possibly none.
            return nodes;
        }

        /// <summary>
        /// Returns 0 when no row has a negative node; otherwise returns the result of logging a
        /// message for the first such row.
        /// </summary>
        internal long validate_Unassigned()
        {
            // Unassigned
            object i = SqlUtils.executeScalar("SELECT id FROM " + TableName + " WHERE node < 0 LIMIT 1;");
            if (i == null)
            {
                return 0;
            }
            else
            {
                return table.messages.log(Messages.eNumber.ePRVUnassigned, TableName, (long)i, "fixed_nodeName", "");
            }
        }

        /// <summary>
        /// Flags the first row whose node is neither the start nor the end of any pipe, and returns
        /// 0 when there is none.
        /// </summary>
        internal long validate_Exists()
        {
            // Doesn't Exist
            DataTable dt = SqlUtils.read("SELECT  id,node  FROM  " + TableName + "  WHERE node NOT IN (SELECT DISTINCT start AS NODE FROM pipes UNION SELECT DISTINCT end FROM pipes) LIMIT 1");
            if (dt.Rows.Count == 0)
            {
                return 0;
            }
            else
            {
                DataRow r = dt.Rows[0];
                return table.messages.log(Messages.eNumber.ePRVDoesNotExist, TableName, (long)r["id"], "fixed_nodeName", "", (long)r["node"]);
            }
        }

        internal long validate_zero()
        {
            // Zero
            DataTable dt = SqlUtils.read("SELECT id,node  FROM   " + TableName + "  WHERE max_pressure <= 0 LIMIT 1");
            if (dt.Rows.Count == 0)
            {
                return 0;
            }
            else
            {
                DataRow r = dt.Rows[0];
                return table.messages.log(Messages.eNumber.ePRVGt0, TableName, (long)r["id"], "max_pressure", "", (long)r["node"]);
            }

        }

        /// <summary>
        /// Runs the three checks in order and stops at the first that logs a message, so a call
        /// adds at most one message; it returns 1 on a problem and 0 otherwise.
        /// </summary>
        internal int validatiePrv()
        {
            if (validate_Unassigned() != 0)
                return 1;

            if (validate_Exists() != 0)
                return 1;

            if (validate_zero() != 0)
                return 1;

            return 0;
        }

    }
}
