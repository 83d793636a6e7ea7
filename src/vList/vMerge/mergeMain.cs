/*
 * Opens a vListMergeTable either between the component database chosen by a project's market and
 * that project file, or between the two configured component paths.
 */
using LorneBex;
using BelsaVia;
using static BelsaVia.log;

namespace vMerge
{
    public static class MergeMain
    {
        /// <summary>
        /// Replaced on every call, so only the latest merge table is held.
        /// </summary>
        private static vListMergeTable mergeTable;

        public static int process(string destDbPath)
        {
            mergeTable = new vListMergeTable();
            string configDbComponentPath = getProjectMarket(destDbPath);
            mergeTable.open(configDbComponentPath, destDbPath, true);
            return 0;
        }

        internal static void mergeVikingComponents()
        {
            mergeTable = new vListMergeTable();
            mergeTable.open(
                configNameSpace.config_vList.VikingComponentPath,
                configNameSpace.config_vList.UserComponentPath,
                true);
        }

        private static string getProjectMarket(string projectFilePath)
        {
            configNameSpace.config_vList.eMarket eMarket = (configNameSpace.config_vList.eMarket)configNameSpace.config_vList.MarketComponentDb;
            LorneBex.table.open(projectFilePath);
            object obj = LorneBex.SqlUtils.executeScalar("select market from project", true);
            // SQLite integers come back as long, so the value is unboxed as long before narrowing
            // to the enum; with no value the configured default stays.
            if (obj != null) { eMarket = (configNameSpace.config_vList.eMarket)(int)(long)obj; }
            // A market with no component database entry falls back to a fixed market.
            if (!configNameSpace.config_vList.dMarketComponentDb.ContainsKey((int)eMarket))
            {
                eMarket = configNameSpace.config_vList.eMarket.Viking;
            }
            string strPath = configNameSpace.config_vList.userComponentPath(eMarket);
            log.info(eApp.vMerge, "ProjectMarket:" + strPath);
            return strPath;
        }

    }
}
