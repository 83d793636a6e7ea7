/*
 * Deletes the selected weld, thread, hanger and ISP drop lines with cascading deletes, and
 * revalidates each family that had at least one selection. The "bulkdelete" event is then raised
 * even if every list was empty.
 */
using System.Collections;
using System.Collections.Generic;

namespace vListData;
internal class BulkDelete:UtilityFunctions {
    public BulkDelete(IList lstWeld, IList lstThread, IList lstHanger, IList lstLoose, IList lstISPDrop) {

        if (lstWeld.Count > 0) {
            Update.cascadeDeleteProject(table.weldLines.TableName, gids(lstWeld), "");
            Validate.validateWeldLines();
        }

        if (lstThread.Count > 0) {
            Update.cascadeDeleteProject(table.threadLines.TableName, gids(lstThread), "");
            Validate.validateThreadLines();
        }

        if (lstHanger.Count > 0) {
            Update.cascadeDeleteProject(table.hangerLines.TableName, gids(lstHanger), "");
            Validate.validateHangerLines();
        }

        if (lstISPDrop.Count > 0) {
            Update.cascadeDeleteProject(table.ispDropLines.TableName, gids(lstISPDrop), "");
            Validate.validateISPDropLines();
        }

        utilityFunctionsEvent("bulkdelete");



    }

    static private List<string> gids(IList lst) {

        List<string> gids = new List<string>();

        // Every list item must be a KeyValuePair<string, string> whose key is the line gid; any
        // other item type throws an InvalidCastException.
        foreach (KeyValuePair<string, string> kvp in lst) {
            gids.Add(kvp.Key);
        }
        return gids;
    }

}
