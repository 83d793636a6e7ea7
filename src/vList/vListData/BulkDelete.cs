/*
 * Deletes the selected lines. For whichever of the weld, thread, hanger and ISP drop lists are
 * non-empty, the list keys go to Update.cascadeDeleteProject for that line table and that family
 * is revalidated. The bulkdelete event is raised once at the end, even when nothing was deleted.
 */
using System.Collections.Generic;
using System.Windows.Forms;


using System.Collections;

using Microsoft.Win32;
using vListData;
using static vListData.Messages;

namespace vListData
{
    class BulkDelete : UtilityFunctions
    {
        //===========
        public BulkDelete(IList lstWeld, IList lstThread,
                                IList lstHanger, IList lstLoose, IList lstISPDrop)
        {
            if (lstWeld.Count > 0)
            {
                Update.cascadeDeleteProject("WeldLines",
                       BulkDelete.gids(lstWeld), "");
                Validate.validateWeldLines();


            }

            if (lstThread.Count > 0)
            {
                Update.cascadeDeleteProject("ThreadLines",
                       BulkDelete.gids(lstThread), "");
                Validate.validateThreadLines();

            }


            if (lstHanger.Count > 0)
            {
                Update.cascadeDeleteProject("HangerLines",
                       BulkDelete.gids(lstHanger), "");
                Validate.validateHangerLines();



            }

            if (lstISPDrop.Count > 0)
            {
                Update.cascadeDeleteProject("ISPDropLines",
                       BulkDelete.gids(lstISPDrop), "");
                Validate.validateISPDropLines(); 

            }

            //---------
            utilityFunctionsEvent("bulkdelete"); // updateBOM does not need to be called
        }

        /// <summary>
        /// Elements must be KeyValuePair&lt;string,string&gt;, because the foreach casts each one
        /// and throws InvalidCastException otherwise. Only the keys are returned, in list order.
        /// </summary>
        private static List<string> gids(IList lst)
        {
            List<string> gids = new List<string>();
            foreach (KeyValuePair<string, string> kvp in lst)
            {
                gids.Add(kvp.Key);
            }
            return gids;
        }

    }




}
