/*
 * Class: configNameSpace.configHA
 * Description: Static class for storing project configuration and user settings
 * 
 * This static class provides centralized access to:
 * - Registry-based user preferences
 * - Application paths and directories
 * - UI settings and display preferences
 * - Component market configuration
 * - Localization settings
 * 
 * Key features:
 * - Static registry key management
 * - Locale and market flexibility
 * - Default value handling
 */
using System;
using System.Collections.Generic;
using System.IO;
using BelsaVia;
using ZenbeRel;

namespace configNameSpace
{
    /// <summary>
    /// Holds vCalc settings as static members. Most members read or write a registry value under
    /// baseRegKey on every access, while the paths, lookup tables and ribbon text are fixed when
    /// the type first initializes. Static field initializers run in declaration order, so members
    /// that read title or vCalcProgramData are declared below them. Moving one above its source
    /// would build the path before title has its value.
    /// </summary>
    public static class configHA
    {
        /// <summary>
        /// This key is rebuilt on every access, so a change to title moves every registry-backed
        /// setting here to a different key. vCalcProgramData and the paths built from it do not
        /// follow, because they are evaluated only once.
        /// </summary>
        public static string baseRegKey => $"Software\\Viking\\{title}";
        public static string projectPath
        {
            // The fallback argument calls vCalcWorkFolder() before the registry read runs. So
            // every get creates the work folder if it is missing, even when a stored project path
            // exists.
            get => (string)Regkey.getKey(baseRegKey, "defaultProjectPath", vCalcWorkFolder());
            set => Regkey.setKey(baseRegKey, "defaultProjectPath", value);
        }

        public static string language
        {
            // Nothing is stored here; the getter and setter both go straight to res.Language, so
            // reads and writes through either name see the same value.
            get => res.Language;
            set => res.Language = value;
        }


        public static string title { get; internal set; } = "vCalc";

        /// <summary>
        /// Evaluated once at type initialization from the title of that moment. If
        /// configCommon.vikingProgramData is "&lt;root&gt;\", this is "&lt;root&gt;\vCalc\", so the
        /// root is expected to end with a backslash.
        /// </summary>
        public static string vCalcProgramData = $@"{configCommon.vikingProgramData}{title}\";
        
        /// <summary>
        /// Builds the tests or work subfolder of vCalcProgramData, creating it if needed. The
        /// result ends with a backslash so callers can append a file name directly; with isTesting
        /// true it ends in "vCalc\tests\".
        /// </summary>
        public static string vCalcWorkFolder(bool isTesting = false) {
            var result = $@"{vCalcProgramData}{(isTesting ? "tests\\" : "work\\")}";
            if (!Directory.Exists(result)) {
                Directory.CreateDirectory(result);
            }

            return result;
        }

        /// <summary>
        /// Folder that holds the master market database VikingComponentPath points at.
        /// </summary>
        public static string HAData = $@"{vCalcProgramData}data\";

        /// <summary>
        /// The stock listing folder sits beside the vCalc folder under the shared root, not inside
        /// it.
        /// </summary>
        private static string vikingProgramDataStockListing { get; set; } = $@"{configCommon.vikingProgramData}vList\";
        public static string vikingStockListingData => $@"{vikingProgramDataStockListing}data\";

        /// <summary>
        /// The file name follows the active market on each read; for EMEA it resolves to
        /// "components_emea.vdb" inside HAData.
        /// </summary>
        public static string VikingComponentPath => $"{HAData}{componentsMarketDb}.vdb";
        /// <summary>
        /// Produces a per-user writable copy of the market database. It makes sure the work folder
        /// exists, then copies the master .vdb there as a .db file, but only the first time. An
        /// existing copy is never overwritten, so later changes to the master do not reach it. If
        /// the master file is missing, File.Copy throws and no path is returned. For Americas the
        /// result ends in "work\components.db".
        /// </summary>
        public static string userComponentPath() {
            var filePath = $@"{vCalcProgramData}work\";
            if (!Directory.Exists(filePath)) {
                Directory.CreateDirectory(filePath);
            }

            filePath = $"{filePath}{componentsMarketDb}.db";
            if (!File.Exists(filePath)) {
                File.Copy(VikingComponentPath, filePath);
            }

            return filePath;
        }
        public static string UserComponentPath
        {
            // The registry value name is the market database name, so each market keeps its own
            // user path. userComponentPath is only called when no path is stored.
            get {
                var storedPath = (string)Regkey.getKey(baseRegKey, componentsMarketDb, "");
                return string.IsNullOrEmpty(storedPath) ? userComponentPath() : storedPath;
            }
            // Storing an empty string makes the getter fall back to the default copy again.
            set => Regkey.setKey(baseRegKey, componentsMarketDb, value);
        }

        /// <summary>
        /// Forwards to configCommon, so every user of that class shares this value.
        /// </summary>
        public static int massSystem { get => configCommon.massSystem; set => configCommon.massSystem = value; }

        /// <summary>
        /// Maps display names to market numbers, and the next dictionary is its inverse; the two
        /// must be edited together.
        /// </summary>
        public static Dictionary<string, int> dMarketComponent = new Dictionary<string, int> { { "Viking Americas", (int)eMarket.Americas }, { "Viking EMEA",  (int)eMarket.EMEA }};
        public static Dictionary<int, string> dMarketComponentName = new Dictionary<int, string> { { (int)eMarket.Americas, "Viking Americas" }, { (int)eMarket.EMEA, "Viking EMEA" } };
        /// <summary>
        /// Every market number must be a key in this and the next two dictionaries, or the
        /// properties just below throw KeyNotFoundException.
        /// </summary>
        public static Dictionary<int, string> dMarketComponentDb = new Dictionary<int, string> { { (int)eMarket.Americas, "components" }, { (int)eMarket.EMEA, "components_emea" } };
        /// <summary>
        /// For Americas the download name ("components2") differs from the local database name,
        /// while EMEA uses one name for both.
        /// </summary>
        public static Dictionary<int, string> dMarketComponentDbDownload = new Dictionary<int, string> { { (int)eMarket.Americas, "components2" }, { (int)eMarket.EMEA, "components_emea" } };
        public static Dictionary<int, string> dMarketComponentChanges = new Dictionary<int, string> { { (int)eMarket.Americas, "changes.txt" }, { (int)eMarket.EMEA, "changes_emea.txt" } };

        /// <summary>
        /// Re-indexed on every read, so switching MarketComponentDb changes all three names at
        /// once.
        /// </summary>
        public static string componentsMarketDb => dMarketComponentDb[MarketComponentDb];
        public static string componentsMarketDbDownload => dMarketComponentDbDownload[MarketComponentDb];
        public static string componentsChangesText => dMarketComponentChanges[MarketComponentDb];

        /// <summary>
        /// The market number lives in configCommon, not in this class's registry key, and is shared
        /// with code outside this class.
        /// </summary>
        public static int MarketComponentDb { get => configCommon.vCalcMarket; set => configCommon.vCalcMarket = value; }
        /// <summary>
        /// True only for market number 2; any other value, including numbers not in eMarket, counts
        /// as not EMEA.
        /// </summary>
        public static bool isEMEA { get => (MarketComponentDb == (int)eMarket.EMEA); }
        /// <summary>
        /// Kept as one registry string with an empty default; this class does not define how the
        /// string is split.
        /// </summary>
        public static string FavoriteComponents
        {
            get => (string)Regkey.getKey(baseRegKey, "favoriteComponents", "");
            set => Regkey.setKey(baseRegKey, "favoriteComponents", value);
        }

        public static string LastUsedComponents
        {
            get => (string)Regkey.getKey(baseRegKey, "lastUsedComponents", "");
            set => Regkey.setKey(baseRegKey, "lastUsedComponents", value);
        }
        public static int reverseInput
        {
            // The registry result is unboxed with (int), so the stored value must be an integer
            // for this and the other int settings below.
            get => (int)Regkey.getKey(baseRegKey, "reverseInput", 1);
            set => Regkey.setKey(baseRegKey, "reverseInput", value);
        }

        public static int AddEndItemsToTrace
        {
            get => (int)Regkey.getKey(baseRegKey, "AddEndItemsToTrace", 0);
            set => Regkey.setKey(baseRegKey, "AddEndItemsToTrace", value);
        }
        public static int AddThroughTeesToTrace
        {
            get => (int)Regkey.getKey(baseRegKey, "AddThroughTeesToTrace", 0);
            set => Regkey.setKey(baseRegKey, "AddThroughTeesToTrace", value);
        }

        public static string calcPopup
        {
            // Kept as the text "on" or another string rather than a bool.
            get => (string)Regkey.getKey(baseRegKey, "calcPopup", "on");
            set => Regkey.setKey(baseRegKey, "calcPopup", value);
        }

        public static int displayStyle
        {
            // Stores the enum's number, so renumbering DisplayStyle would change the meaning of
            // settings already saved.
            get => (int)Regkey.getKey(baseRegKey, "displayStyle", (int)DisplayStyle.Standard);
            set => Regkey.setKey(baseRegKey, "displayStyle", value);
        }
        public static string pipeDetails
        {
            get {
                // This value has no setter and is derived from displayStyle. It is "on" only for
                // ShowAllColumns (9); Standard (1), PipeStyle1 (2) and any unknown stored number
                // give "off".
                return (DisplayStyle)displayStyle != DisplayStyle.ShowAllColumns ? "off" : "on";
            }
        }
        public static int calculationIterations {
            get {
                return (int)Regkey.getKey(baseRegKey, "calculationIterations", 500);
            }
            set {
                Regkey.setKey(baseRegKey, "calculationIterations", value);
            }
        }
        public static string sprinklerPrefix
        {
            get => (string)Regkey.getKey(baseRegKey, "sprinklerPrefix", "S");
            set => Regkey.setKey(baseRegKey, "sprinklerPrefix", value);
        }

        public static string nodePrefix {
            get => (string)Regkey.getKey(baseRegKey, "nodePrefix", "N");
            set => Regkey.setKey(baseRegKey, "nodePrefix", value);
        }

        public static string fittingStandard {
            // The default is a fixed identifier string, used until the setter stores another one.
            get => (string)Regkey.getKey(baseRegKey, "fittingStandard", "7e180ae2-2af4-425f-b10c-452d1da60a65");
            set => Regkey.setKey(baseRegKey, "fittingStandard", value);
        }

        public static string showDockedPanel {
            // Uses a different Regkey helper that is given title instead of baseRegKey, with "Y"
            // as the default.
            get => (string)Regkey.getKeyLU("dockedPanel", "Y", title);
            set => Regkey.setKeyLU("dockedPanel", value, title);
        }


        /// <summary>
        /// Shared config folder directly under the common root. It is created if missing on every
        /// read of the two paths below, so just reading those paths can create it.
        /// </summary>
        private static string ConfigPath() {
            var configPath = $@"{configCommon.vikingProgramData}config\";
            if (!Directory.Exists(configPath)) {
                Directory.CreateDirectory(configPath);
            }

            return configPath;
        }

        public static string CompanyInfoFilePath => $@"{ConfigPath()}companyInfo.json";
        public static string vCalcReportOptions => $@"{ConfigPath()}vCalcReportOptions.json";

        internal static readonly string fittingCategoryGID = "fe7d6061-9cad-4701-a23e-2a02c0095642";


        public static string TID { get; set; } = "vCalc";
        public static string VHA { get; set; } = "vCalc";

        public static string vCalcSupply { get; set; } = $"VHA Supply";
        public static string nodeTag { get; set; } = $"VHA Supply";

        /// <summary>
        /// Localized once, during type initialization, so a later change to language does not
        /// change this text.
        /// </summary>
        internal static readonly string unassigned = res.Str("Unassigned");
        public static readonly string pairSeperator = "\n";
        public static readonly string qtyIdxSeperator = "\t";
        public static string CurrentOwner { get; set; } = "U";

        /// <summary>
        /// These call vCalcWorkFolder() during type initialization, so the first use of any
        /// configHA member creates the work folder. These paths then stay fixed even if title
        /// changes.
        /// </summary>
        internal static readonly string traceFilePath = $@"{vCalcWorkFolder()}trace.json";
        internal static readonly string nodesFilePath = $@"{vCalcWorkFolder()}nodes.json";
        /// <summary>
        /// Each Id is taken from DisplayStyle, so the chosen item's Id can be stored straight into
        /// displayStyle.
        /// </summary>
        public static readonly List<DisplayStyleItem> dDisplayStyle = new List<DisplayStyleItem>() {
            new DisplayStyleItem(){Id = (int)DisplayStyle.Standard, Name = "Standard", ToolTip = "Standard column layout"},
            new DisplayStyleItem(){Id = (int)DisplayStyle.PipeStyle1, Name = "Pipe style 1", ToolTip = "Show display order column in pipe tab" },
            new DisplayStyleItem(){Id = (int)DisplayStyle.ShowAllColumns, Name = "Show all columns", ToolTip = "Show additional columns in the pipe tab"},
        };

        /// <summary>
        /// The values are not contiguous and are saved to the registry, so existing numbers must
        /// not change.
        /// </summary>
        public enum DisplayStyle {
            Standard = 1,
            PipeStyle1 = 2,
            ShowAllColumns = 9,
        }

        /// <summary>
        /// These numbers are the keys of the market dictionaries and the values held in
        /// MarketComponentDb.
        /// </summary>
        public enum eMarket {
            Americas = 1,
            EMEA = 2,
        }

        public class DisplayStyleItem {
            public int Id { get; set; }
            public string Name { get; set; }
            public string ToolTip { get; set; }
            public DisplayStyleItem() {

            }
        }

        /// <summary>
        /// Keyed by ribbon command name. Labels that contain Environment.NewLine show as two lines
        /// on the button, and pngName gives the icon.
        /// </summary>
        public static Dictionary<string, ribbonInfo> vCalcItems = new Dictionary<string, ribbonInfo> {
            { "cmdV01_Open", new ribbonInfo() { shortName = @"Home", pngName = "V02_Project", toolTip = "Open an existing or start a new vCalc project."} },
            { "cmdV03_CreateSource", new ribbonInfo() { shortName = $@"  Set{Environment.NewLine}Supply", pngName = "V03_Source", toolTip = "Pick or insert a design supply"} },
            { "cmdV03_ViewSource",  new ribbonInfo() { shortName = $@" View{Environment.NewLine}Supply", pngName = "V03_ViewSource", toolTip = "View design supply"} },
            { "cmdV04_Trace", new ribbonInfo() { shortName = @"Trace Pipe", pngName = "V04_Trace", toolTip = "Trace pipe network"} },
            { "cmdV04_Calc", new ribbonInfo() {  shortName = @"Calc", pngName = "vCalcCalc", toolTip = "Run calculations"} },
            { "cmdv05_CreateDesignArea", new ribbonInfo() { shortName = $@"Design{Environment.NewLine}Area", pngName = "V05_Area", toolTip = "Create a new design area by selecting sprinklers."} },
            { "cmdv06_ViewDesignArea", new ribbonInfo() { shortName = $@"View Design{Environment.NewLine}Areas", pngName = "V05_AreaView", toolTip = "View design area that you previously created."} },
            { "cmd07_Mappings", new ribbonInfo() { shortName = $@"View map", pngName = "V07_Map", toolTip = "View and change Revit family to component mappings"} },
            { "cmd20_Results", new ribbonInfo() { shortName =$@"Results", pngName = "V10_Results", toolTip =$@"View calculation results"} },
            { "cmd60_fixedFlows", new ribbonInfo() { shortName = $@"Fixed{Environment.NewLine}Flows", pngName = "Fixed_Flow", toolTip = "Create fixed flows for calculations"} },
            { "cmd61_prv", new ribbonInfo() { shortName = @"PRV", pngName = "PressureReducingValve", toolTip = "Create fixed flows for calculations"} },
            { "cmd65_makeSignificant", new ribbonInfo() { shortName = $@"Set{Environment.NewLine}Significant", pngName = "AddSignificantPoint", toolTip = "Force specific nodes to become significant for simplified pipe section building."} },
            { "cmd66_removeSignificant", new ribbonInfo() { shortName = $@"Remove{Environment.NewLine}Significant", pngName = "RemoveSignificantPoint", toolTip = "Remove significant node override for specific elements."} },
            { "cmdv10_Calc", new ribbonInfo() { shortName = $@"Peak{Environment.NewLine}Calc", pngName = "V06_Calc1", toolTip = "Perform a peak calculation"} },
            { "cmdV50_ComMgr", new ribbonInfo() { shortName = $@"Component{Environment.NewLine}Manager", pngName = "V50_ComMgr", toolTip = "Use the Component Manager to create, delete and update components"} },
            { "cmdv90_OpenUI", new ribbonInfo() { shortName = $@"Open UI", pngName = "V90_OpenUI", toolTip = "Open full UI"} },
            { "cmdv120_ExtractGeometry", new ribbonInfo() { shortName = $@"Extract{Environment.NewLine}Geometry", pngName = "V120_ExtractGeometry", toolTip = "Extract Revit geometry for visibility in standalone viewer."} },
            { "cmdv95_Print", new ribbonInfo() { shortName = $@"Create{Environment.NewLine}Submittal", pngName = "v95Print_Icon", toolTip = $@"Create submittal" } },
            { "cmdv96_Schedule", new ribbonInfo() { shortName = $@"Hydraulic{Environment.NewLine} Placard", pngName = "V96_Schedule", toolTip = $@"Create Schedule" } },
            { "cmdv140_ShowReachablePipes", new ribbonInfo() { shortName = $@"Reachable{Environment.NewLine} Pipes", toolTip = "Show reachable pipes.", pngName = "ReachablePipes"} },
            { "cmdv150_Stop", new ribbonInfo() { shortName = $@"Add or {Environment.NewLine}Remove Stop", pngName = "AddStop", toolTip = "Add a stop"} },
            { "tag", new ribbonInfo() { shortName = $@"Tag nodes", pngName = "v92_Tag", toolTip = $@"Tag nodes and/or sprinklers"} },
            
        };

        /// <summary>
        /// Entries for the tag menu, in the same shape as vCalcItems; every entry uses the same
        /// icon.
        /// </summary>
        public static Dictionary<string, ribbonInfo> tagOptions = new Dictionary<string, ribbonInfo> {
            { "cmdTagNodes", new ribbonInfo() { shortName = $@"Tag all nodes in current view", toolTip = "Tag all nodes in the current view", pngName = "Tag_Icon"} },
            { "cmdTagSprinklers", new ribbonInfo() { shortName = $@"Tag all sprinklers in current view", toolTip = "Tag all sprinklers in the current view", pngName = "Tag_Icon"} },
            { "cmdTagSignificantNodes", new ribbonInfo() { shortName = $@"Tag simplified nodes in current view", toolTip = "Tag simplified nodes in the current view", pngName = "Tag_Icon"} },
            { "cmdTagFlowingNodes", new ribbonInfo() { shortName = $@"Tag flowing nodes in current view", toolTip = "Tag flowing nodes in the current view", pngName = "Tag_Icon"} },
            { "cmdTagFlowingSprinklers", new ribbonInfo() { shortName = $@"Tag flowing sprinklers in current view", toolTip = "Tag flowing sprinklers in the current view", pngName = "Tag_Icon"} },
            { "cmdTagPipes", new ribbonInfo() { shortName = $@"Tag all pipe diameters and lengths.", toolTip = "Tag all pipe diameters and lengths in the current view", pngName = "Tag_Icon"} },
            { "cmdTagFlowingPipes", new ribbonInfo() { shortName = $@"Tag flowing pipe diameters and lengths.", toolTip = "Tag flowing pipe diameters and lengths in the current view", pngName = "Tag_Icon"} },
            { "cmdRemoveTags", new ribbonInfo() { shortName = $@"Remove all tags in current view", toolTip = "Remove node and sprinkler tags from the current view", pngName = "Tag_Icon"} },
            { "cmdRemoveOrphanedTags", new ribbonInfo() { shortName = $@"Remove orphaned tags in current view", toolTip = "Remove node and sprinkler tags from the current view", pngName = "Tag_Icon"} },
        };
    }
}
