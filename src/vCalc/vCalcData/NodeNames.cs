/*
 * Keeps the project's node_names table in SQLite and a matching in-memory cache, mapping each node
 * number to its name, sprinkler flag, significance flag and elevation. read() reloads a DataTable
 * and rebuilds the currentNodeNames dictionary, and most write paths call it again so the cache
 * follows the database. Many members act on a single current row, which the setRow overloads move,
 * so a property read or writeNow call applies to whichever row was selected last. Elevations pass
 * through ConvertMetricImperial on the way in and out, and changes are announced to other parts of
 * the program through static events.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using configNameSpace;
using vCalc.Managers;
using System.Windows.Threading;
using BelsaVia;
using System.Reflection.Emit;
using vCalc.helpers;

namespace vCalcData
{
    /// <summary>
    /// Methods and properties here depend on instance state (row, dt, currentNodeNames), while the
    /// name counters and events are static and shared by every instance.
    /// </summary>
    public class NodeNames
    {
        #region  Data
        /// <summary>
        /// Current-row cursor behind the Id, Node, NodeName, Sprinkler, Elevation and Significant
        /// properties; it is null until a setRow call or read() has run.
        /// </summary>
        DataRow row;
        /// <summary>
        /// Filled by read(), which also adds the bool columns is_sprinkler and is_significant on
        /// top of the queried columns.
        /// </summary>
        public DataTable dt;
        /// <summary>
        /// Static, so every instance shares it. findNextFreeSprinklerName starts its search here,
        /// and the constructor and a project change (other than a close) reset it to 1.
        /// </summary>
        static int nextFreeSprinklerNumber;
        static int nextFreeNodeNumber;
        public long Id { get { return (long)row["id"]; } }
        public long Node { get { return (long)row["node"]; } set { writeNow("node", value); } }
        public string NodeName { get { return (string)row["node_name"]; } set { writeNow("node_name", value); } }
        public long Sprinkler { get { return (long)row["sprinkler"]; } set { writeNow("sprinkler", value); } }
        /// <summary>
        /// The getter returns the row value as stored, while the setter converts with MtoF before
        /// it writes both the row and the database column.
        /// </summary>
        public double Elevation { get { return (double)row["elevation"]; } set { writeNow("elevation", ConvertMetricImperial.MtoF(value)); } }
        /// <summary>
        /// Writes the row only, with no conversion and no save; processRows and the elevation
        /// branch of setFieldValue use it to hold the converted value in memory.
        /// </summary>
        public double ElevationNW { get { return (double)row["elevation"]; } set { row["elevation"] = value;  } }
        public long Significant { get { return (long)row["significant"]; } set { writeNow("significant", value); } }
        #endregion
        #region Events
        public delegate void nodenameChangedEventDelegate(string action, long id);
        /// <summary>
        /// Raised with "update" or "insert" and the node number after a row is written and the
        /// cache has been reloaded.
        /// </summary>
        public static event nodenameChangedEventDelegate nodenameChanged;
        public delegate void nodeZoomEventDelegate(long id);
        public static event nodeZoomEventDelegate nodeZoomEvent;

        public delegate void bulkRenameEventDelagate();
        public static event bulkRenameEventDelagate bulkRenameEvent;
        #endregion
        public bool isDirty { get; internal set; }
        public bool preventDuplicateNodeNames { get; internal set; }
        /// <summary>
        /// True only while isDuplicate calls changeNodeName to put the old name back, so handlers
        /// can tell that this rename did not come from the user.
        /// </summary>
        public bool ChangingNodeName { get; private set; }
        private readonly string TableName = "node_names";

        #region Properties
        /// <summary>
        /// Node number to cache entry, rebuilt from scratch by each read(); references from
        /// getCurrentNodes point to the old dictionary after a reload.
        /// </summary>
        public Dictionary<long, dNodes> currentNodeNames = new Dictionary<long, dNodes>();

        #endregion
        #region Constructors
        public NodeNames()
        {
            // Both static counters restart at 1 whenever an instance is created, so the numbering
            // search begins again from the smallest suffix.
            nextFreeNodeNumber=nextFreeSprinklerNumber = 1;
            vCalc.helpers.fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            ConvertMetricImperial.massSystemChangedEvent += NodeNames_massSystemChangedEvent;

        }

        private void NodeNames_massSystemChangedEvent(long newMassSystem)
        {
        }

        private void FileManager_projectChangedEvent(bool bInitial, bool bNewProject, string action)
        {
           // A close keeps the counters; any other project action starts numbering over.
           if (action == "close") return;
           nextFreeNodeNumber=nextFreeSprinklerNumber = 1;
        }
        #endregion

        #region update data
        /// <summary>
        /// Each writeNow overload updates the current row and saves the same column for that row's
        /// id straight away. A row must already be selected, because Id reads from row.
        /// </summary>
        public void writeNow(string index, string newVal)
        {
            row[index] = newVal;
            utils.saveNow(TableName, Id, index, newVal);
        }
        public void writeNow(string index, double newVal)
        {
            row[index] = newVal;
            utils.saveNow(TableName, Id, index, newVal);
        }
        public void writeNow(string index, long newVal)
        {
            row[index] = newVal;
            utils.saveNow(TableName, Id, index, newVal);
        }
        public void setRow(DataRow r)
		{
			row = r;
		}
        /// <summary>
        /// Selects the first row in dt whose node column equals the number and returns true. It
        /// returns false if nothing matches or Select throws, and in both cases row keeps its
        /// previous value.
        /// </summary>
        public bool setRow(long node)
        {
            var filter = "node = " + node;

            try
            {
                DataRow[] foundRows = dt.Select(filter);
                if (foundRows.Length >= 1)
                {
                    row = foundRows[0];
                    return true;
                }
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.vCalcData, "nodeName could not set row. Error:" + ex.Message);
                return false;
            }
            return false;
        }
        public bool setRow(string nodeName)
        {
            // Single quotes are doubled so the name stays inside the filter literal, for example
            // O'Hara becomes 'O''Hara'. A null name is searched as the empty string.
            var filter = "node_name = '" + (nodeName ?? "").Replace("'", "''") + "'";

            try
            {
                DataRow[] foundRows = dt.Select(filter);
                if (foundRows.Length >= 1)
                {
                    row = foundRows[0];
                    return true;
                }
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.vCalcData, "nodeName could not set row. Error:" + ex.Message);
                return false;
            }
            return false;
        }
        //Duplicate Node Names
        internal bool setFieldValue(string fieldName, object value)
        {
            if (fieldName == "node_name")
            {
                string senderNodeName = (string)value;
                // isDuplicate also restores the old name and opens the duplicate-name wizard page,
                // so returning false here needs no further handling.
                if (isDuplicate(Node, senderNodeName))
                {
                    return false;                    
                }
                else
                {
                    currentNodeNames[Node].NodeName = senderNodeName;
                    writeNow(fieldName, senderNodeName);

                    // The pipes table keeps its own copy of node names and elevations, so the new
                    // name is pushed there, and the supply table is reread to pick it up.
                    table.pipes.updateNodeNames(Node, Node, senderNodeName, getElevation(Node));
                    table.supply.read();
                }
                return true;
            }
            if (fieldName == "is_significant")
            {
                // The grid column holds a bool, but the table stores 0 or 1. A change in
                // significance invalidates the last hydraulic result, so calcState is set out of
                // date.
                long isSignificant = ((bool)value) ? 1 : 0;
                currentNodeNames[Node].isSignificant = isSignificant;
                writeNow("significant", isSignificant);
                vCalc.Calculations.hydraulicCalculation.calcState = vCalc.Calculations.eCalcStatus.outofDate;
                return true;
            }
            if (fieldName == "is_sprinkler")
            {
                long isSprinkler = ((bool)value) ? 1 : 0;
                currentNodeNames[Node].isSprinkler = isSprinkler;
                writeNow("sprinkler", isSprinkler);
                return true;
            }
            if (fieldName == "elevation")
            {
                // The grid passes elevation as text. The row and cache get the parsed number
                // unchanged, while the database gets its MtoF form.
                if (double.TryParse((string)value, out double result))
                {

                    currentNodeNames[Node].Elevation = result;
                    ElevationNW = result;
                    table.pipes.setElevation(Node, result);
                    utils.saveNow(TableName, Id, "elevation", ConvertMetricImperial.MtoF(result));
                }
                return true;
            }
            return false;
        }
        /// <summary>
        /// Looks up any other node that already uses nodeName and returns false if there is none.
        /// On a match it puts back the name currently stored for node through changeNodeName, then
        /// opens the wizard on the duplicate-name page with the clashing node number. The wizard
        /// window is created first if it does not exist yet.
        /// </summary>
        public bool isDuplicate(long node, string nodeName)
        {
            var sql = "select node from " + TableName + " where node_name='" + SqlUtils.fixText(nodeName) + "' and node!='" + node + "'; ";
            var o = SqlUtils.executeScalar(sql);
            if (o == null)
            {
                return false;
            }

            //value is reset so calculations aren't run again

            string oldVal = table.nodeNames.getNodeName(node);
            ChangingNodeName = true;
            RevitCmdNameSpace.HACommands.changeNodeName(node, oldVal);
            ChangingNodeName = false;

            if (DalsaVia.appInfo.wizardWindow == null)
            {
                DalsaVia.appInfo.wizardWindow = new vCalc.vWizard();
            }
            DalsaVia.appInfo.wizardWindow.goToPage(vCalc.vWizard.PageId.p80_DuplicateNodeName, o);
            DalsaVia.appInfo.wizardWindow.Show();
            return true;
        }

        public void read()
		{
            // The cache is cleared before the query, so if the query fails it stays empty.
            currentNodeNames = new Dictionary<long, dNodes>();
            using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
			{
                // Elevation is chosen by priority: the start_elevation of a pipe starting at the
                // node (1), then the end_elevation of a pipe ending there (2), then the node's own
                // stored value (3). For example, a node that starts a pipe at 10 and stores 3 gets
                // 10. The three image columns are the same constant for every row, for the grid's
                // buttons.
                cmd.CommandText = @"SELECT n.id, n.node,n.node_name, n.sprinkler, n.significant, 
                (SELECT elevation FROM
                        (SELECT start_elevation AS elevation, 1 as priority FROM pipes WHERE start = n.node 
                        UNION SELECT end_elevation AS elevation, 2 as priority FROM pipes WHERE end = n.node 
                        UNION SELECT elevation, 3 as priority FROM node_names WHERE node = n.node) 
                ORDER BY priority LIMIT 1) AS elevation,
                :del as delete_image,:add as add_image, :loc as loc_image
                FROM node_names n;";

                cmd.Parameters.Add("add", DbType.String).Value = configCommon.addPng;
                cmd.Parameters.Add("del", DbType.String).Value = configCommon.delPng;
                cmd.Parameters.Add("loc", DbType.String).Value = configCommon.showMePng;


                SQLiteDataReader r = cmd.ExecuteReader();
				dt = new DataTable();
				dt.Load(r);
                // These bool columns are filled from the 0/1 integer columns in processRows so
                // that grids can bind checkboxes to them.
                dt.Columns.Add("is_sprinkler", typeof(bool));
                dt.Columns.Add("is_significant", typeof(bool));
                processRows();

            }       
		}

        /// <summary>
        /// Reads the database directly rather than the cache, so it reflects writes that have not
        /// been reloaded yet. On an error it logs and returns whatever was collected, possibly an
        /// empty set.
        /// </summary>
        internal HashSet<long> GetInsignificantNodes()
        {
            HashSet<long> insignificantNodes = new HashSet<long>();
            try
            {
               using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
               {
                    cmd.CommandText = @"SELECT node FROM node_names WHERE significant = 0";
                    using SQLiteDataReader r = cmd.ExecuteReader();
                    while (r.Read())
                    {
                        insignificantNodes.Add(r.GetInt64(0));
                    }
               }
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vCalcData, "GetSignificantNodes error: " + ex.Message);
            }
            return insignificantNodes;
        }
        /// <summary>
        /// Like GetInsignificantNodes, but collects the nodes whose significant flag is 1.
        /// </summary>
        internal HashSet<long> GetSignificantNodes()
        {
            HashSet<long> significantNodes = new HashSet<long>();
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    cmd.CommandText = @"SELECT node FROM node_names WHERE significant = 1";
                    using SQLiteDataReader r = cmd.ExecuteReader();
                    while (r.Read())
                    {
                        significantNodes.Add(r.GetInt64(0));
                    }
                }
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vCalcData, "GetSignificantNodes error: " + ex.Message);
            }
            return significantNodes;
        }
        /// <summary>
        /// Walks every row through the shared row cursor, so after a read() the cursor is left on
        /// the last row. Each elevation is converted with FtoM, written back into the row, and
        /// copied into a fresh cache entry keyed by node.
        /// </summary>
        private void processRows()
        {
            foreach (DataRow dr in dt.Rows)
            {
                setRow(dr);
                row["is_sprinkler"] = (Sprinkler == 1);
                row["is_significant"] = (Significant == 1);
                ElevationNW = ConvertMetricImperial.FtoM(ElevationNW);
                currentNodeNames[Node] = new dNodes(Node, NodeName, Sprinkler, ElevationNW, Significant);
            }
        }

        /// <summary>
        /// Reads from the cache, so the value is in FtoM form and the node must exist, otherwise
        /// the lookup throws.
        /// </summary>
        internal double getElevation(long node)
        {
            return currentNodeNames[node].Elevation;
        }

        #endregion
        #region crud
        /// <summary>
        /// If the name already exists on any node, that node's number is returned and nothing is
        /// written. For example, update(12, "N5") returns 7 when node 7 is already called N5. If
        /// nid has no row, it is inserted as a non-sprinkler. Otherwise the name and the
        /// MtoF-converted elevation are updated, the cache is reloaded and an "update" event is
        /// raised.
        /// </summary>
        internal long update(long nid, string nodeName, double elevation = 0)
        {
            if (setRow(nodeName))
            {
                return Node;
            }

            if (!setRow( nid))
            {
                return insert(nid, nodeName, 0, elevation);
            }

            try
            {                
                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    cmd.CommandText = "update " + table.nodeNames.TableName + " set node_name =:node_name,elevation =:elevation where node=:node";
                    cmd.Parameters.Add("node", DbType.Int32).Value = nid;
                    cmd.Parameters.Add("node_name", DbType.String).Value = nodeName;
                    cmd.Parameters.Add("elevation", DbType.Double).Value = ConvertMetricImperial.MtoF(elevation);

                    cmd.ExecuteNonQuery();
                    read();

                    nodenameChanged?.Invoke("update", nid);
                }
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vCalcData, "node_names save() error:" + ex.Message);
            }
            return nid;
        }

        /// <summary>
        /// With emitEvents false, the name is written to the database only, and the cache and dt
        /// stay stale until a later read().
        /// </summary>
        internal long updateNodeName(long nid, string nodeName, bool emitEvents = true)
        {
            try
            {
                SqlUtils.executeNonQuery("update " + table.nodeNames.TableName + " set node_name ='" + SqlUtils.fixText(nodeName) + "' where node='" + nid + "';");
                if (emitEvents)
                {
                    read();
                    nodenameChanged?.Invoke("update", nid);
                }
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.vCalcData, "node_names save() error:" + ex.Message);
            }
            return nid;
        }

        /// <summary>
        /// Returns the stored name for the node number, or null when there is no row.
        /// </summary>
        public string checkForExisting(int eid)
        {
            using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
            {
                cmd.CommandText = "select node_name from node_names where node='" + eid + "';";
                object o = cmd.ExecuteScalar();
                if (o == null)
                {
                    return null;
                }
                else
                {
                    return (string)o;
                }
            }
        }

        /// <summary>
        /// A node number of -1 means the caller has no element id, so a new number is generated
        /// from the row id by the name-only insert. Otherwise the row is stored under eId. The
        /// cache is reloaded and the cursor is set to the new row before the "insert" event is
        /// raised, so handlers can read its properties.
        /// </summary>
        internal long insert(long eId, string nodename, long sprinkler = 0, double elevation = 0)
        {
            long nodeId = eId; //revit element Id
            if (nodeId == -1)
            {
                return insert(nodename);
            }
            using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
            {
                cmd.CommandText = "insert into node_names ( node,node_name,sprinkler,elevation) VALUES(:node,:node_name,:sprinkler,:elevation)";
                cmd.Parameters.Add("node", DbType.Int32).Value = nodeId;
                cmd.Parameters.Add("node_name", DbType.String).Value = nodename;
                cmd.Parameters.Add("sprinkler", DbType.Int32).Value = sprinkler;
                cmd.Parameters.Add("elevation", DbType.Double).Value = ConvertMetricImperial.MtoF(elevation);

                cmd.ExecuteNonQuery();
                read();
                setRow(nodeId);
            }
            nodenameChanged?.Invoke("insert", nodeId);
            return nodeId;
        }

        /// <summary>
        /// An empty dictionary leaves the table untouched. Otherwise every row is deleted first,
        /// then each entry is inserted inside one transaction and the cache is reloaded.
        /// </summary>
        internal void insertBulk(Dictionary<long, dNodes> nodeIds)
        {
            if (nodeIds.Keys.Count == 0) { return; }
            // deleteAll runs before and outside the transaction. If an insert throws, the
            // transaction is rolled back without commit and the exception is logged, which leaves
            // the table empty; the read() below then loads it that way.
            deleteAll();
            try
            {                
                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    using(SQLiteTransaction dbTransaction = table.vCalcProjectSqlConnection.BeginTransaction())
                    {
                        foreach (dNodes n in nodeIds.Values)
                        {
                            cmd.CommandText = "insert into " + table.nodeNames.TableName + " ( node,node_name,sprinkler,elevation, significant) VALUES(:node,:node_name,:sprinkler,:elevation,:significant)";
                            cmd.Parameters.Add("node", DbType.Int32).Value = n.Node;
                            cmd.Parameters.Add("node_name", DbType.String).Value = n.NodeName;
                            cmd.Parameters.Add("sprinkler", DbType.Int32).Value = n.isSprinkler;
                            cmd.Parameters.Add("elevation", DbType.Double).Value = ConvertMetricImperial.MtoF(n.Elevation);
                            cmd.Parameters.Add("significant", DbType.Int32).Value = n.isSignificant;

                            cmd.ExecuteNonQuery();
                        }
                        dbTransaction.Commit();
                    }
                }
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vCalcData, "Table Node Name, bulk insert error:" + ex.Message);
            }
           read();
        }

        /// <summary>
        /// Replaces the whole table with nodes from a generated drawing, with no empty check and no
        /// transaction. Elevation is taken from position.Z as is, without MtoF. A node counts as a
        /// sprinkler if its type is SPRINKLER or FLOWINGSPRINKLER.
        /// </summary>
        public void insertBulkGenerated( Dictionary<string, SimpleDrawNode> nodes)
        {
            deleteAll();
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {

                    using (var node = nodes.GetEnumerator())
                    {
                        while(node.MoveNext())
                        {
                            cmd.CommandText = "insert into " + table.nodeNames.TableName + " ( node,node_name,sprinkler,elevation) VALUES(:node,:node_name,:sprinkler,:elevation)";
                            cmd.Parameters.Add("node", DbType.Int32).Value = node.Current.Value.node_id;
                            cmd.Parameters.Add("node_name", DbType.String).Value = node.Current.Value.node_label;
                            cmd.Parameters.Add("sprinkler", DbType.Int32).Value = node.Current.Value.nt == SimpleDrawNode.NodeType.SPRINKLER || node.Current.Value.nt == SimpleDrawNode.NodeType.FLOWINGSPRINKLER ? 1 : 0;
                            cmd.Parameters.Add("elevation", DbType.Double).Value = node.Current.Value.position.Z;

                            cmd.ExecuteNonQuery();

                            // The progress bar belongs to the UI thread, so each step is invoked
                            // on its dispatcher at ContextIdle priority, and the loop waits for it
                            // before the next insert.
                            node.Current.Value.draw_options.pm.form.Dispatcher.Invoke(() =>
                            {
                                node.Current.Value.draw_options.pm.form.progressBar.Value += 1;
                            }, DispatcherPriority.ContextIdle);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vCalcData, "Table Node Name, bulk insert error:" + ex.Message);
            }
            read();
        }

        /// <summary>
        /// Inserts with the placeholder node -999, reads that row back to learn its generated id,
        /// then sets node equal to the id. The new node number therefore matches the row id. This
        /// relies on the -999 row being the only one at that moment, since Rows[0] is taken.
        /// </summary>
        public long insert(string nodeName)
        {
            long nodeId = 0;

            using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
            {
                cmd.CommandText = "insert into " + table.nodeNames.TableName + " ( node,node_name) VALUES(-999,:node_name); ";
                cmd.Parameters.Add("node_name", DbType.String).Value = nodeName;

                cmd.CommandText += "select * from " + table.nodeNames.TableName + " where node=-999";

                SQLiteDataReader r = cmd.ExecuteReader();
                DataTable _dt = new DataTable();
                _dt.Load(r);
                //we need to get the new id, store it, then put it into node
                nodeId = (Int64)_dt.Rows[0]["id"]; // the generated id
                cmd.CommandText = "update " + table.nodeNames.TableName + " set node =:node where id=:id";
                cmd.Parameters.Add("id", DbType.Int32).Value = nodeId;
                cmd.Parameters.Add("node", DbType.Int32).Value = nodeId;
                cmd.ExecuteNonQuery();
                read();
                setRow(nodeId);
            }
            return nodeId;
        }

        #endregion
        #region node name
        /// <summary>
        /// Numbers at or below -1 map to the unassigned label. An unknown number gets a new row
        /// named with that number as text. That row's node number is the generated id, not the
        /// requested number, and NodeName is then read from the row that insert selected.
        /// </summary>
        public string getNodeName(long node)
        {
            if(node<=-1) return configHA.unassigned;
            if (setRow(node))
            {
                return NodeName;
            }
            insert(node.ToString());
            return NodeName;
        }

        /// <summary>
        /// Returns -1 for the unassigned label or a blank name. It returns the node already
        /// carrying the name, or inserts a new node for it and returns the new number.
        /// </summary>
        public long setNodeName(string nodeName = "")
		{
            if (nodeName == configHA.unassigned) { return -1; }
            if (nodeName.Trim().Length == 0)
            {
                return -1;
            }
            if (!setRow(nodeName))
            {
                insert(nodeName);
            }
            return Node;
        }

        public long setNodeName(string newNodeName, long nodeId)
		{
            if (newNodeName == configHA.unassigned) { return -1; }
            // update is given elevation 0, so when nodeId exists its stored elevation is replaced
            // by the converted zero along with the new name.
            return update(nodeId, newNodeName, 0);
        }
        #endregion
        /// <summary>
        /// Counts up from the shared counter until prefix plus number is not a name in the cache,
        /// then stores that number. Calls made before the name is inserted therefore return the
        /// same name again. For example, with the counter at 1 and names prefix1 and prefix2
        /// present, it returns prefix3 and sets the counter to 3.
        /// </summary>
        public string findNextFreeSprinklerName()
        {
            string nextFreeName = "";
            for (int x = nextFreeSprinklerNumber; x < 210000; x++)
            {
                nextFreeName = configHA.sprinklerPrefix + x;
                bool exists = false;
                foreach (dNodes n in currentNodeNames.Values)
                {
                    if (n.NodeName == nextFreeName)
                    {
                        exists = true;
                        break;
                    }
                }
                if (!exists)
                {
                    nextFreeSprinklerNumber = x;
                    return nextFreeName;
                }
            }
            // When every number up to 209999 is taken, the counter goes back to 1 and the last
            // name tried is returned, even though it exists.
            nextFreeSprinklerNumber = 1;
            return nextFreeName;
        }

        /// <summary>
        /// Same search as findNextFreeSprinklerName, using the node prefix and its own static
        /// counter.
        /// </summary>
        public string findNextFreeNodeName()
        {
            string nextFreeName = "";
            for (int x = nextFreeNodeNumber; x < 210000; x++)
            {
                nextFreeName = configHA.nodePrefix + x;
                bool exists = false;
                foreach (dNodes n in currentNodeNames.Values)
                {
                    if (n.NodeName == nextFreeName)
                    {
                        exists = true;
                        break;
                    }
                }
                if (!exists)
                {
                    nextFreeNodeNumber = x;
                    return nextFreeName;
                }
            }
            nextFreeNodeNumber = 1;
            return nextFreeName;
        }

        /// <summary>
        /// Asks the database, not the cache. If no name starts with prefix, the bare prefix is
        /// returned. Otherwise it returns the first prefix plus number from 1 that is not taken;
        /// for example, with "A" and "A1" present it returns "A2". The prefix goes into a LIKE
        /// pattern, so % or _ in it act as wildcards, and errors also return the bare prefix.
        /// </summary>
        public string findNextNodeName(string prefix)
        {
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    cmd.CommandText = "select node_name from node_names where node_name like :prefix || '%';";
                    cmd.Parameters.Add("prefix", DbType.String).Value = prefix;
                    SQLiteDataReader r = cmd.ExecuteReader();
                    DataTable _dt = new DataTable();
                    _dt.Load(r);
                    List<string> existingNodeNames = _dt.AsEnumerable().Select(p => p.Field<string>("node_name")).ToList();
                    if (existingNodeNames.Count == 0) { return prefix; }
                    string nextFreeName = "";
                    for (int x = 1; x < 210000; x++)
                    {
                        nextFreeName = prefix + x;
                        if (!existingNodeNames.Contains(nextFreeName))
                        {
                            return nextFreeName;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vCalcData, "findNextNodeName error:" + ex.Message);
            }
                    //default value
                    return prefix;
        }

        public Dictionary<long, dNodes> getCurrentNodes()
        {
            return currentNodeNames;
        }
        /// <summary>
        /// Returns the smallest number from 1 that is not a key in the cache, or -1 if all of them
        /// up to 209999 are used.
        /// </summary>
        public long nextFreeId()
        {
            for (int x = 1; x < 210000; x++)
            {
                if (!currentNodeNames.ContainsKey(x))
                {
                    return x;
                };
            }
            return -1;
        }

        /// <summary>
        /// A node that already has a row keeps its name and its sprinkler flag. A new node gets the
        /// next free sprinkler name, the sprinkler flag 1 and elevation 0.
        /// </summary>
        public string addSprinkler(long eId)
        {
            if (setRow(eId))
            {
                return NodeName;
            }
            string _newName = findNextFreeSprinklerName();
            insert(eId, _newName, 1, 0);
            return _newName;
        }

        /// <summary>
        /// Clears the flag on every row. Pass false when a later step, such as SyncWithSimplePipes,
        /// will mark the calculation out of date itself.
        /// </summary>
        public void ResetSignificant(bool triggerRecalc = true)
        {
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    cmd.CommandText = "update " + TableName + " set significant = 0;";
                    cmd.ExecuteNonQuery();
                }
                read();
                if (triggerRecalc)
                {
                    vCalc.Calculations.hydraulicCalculation.calcState = vCalc.Calculations.eCalcStatus.outofDate;
                }
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vCalcData, "node_names resetSignificant() error:" + ex.Message);
            }
        }

        public void SyncWithSimplePipes()
        {
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    // Only sets flags and never clears them, so calling ResetSignificant first
                    // gives exactly the nodes that appear as a start or end in pipes_simple.
                    cmd.CommandText = "update " + TableName + " set significant = 1 WHERE node IN (SELECT start FROM pipes_simple UNION SELECT end FROM pipes_simple);;";
                    cmd.ExecuteNonQuery();
                }
                read();
                vCalc.Calculations.hydraulicCalculation.calcState = vCalc.Calculations.eCalcStatus.outofDate;

            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vCalcData, "node_names syncSignificant() error:" + ex.Message);
            }
        }

        /// <summary>
        /// Built from the cache. If two nodes share a name, NameToId keeps the one visited last.
        /// </summary>
        public AllNodeData GetAllNodeData()
        {
            AllNodeData nodeData = new AllNodeData();

            foreach (var node in currentNodeNames.Values)
            {
                nodeData.IdToName[node.Node] = node.NodeName;
                nodeData.NameToId[node.NodeName] = node.Node;
            }

            return nodeData;
        }

        /// <summary>
        /// Cache entry for one node. The flags are stored as 0/1 numbers and the elevation in the
        /// FtoM form produced by processRows.
        /// </summary>
        public class dNodes
        {
            public long Node { get; set; }
            public string NodeName { get; set; }
            public long isSprinkler { get; set; }
            public long isSignificant { get; set; }
            public double Elevation { get; set; }
     
            public dNodes(long node, string nodeName, long isSprinkler, double elevation, long significant = 0)
            {
                this.isSprinkler = isSprinkler;
                this.Node = node;
                this.NodeName = nodeName;
                this.Elevation = elevation;
                this.isSignificant = significant;
            }
        }
        public class AllNodeData
        {
            // Dictionary to store node ID to node name mappings
            public Dictionary<long, string> IdToName { get; set; } = new Dictionary<long, string>();

            // Dictionary to store node name to node ID mappings
            public Dictionary<string, long> NameToId { get; set; } = new Dictionary<string, long>();
        }
        /// <summary>
        /// Deletes every row without reloading the cache; callers reload afterwards. When dt held
        /// rows, the table's sqlite_sequence entry is also removed, so generated ids restart and
        /// the name-only insert hands out low node numbers again. Errors are rethrown.
        /// </summary>
        public void deleteAll()
        {
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    cmd.CommandText = "delete from " + TableName + ";";
                    if (dt!=null && dt.Rows.Count>0)
                    {
                        cmd.CommandText += "delete from sqlite_sequence where name ='" + TableName + "';";
                    }
                    cmd.ExecuteNonQuery();

                }
            }
            catch (Exception)
            {
                throw;
            }

        }

        /// <summary>
        /// Pipes and supply are unassigned from the node and the calculation is marked out of date
        /// even when the database delete fails.
        /// </summary>
        public void delete(long node)
        {
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    cmd.CommandText = "delete from " + TableName + " where node=:node";
                    cmd.Parameters.Add("node", DbType.Int32).Value = node;
                    cmd.ExecuteNonQuery();
                    read();

                }
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vCalcData, "node_names delete() error:" + ex.Message);
            }
            table.pipes.setNodeUnAssigned( node);
            table.supply.setNodeUnAssigned(node);
            vCalc.Calculations.hydraulicCalculation.calcState = vCalc.Calculations.eCalcStatus.outofDate;
        }

        #region nodes
        
        /// <summary>
        /// Returns one row for each node that is the start or end of any pipe. Flow, k-factor and
        /// pressure are taken for the current design area, and missing values from sprinklers, prv
        /// and fixed_flows default to 0. Sprinklers come first, then shorter names before longer
        /// ones, so N2 sorts before N10.
        /// </summary>
        public DataTable nodeAnalysis()
        {
            DataTable r = new DataTable();
            using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
            {
                cmd.CommandText = "SELECT n.node,n.node_name,n.sprinkler,s.real_flow, " +
                                    "IIF(s.kfactor IS NULL, 0.0, s.kfactor) as kfactor, " +
                                    "(SELECT elevation FROM " +
                                        "(SELECT start_elevation AS elevation FROM pipes WHERE start = n.node " +
                                        "UNION " +
                                        "SELECT end_elevation AS elevation FROM pipes WHERE end = n.node) " +
                                    "LIMIT 1) AS elevation, " +
                                    "(SELECT pressure FROM " +
                                     "(SELECT start_pressure AS pressure FROM pipes " +
                                        "JOIN pipes_results ON pipes.id = pipes_results.pipes_id AND pipes_results.design_area_id = :design_area_id " +
                                        "WHERE pipes.start = n.node " +
                                        "UNION " +
                                        "SELECT end_pressure AS pressure FROM pipes " +
                                        "JOIN pipes_results ON pipes.id = pipes_results.pipes_id AND pipes_results.design_area_id = :design_area_id " +
										"WHERE end = n.node) " +
                                    "LIMIT 1) AS pressure, " +
                                    "IIF(prv.max_pressure IS NULL, 0.0, prv.max_pressure) as maxpressure, " +
                                    "IIF(fixed_flows.flow IS NULL, 0.0, fixed_flows.flow) as flow " +
                                    "FROM node_names n " +
                                    "LEFT JOIN sprinklers s on s.node=n.node AND s.design_area_id = :design_area_id " +
                                    "LEFT JOIN prv ON prv.node = n.node " +
                                    "LEFT JOIN fixed_flows ON fixed_flows.node = n.node " +
                                    "WHERE n.node IN (SELECT distinct(start) FROM pipes UNION SELECT DISTINCT(end) from pipes) " +
                                    "order by n.sprinkler DESC ,length(n.node_name), n.node_name ";
                cmd.Parameters.Add("design_area_id", DbType.String).Value = table.designAreas.Id;
                SQLiteDataReader dr = cmd.ExecuteReader();
                r = new DataTable();
                r.Load(dr);
            }

            return r;
        }
        #endregion

        /// <summary>
        /// True if a row has the trimmed name. Errors also return true, so callers treat the name
        /// as taken.
        /// </summary>
        internal bool checkNodeName(string nodeName)
        {
           try
           {
                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                        cmd.CommandText = "select node_name from node_names where node_name =:node_name;";
                        cmd.Parameters.Add("node_name", DbType.String).Value = nodeName.Trim();
                        SQLiteDataReader r = cmd.ExecuteReader();
                        DataTable _dt = new DataTable();
                        _dt.Load(r);

                    return _dt.Rows.Count != 0;
                }
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vCalcData, "checkNodeName error:" + ex.Message);
            }
            return true;
        }

        /// <summary>
        /// Lets other code raise the static zoom request for a node without access to the event
        /// itself.
        /// </summary>
        public void CallNodeZoomEvent(long nodeId)
        {
            nodeZoomEvent?.Invoke(nodeId);
        }

        internal void CallBulkRename()
        {
            bulkRenameEvent?.Invoke();
        }
    }

    

}
