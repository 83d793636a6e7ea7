using System;
using System.Data.SQLite;
using System.IO;
using xDesignManagerData;


namespace EvraRen
{
    /// <summary>
    /// Database default product data
    /// </summary>
    public static class table
    {
        /// <summary>
        /// Default product lines for this application
        /// </summary>
        public static ProductCatalog productCatalog { get; set; }

        /// <summary>
        /// sql3 db connection
        /// </summary>
        public static SQLiteConnection dbvelriRix { get; set; }


        /// <summary>
        /// Open the database and set up the in memory tables
        /// </summary>
        public static void open()
        {
		   BelsaVia.log.info(BelsaVia.log.eApp.server, "Viking DB open start:" + configNameSpace.configCAA.vikingProductsDB);
            try
            {
                string vikingProductsDB = configNameSpace.configCAA.vikingProductsDB;
                FileInfo file = new FileInfo(vikingProductsDB);
                // When the file is missing, FileInfo.Length throws, and the exception is only
                // logged, so dbvelriRix stays unset. Files under 10 bytes are treated as
                // missing.
                if (file.Length < 10)
                {
                    BelsaVia.log.fatal(BelsaVia.log.eApp.server, "Product database was not found:" + vikingProductsDB, true);
                }
                // The connection is opened once here and shared by every catalog query through
                // dbvelriRix.
                dbvelriRix = new SQLiteConnection("Data Source=" + configNameSpace.configCAA.vikingProductsDB + ";Version=3;");
                dbvelriRix.Open();
            }
            catch (Exception ex)
            {
                // Open failures are logged and not rethrown, so callers must not assume the
                // connection exists.
                BelsaVia.log.info(BelsaVia.log.eApp.server, "Viking DB open ex:" + ex.Message);
            }
            BelsaVia.log.info(BelsaVia.log.eApp.server, "Viking DB open done");
        }


        ///<summary>
        ///Close the database
        ///</summary>
        public static void close()
        {
            BelsaVia.log.info(BelsaVia.log.eApp.server, "Viking DB close ");
            if (dbvelriRix != null)
            {
                dbvelriRix.Close();
            }
            // Clearing the pools releases pooled handles, so the database file is not kept open
            // after close.
            SQLiteConnection.ClearAllPools();
        }

        /// <summary>
        /// "1230" selects the 1230 catalog, and any other value selects the Oxeo catalog.
        /// </summary>
        public static void init(string table)
        {
            BelsaVia.log.info(BelsaVia.log.eApp.server, "Viking tables initialization start " + table);
            if(table =="1230")
                productCatalog = new OBNENIAProductCatalog1230();
            else
                productCatalog = new OBNENIAProductCatalogOxeo();
            BelsaVia.log.info(BelsaVia.log.eApp.server, "Viking tables initialization finish");
        }


    }
}
