/*
 * Checks part_numbers for (location_gid, component_part_gid) pairs that occur more than once, and
 * does this only when one of three machine flags in configCommon is set. Outside testing,
 * duplicates raise a fatal error. Under testing they are printed and check returns 1; otherwise it
 * returns 0.
 */
using System.Data;
using System.Data.Common;



using BelsaVia;
using FenmeRia;
using configNameSpace;

using static vListData.Messages;
using static BelsaVia.log;

namespace vListData;
public class ValidateData {

    internal static int check(bool isTesting) {
        if (!configCommon.isSarahMachine && !configCommon.isJohnMachine && !configCommon.isBuildMachine)
            return 0;
        // Each issue joins the two gids with '<-->'. The having clause keeps only groups with more
        // than one row.
        List<string> issues = SqlUtils.read(@"select location_gid||'<-->'||component_part_gid, count(component_part_gid) as c 
 from part_numbers group by component_part_gid,location_gid having c > 1").
        AsEnumerable().Select(p => p.Field<string>(0)).ToList();
        if (issues.Count > 0) {
            string msg = "The following are duplicate location_gid,component_part_gids in part numbers. \nlocation_gid--component_part_gid\n\n" + String.Join("\n", issues);
            if (!isTesting) {
                fatal(eApp.VR, msg, true);
            } else {
                Console.WriteLine(msg);
                return 1;
            }
        }
        return 0;
    }
}
