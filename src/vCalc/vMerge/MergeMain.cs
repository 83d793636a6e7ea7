/*
 * Merges component databases through vCalcMergeTable. process(destDbPath) reads or adds the
 * project's market column, then merges the user component database into the given project
 * database. The two-argument process, used by mergeVikingComponents, merges one component database
 * into another with the open flag set to true. Each call replaces the static mergeTable.
 */
using System;
using System.Windows.Forms;

using BelsaVia;
using LorneBex;

namespace vMerge
{
    static public class MergeMain
    {
        static vCalcMergeTable mergeTable;
        /// <summary>
        /// Always returns 0. The source is the path returned by getProjectMarket, and the open flag
        /// is false for a project merge.
        /// </summary>
        public static int process(string destDbPath)
        {
            mergeTable = new vCalcMergeTable();
            string sourceDbPath = getProjectMarket(destDbPath);

            mergeTable.open(sourceDbPath,
                    destDbPath, false);

            return 0;
        }

        /// <summary>
        /// merge the current viking componentDB into the user's componentsDb.
        /// </summary>
        internal static void mergeVikingComponents()
        {
            MergeMain.process(configNameSpace.configHA.VikingComponentPath, configNameSpace.configHA.UserComponentPath);
        }

        internal static void process(string sourceComponentsDb, string destComponentsDb)
        {
            mergeTable = new vCalcMergeTable();
            mergeTable.open(sourceComponentsDb, destComponentsDb, true);
        }

        /// <summary>
        /// Opens the project through the shared table connection and reads market. When the query
        /// yields null, it adds the column with the current market code as its default. Database
        /// errors are logged at info level, and table.close() still runs afterwards. The returned
        /// path comes from userComponentPath().
        /// </summary>
        private static string getProjectMarket(string projectFilePath)
        {
            string sql = "select market from project";
            // Starts from the configured market and falls back to Americas when that code has no
            // entry in dMarketComponentDb; a stored value gets the same check.
            configNameSpace.configHA.eMarket marketId = (configNameSpace.configHA.eMarket)configNameSpace.configHA.MarketComponentDb;
            // make sure marketID is one of the valid ones in dMarketComponentDB
            if (!configNameSpace.configHA.dMarketComponentDb.ContainsKey((int)marketId))
                marketId = configNameSpace.configHA.eMarket.Americas;

            try
            {
                table.open(projectFilePath );
                if (SqlUtils.Exists("project"))
                {
                    object row = SqlUtils.executeScalar(sql, false);
                    if (row != null)
                    {
                        // The scalar is unboxed as int; a stored value of another type throws, and
                        // the catch below logs it.
                        marketId = (configNameSpace.configHA.eMarket)(int)row;
                        if (!configNameSpace.configHA.dMarketComponentDb.ContainsKey((int)marketId))
                            marketId = configNameSpace.configHA.eMarket.Americas;

                    }
                    else
                    {
                        sql = "alter table project add column market INT default " + ((int)marketId).ToString() + ";";
                        SqlUtils.executeNonQuery(sql);
                        log.info(log.eApp.vCalc, "getProjectMarket:" + sql);
                    }
                }
            }
            catch (Exception ex)
            {
                log.info(log.eApp.vCalc, "getProjectMarket sql= " + sql + " error:" + ex.Message);
            }



            table.close();
            string destComponentsPath = configNameSpace.configHA.userComponentPath();
            log.info(log.eApp.vCalc, "ProjectMarket:" + destComponentsPath);
            

            return destComponentsPath;

        }
    }
}
