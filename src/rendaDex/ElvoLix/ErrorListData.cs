/*
 * Loads the ErrorList table into a DataTable, fills added display columns for each row, and can
 * fold the rows into a two-column issue list. The typed properties read and write whichever
 * DataRow is held in the private row field, so read and read2 point that field at each row before
 * using a property. read2 always calls read first, so its result is built from a fresh load.
 */
using System;
using System.Data;
using ZenbeRel;

namespace ElvoLix
{
    /// <summary>
    /// Maps one row of ErrorList
    /// </summary>
    public class ErrorListData
    {
        /// <summary>
        /// Null until setRow or read assigns it, so property access before then throws.
        /// </summary>
        private DataRow row;

        public DataTable dt { get; private set; }

        /// <summary>Bitmask of validation context flags.</summary>
        public long ErrContext
        {
            // A direct unboxing cast: DBNull or a value that is not Int64 throws
            // InvalidCastException.
            get { return (long)row["ErrContext"]; }
            private set { row["ErrContext"] = value; }
        }

        /// <summary>Human-readable context label (populated by read()).</summary>
        public string ErrContextString
        {
            get { return (string)row["ErrContextString"]; }
            private set { row["ErrContextString"] = value; }
        }

        /// <summary>Unique error code.</summary>
        public long ErrId
        {
            get { return (long)row["ErrId"]; }
            private set { row["ErrId"] = value; }
        }

        /// <summary>Additional error detail / message.</summary>
        public string ErrText
        {
            get { return (string)row["ErrText"]; }
            private set { row["ErrText"] = value; }
        }

        /// <summary>Point the property accessors at a specific row.</summary>
        public void setRow(DataRow r)
        {
            row = r;
        }

        // ── Context bitmask constants ──
        private const long CtxRaumteile = 1L;
        private const long CtxMengenauslegung = 2L;
        private const long CtxRohrnetz = 4L;
        private const long CtxHydraulik = 8L;
        private const long CtxDuesen = 16L;
        private const long CtxMisc = 32L;

        /// <summary>
        /// Loads all rows of ErrorList and fills in the context label, id text and error level.
        /// </summary>
        public void read()
        {
            try
            {
                // The three empty literal columns create ErrContextString, ErrIdText and ErrLevel
                // so that the loop can assign them; without them the row writes would throw for
                // missing columns.
                const string sql = @"SELECT *,
                    '' AS ErrContextString, '' AS ErrIdText, '' AS ErrLevel
                    FROM ErrorList";
                dt = SqlUtils.read(sql);

                // A null result becomes an empty table, so dt is never left null after read.
                if (dt == null)
                {
                    dt = new DataTable();
                    return;
                }

                foreach (DataRow r in dt.Rows)
                {
                    // Points the property accessors at this row so ErrContext, ErrId and
                    // ErrContextString work on it.
                    row = r;

                    // Each set bit appends its label in bit order, so a context of 5 (bits 1 and
                    // 4) gives the localized "Room " followed by "Pipe ".
                    ErrContextString = "";
                    if ((ErrContext & CtxRaumteile) != 0) ErrContextString += ZenbeRel.res.Str("Room ");
                    if ((ErrContext & CtxMengenauslegung) != 0) ErrContextString += ZenbeRel.res.Str("Room ");
                    if ((ErrContext & CtxRohrnetz) != 0) ErrContextString += ZenbeRel.res.Str("Pipe ");
                    if ((ErrContext & CtxHydraulik) != 0) ErrContextString += ZenbeRel.res.Str("Nozzle ");
                    if ((ErrContext & CtxDuesen) != 0) ErrContextString += ZenbeRel.res.Str("Nozzle ");
                    if ((ErrContext & CtxMisc) != 0) ErrContextString += ZenbeRel.res.Str("Project ");

                    r["ErrIdText"] = ErrId > 0 ? ErrId.ToString() : "";
                    // The level follows the id range: 10500 gives "Warning", 42 gives "Fatal", and
                    // 0 or a negative id gives an empty level.
                    r["ErrLevel"] = (ErrId > 10000) ? "Warning" : (ErrId > 0) ? "Fatal" : "";
                }
            }
            catch (Exception ex)
            {
                // Any failure in the query or the loop is logged and replaces dt with an empty
                // table, discarding rows already processed.
                BelsaVia.log.fatal(
                    BelsaVia.log.eApp.Undefined,
                    "ErrorListData.read error: " + ex.Message, true);
                dt = new DataTable();
            }
        }

        /// <summary>
        /// Combines consecutive error rows with the same context into a single issue row.
        /// </summary>
        public DataTable read2()
        {
            read(); // delegate to the standard row loader

            // A fresh table with only Issue Id and Issue columns, independent of dt's schema.
            DataTable sendingBuffer = new DataTable();
            sendingBuffer.Columns.Add("Issue Id", typeof(long));
            sendingBuffer.Columns.Add("Issue", typeof(string));

            if (dt == null || dt.Rows.Count == 0) return sendingBuffer;

            DataRow combinedRow = null;
            // -1 lets the first row with a non-zero ErrId open an issue, unless that row's context
            // is itself -1.
            long lastErrContext = -1L;

            foreach (DataRow r in dt.Rows)
            {
                setRow(r);

                // Example: contexts 4, 4, 8 with ids 7, 9, 12 give two issues: id 7 with row 9's
                // text appended, then id 12. A zero-id row never opens an issue, even when its
                // context differs.
                if (ErrContext != lastErrContext && ErrId != 0)
                {
                    // New alert 
                    combinedRow = sendingBuffer.NewRow();
                    // Only the first occurrence of a marker such as "(7)" is removed.
                    string id = "(" + ErrId.ToString() + ")";
                    combinedRow["Issue Id"] = ErrId;
                    string item = ErrText;
                    int x = item.IndexOf(id);
                    // Strips the "(id)" marker from the text, including a marker at position 0.
                    if (x >= 0) item = item.Remove(x, id.Length);
                    combinedRow["Issue"] = item;
                    sendingBuffer.Rows.Add(combinedRow);
                    lastErrContext = ErrContext;
                }
                else if (combinedRow != null)
                {
                    // Rows that arrive before any issue is opened, such as leading zero-id rows,
                    // are dropped by the null check above.
                    DataRow ir = combinedRow;
                    // Appended text follows the existing text with no separator in front and a
                    // trailing space after it.
                    ir["Issue"] = ir["Issue"]?.ToString() + ErrText + " ";
                }
            }

            return sendingBuffer;
        }
    }
}
