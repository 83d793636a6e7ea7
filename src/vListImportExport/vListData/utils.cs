/*
 * Works out the next line name for a lines table. It takes the current line's name, or else the
 * newest row's name, finds the longest stored name that shares its prefix, and increments that
 * name's last character with carry. Queries go through SqlUtils.executeScalar, and any failure
 * falls back to the configured initial name.
 */
using System;
using System.Linq;
using BelsaVia;
namespace vListData
{
	internal static class utils
    {
        /// <summary>
        /// Example: the current gid names "A-9" and the table also holds "A-12"; the prefix search
        /// for "A-" picks "A-12", which gives "A-13".
        /// </summary>
        public static string nextLineName(string tableName, string currentLineGid)
        {
            try
            {
                string newLineName;
                object oNextLine = null;
                // Single quotes are doubled so the gid stays one SQL string literal.
                oNextLine = SqlUtils.executeScalar($"Select line_name from {tableName} where gid='{currentLineGid?.Replace("'", "''")}' limit 1;", true);
                if (oNextLine == null)
                {
                    // An unknown or null gid falls back to the row with the highest id.
                    oNextLine = SqlUtils.executeScalar($"Select line_name from {tableName} order by id DESC limit 1", true);

                }
                if (oNextLine != null)
                {
                    var lastName = ((string)oNextLine);
                    // Dropping the last character gives the prefix. Ordering by length first puts
                    // "A-10" ahead of "A-9", which plain text ordering would not do.
                    oNextLine = SqlUtils.executeScalar($"Select line_name from {tableName} where line_name like '%{lastName.Substring(0, lastName.Length - 1).Replace("'", "''")}%' order by length(line_name) desc, line_name desc limit 1;",true);
                }
                if (oNextLine == null)
                {
                    // With no rows at all, the name is the configured initial name for weld or
                    // thread lines, or "H-0" for any other table.
                    newLineName = tableName == table.weldLines.TableName ? configNameSpace.config_vList.initialWeldLineName :
                           tableName == table.threadLines.TableName ? configNameSpace.config_vList.initialThreadLineName :
                           "H-0";
                    // An empty configured name becomes "A".
                    if (newLineName.Length == 0) return "A";
                    return newLineName;
                }

                newLineName = (string)oNextLine;

                return incrementLastCharacter(newLineName);
            }
            catch (Exception ex)
            {
                // Here an empty configured name is returned as it is, without the "A"
                // substitution.
                BelsaVia.log.fatal(BelsaVia.log.eApp.vList, $"line nextLine() error:{ex.Message}", true);
                return tableName == table.weldLines.TableName ? configNameSpace.config_vList.initialWeldLineName :
                      tableName == table.threadLines.TableName ? configNameSpace.config_vList.initialThreadLineName :
                      "H-0";
            }
        }
        /// <summary>
        /// Digits and letters below 9, Z or z are bumped in place, e.g. "A-3" becomes "A-4". At 9,
        /// Z or z the carry goes through incrementString, and any other last character, such as
        /// '-', leaves the name unchanged.
        /// </summary>
        public static string incrementLastCharacter(string lastName)
        {
            //get the last character
            char LastChar = (char)lastName.Last();
            //if the last character is a digit or letter below its maximum add 1 to it  
            if ((LastChar >= '0' && LastChar < '9') || (LastChar >= 'A' && LastChar < 'Z') || (LastChar >= 'a' && LastChar < 'z'))
            {
                lastName = lastName.Substring(0, lastName.Length - 1) + (char)(LastChar + 1);
                return lastName;
            }
            //if the last character is at its maximum carry over to the left
            if (LastChar == '9')
                return incrementString(lastName, '0', '9');
            if (LastChar == 'z')
                return incrementString(lastName, 'a', 'z');
            if (LastChar == 'Z')
                return incrementString(lastName, 'A', 'Z');
            return lastName;
        }

        /// <summary>
        /// Carries across up to three characters of the same range, e.g. "A-19" gives "A-20",
        /// "A-99" gives "A-100"; lowest and highest bound the range of characters.
        /// </summary>
        private static string incrementString(string lastName, char lowest, char highest)
        {
            char secondLastChar;
            char thirdLastChar;
            // For letters, "Z" gives "BA" because lowest+1 is written before lowest.
            if (lastName.Length < 2)
            {
                // makes name = 10
                return lastName.Substring(0, lastName.Length - 1) + (char)(lowest + 1) + lowest;
            }
            //get the next character to the left
            secondLastChar = lastName[lastName.Length - 2];
            // When the second character is in range it takes the carry: "A-19" gives "A-20".
            if (secondLastChar >= lowest && secondLastChar < highest)
            {
                return lastName.Substring(0, lastName.Length - 2) + (char)(secondLastChar + 1) + lowest;
            }
            else if (secondLastChar == highest)
            {
                if (lastName.Length < 3)
                {
                    //makes name 100
                    return lastName.Substring(0, lastName.Length - 2) + (char)(lowest + 1) + lowest + lowest;
                }
                //get the second next character to the left
                thirdLastChar = lastName[lastName.Length - 3];
                // The third character takes the carry: "A-199" gives "A-200". When it is also at
                // its maximum, "A-999" becomes "A-1000".
                if (thirdLastChar >= lowest && thirdLastChar < highest)
                {
                    return lastName.Substring(0, lastName.Length - 3) + (char)(thirdLastChar + 1) + lowest + lowest;
                }
                else
                {
                    return lastName.Substring(0, lastName.Length - 3) + (char)(lowest + 1) + lowest + lowest + lowest;
                }
            }

            // When the second character is outside the range, such as '-' in "A-9", a new place
            // starts: "A-10". Likewise "A-Z9" gives "A-Z10".
            return lastName.Substring(0, lastName.Length - 1) + (char)(lowest + 1) + lowest;
        }

    }
}
