/*
 * Process-wide store for the open project: it keeps one object per report table plus the SQLite
 * connections that SqlUtils and utils query. openProject closes any previous connections, opens
 * the project file, makes it the single entry of the component connection list and then creates
 * the table objects through initProject. close releases the connections and nulls all three
 * connection properties, which the null checks in SqlUtils read as no open project.
 * VikingCorporateCheck decides whether an item with a given owner code may be edited.
 */
using BelsaVia;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;

namespace vCalcDataReports
{
    public static class table
    {
        public static ProjectInformation projectInformation { get; set; }
        public static Supply supply { get; set; }
        public static Results results { get; set; }
        public static DesignAreas designAreas { get; set; }
        public static DesignAreasInfo designAreasInfo { get; set; }
        public static Messages messages { get; set; }
        public static VikingScreenshots vikingScreenshots { get; set; }
        /// <summary>
        /// This is another name for vikingScreenshots: it returns the same object and has no setter
        /// of its own.
        /// </summary>
        public static VikingScreenshots zenvizoScreenshots => vikingScreenshots;
        public static Pipes pipes { get; set; }
        public static SimplePipes simplePipes { get; set; }
        public static NodeNames nodeNames { get; set; }
        public static Sprinklers sprinklers { get; set; }
        public static FixedFlows fixedFlows { get; set; }
        public static PRV prv { get; set; }
        public static AllPeakResults allPeakResults { get; set; }
        public static RevitPeakResults revitPeakResults { get; set; }
        public static ShiftPeakResults shiftPeakResults { get; set; }
        public static Sizes2 sizes { get; set; }
        public static Components components { get; set; }
        public static EQLCurve eqlCurve { get; set; }
        public static Curves curves { get; set; }
        public static FlexLengths flexLengths { get; set; }

        public static SQLiteConnection vCalcProjectSqlConnection { get; set; }
        /// <summary>
        /// SqlUtils.execute compares against this connection to skip a failure on it, and
        /// openProject does not assign it.
        /// </summary>
        public static SQLiteConnection vCalcUserComponentSqlConnection { get; set; }
        public static List<SQLiteConnection> vCalcComponentSqlConnections { get; set; }

        public static void open(string prjFilePath)
        {
            log.info(log.eApp.component, "open project");
            openProject(prjFilePath);
            log.info(log.eApp.component, "open finished");
        }
        public static void openProject(string prjFilePath)
        {
            // Reopening first closes the previous project so its connections are not left open.
            if (vCalcComponentSqlConnections != null) close();
            log.info(log.eApp.component, "Project DB open start:" + prjFilePath);
            try
            {
                vCalcProjectSqlConnection = new SQLiteConnection("Data Source=" + prjFilePath + ";" + "Version=3;");
                vCalcProjectSqlConnection.Open();
            }
            catch (Exception e)
            {
                // A failed open is only logged: the connection is still put in the list below and
                // initProject still runs.
                log.fatal(log.eApp.component, "Failed to open :" + prjFilePath + Environment.NewLine + e.Message);
            }
            log.info(log.eApp.component, "Project DB open done");
            // The project file is the only component connection here, so SqlUtils queries run
            // against it.
            vCalcComponentSqlConnections = new List<SQLiteConnection> { vCalcProjectSqlConnection };
            initProject();
        }
        public static void openComponent()
        {
        }
        internal static bool VikingCorporateCheck(string tableName, string owner, bool bQuiet = false)        {
            // Items with owner "V" or owner "C" are editable only when the configured current
            // owner has the same code; any other owner value, including null, passes. bQuiet
            // suppresses the message box, so callers can test without showing UI.
            if (owner == "V")
            {
                if (configNameSpace.configHA.CurrentOwner == "V") return true;
                if (!bQuiet)
                    MsgBox.Show(string.Format(ZenbeRel.res.Str("The Viking {0} can not be updated, only user items can be updated."), tableName), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return false;
            }
            if (owner == "C")
            {
                if (configNameSpace.configHA.CurrentOwner == "C") return true;
                if (!bQuiet)
                    MsgBox.Show(string.Format(ZenbeRel.res.Str("The corporate {0} can not be updated, only user items can be updated."), tableName), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return false;
            }

            return true;
        }


        public static void initComponents()
        {
        }

        public static void close()
        {
            log.info(log.eApp.component, "Viking DB close ");
            vCalcProjectSqlConnection?.Close();
            vCalcUserComponentSqlConnection?.Close();
            if (vCalcComponentSqlConnections != null)
                foreach (SQLiteConnection conn in vCalcComponentSqlConnections)
                    conn.Close();
            // Clears the provider's connection pools so that pooled handles to the file are
            // released as well.
            SQLiteConnection.ClearAllPools();
            // Nulling these makes the next openProject skip close and makes SqlUtils treat the
            // project as closed.
            vCalcUserComponentSqlConnection = null;
            vCalcProjectSqlConnection = null;
            vCalcComponentSqlConnections = null;
        }
        public static void initProject()
        {
            // The table objects are created once per process: when projectInformation already
            // exists the method returns, so reopening a project keeps the same instances.
            if (projectInformation != null) return;
            log.info(log.eApp.component, "Tables initialization start");
            // Each property is checked on its own, so one already set from outside is kept rather
            // than replaced.
            if (projectInformation == null) projectInformation = new ProjectInformation();
            if (supply == null) supply = new Supply();
            if (results == null) results = new Results();
            if (designAreas == null) designAreas = new DesignAreas();
            if (designAreasInfo == null) designAreasInfo = new DesignAreasInfo();
            if (pipes == null) pipes = new Pipes();
            if (simplePipes == null) simplePipes = new SimplePipes();
            if (nodeNames == null) nodeNames = new NodeNames();
            if (sprinklers == null) sprinklers = new Sprinklers();
            if (fixedFlows == null) fixedFlows = new FixedFlows();
            if (prv == null) prv = new PRV();
            if (allPeakResults == null) allPeakResults = new AllPeakResults();
            if (revitPeakResults == null) revitPeakResults = new RevitPeakResults();
            if (shiftPeakResults == null) shiftPeakResults = new ShiftPeakResults();
            if (sizes == null) sizes = new Sizes2();
            if (components == null) components = new Components();
            if (eqlCurve == null) eqlCurve = new EQLCurve();
            if (curves == null) curves = new Curves();
            if (flexLengths == null) flexLengths = new FlexLengths();
            if (vikingScreenshots == null) vikingScreenshots = new VikingScreenshots();
            if (messages == null) messages = new Messages();
            log.info(log.eApp.component, "Tables initialization finish");
        }
    }
}
