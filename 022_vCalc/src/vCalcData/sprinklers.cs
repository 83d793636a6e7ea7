/*
 * Keeps the sprinklers table of an SQLite project database in step with one design area at a time.
 * read loads that area's rows into dt and turns stored values into display units through
 * ConvertMetricImperial; save and the insert methods run the conversions with the inverse names
 * before writing. Every property reads and writes one shared cursor, row, and setRow, read and the
 * loops in setFieldValue, duplicate, alreadyExists and refresh all move it and leave it where they
 * stop. Most changes end by raising the static sprinklersChanged event with an action word and
 * marking hydraulicCalculation.calcState out of date. The validate_ methods scan all design areas
 * and log the rows they flag through table.messages.
 */
using System;
using System.Windows.Forms;
using BelsaVia; 
using ZenbeRel;
using System.Windows;
using System.Collections.Generic;
using vCalc;
using vCalc.Calculations;
using configNameSpace;
using System.Data;
using RevitCmdNameSpace;

namespace vCalcData
{
	public class Sprinklers
	{
		/// <summary>
		/// Receives an action word; this class passes "update", "insert", "delete", "reset",
		/// "deleteDesignArea" or "showResults".
		/// </summary>
		public delegate void sprinklersChangedEventDelegate( string action );

		/// <summary>
		/// Current row that all the properties below read and write. It is only a cursor into a
		/// DataTable: setRow, read and several loops move it, so a caller that needs a particular
		/// row must call setRow first.
		/// </summary>
		private DataRow row;
        /// <summary>
        /// I I refers to "Ignore Always". This flag is set to true if the user has chosen Ignore All 
		/// when they have tried to change a value and the check Apply value to all rows is checked
        /// Setting it to false in case for some weird reason the user made multiple changes in the program
        /// i.e this is the Ignore Always for a single change ( it might have multiple rows that are updated ).
        /// </summary>
        public bool ignoreAllRowUpdate { get; set; } = false;
        /// <summary>
        /// These getters cast straight from the row, so they need a current row and throw when row
        /// is null, for example after read finds no design areas.
        /// </summary>
        public long Id { get { return (long)row["id"]; } }
		/// <summary>
		/// Setting NodeId goes through write, which for node changes the row only when the value
		/// differs and does not save.
		/// </summary>
		public long NodeId { get { return (long)row["node"]; } set { write("node", value); } }

		/// <summary>
		/// Setting NodeName stores the text, asks table.nodeNames for the id of that name and
		/// writes it into node; unlike the nodeName case in write, it neither saves nor raises
		/// events.
		/// </summary>
		public string NodeName { 
            get { return (string)row["nodeName"]; } 
            set  { 
                row["nodeName"] = value;
                long nodeId = table.nodeNames.setNodeName(value);
                write("node", nodeId);
            } 
        }
        /// <summary>
        /// The NoWrite setters change only the in-memory row, with no comparison, save or event;
        /// read uses them to put converted display values into the rows without going through
        /// write.
        /// </summary>
        public string NodeNameNoWrite { get { return (string)row["nodeName"]; } set { row["nodeName"] = value; } }

		/// <summary>
		/// Setting KFactor through write saves at once when the value changes; Density, Area and
		/// MinPressure only update the row and wait for a later save.
		/// </summary>
		public double KFactor { get { return (double)row["kfactor"]; } set { write("kfactor", value); } }
		public double KFactorNoWrite { get { return (double)row["kfactor"]; } set { row["kfactor"] = value; } }

		public double Density{ get { return (double)row["density"]; } set { write("density", value); } }
		public double DensityNoWrite{ get { return (double)row["density"]; } set { row["density"] = value; } }

		public double Area { get { return (double)row["area"]; } set { write("area", value); } }
		public double AreaNoWrite { get { return (double)row["area"]; } set { row["area"] = value; } }

		public double MinPressure { get { return (double)row["min_pressure"]; } set { write("min_pressure", value); } }
		public double MinPressureNoWrite { get { return (double)row["min_pressure"]; } set { row["min_pressure"] = value; } }

		/// <summary>
		/// MinFlow through write only changes the row; setFieldValue and calculateMinFlow rely on
		/// that and call save themselves.
		/// </summary>
		public double MinFlow { get { return (double)row["min_flow"]; } set { write("min_flow", value); } }
		public double MinFlowNoWrite { get { return (double)row["min_flow"]; } set { row["min_flow"] = value; } }
        
		/// <summary>
		/// RealFlow and Pressure have getters only, and their values are set only by read through
		/// the NoWrite setters, in display units; save writes 0 back to both columns.
		/// </summary>
		public double RealFlow { get { return (double)row["real_flow"]; } }
		public double RealFlowNoWrite { set { row["real_flow"] = value; } }
        
		public double Pressure { get { return (double)row["pressure"]; } }
		public double PressureNoWrite { set { row["pressure"] = value; } }

		/// <summary>
		/// Setting DesignAreaId through write changes the row only when the id differs, without
		/// saving.
		/// </summary>
		public long DesignAreaId { get { return (long)row["design_area_id"]; } set { write("design_area_id", value); } }

		/// <summary>
		/// Static, so every Sprinklers instance raises, and every subscriber hears, the same event.
		/// </summary>
		public static event sprinklersChangedEventDelegate sprinklersChanged;
        /// <summary>
        /// save does nothing unless this is true; each caller here sets it just before calling
        /// save, and save clears it first.
        /// </summary>
        public bool isDirty { get; internal set; }
        /// <summary>
        /// Decides per column whether a change is persisted at once. node and design_area_id fall
        /// through to the final assignment only when the value differs. nodeName and a changed
        /// kfactor save straight away. min_flow and the other columns only change the row and wait
        /// for a later save.
        /// </summary>
        private void write(string index, object newVal)
		{
			// Use this instead of a big if because the tracker wants a lower complexity and this might prevent many bugs of failing to write a value
			switch (index)
            {
				// For the two id columns an equal value returns early, and a different one breaks
				// out to the assignment after the switch, so the row changes without a save.
				case "node":
				case "design_area_id":
					// Since in SQLite, there isn't a type for int 64, checking the long requires us to parse the obj to a long
                    if ((long)row[index] == (long)newVal)
						return;
					break;
				case "nodeName":
					// if it is a new node name, delete the old one and add a new one (in case none is left referencing it)
					var currentId = (long)row["id"];
					row[index] = newVal;
					// changing the nodeName will also change the node Id in the row
					NodeId = table.nodeNames.setNodeName((string)newVal, NodeId);
					HACommands.changeNodeName(NodeId, (string)newVal);
                    isDirty = true;
                    // save is forced here with events, so renaming a node updates the database,
                    // raises "update" and marks the calculation out of date at once.
                    save(currentId, DesignAreaId, true);
                    return;
                case "min_flow":
                    // Remove the pattern that calculates the min flow when a user changes the value. 
                    // The min flow should be the same value that a user inputs since this is a hydraulic calculation program.
                    row[index] = newVal;
					return;
				case "kfactor":
					if ((double)row[index] != (double)newVal)     // k-factor in EU system can have 3 decimal place, therefore it could not be regconised by original rule.
					{
                        // Only a different k-factor is stored and saved; an equal one returns
                        // without touching the row or the database.
                        row[index] = newVal;
                        isDirty = true;
                        save(Id, DesignAreaId);
                    }
					return;
				default:
					// All remaining columns are cast to double, so only numeric columns may reach
					// this case; the row changes only when the value differs, and nothing is
					// saved.
					if ((double)row[index] != (double)newVal)
						row[index] = newVal;
					return;
			}
            // Reached only by node and design_area_id with a changed value.
            row[index] = newVal;
        }
		/// <summary>
		/// Applies a grid edit to the current row. A blank node name returns true and leaves the
		/// row alone; every other path returns false, a failed parse and a saved change alike, so
		/// the return value only singles out the blank-name case.
		/// </summary>
		internal bool setFieldValue(string fieldName, object value)
		{
			// Prevent reporting error.
			if (fieldName == "nodeName")
			{
				if (value.ToString().Trim().Length == 0)
					return true;

				write(fieldName, value);
            }
			// must be table column index
			else
			{
				// Non-name columns must parse as a double; text such as "abc" returns false and
				// changes nothing.
				double d;
				// Prevent reporting error if value cannot be parsed to doule.
				if (!double.TryParse(value.ToString(), out d))
					return false;

				// Only one row => update without asking.
				if (ignoreAllRowUpdate || dt.Rows.Count == 1)
                {
					row[fieldName] = d;
					calculateMinFlow();
                    isDirty = true;
					save(Id, DesignAreaId);
					return false;
				}
				// Multiple rows.


                if (dt.Rows.Count > 1)
				{
					// Yes applies the value to every row. No and Cancel both apply it to this row
					// only, but Cancel also sets ignoreAllRowUpdate so later edits skip this
					// dialog.
					var result = MsgBox.Show( 
						string.Format(res.Str("Apply change to {0} to all rows?"), fieldName) + Environment.NewLine + res.Str("Select Cancel to remove this dialog while on this tab"), 

						MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);

					if (result == DialogResult.No || result == DialogResult.Cancel)
					{
						row[fieldName] = d;
						calculateMinFlow();
                        isDirty = true;
						save(Id, DesignAreaId);
						ignoreAllRowUpdate = result == DialogResult.Cancel;
					}
					else 
					{
						// Calculations are switched off while every row is rewritten inside one
						// transaction, and each save passes sendEvents false, so listeners get a
						// single "update" after the commit instead of one per row.
						hydraulicCalculation.disableCalcs = true;
						using (var transaction = table.vCalcProjectSqlConnection.BeginTransaction())
						{
							foreach ( DataRow r in dt.Rows )
							{
								// setRow moves the shared cursor, so after the loop row points at
								// the last row of dt rather than the row the user edited.
								setRow (r);
								row[fieldName] = d;
								calculateMinFlow ();
                                isDirty = true;
								save (Id, DesignAreaId, false);
							}
							transaction.Commit();
						}
						hydraulicCalculation.disableCalcs = false;
						if (sprinklersChanged != null)
							sprinklersChanged("update");
						hydraulicCalculation.calcState = eCalcStatus.outofDate;
					}
                }

			}
			return false;
		}
        /// <summary>
        /// Rows of the current design area as loaded by read, in display units; read replaces the
        /// whole table, so references held to an older dt go stale.
        /// </summary>
        public DataTable dt = new DataTable();
        public readonly string TableName = "sprinklers";
        /// <summary>
        /// Both handlers subscribed here only raise "showResults", so a change of unit system or of
        /// calculation state makes listeners redisplay results.
        /// </summary>
        public Sprinklers()
		{
			ConvertMetricImperial.massSystemChangedEvent += Sprinklers_massSystemChangedEvent;
			vCalc.Calculations.hydraulicCalculation.calculationStateChangedEvent += HydraulicCalculation_calculationStateChangedEvent;
		}

		void Sprinklers_massSystemChangedEvent(long newMassSystem)
		{
			if (sprinklersChanged != null)
				sprinklersChanged("showResults");
		}

		void HydraulicCalculation_calculationStateChangedEvent(vCalc.Calculations.eCalcStatus status)
		{
			if (sprinklersChanged != null)
				sprinklersChanged("showResults");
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
			foreach (DataRow r in dt.Rows)
			{
				if (id == (long)r["id"])
					return 0;
			}
			return 1;
		}
		/// <summary>
		/// Reloads dt for table.designAreas.Id and returns its row count. With no design areas it
		/// returns 0, leaving an empty dt and a null row. Each loaded row gets its node name and
		/// its values converted in place, and at the end row points at the first row.
		/// </summary>
		public int read()
        {
            dt = new DataTable();
            row = null;

            if (table.designAreas.dt == null || table.designAreas.dt.Rows.Count == 0)
				return 0;

			using (var dbc = new System.Data.SQLite.SQLiteCommand(table.vCalcProjectSqlConnection))
			{
				// The query adds an empty nodeName column and three image blob columns bound from
				// configCommon, so every grid row carries them alongside the stored fields.
				dbc.CommandText = "select *,'' as nodeName, :del as delete_image,:add as add_image, :loc as loc_image from " + TableName + " where design_area_id=:design_area_id order by id ";
				dbc.Parameters.Add( "design_area_id", DbType.Int64 ).Value = table.designAreas.Id;
				dbc.Parameters.Add( "add", DbType.Binary ).Value = configNameSpace.configCommon.addPng;
				dbc.Parameters.Add( "del", DbType.Binary ).Value = configNameSpace.configCommon.delPng;
				dbc.Parameters.Add( "loc", DbType.Binary ).Value = configNameSpace.configCommon.showMePng;
				var reader = dbc.ExecuteReader();

				dt = new DataTable();
				dt.Load(reader);
                
				foreach (DataRow r in dt.Rows)
				{
					setRow(r);
					// The name comes from the nodeNames cache when it holds this node id, and
					// otherwise from table.nodeNames.getNodeName.
					if (table.nodeNames.currentNodeNames.ContainsKey( NodeId ))
					{
						NodeNameNoWrite = table.nodeNames.currentNodeNames[NodeId].NodeName;
					}
					else
					{
						NodeNameNoWrite = table.nodeNames.getNodeName(NodeId);
					}
					// The conversions go through the NoWrite setters so they stay in memory; save
					// later runs the conversions with the inverse names before writing back.
					KFactorNoWrite      = ConvertMetricImperial.kFactor_ImperialToMetric(KFactor, false);
					DensityNoWrite      = ConvertMetricImperial.gpm_f2_to_mm_min(Density, true);
					AreaNoWrite         = ConvertMetricImperial.F2toM2(Area);
					MinPressureNoWrite  = ConvertMetricImperial.psiToBar(MinPressure);
					MinFlowNoWrite      = ConvertMetricImperial.gpmToLpm(MinFlow, false);
					RealFlowNoWrite     = ConvertMetricImperial.gpmToLpm(RealFlow, true);
					PressureNoWrite     = ConvertMetricImperial.psiToBar(Pressure);
				}
				if (dt.Rows.Count > 0)
					row = dt.Rows[0];
			}
			return dt.Rows.Count;
		}

        /// <summary>
        /// Finds the first loaded row whose node equals endId and returns its in-memory k-factor
        /// with two decimals, for example 5.6 as "5.60" where the culture uses a period; with no
        /// match it returns an empty string.
        /// </summary>
        public string getKFactor(long endId)
        {
            foreach (DataRow r in dt.Rows)
			{
				if (endId == (long)r["node"])
                {
					double k = (double)r["kfactor"];
                    return k.ToString("N2");
                }
			}
            return "";
        }

        /// <summary>
        /// Copies every stored sprinkler of design area id into design area newId inside one
        /// transaction. Values are read straight from the database without display conversion, so
        /// they are copied in storage units, while real_flow and pressure start at 0. Failures are
        /// only logged, and then no events fire.
        /// </summary>
        internal void duplicate(long id, long newId)
        {
			try
			{
				using ( var dbc = new System.Data.SQLite.SQLiteCommand( table.vCalcProjectSqlConnection ) )
				{
					dbc.CommandText = "select * from " + TableName + " where design_area_id=:design_area_id order by id ";
					dbc.Parameters.Add( "design_area_id", DbType.Int64 ).Value = id;
					var reader = dbc.ExecuteReader();
					DataTable dataTable = new DataTable();
					dataTable.Load(reader);
					using ( var transaction = table.vCalcProjectSqlConnection.BeginTransaction() )
					{
						foreach ( DataRow r in dataTable.Rows )
						{
							// The loop moves row onto rows of this local table, so afterwards row
							// no longer points into dt.
							setRow( r );
							string commandText = "Insert into " + TableName + "( node, kfactor, min_flow, real_flow, pressure," +
                                "design_area_id,density,area,min_pressure) " +
								"values (:node,:kfactor,:min_flow,:real_flow,:pressure,:design_area_id,:density,:area,:min_pressure) ";


							dbc.CommandText = commandText;
							dbc.Parameters.Add( "node", DbType.Int64 ).Value = NodeId;
							dbc.Parameters.Add( "kfactor", DbType.Double ).Value = KFactor;
							dbc.Parameters.Add( "min_flow", DbType.Double ).Value = MinFlow;
							dbc.Parameters.Add( "real_flow", DbType.Double ).Value = 0;     // a new desigin area should has a 0. 
							dbc.Parameters.Add( "pressure", DbType.Double ).Value = 0;
							dbc.Parameters.Add( "design_area_id", DbType.Int64 ).Value = newId;
							dbc.Parameters.Add( "density", DbType.Double ).Value = Density;
							dbc.Parameters.Add( "area", DbType.Double ).Value = Area;
							dbc.Parameters.Add( "min_pressure", DbType.Double ).Value = MinPressure;
							dbc.ExecuteNonQuery();
                        }
						transaction.Commit();
					}
				}
				if ( sprinklersChanged != null )
					sprinklersChanged( "insert" );
				hydraulicCalculation.calcState = eCalcStatus.outofDate;
			}
			catch ( Exception e )
			{
				log.fatal( log.eApp.vCalc, TableName + " insert() error:" + e.Message );
			}
		}
        /// <summary>
        /// Writes the current row to record idx, converting display values back and resetting
        /// real_flow and pressure to 0, so any saved edit discards the last results for that
        /// sprinkler. isDirty is cleared before the write, so a failed save is not retried by the
        /// next call.
        /// </summary>
        public void save(long idx, long designAreaId, bool sendEvents = true)
        {
			if (!isDirty) return;
			isDirty = false;
            try
            {
                using (var dbc = new System.Data.SQLite.SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    string command = "update " + TableName +
                                    " set node =:node," +
                                    "kfactor =:kfactor," +
                                    "min_flow =:min_flow," +
                                    "design_area_id =:design_area_id," +
                                    "density =:density," +
                                    "area =:area," +
                                    "min_pressure =:min_pressure,real_flow=0, pressure=0 " +
                                    "where id =:id";


                    dbc.CommandText = command;
                    dbc.Parameters.Add("id", DbType.Int64).Value = idx;
                    dbc.Parameters.Add("node", DbType.Int64).Value = NodeId;
                    dbc.Parameters.Add("kfactor", DbType.Double).Value = ConvertMetricImperial.kFactor_MetricToImperial(KFactor, false, false);
                    dbc.Parameters.Add("min_flow", DbType.Double).Value = ConvertMetricImperial.lpmToGpm(MinFlow, false);
                    dbc.Parameters.Add("design_area_id", DbType.Int64).Value = designAreaId;
                    dbc.Parameters.Add("density", DbType.Double).Value = ConvertMetricImperial.mm_min_to_gpm_f2(Density, false);
                    dbc.Parameters.Add("area", DbType.Double).Value = ConvertMetricImperial.M2toF2(Area);
                    dbc.Parameters.Add("min_pressure", DbType.Double).Value = ConvertMetricImperial.barToPsi(MinPressure, false);
                    dbc.ExecuteNonQuery();

					// Bulk edits pass false and raise the event once themselves.
					if (sendEvents)
                    {
                        if (sprinklersChanged != null)
                            sprinklersChanged("update");
                        hydraulicCalculation.calcState = eCalcStatus.outofDate;
                    }
                }
            }
            catch (Exception e)
            {
                // A constraint failure is shown to the user as a node repeated within the design
                // area; any other error is only logged.
                if (e is System.Data.SQLite.SQLiteException sqlException && sqlException.ResultCode == System.Data.SQLite.SQLiteErrorCode.Constraint)
                {
                    MsgBox.Show(res.Str("Node '") + table.nodeNames.getNodeName(NodeId) + res.Str("' occurs more than once in the design area. Two sprinklers in a design area cannot have the same node name."));
                }
                else
                {
                    log.fatal(log.eApp.vCalc, TableName + " save() error:" + e.Message);
                }
            }
        }


        /// <summary>
        /// Checks the sprinklers of the current design area for nodes that are not marked as sprinklers.
        /// </summary>
        /// <returns>Nodes that are missing sprinklers as a comma seperated string</returns>
        public string checkForAllSprinklers()
		{	
			try
			{
				using (var dbc = new System.Data.SQLite.SQLiteCommand(table.vCalcProjectSqlConnection))
				{

					// Joins each sprinkler of the current design area to its node_names row and
					// keeps those whose sprinkler flag is not 1. A successful check returns ""
					// when every node is marked, and any exception returns the fixed error text
					// instead.
					dbc.CommandText = "select node_name from sprinklers as s join node_names as n on n.node = s.node " +
						"where s.design_area_id =:design_area_id AND sprinkler != 1";
						
					dbc.Parameters.Add("design_area_id", DbType.Int64).Value = table.designAreas.Id;
					var reader = dbc.ExecuteReader();

					// This local dt hides the field, so the loaded sprinklers are untouched.
					DataTable dt = new DataTable();
					dt.Load(reader);
					if (dt.Rows.Count == 0)
						return "";
					List<string> list = new List<string>();
                    foreach (DataRow r in dt.Rows)
                    {
						list.Add((string)r["node_name"]);
                    }
					return string.Join(",", list);
				}
			}
			catch (Exception e)
			{
				log.fatal(log.eApp.vCalc, TableName + " checkForAllSprinklers() error:" + e.Message);
			}

			return "Error while checking for sprinklers.";
		}

        /// <summary>
        /// Gets all the node ids of the sprinklers for all the design areas. We then use it to check for orphaned nodes
        /// </summary>
        /// <returns></returns>
        internal HashSet<long> GetAllSprinklerNodeIds()
        {
			// Covers every design area; DISTINCT drops repeats and null nodes are skipped.
			HashSet<long> nodeIds = new HashSet<long>();
            using (var dbc = new System.Data.SQLite.SQLiteCommand(table.vCalcProjectSqlConnection))
            {

                dbc.CommandText = $"SELECT DISTINCT(node) FROM {TableName}";

                using (var reader = dbc.ExecuteReader())
                {
					while (reader.Read())
					{
						if (!reader.IsDBNull(0))
						{
							nodeIds.Add(reader.GetInt64(0));
						}					
					}
                }
				
            }
			return nodeIds;
        }

        /// <summary>
        /// Adds one sprinkler to the current design area with a placeholder node. A kFactor of 0
        /// becomes 80 in metric or 5.6 otherwise. Density, area and minimum pressure are copied
        /// from the current row when there is one, else stored as 0. Events fire and the
        /// calculation is marked out of date even when the insert fails.
        /// </summary>
        public void insert(long nodeId = 0, double kFactor = 0, double minPressure = 0, double minFlow = 0)
		{
			try
			{
				// If there is not selection make a standard;
				if (kFactor == 0)
				{
					if (ConvertMetricImperial.isMetric)
                        kFactor = 80;
					else 
						kFactor = 5.6;
                }
				// The nodeId argument is replaced by a negative placeholder that counts down from
				// the smallest node in the whole table. If the smallest node is 12 the new one is
				// -1, if it is -3 the new one is -4, and an empty table returns a null MIN, giving
				// -1. validate_Unassigned reports such negative nodes.
				nodeId = -1;
				using (var dbc = new System.Data.SQLite.SQLiteCommand(table.vCalcProjectSqlConnection))
				{
					dbc.CommandText = "select MIN(node),node from sprinklers";
					var reader = dbc.ExecuteReader();
					DataTable dt = new DataTable();
					dt.Load(reader);
					if (dt.Rows.Count == 0 || dt.Rows[0]["node"].ToString() == "")
					{
						nodeId = -1;
					}
					else
					{
						nodeId = (long)dt.Rows[0]["node"];
						if (nodeId > 0)
							nodeId = -1;
						else
							nodeId -= 1;

					}
					// Min flow comes from the current row's density, area and minimum pressure
					// with the chosen k-factor, or is 0 with no current row; the minFlow argument
					// is used only when both computed flows are 0 or less.
					minFlow = row == null ? 0:CalculateMinFlow(Density, Area, kFactor, MinPressure, minFlow, true);


					string commandText = "Insert into " + TableName + "( node, kfactor, min_flow, real_flow, pressure," +
						"design_area_id,density,area,min_pressure) " +
						"values (:node,:kfactor,:min_flow,:real_flow,:pressure,:design_area_id,:density,:area,:min_pressure) ";
					dbc.CommandText = commandText;
					dbc.Parameters.Add("node", DbType.Int64).Value = nodeId;
					dbc.Parameters.Add("kfactor", DbType.Double).Value = ConvertMetricImperial.kFactor_MetricToImperial(kFactor,false, false);
					dbc.Parameters.Add("min_flow", DbType.Double).Value = ConvertMetricImperial.lpmToGpm(minFlow,false);
					dbc.Parameters.Add("real_flow", DbType.Double).Value = 0;
					dbc.Parameters.Add("pressure", DbType.Double).Value = ConvertMetricImperial.barToPsi(minPressure, false);
					dbc.Parameters.Add("design_area_id", DbType.Int64).Value = table.designAreas.Id;
					dbc.Parameters.Add("density", DbType.Double).Value = row != null ? ConvertMetricImperial.mm_min_to_gpm_f2(Density, false) : 0;
					dbc.Parameters.Add("area", DbType.Double).Value = row != null ? ConvertMetricImperial.M2toF2(Area) : 0;
					dbc.Parameters.Add("min_pressure", DbType.Double).Value = row != null ? ConvertMetricImperial.barToPsi(MinPressure, false) : 0;
					dbc.ExecuteNonQuery();
				}

			}
			catch (Exception e)
			{
				log.fatal(log.eApp.vCalc, TableName + " insert() error:" + e.Message);
			}
			if (sprinklersChanged != null)
				sprinklersChanged("insert");
			hydraulicCalculation.calcState = eCalcStatus.outofDate;
		}

		/// <summary>
		/// Inserts one sprinkler for a given node from display-unit inputs, computing min flow
		/// first and converting everything to storage units. It neither reloads dt nor raises
		/// events, and errors are only logged.
		/// </summary>
		public void insertBulkSprinkler(long desingAreaId,long node, double kfactor, double density, double area, double minpressure)
        {
			try
			{

				string commandText = "Insert into " + TableName + "( node, kfactor, min_flow, real_flow, pressure," +
						"design_area_id,density,area,min_pressure) " +
						"values (:node,:kfactor,:min_flow,:real_flow,:pressure,:design_area_id,:density,:area,:min_pressure) ";
				using (var dbc = new System.Data.SQLite.SQLiteCommand(table.vCalcProjectSqlConnection))
				{
					var minFlow = CalculateMinFlow(density, area, kfactor, minpressure, 0, true);
					dbc.CommandText = commandText;
					dbc.Parameters.Add("node", DbType.Int64).Value = node;
					dbc.Parameters.Add("kfactor", DbType.Double).Value = ConvertMetricImperial.kFactor_MetricToImperial(kfactor, false, false);
					dbc.Parameters.Add("design_area_id", DbType.Int64).Value = desingAreaId;
					dbc.Parameters.Add("density", DbType.Double).Value = ConvertMetricImperial.mm_min_to_gpm_f2(density, false);
					dbc.Parameters.Add("area", DbType.Double).Value = ConvertMetricImperial.M2toF2(area);
					dbc.Parameters.Add("min_pressure", DbType.Double).Value = ConvertMetricImperial.barToPsi(minpressure, false);
					dbc.Parameters.Add("min_flow", DbType.Double).Value = ConvertMetricImperial.lpmToGpm(minFlow, false);
					dbc.Parameters.Add("real_flow", DbType.Double).Value = 0;
					dbc.Parameters.Add("pressure", DbType.Double).Value = 0;
					dbc.ExecuteNonQuery();
				}
			}
			catch (Exception e)
			{
				log.fatal(log.eApp.vCalc, TableName + " insert() error:" + e.Message);
			}

		}

		/// <summary>
		/// Adds each dictionary sprinkler not already loaded for designAreaId and registers its
		/// element id with table.nodeNames as a sprinkler. The display inputs are converted to
		/// storage units before CalculateMinFlow runs with convert false, so that min flow is
		/// stored as computed, and each sprinkler's own k-factor is stored as given. On error it
		/// logs and returns before reloading; otherwise read reloads dt and listeners get "insert".
		/// </summary>
		internal void insert(long designAreaId, Dictionary<long, sprinklerInfo> sprinklersFromRevit, double minFlow, double density, 
			double area, double minpressure)
		{
			try
			{
				string commandText = "Insert into " + TableName + "( node, kfactor, min_flow, real_flow, pressure," +
					"design_area_id,density,area,min_pressure) " +
					"values (:node,:kfactor,:min_flow,:real_flow,:pressure,:design_area_id,:density,:area,:min_pressure) ";
				using (var dbc = new System.Data.SQLite.SQLiteCommand(table.vCalcProjectSqlConnection))
				{
					foreach (var sprinkler in sprinklersFromRevit.Values)
					{
						// don't insert sprinklers already in the table
						// bulk import doesn't have this problem since the design area is a new one
						if (alreadyExists(designAreaId, sprinkler.eId))
							continue;
						vCalcData.table.nodeNames.addSprinkler(sprinkler.eId);

						var sprinklerMinFlow = CalculateMinFlow(
								ConvertMetricImperial.mm_min_to_gpm_f2(density, false),
								ConvertMetricImperial.M2toF2(area),
								sprinkler.kFactor,
								ConvertMetricImperial.barToPsi(minpressure, false),
								ConvertMetricImperial.lpmToGpm(minFlow,false), false);
						dbc.CommandText = commandText;
						dbc.Parameters.Add("node", DbType.Int64).Value = sprinkler.eId;
						// Revit sprinkler will not be converted 
						dbc.Parameters.Add("kfactor", DbType.Double).Value = sprinkler.kFactor;
						dbc.Parameters.Add("design_area_id", DbType.Int64).Value = designAreaId;
						dbc.Parameters.Add("density", DbType.Double).Value = ConvertMetricImperial.mm_min_to_gpm_f2(density, false);
						dbc.Parameters.Add("area", DbType.Double).Value = ConvertMetricImperial.M2toF2(area);
						dbc.Parameters.Add("min_pressure", DbType.Double).Value = ConvertMetricImperial.barToPsi(minpressure, false);
						dbc.Parameters.Add("min_flow", DbType.Double).Value = sprinklerMinFlow;
						dbc.Parameters.Add("real_flow", DbType.Double).Value = 0;
						dbc.Parameters.Add("pressure", DbType.Double).Value = 0;
						dbc.ExecuteNonQuery();
					}

				}
			}
			catch (Exception e)
			{
				log.fatal(log.eApp.vCalc, TableName + " insert() error:" + e.Message);
				return;
			}

			read();

			if (sprinklersChanged != null)
				sprinklersChanged("insert");
			hydraulicCalculation.calcState = eCalcStatus.outofDate;
		}

		/// <summary>
		/// Checks the in-memory dt, not the database, and moves row while scanning, leaving it on
		/// the match or on the last row.
		/// </summary>
		private bool alreadyExists(long designAreaId, long eid)
        {
			foreach (DataRow r in dt.Rows)
			{
				setRow(r);
				if (designAreaId == DesignAreaId && NodeId == eid)
					return true;
			}
			return false;
		}

		/// <summary>
		/// Brings the current design area in line with the dictionary. Loaded rows whose node is
		/// not a key are deleted, each delete raising its own event, then the missing ones are
		/// added. dt is not reloaded in between, so the count test still sees the deleted rows, and
		/// the new rows take min flow, density, area and minimum pressure from row, which the loop
		/// left on the last loaded row. With no rows loaded, the page defaults are used.
		/// </summary>
		internal void refresh(Dictionary<long, sprinklerInfo> sprinklers)
		{
			foreach (DataRow r in dt.Rows)
			{
				setRow((DataRow) r);
				if (!(sprinklers.ContainsKey(this.NodeId)))
				{
					this.delete(this.Id);
				}
			}
			if (dt.Rows.Count != 0)
			{
				insert(table.designAreas.Id, sprinklers, MinFlow, Density, Area, MinPressure);
				return;
			}
			insert(table.designAreas.Id, sprinklers , Page05_Area.defaultMinFlow, 
				Page05_Area.defaultDensity, Page05_Area.defaultArea, Page05_Area.defaultMinPressure);
		}

		/// <summary>
		/// Deletes one record by id; listeners are told and the calculation is marked out of date
		/// even when the delete fails.
		/// </summary>
		public void delete(long idx)
        {
			try
			{
				using ( var dbc = new System.Data.SQLite.SQLiteCommand( table.vCalcProjectSqlConnection ) )
				{
					dbc.CommandText = "delete from " + TableName + " where id=:id";
					dbc.Parameters.Add( "id", DbType.Int64 ).Value = idx;
					dbc.ExecuteNonQuery();
				}
			}
			catch ( Exception e )
			{
				log.fatal( log.eApp.vCalc, TableName + " delete() error:" + e.Message );
			}
			if (sprinklersChanged != null)
				sprinklersChanged("delete");
			hydraulicCalculation.calcState = eCalcStatus.outofDate;
		}

        //Not just result data. This resets the real_flow and pressure for use in calcs...as before.
		public void resetResults ()
		{
			try
			{
				using (var dbc = new System.Data.SQLite.SQLiteCommand(table.vCalcProjectSqlConnection))
				{
					// Clears results for every design area, not only the current one.
					dbc.CommandText = "update " + TableName + " set real_flow=0, pressure=0";
					dbc.ExecuteNonQuery();
					if (sprinklersChanged != null)
						sprinklersChanged("reset"); 
				}
			}
			catch (Exception e)
			{
				if (e.Message.Contains("'Sorting'"))
					// sprinkler open is failing.  must reset flows.  Just ignore, we are making this call after it fails...
					log.warn (log.eApp.vCalc, "reset");
				else
					log.fatal (log.eApp.vCalc, TableName + " resetResults() error:" + e.Message);
			}
		}

		/// <summary>
		/// Removes every sprinkler of one design area; unlike delete, it leaves calcState
		/// unchanged.
		/// </summary>
		public void deleteDesignArea(long idx)
        {
			try
			{
				using ( var dbc = new System.Data.SQLite.SQLiteCommand( table.vCalcProjectSqlConnection ) )
				{
					dbc.CommandText = "delete from " + TableName + " where design_area_id=:design_area_id";
					dbc.Parameters.Add( "design_area_id", DbType.Int64 ).Value = idx;
					dbc.ExecuteNonQuery();
				}
			}
			catch ( Exception e )
			{
				log.fatal( log.eApp.vCalc, TableName + " deleteDesignArea() error:" + e.Message );
			}
			if ( sprinklersChanged != null )
				sprinklersChanged( "deleteDesignArea" );
		}


		/// <summary>
		/// Minimum flow is the larger of density times area and k-factor times the square root of
		/// minimum pressure, each rounded to four decimals. With convert set, a metric project
		/// shown in kilopascals first scales the pressure by 0.01. Example: density 0.1, area 139,
		/// k 5.6 and pressure 7 give 13.9 and 5.6 × 2.64575 = 14.8162, so 14.8162 is returned. When
		/// both results are 0 or less, the minflow argument comes back unchanged.
		/// </summary>
		public double CalculateMinFlow(double density, double area, double kfactor, double minpress, double minflow, bool convert = true)
		{
			if ( convert && configCommon.ShowKPA == (int) configCommon.BarPSI.eKilopascal && ConvertMetricImperial.isMetric )
				minpress *= 0.01;
			double areaFlow = Math.Round(density * area, 4);
			double nodeFlow = Math.Round(kfactor * Math.Sqrt(minpress), 4);
			if (!(areaFlow <= 0 && nodeFlow <= 0))
				return areaFlow >= nodeFlow ? areaFlow : nodeFlow;
			else
			{
				return minflow;
			}
		}
        /// <summary>
        /// Recalculates the minimum flow of the current row from its density, area, k-factor and minimum pressure.
        /// </summary>
        private void calculateMinFlow()
		{
			// Uses the same rule as CalculateMinFlow, always with the kilopascal check. The result
			// goes through MinFlow's setter, which only changes the row, and when both flows are 0
			// or less the stored MinFlow is kept.
			double minpress = MinPressure;
			if (configCommon.ShowKPA == (int)configCommon.BarPSI.eKilopascal && ConvertMetricImperial.isMetric)
				minpress *= 0.01;
			var density = Density;
			var area = Area;
			var kFactor = KFactor;
			double areaFlow = Math.Round(density * area, 4);
			double nodeFlow = Math.Round(kFactor * Math.Sqrt(minpress), 4);
			if (!(areaFlow <= 0 && nodeFlow <= 0))
				MinFlow = areaFlow >= nodeFlow ? areaFlow : nodeFlow;
		}
        /// <summary>
        /// Sums real_flow for one design area straight from the database; a design area with no
        /// sprinklers gives a null sum and so 0.
        /// </summary>
        public double GetTotalRealFlow(long designAreaId)
        {
			var realFlow = 0.0;
			using (var dbc = new System.Data.SQLite.SQLiteCommand(table.vCalcProjectSqlConnection))
			{
				dbc.CommandText = "select  sum(real_flow) from " + TableName + " where design_area_id=:design_area_id";
				dbc.Parameters.Add("design_area_id", DbType.Int64).Value = designAreaId;
				var r = dbc.ExecuteScalar();
				if (r.GetType() != typeof(DBNull) && r != null)
					realFlow = (double) r;
			}
			return realFlow;
        }

		/// <summary>
		/// Takes the elevation at a pipe end on the design area's sprinkler with the lowest
		/// pressure, then the elevation of the first pipe end on a src node, and returns sprinkler
		/// minus source: 12.5 and 2.0 give 10.5. No row from either query, or any exception, gives
		/// 0.
		/// </summary>
		public double GetRemoteElevationDifference(long designAreaId)
        {
			double sprinklerElevation = 0.0;
			double srcElevation = 0.0;
            try
            {
                using (var dbc = new System.Data.SQLite.SQLiteCommand(table.vCalcProjectSqlConnection))
                {
					dbc.CommandText = @"SELECT elevation FROM (
	                                        SELECT start_elevation AS elevation, pressure 
	                                        FROM sprinklers s
	                                        JOIN pipes p ON p.start = s.node
	                                        WHERE design_area_id=:design_area_id 
	                                        UNION 
	                                        SELECT end_elevation AS elevation, pressure 
	                                        FROM sprinklers s
	                                        JOIN pipes p ON p.end = s.node
	                                        WHERE design_area_id=:design_area_id 
	                                        ORDER BY pressure ASC LIMIT 1)
                                        LIMIT 1";
                    dbc.Parameters.Add("design_area_id", DbType.Int64).Value = designAreaId;
                    var r = dbc.ExecuteScalar();
                    // not found
                    if (r == null)
                        return 0.0;
                    if (r.GetType() != typeof(DBNull) && r != null)
						sprinklerElevation = (double) r;

					// get the elevation of src.
					dbc.CommandText = @"SELECT elevation FROM (
                                                SELECT start_elevation AS elevation
                                                FROM src s
                                                JOIN pipes p ON p.start = s.node
                                                UNION 
                                                SELECT end_elevation AS elevation 
                                                FROM src s
                                                JOIN pipes p ON p.end = s.node
                                                LIMIT 1)
                                            LIMIT 1";
                    dbc.Parameters.Add("design_area_id", DbType.Int64).Value = designAreaId;
                    r = dbc.ExecuteScalar();
                    // not found
                    if (r == null)
                        return 0.0;
                    if (r.GetType() != typeof(DBNull) && r != null)
						srcElevation = (double) r;
                    return sprinklerElevation - srcElevation;
                }
            }
            catch 
            {
                return 0.0;
            }
        }

        /// <summary>
        /// Walks dt in order and returns false as soon as any row has a null real_flow, even one
        /// before the node. Otherwise a row for nId gives true when its real_flow is not 0, and no
        /// match gives false.
        /// </summary>
        internal bool isflowing(long nId)
		{
			foreach (DataRow r in dt.Rows)
			{
				if (r["real_flow"].GetType() == typeof(DBNull))
					return false;
				if ((long)r["node"] == nId)
					return ((double)r["real_flow"] == 0) ? false : true;
			}
			return false;
		}

        // these routines are called by the design area validation
        // return 0 no error found
        // return [id of sprinkler] if error was found

		internal long validate_KFactors()
        {
			// greater than 0
			DataTable dt = SqlUtils.read(@"SELECT  s.id,da.name,s.node  FROM  sprinklers s join design_areas da on da.id=s.design_area_id WHERE kfactor <= 0 LIMIT 1");
			// The query spans all design areas and stops at the first sprinkler with a k-factor of
			// 0 or less; its id, design area name and node go into the eSprinklerKFactor message,
			// and whatever table.messages.log returns is passed on.
			if (dt.Rows.Count == 0)
                return 0;
			var r = dt.Rows[0];
			var msg = string.Format(Messages.MessageText[Messages.eNumber.eSprinklerKFactor].Msg, (long)r["id"], r["name"].ToString());
			return table.messages.log(Messages.eNumber.eSprinklerKFactor, TableName, (long)r["id"], "kfactor", msg, (long)r["node"]);
		}
		internal long validate_Unassigned()
		{
			// Reports the first sprinkler whose node is negative, such as the placeholders insert
			// creates.
			DataTable dt = SqlUtils.read(@"SELECT s.id,da.name FROM sprinklers s join design_areas da on da.id=s.design_area_id WHERE s.node < 0 LIMIT 1;");
			if (dt.Rows.Count == 0)
				return 0;
			DataRow r = dt.Rows[0];
			string msg = string.Format(Messages.MessageText[Messages.eNumber.eSprinklerUnassigned].Msg, (long)r["id"], r["name"].ToString());
			return table.messages.log(Messages.eNumber.eSprinklerUnassigned, TableName, (long)r["id"], "nodeName", msg, 0);
		}

		internal long validate_Exists()
        {
            // must exist
            DataTable dt = SqlUtils.read(@"SELECT  s.id,da.name,node  FROM  sprinklers s join design_areas da on da.id=s.design_area_id  WHERE node NOT IN (SELECT DISTINCT start AS NODE FROM pipes UNION SELECT DISTINCT end FROM pipes) LIMIT 1");
			// A node counts as existing only when it is the start or end of some pipe; the first
			// sprinkler on any other node is reported.
			if (dt.Rows.Count == 0)
				return 0;
			var r = dt.Rows[0];
			var msg = string.Format(Messages.MessageText[Messages.eNumber.eSprinklerDoesNotExist].Msg, (long)r["id"], r["name"].ToString());
			return table.messages.log(Messages.eNumber.eSprinklerDoesNotExist, TableName, (long)r["id"], "nodeName", msg, (long)r["node"]);
		}
		internal long validate_MinFlow()
		{
			// minflow mightt be 0
			DataTable dt = SqlUtils.read(@"SELECT  s.id,da.name,node  FROM  sprinklers s join design_areas da on da.id=s.design_area_id  WHERE min_flow <= 0 LIMIT 1");
			// Reports the first sprinkler in any design area with a min flow of 0 or less.
			if (dt.Rows.Count == 0)
				return 0;
			var r = dt.Rows[0];
			var msg = string.Format(Messages.MessageText[Messages.eNumber.eSprinklerMinFlow].Msg, (long)r["id"], r["name"].ToString());
			return table.messages.log(Messages.eNumber.eSprinklerMinFlow, TableName, (long)r["id"], "min_flow", msg, (long)r["node"]);
		}

		internal long validate_allFlowing()
		{

			// warnings
			// real_flow = 0 warning
			// real_flow < min_flow warning
			DataTable dt = SqlUtils.read(@"select s.id,da.name FROM sprinklers s join design_areas da on da.id=s.design_area_id where real_flow =0 limit 5");

            // Zero real flow is checked first: up to five sprinklers are logged and 1 is returned
            // without the second check.
            if (dt.Rows.Count > 0)
			{
				foreach (DataRow r in dt.Rows)
				{
					var msg = string.Format(Messages.MessageText[Messages.eNumber.eSprinklerNoRealFlow].Msg, (long)r["id"], r["name"].ToString());
					table.messages.log(Messages.eNumber.eSprinklerNoRealFlow, TableName, (long)r["id"], "real_flow", msg, 0);
				}
                return 1;
            }

			// The 0.0001 margin keeps rounding from raising warnings: with min flow 10, a real
			// flow of 9.99995 is not below 9.9999 and passes, while 9.9998 is logged.
			dt = SqlUtils.read(@"select s.id,da.name FROM sprinklers s join design_areas da on da.id=s.design_area_id  where real_flow < min_flow - .0001");

            if (dt.Rows.Count > 0)
			{
				foreach (DataRow r in dt.Rows)
				{
					var msg = string.Format(Messages.MessageText[Messages.eNumber.eSprinklerRealFlowLtMinFlow].Msg, (long)r["id"], r["name"].ToString());
					table.messages.log(Messages.eNumber.eSprinklerRealFlowLtMinFlow, TableName, (long)r["id"], "real_flow", msg, 0);
				}
                return 1;
            }
			return 0;
		}
	}
}
