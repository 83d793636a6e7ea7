/*
 * Keeps a most-recently-used list of file paths in per-user registry values path1 to path5 under
 * the given subkey. set moves a path to the top, and get returns the non-empty slots in order.
 */
using System.Collections.Generic;

namespace BelsaVia
{
    public static class LastFilesUsed
    {
        // set the last file used function
        public static void set(string registryKey, string fullfilepath)
        {
            // Example: with slots A, B, C, calling set(C) keeps A and B here, then writes C, A, B
            // to path1..path3 and blanks path4 and path5.
            List<string> otherPathList = new List<string>();

            for (int n = 1; n < 6; n++)
            {
                string oth = (string)Regkey.getKeyLU("path" + n, "", registryKey);
                if (null != oth && "" != oth && oth != fullfilepath) otherPathList.Add(oth);
            }

            Regkey.setKeyLU("path1", fullfilepath, registryKey);

            int m = 2;
            foreach (string p in otherPathList)
            {
                // When five other paths are kept, the last one lands in path6, which get never
                // reads, so the list stays at five.
                Regkey.setKeyLU("path" + m++, p, registryKey);
            }

            for (int u = m; u < 6; u++)
            {
                Regkey.setKeyLU("path" + u, "", registryKey);
            }
        }

        // get the last file used function
        public static List<string> get(string registryKey)
        {
            // up to 5 entries from the last used list 
            List<string> last = new List<string>();

            for (int n = 1; n < 6; n++)
            {
                string pn = (string)Regkey.getKeyLU("path" + n, "", registryKey);
                if (null != pn && "" != pn)
                    last.Add(pn);
            }
            return last;
        }
    }
}
