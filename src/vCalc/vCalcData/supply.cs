/*
 * Keeps the supply data held in the first row of the project's src SQLite table, and exposes it
 * through properties that convert between the stored values and the values callers work with.
 * read() loads the table into dt and binds row to its first row; setRow can bind a row directly.
 * Each property setter goes through write(), which updates the row, persists that one column with
 * saveNow, revalidates the pressures through table.supply, and then either raises the hose event
 * or marks the hydraulic calculation out of date. save() and update() write all columns in one
 * statement, and saveNow, save and update each finish by calling HACommands.SetSupply.
 */
using BelsaVia;
using System;
using System.Linq;
using System.Data;
using System.Data.SQLite;
using RevitCmdNameSpace;

namespace vCalcData
{
    public class Supply
    {
        /// <summary>
        /// Bound by read() to the first row of dt, or by setRow; every property reads and writes
        /// through it, so using a property before either call throws a NullReferenceException.
        /// </summary>
        private DataRow row;
        /// <summary>
        /// read() clears and reloads this table, then rebinds row to its first row.
        /// </summary>
        public DataTable dt = new DataTable();
        /// <summary>
        /// Concatenated into every SQL statement of this class, so it must stay a valid table name.
        /// </summary>
        public readonly string TableName = "src";

        public long Id
        {
            get
            {
                return (long)row["id"];
            }
        }
        public long NodeId
        {
            get
            {
                return (long)row["node"];
            }
            set
            {
                write("node", value);
            }
        }
        public string SupplyName
        {
            get
            {
                return (string)row["supply_name"];
            }
            set
            {
                write("supply_name", value);
            }
        }
        /// <summary>
        /// The row keeps the value after barToPsi and the getter applies psiToBar to it; write()
        /// compares converted values, so setting the same input again is skipped only when the
        /// conversion yields an identical double.
        /// </summary>
        public double StaticPressure
        {
            get
            {
                return (ConvertMetricImperial.psiToBar((double)row["static_pressure"]));
            }
            set
            {
                write("static_pressure", ConvertMetricImperial.barToPsi(value, true));
            }
        }
        public double ResidualPressure
        {
            get
            {
                return (ConvertMetricImperial.psiToBar((double)row["residual_pressure"]));
            }
            set
            {
                write("residual_pressure", ConvertMetricImperial.barToPsi(value, true));
            }
        }
        /// <summary>
        /// Same scheme as the pressures, with lpmToGpm on the way in and gpmToLpm on the way out.
        /// </summary>
        public double ResidualFlow
        {
            get
            {
                return (ConvertMetricImperial.gpmToLpm((double)row["residual_flow"], true));
            }
            set
            {
                write("residual_flow", ConvertMetricImperial.lpmToGpm(value, true));
            }
        }
        public double HoseAllowance
        {
            get
            {
                return (ConvertMetricImperial.gpmToLpm((double)row["hose_allowance"], true));
            }
            set
            {
                write("hose_allowance", ConvertMetricImperial.lpmToGpm(value, true));
            }
        }
        /// <summary>
        /// X, Y and Z have no setters here; they change through setXYZ, which writes the table and
        /// then reloads it.
        /// </summary>
        public double X
        {
            get
            {
                return (double)row["X"];
            }
        }
        public double Y
        {
            get
            {
                return (double)row["Y"];
            }
        }
        public double Z
        {
            get
            {
                return (double)row["Z"];
            }
        }

        public bool IsMetric
        {
            get { return ConvertMetricImperial.isMetric; }
        }

        /// <summary>
        /// The name is looked up through table.nodeNames from the current NodeId; setting it stores
        /// whatever id setNodeName returns, and that store goes through write() and saveNow.
        /// </summary>
        public string NodeName
        {
            get { return table.nodeNames.getNodeName(NodeId); }
            set { NodeId = table.nodeNames.setNodeName(value, NodeId); }
        }

        public delegate void supplyChangedEventDelegate(string name);
        /// <summary>
        /// Static, so handlers hear from any Supply instance; the argument is "save" after saveNow
        /// or save() and "read" after read().
        /// </summary>
        public static event supplyChangedEventDelegate supplyChangedEvent;

        public delegate void supplyHoseChangedEventDelegate(string name);
        /// <summary>
        /// Raised by write() with the column name when hose_allowance changes; that change does not
        /// mark the calculation out of date.
        /// </summary>
        public static event supplyHoseChangedEventDelegate supplyHoseChangedEvent;



        /// <summary>
        /// save() returns at once while this is false and clears it before writing, so a save that
        /// fails still leaves it false.
        /// </summary>
        public bool isDirty { get; internal set; } = false;

        /// <summary>
        /// Steps run in order: update the row, persist the column, revalidate, then notify. An
        /// unchanged value returns early and skips all of them, validation included.
        /// </summary>
        void write(String index, object newVal)
        {
            // The node column skips the equality check, so setting NodeId always persists and
            // always marks the calculation out of date, even with the same id.
            if (index != "node")
            {
                // Equals compares the boxed stored value with the new one, so a long matches a
                // long and a double matches a double by value.
                if (row[index].Equals(newVal))
                {
                    return;
                }
            }
            //Only update if the value has changed for "save" and change Revit Calcs to "Out of Date"
            row[index] = newVal;
            saveNow(index, newVal);
            // Validation runs on the shared table.supply instance and its result is not checked;
            // out-of-range pressures are still written and only reported as messages.
            table.supply.validate_static_residual_pressure();

            if (index == "hose_allowance")
            {
                if (supplyHoseChangedEvent != null)
                {
                    supplyHoseChangedEvent(index);
                }
            }
            else
            {
                vCalc.Calculations.hydraulicCalculation.calcState = vCalc.Calculations.eCalcStatus.outofDate;
            }
        }

        /// <summary>
        /// Public, so callers can persist a single column directly. The update has no where clause
        /// and sets the column in every row of src. It runs on
        /// table.vCalcComponentSqlConnections[0], while the other methods here use
        /// table.vCalcProjectSqlConnection.
        /// </summary>
        public void saveNow(string column, object value)
        {
            try
            {
                // The column name is concatenated into the SQL text, so it must be letters, digits
                // and underscores, not starting with a digit; "static_pressure" passes, "static
                // pressure" with a space is only logged.
                if (!System.Text.RegularExpressions.Regex.IsMatch(column ?? "", "^[A-Za-z_][A-Za-z0-9_]*$"))
                {
                    log.fatal(log.eApp.vCalcRevit, "Table " + TableName + " savenow error: invalid column");
                    return;
                }
                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
                {
                    string cmdStatement = "update " + TableName + " set " + column + "=:val;";
                    // The value is always bound as text formatted with the invariant culture, so
                    // 12.5 is sent as "12.5" even where the local decimal separator is a comma.
                    cmd.Parameters.Add("val", DbType.String).Value = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}", value);
                    cmd.CommandText = cmdStatement;
                    cmd.ExecuteNonQuery();
                    if (supplyChangedEvent != null)
                    {
                        supplyChangedEvent("save");
                    }
                    HACommands.SetSupply();
                }
            }
            catch (Exception ex)
            {
                // The failure is logged and swallowed; write() has already changed the row, so
                // memory and database can differ afterwards.
                log.fatal(log.eApp.vCalcRevit, "Table " + TableName + " savenow error:" + ex.Message);
            }
        }

        public Supply()
        {
            // Each constructed instance reruns HACommands.SetSupply whenever ConvertMetricImperial
            // reports a mass-system change.
            ConvertMetricImperial.massSystemChangedEvent += Supply_massSystemChangedEvent;
        }

        private void Supply_massSystemChangedEvent(long newMassSystem)
        {
            HACommands.SetSupply();
        }

        public void setRow(DataRow r)
        {
            row = r;
        }

        /// <summary>
        /// Refills dt from the project connection, binds row to its first row, raises
        /// supplyChangedEvent with "read" and returns how many rows were loaded.
        /// </summary>
        public int read()
        {
            using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
            {
                cmd.CommandText = "select * from " + TableName;
                SQLiteDataReader reader = cmd.ExecuteReader();
                // Clear runs only after ExecuteReader has returned, so a failing select leaves the
                // old dt and row in place.
                dt.Clear();
                dt.Load(reader);
                if (dt.Rows.Count == 0)
                {
                    log.fatal(log.eApp.vCalcRevit, "Something is wrong. Supply record can not be found.");
                }
                row = dt.Rows[0];
                if (supplyChangedEvent != null)
                {
                    supplyChangedEvent("read");
                }
            }
            return (dt.Rows.Count);
        }


        /// <summary>
        /// This update has no where clause either, so it sets the coordinates on every row. read()
        /// runs after the try block whether or not the update failed, rebinding row and dt to what
        /// the table now holds.
        /// </summary>
        public void setXYZ(double X, double Y, double Z)
        {
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    cmd.CommandText = "update " + TableName + " set X =:x,Y =:y,Z =:z;";
                    cmd.Parameters.Add("x", DbType.Double).Value = X;
                    cmd.Parameters.Add("y", DbType.Double).Value = Y;
                    cmd.Parameters.Add("z", DbType.Double).Value = Z;
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vCalcRevit, "supply.cs setXYZ()\n" + ex.Message);
            }
            read();
        }

        /// <summary>
        /// Writes every column from the bound row in one statement, then raises "save" and calls
        /// SetSupply. Unlike write(), it neither revalidates nor changes the calculation status.
        /// </summary>
        public void save()
        {
            if (!isDirty) return;

            isDirty = false;

            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    cmd.CommandText = "update " + TableName + " set "
                                                           + "supply_name =:supply_name,"
                                                           + "node =:node,"
                                                           + "static_pressure =:static_pressure,"
                                                           + "residual_pressure =:residual_pressure,"
                                                           + "residual_flow =:residual_flow,"
                                                           + "hose_allowance =:hose_allowance";
                    // NodeId and SupplyName are not converted, so their getters already give the
                    // stored values.
                    cmd.Parameters.Add("node", DbType.Int64).Value = NodeId;
                    cmd.Parameters.Add("supply_name", DbType.String).Value = SupplyName;
                    // The getters return bar and l/min, so these values are taken from the row as
                    // stored, in psi and gpm.
                    cmd.Parameters.Add("static_pressure", DbType.Double).Value = (double)row["static_pressure"];
                    cmd.Parameters.Add("residual_pressure", DbType.Double).Value = (double)row["residual_pressure"];
                    cmd.Parameters.Add("residual_flow", DbType.Double).Value = (double)row["residual_flow"];
                    cmd.Parameters.Add("hose_allowance", DbType.Double).Value = (double)row["hose_allowance"];
                    cmd.ExecuteNonQuery();

                    if (supplyChangedEvent != null)
                    {
                        supplyChangedEvent("save");
                    }
                    HACommands.SetSupply();
                }
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vCalcRevit, "src save() error:" + ex.Message);
            }

        }

        /// <summary>
        /// Takes values in the units the setters accept and converts them the same way before
        /// storing. Only the database is written: row and dt keep their old values until read()
        /// runs, and no supplyChangedEvent is raised.
        /// </summary>
        public void update(long node, string supply_name, double static_pressure, double residual_pressure, double residual_flow, double hose_allowance)
        {
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    cmd.CommandText = "update " + TableName + " set "
                                                           + "supply_name =:supply_name,"
                                                           + "node =:node,"
                                                           + "static_pressure =:static_pressure,"
                                                           + "residual_pressure =:residual_pressure,"
                                                           + "residual_flow =:residual_flow,"
                                                           + "hose_allowance =:hose_allowance";
                    cmd.Parameters.Add("node", DbType.Int64).Value = node;
                    cmd.Parameters.Add("supply_name", DbType.String).Value = supply_name;
                    cmd.Parameters.Add("static_pressure", DbType.Double).Value = ConvertMetricImperial.barToPsi(static_pressure, true);
                    cmd.Parameters.Add("residual_pressure", DbType.Double).Value = ConvertMetricImperial.barToPsi(residual_pressure, true);
                    cmd.Parameters.Add("residual_flow", DbType.Double).Value = ConvertMetricImperial.lpmToGpm(residual_flow, true);
                    cmd.Parameters.Add("hose_allowance", DbType.Double).Value = ConvertMetricImperial.lpmToGpm(hose_allowance, true);
                    cmd.ExecuteNonQuery();

                    HACommands.SetSupply();
                }
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vCalcRevit, "src save() error:" + ex.Message);
            }
        }

        /// <summary>
        /// Clears earlier messages from eStaticPressureGt0 through eStaticLtResidual, then logs the
        /// first failing check and returns 1, or returns 0 when all pass. The checks run in this
        /// order: static above 0, residual above 0, flow above 0, static not below residual. For
        /// example, static 4 with residual 5 fails only the last check, and equal values pass.
        /// </summary>
        public int validate_static_residual_pressure()
        {
            double static_pressure = StaticPressure;
            double residual_pressure = ResidualPressure;
            table.messages.messagesInRange(Messages.eNumber.eStaticPressureGt0, Messages.eNumber.eStaticLtResidual);

            if (row == null || static_pressure <= 0)
            {
                table.messages.log(Messages.eNumber.eStaticPressureGt0, TableName, -1);
                return (1);
            }
            if (residual_pressure <= 0)
            {
                table.messages.log(Messages.eNumber.eResidualPressureGt0, TableName, -1);
                return (1);
            }
            if (ResidualFlow <= 0)
            {
                table.messages.log(Messages.eNumber.eRresidualFlowGt0, TableName, -1);
                return (1);
            }

            if (static_pressure < residual_pressure)
            {
                table.messages.log(Messages.eNumber.eStaticLtResidual, TableName, -1);
                return (1);
            }
            return (0);
        }

        /// <summary>
        /// When the supply sits on the given node, assigning -1 goes through write(), which already
        /// persists it; the save() that follows writes all columns only if isDirty is set.
        /// </summary>
        internal void setNodeUnAssigned(long node)
        {
            if (NodeId == node)
            {
                NodeId = -1;
            }
            save();
        }
    }
}
