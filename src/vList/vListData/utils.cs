/*
 * Generates the next line name for a weld, thread, ISP drop or hanger line table. nextLineName
 * finds the relevant previous name in the database and passes it to incrementLastCharacter. That
 * method bumps the trailing character, and when it is already 9, z or Z it carries through
 * incrementString across digits, lowercase or uppercase letters.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using BelsaVia;
using static vListData.Messages;

namespace vListData {
    static class utils {

        //===========
        public static string nextLineName(string tableName, string currentLineGid) {
            try {
                object o = null;

                // get the record to change line comes from, in case we are pasting
                o = SqlUtils.executeScalar("Select line_name from " + tableName + " where gid='" + SqlUtils.fixText(currentLineGid) + "' limit 1;",true);

                // none found, use the last line created
                if (o == null) {
                    o = SqlUtils.executeScalar("Select line_name from " + tableName + " order by id DESC limit 1",true);
                }

                // found something previous, see if it has the max number needed for next
                if (o != null)
                {
                    string prevLineName = (string)o;
                    // Drops the trailing digits (or else the last character) and finds the longest, then highest, name
                    // containing that stem, e.g. "A-9" leads to searching "A-"; a blank previous
                    // name throws and falls to the catch.
                    char prevLast = prevLineName[prevLineName.Length - 1];
                    string stem = (prevLast >= '0' && prevLast <= '9') ? prevLineName.TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9') : prevLineName.Substring(0, prevLineName.Length - 1);
                    o = SqlUtils.executeScalar( "Select line_name from " + tableName +
                        " where line_name like '%" + SqlUtils.fixText(stem) +
                            "%' order by length(line_name) desc, line_name desc limit 1;",true);
                }

                // nothing found, we are starting out
                if (o == null) {
                    // With no previous name, the table's configured initial name is used, or H-0
                    // for any other table; an empty configured name gives A.
                    string firstAttempt;
                    if (tableName == table.weldLines.TableName) firstAttempt = configNameSpace.config_vList.initialWeldLineName;
                    else if (tableName == table.threadLines.TableName) firstAttempt = configNameSpace.config_vList.initialThreadLineName;
                    else if (tableName == table.ispDropLines.TableName) firstAttempt = configNameSpace.config_vList.initialISPDropLineName; 
                    else firstAttempt = "H-0";
                    if (firstAttempt.Length == 0) return "A";
                    else return firstAttempt;

                }
                else { // next line name must be incremented
                    string lastName = (string)o;
                    // E.g. A-10 becomes A-11, and A-9 becomes A-10 by way of incrementString.
                    return incrementLastCharacter(lastName);
                }
            }
            catch (Exception ex) {
                // Any failure is logged as fatal and the configured initial name is returned,
                // without the empty-name-to-A substitution used above.
                log.fatal(BelsaVia.log.eApp.AddIn, "line nextLine() error:" + ex.Message, true);
                if (tableName == table.weldLines.TableName) return configNameSpace.config_vList.initialWeldLineName;
                else if (tableName == table.threadLines.TableName) return configNameSpace.config_vList.initialThreadLineName;
                else if (tableName == table.ispDropLines.TableName) return configNameSpace.config_vList.initialISPDropLineName; 
                else return "H-0";
            }
        }

        //= new LineName system, allow double letter names, sorting issues with letters still exist though. Consider renumbering & sorting.
        public static string incrementLastCharacter(string lastName)
        {
            // An empty name throws IndexOutOfRangeException, which nextLineName catches.
            char lastchar = lastName[lastName.Length - 1];
            // all are supported except the number 9, capital Z and lowercase z that need to pad their own letters over
            if (lastchar >= '0' && lastchar < '9' ||
                lastchar >= 'A' && lastchar < 'Z' ||
                lastchar >= 'a' && lastchar < 'z') {
                // Bumps the last character within its own range, e.g. A7 gives A8 and AB gives AC.
                lastName = lastName.Substring(0, lastName.Length - 1) + ((char)(lastchar + 1)).ToString();
                return lastName;
            }
            else if (lastchar == '9')
            {
                return incrementString(lastName, '0', '9');
            }
            else if (lastchar == 'z')
            {
                return incrementString(lastName, 'a', 'z');

            }
            else if (lastchar == 'Z')
            {
                return incrementString(lastName, 'A', 'Z');

            }
            // A last character outside 0-9, A-Z and a-z is left alone, so A- comes back unchanged.
            return lastName;

        }

        //
        private static string incrementString(string lastName,char lowest,char highest)
        {
            // A single character carries into two, where the new leading character is lowest plus
            // one, e.g. 9 gives 10 and Z gives BA.
            if (lastName.Length < 2)
            {
                return lastName.Substring(0, lastName.Length - 1) + 
                        ((char)(lowest + 1)).ToString() + 
                        lowest;
            }
            char secondToLastchar = lastName[lastName.Length - 2];
            if (secondToLastchar >= lowest && secondToLastchar < highest)
            {
                // The carry stops at the second-to-last character, e.g. A19 gives A20 and AZ gives
                // BA.
                return lastName.Substring(0, lastName.Length - 2) + 
                        ((char)(secondToLastchar + 1)).ToString() + 
                        lowest;
            }
            else if (secondToLastchar == highest)
            {
                if (lastName.Length < 3)
                {
                    // A two-character name at the top of its range grows to three, e.g. 99 gives
                    // 100 and ZZ gives BAA.
                    return lastName.Substring(0, lastName.Length - 2) +
                                    ((char)(lowest + 1)).ToString() +
                                    lowest.ToString()+
                                    lowest;

                }

                char thirdtoLastchar = lastName[lastName.Length - 3];
                if (thirdtoLastchar >= lowest && thirdtoLastchar < highest)
                {

                    // E.g. A199 gives A200.
                    return lastName.Substring(0, lastName.Length - 3) + 
                            ((char)(thirdtoLastchar + 1)).ToString() + 
                            lowest.ToString()+ 
                            lowest;
                }
                else if (thirdtoLastchar == highest)
                {
                    // A fourth character inside the range is incremented recursively, e.g. 1999
                    // gives 2000. Otherwise a new leading character is started, e.g. 999 gives
                    // 1000 and X999 gives X1000.
                    if (lastName.Length > 3 && lastName[lastName.Length - 4] >= lowest && lastName[lastName.Length - 4] <= highest)
                        return incrementLastCharacter(lastName.Substring(0, lastName.Length - 3)) + lowest.ToString() + lowest.ToString() + lowest;
                    return lastName.Substring(0, lastName.Length - 3) +
                            ((char)(lowest + 1)).ToString() + 
                            lowest.ToString() + 
                            lowest.ToString() + 
                            lowest;
                }
                else
                {
                    // A third character outside the range stops the carry, e.g. A-99 gives A-100.
                    return lastName.Substring(0, lastName.Length - 2) +
                            ((char)(lowest + 1)).ToString() +
                            lowest.ToString() +
                            lowest;
                }

            }
            // The character before the final 9, z or Z is outside that range, e.g. A-9 gives A-10
            // and 9Z gives 9BA.
            return lastName.Substring(0, lastName.Length - 1) +
                    ((char)(lowest + 1)).ToString() + 
                    lowest;
        }
        // end incrementLastCharacter

    }
}
