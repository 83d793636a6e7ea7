/*
 * Keeps an in-memory DataTable copy of the vikingRevitElements SQLite table in table.dbProject,
 * plus a current-row cursor whose typed properties read and write that row's columns. read loads
 * the table and recreates it when the query fails. Add and Update edit the in-memory rows, and
 * write replaces the database contents with them inside one transaction. Other methods query the
 * database directly by start and end node, or walk dt and move the cursor while searching, so
 * callers must not expect row to keep its position across these calls.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using static BelsaVia.log;

namespace xDesignManagerData
{
    /// <summary>
    /// Each element is one row identified by its StartNode and EndNode. ElementId is stored
    /// alongside but is not the key used by Update or delete(start, end).
    /// </summary>
    public class VikingRevitElements
    {
        /// <summary>
        /// the vikingRevitElements table
        /// </summary>
        public DataTable dt;
        /// <summary>
        /// Filled only by getNodeDescriptions, with its latest query result.
        /// </summary>
        public DataTable dtElement;

        /// <summary>
        /// current row of the table
        /// </summary>
        public DataRow row { get; set; }
        public long ElementId { get => (long)row["ElementId"]; set => row["ElementId"] = value; }
        public long StartNode { get => (long)row["StartNode"]; set => row["StartNode"] = value; }
        public long EndNode { get => (long)row["EndNode"]; set => row["EndNode"] = value; }
        public double Length { get => (double)row["Length"]; set => row["Length"] = value; }
        public double LengthActualFeet { get => (double)row["LengthActualFeet"]; set => row["LengthActualFeet"] = value; }
        public string LengthActualString { get => (string)row["LengthActualString"]; set => row["LengthActualString"] = value; }
        //long diamter mm
        public long Diameter { get => (long)row["Diameter"]; set => row["Diameter"] = value; }
        //description
        public string Description { get => (string)row["Description"]; set => row["Description"] = value; }

        /// <summary>
        /// checkForBullTee compares this value to find a pipe running the same way as a tee's
        /// upstream element.
        /// </summary>
        public long Direction { get => (long)row["Direction"]; set => row["Direction"] = value; }

        //vikin part number (engine)
        public long PartNumber { get => (long)row["PartNumber"]; set => row["PartNumber"] = value; }

        public string VikingPartNumber { get => (string)row["VikingPartNumber"]; set => row["VikingPartNumber"] = value; }

        //52.5 /68 / -1 for pipe run
        public long SprayAngle { get => (long)row["SprayAngle"]; set => row["SprayAngle"] = value; }

        //viking part(0) add on(1)
        public long SystemPart { get => (long)row["SystemPart"]; set => row["SystemPart"] = value; }

        public long NozzleId { get => (long)row["NozzleId"]; set => row["NozzleId"] = value; }
        
        public string RoomPart { get => (string)row["RoomPart"]; set => row["RoomPart"] = value; }
        public double Discharge { get => (double)row["Discharge"]; set => row["Discharge"] = value; }
        public double X { get => (double)row["X"]; set => row["X"] = value; }
        public double Y { get => (double)row["Y"]; set => row["Y"] = value; }
        public double Z { get => (double)row["Z"]; set => row["Z"] = value; }

        /// <summary>
        /// These are node sentinels. isDirtTrapNode accepts -1 down to -110, so -1 and -50 count as
        /// dirt trap nodes. NoEndNode (-111), DirtTrapCap (-112) and any node of 0 or more do not.
        /// </summary>
        public static int DirtTrapEndNode = -1;
        public static int NoEndNode = -111;
        public static int DirtTrapCap = -112;
        public static bool isDirtTrapNode(int node) { return node <= DirtTrapEndNode && node > NoEndNode; }

        public VikingRevitElements()
        {


        }

        /// <summary>
        /// set the current row to r
        /// </summary>
        /// <param name="r">a row</param>
        public void setRow(DataRow r) { row = r; }

        /// <summary>
        /// read all VikingRevitElements into dt
        /// </summary>
        public void read()
        {
            int stop = 0;
            // Makes up to three query attempts. The first two failures each call create(), which
            // drops and rebuilds the table, and the third failure rethrows.
            while (stop < 3)
            {

                // Each attempt uses a fresh command on the shared project connection.
                using (var command = new SQLiteCommand(table.dbProject))
                {
                    command.CommandText = "select * from vikingRevitElements";
                    try
                    {
                        SQLiteDataReader sqlite_datareader = command.ExecuteReader();
                        // A new table replaces dt on each successful load. With zero rows, the
                        // cursor keeps whatever row it pointed at before.
                        dt = new DataTable();
                        dt.Load(sqlite_datareader);
                        if (dt.Rows.Count > 0)
                            row = dt.Rows[0];
                        break;
                    }
                    catch (Exception)
                    {
                        // The post-increment compares before counting: failures with stop 0 and 1
                        // recreate the table, and the failure with stop 2 reaches throw.
                        if (stop++ < 2)
                        {
                            create();
                        }
                        else
                        {
                            throw;
                        };
                    }
                }
            }
        }
        /// <summary>
        /// create VikingRevitElements table in  dbProject
        /// </summary>
        public void create()
        {
            using (var command = new SQLiteCommand(table.dbProject))
            {
                // The drop and the create run as one command text, so existing rows are lost
                // whenever create is called, including from read's retry path and from delete.
                command.CommandText = "DROP TABLE IF EXISTS vikingRevitElements;";
                
                command.CommandText += "create table vikingRevitElements (StartNode INTEGER DEFAULT -1,EndNode INTEGER, ElementId LONG,Length DOUBLE,LengthActualFeet DOUBLE,LengthActualString varchar(128), Diameter LONG, Direction LONG,Description varchar(128),PartNumber INTEGER  DEFAULT 0, VikingPartNumber TEXT DEFAULT '',SprayAngle INTEGER DEFAULT 0,SystemPart INTEGER DEFAULT 0,NozzleId INTEGER DEFAULT 0,RoomPart varchar(128),Discharge Double DEFAULT 0,X Double DEFAULT 0,Y Double DEFAULT 0, Z Double DEFAULT 0) ;";



                command.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// delete the table VikingRevitElements if it exists otherwise create it.
        /// </summary>
        public void delete()
        {
            // Empties the table in the database only; dt is not touched. If the delete fails, for
            // example because the table does not exist yet, the table is created instead.
            try
            {
                using (var command = new SQLiteCommand(table.dbProject))
                {
                    command.CommandText = "delete from vikingRevitElements;";
                    var x = command.ExecuteNonQuery();
                }
            }
            catch
            {
                create();
            }
        }

        /// <summary>
        /// write this table if it exists to dbProject- VikingRevitElements
        /// </summary>
        public void write()
        {
            try
            {
                using (var command = new SQLiteCommand(table.dbProject))
                {
                    // One transaction wraps the clearing and every insert, so the rows are
                    // committed together at the end.
                    using (var transaction = table.dbProject.BeginTransaction())
                    {
                        // delete() uses its own command on the same connection while this
                        // transaction is open, so the clearing is committed or lost together with
                        // the inserts.
                        delete();
                        if (dt != null)
                        {
                            foreach (DataRow r in dt.Rows)
                            {
                                // The cursor moves to each row so the typed properties can feed
                                // the parameters. Afterwards row is left on the last row of dt.
                                row = r;
                                command.CommandText = "insert into vikingRevitElements (StartNode,EndNode,ElementId,Length,LengthActualFeet,LengthActualString,Diameter,Direction,Description,PartNumber,VikingPartNumber,SprayAngle,SystemPart,NozzleId,RoomPart,Discharge,X,Y,Z) values(:StartNode,:EndNode,:ElementId,:Length,:LengthActualFeet,:LengthActualString,:Diameter,:Direction,:Description,:PartNumber,:VikingPartNumber,:SprayAngle,:SystemPart,:NozzleId,:RoomPart,:Discharge,:X,:Y,:Z) ";
                                command.Parameters.Add("StartNode", System.Data.DbType.Int32).Value = this.StartNode;
                                command.Parameters.Add("EndNode", System.Data.DbType.Int32).Value = this.EndNode;
                                command.Parameters.Add("ElementId", System.Data.DbType.Int32).Value = this.ElementId;
                                command.Parameters.Add("Length", System.Data.DbType.Double).Value = this.Length;
                                command.Parameters.Add("LengthActualFeet", System.Data.DbType.Double).Value = this.LengthActualFeet;
                                // Trim needs a non-null string here; the other values are written
                                // exactly as the properties return them.
                                command.Parameters.Add("LengthActualString", System.Data.DbType.String).Value = this.LengthActualString.Trim();
                                command.Parameters.Add("Diameter", System.Data.DbType.Int32).Value = this.Diameter;
                               
                               
                                command.Parameters.Add("Direction", System.Data.DbType.Int32).Value = this.Direction;

                                command.Parameters.Add("Description", System.Data.DbType.String).Value = this.Description;

                                command.Parameters.Add("PartNumber", System.Data.DbType.Int32).Value = this.PartNumber;
                                
                                command.Parameters.Add("VikingPartNumber", System.Data.DbType.String).Value = this.VikingPartNumber;

                                command.Parameters.Add("SprayAngle", System.Data.DbType.Int32).Value = this.SprayAngle;

                                command.Parameters.Add("SystemPart", System.Data.DbType.Int32).Value = this.SystemPart;
                                command.Parameters.Add("NozzleId", System.Data.DbType.Int32).Value = this.NozzleId;
                                command.Parameters.Add("RoomPart", System.Data.DbType.String).Value = this.RoomPart;

                                command.Parameters.Add("Discharge", System.Data.DbType.Double).Value = this.Discharge;
                                command.Parameters.Add("X", System.Data.DbType.Double).Value = this.X;
                                command.Parameters.Add("Y", System.Data.DbType.Double).Value = this.Y;
                                command.Parameters.Add("Z", System.Data.DbType.Double).Value = this.Z;



                                command.ExecuteNonQuery();
                            }
                        }
                        // Commits only after every row has been inserted; an exception skips the
                        // commit and is rethrown below.
                        transaction.Commit();
                    }
                }
            }

            catch (Exception)
            {

                // Exceptions pass unchanged to the caller after the transaction is disposed
                // without a commit.
                throw;
            }
        }
        /// <summary>
        /// get the active row as the first pipe of the list, used in places where we need a pipe ex/circuit
        /// </summary>
        /// <returns></returns>

        public long getFirstPipe()
        {
            // Walks dt from the top, moving the cursor. The first row with EndNode above 1 stays
            // current and its ElementId is returned. With no such row, 0 is returned and the
            // cursor rests on the last row. dt must already be loaded.
            foreach (DataRow r in dt.Rows)
            {
                setRow(r);

                if(EndNode > 1)
                {
                    return ElementId;
                }
            }
            return 0L;
        }
        /// <summary>
        /// update the pipe diameter
        /// </summary>
        /// <param name="rp_ein">start node</param>
        /// <param name="rp_aus">end node</param>
        /// <param name="nennweite">diameter in mm</param>
        public void updatePipeDiameter(
            long rp_ein, 
            long rp_aus, 
            long nennweite)
        {
            using (var command = new SQLiteCommand(table.dbProject))
            using (var transaction = table.dbProject.BeginTransaction())
            {
                // Updates every row with the given start and end node. A failure is logged as a
                // warning and rolled back, so no exception leaves this method.
                try
                {
                    command.CommandText = "update vikingRevitElements set Diameter = :Diameter  where StartNode =:StartNode and EndNode =:Endnode";

                        command.Parameters.Add("Diameter", System.Data.DbType.Int32).Value = nennweite;
                        command.Parameters.Add("StartNode", System.Data.DbType.Int32).Value = rp_ein;
                        command.Parameters.Add("EndNode", System.Data.DbType.Int32).Value = rp_aus;

                    command.ExecuteNonQuery();
 transaction.Commit();

                }
                catch
                {
                    warn(eApp.VkRevit, "Error updating pipe diameter node " + rp_ein.ToString() + "," + rp_aus.ToString());
                    transaction.Rollback();
                }
            }
        }

        public void getExistingNozzle(
            long node,
            long diameterMM,
            out long partNumber,
            out long sprayAngle,
            out long eIdNozzle,
            out string description
            )

        {
            // The outputs start as zero and empty, so a node without matches returns those values.
            partNumber = 0;
            sprayAngle = 0;
            eIdNozzle = 0;
            description = "";
            try
            {
                
                using (var command = new SQLiteCommand(table.dbProject))
                {
                    command.CommandText=" select PartNumber, SprayAngle, RoomPart,ElementId,Description from vikingRevitElements where StartNode =:StartNode and EndNode<0";
                    command.Parameters.Add("StartNode", System.Data.DbType.Int32).Value = node;
                                       
                    SQLiteDataReader sqlite_datareader = command.ExecuteReader();
                    // This local table shadows the dt field, which stays unchanged.
                    DataTable dt = new DataTable();
                    dt.Load(sqlite_datareader);
                    // Each matching row overwrites the outputs. The loop stops at the first row
                    // with a positive spray angle; otherwise the outputs hold the last row's
                    // values.
                    foreach (DataRow r in dt.Rows)
                    {
                        partNumber=(long)r["PartNumber"];
                        sprayAngle=(long)r["SprayAngle"];
                        eIdNozzle=(long)r["ElementId"];
                        description = (string)r["Description"];
                        if (sprayAngle > 0)
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are logged through fatal rather than rethrown, leaving the outputs at
                // whatever was assigned before the failure.
                fatal(eApp.VkRevit, "getExistingNozzle " + e.Message,true);
            }

            
        }

        /// <summary>
        /// update all diameters in the pipe table
        /// </summary>
        public void updatePipeDiameters()
        {
            // Reloads dt from the database first, which can also recreate the table through read's
            // retry path.
            read();
            // With an empty element table, no update is attempted and the pipe table is not read.
            if (dt.Rows.Count == 0) {
                info(eApp.VkRevit, "vikingRevitElements does not exist. Diameters will not be updated!");
                return;
            
            }
            // Applies each pipe row's RP_ein, RP_aus and Nennweite one at a time, each in its own
            // transaction. A bad cast on one row only logs a warning and the loop continues.
            foreach (DataRow r in table.pipe.dt.Rows)
            {
                try
                {

                    updatePipeDiameter(
                        ((long)r["RP_ein"]),
                        ((long)r["RP_aus"]),
                        ((long)r["Nennweite"]));
                }
                catch
                {
                    warn(eApp.VkRevit, "Error updating pipe diameter node " + r["RP_ein"]?.ToString() + "," + r["RP_aus"]?.ToString());
                }
            }
        }
        /// <summary>
        /// get the Row from vikingRevitElements with endNode ==node
        /// </summary>
        /// <param name="node">end node</param>
        public void getEndNode(long node)
        {
            try
            {
                using (var command = new SQLiteCommand(table.dbProject))
                {
                    command.CommandText = "select * from vikingRevitElements where EndNode=:Endnode";
                    command.Parameters.Add("EndNode", System.Data.DbType.Int32).Value = node;
                    
                    SQLiteDataReader sqlite_datareader = command.ExecuteReader();
                    // The cursor moves only when exactly one row has this end node; with none or
                    // several, row is left where it was.
                    DataTable dt = new DataTable();
                    dt.Load(sqlite_datareader);
                    if (dt.Rows.Count == 1)
                        row = dt.Rows[0];
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// get the row from vikingRevitElements in table vikingRevitElements with enNode
        /// </summary>
        /// <param name="node">the end node to search for</param>
        public void getEndNodeFromDataTable(long node)
        {
            // This is the in-memory counterpart of getEndNode. It stops at the first row of dt
            // with this end node and leaves that row current.
            foreach (DataRow r in dt.Rows)
            {
                setRow(r);
                if (EndNode == node)
                    return;
            }
            // Reached only when no row matches, with the cursor left on the last row of dt.
            throw new InvalidOperationException("getEndNodeFromDataTable: could not find node:" + node.ToString());
        }

        /// <summary>
        /// get the pipe Id corresponding to the element end = element start with id=elementid
        /// </summary>
        /// <param name="elementId">elementId with the search criteria</param>
        /// <returns>the node id of the connected element</returns>
        public int getPipeId(long elementId)
        {
            try
            {
                using (var command = new SQLiteCommand(table.dbProject))
                {
                    // The subquery takes the StartNode of the given element, only when it is
                    // positive. The outer query then selects the element whose EndNode equals that
                    // node, which is the element connected just upstream.
                    command.CommandText = "select ElementId from vikingRevitElements where (select StartNode from vikingRevitElements where ElementId=:ElementId and StartNode>0)=EndNode";
                    command.Parameters.Add("ElementId", System.Data.DbType.Int32).Value = elementId;
                    
                    SQLiteDataReader sqlite_datareader = command.ExecuteReader();
                    DataTable dt = new DataTable();
                    dt.Load(sqlite_datareader);
                    
                        // The first match is returned narrowed to int. With no match, Rows[0]
                        // throws an IndexOutOfRangeException, which is rethrown.
                        return (int)((long)dt.Rows[0][0]);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        public Dictionary<long,string> getNodeDescriptions(long node)
        {
            // Stays empty when nothing matches.
            Dictionary<long,string> x = new();
            try
            {
                
                using (var command = new SQLiteCommand(table.dbProject))
                {
                    // Selects the elements at this start node whose EndNode equals NoEndNode
                    // (-111).
                    command.CommandText = "select ElementId,Description from vikingRevitElements where StartNode=:StartNode and EndNode==:EndNode";
                    command.Parameters.Add("StartNode", System.Data.DbType.Int32).Value = node;
                    command.Parameters.Add("EndNode", System.Data.DbType.Int32).Value = NoEndNode;

                    SQLiteDataReader sqlite_datareader = command.ExecuteReader();
                    dtElement = new DataTable();
                    dtElement.Load(sqlite_datareader);
                    // Keys are ElementIds, so a repeated ElementId keeps the last description. The
                    // query result is also kept in dtElement.
                    foreach (DataRow d in dtElement.Rows)
                    {
                        var orig = (long)d[0];
                        x[orig]=BelsaVia.Str.FirstCharToUpper((string)d[1]);
                    }
                    
                }
            }
            catch 
            {
                throw;
            }
            return x;

        }

        public void delete(long StartNode, long EndNode)
        {
            try
            {
                using (var command = new SQLiteCommand(table.dbProject))
                using (var transaction = table.dbProject.BeginTransaction())
                {
                    // Removes every row with this start and end node from the database and commits
                    // at once; dt is not changed.
                    command.CommandText = "delete from vikingRevitElements where StartNode=:StartNode and EndNode=:Endnode";
                    command.Parameters.Add("StartNode", System.Data.DbType.Int32).Value = StartNode;
                    command.Parameters.Add("EndNode", System.Data.DbType.Int32).Value = EndNode;
                    command.ExecuteNonQuery();
                    transaction.Commit();
                }


            }
            catch (Exception)
            {

                throw;
            }
        }
        /// <summary>
        /// dump a dataset to xml projectPath+vikingRevitElements_+ id +xml
        /// </summary>
        /// <param name="prjPath">project folder</param>
        /// <param name="id">the file id </param>
        public void dump(string prjPath, string id)
        {
            // dt joins a temporary DataSet only for WriteXml and is removed afterwards, because a
            // DataTable can belong to just one DataSet. For example, prjPath "proj" and id "2"
            // give the file "proj.vikingRevitElements_2.xml".
            DataSet s = new () { Tables = {dt } };
            s.WriteXml(prjPath +".vikingRevitElements_"+ id.ToString() + ".xml");
            s.Tables.Remove(dt);
        }

        /// <summary>
        /// Appends a new row to the dt of the shared table.vikingRevitElements instance, not
        /// necessarily this instance's dt. Nothing is written to the database here, and Id is
        /// stored as NozzleId.
        /// </summary>
        public void Add(long elementId,string desc, long start, long end, double length, double LengthActualFeet, string LengthActualString, long diameter, long direction, long Id = -1, string roomPart = "", double discharge = 0, long partNumber = 0, string vikingPartNumber = "", long sprayAngle = 0, long SystemPart = 0, double X=0.0, double Y=0.0, double Z=0.0)
        {
            DataRow tmp = table.vikingRevitElements.dt.NewRow();
            tmp["Description"] = desc;
            tmp["StartNode"] = start;
            tmp["EndNode"] = end;
            tmp["ElementID"] = elementId;
            tmp["Length"] = length;
            tmp["LengthActualFeet"] = LengthActualFeet;
            tmp["LengthActualString"]= LengthActualString;
            tmp["Diameter"] = diameter;
            tmp["Direction"] = direction;
            tmp["PartNumber"] = partNumber;
            tmp["VikingPartNumber"] = vikingPartNumber;
            tmp["SprayAngle"] = sprayAngle;
            tmp["SystemPart"] = SystemPart;
            tmp["NozzleId"] = Id;
            tmp["RoomPart"] = roomPart;
            tmp["Discharge"] = discharge;
            tmp["X"] = X;
            tmp["Y"] = Y;
            tmp["Z"] = Z;
           
            
            table.vikingRevitElements.dt.Rows.Add(tmp);

        }
        public void Update(long elementId, string desc, long start, long end, double length,double LengthActualFeet,string LengthActualString, long diameter, long direction , long Id = -1, string roomPart = "", double discharge = 0, long partNumber = 0,string vikingPartNumber="",long sprayAngle=0, long SystemPart = 0,double X=0.0,double Y=0.0,double Z=0.0)
        {
            // Searches this instance's dt for the first row with the same start and end node and
            // overwrites all its columns. Optional arguments that are left out therefore reset
            // those columns to their defaults.
            foreach(DataRow r in dt.Rows)
            {
                if ((long)r["StartNode"] == start && (long)r["EndNode"] == end)
                {
                    r["Description"] = desc;
                    r["StartNode"] = start;
                    r["EndNode"] = end;
                    r["ElementID"] = elementId;
                    r["Length"] = length;
                    r["LengthActualFeet"] = LengthActualFeet;
                    r["LengthActualString"]= LengthActualString;
                    r["Diameter"] = diameter;

                    r["Direction"] = direction;
                    r["PartNumber"] = partNumber;
                    r["VikingPartNumber"] = vikingPartNumber;
                    r["SprayAngle"] = sprayAngle;
                    r["SystemPart"] = SystemPart;
                    r["NozzleId"] = Id;
                    r["RoomPart"] = roomPart;
                    r["Discharge"] = discharge;
                    r["X"] = X;
                    r["Y"] = Y;
                    r["Z"] = Z;
                    return;
                }
            }
            // With no match a new row is added with the given values.
            table.vikingRevitElements.Add(elementId, desc, start, end, length, LengthActualFeet, LengthActualString, diameter,  direction,  Id, roomPart, discharge, partNumber, vikingPartNumber, sprayAngle, SystemPart, X, Y, Z);
                
            

        }

        /// <summary>
        /// Lists the ElementID of every row in dt, in table order and narrowed from long to int;
        /// duplicates are kept.
        /// </summary>
        public List<int> idsToWatch()
        {
            List<int> x = new();

            foreach (DataRow r in dt.Rows)
            {
               
                x.Add((int)(long)r["ElementID"]);
            }
            return x;
        }

        /// <summary>
        /// A tee row whose upstream element has no pipe sibling in the same direction from the same
        /// start node is turned into a bull tee, with a new description built from the part name
        /// and length. Always returns 0.
        /// </summary>
        public int checkForBullTee()
        {
            foreach (DataRow r in dt.Rows)
            {
                setRow(r);
                if (this.PartNumber == (long)PipeData.eComponent.Tee)
                {
                    // Only tee rows get here, and startNode is the tee's own start node.
                    long startNode = this.StartNode;


                    //we know the tee end node  check for another tee with same start node , if there is no other then it has to be a bull tee
                    getEndNodeFromDataTable(startNode);
                    // getEndNodeFromDataTable has moved the cursor to the element that ends at the
                    // tee's start node, so dir is that upstream element's direction. It throws if
                    // no such element exists.
                    var dir = this.Direction;

                    bool noElse = true;
                    // Scans all rows from the tee's start node for a pipe running in that same
                    // direction. This moves the cursor, which is why the tee row is made current
                    // again before it is changed.
                    foreach (DataRow r2 in dt.Rows)
                    {
                        setRow(r2);
                        if (this.StartNode == startNode)
                        {
                            if (this.PartNumber == (long)PipeData.eComponent.Pipe && dir == this.Direction)
                            {
                                noElse = false;
                            }
                        }

                    }
                    if (noElse)
                    {
                        setRow(r);
                        this.PartNumber = (long)PipeData.eComponent.BullTee;
                        // Only dt changes here; write must run before the new part number and
                        // description reach the database.
                        this.Description = PipeData.dComponentStr[(int)this.PartNumber]+" "+this.LengthActualString;
                        
                    }
                }
            }

            return 0;
        }

        public string buildSql(long start,
            long end,
            long elementId,
             double length,
             int diameter,
             double start_elevation,
             double end_elevation,
             double elevation,
             string scheuleGuid,
             string pipe_fittings_gids,
             string flex_gid_len,
             int direction,
             double x,
             double y,
             double z
            )
        {
            // Produces one parenthesized, text-quoted value tuple in the column order of create().
            // It ends with a comma so tuples can be chained into a multi-row INSERT, and the final
            // comma must be removed before executing. Length gets the FtoM conversion of length,
            // LengthActualFeet and LengthActualString get the raw length, and the remaining
            // columns get fixed values.
            return "('" + start.ToString() + "','" + end.ToString() + "','" +
                elementId.ToString() + "','" +
                ConvertMetricImperialCAA.convertMetricImperialCAA.FtoM(length, false).ToString(System.Globalization.CultureInfo.InvariantCulture) + "','" +
                length.ToString(System.Globalization.CultureInfo.InvariantCulture) + "','" +
                length.ToString(System.Globalization.CultureInfo.InvariantCulture) + "','" +
                diameter.ToString(System.Globalization.CultureInfo.InvariantCulture) + "','" +
                direction.ToString() + "','" +
                "desc" + "','" +
                "1003" + "','" +
                "" + "','" +
                "" + "','" +
                "903" + "','" +
                "-1" + "',' ','0','"+
                x.ToString(System.Globalization.CultureInfo.InvariantCulture) + "','" +
                        y.ToString(System.Globalization.CultureInfo.InvariantCulture) + "','" +
                        z.ToString(System.Globalization.CultureInfo.InvariantCulture) +  "')," 
                ;
        }

        internal void executeSql(string pipeSql)
        {
            try
            {
                // Runs the given text unchanged as one command. An error is logged through fatal
                // and not rethrown.
                using (var command = new SQLiteCommand(table.dbProject))
                {
                    command.CommandText = pipeSql;
                    command.ExecuteNonQuery();
                }


            }
            catch(Exception e)
            {
                fatal(eApp.VkRevitData, "viking revit elements executeSql:" + e.Message, true);

            }
        }
    }
}
