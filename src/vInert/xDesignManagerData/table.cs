/*
 * Acts as the static hub for the data layer: it holds the two SQLite connections and one shared
 * instance of each data class, which other classes reach through these properties, for example
 * table.dbProject and table.vent. open() connects the project database first and runs
 * alterTables.process() on it. It then connects the design-manager database, calls init() and
 * finally EvraRen.table.open(). close() closes both connections, clears the SQLite pools and
 * closes EvraRen.table.
 */
using System.Data.SQLite;
using System.Windows;
using BelsaVia;

namespace xDesignManagerData {
    public static class table {

        #region accessors 
        public static FlaskData flask { get; set; }
        public static NozzleTypeData nozzleType { get; set; }
        public static RohreALL rohreALL { get; set; }
        public static ContainerCalculationData containerCalculation { get; set; }
        public static ConfigData config { get; set; }
        public static Configuration systemConfig { get; set; }
        public static ErrorList errorList { get; set; }
        public static NozzleData nozzle { get; set; }
        public static PipeData pipe { get; set; }
        public static PipeDataEx pipeEx { get; set; }
        public static ProjectData project { get; set; }
        public static RoomData room { get; set; }
        public static PlantData plant { get; set; }
        public static QuantityData qty { get; set; }
        public static VentData vent { get; set; }
        public static velriRix velriRix { get; set; }
        public static VikingRevitElements vikingRevitElements { get; set; }
        public static LiterToLbs literToLbs { get; set; }
        public static PipeFlowData pipeFlow { get; set; }
        public static systemValuesData systemValues { get; set; }
        public static VikingTagInformation vikingTagInformation { get; set; }
        public static DesignManagerData.SelneRix selneRix { get; set; }
        public static VikingScreenshots vikingScreenshots { get; set; }
        public static xVikingStorage vikingStorage { get; set; }
        public static xVikingBOM vikingBOM { get; set; }
        /// <summary>
        /// Every setter is public, so any caller can replace a connection or instance that the rest
        /// of the code reads through these properties.
        /// </summary>
        public static SQLiteConnection dbDesignManager { get; set; }
        public static SQLiteConnection dbProject { get; set; }
        /// <summary>
        /// True only when a room object exists, its table has been loaded and TotalVolume is
        /// non-zero; a negative total still counts as valid.
        /// </summary>
        public static bool validVolume { get { return room != null && room.dt != null && room.TotalVolume != 0; } }

        /// <summary>
        /// Delegates to pipe without a null check, so it can be read only after init() has created
        /// pipe.
        /// </summary>
        public static bool validPipeTable { get { return pipe.containsAtLeaseOnePipe(); } }

        #endregion

        /// <summary>
        /// Returns 0 on success, 1 when the project database or alterTables.process() fails, and 2
        /// when the design-manager database fails; the steps after a failure are skipped.
        /// </summary>
        public static int open(string projectFileName, string designManagerFileName) {

            log.info(log.eApp.REVIT, "Tables open sql start:" + designManagerFileName + " project:" + projectFileName);
            try {
                string cs = @"Data Source=" + projectFileName + ";Version=3;";
                dbProject = new System.Data.SQLite.SQLiteConnection(cs);
                dbProject.Open();
                // This runs inside the same try as the project connection, so an exception from it
                // also returns 1, leaves the design-manager database unopened and skips init().
                alterTables.process();
            } catch (System.Exception ex) {
                log.fatal(log.eApp.REVIT, @"Error opening database:" + projectFileName + System.Environment.NewLine + ex.Message, true);
                return 1;
            }
            try {
                string cs = @"Data Source=" + designManagerFileName + ";Version=3;";
                dbDesignManager = new System.Data.SQLite.SQLiteConnection(cs);
                dbDesignManager.Open();
            } catch (System.Exception ex) {
                log.fatal(log.eApp.REVIT, @"Error opening database:" + designManagerFileName + System.Environment.NewLine + ex.Message, true);
                // On this path dbProject is already open and stays open; close() is what releases
                // it.
                return 2;
            }
            log.info(log.eApp.REVIT, "Tables open sql done");
            // Runs only after both connections are open, so the constructors called by init() can
            // use dbProject and dbDesignManager.
            init();
            EvraRen.table.open();
            return 0;
        }

        public static void close() {
            log.info(log.eApp.REVIT, "Tables close sql");
            // The null checks let close() run even when open() failed before a connection was
            // created.
            if (dbProject != null)
                dbProject.Close();
            if (dbDesignManager != null)
                dbDesignManager.Close();
            // Closing a pooled connection can leave it in the pool, so clearing all pools releases
            // those handles on the database files.
            System.Data.SQLite.SQLiteConnection.ClearAllPools();
            EvraRen.table.close();
        }

        public static void init() {
            // config is the first property assigned below, so it serves as the flag that makes
            // repeated calls keep the existing instances and the data they have loaded.
            if (config != null)
                return;
            log.info(log.eApp.REVIT, "Tables initialization start");
            config = new ConfigData();
            systemConfig = new Configuration();
            velriRix = new velriRix();
            vikingRevitElements = new VikingRevitElements();
            plant = new PlantData();
            project = new ProjectData();
            containerCalculation = new ContainerCalculationData();
            qty = new QuantityData();
            room = new RoomData();
            // The nozzleType property is given a NozzleTypeData1230 instance.
            nozzleType = new NozzleTypeData1230();
            nozzle = new NozzleData();
            pipe = new PipeData();
            pipeEx = new PipeDataEx();
            vikingTagInformation = new VikingTagInformation();
            vent = new VentData();
            literToLbs = new LiterToLbs();
            pipeFlow = new PipeFlowData();
            errorList = new ErrorList();
            systemValues = new systemValuesData();
            rohreALL = new RohreALL();
            vikingStorage = new xVikingStorage();
            vikingBOM = new xVikingBOM();
            selneRix = new DesignManagerData.SelneRix();
            vikingScreenshots = new VikingScreenshots();

            log.info(log.eApp.REVIT, "Tables initialization finish");
        }
    }
}
