/*
 * Static store of vList settings and file locations. Most settings are read and written through
 * Regkey on every property access, either under baseRegKey with getKey/setKey or through
 * getKeyLU/setKeyLU keyed by title. Each read passes a fallback value, and nothing is cached here.
 * Path members build folders under configCommon.vikingProgramData and create the work and config
 * folders on demand. Several setters raise configurationChangedEvent with the setting's name, and
 * the market dictionaries map an eMarket value to a name and database file name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BelsaVia;

namespace vListReports.reports.common
{
    public static class config_vList
    {
        /// <summary>
        /// Built from title on every access, so changing title redirects every getKey/setKey
        /// setting below to a different key.
        /// </summary>
        public static string baseRegKey { get { return "Software\\Viking\\" + title; } }
        public static string projectPath
        {
            // The fallback argument calls vikingStocklistingWork, so reading this property creates
            // the work folder even when a stored path exists.
            get { return (string)Regkey.getKey(baseRegKey, "defaultProjectPath", vikingStocklistingWork(), ""); }
            set { Regkey.setKey(baseRegKey, "defaultProjectPath", value, ""); }
        }
        public static string language
        {
            get { return ZenbeRel.res.Language; }
            set { ZenbeRel.res.Language = value; }
        }
        /// <summary>
        /// Looks up dMarketComponentDb by MarketComponentDb; since that getter returns 0, this
        /// resolves to the eMarket.Viking entry.
        /// </summary>
        public static string componentsMarketDb{ get { return dMarketComponentDb[MarketComponentDb]; } }
        public static string title{ get; internal set; } ="vList";

        public static int MarketComponentDb
        {
            get
            {
                // The getter returns the constant 0, so every market lookup through this property
                // uses index 0.
                return 0;
            }

            set { ConfigData.write(baseRegKey, "Market", value); }
        }


        /// <summary>
        /// True for either of the two no-fitting identifiers below or an empty string; a null gid
        /// matches none of them and returns false.
        /// </summary>
        internal static bool isNoFitting(string gid) 
        {
            return (gid == ODINoFitting || gid == OINoFitting || gid =="");
        }

       
        public static string showDockedPanel
        {
            // Returns the stored text as is, falling back to "Y"; no bool conversion is done here.
            get { return (string)Regkey.getKeyLU("dockedPanel", "Y", title); }
            set { Regkey.setKeyLU("dockedPanel", value,title); }
        }

        /// <summary>
        /// Must stay above traceFilePath: static initializers run in textual order, and
        /// traceFilePath calls vikingStocklistingWork, which reads this value.
        /// </summary>
        private static string vikingProgramDataStockListing { get; set; } = configNameSpace.configCommon.vikingProgramData + "vList\\";
        /// <summary>
        /// Computed once when the class is first initialized, which also creates the work folder at
        /// that moment.
        /// </summary>
        internal static readonly string traceFilePath = vikingStocklistingWork() + "trace.json";

        internal static readonly string SupplyNetJsonPath = "C:\\work\\DS-REVIT\\Viking_vList\\vList\\data\\vdb\\output\\";
        public static string vikingStockListingData
        {
            get { return vikingProgramDataStockListing + "data\\"; }
        }

        /// <summary>
        /// Returns the work folder path with a trailing backslash, creating the folder if needed;
        /// CreateDirectory also creates any missing parent folders.
        /// </summary>
        public static string vikingStocklistingWork()
        {
            var s = vikingProgramDataStockListing + "work\\";
            if (!Directory.Exists(s))
                Directory.CreateDirectory(s);
            return s;
        }

        private static string CompanyInfoPath()
        {
            var s = configNameSpace.configCommon.vikingProgramData + "config\\";
            if (!Directory.Exists(s))
                Directory.CreateDirectory(s);
            return s;
        }

        /// <summary>
        /// Reading this creates the config folder if it is absent; the JSON file itself isn't
        /// created.
        /// </summary>
        public static string CompanyInfoFilePath { get { return CompanyInfoPath() + "companyInfo.json"; } }

        public static string stockListingComponents
        {
            get { return vikingProgramDataStockListing + "data\\components.vdb"; }
        }

        /// <summary>
        /// Casts the market index to eMarket and resolves the user database path, which may copy
        /// the shipped database on first use.
        /// </summary>
        public static string UserComponentPath { get { return userComponentPath((eMarket)MarketComponentDb); } }
        public static string VikingComponentPath { get { return vikingStockListingData + componentsMarketDb + ".vdb"; } }

        /// <summary>
        /// Returns the work folder plus dMarketComponentDb[market] plus ".db"; for eMarket.Viking
        /// (0) that is the index-0 name. If the file doesn't exist, it is seeded by copying
        /// VikingComponentPath, which is built from MarketComponentDb rather than the market
        /// argument. File.Copy throws if that source is missing, and an existing file is never
        /// overwritten.
        /// </summary>
        public static string userComponentPath(eMarket market = eMarket.Viking)
        {
            var s = vikingProgramDataStockListing + "work\\";
            if (!Directory.Exists(s))
                Directory.CreateDirectory(s);
            s += dMarketComponentDb[(int)market] + ".db";
            if (!File.Exists(s))
            {
                File.Copy(VikingComponentPath, s);
            }

            return s;
        }

        public static readonly string pairSeperator = "\n";
        public static readonly string qtyIdxSeperator = "\t";

        internal static readonly string NoFitting = "No Fitting";
        /// <summary>
        /// ODINoFitting and OINoFitting are the two identifiers isNoFitting matches.
        /// </summary>
        internal static readonly string OINoFitting = "759af78c-2c05-43c0-b815-3cc9a9b170e6";
        internal static readonly string OINoFittingPart = "4a15254b-672d-4aab-9d9f-86b3c3b01f67";
        internal static readonly string ODINoFitting = "00f48461-81ab-4e18-86f3-84c8e30b41c7";
        internal static readonly string ODINoFittingPart = "497fb8d5-88c6-4ece-8131-f61063f50864";

        internal static readonly string NoFittingSubCatImp = "V-Weld-OutletsImported";
        internal static readonly string NoFittingSubCatDom = "V-Weld-OutletsDomestic";

        internal static readonly string HiddenDiametersSubCat = "V-Hidden-Diameter";

        public static string TID { get; set; } = "vList";
        internal static readonly string trackingId = "vList";

        /// <summary>
        /// Only the exact text "on" reads as true. Setting writes "on" or "off" through
        /// pipeDetails, which also raises configurationChangedEvent.
        /// </summary>
        public static bool showAllColumns
        {
            get => pipeDetails == "on";
            set => pipeDetails = value ? "on" : "off";
        }

        /// <summary>
        /// Handlers receive the name of the setting that changed, for example "UseImp". The event
        /// is raised after the new value has been written, and the null-conditional invoke makes
        /// having no subscribers harmless.
        /// </summary>
        public delegate void configurationChangedEventDelegate(string config);

        public static event configurationChangedEventDelegate configurationChangedEvent;

        private static string pipeDetails
        {
            get
            {
                // Stored under the \configuration subkey of baseRegKey, with "off" as the
                // fallback.
                var s = (string)Regkey.getKey(baseRegKey, "pipeDetails", "off",
                    "\\configuration");
                return s;
            }
            set
            {
                Regkey.setKey(baseRegKey, "pipeDetails", value, "\\configuration");
                configurationChangedEvent?.Invoke("pipeDetails");
            }
        }

        public static string UseImp
        {
            get { return (string)Regkey.getKey(baseRegKey, "UseImp", "on", "\\configuration"); }
            set
            {
                Regkey.setKey(baseRegKey, "UseImp", value, "\\configuration");
                configurationChangedEvent?.Invoke("UseImp");
            }
        }

        public static string Include300
        {
            get { return (string)Regkey.getKey(baseRegKey, "Include300", "off", "\\configuration"); }
            set
            {
                Regkey.setKey(baseRegKey, "Include300", value, "\\configuration");
                configurationChangedEvent?.Invoke("Include300");
            }
        }

        public static string ShowOutAt45
        {
            get { return (string)Regkey.getKey(baseRegKey, "ShowOutAt45", "off", "\\configuration"); }
            set
            {
                Regkey.setKey(baseRegKey, "ShowOutAt45", value, "\\configuration");
                configurationChangedEvent?.Invoke("ShowOutAt45");
            }
        }

        public static int LengthKeyPadType // 1 = 1/4, 3 =1/4"
        {
            // The stored value is cast straight to int; dLengthKeypadType below holds labels for 1
            // and 3.
            get { return (int)Regkey.getKey(baseRegKey, "LengthKeyPadType", 1, "\\configuration"); }
            set
            {
                Regkey.setKey(baseRegKey, "LengthKeyPadType", value, "\\configuration");
                configurationChangedEvent?.Invoke("LengthKeyPadType");
            }
        }

        public static Dictionary<int, string> dLengthKeypadType = new Dictionary<int, string>
        {
            { 1, "1 Char  ¼,½,¾" },
            { 3, "3 Char 1/4 " },
        };

        public static bool supportEightthInch
        {
            // Only the exact stored text "True" reads as true; the comparison is case-sensitive,
            // so "true" gives false.
            get { return (string) Regkey.getKeyLU("supportEightthInch", "False", title) == "True"; }
            set
            {
                Regkey.setKeyLU("supportEightthInch", value, title);
                configurationChangedEvent?.Invoke("supportEightthInch");
            }
        }

        public static string FabLocationGid
        {
            // Falls back to the mutable static VikingLocation when nothing is stored.
            get { return (string) Regkey.getKeyLU("fabLocationGid", VikingLocation, title); }
            set
            {
                Regkey.setKeyLU("fabLocationGid", value, title);
                configurationChangedEvent?.Invoke("fabLocationGid");
            }
        }

        public static string VikingLocation = "Viking-Fabrication-Services";

        public static string CurrentOwner { get; set; } = "U";

        public static string stockList_IncludeCapsPlugs
        {
            get { return (string) Regkey.getKeyLU("stockList_IncludeCapsPlugs", "N", title); }
            set { Regkey.setKeyLU("stockList_IncludeCapsPlugs", value, title); }
        }

        public static string showStockListTraceOptions
        {
            get { return (string) Regkey.getKeyLU("showStockListTraceOptions", "Y", title); }
            set { Regkey.setKeyLU("showStockListTraceOptions", value, title); }
        }

        public static bool StockListTraceBreakOnPipeType
        {
            get { return (string) Regkey.getKeyLU("StockListTraceBreakOnPipeType", "True", title) == "True"; }
            set { Regkey.setKeyLU("StockListTraceBreakOnPipeType", value, title); }
        }

        public static bool StockListTraceBreakAboveSize
        {
            get { return (string) Regkey.getKeyLU("StockListTraceBreakAboveSize", "False", title) == "True"; }
            set { Regkey.setKeyLU("StockListTraceBreakAboveSize", value, title); }
        }

        public static double StockListTraceBreakAboveSizeV
        {
            get
            {
                // The 2.5 fallback is formatted with the current culture, and TryParse reads with
                // the current culture too, so the two agree. If the stored text can't be parsed,
                // retVal stays 0, and 0 is returned rather than 2.5.
                double.TryParse((string) Regkey.getKeyLU("StockListTraceBreakAboveSizeV", 2.5.ToString(), title),
                    out var retVal);
                return retVal;
            }
            set { Regkey.setKeyLU("StockListTraceBreakAboveSizeV", value.ToString(), title); }
        }

        public static bool StockListTraceBreakBelowSize
        {
            get { return (string) Regkey.getKeyLU("StockListTraceBreakBelowSize", "False", title) == "True"; }
            // value.ToString() writes "True" or "False", matching the text the getter compares
            // against.
            set { Regkey.setKeyLU("StockListTraceBreakBelowSize", value.ToString(), title); }
        }

        public static double StockListTraceBreakBelowSizeV
        {
            get
            {
                // Parsed the same way as the above-size value: unparsable text yields 0.
                double.TryParse((string) Regkey.getKeyLU("StockListTraceBreakBelowSizeV", 2.5.ToString(), title),
                    out var retVal);
                return retVal;
            }
            set { Regkey.setKeyLU("StockListTraceBreakBelowSizeV", value, title); }
        }

        public static bool StockListTraceBreakOnDirectionChange
        {
            get
            {
                return (string) Regkey.getKeyLU("StockListTraceBreakOnDirectionChange", "False", title) == "True";
            }
            set { Regkey.setKeyLU("StockListTraceBreakOnDirectionChange", value, title); }
        }

        
        public static bool JustDoItBreakOnThreadSize
        {
            get
            {
                return (string) Regkey.getKeyLU("JustDoItBreakOnThreadSize", "False", title) == "True";
            }
            set { Regkey.setKeyLU("JustDoItBreakOnThreadSize", value, title); }
        }

        public static bool JustDoItBreakOnWeldSize
        {
            get
            {
                return (string) Regkey.getKeyLU("JustDoItBreakOnWeldSize", "False", title) == "True";
            }
            set { Regkey.setKeyLU("JustDoItBreakOnWeldSize", value, title); }
        }

        public static string ignoreNetworkDriveWarning
        {
            get { return (string) Regkey.getKey(baseRegKey, "ignoreNetworkDriveWarning", "", ""); }
            set { Regkey.setKey(baseRegKey, "ignoreNetworkDriveWarning", value, ""); }
        }

        public static string CSRMode
        {
            get => (string) Regkey.getKeyLU("CSRMode", "off", title);
            set
            {
                Regkey.setKeyLU("CSRMode", value, title);
                configurationChangedEvent?.Invoke("CSRMode");
            }
        }

        public static bool isCSRMode
        {
            // True only when CSRMode is exactly "on"; any other stored text, including "On", reads
            // as false.
            get => CSRMode == "on";
        }

        /// <summary>
        /// Keyed by, or mapping to, the int value of eMarket. Each dictionary holds the single
        /// index-0 entry, so looking up any other index throws KeyNotFoundException.
        /// </summary>
        public static Dictionary<string, int> dMarketComponent = new Dictionary<string, int>
        {
            { "Viking", (int)eMarket.Viking }
        };

        public static Dictionary<int, string> dMarketComponentName = new Dictionary<int, string>
        {
            { (int)eMarket.Viking, "Viking" },
        };

        /// <summary>
        /// Base file name without an extension: VikingComponentPath appends ".vdb" and
        /// userComponentPath appends ".db".
        /// </summary>
        public static Dictionary<int, string> dMarketComponentDb =
            new Dictionary<int, string>
            {
                { (int)eMarket.Viking, "viking_parts" },
            };

        public static Dictionary<int, string> dMarketComponentDbDownload =
            new Dictionary<int, string>
            {
                { (int)eMarket.Viking, "viking_parts" },
            };

        //Don't change indexes. 
        public enum eMarket
        {
            Viking = 0,
        }
    }
}
