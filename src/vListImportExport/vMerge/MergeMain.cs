/*
 * Merges a component database into a destination database through a vListMergeTable. For a
 * project, the source is chosen from the market stored in that project. Each call replaces the
 * shared mergeTable instance.
 */
using System.Linq;
using BelsaVia;

namespace vMerge
{
    public static class MergeMain
    {
        static vListMergeTable mergeTable;

        /// <summary>
        /// Returns 0 once the merge is opened; the source is the user component path for the
        /// project's market.
        /// </summary>
        public static int process(string destDbPath)
        {
            mergeTable = new vListMergeTable();
            string marketComponentDxfPath = getProjectMarket(destDbPath);
            mergeTable.open(marketComponentDxfPath, destDbPath, true);
            return 0;
        }
        internal static void mergeVikingComponents()
        {
            mergeTable = new vListMergeTable();
            mergeTable.open(configNameSpace.config_vList.VikingComponentPath, configNameSpace.config_vList.UserComponentPath, true);
        }

        private static string getProjectMarket(string projectFilePath)
        {

            // The configured market is the default. A market value in the project table overrides
            // it, and a market missing from dMarketComponentDb falls back to Viking.
            configNameSpace.config_vList.eMarket comp = (configNameSpace.config_vList.eMarket)configNameSpace.config_vList.MarketComponentDb;
            LorneBex.table.open(projectFilePath);

            var result = LorneBex.SqlUtils.executeScalar("select market from project", true);
            // The stored value is read as a SQLite integer and cast to the enum.
            if (result != null) comp = (configNameSpace.config_vList.eMarket)(long)result;
            if (!configNameSpace.config_vList.dMarketComponentDb.ContainsKey((int)comp)) comp = configNameSpace.config_vList.eMarket.Viking;
            string marketComponentDxfPath = configNameSpace.config_vList.userComponentPath(comp);
            BelsaVia.log.info(BelsaVia.log.eApp.vList, $"ProjectMarket:{marketComponentDxfPath}");
            return marketComponentDxfPath;
        }

    }
}
