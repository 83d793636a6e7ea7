/*
 * Wraps the project database's fixed_flows table and exposes one DataRow at a time through
 * properties whose setters write straight back to SQLite. read() loads every row joined with its
 * node name into dt, passes each flow through gpmToLpm and each pressure through psiToBar, and
 * leaves the first row current; setRow selects another. Setters go through write, which skips
 * unchanged values, marks the object dirty and calls save; save converts back, updates the row,
 * raises the static fixedFlowChanged event and marks the hydraulic calculation out of date. The
 * validate methods look for unassigned nodes, nodes on no pipe and rows with no positive flow or
 * pressure, logging the first one found.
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
        /// Current row shared by every property; it stays null until read() finds rows or setRow is
        /// called, so properties must not be used before that.
        /// </summary>
        DataRow row;

        //public properties (link to database)
        public Int64 Id { get => (Int64)row["id"]; }
        public Int64 NodeId
        {
            get => (Int64)row["node"];
            set => write("node", value);
        }
        public string NodeName
        {
            get => (string)row["nodeName"];
            // The name goes into the in-memory row only, while the node id resolved from it is
            // what write stores and saves, because save persists node, flow and pressure but not
            // the name.
            set
            {
                row["nodeName"] = value;
                Int64 nodeId = table.nodeNames.setNodeName(value);
                write("node", nodeId);
            }
        }

        public double Flow
        {
            get => (double)row["flow"];
            set => write("flow", value);
        }
        /// <summary>
        /// Changes only the in-memory row, with no dirty flag and no save, so read() can store
        /// converted values without sending them back to the database.
        /// </summary>
        public double FlowNoWrite
        {
            get => (double)row["flow"];
            set => row["flow"] = value;
        }

        public double Pressure
        {
            get => (double)row["pressure"];
            set => write("pressure", value);
        }
        public double PressureNoWrite
        {
            get => (double)row["pressure"];
            set => row["pressure"] = value;
        }


        //since we have a shared dataset (db) we report any Add/Edit/Delete
        public delegate void fixedFlowChangedEventDelegate(string action, Int64 id);
        /// <summary>
        /// Static, so subscribers hear changes from every instance; the bulk insert reports id 0
        /// instead of a row id.
        /// </summary>
        public static event fixedFlowChangedEventDelegate fixedFlowChanged;

        public bool isDirty { get; internal set; } = false;

        /// <summary>
        /// Equals compares the boxed values, so setting a value equal to the stored one returns
        /// here without saving or raising the event.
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
                // Setting NodeId runs write for the node column, which saves on its own before
                // this call sets isDirty and saves again.
                NodeId = table.nodeNames.setNodeName((string)newVal);
            }


            isDirty = true;

            // Saves under the current row's id, so row must be the row being edited.
            save(Id);
        }

        internal void setFieldValue(string fieldName, object value)
        {
            write(fieldName, value);
        }


        public DataTable dt = new DataTable();
        public readonly string TableName = "fixed_flows";
        public FixedFlows()
        {
            // Every instance subscribes to the static event, so each one reloads its table when
            // the mass system changes.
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
        /// Returns 0 when the id is among the loaded rows and 1 when it is not; it scans dt only,
        /// not the database.
        /// </summary>
        public int isValidRow(Int64 id)
        {
            foreach (DataRow r in dt.Rows)
            {
                if (id == (Int64)r["id"])
                {
                    return 0;
                }
            }

            return 1;
        }
        public void read()
        {
            // With no open project connection, dt and row are left as they were.
            if (table.vCalcProjectSqlConnection == null)
            {
                return;
            }
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    // The two image values come in as parameters so every row carries them as
                    // columns, and the left join labels rows with no node name 'unassigned'.
                    cmd.CommandText = "select f.*,iif(node_name is null,'unassigned',node_name) as nodeName,:locate_image as locate_image,:delete_image as delete_image ";
                    cmd.CommandText += " from " + TableName + " f ";
                    cmd.CommandText += " left join node_names n on f.node=n.node";
                    cmd.Parameters.Add("locate_image", DbType.String).Value = configNameSpace.configCommon.showMePng;
                    cmd.Parameters.Add("delete_image", DbType.String).Value = configNameSpace.configCommon.delPng;

                    // dt is replaced, so if the new table is empty, row still points at a row of
                    // the previous table.
                    dt = new DataTable();

                    SQLiteDataReader rdr = cmd.ExecuteReader();
                    dt.Load(rdr);

                    // setRow makes the NoWrite properties act on each row in turn, converting all
                    // rows without touching the database.
                    foreach (DataRow r in dt.Rows)
                    {
                        setRow(r);
                        FlowNoWrite = BelsaVia.ConvertMetricImperial.gpmToLpm(Flow, true);
                        PressureNoWrite = BelsaVia.ConvertMetricImperial.psiToBar(Pressure);
                    }

                    // set current to 1st row
                    if (dt.Rows.Count > 0)
                    {
                        row = dt.Rows[0];
                    }
                }
            }
            catch (Exception e)
            {
                log.fatal(log.eApp.vCalc, TableName + " read() error:" + e.Message, true);
            }
        }
        public void save(Int64 idx)
        {

            if (!isDirty)
            {
                return;
            }

            // The flag is cleared before the update runs, so a failed update is logged but not
            // retried by the next save.
            isDirty = false;
            // now update Data Base
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    cmd.CommandText = "update " + TableName + " set node =:node,flow =:flow,pressure =:pressure where id =:id";
                    cmd.Parameters.Add("id", DbType.Int32).Value = idx;
                    cmd.Parameters.Add("node", DbType.Int32).Value = NodeId;

                    // lpmToGpm and barToPsi reverse the conversions read() applied, so the
                    // database keeps its own units.
                    cmd.Parameters.Add("flow", DbType.Double).Value = BelsaVia.ConvertMetricImperial.lpmToGpm(Flow, false);
                    cmd.Parameters.Add("pressure", DbType.Double).Value = BelsaVia.ConvertMetricImperial.barToPsi(Pressure, true);
                    cmd.ExecuteNonQuery();

                    fixedFlowChanged?.Invoke("update", idx);

                    hydraulicCalculation.calcState = eCalcStatus.outofDate;
                }
            }
            catch (Exception e)
            {
                log.fatal(log.eApp.vCalc, TableName + " save() error:" + e.Message, true);
            }
        }
        public void insert()
        {
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    // A new row gets node -1, which validate_Unassigned reports until a real node
                    // is set.
                    string c = "Insert into " + TableName + "( node,flow, pressure) values (-1,0.0, 0.0) ";

                    cmd.CommandText = c;
                    cmd.ExecuteNonQuery();

                    // The event carries the id from table.lastInsertedProjectId(), as taken right
                    // after this insert.
                    fixedFlowChanged?.Invoke("insert", table.lastInsertedProjectId());
                    hydraulicCalculation.calcState = eCalcStatus.outofDate;
                }
            }
            catch (Exception e)
            {
                log.fatal(log.eApp.vCalc, TableName + " insert() error:" + e.Message, true);
            }
        }
        /// <summary>
        /// Deletes only in the database; dt keeps the row until read() runs again.
        /// </summary>
        public void delete(Int64 idx)
        {
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    string sql = "delete from " + TableName + " where id=:id";
                    cmd.CommandText = sql;
                    cmd.Parameters.Add("id", DbType.Int64).Value = idx;
                    cmd.ExecuteNonQuery();

                    fixedFlowChanged?.Invoke("delete", idx);
                    hydraulicCalculation.calcState = eCalcStatus.outofDate;
                }
            }
            catch (Exception e)
            {
                log.fatal(log.eApp.vCalc, TableName + " delete() error:" + e.Message, true);
            }
        }

        /// <summary>
        /// Sums the stored column, so the total is in database units, not the converted values held
        /// in dt; with no rows SUM gives DBNull and the method returns 0. Errors are not caught
        /// here.
        /// </summary>
        public double GetTotalFixedFlow()
        {
            double totalFlowFixed = 0;
            using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
            {
                cmd.CommandText = "select  sum(flow) from " + TableName;

                object sumE = cmd.ExecuteScalar();

                if (sumE.GetType() != typeof(DBNull) && sumE != null)
                {
                    totalFlowFixed = (double)sumE;
                }
            }

            return totalFlowFixed;
        }

        /// <summary>
        /// Builds one multi-statement command with each node id written into the SQL, e.g. nodes 4
        /// and 9 give two inserts run by a single ExecuteNonQuery; the event then fires once with
        /// id 0.
        /// </summary>
        internal void insert(List<Int64> nodes)
        {
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    string cmdtext = "";
                    foreach (Int64 fixednode in nodes)
                    {
                        cmdtext += "Insert into " + TableName + "( node,flow, pressure) values (" + fixednode.ToString() + ",0.0, 0.0); ";
                    }
                    cmd.CommandText = cmdtext;
                    cmd.ExecuteNonQuery();
                }
                fixedFlowChanged?.Invoke("insert", 0);
                hydraulicCalculation.calcState = eCalcStatus.outofDate;

            }
            catch (Exception e)
            {
                log.fatal(log.eApp.vCalc, TableName + " insert(list) error:" + e.Message, true);
            }


        }

        /// <summary>
        /// Reads node ids from the database, including -1 placeholders; on an error it logs and
        /// returns the list as far as it was filled.
        /// </summary>
        internal List<Int64> getNodes()
        {
            List<Int64> res = new List<Int64>();
            
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    string sql = "select node from " + TableName + ";";
                    
                    cmd.CommandText = sql;
                   
                    SQLiteDataReader rdr = cmd.ExecuteReader();
                    DataTable dt = new DataTable();
                    dt.Load(rdr);
                    foreach (DataRow r in dt.Rows)
                    {
                        res.Add((Int64)r[0]);
                    }
                }
            }
            catch (Exception e)
            {
                log.fatal(log.eApp.vCalc, TableName + " fixed flow getnodes error:" + e.Message, true);
            }
            return res;
        }

        /// <summary>
        /// Finds the first row with a negative node; returns 0 when there is none, otherwise
        /// whatever messages.log returns for that row id.
        /// </summary>
        internal Int64 validate_Unassigned()
        {
            object maybe = SqlUtils.executeScalar("SELECT id " +
                                     "FROM " + TableName +
                                     " WHERE node < 0 " +
                                     "LIMIT 1;", true);
            if(maybe==null)
            {
                return 0;
            }
            return table.messages.log(Messages.eNumber.eFixedFlowUnassigned, TableName, (Int64)maybe, "fixed_nodeName", "", 0);

        }

        /// <summary>
        /// A node counts as present when it is the start or end of any pipe; the first row that
        /// matches neither is logged with its node id.
        /// </summary>
        internal Int64 validate_Exists()
        {
            DataTable dt = SqlUtils.read("SELECT  id,node  FROM  " + TableName + "  WHERE node NOT IN (SELECT DISTINCT start AS NODE FROM pipes UNION SELECT DISTINCT end FROM pipes) LIMIT 1");
            
            if(dt.Rows.Count==0)
            {
                return 0;
            }
            
            DataRow r = dt.Rows[0];

            return table.messages.log(Messages.eNumber.eFixedFlowDoesNotExist, TableName, (Int64)r["id"], "fixed_nodeName", "", (Int64)r["node"]);
        }
        /// <summary>
        /// Flags a row only when flow and pressure are both at most zero; flow 0 with pressure 2
        /// passes.
        /// </summary>
        internal Int64 validate_zero()
        {
            DataTable dt = SqlUtils.read("SELECT id,node  FROM   " + TableName + "  WHERE flow <= 0 and pressure <= 0 LIMIT 1");

            if (dt.Rows.Count == 0)
            {
                return 0;
            }

            DataRow r = dt.Rows[0];

            return table.messages.log(Messages.eNumber.eFixedFlowGt0, TableName, (Int64)r["id"], "flow", "", (Int64)r["node"]);
        }
        /// <summary>
        /// Checks run in this order and stop at the first non-zero result, so one call logs at most
        /// one message; returns 1 on a problem and 0 when all pass.
        /// </summary>
        internal int validateFixedFlows()
        {
            if( validate_Unassigned() != 0)
            {
                return 1;
            }
            if( validate_Exists() != 0)
            {
                return 1;
            }
            if (validate_zero() != 0)
            {
                return 1;
            }
            return 0;
        }
    }
}
