/*
 * Validates a single edited cell of a DataRow by field name: length text is parsed to a double,
 * quantities must be non-negative integers, and line names must be unique in their line table and
 * 1 to 10 characters long. Failures are shown through MessageEvent with code 2, and some are also
 * stored in the row's error_column_name, error_number and error_text columns. Clearing resets
 * those three columns and sends an empty message with code -2. cellValidatePieces returns false
 * only for a bad qty or line_name.
 */
using System.Data;
using vListUtils;
using static vListData.Messages;
using BelsaVia;
namespace vListData;
public class ValidateCell {
    public static bool cellValidatePieces(DataRow dr, string fieldName, string tableName, string value, out object outVal) {
        outVal = value;
        // Length fields always return true, so the edit is kept even when parsing fails. outVal
        // becomes whatever checkString leaves in num, and any problem is recorded on the row and
        // logged to the messages table.
        if (fieldName == "length_str" || fieldName == "run_length_str" || fieldName == "center_length_str") {
            clearCellError(dr);
            eNumber check = convert.checkString(value, out double num, false);
            outVal = num;
            if (check != eNumber.eNone) {
                setCellError(dr, tableName, fieldName, check);
            }
            return true;
        }
        if (fieldName == "qty") {
            // Text that is not an integer or is negative, such as "2.5" or "-3", is bad; "0"
            // passes.
            bool bBad = (!int.TryParse(value, out _) || int.Parse(value) < 0);
            return setOrClearMessageAndToolTip(dr, fieldName, bBad, eNumber.eNoQty);
        }
        if (fieldName == "line_name") {
            // The cast needs a non-null string in the gid column, which the duplicate checks use
            // to exclude the row itself.
            string gid = (string)dr["gid"];
            string txt = value.Trim();
            clearCellError(dr);
            // A duplicate name only sends a message and rejects the edit; no error is written to
            // the row, which was cleared just above.
            if (tableName == table.weldLines.TableName) {
                if (table.weldLines.dupLineNameCheck(gid, txt)) {
                    return sendCellError(eNumber.eNoDupLineName);
                }
            }
            if (tableName == table.threadLines.TableName) {
                if (table.threadLines.dupLineNameCheck(gid, txt)) {
                    return sendCellError(eNumber.eNoDupLineName);
                }
            }
            if (tableName == table.ispDropLines.TableName) {
                if (table.ispDropLines.dupLineNameCheck(gid, txt)) {
                    return sendCellError(eNumber.eNoDupLineName);
                }
            }
            // The length is measured after trimming, so "   " (0 characters) or an 11-character
            // name fails. This check is reached only when no duplicate was found.
            int l = value.Trim().Length;
            if (l < 1 || l > 10) return setCellError(dr, tableName, fieldName, eNumber.eNoLineId);
        }
        return true;
    }
    private static void clearCellError(DataRow dr) {
        BelsaVia.MessageEvent.Send("", -2);
        dr["error_column_name"] = "";
        dr["error_number"] = eNumber.eNone;
        dr["error_text"] = "";
    }
    private static bool sendCellError(eNumber err) {

        MessageEvent.Send(MessageText[err].Msg, 2);
        return false;
    }
    /// <summary>
    /// Always returns false, so callers can reject the edit by returning its result directly.
    /// </summary>
    private static bool setCellError(DataRow dr, string tableName, string fieldName, eNumber err) {

        dr["error_column_name"] = fieldName;
        dr["error_number"] = (int)err;
        dr["error_text"] = MessageText[err].Msg;
        BelsaVia.MessageEvent.Send(MessageText[err].Msg, 2);
        table.messages.log(err, fieldName, tableName, dr);
        return false;
    }
    /// <summary>
    /// Returns !check. When the value passes, it clears the row's error only if that error belongs
    /// to this field, so a standing length_str error survives a valid qty. The message is cleared
    /// only when the stored error number is below 9.
    /// </summary>
    public static bool setOrClearMessageAndToolTip(DataRow dr, string fieldName, bool check, eNumber err) {

        if (check) {
            MessageEvent.Send(MessageText[err].Msg, 2);
        } else if ((string)dr["error_column_name"] == fieldName) {
            if ((long)dr["error_number"] < 9) {
                BelsaVia.MessageEvent.Send("", -2);
            }
            dr["error_column_name"] = "";
            dr["error_number"] = eNumber.eNone;
            dr["error_text"] = "";
        }
        return !check;
    }
}
