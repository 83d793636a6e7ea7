/*
 * Keeps the selneRix zone table of the project database in step with the pipe network, and splits
 * a multi-zone project into one calculation file per zone. buildZones walks the Rohrnetz edges
 * from each starting row and stores the reached nodes as comma-joined lists in selneRix. The same
 * lists are mirrored in the static dZoneInfo map, which the nozzle add and delete calls edit and
 * write back. reCalc sums room data per zone and derives container counts, then runs cleanUp,
 * table.plant.read and read; read reloads dtZone in imperial units and raises zoneChangedEvent.
 * buildMxdmForZoneId trims a copy of the project file down to one zone, and postCalcFixZones
 * copies that file's results back through attached databases.
 */
using CleanAgentAssistant.helpers;
using ConvertMetricImperialCAA;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using BelsaVia;
using ZenbeRel;
using xDesignManagerData;
using static DesignManagerData.SelneRix;
using static System.Windows.Forms.VisualStyles.VisualStyleElement.Tab;
using static xDesignManagerData.Configuration;
using Window = System.Windows.Window;
using Path = System.IO.Path;

namespace DesignManagerData
{
    /// <summary>
    /// the selneRix table contains all zones of the system, exept single zone systems (S4080U/SOX/etc) this table is empty.
    /// This means  all virtual zone functions here will return either empty or zone 1
    /// </summary>
    public class SelneRix
    {
        /// <summary>
        /// The zone row that the column properties and writeNow act on. It stays null until one of
        /// the setRow overloads runs, so touching a column property before that throws.
        /// </summary>
        DataRow row;
        /// <summary>
        /// Default target table for writeNow; setFieldValue passes its own table name to
        /// Update.saveNow instead.
        /// </summary>
        private const string TableName = "selneRix";
        /// <summary>
        /// all zones in the selnerix table
        /// </summary>
        public List<string> allZones { get; internal set; } = new List<string>();
        /// <summary>
        /// all Zones in the selnerix table, containing the id and name
        /// </summary>
        public Dictionary<long, string> dAllZones { get; internal set; } = new Dictionary<long, string>();
        /// <summary>
        /// Shared by every instance and keyed by the RP_aus node of each starting row found in
        /// buildZones. It is cleared when a project is opened or changed, so nozzle lookups return
        /// -1 until buildZones fills it again.
        /// </summary>
        public static Dictionary<long, zoneInfo> dZoneInfo = new Dictionary<long, zoneInfo>();
        /// <summary>
        /// the name of zone last selected. Defaults to All
        /// </summary>
        public string CurrentZoneName { get; internal set; } = "";
        /// <summary>
        /// the id of zone last selected.
        /// </summary>
        public long CurrentZoneId { get; internal set; } = 1;

        public long Id => (long)row["id"];
        /// <summary>
        /// Unlike SelectorValveNode, NozzleNodes and Nodes, this setter only changes the in-memory
        /// row and writes nothing to the database.
        /// </summary>
        public string Name { get => (string)row["name"]; set => row["name"] = value; }
        /// <summary>
        /// Rows loaded by read hold volume already converted with M3toF3, so when the row comes
        /// from dtZone this returns the converted value, not the stored metric one.
        /// </summary>
        public double Volume { get => (double)row["volume"]; set => row["volume"] = value; }
        public double AgentQuantity { get => (double)row["agent_quantity"]; set => row["agent_quantity"] = value; }
        public double CalculatedQuantity { get => (double)row["calculated_quantity"]; set => row["calculated_quantity"] = value; }
        public long SelectorValveNode
        {
            get => (long)row["selector_valve_node"];
            // Goes through writeNow, so the new value is saved at once and zoneChangedEvent fires,
            // unless the value is unchanged.
            set => writeNow("selector_valve_node", value);
        }
        public string NozzleNodes
        {
            get => (string)row["nozzle_nodes"];
            set => writeNow("nozzle_nodes", value);
        }
        public List<long> Nodes
        {
            get => getNodes();
            // Stored in the same comma format that getNodes parses; for example [3, 7, 9] becomes
            // "3,7,9".
            set => writeNow("nodes", string.Join(",", value));
        }

        public List<long> getNodes()
        {
            try
            {
                // For example "3,7" parses to [3, 7]. An empty string splits to a single empty
                // entry, so long.Parse throws; a DBNull column fails the string cast. Both cases
                // end in the catch below and give an empty list.
                return ((string)row["nodes"])
                  .Split(',')
                  .Select(long.Parse)
                  .ToList();
            }
            catch { return new List<long> { }; }
        }

        #region strings
        public string strZone { get { return ZenbeRel.res.Str("Zone"); } }
        /// <summary>
        /// The localized template takes a line break as {0} and the unit label of the converter as
        /// {1}, so the column header spans two lines followed by the unit.
        /// </summary>
        public string strVolume { get { return string.Format(ZenbeRel.res.Str("Volume{0}  [{1}]"), Environment.NewLine, convertMetricImperialCAA.strFeet3); } }
        public string strAgentQty { get { return string.Format(ZenbeRel.res.Str("Required{0}Quantity{0} [{1}]"), Environment.NewLine, convertMetricImperialCAA.strLb); } }
        public string strCalcContainers { get { return string.Format(ZenbeRel.res.Str("Required{0}Containers"), Environment.NewLine); } }
        public string strReqContainers { get { return string.Format(ZenbeRel.res.Str("Requested{0}Containers"), Environment.NewLine); } }
        public string strCalcQty { get { return string.Format(ZenbeRel.res.Str("Calculated{0}Quantity{0} [{1}]"), Environment.NewLine, convertMetricImperialCAA.strLb); } }
        #endregion
        /// <summary>
        /// count of zones, including zone 1 ( default );
        /// </summary>
        public int NumberOfZones { get; internal set; }
        
        /// <summary>
        /// more than a single zone system
        /// </summary>
        public bool isMultiZone
        {
            // NumberOfZones is set only by read, so before the first read this is false. cleanUp
            // and setRequestedContainers therefore use the count from the last read, not the live
            // table.
            get { return NumberOfZones > 1; }
        }

        /// <summary>
        /// read sets this to the name of the row with the largest agent quantity. It is "-nozone-"
        /// when no row has a quantity above zero.
        /// </summary>
        public string ZoneWithLargestVolume { get; set; }

        public string ZoneWithLargestVolumeStr
        {
            get { return ZenbeRel.res.Str("Zone with largest volume"); }
        }
        /// <summary>
        /// volume of the zone with the largest agent quantity
        /// </summary>
        public double TotalVolume { get; internal set; }
        /// <summary>
        /// agent quantity of the zone with the largest agent quantity
        /// </summary>
        public double TotalAgentQty { get; internal set; }
        /// <summary>
        /// specific agent quantity of the zone with the largest agent quantity
        /// </summary>
        public double TotalQSpec { get; internal set; }
        /// <summary>
        /// agent qty rounded by container fill of the zone with the largest agent quantity
        /// </summary>
        public double TotalCalculatedAgentQty { get; internal set; }
        /// <summary>
        /// the data table of zone contents
        /// </summary>
        public DataTable dtZone = new DataTable();
        /// <summary>
        /// calculation file of the current zone, the project file when no zone is selected <br/>
        /// XXX.mxdm --> XXX.mxdm_Zone_.mxdm
        /// </summary>
        public string CurrenZonePath
        {
            get
            {
                // A null or empty zone name (no selection) gives the project file itself.
                // Otherwise, for example, "plant.mxdm" with zone "A" gives "plant.mxdm_A_.mxdm",
                // the same name that buildMxdmForZoneId writes.
                if ( string.IsNullOrEmpty( CurrentZoneName ) )
                    return fileManager.prjFileName;
                else
                    return fileManager.prjFileName + "_" + CurrentZoneName + "_.mxdm";
            }
        }

        /// <summary>
        /// write a value of the current row to the table, if it changed
        /// </summary>
        /// <param name="index">column name</param>
        /// <param name="newVal"></param>
        /// <param name="table"></param>
        public void writeNow(string index, object newVal, string table = TableName)
        {
            // Without an open project nothing is written, not even to the in-memory row.
            if (fileManager.isNotOpened)
                return;
            // An unchanged value causes no database write and no zoneChangedEvent.
            if (row[index].Equals(newVal))
                return;
            // The where clause is built from the row's current name before the new value is
            // assigned. That way a change of the "name" column itself still finds the stored
            // record. Single quotes are doubled so that a name such as it's becomes it''s in the
            // SQL literal.
            string where = " name ='" + Name.Replace("'", "''") + "'";
            row[index] = newVal;
            // The row is updated first and then persisted; listeners are told with the action
            // "update" only after saveNow returns.
            xDesignManagerData.Update.saveNow(table, where, index, newVal);
            zoneChangedEvent?.Invoke("update");
        }

        /// <summary>
        /// Create instance of selnerix, eventsOn will be called
        /// </summary>
        public SelneRix()
        {
            // A null name marks "no selection". buildZoneLists replaces it with the first zone,
            // and CurrenZonePath then points at the project file.
            CurrentZoneName = null;  // null indicates nothing is selected
            eventsOn();
        }
        /// <summary>
        /// reference to the row so this class can read and write the table data
        /// </summary>
        /// <param name="r"></param>
        public void setRow(DataRow r)
        {
            row = r;
        }
        /// <summary>
        /// seek the required row and create a reference to it
        /// </summary>
        /// <param name="idx">zone name</param>
        /// <returns></returns>
        public bool setRow(string idx)
        {
            // A linear scan that moves the current row to each row in turn. On a match it stops
            // there, so with duplicate names the first one wins. When nothing matches, row is left
            // on the last row of dtZone and false is returned.
            foreach (DataRow r in dtZone.Rows)
            {
                setRow(r);
                if (Name == idx)
                    return true;
            }
            return false;
        }
        /// <summary>
        /// registration of event handlers here
        /// </summary>
        private void eventsOn()
        {
            // Each constructed instance subscribes to these three static events, so every instance
            // receives config, project and agent changes.
            ConfigData.configChangedEvent += ConfigData_configChangedEvent;
            fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            Configuration.agentChangedEvent += Configuration_agentChangedEvent;
        }

        private void Configuration_agentChangedEvent(long agent)
        {
            // A change of agent can change the system type, so the pipe pressure classes of the
            // whole network are set again.
            fixPipePresures();
        }

        public delegate void zoneChangedDelegate(string action);

        private void FileManager_projectChangedEvent(string action,bool bInitial)
        {
            // Closing a project leaves the zone state untouched; any other project action resets
            // it.
            if( action == "close" )
                return;
            // The selection falls back to the lowest zone id, or to 1 when none can be read. The
            // static map is emptied so no zone info from the previous project remains.
            CurrentZoneId = getSmallestZoneId( );
            SelneRix.dZoneInfo.Clear();
        }

        private void ConfigData_configChangedEvent(string actionName, long id)
        {
            // Recalculates through the instance held by table.selneRix, not necessarily through
            // the instance that received the event.
            table.selneRix.reCalc();
        }

        /// <summary>
        /// Static, so listeners receive it from any instance: "update" comes from writeNow and
        /// "read" from a successful read.
        /// </summary>
        public static event zoneChangedDelegate zoneChangedEvent;

        public delegate void zoneChangedPipeDelegate(string action);
        /// <summary>
        /// Raised with "fixPressure" after fixPipePresures has rewritten the Rohrnetz rows.
        /// </summary>
        public static event zoneChangedPipeDelegate zoneChangedPipeEvent;
        /// <summary>
        /// build zone infos and write to database selneRix table
        /// </summary>
        public int buildZones()
        {
            // Returns 0 when every starting row was handled, 1 when a walk reached no end node
            // (the remaining rows are then skipped), and 9 on any exception.
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(table.dbProject))
                {
                    // select nozzles
                    cmd.CommandText = "select RP_ein,RP_aus from Rohrnetz where Component=1013";
                    // Each selected Rohrnetz row is a starting point; its RP_aus node seeds one
                    // downstream walk.
                    SQLiteDataReader dr = cmd.ExecuteReader();
                    DataTable dt = new DataTable();
                    dt.Load(dr);
                    foreach (DataRow row in dt.Rows)
                    {
                        long nozzle = (long)row["RP_aus"];

                        List<long> currentNodes = new List<long>() { nozzle };
                        // add recurring RP_in's to the zone nodes list
                        List<long> before = new List<long>();
                        // Grows the node set downstream until a pass adds nothing new. Example
                        // with edges 10→11, 11→12 and 11→13, starting at 10: the first pass adds
                        // 11, the second adds 12 and 13, and the third adds nothing. The fourth
                        // check then finds no node outside before and stops. Nodes already in the
                        // set are never added twice, so a loop in the network still ends.
                        while (currentNodes.Except(before).ToList().Count != 0)
                        {
                            // The query uses every node collected so far, not just the newest
                            // ones, so each pass re-reads the whole reached part of the network.
                            cmd.CommandText = "select RP_ein,RP_aus from Rohrnetz where RP_ein in (" + string.Join(",", currentNodes) + ");";
                            dr = cmd.ExecuteReader();
                            dt = new DataTable();
                            dt.Load(dr);
                            List<long> newNodeList = dt.AsEnumerable().Select(p => p.Field<long>("RP_Aus")).ToList();
                            before = new List<long>(currentNodes);
                            currentNodes.AddRange(newNodeList.Except(currentNodes));
                        }
                        // The walk is stored at once with no nozzle list. The entry therefore
                        // exists even if the method returns below before the list is filled.
                        dZoneInfo[nozzle] = new zoneInfo("", nozzle, null, currentNodes);
                        // select the multi value of zone end
                        cmd.CommandText = "select rp_aus from Rohrnetz where rp_aus in (" + string.Join(",", currentNodes) + ") and rp_aus not in (select rp_ein from Rohrnetz);";
                        dr = cmd.ExecuteReader();
                        dt = new DataTable();
                        dt.Load(dr);
                        List<long> nozzleRps = new List<long>();
                        foreach (DataRow row2 in dt.Rows)
                        {
                            nozzleRps.Add((long)row2["rp_aus"]);
                        }
                        // A walk without any leaf stops the whole build, and nozzle rows after
                        // this one are not processed.
                        if (nozzleRps.Count == 0)
                        {
                            log.fatal(log.eApp.designManager,"no selector node and no nozzles?",  true );
                            return 1;
                        }
                        // Replaces the entry with one that also holds the leaf nodes as its nozzle
                        // list.
                        dZoneInfo[nozzle] = new zoneInfo("", nozzle, nozzleRps, currentNodes);
                        // Only when exactly one selneRix row has this start node as its selector
                        // valve node are the walk results written to that zone, matched by name.
                        string detectedSelectorNode = checkForSelectorNode(nozzle);
                        if (detectedSelectorNode != "")
                            table.selneRix.update(detectedSelectorNode, nozzle, nozzleRps, currentNodes);
                    }
                }
            }
            catch (Exception e)
            {
                log.fatal(log.eApp.designManager, ZenbeRel.res.Str("validateNozzlesToZones unexpected error ") + e.Message);
                return 9;
            }
            return 0;
        }
        /// <summary>
        /// fix the pipe pressures of the network according to the system type
        /// </summary>
        public void fixPipePresures()
        {
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(table.dbProject))
                {
                    // For any system type other than OXEOPRO, every Rohrnetz row gets the same
                    // nominal pressure and listeners are told. A multi-zone OXEOPRO system is then
                    // left unchanged, and no event is raised.
                    if (table.systemConfig.currentAgentInfo.SystemType != eSystemType.OXEOPRO)
                    {
                        cmd.CommandText = "update Rohrnetz set NomPressure=60;";
                        cmd.ExecuteNonQuery();
                        zoneChangedPipeEvent?.Invoke("fixPressure");

                        return;
                    }
                    // for OXEOPROCF only
                    if (isMultiZone)
                        return;
                    // The seed rows for the upstream walks below; their RP_ein node starts each
                    // walk.
                    cmd.CommandText = "select RP_ein,RP_aus from Rohrnetz where component = '1020' or systemPart='906';";
                    SQLiteDataReader dr = cmd.ExecuteReader();
                    DataTable dt = new DataTable();
                    dt.Load(dr);
                    List<long> currentNodes = new List<long>();
                    foreach (DataRow row in dt.Rows)
                    {
                        long shortPipeNode = (long)row["RP_ein"];
                        List<long> currentNodesForShort = new List<long>() { shortPipeNode };
                        // add recurring RP_in's to the zone nodes list
                        List<long> currentNodesBefore = new List<long>();
                        // The opposite direction to buildZones: each pass selects rows whose
                        // RP_aus is in the set and adds their RP_ein. Example: seed 50 with edges
                        // 40→50 and 30→40 collects 50, 40 and then 30, and a further pass adds
                        // nothing.
                        while (currentNodesForShort.Except(currentNodesBefore).ToList().Count != 0)
                        {
                            cmd.CommandText = "select RP_ein,RP_aus from Rohrnetz where RP_aus in (" + string.Join(",", currentNodesForShort) + ");";
                            dr = cmd.ExecuteReader();
                            dt = new DataTable();
                            dt.Load(dr);
                            List<long> newNodeList = dt.AsEnumerable().Select(p => p.Field<long>("RP_ein")).ToList();

                            currentNodesBefore = new List<long>(currentNodesForShort);
                            currentNodesForShort.AddRange(newNodeList.Except(currentNodesForShort));
                        }
                        // Nodes from all seeds are concatenated without removing repeats; a repeat
                        // only repeats a value in the IN list later.
                        currentNodes.AddRange(currentNodesForShort);
                    }

                    string nodes = string.Join(", ", currentNodes);
                    // When upstream nodes were found, every row is first given one pipe class. The
                    // rows starting at a collected node are then overwritten with the other class;
                    // swapping these two statements would undo the second. Without any collected
                    // node, every row gets the second class.
                    if (currentNodes.Count > 0)
                    {
                        cmd.CommandText = "update Rohrnetz set s=4.3,NomPressure=60 ,Anlagenteil='D', Verbindung='BW', D_i=0.0517,Artnr=2011;";
                        cmd.CommandText += "update Rohrnetz set s=8.7,nompressure=300,Anlagenteil='HD', D_i=0.04282,Artnr=1002 where rp_ein in (" + nodes + "); ";
                    }
                    else
                        cmd.CommandText = "update Rohrnetz set s=8.7,NomPressure=300,Anlagenteil='HD', D_i=0.04282,Artnr=1002  ;";
                    // The statements below override the classes just set for rows with certain
                    // SystemPart values. They run after the general updates so that they win.
                    cmd.CommandText += "update Rohrnetz set Verbindung='F',Anlagenteil='F' ,s=0,nompressure=0, D_i=0.04282,Artnr=1002  where SystemPart='901';"; //union
                    cmd.CommandText += "update Rohrnetz set Verbindung='S',Anlagenteil='MF', D_i=0.04282,Artnr=1002  where SystemPart='904';"; // streamer
                    cmd.CommandText += "update Rohrnetz set Verbindung='DK',Anlagenteil='DK' ,s=0,nompressure=0, D_i=0.04282,Artnr=1002 where SystemPart='906';"; // dead end line
                    // Runs last, so rows whose Anlagenteil was just changed to 'F' or 'DK' no
                    // longer match 'HD' and keep their SystemPart.
                    cmd.CommandText += "update Rohrnetz set SystemPart=905 where Anlagenteil='HD';";// rest to HDxx

                    // The whole statement list runs as one batch, and the event fires only if it
                    // completes.
                    cmd.ExecuteNonQuery();
                    zoneChangedPipeEvent?.Invoke("fixPressure");
                }
            }
            catch (Exception e)
            {
                // On failure the error is logged and no fixPressure event is raised.
                log.fatal(log.eApp.designManager, ZenbeRel.res.Str("fixPipePresures unexpected error ") + e.Message);
                return;
            }
            return;
        }

        /// <summary>
        /// find a potential selector node
        /// </summary>
        /// <param name="selectorNode"></param>
        /// <returns></returns>
        private string checkForSelectorNode(long selectorNode)
        {
            // Returns the zone name only when exactly one selneRix row has this selector valve
            // node. No match, several matches and any exception all give an empty string, which
            // buildZones treats as "no zone".
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(table.dbProject))
                {
                    cmd.CommandText = "select id,name from SelneRix where selector_valve_node=:selector_valve_node;";
                    var sel = cmd.Parameters.Add("selector_valve_node", DbType.Int64);
                    sel.Value = selectorNode;
                    SQLiteDataReader dr = cmd.ExecuteReader();
                    DataTable dt = new DataTable();
                    dt.Load(dr);
                    if (dt.Rows.Count != 1)
                        return "";
                    return (string)dt.Rows[0]["name"];
                }
            }
            catch
            {
                return "";
            }
        }
        /// <summary>
        /// build a mxdm file for each zone found
        /// </summary>
        internal int buildMxdmForAllZones()
        {
            try
            {
                // The progress dialog is updated through its Dispatcher at ContextIdle priority,
                // so each label and value change waits until the UI is idle.
                MiniProgress dlg = new MiniProgress();
                dlg.Dispatcher.Invoke(() =>
                {
                    dlg.progress.Maximum = dtZone.Rows.Count;
                    dlg.progress.Value = 0;
                    dlg.lblMsg.Text = ZenbeRel.res.Str("Starting");
                }, DispatcherPriority.ContextIdle);
                dlg.Show();
                int prg = 0;
                bool error = false;
                // Node lists are rebuilt and the zone table reloaded through table.selneRix before
                // any zone file is made. The files are therefore cut with the current network.
                table.selneRix.buildZones( );
                table.selneRix.read();
                foreach (DataRow row in dtZone.Rows)
                {
                    string msg = string.Format( ZenbeRel.res.Str( "Processing zone {0}" ), row["name"] ) ;
                    dlg.Dispatcher.Invoke(() =>
                    {
                        // The post-increment shows 0 for the first zone, 1 for the second, and so
                        // on. Invoke is synchronous, so the counter advances in zone order.
                        dlg.progress.Value = ( prg++ );
                        dlg.lblMsg.Text = msg;
                    }, DispatcherPriority.ContextIdle);
                    // Each call writes one trimmed copy of the project file; its return code is
                    // not checked here.
                    buildMxdmForZoneId((long)row["id"], (string)row["name"]);
                }
                if (error)
                {
                    dlg.Dispatcher.Invoke(() =>
                    {
                        dlg.progress.Value= dtZone.Rows.Count;
                        dlg.done(ZenbeRel.res.Str("Errors occurred, no changes were done."));
                    }, DispatcherPriority.ContextIdle);
                }
                else
                {
                    dlg.Dispatcher.Invoke(() =>
                    {
                        // Without errors the dialog just closes; the branch above would leave it
                        // open with a message and a full progress bar.
                        dlg.Close();
                    }, DispatcherPriority.ContextIdle);
                }
            }
            catch ( Exception ex)
            {
                // Exceptions are logged, and 0 is returned on every path.
                log.fatal(log.eApp.designManager,"buildMxdmForAllZones:" + ex.Message);
            }
            return 0;
        }

        /// <summary>
        /// build a mxdm file for a specific id
        /// </summary>
        /// <param name="zoneId"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        internal int buildMxdmForZoneId(long zoneId,string name)
        {
            // For example, project "plant.mxdm" and zone "A" give "plant.mxdm_A_.mxdm". The copy
            // overwrites an earlier file of the same name, so each run starts from the current
            // project.
            string FileName = fileManager.prjFileName + "_" + name + "_.mxdm";
            try
            {
                // copy file to new name
                File.Copy(fileManager.prjFileName, FileName, true);
            }
            catch (Exception ex1)
            {
                string msg1 = ZenbeRel.res.Str("The calculation all zone file could not be created. ") + FileName + " " +ex1.Message;
                log.fatal(log.eApp.designManager, msg1 );
                return 1;
            }
            // This connection reaches only the copied zone file; the project database is left as
            // it is.
            SQLiteConnection cnn = null; // main db connection for calcs, this is not the project db.
            // open new db
            try
            {
                cnn = new SQLiteConnection("Data Source=" + FileName + ";Version=3;");
                cnn.Open();
                // Earlier results in the copy are zeroed before trimming, so stale values from the
                // project cannot leak into the zone calculation.
                if (clearCalculatedValuesFromZoneDB(cnn) != 0)
                {
                    cnn.Close();
                    return 1;
                }
                using (SQLiteCommand cmd = new SQLiteCommand(cnn))
                {
                    List<long> notZoneNodes = new List<long>();

                    // Gathers the nodes of every other zone from the zone table of table.selneRix;
                    // zones with an empty node list are skipped. Example: zone 1 "3,4", zone 2
                    // "5,6", zone 3 "" — building zone 1 gives [5, 6]. Except keeps the union free
                    // of repeats.
                    foreach (DataRow row in xDesignManagerData.table.selneRix.dtZone.Rows)
                    {
                        if ( zoneId != (long)row["id"])
                        {
                            string nodeList = ((string)row["nodes"]);
                            if (nodeList.Length < 1)
                                continue;
                            var nodesInZone = nodeList.Split(',').Select(long.Parse).ToList();
                            notZoneNodes.AddRange(nodesInZone.Except(notZoneNodes));
                        }
                    }
                    // All trimming and the Anlagendaten updates happen only in this branch. If no
                    // other zone has nodes, the copy keeps every room and pipe.
                    if (notZoneNodes.Count > 0)
                    { // delete nozzle and selector valve for other zones
                        // The nozzle, Duesenauslegung and Druckausgleich deletes find other zones'
                        // rooms by joining Raeume. They must run before the Raeume rows are
                        // deleted, or their subqueries would match nothing. Raumteile rows whose
                        // room is gone are removed next. Last, this zone's requested containers
                        // and agent quantity are copied from the copy's own selneRix table into
                        // Anlagendaten.
                        cmd.CommandText =
                            "delete from Rohrnetz where RP_aus in (" + string.Join(",", notZoneNodes) + ");" +
                            "delete from RohrnetzEx where RP_aus in (" + string.Join(",", notZoneNodes) + ");" +
                            // duesenauslegung rows to be removed 
                            "delete from Duesenauslegung where Rohrpunkt in " +
                            "( select  Duesen.RP_ein as zone from Duesen inner join Raumteile on(Duesen.Raum = Raumteile.Raum AND Duesen.Raumteil = Raumteile.bezeichnung) inner join Raeume on Raeume.Raum = Raumteile.raum where Raeume.zone_id != " + zoneId.ToString() +"); "+
                            "delete from Duesen where RP_ein in ( select RP_ein from Duesen inner join Raumteile on (Duesen.Raum = Raumteile.Raum AND Duesen.Raumteil = Raumteile.bezeichnung) inner join Raeume on Raeume.Raum = Raumteile.raum where Raeume.zone_id!= " + zoneId.ToString() + ");" +
                            // druckausgleich rows to be removed
                            "delete from Druckausgleich where Raumname  in ( select Raeume.Raum from Raeume inner join Raumteile on Raeume.Raum = Raumteile.Raum  where Raeume.zone_id!= " + zoneId.ToString() + "); "+
                            // rooms  in  that are not in this zone
                            "delete from Raeume where Raeume.zone_id!= " + zoneId.ToString() + "; "+
                            // roomparts that shouldn't be in the zone anymore (attached dataset errors, etc..)
                            "delete from Raumteile where Raumteile.Raum not in (select raeume.raum from raeume inner join raumteile on raeume.raum = raumteile.raum );" +
                            // anlagendaten that is to be calculated in this file
                            "update Anlagendaten set FlaschenAnzahl =(select selneRix.requested_containers from selneRix where selneRix.id ='" + zoneId.ToString() + "');" +
                            "update Anlagendaten set Loeschmittelmenge =(select selneRix.agent_quantity from selneRix where selneRix.id ='" + zoneId.ToString() + "');";
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex2)
            {
                // On failure the connection is closed and 1 returned; the copied file is left on
                // disk as it was at the point of failure.
                if(cnn!=null)
                cnn.Close(); 
                string msg1 = ZenbeRel.res.Str("The calculation zone file could not be created. ") + FileName + " " + ex2.Message;
                log.fatal( log.eApp.designManager, msg1 );
                return 1;
            }
            if ( cnn != null )
                cnn.Close();
            return 0;
        }

        internal int clearCalculatedValuesFromZoneDB(SQLiteConnection zoneProject)
        {
            // Returns 0 after zeroing or blanking the result columns of the calculation tables and
            // emptying Stueckliste. Any failure is logged and returns 1. Only the connection
            // passed in is touched.
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(zoneProject))
                {
                    // eliminate any old calc 
                    string resetValues =
                       "update Anlagendaten set Behaelterventil=0,SR_pro_fl=0,Flaschendurchmesser=0,Fuellmenge=0,Fuellgrad=0 ;" +
                       "update Massenstrom set MP_GES=0,MP_LM=0,MP_N2=0,MP_GAS=0,MP_LM_GAS=0,MP_N2_GAS=0,MP_F=0,MP_LM_F=0,MP_N2_F=0,p_aus=0,V_gas_ges=0,V_f_ges=0,Verbindung=0,Volumen_Rohr=0,dt_Rohr=0,Fluess_im_Rohr=0,Nennweite_opt=0,MP_Reg=0;" +
                       "update SystemWerte set Projekt_Id=0, Arbeitsdruck=0, Fluessiges_Volumen=0, Volumen_Rohrsystem=0, Masse_LM=0, min_Luftausstroemzeit=0, Einstroemzeit=0, MP_max=0, Zeit_Q_spez=0, DischargeTime95=0, DischargeTimeDesign=0, zeit_vaportime=0, times_printable=0, calculatedTime=0, otherTimesIndex = 0;" +
                       "update Duesenauslegung set Rohrpunkt=0,Bez_Duese='',Artikelnr=0,Nennweite=0,hom_dichte=0,Massenstrom=0,MP_kontroll=0,Zeit=0,Gasgehalt=0,Austrag_Fluess=0,Austrag_LM=0,LaufzeitZurDuese=0,Kontroll_Austrag_LM=0,Vol_vor_Duese=0,LM_vor_Duese=0,w_hom=0,L_v=0,Austrag_spez=0; " +
                       "update Raeume set Oberflaeche=0,MethodType=0;" +
                       "delete from Stueckliste;" +
                       "update Rohrnetz set Hoehe = 0,Verbindung = '',MPRelation = 0,MPRohr = 0,d_opt = 0,d_max = 0,Ventile = 0,Winkel = 0,T_Abgang = 0,T_Durchgang = 0,Druckstufe = 0,Laenge_ges = 0,Lambda = 0,Vol_rohr = 0,MassenstromAnteil = 0;" +
                       "update Container set Fuellgrad= 0,FuellmengeAbzZuschlag= 0,FuellmengeGerundet= 0,CalcCount= 0;";

                    cmd.CommandText = resetValues;
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.designManager, ZenbeRel.res.Str("clearCalculatedValuesFromTables. ") + ex.Message);
                return 1;
            }
            return 0;
        }


        /// <summary>
        /// Returns 0 on success and 9 on any exception, after logging the SQL that was built.
        /// </summary>
        internal int reCalc(bool resetRequestedQty = false)
        {
            string sqlCmd = "";
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(table.dbProject))
                {
                    //dont reset the default after only changing the qty
                    sqlCmd = resetRequestedQty ?
                    "update selneRix set requested_containers =0;" +
                    "update selneRix as vz set volume = ( select sum(Vol-Vg) from raumteile inner join raeume on raeume.Raum = raumteile.Raum inner join selneRix on selnerix.id = raeume.zone_id where selnerix.id = vz.id);" +
                    "update selneRix as vz set agent_quantity = ( select sum(q) from raumteile inner join raeume on raeume.Raum = raumteile.Raum inner join selneRix on selnerix.id = raeume.zone_id where selnerix.id = vz.id);" +
                    "update selneRix as vz set qsp = ( select sum(raumteile.qsp) from raumteile inner join raeume on raeume.Raum = raumteile.Raum inner join selneRix on selnerix.id = raeume.zone_id where selnerix.id = vz.id);"

                        : "update selneRix as vz set volume = ( select sum(Vol-Vg) from raumteile inner join raeume on raeume.Raum = raumteile.Raum inner join selneRix on selnerix.id = raeume.zone_id where selnerix.id = vz.id);" + 
                    "update selneRix as vz set agent_quantity = ( select sum(q) from raumteile inner join raeume on raeume.Raum = raumteile.Raum inner join selneRix on selnerix.id = raeume.zone_id where selnerix.id = vz.id);"+
                    "update selneRix as vz set qsp = ( select sum(raumteile.qsp) from raumteile inner join raeume on raeume.Raum = raumteile.Raum inner join selneRix on selnerix.id = raeume.zone_id where selnerix.id = vz.id);";

                    // Container figures are derived only when the flask lookup for the plant's
                    // container article returns 0; otherwise only the per-zone sums are updated.
                    if (table.flask.read(table.plant.FlaschenArtikelnummer) == 0)
                    {
                        double containerFill = table.flask.get_max_fill(table.flask.Volumen);

                        // InvariantCulture keeps a decimal point in the SQL whatever the UI
                        // culture. Example: agent_quantity 130 and container_fill 50 give
                        // calculated_containers ceiling(2.6) = 3. A requested count of 2 is raised
                        // to 3, a requested 5 stays 5, and calculated_quantity becomes 5 × 50 =
                        // 250. Anlagendaten receives the largest values across all zones.
                        sqlCmd =sqlCmd + "update selneRix set container_fill = " + containerFill.ToString(System.Globalization.CultureInfo.InvariantCulture) + ";" +
                        "update selneRix set calculated_containers = ceiling((agent_quantity / container_fill));" +
                        "update selneRix set requested_containers = calculated_containers where requested_containers < calculated_containers ;" +
                        "update selneRix set calculated_quantity = requested_containers * container_fill ;" +
                    // write to anlagendaten
                    "update Anlagendaten set FlaschenAnzahl =(select max(selneRix.requested_containers) from selneRix);" +
                        "update Anlagendaten set Loeschmittelmenge =(select max(selneRix.agent_quantity) from selneRix);";
                    }
                    cmd.CommandText = sqlCmd;
                    cmd.ExecuteNonQuery();
                    // Order matters: cleanUp removes NULL-volume zones before read, whose double
                    // cast of volume would otherwise throw. The plant is re-read before the zone
                    // table is reloaded and listeners are told.
                    cleanUp();
                    table.plant.read();
                    read();
                }

            }
            catch (Exception e)
            {
                log.info(log.eApp.designManager, "sql=" + sqlCmd);
                log.fatal(log.eApp.designManager,ZenbeRel.res.Str( "selneRix reCalc unexpected error ")+ e.Message  );
                return 9;
            }
            return 0;
        }
        /// <summary>
        /// remove all nozzles which had no volume calc'd, on multi zone systems also the nozzles of no zone
        /// </summary>
        private void cleanUp()
        {
            // The first step removes zones whose volume is NULL, deleting their nozzles first. The
            // second step, on multi-zone systems only, deletes every nozzle no remaining zone
            // lists. A malformed node entry makes long.Parse throw, and the rest of the cleanup is
            // skipped and logged.
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(table.dbProject))
                {
                    cmd.CommandText = "select nozzle_nodes from selneRix where volume is null";
                    SQLiteDataReader dr = cmd.ExecuteReader();
                    DataTable dt = new DataTable();
                    dt.Load(dr);
                    foreach (DataRow row in dt.Rows)
                    {
                        string nodesUnparsed = ((string)row["nozzle_nodes"]);
                        // Zones without nozzle nodes have nothing to delete in the nozzle tables.
                        if (nodesUnparsed.Length < 1)
                            continue;
                        List<long> nodesForZone =  // string to long parse
                          nodesUnparsed
                          .Split(',')
                          .Select(long.Parse)
                          .ToList();
                        foreach (long node in nodesForZone)
                            table.nozzle.deleteNozzleAtNode(node);
                    }

                    // The zone rows are removed only after their nozzles, because the nozzle node
                    // lists are read from these rows.
                    cmd.CommandText = "delete from selneRix where volume is null";
                    cmd.ExecuteNonQuery();
                    // Uses the zone count from the last read, taken before the deletion above.
                    if (isMultiZone)
                    {
                        // remove nozzles which belong to no zone
                        cmd.CommandText = "select nozzle_nodes from selneRix";
                        dr = cmd.ExecuteReader();
                        dt = new DataTable();
                        dt.Load(dr);
                        // Each entry is already a comma list. Joining them gives one flat IN list;
                        // for example "3,4" and "7" give "3,4,7".
                        List<string> zoneNozzles = new List<string>();
                        foreach (DataRow row in dt.Rows)
                        {
                            string nozzleNodes = (string)row["nozzle_nodes"];
                            if (nozzleNodes.Length > 0)
                                zoneNozzles.Add(nozzleNodes);
                        }
                        // Any nozzle row whose RP_ein is not in any zone's list is deleted through
                        // the nozzle table's own delete routine.
                        cmd.CommandText = "select RP_ein from Duesen where rp_ein not in (" + string.Join(",", zoneNozzles) + ");";
                        dr = cmd.ExecuteReader();
                        dt = new DataTable();
                        dt.Load(dr);
                        foreach (DataRow row in dt.Rows)
                            table.nozzle.deleteNozzleAtNode((long)row["RP_ein"]);
                    }
                }
            }
            catch (Exception e)
            {
                log.fatal(log.eApp.designManager, "selneRix cleanUp " + e.Message);
            }
        }

        /// <summary>
        /// write into the table view the nozzle, selectors and nodes belonging to this zone
        /// </summary>
        /// <param name="selectedValue">in case of no new selector node, its easier to write back the selected name</param>
        /// <param name="selectorNode"></param>
        /// <param name="nozzleNodes"></param>
        /// <param name="nodes"></param>
        internal void update(object selectedValue, long selectorNode, List<long> nozzleNodes, List<long> nodes)
        {
            // The values are bound as parameters and matched by zone name. When no row has that
            // name, nothing changes and no error is raised.
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(table.dbProject))
                {
                    cmd.CommandText = "update selneRix set nodes=:nodes,nozzle_nodes=:nozzle_nodes,selector_valve_node=:selector_valve_node "
                    + "where name=:name";
                    var svnod = cmd.Parameters.Add("selector_valve_node", DbType.Int64);
                    svnod.Value = selectorNode;
                    var nods = cmd.Parameters.Add("nodes", DbType.String);
                    nods.Value = string.Join(",", nodes);
                    var nozznod = cmd.Parameters.Add("nozzle_nodes", DbType.String);
                    nozznod.Value = string.Join(",", nozzleNodes);
                    var nnam = cmd.Parameters.Add("name", DbType.String);

                    nnam.Value = selectedValue;
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                log.fatal(log.eApp.designManager, "selnerix update:" + e.Message);
            }
        }
        /// <summary>
        /// build 2 lists of the list / dictionary of tuple id name
        /// </summary>
        public void buildZoneLists(bool addAll=true)
        {
            // Both collections are cleared and then replaced by new instances, so a caller that
            // kept the old references sees them empty.
            try
            {
                allZones.Clear();
                dAllZones.Clear();
                using (SQLiteCommand cmd = new SQLiteCommand(table.dbProject))
                {
                    cmd.CommandText = "select id,name from selneRix; ";
                    SQLiteDataReader dr = cmd.ExecuteReader();
                    DataTable dt = new DataTable();
                    dt.Load(dr);

                    allZones = (from DataRow row in dt.AsEnumerable() select row.Field<string>("name")).ToList();
                    // Column 0 is id and column 1 is name, in the order of the select. A repeated
                    // id would make ToDictionary throw, and the exception is logged.
                    dAllZones = dt.AsEnumerable().ToDictionary<DataRow, long, string>(row => row.Field<long>(0), row => row.Field<string>(1));
                    // The key -1 is reserved for the localized "All" entry and is never a real
                    // zone id.
                    if(addAll)
                        dAllZones[-1] = ZenbeRel.res.Str("All");
                }
                // With no selection, the first key the dictionary yields becomes current. If the
                // table is empty and addAll is true, that key is -1 ("All"). If the table is empty
                // and addAll is false, First throws and the exception is logged.
                if (CurrentZoneName == null)
                {
                    long id = dAllZones.Keys.First();
                    CurrentZoneName = dAllZones[id];
                    CurrentZoneId = id;
                }
            }
            catch ( Exception e)
            {
                log.fatal(log.eApp.designManager, "selnerix buildZonelists:" + e.Message);
            }
        }
        /// <summary>
        /// read all zone properties
        /// </summary>
        public void read()
        {
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(table.dbProject))
                {
                    // The totals are reset before the query, so a failed read leaves them at zero
                    // and the zone name at "-nozone-".
                    TotalVolume = 0;
                    TotalAgentQty = 0;
                    TotalQSpec = 0;
                    TotalCalculatedAgentQty = 0;
                    ZoneWithLargestVolume = "-nozone-";
                    // NULL quantities are turned into 0.0 in SQL so the double casts below hold;
                    // volume is not wrapped. cmax is selected as 0.0 only to create a column that
                    // the loop fills.
                    cmd.CommandText = "select id,name,volume,IIF(agent_quantity is NULL,0.0,agent_quantity) as agent_quantity" +
                        ",IIF(qsp is NULL,0.0,qsp) as qsp, calculated_containers,requested_containers" +
                        ",IIF(calculated_quantity is NULL,0.0,calculated_quantity) as calculated_quantity, container_fill, nodes, nozzle_nodes,selector_Valve_node, 0.0 as cmax from selneRix; ";
                    SQLiteDataReader dr = cmd.ExecuteReader();
                    // A new table is created, so rows held through setRow before this call no
                    // longer belong to dtZone.
                    dtZone = new DataTable();
                    dtZone.Load(dr);
                    // This count drives isMultiZone for every later check until the next read.
                    NumberOfZones = dtZone.Rows.Count;
                    
                    // Convert to F3 lb
                    table.containerCalculation.CalcCount = 0;
                    // Without a loaded flask row the maximum fill is 0; otherwise it comes from
                    // the flask volume and is converted to pounds like the quantities.
                    double cmax = table.flask.row == null ? 0 : table.flask.get_max_fill(table.flask.Volumen);
                        cmax = convertMetricImperialCAA.KgToLb( cmax, true );
                    foreach (DataRow row in dtZone.Rows)
                    {
                        // Conversion happens only in the loaded rows; the database keeps its
                        // metric values.
                        row["volume"] = convertMetricImperialCAA.M3toF3((double)row["volume"]);
                        row["agent_quantity"] = convertMetricImperialCAA.KgToLb((double)row["agent_quantity"]);
                        row["qsp"] = convertMetricImperialCAA.KgToLb((double)row["qsp"]);
                        row["calculated_quantity"] = convertMetricImperialCAA.KgToLb((double)row["calculated_quantity"]);
                        row["cmax"] = cmax;
                        // Strictly greater, so on a tie the first zone is kept. If every quantity
                        // is 0, the totals stay 0 and the name stays "-nozone-".
                        if ((double)row["agent_quantity"] > TotalAgentQty)
                        {
                            //zone data
                            TotalVolume = (double)row["volume"];
                            TotalAgentQty = (double)row["agent_quantity"];
                            TotalQSpec = (double)row["qsp"];
                            TotalCalculatedAgentQty = (double)row["calculated_quantity"];
                            ZoneWithLargestVolume = (string)row["name"];
                            
                        }
                        // Reassigned on every row, so CalcCount ends as the calculated container
                        // count of the last row, or 0 when that column is NULL.
                        xDesignManagerData.table.containerCalculation.CalcCount = (row["calculated_containers"].GetType().Name == "DBNull") ? 0 : (long)row["calculated_containers"];
                    }
                }
                // Raised only after the whole table loaded and converted; a failure skips it.
                zoneChangedEvent?.Invoke("read");
            }
            catch (Exception e)
            {
                log.fatal(log.eApp.designManager, "selnerix read:" + e.Message);
            }
        }
        /// <summary>
        /// iterate the zone infos and find the selector valve node of the zone holding the nozzle
        /// </summary>
        /// <param name="nozzleNodeId"></param>
        /// <returns></returns>
        internal long getSelectorValveNodeIdForNozzleId(long nozzleNodeId)
        {
            // Returns the selector node of the first zone in the static map whose nozzle list
            // contains the node. It returns -1 when none does, when the map is empty, and on any
            // exception, including an entry whose nozzle list was never filled.
            try
            {
                foreach (zoneInfo zone in dZoneInfo.Values)
                {
                    if (zone.nozzles.Contains(nozzleNodeId))
                        return zone.selectorNode;
                }
            }
            catch (Exception e)
            {
                log.fatal(log.eApp.designManager, ZenbeRel.res.Str("getSelectorValveNodeIdForNozzleId unexpected error ") + e.Message);
                return -1;
            }
            return -1; // not found
        }

        /// <summary>
        /// get the selnerix id by selector valve node id
        /// </summary>
        /// <param name="selectorValveId"></param>
        /// <returns></returns>
        internal long getZoneIdForSelectorValveNodeId(long selectorValveId)
        {
            // Returns the zone id only for exactly one match, -2 for no match or several matches,
            // and -1 on an exception.
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(table.dbProject))
                {
                    cmd.CommandText = "select id from selneRix where selector_valve_node= :selector_valve_node ";
                    var nn = cmd.Parameters.Add("selector_valve_node", DbType.Int32);
                    nn.Value = selectorValveId;
                    SQLiteDataReader dr = cmd.ExecuteReader();
                    DataTable dt = new DataTable();
                    dt.Load(dr);
                    if (dt.Rows.Count != 1)
                    {
                        // not in a zone, or not unique
                        return -2;
                    }
                    return (long)dt.Rows[0]["id"];
                }
            }
            catch (Exception e)
            {
                log.fatal(log.eApp.designManager, ZenbeRel.res.Str("getZoneIdForSelectorValveNodeId unexpected error ") + e.Message);
                return -1;
            }
        }

        private bool confirmZoneChange()
        {
            // True only when the user picks Yes; any other answer counts as a refusal.
            return MsgBox.Show(ZenbeRel.res.Str("Do you want to reset the zone to the new selector valve?"), 
                System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Information) == System.Windows.Forms.DialogResult.Yes;
        }

        /// <summary>
        /// update the zone , for zone dialog
        /// </summary>
        /// <param name="roomName"></param>
        /// <param name="selectorValveId"></param>
        /// <param name="nozzleId"></param>
        /// <returns>-1 on cancel</returns>
        internal int update(string roomName, long selectorValveId, long nozzleId)
        {
            // Returns 0 after moving the room's zone to the given selector valve and adding the
            // nozzle to it. It returns -1 when the user refuses, when no zone has that selector
            // afterwards, or on an exception.
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(table.dbProject))
                {
                    // Finds the zone of the room when that zone currently has a different selector
                    // valve, which means the room is being moved to another valve.
                    cmd.CommandText = "select selneRix.id,Raum,selector_valve_node,nozzle_nodes from selneRix "+
                        "join  Raeume on Raeume.zone_id= selneRix.id "+
                        "where selector_valve_node!='"+selectorValveId.ToString()+"' and Raum=:raum;";
                    var raum = cmd.Parameters.Add("raum", DbType.String);
                    raum.Value = roomName;
                    SQLiteDataReader dr3 = cmd.ExecuteReader();
                    DataTable dt3 = new DataTable();
                    dt3.Load(dr3);
                    // Only the first matching row is looked at. If that zone already has nozzles,
                    // the user must confirm before they are deleted.
                    if (dt3.Rows.Count != 0)
                    {
                        string nozzleNodes = ((string)dt3.Rows[0]["nozzle_nodes"]);
                        if (nozzleNodes.Length > 0)
                        {
                            if (!confirmZoneChange())
                                return -1;
                            List<long> nozzleNodeList = nozzleNodes.Split(',').Select(long.Parse).ToList();
                            foreach (long nozzle in nozzleNodeList)
                                table.nozzle.deleteNozzleAtNode(nozzle);
                        }
                    }

                    //udate the zone id table
                    cmd.CommandText = "update selneRix set selector_valve_node=" + selectorValveId.ToString() + 
                        " where id=(select zone_id from Raeume where Raum=:raum); ";
                    cmd.ExecuteNonQuery();
                    cmd.Parameters.Clear();


                    // find its settings so we can update the new record
                    cmd.CommandText = "select nozzle_nodes from selneRix where selector_valve_node = "+selectorValveId.ToString()+";";
                    SQLiteDataReader dr = cmd.ExecuteReader();
                    DataTable dt = new DataTable();
                    dt.Load(dr);

                    // No zone holding this selector valve after the update means the room had no
                    // zone; this is logged and -1 returned.
                    if (dt.Rows.Count == 0)
                    {
                        log.fatal(log.eApp.designManager, "selneRix no record found for selector_valve_node=" + selectorValveId.ToString());
                        return -1;
                    }

                    // Only zones in the static map are changed. The nozzle goes into both the
                    // nozzle list and the node list, without repeats, and the lists are written
                    // back to every row with that selector. If the map has no entry for this
                    // selector, the stored lists stay as they were.
                    foreach (zoneInfo zone in dZoneInfo.Values)
                    {
                        if (zone.selectorNode == selectorValveId)
                        {
                            if (!zone.nozzles.Contains(nozzleId))
                                zone.nozzles.Add(nozzleId);
                            if (!zone.nodes.Contains(nozzleId))
                                zone.nodes.Add(nozzleId);

                            // update the zone nozzle list
                            cmd.CommandText =
                                "update selneRix  set nozzle_nodes='" + string.Join(",", zone.nozzles) +
                                "',   nodes='" + string.Join(",", zone.nodes) +
                                "' where selector_valve_node = " + zone.selectorNode.ToString() + ";";
                            cmd.ExecuteNonQuery();
                        }
                    }
                    // Reloads the zone table so dtZone and the totals reflect the new assignment,
                    // and raises zoneChangedEvent.
                    read();
                    return 0;
                }
            }
            catch (Exception e)
            {
                log.fatal(log.eApp.designManager, ZenbeRel.res.Str("selnerix update unexpected error ") + e.Message);
                return - 1;
            }
        }
        /// <summary>
        /// remove nozzle from zone
        /// </summary>
        /// <param name="node"> RP_ein no of nozzle to be deleted</param>
        internal void deleteNozzle( long node)
        {
            // Removes the node from every zone in the static map that lists it as a nozzle and
            // writes the lists back by selector node. The second statement empties the node list
            // and sets the selector to -1 for any zone left with no nozzles. Example: nozzles [21,
            // 22], deleting 22 stores "21"; deleting 21 later stores "" and clears the zone.
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(table.dbProject))
                {
                    foreach (zoneInfo zone in dZoneInfo.Values)
                    {
                        if (zone.nozzles.Contains(node))
                        {
                            zone.nozzles.RemoveAll(v => v == node);
                            zone.nodes.RemoveAll(v => v == node);
                            // update the zone nozzle list
                            cmd.CommandText =
                                "update selneRix  set nozzle_nodes='" + string.Join(",", zone.nozzles) +
                                "',   nodes='" + string.Join(",", zone.nodes) +
                                "' where selector_valve_node = " + zone.selectorNode.ToString() + ";";
                            cmd.CommandText +="update selneRix set nodes='', selector_valve_node=-1 where nozzle_nodes='';";
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
                // The table is reloaded even when no zone held the node.
                read();
            }
            catch (Exception e)
            {
                log.fatal(log.eApp.designManager, ZenbeRel.res.Str("deleteNozzle unexpected error ") + e.Message);
            }
        }
        /// <summary>
        /// the zone id should not be taken from selnerix,
        /// as a fixup for single zone systems, overwrite all zone references to the current zone
        /// this is zone 1 on some systems ( SOX ) and an random number of OXEO/C4080
        /// </summary>
        /// <returns></returns>
        internal int postCalcFixRoomZones()
        {
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(table.dbProject))
                {
                    //if this fixup is called we must have a single zone 
                    cmd.CommandText = "select id from selneRix";
                    // Takes the id of the first selneRix row. With no rows the scalar is null and
                    // the cast throws, which returns 1.
                    long id = (long)cmd.ExecuteScalar();
                    // Every room is pointed at that single zone before the sums are recalculated,
                    // so reCalc counts all rooms in it.
                    cmd.CommandText = "update Raeume set zone_id=" + id.ToString() + ";";
                    cmd.ExecuteNonQuery();
                    table.selneRix.reCalc();                    
                }
            }
            catch (Exception e)
            {
                log.fatal(log.eApp.designManager, "postCalcFixRoomZones " + e.Message);
                return 1;
            }
            return 0;
        }
        /// <summary>
        /// copy the calculated results of a zone file back into the project
        /// </summary>
        /// <returns></returns>
        internal int postCalcFixZones( ZoneArgs z )
        {
            // Returns 2 when the zone file is missing, 3 when its rooms cannot be updated, 1 on
            // any other failure and 0 on success.
            SQLiteConnection zoneConnection= null;
            try
            {
                // open as zone db
                if (!File.Exists(z.ZoneFilePath))
                    return 2;
                zoneConnection = new SQLiteConnection("Data Source=" + z.ZoneFilePath + ";Version=3;");
                zoneConnection.Open();
                // update room zone ids
                using (SQLiteCommand cmdDel = new SQLiteCommand(zoneConnection))
                {
                    try
                    {
                        // The rooms in the zone file are set to this zone's id before the file is
                        // attached, so joins by zone id match the project's zone.
                        cmdDel.CommandText = "update Raeume set zone_id=" + z.ZoneId.ToString() + ";";  //this needs to be 1 for single zone systems
                        cmdDel.ExecuteNonQuery();
                    }
                    catch
                    {
                        zoneConnection.Close();
                        return 3;
                    }
                }
                zoneConnection.Close();
                // attach the db
                utils.attach(z.ZoneFilePath);

                //attach the dev db as D
                using (SQLiteCommand cmd = new SQLiteCommand(table.dbProject))
                {
                    // Alias d is detached again at the end of the batch. On an exception it is
                    // detached in the catch below.
                    cmd.CommandText = "ATTACH  '" + ConfigData.designManagerDatPath + "' as d;";
                    cmd.ExecuteNonQuery();
                    // update connection id and article numbers, this needs to be done for Inert 367,464, etc
                    cmd.CommandText = "update Duesen set ( Artikelnummer ,  Bezeichnung , Duese_Artnr ) = (SELECT   zz.Artikelnummer ,  zz.Bezeichnung , zz.Duese_Artnr )  FROM z.Duesen as zz where zz.RP_ein=Duesen.RP_ein;";
                    // Runs after the article numbers are copied, so the nominal size is looked up
                    // in d.DuesenInert with the new article number.
                    cmd.CommandText += "update Duesen set ( Nennweite  ) = (SELECT   zz.Nennweite  )  FROM d.DuesenInert as zz where zz.artNr=Duesen.Artikelnummer;";
                    cmd.CommandText += "update Duesenauslegung set Austrag_LM=zz.Austrag_LM,p_vor=zz.p_vor,Blende=zz.Blende,LaufzeitZurDuese=zz.LaufzeitZurDuese,L_v=zz.L_v,Zeit=zz.Zeit  from z.Duesenauslegung as zz where Duesenauslegung.Rohrpunkt= zz.Rohrpunkt; ";
                    cmd.CommandText += "update Druckausgleich set XX_pos=zz.XX_pos,Oeffnungszeit=zz.Oeffnungszeit  from z.Druckausgleich as zz where Druckausgleich.Raumname= zz.Raumname; ";
                    // Only on isOXEOCF systems are the zone's discharge times copied to the
                    // Druckausgleich rows of every room in the zone file.
                    if (table.systemConfig.isOXEOCF)
                    cmd.CommandText += "update Druckausgleich set Zeit_Q_spez=zz.Zeit_Q_spez, DischargeTime95=zz.DischargeTime95, DischargeTimeDesign=zz.DischargeTimeDesign  from z.SystemWerte as zz where Druckausgleich.Raumname in (select Raum from z.Raeume) ;";

                    // Results are kept per zone in tables suffixed with the zone id; for example
                    // zone 4 uses Rohrnetz_4, Massenstrom_4 and ErrorList_4. Each table is created
                    // once, emptied and refilled with select *, so the zone file's tables must
                    // have these columns in this order.
                    cmd.CommandText +=
                        "CREATE TABLE IF NOT EXISTS Rohrnetz_" + z.ZoneId.ToString() + " "
                        + "( RP_ein INTEGER, RP_aus INTEGER, Nennweite INTEGER, Laenge DOUBLE, Hoehe DOUBLE, Verbindung VARCHAR(254), MPRelation DOUBLE, MPRohr DOUBLE, d_opt DOUBLE, d_max DOUBLE, Geschraubt INTEGER,"
                        + " Ventile INTEGER, Winkel INTEGER, T_Abgang INTEGER, T_Durchgang INTEGER, Anlagenteil VARCHAR(254), Druckstufe INTEGER, Laenge_ges DOUBLE, D_i DOUBLE,"
                        + " Lambda DOUBLE, Artnr INTEGER, Vol_rohr DOUBLE, Duesennr INTEGER, Component INT, SystemPart INT, MassenstromAnteil DOUBLE, Quality VARCHAR(255), s DOUBLE, nomPressure DOUBLE, PRIMARY KEY(RP_ein,RP_aus));";

                    cmd.CommandText += "delete from Rohrnetz_" + z.ZoneId.ToString() + ";";
                    cmd.CommandText += "insert into Rohrnetz_" + z.ZoneId.ToString() + " select * from z.Rohrnetz;";

                    cmd.CommandText += "CREATE TABLE IF NOT EXISTS Massenstrom_" + z.ZoneId.ToString() + " (RP_ein INTEGER, RP_aus INTEGER, MP_GES DOUBLE, MP_LM DOUBLE, MP_N2 DOUBLE, MP_GAS DOUBLE, MP_LM_GAS DOUBLE, MP_N2_GAS DOUBLE, MP_F DOUBLE, MP_LM_F DOUBLE, MP_N2_F DOUBLE, p_aus DOUBLE, V_gas_ges DOUBLE, V_f_ges DOUBLE, Verbindung VARCHAR(254), Volumen_Rohr DOUBLE, dt_Rohr DOUBLE, Fluess_im_Rohr DOUBLE, Nennweite_opt INTEGER, MP_Reg DOUBLE, PRIMARY KEY(RP_ein, RP_aus) );";
                    cmd.CommandText += "delete from Massenstrom_" + z.ZoneId.ToString() + ";";
                    cmd.CommandText += "insert into Massenstrom_" + z.ZoneId.ToString() + " select * from z.Massenstrom;";

                    cmd.CommandText += "CREATE TABLE IF NOT EXISTS ErrorList_" + z.ZoneId.ToString() + "(Idx INTEGER, ErrContext INTEGER, ErrId INTEGER, ErrText VARCHAR(254), ErrTyp INT, PRIMARY KEY(Idx));";
                    cmd.CommandText += "delete from ErrorList_" + z.ZoneId.ToString() + ";";
                    cmd.CommandText += "insert into ErrorList_" + z.ZoneId.ToString() + " select * from z.ErrorList;";
                    
                    // All statements above run as one batch.
                    cmd.ExecuteNonQuery();
                    // Reads back the rows with SystemPart 906 from the zone copy, so their
                    // calculated length can be written into the project's Rohrnetz rows with the
                    // same endpoints.
                    cmd.CommandText = "select Laenge, RP_aus, RP_ein from Rohrnetz_" + z.ZoneId.ToString() + "  where SystemPart = 906";

                    SQLiteDataReader dr = cmd.ExecuteReader();
                    DataTable dt = new DataTable();
                    dt.Load(dr);
                    // update length criteria for verteilrohrschnittstelle
                    foreach (DataRow row in dt.Rows)
                    {

                        long RP_aus= (long)row["RP_aus"];
                        long RP_ein = (long)row["RP_ein"];
                        double Laenge = (double)row["Laenge"];
                        // InvariantCulture keeps a decimal point in the length literal.
                        cmd.CommandText = "update Rohrnetz set Laenge='" + Laenge.ToString(System.Globalization.CultureInfo.InvariantCulture) + "' where RP_aus='"+RP_aus.ToString()+"' and RP_ein='"+RP_ein.ToString()+"';";
                        cmd.ExecuteNonQuery();
                    }

                    // add missing data from modified validateZone scripts
                    cmd.CommandText = "update Anlagendaten set FlaschenAnzahl =(select max(selneRix.requested_containers) from selneRix);" +
                       "update Anlagendaten set Loeschmittelmenge =(select max(selneRix.agent_quantity) from selneRix);";

                    cmd.CommandText += "DETACH  d;"; // designmanager.dat file
                    cmd.ExecuteNonQuery();

                }
            }
            catch (Exception e)
            {
                if (zoneConnection != null)
                    zoneConnection.Close();
                log.fatal(log.eApp.designManager, "postCalcFixZones " + e.Message);
                try
                {
                    // d may or may not be attached when the failure happens, so an error from this
                    // DETACH is ignored.
                    using (SQLiteCommand cmdDetach = new SQLiteCommand("DETACH d;", table.dbProject))
                        cmdDetach.ExecuteNonQuery();
                }
                catch
                {
                }
                // The zone file is detached on both the failure and the success path.
                utils.detach();
                return 1;
            }
            if (zoneConnection != null)
                zoneConnection.Close();
            utils.detach();
            return 0;
        }
        /// <summary>
        /// requested containers of the zone, 0 if not set
        /// </summary>
        /// <param name="v">zone id</param>
        /// <returns></returns>
        internal double getRequestedContainerForZone(long v)
        {
            // NULL becomes 0 in SQL. A zone id with no row returns null from ExecuteScalar, and
            // the cast throws, which is logged as a warning and returns 0.
            using (SQLiteCommand cmd = new SQLiteCommand(table.dbProject))
            {
                try
                {
                    cmd.CommandText = "select IIF(requested_containers IS NULL,0,requested_containers) from selneRix where id='"+v.ToString()+ "'";
                    return (long)cmd.ExecuteScalar();

                }
                catch (Exception e)
                {
                    log.warn(log.eApp.designManager, "getRequestedContainerForZone " +e.Message) ;
                    return 0;
                }
            }
        }

        /// <summary>
        /// Only "requested_containers" is handled; any other field name is ignored. The value must
        /// arrive as a string, because it is cast before parsing.
        /// </summary>
        internal void setFieldValue(string fieldName, object value)
        {
            if (fieldName == "requested_containers")
            {
                double dVal;
                // Parsing follows the current culture. On failure the user is told and reCalc
                // reloads the table, so the grid shows the stored value again.
                if (!double.TryParse((string)value, out dVal))
                {
                    MsgBox.Show(string.Format(ZenbeRel.res.Str("{0} could not be parsed?"), ((string)value)),
                        System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                    reCalc();
                    return;
                }
                    
                // An unchanged count causes no write and no recalculation.
                if ((long)row[fieldName] == dVal )
                    return;
                // The record is found by the current row's id, unlike writeNow, which finds it by
                // name.
                string where = "id= " + row["id"].ToString();
                xDesignManagerData.Update.saveNow("SelneRix", where, fieldName, dVal);
                table.pipe.setManifoldLengthToZero();
                // reCalc raises a count below the calculated minimum again. For example, with 3
                // containers calculated, entering 2 saves 2 and reCalc then sets it back to 3.
                reCalc();
                return;
            }
        }

        /// <summary>
        /// Returns all zone node lists as one comma list. When includeSelectorValve is false, the
        /// selector valve nodes are taken out. Any exception gives an empty string.
        /// </summary>
        internal string getAllNetworkNodesNodes(bool includeSelectorValve)
        {
            List<string> plainNodes = new List<string>();
            List<string> selectorValveNodes = new List<string>();
            

            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(table.dbProject))
                {
                    cmd.CommandText = "select nodes from SelneRix where nodes !=''";
                    SQLiteDataReader dr = cmd.ExecuteReader();
                    DataTable dt = new DataTable();
                    dt.Load(dr);
                    foreach (DataRow row in dt.Rows)
                    {
                        plainNodes.Add((string)row["nodes"]);
                    }
                    //selectorValves as named here
                    if (includeSelectorValve)
                    {
                        // With includeSelectorValve true, the lists are joined as stored; nothing
                        // is removed and repeats stay.
                        return string.Join(",", plainNodes);
                    }
                    // -1 marks a zone without a selector valve, so those rows are skipped.
                    cmd.CommandText = "select selector_valve_node from SelneRix where selector_valve_node !=-1";
                    dr = cmd.ExecuteReader();
                    dt = new DataTable();
                    dt.Load(dr);
                    foreach (DataRow row in dt.Rows)
                    {
                        selectorValveNodes.Add(((long)row["selector_valve_node"]).ToString());
                    }
                    // Flattening and Except remove the selector nodes and repeated nodes. Example:
                    // nodes "3,4,5" and "8,9" with selector 5 give "3,4,8,9". With no node rows,
                    // the result is an empty string.
                    List<string> pn = string.Join(",", plainNodes).Split(',').ToList();
                    List<string> sn = string.Join(",", selectorValveNodes).Split(',').ToList();
                    IEnumerable<string> mnodes = pn.Except((sn));
                    return string.Join(",", mnodes);
                }
            }
            catch ( Exception )
            {
                
            }
            return "";
        }
        /// <summary>
        /// create a new zone record, MX1230 systems allow only one zone
        /// </summary>
        /// <returns>new id from db</returns>
        public long nextZoneId( )
        {
            // Returns 1 when neither query yields an id, including after an exception.
            long id = 1;
            string Tticks = "";
            using (SQLiteCommand cmd = new SQLiteCommand(table.dbProject))
            try
            {
                // On isMX1230 systems an existing zone is reused, so at most one zone row is
                // created.
                if ( table.systemConfig.isMX1230 ) // only one zone allowed
                {
                    cmd.CommandText = "select id from  selneRix;";
                        Object rt  = cmd.ExecuteScalar( );
                    if ( rt != null )
                        return (long)rt;
                }

                // The current tick count serves as a temporary unique name, so the new row's id
                // can be found again by that name in the same batch.
                Tticks = DateTime.Now.Ticks.ToString();
                cmd.CommandText = "insert into selneRix (name) values(" + Tticks + ");";	
                cmd.CommandText += "select id from  selneRix where name=" + Tticks + ";";
                Object qt = cmd.ExecuteScalar( );
                if ( qt != null )
                    id = (long)qt;
            }
            catch ( Exception e )
            {
                log.fatal( log.eApp.designManager, "nextZoneId " + e.Message );
            }
            return id;        
        }
        public long createSingleZone()
        {
            try
            {

                // Reuses the first existing zone; only an empty table gets a new row named with
                // the tick count, as in nextZoneId.
                Object rt = vListData.SqlUtils.executeScaler("select id from  selneRix;");
                if (rt != null)
                    return (long)rt;

                string Tticks = DateTime.Now.Ticks.ToString();
                rt = vListData.SqlUtils.executeScaler("insert into selneRix (name) values(" + Tticks + ");"
                + "select id from  selneRix where name="+ Tticks+";");
                if (rt != null)
                    return (long)rt;
            }
            catch (Exception e)
            {
                log.fatal(log.eApp.designManager, "nextZoneId " + e.Message);
            }
            return 1; // SOX default
        }
        private static long getSmallestZoneId()
        {
            try
            {

                // Any failure, including a result that cannot be cast to long, falls back to 1.
                Object rt = vListData.SqlUtils.executeScaler("select min(id) from selneRix; ");
                if (rt != null)
                    return (long)rt;
            }
            catch
            {
            }
            return 1; // SOX default
        }
        /// <summary>
        /// set the requested containers, on multi zone systems for the current zone only
        /// </summary>
        /// <param name="newVal"></param>
        internal void setRequestedContainers(long newVal)
        {
            using (SQLiteCommand cmd = new SQLiteCommand(table.dbProject))
                try
                {
                    // On multi-zone systems only the current zone is changed; otherwise every row
                    // gets the value. For example, 4 with CurrentZoneId 2 updates only id 2.
                    cmd.CommandText = "update selneRix set requested_containers =" + newVal.ToString();
                    cmd.CommandText += isMultiZone ? " where id=" + CurrentZoneId.ToString() + ";" : ";";
                    cmd.ExecuteNonQuery();
                }
                catch (Exception e)
                {
                    log.fatal(log.eApp.designManager, "nextZoneId " + e.Message);
                }

        }
        /// <summary>
        /// add next node to selnerix node list which contains rp_aus in one of its records
        /// </summary>
        /// <param name="rP_aus"></param>
        /// <param name="nextNode"></param>
        internal void insertInToZone(long rP_aus, int nextNode)
        {
            using (SQLiteCommand cmd = new SQLiteCommand(table.dbProject))
                try
                {
                    // LIKE matches the node as a whole entry of the comma list, so 12 does not
                    // match a list holding 112. The update runs only when exactly one zone matches.
                    cmd.CommandText = "select id,name,nodes from selneRix where ',' || nodes || ',' like '%," + rP_aus.ToString() +",%'; ";
                    SQLiteDataReader dr = cmd.ExecuteReader();
                    DataTable dt = new DataTable();
                    dt.Load(dr);
                    // Nothing is changed when the node lies in no zone or in several zones.
                    if (dt.Rows.Count != 1)
                        return;
                    long id = (long)dt.Rows[0][0];
                    string name = (string)dt.Rows[0][1];
                    string nodes = (string)dt.Rows[0][2];
                    // Appends the new node to the matched zone's list; for example "3,4" with
                    // nextNode 9 becomes "3,4,9".
                    cmd.CommandText = "update selneRix set nodes= '" + nodes + "," + nextNode.ToString() + "' where id='" + id.ToString() + "'";
                    cmd.ExecuteNonQuery();
                    ZoneArgs za = new ZoneArgs(id, name);
                    // On multi-zone systems the zone's results are copied back into the project at
                    // once; the return code of that step is not checked.
                    if (table.selneRix.isMultiZone)
                        postCalcFixZones( za );
                }
                catch (Exception e)
                {
                    log.fatal(log.eApp.designManager, "insertInToZone " + e.Message);
                }
        }
        /// <summary>
        /// remove accumulated pressure relief device nodes in the designMnaager database selnerix table which contains rp_aus in one of its records
        /// </summary>
        /// <param name="rP_aus"></param>
        internal void deleteFromZone(long rP_aus)
        {
            using (SQLiteCommand cmd = new SQLiteCommand(table.dbProject))
                try
                {
                    //find the Selnerix of the given pressure relief device network node
                    cmd.CommandText = "select id,name,nodes from selneRix where ',' || nodes || ',' like '%," + rP_aus.ToString() + ",%'; ";
                    SQLiteDataReader dr = cmd.ExecuteReader();
                    DataTable dt = new DataTable();
                    dt.Load(dr);
                    if (dt.Rows.Count != 1)
                        return;
                    long id = (long)dt.Rows[0][0];
                    string name = (string)dt.Rows[0][1];
                    string nodes = (string)dt.Rows[0][2];
                    List<string> inNumbers = nodes.Split(',').ToList();
                    // Removes the first matching entry only; for example "3,4,9" without 4 becomes
                    // "3,9".
                    inNumbers.Remove(rP_aus.ToString());
                    nodes = string.Join(",", inNumbers);

                    cmd.CommandText = "update selneRix set nodes= '" + nodes + "' where id='" + id.ToString() + "'";
                    cmd.ExecuteNonQuery();
                    ZoneArgs za = new ZoneArgs(id, name);
                    if (table.selneRix.isMultiZone)
                        postCalcFixZones(za);
                }
                catch (Exception e)
                {
                    log.fatal(log.eApp.designManager, "deleteFromZone " + e.Message);
                }
        }
        /// <summary>
        /// specific agent quantity of the zone of each room
        /// </summary>
        internal Dictionary<string, double> getZoneQty()
        {
            // Maps each room name to the qsp of its zone. A repeated room name or a NULL qsp makes
            // the conversion throw, and the empty dictionary created above is returned.
            using (SQLiteCommand cmd = new SQLiteCommand(table.dbProject))
            {
                var dq = new Dictionary<string, double>();
                try
                {
                    cmd.CommandText = "select raum, z.qsp from selneRix as z inner join Raeume as r on r.zone_id=z.id;";

                    SQLiteDataReader dr = cmd.ExecuteReader();
                    DataTable dt = new DataTable();
                    dt.Load(dr);
                    dq = dt.AsEnumerable().ToDictionary<DataRow, string, double>(row => row.Field<string>(0),
                                            row => row.Field<double>(1));
                }
                catch (Exception e)
                {
                    log.fatal(log.eApp.designManager, "getZoneQty " + e.Message);
                }
                return dq;
            }
        }

        
        /// <summary>
        /// Holds one downstream walk from buildZones: the start node, the end nodes used as the
        /// nozzle list, and every reached node. The nozzle list is null until buildZones finds the
        /// end nodes.
        /// </summary>
        public class zoneInfo
        {
            public string zoneName { get; set; }
            public long selectorNode { get; set; }
            public List<long> nozzles { get; internal set; }
            public List<long> nodes { get; set; }


            public zoneInfo(string zoneName, long selectorNode, List<long> nozzles, List<long> nodes)
            {
                this.zoneName = zoneName;
                this.selectorNode = selectorNode;
                this.nozzles = nozzles;
                this.nodes = nodes;
            }
        }
    }
}
