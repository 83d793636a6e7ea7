/*
 * Replaces everything in looseParts with the category '0' rows of tyl_loose, each under a new gid
 * and tagged with origin 'TYL'. Returns 0 when tyl_loose is empty or the insert succeeds, and 1
 * after logging an exception.
 */
using System;
namespace TYL
{
    class Loose
    {

        #region meathods

        internal int processLoose()
        {
            if (vListData.SqlUtils.isEmpty(@"tyl_loose")) return 0;
            try
            {
                var sql = $"delete  from looseParts;" +
                    $"insert into looseParts (gid,qty,description,origin)" +
                    $" select {vListData.SqlUtils.SqlGid} ,Qty,Descr,'TYL' from tyl_loose where CategoryID='0';";
                vListData.SqlUtils.executeNonQuery(sql);
            }
            catch (Exception e)
            {
                BelsaVia.log.fatal(BelsaVia.log.eApp.vList, "ThreadedPiping.Process error:" + e.Message, true);
                return 1;
            }
            return 0;
        }
        #endregion
    }
}
