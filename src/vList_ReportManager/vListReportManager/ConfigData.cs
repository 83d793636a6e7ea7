/*
 * Keeps vList user settings in the registry through BelsaVia.Regkey and builds the program-data
 * folders the app works from. ConfigData.write persists one value and raises configChangedEvent.
 * config_vList exposes each setting as a static property whose getter reads with a default and
 * whose setter writes back, many of them raising configurationChangedEvent with the setting name.
 * Path members create missing directories when read, and userComponentPath copies the shipped
 * component database into the work folder when no user copy exists yet. Market lookups go through
 * dictionaries keyed by a market index, which MarketComponentDb returns as 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BelsaVia;
using configNameSpace;

namespace vListReportManager
{
    public class ConfigData
    {
        /// <summary>
        /// write invokes this with the registry value name as actionName and the new value's
        /// ToString form as id.
        /// </summary>
        public delegate void configChangedEventDelegate(string actionName, string id);
        /// <summary>
        /// Computed once when ConfigData's statics initialise, so a later change to
        /// config_vList.title does not change this path.
        /// </summary>
        static readonly string baseRegKeyDefaults = $"{config_vList.baseRegKey}\\defaults";
        public static event configChangedEventDelegate configChangedEvent;

        /// <summary>
        /// oldVal and value are typed object, so != compares references: a boxed number or a
        /// separately built string counts as changed even when equal and is rewritten. A null value
        /// is never written and raises no event.
        /// </summary>
        public static void write(string regKey, string key, object value)
        {
            var oldVal = BelsaVia.Regkey.getKey(regKey, key, null);
            if (oldVal != value || oldVal == null)
            {
                if (value != null)
                {
                    BelsaVia.Regkey.setKey(regKey, key, value);
                    // Fires only after setKey; for example write(baseRegKey, "Market", 0) raises
                    // ("Market", "0").
                    configChangedEvent?.Invoke(key, value.ToString());
                }
            }
        }
    }

    /// <summary>
    /// Settings live in two stores: values under baseRegKey, optionally its \\configuration subkey,
    /// through getKey/setKey, and values reached through getKeyLU/setKeyLU with title as the last
    /// argument.
    /// </summary>
    public static class config_vList
    {
        public delegate void configurationChangedEventDelegate(string config);
        public enum eMarket { Viking}
        public static string title { get; internal set; } = "vList";
        public static string TID { get; set; } = "vList";

        /// <summary>
        /// Rebuilt from title on every read, so with the default title this is
        /// "Software\\Viking\\vList", and changing title moves every baseRegKey setting.
        /// </summary>
        public static string baseRegKey { get { return "Software\\Viking\\" + title; } }



        /// <summary>
        /// The concatenation adds no separator, so configCommon.vikingProgramData is expected to
        /// end with one.
        /// </summary>
        private static string vikingProgramDataStockListing { get; set; } = configCommon.vikingProgramData + "vList\\";
        /// <summary>
        /// Static initialisers run in declaration order, so the root above is set before this line
        /// calls vikingStocklistingWork. That call also creates the work folder the first time the
        /// class is touched. Moving this line above the root would build the path from a null root.
        /// </summary>
        internal static readonly string traceFilePath = vikingStocklistingWork() + "trace.json";
        internal static readonly string SupplyNetJsonPath = @"C:\work\DS-REVIT\Viking_vList\vList\data\vdb\output\";
        internal static readonly string trackingId = "vList";

        public static readonly string pairSeperator = "\n";
        public static readonly string qtyIdxSeperator = "\t";

        public static string projectPath
        {
            get
            {
                // Defaults to the work folder, so reading this property creates that folder. The
                // empty last argument reads from baseRegKey itself rather than the \\configuration
                // subkey used below.
                return (string)BelsaVia.Regkey.getKey(baseRegKey, "defaultProjectPath", vikingStocklistingWork(), "");
            }
            set { BelsaVia.Regkey.setKey(baseRegKey, "defaultProjectPath", value); }
        }

        /// <summary>
        /// Name-to-index map, paired with the reverse map below. Index 0 matches eMarket.Viking,
        /// which is why code casts freely between the enum and the int.
        /// </summary>
        public static Dictionary<string, int> dMarketComponent = new Dictionary<string, int> {
            {"Viking",0}
        };

        public static Dictionary<int, string> dMarketComponentName = new Dictionary<int, string> {
            {0,"Viking"}
        };

        /// <summary>
        /// Both this map and the download map give "viking_parts" for index 0. componentsMarketDb
        /// and userComponentPath index this one.
        /// </summary>
        public static Dictionary<int, string> dMarketComponentDb = new Dictionary<int, string> {
            {0,  "viking_parts"}
        };
        public static Dictionary<int, string> dMarketComponentDbDownload = new Dictionary<int, string> {
            {0,  "viking_parts"}
        };




        public static string componentsMarketDb
        {
            get => dMarketComponentDb[MarketComponentDb];
        }

        public static int MarketComponentDb
        {
            // The getter returns 0 whatever the setter stored under "Market", so
            // componentsMarketDb always resolves to "viking_parts".
            get => 0;
            set { ConfigData.write(baseRegKey, "Market", value); }
        }

        public static string showDockedPanel
        {
            get => (string)BelsaVia.Regkey.getKeyLU("dockedPanel", "Y", title);
            set { BelsaVia.Regkey.setKeyLU("dockedPanel", value, title); }
        }

        public static string vikingStockListingData { get => vikingProgramDataStockListing + "data\\"; }

        /// <summary>
        /// Called on each path request. CreateDirectory also builds any missing parent folders.
        /// </summary>
        public static string vikingStocklistingWork()
        {
            var workDir = vikingProgramDataStockListing + "work\\";
            if (!Directory.Exists(workDir))
                Directory.CreateDirectory(workDir);
            return workDir;
        }

        static string CompanyInfoPath()
        {
            // Sits under the shared vikingProgramData config folder, not the vList subfolder.
            var workDir = configCommon.vikingProgramData + "config\\";
            if (!Directory.Exists(workDir))
                Directory.CreateDirectory(workDir);
            return workDir;
        }
        public static string CompanyInfoFilePath { get => CompanyInfoPath() + "companyInfo.json"; }

        public static string stockListingComponents { get => (vikingProgramDataStockListing + "data\\components.vdb"); }

        public static string UserComponentPath { get => userComponentPath((eMarket)MarketComponentDb); }
        /// <summary>
        /// For market 0 this gives data\\viking_parts.vdb, unlike stockListingComponents, which is
        /// always data\\components.vdb.
        /// </summary>
        public static string VikingComponentPath { get => vikingStockListingData + componentsMarketDb + ".vdb"; }
        /// <summary>
        /// Trace for Viking: index 0, then "viking_parts", then work\\viking_parts.db. If that file
        /// is missing it is copied from data\\viking_parts.vdb. File.Copy throws if the source is
        /// absent. An existing user copy is never overwritten, so edits to it persist.
        /// </summary>
        public static string userComponentPath(eMarket market = eMarket.Viking)
        {
            var workDir = vikingProgramDataStockListing + "work\\";
            if (!Directory.Exists(workDir))
                Directory.CreateDirectory(workDir);
            workDir += dMarketComponentDb[(int)market] + ".db";

            // if it doesnt exisit copy the files
            if (!File.Exists(workDir))
            {
                File.Copy(VikingComponentPath, workDir);
            }
            return workDir;
        }


        internal static  readonly string NoFitting = "No Fitting";
        internal static readonly string OINoFitting = "759af78c-2c05-43c0-b815-3cc9a9b170e6";
        internal static readonly string OINoFittingPart = "4a15254b-672d-4aab-9d9f-86b3c3b01f67";
        internal static readonly string ODINoFitting = "00f48461-81ab-4e18-86f3-84c8e30b41c7";
        internal static readonly string ODINoFittingPart = "497fb8d5-88c6-4ece-8131-f61063f50864";
        internal static readonly string NoFittingSubCatImp = "V-Weld-OutletsImported";
        internal static readonly string NoFittingSubCatDom = "V-Weld-OutletsDomestic";
        internal static readonly string HiddenDiametersSubCat = "V-Hidden-Diameter";
        /// <summary>
        /// The keys are the values LengthKeyPadType takes; its default of 1 selects the first
        /// entry.
        /// </summary>
        public static Dictionary<int, string> dLengthKeypadType = new Dictionary<int, string>
        {
            {1,"1 Char  ¼,½,¾"},
            {3,"3 Char 1/4 "},
        };
        public static string VikingLocation = "Viking-Fabrication-Services";

        /// <summary>
        /// True for the two non-Part ids and the empty string. The *Part ids do not match, and null
        /// returns false.
        /// </summary>
        internal static bool isNoFitting(string gid) => gid == ODINoFitting || gid == OINoFitting || gid == "";

        public static event configurationChangedEventDelegate configurationChangedEvent;


        /// <summary>
        /// A bool view over pipeDetails: only the exact text "on" reads as true. Setting it raises
        /// configurationChangedEvent with "pipeDetails", not "showAllColumns".
        /// </summary>
        public static bool showAllColumns
        {
            get => pipeDetails == "on";
            set { pipeDetails = value ? "on" : "off"; }
        }
        private static string pipeDetails
        {
            get => (string)Regkey.getKey(baseRegKey, "pipeDetails", "off", "\\configuration");
            set { Regkey.setKey(baseRegKey, "pipeDetails", value, "\\configuration"); configurationChangedEvent?.Invoke("pipeDetails"); }
        }

        public static string UseImp
        {
            get => (string)Regkey.getKey(baseRegKey, "UseImp", "on", "\\configuration");
            set { Regkey.setKey(baseRegKey, "UseImp", value, "\\configuration"); configurationChangedEvent?.Invoke("UseImp"); }
        }
        public static string Include300
        {
            get => (string)Regkey.getKey(baseRegKey, "Include300", "off", "\\configuration");
            set { Regkey.setKey(baseRegKey, "Include300", value, "\\configuration"); configurationChangedEvent?.Invoke("Include300"); }
        }
        public static string ShowOutAt45
        {
            get => (string)Regkey.getKey(baseRegKey, "ShowOutAt45", "off", "\\configuration");
            set { Regkey.setKey(baseRegKey, "ShowOutAt45", value, "\\configuration"); configurationChangedEvent?.Invoke("ShowOutAt45"); }
        }
        public static int LengthKeyPadType
        {
            // The cast unboxes, so it succeeds only when the stored value comes back as an int.
            get => (int)Regkey.getKey(baseRegKey, "LengthKeyPadType", 1, "\\configuration");
            set { Regkey.setKey(baseRegKey, "LengthKeyPadType", value, "\\configuration"); configurationChangedEvent?.Invoke("LengthKeyPadType"); }
        }

        public static bool supportEightthInch
        {
            // The getter compares against "True", the text bool.ToString gives for true, so any
            // other stored text reads as false.
            get => (string)BelsaVia.Regkey.getKeyLU("supportEightthInch", "False", title) == "True";
            set { BelsaVia.Regkey.setKeyLU("supportEightthInch", value, title); configurationChangedEvent?.Invoke("supportEightthInch"); }
        }

        public static string FabLocationGid
        {
            get => (string)BelsaVia.Regkey.getKeyLU("fabLocationGid", VikingLocation, title);
            set { BelsaVia.Regkey.setKeyLU("fabLocationGid", value, title); configurationChangedEvent?.Invoke("fabLocationGid"); }
        }

        public static string stockList_IncludeCapsPlugs
        {
            get => (string)BelsaVia.Regkey.getKeyLU("stockList_IncludeCapsPlugs", "N", title);
            set { BelsaVia.Regkey.setKeyLU("stockList_IncludeCapsPlugs", value, title); }
        }

        public static string showStockListTraceOptions
        {
            get => (string)BelsaVia.Regkey.getKeyLU("showStockListTraceOptions", "Y",title);
            set { BelsaVia.Regkey.setKeyLU("showStockListTraceOptions", value,title); }
        }
        public static bool StockListTraceBreakOnPipeType
        {
            get => (string)BelsaVia.Regkey.getKeyLU("StockListTraceBreakOnPipeType", "True", title) == "True";
            set { BelsaVia.Regkey.setKeyLU("StockListTraceBreakOnPipeType", value, title); }
        }
        public static bool StockListTraceBreakAboveSize
        {
            get => (string)BelsaVia.Regkey.getKeyLU("StockListTraceBreakAboveSize", "False", title) == "True";
            set { BelsaVia.Regkey.setKeyLU("StockListTraceBreakAboveSize", value, title); }
        }
        public static double StockListTraceBreakAboveSizeV
        {
            // TryParse leaves val at 0 when the stored text does not parse, so bad data yields 0,
            // not the 2.5 default. The default and the parse both use the current culture.
            get { double.TryParse((string)BelsaVia.Regkey.getKeyLU("StockListTraceBreakAboveSizeV", 2.5.ToString(), title), out var val); return val; }
            set { BelsaVia.Regkey.setKeyLU("StockListTraceBreakAboveSizeV", value.ToString(), title); }
        }
        public static bool StockListTraceBreakBelowSize
        {
            get => (string)BelsaVia.Regkey.getKeyLU("StockListTraceBreakBelowSize", "False", title) == "True";
            set { BelsaVia.Regkey.setKeyLU("StockListTraceBreakBelowSize", value.ToString(), title); }
        }
        public static double StockListTraceBreakBelowSizeV
        {
            get { double.TryParse((string)BelsaVia.Regkey.getKeyLU("StockListTraceBreakBelowSizeV", 2.5.ToString(), title), out var val); return val; }
            set { BelsaVia.Regkey.setKeyLU("StockListTraceBreakBelowSizeV", value, title); }
        }
        public static bool StockListTraceBreakOnDirectionChange
        {
            get => (string)BelsaVia.Regkey.getKeyLU("StockListTraceBreakOnDirectionChange", "False", title) == "True";
            set { BelsaVia.Regkey.setKeyLU("StockListTraceBreakOnDirectionChange", value, title); }
        }
        public static bool JustDoItBreakOnThreadSize
        {
            get => (string)BelsaVia.Regkey.getKeyLU("JustDoItBreakOnThreadSize", "False", title) == "True";
            set { BelsaVia.Regkey.setKeyLU("JustDoItBreakOnThreadSize", value, title); }
        }
        public static bool JustDoItBreakOnWeldSize
        {
            get => (string)BelsaVia.Regkey.getKeyLU("JustDoItBreakOnWeldSize", "False", title) == "True";
            set { BelsaVia.Regkey.setKeyLU("JustDoItBreakOnWeldSize", value, title); }
        }

        public static string ignoreNetworkDriveWarning
        {
            get => (string)BelsaVia.Regkey.getKey(baseRegKey, "ignoreNetworkDriveWarning","");
            set { BelsaVia.Regkey.setKey(baseRegKey, "ignoreNetworkDriveWarning", value); }
        }

        /// <summary>
        /// Held in memory only and never written to the registry.
        /// </summary>
        public static string CurrentOwner { get; set; } = "U";
        public static string CSRMode
        {
            get => (string)BelsaVia.Regkey.getKeyLU("CSRMode", "off",title);
            set { BelsaVia.Regkey.setKeyLU("CSRMode", value, title); configurationChangedEvent?.Invoke("CSRMode"); }
        }
        /// <summary>
        /// Exact match on "on". ReportData.getLocationList uses this to decide whether hidden
        /// locations are listed.
        /// </summary>
        public static bool isCSRMode => CSRMode== "on"; 

    }


}
