/*
 * Checks a grid cell edit for length, quantity and line name fields before it reaches the table.
 * Errors are written to the row's error_column_name, error_number and error_text columns and
 * announced through MessageEvent. The bool result tells the caller whether to accept the edit, and
 * other fields pass unchecked.
 */
using System;
using System.Data;
using static vListData.Messages;

namespace vListData {
    public class ValidateCell {
        //===========
        // used to catch errors at edit before entering them into the table
        public static bool cellValidatePieces(DataRow dr, string fieldName, string tableName, string value, out object outVal) {
            // outVal defaults to the raw text; only the length fields replace it with a double.
            outVal = value;

            // qty double
            if (fieldName == "length_str" || fieldName == "run_length_str" || fieldName == "center_length_str") {
                clearCellError(dr);

                Messages.eNumber err = vListUtils.convert.checkString(value, out double doubleValue, false);
                // The parsed double is returned and true is returned even when checkString reports
                // an error, so the edit is kept while the row carries the error.
                outVal = doubleValue;
                if (err != Messages.eNumber.eNone) setCellError(dr, tableName, fieldName, err);
                return true;
            }

            // qty int
            if (fieldName == "qty") {
                // Rejects non-integers and negatives, e.g. 3 passes while -1 and 2.5 fail. A
                // failure only sends the message; a success clears an existing qty error on the
                // row.
                bool err = !int.TryParse(value, out int iVal) || iVal < 0;
                return setOrClearMessageAndToolTip(dr, fieldName, err, eNumber.eNoQty);
            }

            // line name
            if (fieldName == "line_name") {
                string gid = (string)dr["gid"];
                string name = value.Trim().ToString();
                clearCellError(dr);
                // A duplicate name in the same line table is refused with a message only, leaving
                // the row's error columns cleared.
                if (tableName == table.weldLines.TableName && table.weldLines.dupLineNameCheck(gid, name)) return sendCellError(eNumber.eNoDupLineName);
                if (tableName == table.threadLines.TableName && table.threadLines.dupLineNameCheck(gid, name)) return sendCellError(eNumber.eNoDupLineName);
                if (tableName == table.ispDropLines.TableName && table.ispDropLines.dupLineNameCheck(gid, name)) return sendCellError(eNumber.eNoDupLineName);
                int len = value.Trim().Length;
                // The trimmed name must be 1 to 10 characters long; an empty or an 11-character
                // name is logged as a row error and refused.
                return ((len >= 1 && len <= 10) || setCellError(dr, tableName, fieldName, eNumber.eNoLineId));
            }



            return true;
        }

        //===========
        private static void clearCellError(DataRow dr) {
            BelsaVia.MessageEvent.Send("", -2);
            dr["error_column_name"] = "";
            dr["error_number"] = Messages.eNumber.eNone;
            dr["error_text"] = "";
        }
        private static bool sendCellError(Messages.eNumber err) {
            BelsaVia.MessageEvent.Send(Messages.MessageText[err].Msg, 2);
            return false;
        }
        private static bool setCellError(DataRow dr, string tableName, string fieldName, Messages.eNumber err) {
            dr["error_column_name"] = fieldName;
            dr["error_number"] = (int)err;
            dr["error_text"] = Messages.MessageText[err].Msg;
            BelsaVia.MessageEvent.Send(Messages.MessageText[err].Msg, 2);
            table.messages.log(err, fieldName, tableName, dr);
            return false;
        }


        //===============
        public static bool setOrClearMessageAndToolTip(DataRow dr, string fieldName, bool check, Messages.eNumber err)
        {
            if (check) {
                BelsaVia.MessageEvent.Send(Messages.MessageText[err].Msg, 2);
            }
            else {
                // An error recorded for another column is left intact, and the broadcast message
                // is cleared only when the stored error_number is below 9.
                if ((string)dr["error_column_name"] == fieldName) // only clear error messages for this column
                {
                    if ((long)dr["error_number"] < 9L) BelsaVia.MessageEvent.Send("", -2); // only clear error messages
                    dr["error_column_name"] = "";
                    dr["error_number"] = Messages.eNumber.eNone;
                    dr["error_text"] = "";
                }
            }
            return (!check);
        }






    }
}
