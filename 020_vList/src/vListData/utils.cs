/*
 * Works out the next line name for a line table by finding the most advanced existing name in the
 * current series and incrementing its last characters with carry. When the table has no names, the
 * configured initial name for that table is used instead.
 */
using static BelsaVia.log;
using static vListData.table;
using BelsaVia;
using configNameSpace;

namespace vListData;

internal static class utils {
    public static string nextLineName(string tableName, string currentLineGid) {

        try {

            string value;
            object result = null;


            // Starts from the current line's name, or from the newest line by id if that gid is
            // absent. It then finds names that contain that name minus its last character and
            // takes the longest. For "W-9" this searches "%W-%", so "W-10" wins over "W-9".
            result = SqlUtils.executeScalar("Select line_name from " + tableName + " where gid='" + SqlUtils.fixText(currentLineGid) + "' limit 1;", true);
            if (result == null) {
                result = SqlUtils.executeScalar("Select line_name from " + tableName + " order by id DESC limit 1", true);
            }
            if (result != null) {
                string s = (string)result;
                result = SqlUtils.executeScalar("Select line_name from " + tableName + " where line_name like '%" + SqlUtils.fixText(s.Substring(0, s.Length - 1)) + @"%' order by length(line_name) desc, line_name desc limit 1;", true);
            }
            // With no rows at all, the configured initial name is returned unincremented. Tables
            // other than weld, thread and ISP drop use "H-0", and an empty configured name becomes
            // "A".
            if (result == null) {
                value = tableName == table.weldLines.TableName ? config_vList.initialWeldLineName
                                : tableName == table.threadLines.TableName ? config_vList.initialThreadLineName
                                : tableName == table.ispDropLines.TableName ? config_vList.initialISPDropLineName : "H-0";
                return value.Length == 0 ? "A" : value;
            }

            value = (string)result;

            return incrementLastCharacter(value);

        } catch (Exception err) {

            fatal(eApp.VR6, "line nextLine() error:" + err.Message, true);
            return tableName == table.weldLines.TableName ? config_vList.initialWeldLineName
                            : tableName == table.threadLines.TableName ? config_vList.initialThreadLineName
                            : tableName == table.ispDropLines.TableName ? config_vList.initialISPDropLineName
                            : "H-0";
        }
    }

    /// <summary>
    /// Increments the last character within its own range, so 'A' becomes 'B' and '8' becomes '9'.
    /// A trailing '9', 'z' or 'Z' carries through incrementString. Any other last character is
    /// returned unchanged, so "W-" stays "W-". An empty string throws.
    /// </summary>
    public static string incrementLastCharacter(string lastName) {
        char last = lastName[lastName.Length - 1];
        if ((last >= '0' && last < '9') || (last >= 'A' && last < 'Z') || (last >= 'a' && last < 'z')) {
            lastName = lastName.Substring(0, lastName.Length - 1) + (char)(last + 1);
            return lastName;
        } else if (last == '9') {
            return incrementString(lastName, '0', '9');
        } else if (last == 'z') {
            return incrementString(lastName, 'a', 'z');
        } else if (last == 'Z') {
            return incrementString(lastName, 'A', 'Z');
        }
        return lastName;
    }



    /// <summary>
    /// Carries over at most three trailing characters. "W-9" becomes "W-10", "W-19" becomes "W-20",
    /// "W-99" becomes "W-100", and "W-999" becomes "W-1000". A single "9" becomes "10".
    /// </summary>
    private static string incrementString(string lastName, char lowest, char highest) {
        char prev;


        if (lastName.Length < 2) { // This is just a safety measure, not sure is going to happen
            return lastName.Substring(0, lastName.Length - 1) + (char)(lowest + 1) + lowest;
        }

        prev = lastName[lastName.Length - 2];

        if (prev >= lowest && prev < highest) {
            return lastName.Substring(0, lastName.Length - 2) + (char)(prev + 1) + lowest;
        } else if (prev != highest) {
            return lastName.Substring(0, lastName.Length - 1) + (char)(lowest + 1) + lowest;
        } else {

            if (lastName.Length < 3) {
                return lastName.Substring(0, lastName.Length - 2) + (char)(lowest + 1) + lowest + lowest;
            }

            char prev2 = lastName[lastName.Length - 3];

            if (prev2 >= lowest && prev2 < highest) {
                return lastName.Substring(0, lastName.Length - 3) + (char)(prev2 + 1) + lowest + lowest;
            } else if (prev2 != highest) {
                return lastName.Substring(0, lastName.Length - 2) + (char)(lowest + 1) + lowest + lowest;
            }

            return lastName.Substring(0, lastName.Length - 3) + (char)(lowest + 1) + lowest + lowest + lowest;
        }
    }


}
