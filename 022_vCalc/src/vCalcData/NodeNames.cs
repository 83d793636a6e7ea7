/*
 * Keeps the project's node_names SQLite table in step with an in-memory DataTable (dt) and a
 * dictionary of dNodes keyed by node number. read() loads every row, picks each node's elevation
 * from connected pipes before its own column, converts it with FtoM in processRows, and rebuilds
 * currentNodeNames. The instance works like a cursor: setRow chooses the current DataRow, and the
 * Node, NodeName, Sprinkler, Elevation and Significant properties read that row, with setters
 * saving straight to the database through writeNow. Most insert, update and delete methods run
 * their SQL and then call read() again so dt and the dictionary match the table. Static events
 * tell listeners about name changes, zoom requests and bulk renames.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using configNameSpace;
using RevitCmdNameSpace;
using vCalc.Calculations;
using vCalc.helpers;
using vCalc.Managers;
using BelsaVia;
using static vCalc.Managers.SimpleDrawNode;

namespace vCalcData {

    /// <summary>
    /// Reading any row-backed property before a setRow call fails, because row is still null.
    /// </summary>
    public class NodeNames {
        public delegate void nodenameChangedEventDelegate(string action, long id);
        public delegate void nodeZoomEventDelegate(long id);

        public delegate void bulkRenameEventDelagate();

        private DataRow row;
        public DataTable dt;
        /// <summary>
        /// Primary key of the row, used by writeNow to find the row to save; separate from Node,
        /// the node number other tables refer to.
        /// </summary>
        public long Id => (long)row["id"];
        public long Node {
            get {
                return (long)row["node"];
            }
            set {
                writeNow("node", value);
            }
        }

        public string NodeName {
            get {
                return (string)row["node_name"];
            }
            set {
                writeNow("node_name", value);
            }
        }

        public long Sprinkler {
            get {
                return (long)row["sprinkler"];
            }
            set {
                writeNow("sprinkler", value);
            }
        }
        /// <summary>
        /// The getter returns whatever is in the current row. After processRows that value has
        /// already been converted with FtoM. The setter converts with MtoF before both the row and
        /// the database receive it.
        /// </summary>
        public double Elevation {
            get {
                return (double)row["elevation"];
            }

            set {
                writeNow("elevation", ConvertMetricImperial.MtoF(value, true));
            }
        }

        /// <summary>
        /// Changes only the in-memory row and saves nothing. processRows uses it to convert
        /// elevations in place, and setFieldValue uses it before making its own database write.
        /// </summary>
        public double ElevationNW {
            get {
                return (double)row["elevation"];
            }
            set {
                row["elevation"] = value;
            }
        }

        public long Significant {
            get {
                return (long)row["significant"];
            }

            set {
                writeNow("significant", value);
            }
        }

        public static event nodenameChangedEventDelegate nodenameChanged;
        public static event nodeZoomEventDelegate nodeZoomEvent;
        public static event bulkRenameEventDelagate bulkRenameEvent;
        public bool isDirty { get; internal set; }
        public bool preventDuplicateNodeNames { get; internal set; }
        /// <summary>
        /// True only while isDuplicate is inside its HACommands.changeNodeName call, so code
        /// reached from that call can detect it.
        /// </summary>
        public bool ChangingNodeName { get; private set; } = false;
        private readonly string TableName = "node_names";

        /// <summary>
        /// Node number to dNodes snapshot. read() replaces it with a new instance each time.
        /// </summary>
        public Dictionary<long, dNodes> currentNodeNames = new Dictionary<long, dNodes>();

        /// <summary>
        /// Both name counters start at 1 and are static, so every instance shares them. The
        /// handlers are subscribed to static events.
        /// </summary>
        public NodeNames() {
            nextFreeNodeNumber = nextFreeSprinklerNumber = 1;
            fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            ConvertMetricImperial.massSystemChangedEvent += NodeNames_massSystemChangedEvent;
        }

        private void NodeNames_massSystemChangedEvent(long newMassSystem) {
        }
        /// <summary>
        /// Any project action other than "close" restarts the sprinkler and node name searches from
        /// 1.
        /// </summary>
        private void FileManager_projectChangedEvent(bool bInitial, bool bNewProject, string action) {
            if (action != "close") {
                nextFreeNodeNumber = nextFreeSprinklerNumber = 1;
                return;
            }
        }

        /// <summary>
        /// Needs a current row from setRow. The column is updated in memory first, then saved for
        /// this row's Id.
        /// </summary>
        public void writeNow(string index, string newVal) {
            row[index] = newVal;
            utils.saveNow(TableName, Id, index, newVal);
        }

        public void writeNow(string index, double newVal) {
            row[index] = newVal;
            utils.saveNow(TableName, Id, index, newVal);
        }

        public void writeNow(string index, long newVal) {
            row[index] = newVal;
            utils.saveNow(TableName, Id, index, newVal);
        }

        public void setRow(DataRow r) {
            row = r;
        }

        /// <summary>
        /// Takes the first row whose node matches. If nothing matches or the filter throws, it
        /// returns false and leaves the current row as it was.
        /// </summary>
        public bool setRow(long node) {
            string selStr = "node = " + node.ToString();
            try {
                DataRow[] rows = dt.Select(selStr);
                if (rows.Length >= 1) {
                    row = rows[0];
                    return true;
                }
            }
            catch (System.Exception ex) {
                log.warn(log.eApp.CalcData, "nodeName could not set row. " +
                                          "Error:" + ex.Message);
            }
            return false;
        }

        public bool setRow(string nodeName) {
            // Single quotes are doubled for the DataTable filter, so A'1 becomes 'A''1'. A null
            // name becomes an empty string literal.
            string selStr = "node_name = " + "'" + nodeName?.Replace("'", "''") + "'";
            try {
                DataRow[] rows = dt.Select(selStr);
                if (rows.Length >= 1) {
                    row = rows[0];
                    return true;
                }
            }
            catch (System.Exception ex) {
                log.warn(log.eApp.CalcData, "nodeName could not set row. " +
                                          "Error:" + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Applies an edit from a grid column named by fieldName to the current row. It returns
        /// false for a duplicate name or an unknown field. For elevation it returns true even when
        /// the text does not parse, and then nothing changes.
        /// </summary>
        internal bool setFieldValue(string fieldName, object value) {
            if (fieldName == "node_name") {
                string value1 = (string)value;
                var nodeId = Node;
                // If the name is a duplicate, isDuplicate has already restored the old name and
                // opened the wizard, so this method only reports failure.
                if (isDuplicate(nodeId, value1)) {
                    return false;
                }
                currentNodeNames[nodeId].NodeName = value1;
                writeNow(fieldName, value1);
                // The same node number is passed as both the old and new node, so pipes keep their
                // node and only receive the new name and its cached elevation.
                table.pipes.updateNodeNames(nodeId, nodeId, value1, getElevation(nodeId));
                table.supply.read();
                return true;

            }
            if (fieldName == "is_significant") {
                // The grid sends a bool, but the table stores 0 or 1.
                long isSignificant = (bool)value ? 1 : 0;
                currentNodeNames[Node].isSignificant = isSignificant;
                writeNow("significant", isSignificant);
                // Significance feeds the hydraulic calculation, so existing results are flagged as
                // out of date.
                hydraulicCalculation.calcState = eCalcStatus.outofDate;
                return true;

            }
            if (fieldName == "is_sprinkler") {
                long isSprinkler = (bool)value ? 1 : 0;
                currentNodeNames[Node].isSprinkler = isSprinkler;
                writeNow("sprinkler", isSprinkler);
                return true;
            }
            if (fieldName == "elevation") {
                bool bOk = double.TryParse((string)value, out double elevation);
                if (bOk) {
                    currentNodeNames[Node].Elevation = elevation;
                    // The row keeps the value as entered, while the database receives the
                    // MtoF-converted value on the next line.
                    ElevationNW = elevation;
                    table.pipes.setElevation(Node, elevation);
                    utils.saveNow(TableName, Id, "elevation", ConvertMetricImperial.MtoF(elevation, true));
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Looks for another node that already uses nodeName. With no match, returns false. With a
        /// match, the old name is put back through HACommands, and the wizard's duplicate-name page
        /// opens with the conflicting node number.
        /// </summary>
        public bool isDuplicate(long node, string nodeName) {
            //first, check if its in the database          
            var theCmd = SqlUtils.executeScalar("select node from " + TableName + " where node_name='" + SqlUtils.fixText(nodeName) + "' and node!='" + node.ToString() + "'; ", true);
            if (theCmd == null) {
                return false;
            }
            //Its a name that exists already

            string nodeOldName = table.nodeNames.getNodeName(node);
            ChangingNodeName = true;
            HACommands.changeNodeName(node, nodeOldName);   //changeNodeName to nodeOldName or let the user change it in the wizard
            ChangingNodeName = false;

            // The wizard window is created only when needed and then reused.
            if (DalsaVia.appInfo.wizardWindow == null) {
                DalsaVia.appInfo.wizardWindow = new vCalc.vWizard();
            }
            DalsaVia.appInfo.wizardWindow.goToPage(vCalc.vWizard.PageId.p80_DuplicateNodeName, theCmd);
            DalsaVia.appInfo.wizardWindow.Show();
            return true;
        }
        /// <summary>
        /// Reloads the whole table into a new DataTable and a new dictionary.
        /// </summary>
        public void read() {
            currentNodeNames = new Dictionary<long, dNodes>();

            using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection)) {
                // The elevation comes from the lowest-priority source that has one: 1 is
                // start_elevation of a pipe starting at the node, 2 is end_elevation of a pipe
                // ending there, and 3 is the node's own column. For example, a pipe starting at
                // node 5 with start_elevation 10 wins over node 5's own value of 3. The three
                // image columns hold the same bound value on every row.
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
                SQLiteDataReader rdr = cmd.ExecuteReader();
                dt = new DataTable();
                dt.Load(rdr);
                // These bool columns exist only in memory and are filled from the 0/1 columns in
                // processRows.
                dt.Columns.Add("is_sprinkler", typeof(bool));
                dt.Columns.Add("is_significant", typeof(bool));
                processRows();
            }
        }

        /// <summary>
        /// Returns nodes whose significant flag is 0. On a database error it logs and returns
        /// whatever was collected, which may be nothing. Rows with a NULL flag are not in either
        /// this set or GetSignificantNodes.
        /// </summary>
        internal HashSet<long> GetInsignificantNodes() {
            HashSet<long> retSigNodes = new HashSet<long>();
            try {
                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection)) {
                    cmd.CommandText = "SELECT node FROM node_names WHERE significant = 0";
                    using (SQLiteDataReader rdr = cmd.ExecuteReader())
                    while (rdr.Read()) {
                        retSigNodes.Add(rdr.GetInt64(0));
                    }
                }
            }
            catch (System.Exception ex) {
                log.fatal(log.eApp.CalcData, "GetSignificantNodes error: " + ex.Message, true);
            }
            return retSigNodes;
        }

        internal HashSet<long> GetSignificantNodes() {
            HashSet<long> retSigNodes = new HashSet<long>();
            try {
                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection)) {
                    cmd.CommandText = "SELECT node FROM node_names WHERE significant = 1";
                    using (SQLiteDataReader rdr = cmd.ExecuteReader())
                    while (rdr.Read()) {
                        retSigNodes.Add(rdr.GetInt64(0));
                    }
                }
            }
            catch (System.Exception ex) {
                log.fatal(log.eApp.CalcData, "GetSignificantNodes error: " + ex.Message, true);
            }
            return retSigNodes;
        }

        /// <summary>
        /// Moves the cursor through every row, so afterward the current row is the last one. Each
        /// elevation is converted in place with FtoM before the dNodes snapshot copies it. If a
        /// node number appears in two rows, the later row replaces the earlier one in the
        /// dictionary.
        /// </summary>
        void processRows() {
            foreach (DataRow r in dt.Rows) {
                setRow(r);
                r["is_sprinkler"] = Sprinkler == 1;
                r["is_significant"] = Significant == 1;
                ElevationNW = ConvertMetricImperial.FtoM(ElevationNW, false);
                currentNodeNames[Node] = new dNodes(Node, NodeName, Sprinkler, ElevationNW, Significant);
            }
        }

        /// <summary>
        /// Uses the cached snapshot only, and throws KeyNotFoundException for a node that read()
        /// did not load.
        /// </summary>
        internal double getElevation(long node) {
            return currentNodeNames[node].Elevation;
        }

        /// <summary>
        /// If any row already has nodeName, that row's node is returned unchanged, even when it
        /// differs from nid. If nid has no row, a new non-sprinkler row is inserted. Otherwise the
        /// name and MtoF-converted elevation are updated, the table is reloaded, and "update" is
        /// raised.
        /// </summary>
        internal long update(long nid, string nodeName, double elevation = 0) {
            //if this row already exists, dont update, just pass back the id
            //my function Set Row sets the current row depending on select
            bool byIndex = setRow(nodeName);
            if (byIndex) {
                return Node;
            }
            byIndex = setRow(nid);
            if (!byIndex) {
                return insert(nid, nodeName, 0, elevation);
            }

            //otherwise we need to update this row (nid is unique)
            try {
                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection)) {
                    cmd.CommandText = "update " + table.nodeNames.TableName + " set node_name =:node_name," +
                        "elevation =:elevation where node=:node";
                    cmd.Parameters.Add("node", DbType.Int64).Value = nid;
                    cmd.Parameters.Add("node_name", DbType.String).Value = nodeName;
                    cmd.Parameters.Add("elevation", DbType.Double).Value = ConvertMetricImperial.MtoF(elevation, true);
                    cmd.ExecuteNonQuery();
                    read();
                    nodenameChanged?.Invoke("update", nid);
                }
            }
            catch (System.Exception ex_) {
                log.fatal(log.eApp.CalcData, "node_names save() error:" + ex_.Message, true);
            }
            return nid;
        }

        /// <summary>
        /// The name is escaped with fixText and written by SQL alone. With emitEvents false there
        /// is no read(), so dt and currentNodeNames keep the old name until the next reload. Errors
        /// are logged as warnings.
        /// </summary>
        internal long updateNodeName(long nid, string nodeName, bool emitEvents = true) {
            try {
                SqlUtils.executeNonQuery("update " + table.nodeNames.TableName + " set node_name ='" + SqlUtils.fixText(nodeName) + "'" +
                    " where node='" + nid.ToString() + "';");

                if (emitEvents) {
                    read();
                    nodenameChanged?.Invoke("update", nid);
                }
            }
            catch (System.Exception ex_) {
                log.warn(log.eApp.CalcData, "node_names save() error:" + ex_.Message);
            }
            return nid;
        }

        /// <summary>
        /// Returns the stored name for the node, or null when no row exists.
        /// </summary>
        public string checkForExisting(int eid) {
            using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection)) {

                cmd.CommandText = "select node_name from node_names where node='" + eid.ToString() + "';";
                var rt = cmd.ExecuteScalar();  //the value returned goes into field 0, of row 0
                if (rt == null) { return null; }

                return (string)rt;

            }
        }

        /// <summary>
        /// An eId of -1 makes insert(string) assign the node number from the autoincrement id.
        /// Otherwise the given number is stored. After reloading, the new row becomes current and
        /// "insert" is raised.
        /// </summary>
        internal long insert(long eId, string nodename, long sprinkler, double elevation) {
            //NULL won't increment the primary key, so set eid =-1 to force auto increment
            long nid = eId;
            if (nid == -1) {
                return insert(nodename);
            }
            using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection)) {

                cmd.CommandText = "insert into node_names ( node,node_name,sprinkler,elevation) VALUES" +
                    "(:node,:node_name,:sprinkler,:elevation)";
                cmd.Parameters.Add("node", DbType.Int64).Value = nid;
                cmd.Parameters.Add("node_name", DbType.String).Value = nodename;
                cmd.Parameters.Add("sprinkler", DbType.Int64).Value = sprinkler;
                cmd.Parameters.Add("elevation", DbType.Double).Value = ConvertMetricImperial.MtoF(elevation, true);
                cmd.ExecuteNonQuery();
                read();
                setRow(nid);
            }
            nodenameChanged?.Invoke("insert", nid);
            return nid;
        }

        /// <summary>
        /// An empty dictionary returns early and leaves the table untouched. Otherwise every row is
        /// deleted and the nodes are written in one transaction. read() runs even after a logged
        /// failure, so the cache matches whatever the database holds.
        /// </summary>
        internal void insertBulk(Dictionary<long, dNodes> nodeIds) {
            if (nodeIds.Keys.Count == 0) {
                return;
            }
            deleteAll();
            try {
                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection)) {

                    using (var transaction = table.vCalcProjectSqlConnection.BeginTransaction()) {
                        foreach (dNodes node in nodeIds.Values) {
                            cmd.CommandText = "insert into " + table.nodeNames.TableName + " " +
                                "( node,node_name,sprinkler,elevation, significant) VALUES" +
                                "(:node,:node_name,:sprinkler,:elevation,:significant)";
                            cmd.Parameters.Add("node", System.Data.DbType.Int64).Value = node.Node;
                            cmd.Parameters.Add("node_name", System.Data.DbType.String).Value = node.NodeName;
                            cmd.Parameters.Add("sprinkler", System.Data.DbType.Int64).Value = node.isSprinkler;
                            cmd.Parameters.Add("elevation", System.Data.DbType.Double).Value = ConvertMetricImperial.MtoF(node.Elevation, true);
                            cmd.Parameters.Add("significant", System.Data.DbType.Int64).Value = node.isSignificant;
                            cmd.ExecuteNonQuery();
                        }
                        transaction.Commit();
                    }

                }

            }
            catch (System.Exception ex_) {
                log.fatal(log.eApp.CalcData, "Table Node Name, bulk insert error:" + ex_.Message, true);
            }
            read();
        }

        /// <summary>
        /// Replaces the whole table with generated nodes. Unlike insertBulk, it has no empty check
        /// and no transaction. Elevation is stored as position.Z without MtoF. SPRINKLER and
        /// FLOWINGSPRINKLER nodes are marked as sprinklers.
        /// </summary>
        public void insertBulkGenerated(Dictionary<string, SimpleDrawNode> nodes) {
            deleteAll();
            try {
                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection)) {

                    foreach (KeyValuePair<string, SimpleDrawNode> node in nodes) {
                        cmd.CommandText = "insert into " + table.nodeNames.TableName + " " +
                                                             "( node,node_name,sprinkler,elevation) VALUES" +
                                                             "(:node,:node_name,:sprinkler,:elevation)";
                        cmd.Parameters.Add("node", System.Data.DbType.Int64).Value = node.Value.node_id;
                        cmd.Parameters.Add("node_name", System.Data.DbType.String).Value = node.Value.node_label;
                        cmd.Parameters.Add("sprinkler", System.Data.DbType.Int64).Value = (node.Value.nt == NodeType.SPRINKLER || node.Value.nt == NodeType.FLOWINGSPRINKLER) ? 1 : 0;
                        cmd.Parameters.Add("elevation", System.Data.DbType.Double).Value = node.Value.position.Z;
                        cmd.ExecuteNonQuery();
                        // The progress bar belongs to the UI thread, so each increment is posted
                        // through its Dispatcher at ContextIdle priority.
                        node.Value.draw_options.pm.form.Dispatcher.Invoke(() => { node.Value.draw_options.pm.form.progressBar.Value += 1; }, System.Windows.Threading.DispatcherPriority.ContextIdle);
                    }
                }

            }
            catch (System.Exception ex_) {
                log.fatal(log.eApp.CalcData, "Table Node Name, bulk insert error:" + ex_.Message, true);
            }
            read();
        }

        /// <summary>
        /// Two steps are needed to make the node number equal the new autoincrement id. First the
        /// row is inserted with a placeholder node of -999 and read back to get its id. Then node
        /// is set to that id, so if the id is 42 the node becomes 42. This relies on the first row
        /// with node -999 being the one just inserted.
        /// </summary>
        public long insert(string nodeName) {
            //query to get initial id
            long retVal = 0;
            using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection)) {
                cmd.CommandText = "insert into " + table.nodeNames.TableName + " ( node,node_name) VALUES" +
                    "(-999,:node_name); ";

                cmd.Parameters.Add("node_name", DbType.String).Value = nodeName;
                cmd.CommandText += "select * from " + table.nodeNames.TableName + " where node=-999";

                SQLiteDataReader rdr = cmd.ExecuteReader();
                DataTable dt2 = new DataTable();
                dt2.Load(rdr);
                retVal = (Int64)dt2.Rows[0]["id"];

                cmd.CommandText = "update " + table.nodeNames.TableName +
                    " set node =:node where id=:id";
                cmd.Parameters.Add("id", DbType.Int64).Value = retVal;
                cmd.Parameters.Add("node", DbType.Int64).Value = retVal;
                cmd.ExecuteNonQuery();
                read();
                setRow(retVal);
            }
            return retVal;
        }
        /// <summary>
        /// Negative numbers map to the unassigned label. An unknown node gets a new row named with
        /// the number's text, and that name is returned from the row insert makes current.
        /// </summary>
        public string getNodeName(long node) {
            if (node <= -1) {
                return configHA.unassigned;
            }
            if (setRow(node)) {
                return NodeName;
            }
            //Not existing, just create a new one.
            insert(node.ToString());
            return NodeName;
        }

        /// <summary>
        /// Returns -1 for the unassigned label or a blank name, which includes the default
        /// argument. An existing name returns its node. Otherwise a row is inserted and its new
        /// node number is returned.
        /// </summary>
        public long setNodeName(string nodeName = "") {
            if (nodeName == configHA.unassigned) {
                return -1;
            }
            if (nodeName.Trim().Length == 0) {
                return -1;
            }

            //if this row already exists, dont update, just pass back the id
            //my function Set Row sets the current row depending on select
            bool byIndex = setRow(nodeName);
            if (!byIndex) {
                insert(nodeName);
            }
            return Node;
        }
        /// <summary>
        /// Renames through update with elevation 0, so the unassigned label is rejected with -1.
        /// </summary>
        public long setNodeName(string newNodeName, long nodeId) {
            if (newNodeName == configHA.unassigned) {
                return -1;
            }
            return update(nodeId, newNodeName);
        }


        /// <summary>
        /// Where the sprinkler-name search starts. It is shared by every instance and reset to 1 on
        /// project change.
        /// </summary>
        private static int nextFreeSprinklerNumber;
        /// <summary>
        /// Counts up from the saved number until sprinklerPrefix plus the number is not a cached
        /// name. With prefix S, names S1 and S2 in use, and counter 1, it returns S3 and saves 3.
        /// Because it saves i rather than i+1, it returns the same name again until that name is
        /// inserted. Numbers freed below the counter are skipped until a reset. If every name up to
        /// 209999 is taken, the counter resets and the last name tried is returned.
        /// </summary>
        public string findNextFreeSprinklerName() {
            string nodename = "";
            for (int i = nextFreeSprinklerNumber; i < 210000; i++) {
                nodename = configHA.sprinklerPrefix + i.ToString();
                bool isPresent = false;
                foreach (var item in currentNodeNames.Values) {
                    if (item.NodeName == nodename) {
                        isPresent = true;
                        break;
                    }
                }
                if (!isPresent) {
                    nextFreeSprinklerNumber = i;
                    return nodename;
                }
            }
            nextFreeSprinklerNumber = 1;
            return nodename;
        }

        private static int nextFreeNodeNumber;
        /// <summary>
        /// Same search as findNextFreeSprinklerName, but uses nodePrefix and its own counter.
        /// </summary>
        public string findNextFreeNodeName() {
            string nodename = "";
            for (int i = nextFreeNodeNumber; i < 210000; i++) {
                nodename = configHA.nodePrefix + i.ToString();
                bool isPresent = false;
                foreach (var item in currentNodeNames.Values) {
                    if (item.NodeName == nodename) {
                        isPresent = true;
                        break;
                    }
                }
                if (!isPresent) {
                    nextFreeNodeNumber = i;
                    return nodename;
                }
            }
            nextFreeNodeNumber = 1;
            return nodename;
        }

        /// <summary>
        /// If no name starts with prefix, the bare prefix is returned. Otherwise the first prefix
        /// plus n, counting from 1, that is not taken is returned, so N and N1 give N2. LIKE treats
        /// % and _ in the prefix as wildcards. The prefix is also returned after a logged error.
        /// </summary>
        public string findNextNodeName(string prefix) {
            // Get a list of all node names starting with the given prefix, then
            // find the first node name that is not in the list.
            try {
                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection)) {
                    cmd.CommandText = "select node_name from node_names where node_name like :prefix || '%';";
                    cmd.Parameters.Add("prefix", DbType.String).Value = prefix;
                    SQLiteDataReader rdr = cmd.ExecuteReader();
                    DataTable dt2 = new DataTable();
                    dt2.Load(rdr);
                    var nodeNames = dt2.AsEnumerable().Select(p => p.Field<string>("node_name")).ToList();
                    if (nodeNames.Count == 0) {
                        return prefix;
                    }
                    string nodename = "";
                    for (int i = 1; i < 210000; i++) {
                        nodename = prefix + i.ToString();
                        if (!nodeNames.Contains(nodename)) {
                            return nodename;
                        }
                    }
                }
            }
            catch (System.Exception ex_) {
                log.fatal(log.eApp.CalcData, "findNextNodeName error:" + ex_.Message, true);
            }

            return prefix;
        }

        /// <summary>
        /// Returns the live dictionary. A later read() replaces it, so a reference held by a caller
        /// stops receiving changes.
        /// </summary>
        public Dictionary<long, dNodes> getCurrentNodes() {
            return currentNodeNames;
        }

        /// <summary>
        /// Lowest positive node number missing from the cache, or -1 if 1 through 209999 are all
        /// used.
        /// </summary>
        public long nextFreeId() {
            for (int i = 1; i < 210000; i++) {
                if (!(currentNodeNames.ContainsKey(i))) {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// An existing node keeps its name. A new node gets the next free sprinkler name and is
        /// inserted as a sprinkler with elevation 0.
        /// </summary>
        public string addSprinkler(long eId) {
            if (setRow(eId)) {
                return NodeName;
            }
            string newSprinklerName = findNextFreeSprinklerName();
            insert(eId, newSprinklerName, 1, 0);
            return newSprinklerName;
        }

        /// <summary>
        /// Clears the flag on every node and reloads. triggerRecalc lets a caller skip marking
        /// results out of date.
        /// </summary>
        public void ResetSignificant(bool triggerRecalc = true) {
            try {
                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection)) {
                    cmd.CommandText = "update " + TableName + " set significant = 0;";
                    cmd.ExecuteNonQuery();
                }
                read();
                if (triggerRecalc) {
                    hydraulicCalculation.calcState = eCalcStatus.outofDate;
                }
            }
            catch (System.Exception ex_) {
                log.fatal(log.eApp.CalcData, "node_names resetSignificant() error:" + ex_.Message, true);
            }
        }

        /// <summary>
        /// Sets the flag on every start or end node of pipes_simple. Nodes not in pipes_simple keep
        /// their current flag.
        /// </summary>
        public void SyncWithSimplePipes() {
            try {
                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection)) {
                    cmd.CommandText = "update " + TableName + " set significant = 1 WHERE node IN (SELECT start FROM pipes_simple UNION SELECT end FROM pipes_simple);;";
                    cmd.ExecuteNonQuery();
                }
                read();
                hydraulicCalculation.calcState = eCalcStatus.outofDate;
            }
            catch (System.Exception ex_) {
                log.fatal(log.eApp.CalcData, "node_names syncSignificant() error:" + ex_.Message, true);
            }
        }

        /// <summary>
        /// Builds both lookup directions from the cache. When two nodes share a name, NameToId
        /// keeps the one read later.
        /// </summary>
        public AllNodeData GetAllNodeData() {
            AllNodeData retData = new AllNodeData();
            foreach (dNodes item in currentNodeNames.Values) {
                retData.IdToName[item.Node] = item.NodeName;
                retData.NameToId[item.NodeName] = item.Node;
            }
            return retData;
        }

        public class AllNodeData {
            public Dictionary<long, string> IdToName { get; set; } = new Dictionary<long, string>();
            public Dictionary<string, long> NameToId { get; set; } = new Dictionary<string, long>();
        }

        /// <summary>
        /// When dt is loaded and has rows, the table's sqlite_sequence entry is also removed so
        /// autoincrement ids start again. It does not reload dt, and exceptions pass to the caller.
        /// </summary>
        public void deleteAll() {
            try {
                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection)) {

                    cmd.CommandText = "delete from " + TableName + ";";
                    if (dt != null) {
                        if (dt.Rows.Count > 0) {
                            cmd.CommandText += "delete from sqlite_sequence where name ='" + TableName + "';";
                        }
                    }
                    cmd.ExecuteNonQuery();
                }
            }
            catch (System.Exception) {
                throw;
            }
        }

        /// <summary>
        /// Pipes and supply are unassigned from the node, and results are marked out of date, even
        /// if the delete itself failed and was logged.
        /// </summary>
        public void delete(long node) {
            try {
                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection)) {
                    cmd.CommandText = "delete from " + TableName + " where node=:node";
                    cmd.Parameters.Add("node", System.Data.DbType.Int64).Value = node;
                    cmd.ExecuteNonQuery();
                    read();
                }

            }
            catch (System.Exception ex_) {
                log.fatal(log.eApp.CalcData, "node_names delete() error:" + ex_.Message, true);
            }
            table.pipes.setNodeUnAssigned(node);
            table.supply.setNodeUnAssigned(node);
            hydraulicCalculation.calcState = eCalcStatus.outofDate;
        }

        /// <summary>
        /// One row per node that is an end of at least one pipe. Elevation comes only from pipes,
        /// with no node_names fallback. Pressure comes from pipes_results for the current design
        /// area. K-factor, max pressure and fixed flow default to 0.0. Sprinklers come first, then
        /// names are sorted by length and text, so N2 comes before N10.
        /// </summary>
        public DataTable nodeAnalysis() {
            DataTable retDt = new DataTable();
            using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection)) {

                cmd.CommandText = "SELECT n.node,n.node_name,n.sprinkler,s.real_flow, IIF(s.kfactor IS NULL, 0.0, s.kfactor) as kfactor, " +
                                            "(SELECT elevation FROM (SELECT start_elevation AS elevation FROM pipes WHERE start = n.node " +
                                            "UNION SELECT end_elevation AS elevation FROM pipes WHERE end = n.node) LIMIT 1) AS elevation, " +
                                            "(SELECT pressure FROM (SELECT start_pressure AS pressure FROM pipes JOIN pipes_results ON pipes.id = pipes_results.pipes_id " +
                                                                                            "AND pipes_results.design_area_id = :design_area_id WHERE pipes.start = n.node " +
                                                                                            "UNION SELECT end_pressure AS pressure FROM pipes JOIN pipes_results ON pipes.id = pipes_results.pipes_id " +
                                                                                            "AND pipes_results.design_area_id = :design_area_id WHERE end = n.node) LIMIT 1) AS pressure, " +
                                            "IIF(prv.max_pressure IS NULL, 0.0, prv.max_pressure) as maxpressure, " +
                                            "IIF(fixed_flows.flow IS NULL, 0.0, fixed_flows.flow) as flow " +
                                            "FROM node_names n " +
                                            "LEFT JOIN sprinklers s on s.node=n.node AND s.design_area_id = :design_area_id " +
                                             "LEFT JOIN prv ON prv.node = n.node " +
                                             "LEFT JOIN fixed_flows ON fixed_flows.node = n.node " +
                                            "WHERE n.node IN (SELECT distinct(start) FROM pipes UNION SELECT DISTINCT(end) from pipes) " +
                                            "order by n.sprinkler DESC ,length(n.node_name), n.node_name ";
                cmd.Parameters.Add("design_area_id", System.Data.DbType.String).Value = table.designAreas.Id;
                SQLiteDataReader rdr = cmd.ExecuteReader();
                retDt = new DataTable();
                retDt.Load(rdr);
            }
            return retDt;
        }

        /// <summary>
        /// True when the trimmed name already exists. It also returns true after a logged error, so
        /// a failed check counts as taken.
        /// </summary>
        internal bool checkNodeName(string nodeName) {
            try {
                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection)) {

                    cmd.CommandText = "select node_name from node_names where node_name =:node_name;";
                    cmd.Parameters.Add("node_name", DbType.String).Value = nodeName.Trim();

                    SQLiteDataReader rdr = cmd.ExecuteReader();
                    DataTable dt2 = new DataTable();
                    dt2.Load(rdr);
                    return dt2.Rows.Count != 0;
                }
            }
            catch (System.Exception ex_) {
                log.fatal(log.eApp.CalcData, "checkNodeName error:" + ex_.Message, true);
            }
            return true;
        }

        /// <summary>
        /// Raises the static zoom event for listeners to show the node.
        /// </summary>
        public void CallNodeZoomEvent(long nodeId) {
            nodeZoomEvent?.Invoke(nodeId);
        }

        /// <summary>
        /// Raises the static bulk-rename event, which carries no data.
        /// </summary>
        internal void CallBulkRename() {
            bulkRenameEvent?.Invoke();
        }

        /// <summary>
        /// Plain snapshot of one node. When built by processRows, Elevation holds the
        /// FtoM-converted value, and the flags hold 0 or 1.
        /// </summary>
        public class dNodes {
            public dNodes(long node, string nodeName, long isSprinkler, double elevation, long significant) {
                this.isSprinkler = isSprinkler;
                Node = node;
                NodeName = nodeName;
                Elevation = elevation;
                isSignificant = significant;
            }

            public long Node { get; set; }
            public string NodeName { get; set; }
            public long isSprinkler { get; set; }
            public long isSignificant { get; set; }

            public double Elevation { get; set; }
        }
    }
}
