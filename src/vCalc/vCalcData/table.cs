/*
 * Holds the program's database state in static members: an SQLite connection to a project file,
 * one to the user component file, a list holding the open connections, and one shared instance of
 * each table wrapper. open runs the merge step on the project file. It then opens the project
 * connection and creates the project table objects, and finally opens the component connection and
 * creates and reads the component table objects. The query and read helpers run raw SQL on the
 * current connections, so the matching open call must have run first. close drops every connection
 * but leaves the table objects in place.
 */
using System;

namespace vCalcData
{
    using System.Collections.Generic;
    using System.Data.SQLite;
    using System.Windows.Forms;

    using configNameSpace;

    using BelsaVia;

    using ZenbeRel;


    public static class table
    {
        /// <summary>
        /// Project table objects; initProject creates them only on its first effective call and
        /// close never resets them, so they persist across reopened files.
        /// </summary>
        public static ProjectInformation? projectInformation { get; set; }
        public static Supply? supply { get; set; }
        public static Results? results { get; set; }
        public static NodeNames? nodeNames { get; set; }
        public static Pipes? pipes { get; set; }
        public static SimplePipes? simplePipes { get; set; }
        public static VikingStopElements? vikingStopElements { get; set; }
        public static BulkPipes? bulkPipes { get; set; }
        public static DesignAreas? designAreas { get; set; }
        public static DesignAreasInfo? designAreasInfo { get; set; }
        public static FixedFlows? fixedFlows { get; set; }
        public static PRV? prv { get; set; }
        public static Sprinklers? sprinklers { get; set; }
        public static VikingRevitElements? vikingRevitElements { get; set; }
        public static VikingScreenshots? vikingScreenshots { get; set; }
        public static VikingRevitGeometry? vikingRevitGeometry { get; set; }
        public static VikingTagInformation? vikingTagInformation { get; set; }
        public static AllPeakResults? allPeakResults { get; set; }
        public static RevitPeakResults? revitPeakResults { get; set; }
        public static ShiftPeakResults? shiftPeakResults { get; set; }
        /// <summary>
        /// Component table objects created by initComponents; when the component connection is
        /// already open, only sizes and components are read again.
        /// </summary>
        public static Sizes2? sizes { get; set; }
        public static FlexLengths? flexLengths { get; set; }
        public static Category? category { get; set; }
        public static CategoryMember? categoryMember { get; set; }
        public static Components? components { get; set; }
        public static EQLCurve? eqlCurve { get; set; }
        public static Curves? curves { get; set; }
        public static Map? map { get; set; }
        public static Mappings? mappings { get; set; }
        public static Tags? tags { get; set; }
        public static PeakedResults? peakedResults { get; set; }
        public static Messages? messages { get; set; }
        /// <summary>
        /// close sets these to null, and the helpers below hand them straight to SQLiteCommand, so
        /// they depend on an earlier open.
        /// </summary>
        public static SQLiteConnection? vCalcProjectSqlConnection { get; set; }
        public static SQLiteConnection? vCalcUserComponentSqlConnection { get; set; }
        /// <summary>
        /// After openProject and then openComponent, the project connection is the first item and
        /// the user component connection the second.
        /// </summary>
        public static List<SQLiteConnection>? vCalcComponentSqlConnections { get; set; }

        /// <summary>
        /// Connections are closed before the merge runs and again after it, then the project
        /// database is opened before the component database.
        /// </summary>
        public static void open(string prjFilePath)
        {
            log.info(log.eApp.VCALCDATA, "open start");
            close();

            // The first argument is true only when massSystem is 1, and it is set before the merge
            // step runs.
            ConvertMetricImperial.setImperialMetric(configNameSpace.configHA.massSystem == 1, false);

            int mergeResult = vMerge.MergeMain.process(prjFilePath);
            // A nonzero merge result returns with every connection already closed, so nothing is
            // reopened and the table objects keep their old contents.
            if (mergeResult != 0)
            {
                log.info(log.eApp.VMERGE, "table open merge process exited with errors");
                return;
            }

            close();

            log.info(log.eApp.VCALCDATA, "open project");
            openProject(prjFilePath);

            log.info(log.eApp.VCALCDATA, "open component");
            // false skips merging the user component file; only the project file was merged above.
            openComponent(false);

            log.info(log.eApp.VCALCDATA, "open finished");
        }

        public static void openProject(string prjFilePath)
        {
            // A list left from an earlier open triggers a full close, which also drops the user
            // component connection.
            if (vCalcComponentSqlConnections != null)
            {
                close();
            }

            log.info(log.eApp.VCALCDATA, "Project DB open start:" + prjFilePath);
            try
            {
                vCalcProjectSqlConnection = new SQLiteConnection("Data Source=" + prjFilePath + ";Version=3;");
                vCalcProjectSqlConnection.Open();
            }
            catch (Exception e)
            {
                // On failure the path and exception message go to log.fatal, and the method then
                // carries on to build the list and init the tables.
                log.fatal(log.eApp.VCALCDATA, "Failed to open :" + prjFilePath + Environment.NewLine + e.Message, true);
            }

            log.info(log.eApp.VCALCDATA, "Project DB open done");

            // A new list replaces any old one and holds only the project connection until
            // openComponent adds the user connection.
            vCalcComponentSqlConnections = new List<SQLiteConnection> { vCalcProjectSqlConnection };

            initProject();
        }

        public static void openComponent(bool merge)
        {
            // With merge true the user component file goes through the same unit setting and merge
            // step that open applies to the project file. A nonzero result returns before any
            // connection is opened.
            if (merge)
            {
                ConvertMetricImperial.setImperialMetric(configNameSpace.configHA.massSystem == 1, false);
                int mergeResult = vMerge.MergeMain.process(configNameSpace.configHA.UserComponentPath);
                if (mergeResult != 0)
                {
                    log.info(log.eApp.VMERGE, "table open merge process exited with errors");
                    return;
                }
            }
            openComponent();
        }

        private static void openComponent()
        {
            // An existing connection is reused: only sizes and components are re-read, not
            // flexLengths or categoryMember.
            if (vCalcUserComponentSqlConnection != null)
            {
                log.info(log.eApp.VCALCDATA, "Viking DB open openComponent already open.");
                sizes.read();
                components.read();
                return;
            }
            log.info(log.eApp.VCALCDATA, "Viking DB open openComponent");
            try
            {
                vCalcUserComponentSqlConnection = new SQLiteConnection("Data Source=" + configHA.UserComponentPath + ";Version=3;");
                vCalcUserComponentSqlConnection.Open();
            }
            catch (Exception e)
            {
                log.fatal(log.eApp.VCALCDATA, "Failed to open:" + configHA.UserComponentPath + Environment.NewLine + e.Message, true);
            }

            log.info(log.eApp.VCALCDATA, "Viking DB open openComponent done");

            // The list is created here if openProject has not run, in which case the user
            // connection is its only item.
            vCalcComponentSqlConnections ??= new List<SQLiteConnection>();
            vCalcComponentSqlConnections.Add(vCalcUserComponentSqlConnection);
            initComponents();
        }

        /// <summary>
        /// Owner codes "V" and "C" pass only when configHA.CurrentOwner holds the same code; any
        /// other owner value, including null, returns true. Example: owner "C" with CurrentOwner
        /// "V" returns false and, unless bQuiet is true, shows the corporate message followed by
        /// tableName.
        /// </summary>
        internal static bool VikingCorporateCheck(string tableName, string owner,bool bQuiet=false)
        {
            if (owner == "V")
            {
                if (configHA.CurrentOwner == "V")
                {
                    return true;
                }

                if (!bQuiet)
                {
                    MsgBox.Show(res.Str("The Viking item cannot be updated; only user items can be updated. Item: ")+tableName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                return false;
            }

            if (owner == "C")
            {
                if (configHA.CurrentOwner == "C")
                {
                    return true;
                }

                if (!bQuiet)
                {
                    MsgBox.Show(res.Str("The corporate item cannot be updated; only user items can be updated. Item: ")+tableName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                return false;
            }

            return true;
        }

        /// <summary>
        /// Creates only the component objects that are still null, so repeated calls keep the same
        /// instances; category, eqlCurve, curves and map are created but not read here.
        /// </summary>
        public static void initComponents()
        {
            sizes ??= new Sizes2();
            flexLengths ??= new FlexLengths();
            category ??= new Category();
            categoryMember ??= new CategoryMember();
            components ??= new Components();
            eqlCurve ??= new EQLCurve();
            curves ??= new Curves();
            map ??= new Map();

            sizes.read();
            flexLengths.read();
            components.read();
            categoryMember.read();
        }

        /// <summary>
        /// After a full open, both named connections are also items of the list, so the loop
        /// reaches them again.
        /// </summary>
        public static void close()
        {
            log.info(log.eApp.VCALCDATA, "Viking DB close ");
            vCalcProjectSqlConnection?.Close();
            vCalcUserComponentSqlConnection?.Close();

            if (vCalcComponentSqlConnections != null)
            {
                foreach (SQLiteConnection item in vCalcComponentSqlConnections)
                {
                    item.Close();
                }
            }

            // Empties the SQLite connection pools, then nulls all three references so the open
            // methods start from nothing.
            SQLiteConnection.ClearAllPools();
            vCalcUserComponentSqlConnection = null;
            vCalcProjectSqlConnection = null;
            vCalcComponentSqlConnections = null;
        }

        public static void initProject()
        {

            // projectInformation serves as the marker that the project objects already exist; once
            // it is set, later calls do nothing.
            if (projectInformation != null)
            {
                return;
            }

            log.info(log.eApp.VCALCDATA, "Tables initialization start");

            vikingStopElements ??= new VikingStopElements();
            vikingRevitElements ??= new VikingRevitElements();
            vikingTagInformation ??= new VikingTagInformation();
            vikingRevitGeometry ??= new VikingRevitGeometry();
            vikingScreenshots ??= new VikingScreenshots();
            allPeakResults ??= new AllPeakResults();
            shiftPeakResults ??= new ShiftPeakResults();
            revitPeakResults ??= new RevitPeakResults();
            nodeNames ??= new NodeNames();
            projectInformation ??= new ProjectInformation();
            supply ??= new Supply();
            results ??= new Results();
            designAreas ??= new DesignAreas();
            designAreasInfo ??= new DesignAreasInfo();
            fixedFlows ??= new FixedFlows();
            prv ??= new PRV();
            pipes ??= new Pipes();
            simplePipes ??= new SimplePipes();
            bulkPipes ??= new BulkPipes();
            sprinklers ??= new Sprinklers();
            mappings ??= new Mappings();
            tags ??= new Tags();
            peakedResults ??= new PeakedResults();
            messages ??= new Messages();
  
            log.info(log.eApp.VCALCDATA, "Tables initialization finish");
        }

        /// <summary>
        /// SQLite tracks last_insert_rowid per connection, so this reports only the latest insert
        /// made through the user component connection, and 0 if none was made on it.
        /// </summary>
        public static long lastInsertedId()
        {
            long rowId = 0;
            using (SQLiteCommand cmd = new(vCalcUserComponentSqlConnection))
            {
                cmd.CommandText = "SELECT last_insert_rowid()";
                rowId = (long)cmd.ExecuteScalar();
            }

            return rowId;
        }

        /// <summary>
        /// Same query on the project connection; ids from inserts on the component connection never
        /// show up here.
        /// </summary>
        public static long lastInsertedProjectId()
        {
            long rowId = 0;
            using (SQLiteCommand cmd = new(vCalcProjectSqlConnection))
            {
                cmd.CommandText = "SELECT last_insert_rowid()";
                rowId = (long)cmd.ExecuteScalar();
            }

            return rowId;
        }

        /// <summary>
        /// Runs a statement that returns no rows; any exception is logged together with the SQL
        /// text and becomes false, while success returns true.
        /// </summary>
        public static bool projectDbQuery(string sql)
        {
            using (SQLiteCommand cmd = new(vCalcProjectSqlConnection))
            {
                try
                {
                    cmd.CommandText = sql;
                    cmd.ExecuteNonQuery();
                }
                catch (Exception e)
                {
                    log.warn(log.eApp.VCALCDATA, "projectDbQuery sql= " + sql + " error:" + e.Message);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Component-file counterpart of projectDbQuery, with the same true/false result.
        /// </summary>
        public static bool componentsDbQuery(String sql)
        {
            using (SQLiteCommand cmd = new(vCalcUserComponentSqlConnection))
            {
                try
                {
                    cmd.CommandText = sql;
                    cmd.ExecuteNonQuery();
                }
                catch (Exception e)
                {
                    log.warn(log.eApp.VCALCDATA, "componentsDbQuery sql= " + sql + " error:" + e.Message);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Loads the whole result set into a DataTable and returns null on any error; ignoreErrors
        /// only suppresses the warning log.
        /// </summary>
        public static System.Data.DataTable? projectDbRead(string sql, bool ignoreErrors = false)
        {
            System.Data.DataTable resultsTable = new();
            using (SQLiteCommand cmd = new(vCalcProjectSqlConnection))
            {
                try
                {
                    cmd.CommandText = sql;
                    resultsTable.Load(cmd.ExecuteReader());
                }
                catch (Exception e)
                {
                    if (ignoreErrors)
                    {
                        return null;
                    }

                    log.warn(log.eApp.VCALCDATA, "projectDbRead sql= " + sql + " error:" + e.Message);
                    return null;
                }
            }

            return resultsTable;
        }

        /// <summary>
        /// Unlike projectDbRead this never returns null: an error is only logged and the same
        /// DataTable is returned, so a failed query can look like an empty result.
        /// </summary>
        public static System.Data.DataTable componentDbRead(string sql)
        {
            System.Data.DataTable resultsTable = new();
            using (SQLiteCommand cmd = new(vCalcUserComponentSqlConnection))
            {
                try
                {
                    cmd.CommandText = sql;
                    resultsTable.Load(cmd.ExecuteReader());
                }
                catch (Exception e)
                {
                    log.warn(log.eApp.VCALCDATA, "componentDbRead sql= " + sql + " error:" + e.Message);
                }
            }

            return resultsTable;
        }
    }
}
