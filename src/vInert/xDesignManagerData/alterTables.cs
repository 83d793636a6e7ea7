/*
 * Brings an open project database up to the current schema. process first creates the viking,
 * vikingBOM, selneRix, vikingRevitElements, vikingScreenshots and vikingStorage tables if they are
 * missing. It then adds columns that older project files lack and resets some stored settings. All
 * of this runs inside one transaction on table.dbProject, and the time taken is logged at the end.
 */
namespace xDesignManagerData;
using System.Data.SQLite;
using System.Diagnostics;
using BelsaVia;


public static class alterTables
{
	/// <summary>
	/// Every CREATE statement uses IF NOT EXISTS, so running this on an up-to-date file leaves
	/// existing tables and their data alone.
	/// </summary>
	public static void process()
	{
		// selnerix has been carved up into simpler tables

		string sqlString =
				"CREATE TABLE IF NOT EXISTS viking "  +
				"(Projekt_Id INTEGER," +
				"RevitQuid varchar(40)," +
				"VentSafteyFactor double," +
				"AgentQty double," +
				"maxContainerFill double," +
				"projectId varchar(40)," +
				"projectPath TEXT," +
				"scheduleName varchar(40),"+
				"OBNENIA2x1PartNumber varchar(20),"	+
				"OBNENIA2x1Desc varchar(60),"+
				" CalculationState INTEGER,"+
				"bom_zones INTEGER default 1," +
				"bom_lockout_valve INTEGER default 0," +
				"bom_manual_release INTEGER default 0," +
				"bom_safety_kit INTEGER default 1," +
				"bom_conventional_panel INTEGER default 1, " +
				"bom_canada_tanks INTEGER default 0, " +
				"signs_eng INTEGER default 1," +
				"signs_fra INTEGER default 0, " +
				"signs_esp INTEGER default 0, " +
				"no_rack INTEGER default 0, " +
				"cf_manifold INTEGER default 0," +
				"fire_class INTEGER default 0, " +
				"bom_reserve	INTEGER DEFAULT 0,"+
				"bom_detection_count	INTEGER DEFAULT 0,"+
				"bom_detection_type	INTEGER DEFAULT 0,"+
				"bom_detection_airflow	INTEGER DEFAULT 0,"+
				"bom_detection_bells	INTEGER DEFAULT 0,"+
				"show30Ltanks	INTEGER DEFAULT 0,"+
				"show140Ltanks	INTEGER DEFAULT 1, "+
			   "PRIMARY KEY(Projekt_Id));"+

			   "CREATE TABLE  IF NOT EXISTS 'vikingBOM' ('partnumber' TEXT,'quantity' REAL,PRIMARY KEY('partnumber'));"+
			   "CREATE TABLE IF NOT EXISTS selneRix (id INTEGER UNIQUE,name TEXT, volume REAL DEFAULT 0,agent_quantity DOUBLE DEFAULT 0,"+
			   "qsp DOUBLE DEFAULT 0, calculated_containers INTEGER DEFAULT 0,requested_containers INTEGER DEFAULT 0,calculated_quantity REAL default 0,"+
			   "container_fill REAL default 0, nodes text default '',nozzle_nodes text default '',selector_valve_node Integer default -1, PRIMARY KEY(id AUTOINCREMENT));" +
			   "CREATE TABLE IF NOT EXISTS vikingRevitElements (StartNode INTEGER DEFAULT -1,EndNode INTEGER, ElementId LONG,Length DOUBLE,"	+
			   "LengthActualFeet DOUBLE,LengthActualString varchar(128), Diameter LONG, Direction LONG,Description varchar(128),PartNumber INTEGER  DEFAULT 0, VikingPartNumber TEXT DEFAULT '',SprayAngle INTEGER DEFAULT 0,SystemPart INTEGER DEFAULT 0,NozzleId INTEGER DEFAULT 0,RoomPart varchar(128),Discharge Double DEFAULT 0,X Double DEFAULT 0,Y Double DEFAULT 0, Z Double DEFAULT 0);" +
			   "CREATE TABLE IF NOT EXISTS vikingScreenshots (id INTEGER UNIQUE, name TEXT, image TEXT,selected_for_print integer default 0,PRIMARY KEY('id' AUTOINCREMENT));" +
			   "CREATE TABLE IF NOT EXISTS vikingStorage ( 'id' INTEGER,'racking_type' TEXT,'container_qty' INTEGER,'rows' INTEGER,'spacing' REAL, 'offset' REAL,'single_bank' INTEGER,'pressure_reducing_pipe_length' REAL,PRIMARY KEY('id') );";

		// Logged before the null check, so the start message appears even when no project is open.
		log.info(log.eApp.alter, "alter start");

		
		// Nothing to alter without an open project, so it returns before starting the stopwatch or
		// a transaction.
		if (table.dbProject == null) return;
		Stopwatch sw = new Stopwatch();
		sw.Start();
		// The transaction covers the CREATE batch and the column changes; it is committed only
		// after all of them have run.
		using (var transaction = table.dbProject.BeginTransaction())
		{
			
			using (SQLiteCommand command = new SQLiteCommand(table.dbProject))
			{
				// A failure in the CREATE batch is logged as fatal, and execution then carries on
				// to the column checks below.
				try
				{
					command.CommandText = sqlString;
					command.ExecuteNonQuery();
				}
				catch (Exception e)
				{
					log.fatal(log.eApp.alter, e.Message, true);
				}

				// The column list is read once, after the CREATE batch, so every check below works
				// on this one snapshot.
				var colNames = vListData.SqlUtils.columnNames("viking");
				// includeRefillAdapter is not part of the CREATE statement, so newly created
				// tables also get it from this line.
				if (!colNames.Contains("includeRefillAdapter")) vListData.SqlUtils.executeNonQueryProject("alter table viking add column includeRefillAdapter INTEGER default 0;", false);

				// The comparison ignores case because the CREATE statement spells the column
				// show140Ltanks. When it is missing, both tank columns are added together. When it
				// exists, the else branch sets 140 L tanks shown and 30 L tanks hidden on every
				// run.
				if (!colNames.Contains("show140LTanks", StringComparer.OrdinalIgnoreCase))
				{
					vListData.SqlUtils.executeNonQueryProject("alter table viking add column show140LTanks INTEGER default 1;" +
						"alter table viking add column show30LTanks INTEGER default 0;", false);
				}
				else { vListData.SqlUtils.executeNonQueryProject("update viking set show140LTanks=1;update viking set show30LTanks=0;", false) ; }

				// The check is exact-case, and bom_reserve alone decides whether all six columns
				// are added, so a file that has bom_reserve is assumed to have the other five as
				// well.
				if (!colNames.Contains("bom_reserve"))
				{
					vListData.SqlUtils.executeNonQueryProject("alter table viking add column bom_reserve INTEGER default 0;" +
																																		"alter table viking add column bom_detection_count INTEGER default 0;" +
																																		"alter table viking add column bom_detection_type INTEGER default 0;" +
																																		"alter table viking add column bom_detection_airflow INTEGER default 0;" +
																																		"alter table viking add column bom_detection_bells INTEGER default 0;" +
																																		"alter table viking add column cf_manifold INTEGER default 0;", false);

				}
				// get rid of this control.
				vListData.SqlUtils.executeNonQueryProject("update viking set bom_lockout_valve=0", false);
			}

			// Commits only after the CREATE batch and all the column work have finished.
			transaction.Commit();
		}
		sw.Stop();
		TimeSpan ts = sw.Elapsed;
		// ts.Seconds is only the seconds part of the time, and Milliseconds / 10 gives hundredths.
		// For example, 1.234 s logs as "01.23", and any whole minutes are not shown.
		log.info(log.eApp.alter, string.Format("alter took {0:00}.{1:00} seconds ", ts.Seconds, ts.Milliseconds / 10));
	}

}
