/*
 * Maps rows of the RohrnetzEx table, which holds extra data per pipe segment keyed by start node
 * RP_ein and end node RP_aus: orientation, element id and x/y/z coordinates. The properties read
 * and write whatever DataRow was assigned through row or setRow, so they cannot be used before a
 * row is set. insertRohrnetzEx runs on a command supplied by the caller. setDirection and
 * getElementId open their own commands on the project database.
 */
using System;
using System.Data;
using System.Data.SQLite;
using BelsaVia;

namespace xDesignManagerData
{
    public class PipeDataEx  //Second table that maps document values to database
    {
        public DataRow row { get; set; }
        /// <summary>
        /// Each property casts the column value directly, so a DBNull in that column makes the
        /// getter throw InvalidCastException.
        /// </summary>
        public long RP_ein { get => (long)row["RP_ein"]; set => row["RP_ein"] = value; }
        public long RP_aus { get => (long)row["RP_aus"]; set => row["RP_aus"] = value; }
        public string Ausrichtung { get => (string)row["Ausrichtung"]; set => row["Ausrichtung"] = value; }
        public double X { get => (double)row["x"]; set => row["x"] = value; }
        public double Y { get => (double)row["y"]; set => row["y"] = value; }
        public double Z { get => (double)row["z"]; set => row["z"] = value; }
        public long ElementId { get => (long)row["element_id"]; set => row["element_id"] = value; }
        private const string TableName = "RohrnetzEx";
        public DataTable dt;

        public PipeDataEx()
        {
        }

        public void setRow(DataRow r)
        {
            row = r;
        }

        /// <summary>
        /// Both statements run in one ExecuteNonQuery, so the node pair is added to RohrnetzEx and
        /// to Massenstrom together. The caller's command must already be bound to an open
        /// connection. Without arguments, the element id defaults to 0 and the coordinates to the
        /// origin.
        /// </summary>
        public void insertRohrnetzEx( SQLiteCommand command, int startNode, int endNode, long direction, long elementId = 0, double x = 0, double y = 0, double z = 0)
        {
            command.CommandText = @"insert into RohrnetzEx ( RP_ein,RP_aus,Ausrichtung , element_id, x, y, z ) VALUES(:RP_ein,:RP_aus, :Ausrichtung, :element_id,:x,:y,:z);"+
                " insert into Massenstrom ( RP_ein,RP_aus) values (:RP_ein,:RP_aus); ";
            command.Parameters.Add("RP_ein", DbType.Int32).Value = (startNode);
            command.Parameters.Add("RP_aus", DbType.Int32).Value = (endNode);
            command.Parameters.Add("Ausrichtung", DbType.Int32).Value = (direction);
            command.Parameters.Add("element_id", DbType.Int32).Value = (elementId);
            command.Parameters.Add("x", DbType.Double).Value = (x);
            command.Parameters.Add("y", DbType.Double).Value = (y);
            command.Parameters.Add("z", DbType.Double).Value = (z);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Does nothing when no file is open. Otherwise it writes the new orientation for the
        /// segment and resets its coordinates to 0,0,0. Only after the database write does it mark
        /// the calculation out of date and revalidate the pipes, so validation sees the new
        /// direction.
        /// </summary>
        internal void setDirection(long rP_ein, long rP_aus, int value)
        {
            if (CleanAgentAssistant.helpers.fileManager.isNotOpened)
            { return; }

            string writeStatement = "where RP_ein =" + rP_ein.ToString() + " AND RP_aus=" + rP_aus.ToString() + ";";

            using (var c = new SQLiteCommand(table.dbProject))
            {
                c.CommandText = "update RohrnetzEx set Ausrichtung =:value,Ausrichtung =:value,x=0,y=0,z=0 " + writeStatement;
                c.Parameters.Add("value", DbType.String).Value = (value);
                c.ExecuteNonQuery();
            }
            Calculations.designManager.calcState = Calculations.eCalcStatus.outofDate;
            pipeValidate.validate();

        }

        /// <summary>
        /// A StartNode of -1 drops the start-node condition, so the segment is found by its end
        /// node alone. The element id of the first matching row is returned. When no row matches,
        /// Rows[0] throws, an info message is logged and 0 is returned.
        /// </summary>
        public int getElementId(long StartNode, long EndNode)
        {
            try
            {
                using (var c = new SQLiteCommand(table.dbProject))
                {
                    c.CommandText = "select element_id from RohrnetzEx where RP_aus=:EndNode " + (StartNode != -1 ? "and RP_ein =:StartNode" : "");
                    c.Parameters.Add("StartNode", DbType.Int32).Value = (StartNode);
                    c.Parameters.Add("EndNode", DbType.Int32).Value = (EndNode);
                    SQLiteDataReader r = c.ExecuteReader();
                    DataTable dt = new DataTable();
                    dt.Load(r);
                    return (int)(long)dt.Rows[0][0];
                }
            }
            catch
            {
                log.info(log.eApp.DESIGN_MANAGER, "getElementId " + StartNode.ToString() + "," + EndNode.ToString() + " was not found.");
                return 0;
            }
        }
    }
}
