/*
 * Provides the command entry points vList calls when it runs as a desktop application. tracePipe
 * saves the project, marks its source as "vList_Revit" and loads trace paths from a JSON file into
 * Interface.paths. setNewProjectInformation fills the project's listing fields, and processStop
 * deletes a stop from the stops table. The other commands have empty bodies or return 0. RevitInfo
 * and revitInfo report a desktop context and answer path and GUID queries with "desktop".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Microsoft.Win32;

using RevitTraceInterface;

using config = configNameSpace.config_vList;

using vList;

namespace RevitCmdNameSpace
{
    /// <summary>
    /// This class handles the commands from vList.
    /// </summary>
    static class vListCommands
    {
        /// <summary>
        /// This deserializes the paths of the trace from the json file.
        /// </summary>
        /// <param name="path">This is the path of the json file.</param>
        public static void tracePipe(Boolean isSupply, string path)
        {
            //just in case.
            vList.helpers.fileManager.saveProject();
            // The source tag is set before the try, so it stays set even when reading the trace
            // file fails.
            vListData.table.project.ProjectSource = "vList_Revit";

            // A missing file or malformed JSON is shown in an information message box instead of
            // being thrown. Interface.paths is assigned only after both the read and the
            // deserialization succeed, so on failure it keeps its earlier value. The JSON object's
            // keys must parse as long values.
            try
            {
                //this sets Interface.paths to the result of the deserialization
                Interface.paths =
                    Newtonsoft.Json.JsonConvert
                        .DeserializeObject<Dictionary<long, InterfacePaths>>(File.ReadAllText(path));

            }
            catch (Exception ex)
            {
                BelsaVia.MsgBox.Show(ex.Message, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            }
        }
        internal static void processTrace(Object para)
        {

        }
        internal static void SetSupply()
        {

        }

        public static void setNewProjectInformation()
        {
            // The user name comes from the common config and QuotedBy comes from the
            // vList-specific config alias.
            vListData.table.project.ListedBy = configNameSpace.configCommon.userName;
            vListData.table.project.QuotedBy = config.QuotedBy;
            // The date is stored as text in the current culture's short date format, so its layout
            // depends on the machine's culture settings.
            vListData.table.project.ProjectDate = DateTime.Now.ToShortDateString();
        }
        public static object showMe(long itemId, Object para)
        {
            return 0;
        }

        internal static void colorElements(List<long> v, int r = -1, int g = -1, int b = -1)
        {

        }

        internal static void clearElements(Object para)
        {

        }

        internal static int checkThreeDLocked()
        {
            return 0;
        }

        internal static void tagLine(Object para)
        {

        }

        internal static void changeNodeName(Object para)
        {

        }

        internal static void clearElementsCreateTags(Object status, Object trace)
        {

        }

        internal static void goToDockedPanel(Object p1, Object p2)
        {

        }

        internal static void processStop(long v)
        {
            // The argument is passed unchanged as the key of the stop to delete.
            vListData.table.stops.delete(v);
        }

        internal static void RefreshTags()
        {

        }
    }

    /// <summary>
    /// Describes the host as a desktop application: the static isDesktop flag is true and isRevit
    /// is false. The application objects are held as plain Object fields.
    /// </summary>
    public class RevitInfo
    {
        public Object uiapp;
        public Object uidoc;
        public Object doc;

        public static bool isDesktop = true;
        public static bool isRevit = false;
        public string getProjectPath()
        {
            return "desktop";
        }
    }

    public class revitInfo
    {
        public bool addInManager { get; set; }
        public MainWindow designManagerWindow { get; set; }
        /// <summary>
        /// Returns a fixed text in place of a real identifier.
        /// </summary>
        public string getRevitGuid()
        {
            return "desktop";
        }

        public string getProjectPath()
        {
            return "desktop";
        }


        /// <summary>
        /// Get-only and always true.
        /// </summary>
        public Boolean isDesktop { get; } = true;
    }
}
