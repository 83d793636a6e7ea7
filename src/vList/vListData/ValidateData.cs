/*
 * Reports location and part pairs that appear more than once in part_numbers.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;



namespace vListData {

    public class ValidateData {
        //===========
        internal static int check(bool isTesting)
        {
            // Runs only on machines flagged in configCommon; anywhere else it returns 0 without
            // querying.
            if ( !configNameSpace.configCommon.isSarahMachine &&
                !configNameSpace.configCommon.isJohnMachine &&
                !configNameSpace.configCommon.isBuildMachine)
                return 0;

            // Each duplicate becomes one line made of the location gid, <-->, then the part gid,
            // no matter how many times the pair repeats.
            List<string> messages = SqlUtils.read("select location_gid||'<-->'||component_part_gid, count(component_part_gid) as c "+
                        " from part_numbers group by component_part_gid,location_gid having c > 1")
                            .AsEnumerable()
                            .Select(p => p.Field<string>(0))
                            .ToList();
            if (messages.Count > 0)
            {
                string msg = "The following are duplicate location_gid,component_part_gids in part numbers. \n" +
                    "location_gid--component_part_gid\n\n" + string.Join("\n", messages);
                // Outside testing, the list is logged as fatal and 0 is returned; in testing it is
                // printed and 1 is returned.
                if (!isTesting)
                    BelsaVia.log.fatal(BelsaVia.log.eApp.AddIn, msg, true);
                else
                {
                    Console.WriteLine(msg);
                    return 1;

                }
            }

            return 0;
        }



    }
}
