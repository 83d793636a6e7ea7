/*
 * Holds the one open project database and a data object for each area, shared statically across
 * the program. open closes any previous project, opens the project file with foreign keys enabled,
 * and attaches two more databases under the dm and mxdm schemas. It then builds every data object
 * before reading a few of them. close detaches both schemas, closes the connection and nulls every
 * object, so the accessors are usable only between a successful open and the next close.
 */
using System;

namespace ElvoLix
{
	public static class table
	{

		public const string DmSchema = "dm";
		public const string MxdmSchema = "mxdm";

		public static System.Data.SQLite.SQLiteConnection SqlConnection { get; set; }
		public static velriRix velriRix { get; private set; }
		public static ElvoLix.ProjectData project { get; private set; }
		public static ElvoLix.PlantData plant { get; private set; }
		public static ElvoLix.QtyData qty { get; private set; }
		public static ElvoLix.VikingScreenshots vikingScreenshots { get; private set; }
		public static ElvoLix.Configuration systemConfig { get; private set; }
		public static ElvoLix.ConfigData config { get; private set; }
		public static ElvoLix.RoomData room { get; private set; }
		public static ElvoLix.PipeFlowData pipeFlow { get; private set; }
		public static ElvoLix.NozzleData nozzle { get; private set; }
		public static ElvoLix.VentData vent { get; private set; }
		public static ElvoLix.SystemValuesData systemValues { get; private set; }
		public static ElvoLix.SelneRixData selneRix { get; private set; }
		public static ElvoLix.PipeData pipe { get; private set; }
		public static ElvoLix.ErrorListData errorList { get; private set; }
		public static ElvoLix.VikingRevitElements vikingRevitElements { get; private set; }
		public static ElvoLix.VikingBOM vikingBOM { get; private set; }

		public static FlaskData flask { get; private set; }
		public static ElvoLix.ContainerCalculationData containerCalculation { get; private set; }
		public static NozzleTypeData nozzleType { get; private set; }
		public static void open(string prjFilePath)
		{
			try
			{
				close();

				SqlConnection = new System.Data.SQLite.SQLiteConnection(@"Data Source=" + prjFilePath + ";Version=3;foreign keys=true");
				SqlConnection.Open();
				string viknasDBPath = SqlUtils.fixText(configNameSpace.configCAA.zenvizoProductsDB);
				// Paths go through fixText so a quote inside them stays within the SQL literal.
				SqlUtils.executeNonQuery("ATTACH DATABASE '" + viknasDBPath + "' AS dm");
				string designManagerDBPath = SqlUtils.fixText(ElvoLix.ConfigData.designManagerDatPath);
				SqlUtils.executeNonQuery("ATTACH DATABASE '" + designManagerDBPath + "' AS mxdm");

				initTables();
			}
			catch (Exception ex)
			{
				// After a failure the data objects may be null or only partly read, since close
				// has already cleared them.
				BelsaVia.log.fatal(default(BelsaVia.log.eApp), "table.open failed: " + prjFilePath + " " + ex.Message, true);
			}
		}
		private static void initTables()
		{
			// All objects are created before any read, so each read can reach its siblings through
			// table.
			velriRix = new ElvoLix.velriRix();

			project = new ElvoLix.ProjectData();
			plant = new ElvoLix.PlantData();
			qty = new ElvoLix.QtyData();
			vikingScreenshots = new ElvoLix.VikingScreenshots();
			systemConfig = new ElvoLix.Configuration();
			config = new ElvoLix.ConfigData();
			room = new ElvoLix.RoomData();
			pipeFlow = new ElvoLix.PipeFlowData();
			nozzle = new ElvoLix.NozzleData();
			vent = new ElvoLix.VentData();
			systemValues = new ElvoLix.SystemValuesData();
			selneRix = new ElvoLix.SelneRixData();
			pipe = new ElvoLix.PipeData();
			errorList = new ElvoLix.ErrorListData();
			vikingRevitElements = new ElvoLix.VikingRevitElements();
			vikingBOM = new ElvoLix.VikingBOM();
			flask = new FlaskData();
			containerCalculation = new ContainerCalculationData();
			nozzleType = new NozzleTypeData();

			project.read();
			plant.read();
			qty.read();
			// Runs after project.read and plant.read, since Configuration.read takes the agent and
			// system type from those objects.
			systemConfig.read();
			selneRix.read();
			designManager.read();
		}

		public static void close()
		{
			try
			{
				if (SqlConnection != null)
				{
					try
					{
						// Detached in reverse order of attaching, each call wrapped separately so
						// one failure does not skip the other.
						SqlUtils.executeNonQuery("DETACH DATABASE " + MxdmSchema);
					}
					catch {
					}
					try
					{
						SqlUtils.executeNonQuery("DETACH DATABASE " + DmSchema);
					}
					catch {
					}
					SqlConnection.Close();
				}
			}
			catch (Exception ex)
			{
				BelsaVia.log.warn(default(BelsaVia.log.eApp), "table.close error: " + ex.Message);
			}
			finally
			{
				// Placed in finally, so even a failed close leaves every accessor null.
				SqlConnection = null;
				// Clears pooled connections so none of them keeps the project file open.
				System.Data.SQLite.SQLiteConnection.ClearAllPools();
				velriRix = null;
				project = null;
				plant = null;
				qty = null;
				vikingScreenshots = null;
				systemConfig = null;
				config = null;
				room = null;
				pipeFlow = null;
				nozzle = null;
				vent = null;
				systemValues = null;
				selneRix = null;
				pipe = null;
				errorList = null;
				vikingRevitElements = null;
				vikingBOM = null;
				flask = null;
				containerCalculation = null;
				nozzleType = null;
			}
		}
	}
}
