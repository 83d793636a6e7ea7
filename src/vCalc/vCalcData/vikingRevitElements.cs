/*
 * Keeps an in-memory table of piping elements, each row identified by its start and end node, and
 * mirrors it to the vikingRevitElements SQLite table. read() loads the table into dt and recreates
 * it when the select fails; write() drops and recreates the table, then inserts every row of dt
 * inside one transaction. The properties read and set columns of whichever row is bound, and the
 * scanning methods rebind that row as they go, so a property read after a scan refers to the row
 * the scan stopped on. Add appends to the shared table.vikingRevitElements dt and Update edits
 * matching dt rows in place, while updatePipeDiameter, getEndNode, getElementId and delete work on
 * the database directly.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using Autodesk.Revit.UI.Selection;
using RevitCmdNameSpace;
using BelsaVia;
using Autodesk.Revit.UI;
using static System.Net.Mime.MediaTypeNames;


namespace vCalcData
{
	public class VikingRevitElements
	{
		/// <summary>
		/// Loaded by read() and written back by write(); Add appends to
		/// table.vikingRevitElements.dt, so on any other instance this table does not receive those
		/// rows.
		/// </summary>
		public DataTable dt;
		public DataTable dtElement;

        /// <summary>
        /// Every property below reads or sets a column of this row; the setters change memory only,
        /// until write() persists dt.
        /// </summary>
        public DataRow row { get; set; }
		public long ElementId
		{
			get { return ((long)row["ElementId"]); }
			set { row["ElementId"] = value; }
		}
		public long StartNode
		{
			get { return ((long)row["StartNode"]); }
			set { row["StartNode"] = value; }
		}
		public long EndNode
		{
			get { return ((long)row["EndNode"]); }
			set { row["EndNode"] = value; }
		}
		public double Length
		{
			get { return ((double)row["Length"]); }
			set { row["Length"] = value; }
		}
		public double LengthActualFeet
		{
			get { return ((double)row["LengthActualFeet"]); }
			set { row["LengthActualFeet"] = value; }
		}
		public string LengthActualString
		{
			get { return ((string)row["LengthActualString"]); }
			set { row["LengthActualString"] = value; }
		}
		public long Diameter
		{
			get { return ((long)row["Diameter"]); }
			set { row["Diameter"] = value; }
		}
		public string Description
		{
			get { return ((string)row["Description"]); }
			set { row["Description"] = value; }
		}
		public long Direction
		{
			get { return ((long)row["Direction"]); }
			set { row["Direction"] = value; }
		}
		public long PartNumber
		{
			get { return ((long)row["PartNumber"]); }
			set { row["PartNumber"] = value; }
		}
		public long SystemPart
		{
			get { return ((long)row["SystemPart"]); }
			set { row["SystemPart"] = value; }
		}
		public long NozzleId
		{
			get { return ((long)row["NozzleId"]); }
			set { row["NozzleId"] = value; }
		}
		public string RoomPart
		{
			get { return ((string)row["RoomPart"]); }
			set { row["RoomPart"] = value; }
		}
		public double Discharge
		{
			get { return ((double)row["Discharge"]); }
			set { row["Discharge"] = value; }
		}
         public double X
		{
			get { return ((double)row["X"]); }
			set { row["X"] = value; }
		}

         public double Y
		{
			get { return ((double)row["Y"]); }
			set { row["Y"] = value; }
		}

         public double Z
		{
			get { return ((double)row["Z"]); }
			set { row["Z"] = value; }
		}

		public static int DirtTrapEndNode = -1;	
		public static int NoEndNode = -111;	
		public static int DirtTrapCap = -112;	

		/// <summary>
		/// True for -1 through -110 inclusive: -1 and -50 return true, while 0, -111 (NoEndNode)
		/// and -112 (DirtTrapCap) return false.
		/// </summary>
		public static bool isDirtTrapNode(int node)
		{
			return (node <= DirtTrapEndNode && node > NoEndNode);
		}

		public VikingRevitElements()
		{
		}
		public void setRow(DataRow r)
		{
			row = r;
		}

		/// <summary>
		/// Tries the select up to three times. The first two failures call create(), which drops
		/// and recreates an empty table, and the third failure rethrows. On success dt is replaced
		/// and row is bound to its first row, or left as it was when the table is empty.
		/// </summary>
		public void read()
		{
            for ( var pass = 0; pass < 3; )
            {
                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    cmd.CommandText = "select * from vikingRevitElements";
                    try
                    {
                        SQLiteDataReader reader = cmd.ExecuteReader();
                        dt = new DataTable();
                        dt.Load(reader);
                        if (dt.Rows.Count > 0)
                        {
                            row = dt.Rows[0];
                        }
                        break;
                    }
                    catch (Exception)
                    {
                        // pass advances only here, so the loop ends through break or throw.
                        if (pass++ < 2)
                        {
                            create();
                        }
                        else
                        {
                            throw;
                        }
                    }


                }
            }
        }

        /// <summary>
        /// Drops any existing table and creates it again empty, as two statements in one command,
        /// so all stored rows are lost. read() calls it after a failed select, and write() calls it
        /// before reinserting dt.
        /// </summary>
        public void create()
        {
			using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
			{
				cmd.CommandText = "DROP TABLE IF EXISTS vikingRevitElements;";
				cmd.CommandText += "create table vikingRevitElements (StartNode INTEGER,EndNode INTEGER, ElementId LONG,Length DOUBLE,LengthActualFeet DOUBLE,LengthActualString varchar(128), Diameter LONG, Direction LONG,Description varchar(128),PartNumber INTEGER,SystemPart INTEGER,NozzleId INTEGER,RoomPart varchar(128),Discharge Double,X Double,Y Double, Z Double) ;";
				cmd.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// The table is rebuilt from dt alone: rows deleted from the database but still in dt come
		/// back, and rows changed only in the database revert. Everything runs in one transaction;
		/// an exception leaves without Commit, so disposing the transaction rolls back and the
		/// earlier contents remain.
		/// </summary>
		public void write()
		{
			try
			{
				using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
				{
					using (SQLiteTransaction trans = table.vCalcProjectSqlConnection.BeginTransaction())
					{
						create();
						if (dt != null)
						{
							foreach (DataRow r in dt.Rows)
							{
								// Binding row lets the properties supply the parameter values;
								// after the loop row points at the last dt row.
								row = r;
								cmd.CommandText = "insert into vikingRevitElements (StartNode,EndNode,ElementId,Length,LengthActualFeet,LengthActualString,Diameter,Direction,Description,PartNumber,SystemPart,NozzleId,RoomPart,Discharge,X,Y,Z) " +
                                    "values(:StartNode,:EndNode,:ElementId,:Length,:LengthActualFeet,:LengthActualString,:Diameter,:Direction,:Description,:PartNumber,:SystemPart,:NozzleId,:RoomPart,:Discharge,:X,:Y,:Z) ";
								cmd.Parameters.Add("StartNode", DbType.Int64).Value = StartNode;
								cmd.Parameters.Add("EndNode", DbType.Int64).Value = EndNode;
								cmd.Parameters.Add("ElementId", DbType.Int64).Value = ElementId;
								cmd.Parameters.Add("Length", DbType.Double).Value = Length;
								cmd.Parameters.Add("LengthActualFeet", DbType.Double).Value = LengthActualFeet;
								// Precondition: LengthActualString must hold a string, since a
								// DBNull value makes the property cast throw and aborts the whole
								// write.
								cmd.Parameters.Add("LengthActualString", DbType.String).Value = LengthActualString.Trim();
								cmd.Parameters.Add("Diameter", DbType.Int64).Value = Diameter;
								cmd.Parameters.Add("Direction", DbType.Int64).Value = Direction;
								cmd.Parameters.Add("Description", DbType.String).Value = Description;
								cmd.Parameters.Add("PartNumber", DbType.Int64).Value = PartNumber;
								cmd.Parameters.Add("SystemPart", DbType.Int64).Value = SystemPart;
								cmd.Parameters.Add("NozzleId", DbType.Int64).Value = NozzleId;
								cmd.Parameters.Add("RoomPart", DbType.String).Value = RoomPart;
								cmd.Parameters.Add("Discharge", DbType.Double).Value = Discharge;
								cmd.Parameters.Add("X", DbType.Double).Value = X;
								cmd.Parameters.Add("Y", DbType.Double).Value = Y;
								cmd.Parameters.Add("Z", DbType.Double).Value = Z;
								cmd.ExecuteNonQuery();
							}
						}
						trans.Commit();
					}
                }
			}
			catch (Exception)
			{
				throw;
			}
		}

        /// <summary>
        /// Scans dt in order and returns the ElementId of the first row whose EndNode exceeds 1, or
        /// 0 when none does; rows ending at node 1, 0 or a negative node are skipped. row is left
        /// on the match, or on the last row after a miss.
        /// </summary>
        public long getFirstPipe()
		{
			foreach (DataRow r in dt.Rows)
			{
				setRow(r);
				if( EndNode > 1)
				{
					return ElementId;
				}
			}
			return 0;
		}

		/// <summary>
		/// Sets Diameter on every database row with this start and end node; dt and row are
		/// untouched, so a later write() from a dt holding the old diameter overwrites it. A
		/// failure is logged as a warning and rolled back, not thrown.
		/// </summary>
		public void updatePipeDiameter(long rp_ein, long rp_aus, long nennweite)
		{
			using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
			{
				using (SQLiteTransaction trans = table.vCalcProjectSqlConnection.BeginTransaction())
				{
					try
					{
						cmd.CommandText = "update vikingRevitElements set Diameter = :Diameter " +
															" where StartNode =:StartNode and EndNode =:Endnode";
						cmd.Parameters.Add("Diameter", DbType.Int64).Value = nennweite;
						cmd.Parameters.Add("StartNode", DbType.Int64).Value = rp_ein;
						cmd.Parameters.Add("EndNode", DbType.Int64).Value = rp_aus;
						cmd.ExecuteNonQuery();
						trans.Commit();
					}
					catch
					{
						BelsaVia.log.warn(BelsaVia.log.eApp.vCalcRevit, "Error updating pipe diameter node "+rp_ein.ToString()+","+rp_aus.ToString());	
						trans.Rollback();
					}
				}
			}
		}
		/// <summary>
		/// Queries the database, not dt, and binds row only when exactly one row ends at node; with
		/// none or several, row keeps its previous binding and nothing signals it. The bound row
		/// belongs to a local table, so setters used on it never reach dt or write().
		/// </summary>
		public void getEndNode(long node)
		{
			try
			{
				using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
				{
					cmd.CommandText = "select * from vikingRevitElements where EndNode=:Endnode";
					cmd.Parameters.Add("EndNode", DbType.Int64).Value = node;
					SQLiteDataReader reader = cmd.ExecuteReader();
					DataTable dt1 = new DataTable();
					dt1.Load(reader);
					if (dt1.Rows.Count == 1)
					{
						row = dt1.Rows[0];
					}
				}
			}
			catch (Exception)
			{
				throw;
			}
		}

		/// <summary>
		/// In-memory counterpart of getEndNode: binds row to the first dt row ending at node and
		/// returns. When none matches it throws, with row left on the last row scanned.
		/// </summary>
		public void getEndNodeFromDataTable(long node)
		{
			foreach (DataRow r in dt.Rows)
			{
				setRow(r);
				if (EndNode == node)
				{
					return;
				}
			}
			throw new InvalidOperationException("getEndNodeFromDataTable: could not find node:"+node.ToString());
		}
        /// <summary>
        /// Returns the ElementId of the first database row with this start and end node, narrowed
        /// from long to int. With no match, the Rows[0] access throws and the exception reaches the
        /// caller.
        /// </summary>
        public int getElementId(long StartNode, long EndNode)
        {
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    cmd.CommandText = "select ElementId from vikingRevitElements where StartNode=:StartNode and EndNode=:Endnode";
                    cmd.Parameters.Add("StartNode", DbType.Int64).Value = StartNode;
                    cmd.Parameters.Add("EndNode", DbType.Int64).Value = EndNode;
                    SQLiteDataReader reader = cmd.ExecuteReader();
                    DataTable dt1 = new DataTable();
                    dt1.Load(reader);
                    return (int)(long)dt1.Rows[0][0];
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Removes matching rows from the database only; dt still holds them, so the next write()
        /// inserts them again unless they are also removed from dt.
        /// </summary>
        public void delete(long StartNode, long EndNode)
		{
			try
			{
				using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
				{
					using (SQLiteTransaction trans = table.vCalcProjectSqlConnection.BeginTransaction())
					{
						cmd.CommandText = "delete from vikingRevitElements where StartNode=:StartNode and EndNode=:Endnode";
						cmd.Parameters.Add("StartNode", DbType.Int64).Value = StartNode;
						cmd.Parameters.Add("EndNode", DbType.Int64).Value = EndNode;
						cmd.ExecuteNonQuery();
						trans.Commit();
					}
				}
			}
			catch (Exception)
			{
				throw;
			}
		}

		/// <summary>
		/// dt is attached to a temporary DataSet just for WriteXml and then removed, since a
		/// DataTable can belong to only one DataSet at a time. With prjPath "job" and id "3" the
		/// file written is job.vikingRevitElements_3.xml.
		/// </summary>
		public void dump(string prjPath, string id)
		{
			DataSet ds = new DataSet();
			ds.Tables.Add(dt);
			ds.WriteXml(prjPath + ".vikingRevitElements_" + id.ToString() + ".xml");
			ds.Tables.Remove(dt);
		}

		/// <summary>
		/// The row goes to the shared table.vikingRevitElements.dt, not to this instance's dt.
		/// </summary>
		public void Add(long elementId , string desc, long start, long end, double length, double LengthActualFeet, string LengthActualString, long diameter, long direction ,long Id = -1, string roomPart = "", double discharge = 0,
					long partNumber = 0, long SystemPart = 0,double X = 0, double Y = 0, double Z = 0)
		{
			// The shared dt must already have its columns, as read() loads them; the new row
			// exists only in memory until write().
			DataRow newRow = table.vikingRevitElements.dt.NewRow();
			newRow["Description"] = desc;
			newRow["StartNode"] = start;
			newRow["EndNode"] = end;
			// DataRow column lookup falls back to a case-insensitive match, so "ElementID" sets
			// the ElementId column.
			newRow["ElementID"] = elementId;
			newRow["Length"] = length;
			newRow["LengthActualFeet"] = LengthActualFeet;
            newRow["LengthActualString"] = LengthActualString;
            newRow["Diameter"] = diameter;
			newRow["Direction"] = direction;
			newRow["PartNumber"] = partNumber;
			newRow["SystemPart"] = SystemPart;
			// The optional Id argument fills NozzleId, and its default of -1 is stored as given.
			newRow["NozzleId"] = Id;
			newRow["RoomPart"] = roomPart;
			newRow["Discharge"] = discharge;
			newRow["X"] = X;
			newRow["Y"] = Y;
			newRow["Z"] = Z;
			table.vikingRevitElements.dt.Rows.Add(newRow);
		}

		/// <summary>
		/// Updates the first dt row with the same StartNode/EndNode pair, or adds a new one.
		/// </summary>
		public void Update(long elementId, string desc, long start, long end, double length, double LengthActualFeet, string LengthActualString ,long diameter, long direction,long Id = -1L, string roomPart = "", double discharge = 0,
							long partNumber = 0, long SystemPart = 0, double X = 0, double Y = 0, double Z = 0)
		{
			// Matches against this instance's dt, but a miss appends through
			// table.vikingRevitElements, so on any other instance the new row lands in a different
			// table.
			foreach (DataRow r in dt.Rows)
			{
				// Both node columns must hold integers for these casts. The first matching pair is
				// updated and the search stops, so later rows with the same pair stay unchanged.
				if ((long)r["StartNode"] == start && (long)r["EndNode"] == end)
				{
					r["Description"] = desc;
					r["StartNode"] = start;
					r["EndNode"] = end;
					r["ElementID"] = elementId;
					r["Length"] = length;
					r["LengthActualFeet"] = LengthActualFeet;
					r["LengthActualString"] = LengthActualString;
					r["Diameter"] = diameter;
					r["Direction"] = direction;
					r["PartNumber"] = partNumber;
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
			table.vikingRevitElements.Add(elementId, desc, start, end, length, LengthActualFeet, LengthActualString, diameter, direction ,Id , roomPart , discharge ,partNumber, SystemPart,
			 X, Y , Z);
		}
	}
}
