/*
 * Cleans names for use in identifiers and SQL text. Ids get spaces, quotes, hyphens and dots
 * removed. SQL literals get single quotes doubled and are trimmed, and can also be cut to a
 * maximum length.
 */
using System;

namespace vListData
{
    public class ComponentCommon
    {
        private static string replaceCharacters(string v)
        {
            return v.Replace(" ", "")                    // normal space
             .Replace("\u00A0", "")                       // non-breaking space
             .Replace("\u202F", "")                       // narrow no-break space
             .Replace("'", "")
             .Replace("-", "")
             .Replace(".", "");
        }
        /// <summary>
        /// With no suffix, preFix is the name to clean, and the current owner is put in front of
        /// it. For example, owner "V" and preFix "Sch 40" give "V-Sch40". With a suffix, preFix is
        /// kept as is and only the suffix is cleaned.
        /// </summary>
        internal static string FixGid( string preFix, string suffix = null)
        {
            if(string.IsNullOrEmpty( suffix)) {
                return configNameSpace.config_vList.CurrentOwner + "-" + replaceCharacters( preFix);
            }
            return preFix + "-" + replaceCharacters(suffix);
        }

        public static string fixText(string name)
        {
            return name.Replace("'", "''").Trim();
        }

        public static string fixedLength(string name, int len)
        {
            var txtName = fixText(name);

            // The length is counted after quotes are doubled, so "O'Neil" cut to 4 gives "O''N".
            return (txtName.Length > len) ? txtName.Substring(0, len) : txtName;
        }

        /// <summary>
        /// This is the SQL counterpart of replaceCharacters for quotes, dots, ordinary spaces and
        /// hyphens, with '-' put in front of the cleaned name column.
        /// </summary>
        public static string ComporessedName = "||'-'||replace(replace(replace(replace(name,'''',''),'.',''),' ',''),'-','')";

        public static string fixedLengthPad(string name, int len)
        {

            return fixText(name.PadRight(len));

        }

    }
}
