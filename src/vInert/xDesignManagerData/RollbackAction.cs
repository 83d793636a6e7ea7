/*
 * Represents one reversible edit to the pipe network, of one of three kinds. CREATE records the
 * node pair of an added pipe, DELETE keeps a copy of a removed pipe row, and UNDO keeps the old
 * and new value of a changed field. Undo applies the reversal through table.pipe and returns the
 * inverse action. rollback pushes that inverse onto its other stack, so redo is just another call
 * to Undo. Any exception during reversal, or a type matching no case, ends in an "Invalid undo
 * action." exception.
 */
using System;
using System.Data;

namespace xDesignManagerData
{
    #region RollbackAction
    public class RollbackAction
    {
        private RollbackActionType type;
        private object oldValue;
        private object newValue;
        private DataRow data;
        /// <summary>
        /// start and end keep -1 for DELETE actions, which locate the pipe through the saved row
        /// instead.
        /// </summary>
        private long start = -1;
        private long end = -1;
        private string field = "";
        /// <summary>
        /// Selects the write path in write(): "setFieldValue", "Ausrichtung", or any other string,
        /// which is passed on to writeNow as the target table name.
        /// </summary>
        private string writeTable = "";

        public RollbackAction(long start, long end)
        {
            this.type = RollbackActionType.CREATE;
            this.start = start;
            this.end = end;
        }

        public RollbackAction(DataRow row)
        {
            this.type = RollbackActionType.DELETE;
            this.data = row;
        }

        public RollbackAction(object oldValue, object newValue, string field, long start, long end, string table)
        {
            this.type = RollbackActionType.UNDO;
            this.oldValue = oldValue;
            this.newValue = newValue;
            this.start = start;
            this.end = end;
            this.field = field;
            writeTable = table;
        }

        /// <summary>
        /// The empty catch means every failure in the reversal surfaces as the same exception
        /// thrown below.
        /// </summary>
        public RollbackAction Undo()
        {
            try
            {
                switch (type)
                {
                    case RollbackActionType.UNDO:
                        return undoValueChange();
                    case RollbackActionType.CREATE:
                        return undoCreatePipe();
                    case RollbackActionType.DELETE:
                        return undoDeletePipe();
                }
            }
            catch
            {
            }
            throw new Exception("Invalid undo action.");
        }

        /// <summary>
        /// Rebuilds the pipe from the saved row copy. For multi-zone networks, it rebuilds the zone
        /// data and adds the pipe to its zone before invokeInsert runs. It returns a CREATE action
        /// for the same node pair, so redo deletes the pipe again.
        /// </summary>
        private RollbackAction undoDeletePipe()
        {
            long RP_ein = (long)data["RP_ein"];
            long RP_aus = (long)data["RP_aus"];
            long Nennweite = (long)data["Nennweite"];
            double Laenge = (double)data["Laenge"];
            int SystemPart = (int)data["SystemPart"];
            int Component = (int)data["Component"];
            long Duesennr = (long)data["Duesennr"];
            int Ausrichtung = (int)data["Ausrichtung"];
            table.pipe.insertPipe((int)RP_ein, (int)RP_aus, Laenge, Nennweite, Ausrichtung, Component, SystemPart, Duesennr);
            if (table.selneRix.isMultiZone)
            {
                table.selneRix.buildMxdmForAllZones();
                table.selneRix.insertInToZone((int)RP_ein, (int)RP_aus);
            }
            table.pipe.invokeInsert();
            return new RollbackAction(RP_ein, RP_aus);
        }

        /// <summary>
        /// The row is selected and copied through rollback.Clone before deleteRow runs. The copy
        /// lives in a separate table, so the returned DELETE action can still re-insert the pipe
        /// afterwards.
        /// </summary>
        private RollbackAction undoCreatePipe()
        {
            setRow();
            RollbackAction a = new RollbackAction(rollback.Clone());
            table.pipe.deleteRow((int)start, (int)end,false);

            return a;
        }

        /// <summary>
        /// When an end node was the changed field, the row currently carries the new value, so its
        /// id is built with newValue in that position. For example, RP_ein changed from 3 to 7 with
        /// end 9 selects "7-9" rather than "3-9".
        /// </summary>
        private void setRow()
        {
            if (field == "RP_ein")
            {
                table.pipe.setRowUniqueId(((long)newValue).ToString() + "-" + end.ToString() );
            }
            else if (field == "RP_aus")
            {
                table.pipe.setRowUniqueId(start.ToString() + "-" + ((long)newValue).ToString());
            }
            else
            {
                table.pipe.setRowUniqueId(start.ToString() + "-" + end.ToString());
            }
        }

        /// <summary>
        /// The returned action swaps old and new values, so undoing it again writes newValue back.
        /// </summary>
        private RollbackAction undoValueChange()
        {
            setRow();
            write();
            return new RollbackAction(newValue, oldValue, field, start, end, writeTable);
        }

        private void write()
        {
            if (writeTable == "setFieldValue")
            {
                // This path passes the old value as text, whatever its original type.
                table.pipe.setFieldValue(field, oldValue.ToString(), false);
            }
            else if (writeTable == "Ausrichtung")  //has to be dealt with separately...
            {
                table.pipe.AusrichtungNow = (int)oldValue;
                rollback.PopLast();
            }
            else
            {
                sendWrite();
            }
        }

        /// <summary>
        /// Dispatches on the runtime type of the old value. Only Int64, String and Double are
        /// written; a value of any other type writes nothing.
        /// </summary>
        private void sendWrite()
        {
            string a = this.oldValue.GetType().Name;
            switch (a)
            {
                case "Int64":
                    table.pipe.writeNow(this.field, (long)this.oldValue, this.writeTable, false);
                    return;
                case "String":
                    table.pipe.writeNow(this.field, (string)this.oldValue, this.writeTable, false);
                    return;
                case "Double":
                    table.pipe.writeNow(this.field, (double)this.oldValue, this.writeTable, false);
                    return;
            }
        }
    }
    #endregion
}
