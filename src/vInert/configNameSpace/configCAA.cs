/*
 * Static configuration for vInert. Every file path is built from a program-data folder, and the
 * work folder is created on demand. It also provides language access through the resource manager
 * and a docked-panel setting read and written through Regkey with titleCAA as the last argument.
 * It lists nozzle part numbers and container family names. The static constructor runs after all
 * field and property initializers: it sets the trace path, which creates the work folder, and
 * fills the ribbon and tag-option dictionaries.
 */
using BelsaVia;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;
using System.Linq;
namespace configNameSpace
{
    public static class configCAA
    {
        /// <summary>
        /// Set once in the static constructor to the work folder plus "trace.json". Because it
        /// calls vikingDesignManagerWork, first use of this class creates the work folder.
        /// </summary>
        internal static readonly string traceFilePath;

        /// <summary>
        /// Root of every path below, built from configCommon.vikingProgramData with "vInert\\"
        /// appended.
        /// </summary>
        private static string vikingProgramDataDesignManager { get; set; } = configCommon.vikingProgramData + "vInert\\";

        public static string language
        {
            get
            {
                return ZenbeRel.res.Language;
            }
            set
            {
                ZenbeRel.res.Language = value;
            }
        }
        public static string vikingProductsDB
        {
            get
            {
                return vikingProgramDataDesignManager + "data\\caa_products.vdb";
            }
        }
        public static string showDockedPanel
        {
            get
            {
                // Falls back to "Y" through the default argument passed to getKeyLU; the value is
                // cast to string.
                return (string)BelsaVia.Regkey.getKeyLU("dockedPanel", "Y", titleCAA);
            }
            set
            {
                BelsaVia.Regkey.setKeyLU("dockedPanel", value, titleCAA);
            }
        }

        /// <summary>
        /// Copied from titleCAA in the static constructor; titleCAA's initializer has already run
        /// by then, so this is "vInert".
        /// </summary>
        internal static readonly string RibbonName;

        /// <summary>
        /// Keys are command ids. Some short names embed Environment.NewLine to split the button
        /// label over two lines.
        /// </summary>
        public static Dictionary<string, ribbonInfo> ribbonItems;
        public static Dictionary<string, ribbonInfo> tagOptions;

        // MX200
        public static List<long> validMX200Nozzles180 = new List<long> { 889036, 889040, 889044 };
        public static List<long> validMX200Nozzles360 = new List<long> { 889037, 889041, 889045 };

        // MX1230
        public static List<long> validMX1230Nozzles180 = new List<long> { 889061, 889062, 889063, 889064 };
        public static List<long> validMX1230Nozzles360 = new List<long> { 889069, 889070, 889071, 889073 };

        /// <summary>
        /// Static field initializers run in textual order, so the two MX1230 lists above must be
        /// declared before this line; otherwise Concat would receive null and throw.
        /// </summary>
        public static List<long> validMX1230Nozzles = validMX1230Nozzles180.Concat(validMX1230Nozzles360).ToList();

        // All Valid CAA nozzles
        public static List<long> ValidNozzles = validMX1230Nozzles.ToList();

        /// <summary>
        /// ToList copies, so this and validNozzles360 can be changed without affecting the MX1230
        /// lists. Neither includes the MX200 part numbers.
        /// </summary>
        public static List<long> validNozzles180 = validMX1230Nozzles180.ToList();

        public static List<long> validNozzles360 = validMX1230Nozzles360.ToList();

        public static string OBNENIA2x1Cabinet { get; set; } = "OBNENIA 2x1 Cabinet";
        public static string OBNENIA2x1CabinetEx { get; set; } = "OBNENIA 2x1 Cabinet external tank";
 
        static configCAA()
        {
            // Field initializers have already run, so vikingProgramDataDesignManager is set before
            // vikingDesignManagerWork uses it.
            traceFilePath = vikingDesignManagerWork() + "trace.json";

            RibbonName = titleCAA;

            ribbonItems = new Dictionary<string, ribbonInfo>
            {
                { "cmd00_Home", new ribbonInfo { shortName="Home", pngName="V02_Project", toolTip="Open an existing or start a new vInert design" } },
                { "cmd15_SelectAgent", new ribbonInfo { shortName="Configure"+System.Environment.NewLine+" System", pngName="caaConfig_Icon", toolTip = "Configure System"} },
                { "cmd20_Volume", new ribbonInfo { shortName="Volume", pngName="caaVolume_Icon", toolTip="Select room or space to protect" } },
                { "cmd30_PlaceContainer", new ribbonInfo { shortName="Supply", pngName="caaContainer_Icon", toolTip="Place manifold or container" } },
                { "cmd35_NozzleEstimate", new ribbonInfo { shortName="Estimate"+System.Environment.NewLine+"Nozzles", pngName="caaNozzleEstimate", toolTip="Based on the agent quantity, estimate the number of nozzles the system will minimally need" } },
                { "cmd40_Trace", new ribbonInfo { shortName="Trace", pngName="caaImport_Icon", toolTip="Trace pipe network" } },
                { "cmd50_Calc", new ribbonInfo { shortName="Calc", pngName="caaDesignCalc_Icon", toolTip="Calculate" } },
                { "cmd70_OpenUi", new ribbonInfo { shortName="Open UI", pngName="V90_OpenUI", toolTip="Open full UI" } },
                { "cmd80_SupplyLayoutGenerator", new ribbonInfo { shortName="Storage"+System.Environment.NewLine+"Generator", pngName="caaSupply_Layout_Generator_Icon", toolTip="Generate a layout of tanks and racks" } },
                { "cmdv95_Print", new ribbonInfo { shortName="Create"+System.Environment.NewLine+"Submittal", pngName="v95Print_Icon", toolTip="Create submittal" } },
                { "cmdv96_Schedule", new ribbonInfo { shortName="Create"+System.Environment.NewLine+" Schedule", pngName="caaSchedule", toolTip="Create Schedule"} },
                { "cmdtag", new ribbonInfo { shortName="Tag nodes", pngName="v92_Tag", toolTip="Tag nodes and/or nozzles" } },

            };
            // Secondary tag commands, all sharing the "Tag_Icon" image.
            tagOptions = new Dictionary<string, ribbonInfo>
            {
                { "cmdTagNodes", new ribbonInfo { shortName="Tag all nodes in current view", toolTip="Tag all nodes in the current view", pngName="Tag_Icon" } },
                { "cmdTagSprinklers", new ribbonInfo { shortName="Tag all sprinklers in current view", toolTip="Tag all sprinklers in the current view", pngName="Tag_Icon" } },
                { "cmdTagSignificantNodes", new ribbonInfo { shortName="Tag simplified nodes in current view", toolTip="Tag simplified nodes in the current view", pngName="Tag_Icon" } },
                { "cmdTagFlowingNodes", new ribbonInfo { shortName="Tag flowing nodes in current view", toolTip="Tag flowing nodes in the current view", pngName="Tag_Icon" } },
                { "cmdTagFlowingSprinklers", new ribbonInfo { shortName="Tag flowing sprinklers in current view", toolTip="Tag flowing sprinklers in the current view", pngName="Tag_Icon" } },
                { "cmdRemoveTags", new ribbonInfo { shortName="Remove all tags in current view", toolTip="Remove node and sprinkler tags from the current view", pngName="Tag_Icon" } },
                { "cmdRemoveOrphanedTags", new ribbonInfo { shortName="Remove orphaned tags in current view", toolTip="Remove node and sprinkler tags from the current view", pngName="Tag_Icon" } },
            };
 
        }
        /// <summary>
        /// The setter is internal, so only this assembly can rename the title.
        /// </summary>
        public static string titleCAA { get; internal set; } = "vInert";

        public static string TID { get; set; } = "vInert";


        public static string vikingDesignManagerTemplates
        {
            get
            {
                return vikingProgramDataDesignManager + "templates\\";
            }
        }
        public static string vikingClassB
        {
            get
            {
                return vikingProgramDataDesignManager + "data\\classb.csv";
            }
        }
        /// <summary>
        /// Creates the folder whenever it is missing, on every call; the returned path ends with a
        /// backslash, so callers can append a file name.
        /// </summary>
        public static string vikingDesignManagerWork()
        {
            string ret = vikingProgramDataDesignManager + "work\\";
            if (!Directory.Exists(ret))
            {
                Directory.CreateDirectory(ret);
            }
            return ret;
        }

        /// <summary>
        /// Keys are one-letter codes mapped to container family names.
        /// </summary>
        public static Dictionary<string, string> containerFamilies = new Dictionary<string, string>
        {
            { "S", "OBNENIA Cylinder Swivel"  },
            { "H", "OBNENIA Cylinder Horizontal"  },
            { "N", "OBNENIA Cylinder Vertical"  },
            { "V", "OBNENIA Cylinder Vertical with check valve"  },
        };
    }
}
