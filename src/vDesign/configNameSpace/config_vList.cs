using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using System;
using System.Collections.Generic;
using System.Configuration.Assemblies;
using System.Data;
using System.Diagnostics.Metrics;
using System.IO;
using System.Linq;
using System.Windows;
using BelsaVia;
using Application = Autodesk.Revit.ApplicationServices.Application;
using Document = Autodesk.Revit.DB.Document;
using Line = Autodesk.Revit.DB.Line;
using RevitView = Autodesk.Revit.DB.View;
using Selection = Autodesk.Revit.UI.Selection.Selection;
using System.Security.Principal;
using System.Diagnostics;
using Autodesk.Revit.DB.Mechanical;
using vListData;
using configNameSpace;

namespace configNameSpace
{
    public static class config_vList
    {

        public static string title { get; internal set; } = "vList";
        public static string TID { get; set; } = "vList";
        public static readonly string pairSeperator = "\n";
        public static readonly string qtyIdxSeperator = "\t";

        public delegate void configurationChangedEventDelegate(string config);

        public static event configurationChangedEventDelegate configurationChangedEvent;

        /// <summary>Raised before a setting changes; a handler that returns false keeps the old value.</summary>
        public delegate bool configurationChangeingEventDelegate(string config);
        public static event configurationChangeingEventDelegate configurationChangeing;
        private static bool mayChange(string config) =>
            configurationChangeing == null || configurationChangeing.GetInvocationList().All(h => ((configurationChangeingEventDelegate)h)(config));

        public static string language { get => ZenbeRel.res.Language; set => ZenbeRel.res.Language = value; }

        /// <summary>Who owns a component row: the user, Viking, or the corporate database.</summary>
        public enum eOwners { U, V, C }

        /// <summary>
        /// Subcategory type codes (subcategory.type_code) whose weld outlets the takeoff import
        /// leaves unmade: valves and couplings also take fitting position W. Bolts share
        /// SubCategory.eSubCategoryType.Bolts; the Viking component database that sets the other
        /// codes is not in the repo, so they are chosen apart from its known codes.
        /// </summary>
        public enum eSubCatType { eValves = 1030, eCouplings = 1031, eBolts = 1004, eVictaulic_Couplings = 1032 }
        public static Dictionary<string, ribbonInfo> ribbonItems = new Dictionary<string, ribbonInfo>()
        {
            {"cmdHome", new ribbonInfo{ shortName = "Home", pngName = "V02_Project", toolTip = "Open an existing or start a new vList."} },

            {"cmdStockListLine", new ribbonInfo{ shortName = "Stock List" + Environment.NewLine + "  Line", pngName = "StockListLine", toolTip = "Process a line for fabrication"} },
            {"cmdStockListSystem", new ribbonInfo{ shortName = "Stock List" + Environment.NewLine + " System", pngName = "StockListSystem", toolTip = "Process system for fabrication"} },

            {"tag", new ribbonInfo{ shortName = " Tag " + Environment.NewLine + " Options", pngName = "TagOptions", toolTip = "Create tags for line names / dimensions & lengths"} },

            {"cmdHanger", new ribbonInfo{ shortName = "Place" + Environment.NewLine + "Hanger", pngName = "AddHanger", toolTip = "Place a hanger"} },
            {"cmdResizeHanger", new ribbonInfo{ shortName = "Resize" + Environment.NewLine + "Hangers", pngName = "AdjustHangerSize", toolTip = "Automatically update the pipe hanger diameters based on the current pipe sizing in the model."} },

            {"cmd_ShowListedPipes", new ribbonInfo{ shortName = "Show Listed" + Environment.NewLine + "Pipes", pngName = "ReachablePipes", toolTip = "Color the pipes that are listed / unlisted in the current vList project." } },
            {"cmdStop", new ribbonInfo{ shortName = "Add or " + Environment.NewLine + "Remove Stop", pngName = "AddStop", toolTip =  "Add a stop"} },
            {"cmdOpenUi", new ribbonInfo{ shortName = "Open UI", pngName = "V90_OpenUI", toolTip = "Open full UI"} },
            {"cmdPrint", new ribbonInfo{ shortName = "Reports", pngName = "v95Print_Icon", toolTip = "Create stock list, shop reports, labels, master sheets, field report"} },
        };

        public static Dictionary<string, ribbonInfo> tagOptions = new Dictionary<string, ribbonInfo>()
        {

            {"cmdTagShowPipeNameTags", new ribbonInfo{ shortName = "Show pipe name tags", toolTip = "Show pipe name tags in the current view", pngName = "ShowPipeNameTags"} },
            {"cmdTagRemovePipeNameTags", new ribbonInfo{ shortName = "Remove pipe name tags", toolTip = "Remove pipe name tag in current view", pngName = "RemovePipeNameTags"} },

            {"cmdTagShowDimensionTags", new ribbonInfo{ shortName = "Show length & diameter tags", toolTip = "Show length & diameter tags in the current view", pngName = "ShowLengthAndDiameterTags"} },
            {"cmdTagRemoveDimensionTags", new ribbonInfo{ shortName = "Remove length & diameter tags", toolTip = "Show length & diameter tags in the current view", pngName = "RemoveLengthAndDiameterTags"} },

            {"cmdRemoveTags", new ribbonInfo{ shortName = "Remove all tags", toolTip = "Remove all tags from the current view", pngName = "RemoveAllTags"} },
            {"cmdRemoveOrphanedTags", new ribbonInfo{ shortName = "Remove orphaned tags", toolTip = "Remove all tags from the current view", pngName = "RemoveOrphanedTags"} }

        };
        #region Market component db  section

        public static Dictionary<string, int> dMarketComponent = new Dictionary<string, int>()
        {
            {"Viking", (int)eMarket.Viking }
        };

        public static Dictionary<int, string> dMarketComponentName = new Dictionary<int, string>()
        {
            {(int)eMarket.Viking, "Viking" }
        };

        public static Dictionary<int, string> dMarketComponentDb = new Dictionary<int, string>()
        {
            {(int)eMarket.Viking, "viking_parts" }
        };

        public static Dictionary<int, string> dMarketComponentDbDownload = new Dictionary<int, string>()
        {
            {(int)eMarket.Viking, "viking_parts" }
        };



        //needed for lookup
        public enum eMarket
        {
            Viking = 0

        };

        public static int MarketComponentDb { get => 0; set => Regkey.setKey(baseRegKey, "Market", value, ""); }

        public static string componentsMarketDb { get { return dMarketComponentDb[MarketComponentDb]; } }
        public static string componentsMarketDbDownload { get { return dMarketComponentDbDownload[MarketComponentDb]; } }
        public static string componentsChangesText { get { return dMarketComponentName[MarketComponentDb] + ".txt"; } }
        public static string componentsMarket { get { return dMarketComponentName[MarketComponentDb]; } }

        #endregion

        public static string baseRegKey => "Software\\Viking\\" + title;

        public static string projectPath
        {
            get => (string)Regkey.getKey(baseRegKey, "defaultProjectPath", vikingStocklistingWork(), "");
            set => Regkey.setKey(baseRegKey, "defaultProjectPath", value, "");
        }

        public static string vikingStockListingData => vikingProgramDataStockListing + "data\\";
        private static string vikingProgramDataStockListing { get; set; } = configCommon.vikingProgramData + "vList\\";

        public static string vikingStocklistingWork()
        {
            string work = $"{vikingProgramDataStockListing}work\\";
            if (!Directory.Exists(work))
            {
                Directory.CreateDirectory(work);
            }
            return work;
        }

        internal static readonly string traceFilePath = $"{vikingStocklistingWork()}trace.json";

        #region CompanyInfo path
        private static string CompanyInfoPath()
        {
            string sourceLocation = configCommon.vikingProgramData + "config\\";
            if (!Directory.Exists(sourceLocation))
            {
                Directory.CreateDirectory(sourceLocation);
            }
            return sourceLocation;
        }

        public static string CompanyInfoFilePath => $"{CompanyInfoPath()}companyInfo.json";
        #endregion

        internal static readonly string SupplyNetJsonPath = @"C:\work\DS-REVIT\Viking_vList\vList\data\vdb\output\";
        internal static readonly string trackingId = "vList";
        public static bool isEMEA { get => false; }

        public static string stockListingComponents { get => vikingProgramDataStockListing + @"data\components.vdb"; }
        public static string UserComponentPath { get => userComponentPath((eMarket)MarketComponentDb); }
        public static string VikingComponentPath { get => vikingStockListingData + componentsMarketDb + ".vdb"; }

        public static string userComponentPath(eMarket market = eMarket.Viking)
        {
            string sourceLocation = vikingProgramDataStockListing + @"work\";
            if (!Directory.Exists(sourceLocation))
            {
                Directory.CreateDirectory(sourceLocation);
            }

            sourceLocation = sourceLocation + dMarketComponentDb[(int)market] + ".db";
            if (!File.Exists(sourceLocation))
            {
                File.Copy(VikingComponentPath, sourceLocation);
            }
            return sourceLocation;
        }

        public static readonly Dictionary<int, double> dLengthRevitRoundTo = new Dictionary<int, double>()
        {
            {(int)FenmeRia.tLengthRetained.roundToNone ,.25 },
            {(int)FenmeRia.tLengthRetained.roundToNearestHalf , .5 },
            {(int)FenmeRia.tLengthRetained.roundToNearestWhole , 1}
        };

        internal static readonly string NoFitting = "No Fitting";
        internal static readonly string OINoFitting = "759af78c-2c05-43c0-b815-3cc9a9b170e6";
        internal static readonly string OINoFittingPart = "4a15254b-672d-4aab-9d9f-86b3c3b01f67";
        internal static readonly string ODINoFitting = "00f48461-81ab-4e18-86f3-84c8e30b41c7";
        internal static readonly string ODINoFittingPart = "497fb8d5-88c6-4ece-8131-f61063f50864";

        internal static readonly string DoNotFab = "Do Not Fab";

        //outlets
        internal static readonly string OIDoNotFab = "759af78c-2c05-43c0-b815-DoNotFab";
        internal static readonly string OIDoNotFabPart = "4a15254b-672d-4aab-9d9f-DoNotFab";
        //fittings
        internal static readonly string ODIDoNotFab = "00f48461-81ab-4e18-86f3-DoNotFab";
        internal static readonly string ODIDoNotFabPart = "497fb8d5-88c6-4ece-8131-DoNotFab";

        internal static readonly string NoFittingSubCatImp = "V-Weld-OutletsImported";
        internal static readonly string NoFittingSubCatDom = "V-Weld-OutletsDomestic";
        internal static readonly string HiddenDiametersSubCat = "V-Hidden-Diameter";
        internal static bool isNoFitting(string gid) { return gid == config_vList.ODINoFitting || gid == config_vList.OINoFitting || gid == ""; }
        internal static bool isDoNotFab(string gid) { return gid == config_vList.OIDoNotFab || gid == ODIDoNotFab || gid == ""; }

        public static Dictionary<int, String> dLengthKeypadType = new Dictionary<int, string>()
        {
            {1,"1 Char  ¼,½,¾"},
            { 3,"3 Char 1/4 "}

        };

        public static bool showAllColumns { get => pipeDetails == "on"; set => pipeDetails = value ? "on" : "off"; }
        private static string pipeDetails { get => (string)Regkey.getKey(baseRegKey, "pipeDetails", "off", @"\configuration"); set { Regkey.setKey(baseRegKey, "pipeDetails", value, @"\configuration"); configurationChangedEvent?.Invoke("pipeDetails"); } }
        public static string UseImp { get => (string)Regkey.getKey(baseRegKey, "UseImp", "on", @"\configuration"); set { Regkey.setKey(baseRegKey, "UseImp", value, @"\configuration"); configurationChangedEvent?.Invoke("UseImp"); } }
        public static string Include300 { get => (string)Regkey.getKey(baseRegKey, "Include300", "off", @"\configuration"); set { Regkey.setKey(baseRegKey, "Include300", value, @"\configuration"); configurationChangedEvent?.Invoke("Include300"); } }
        public static string showStockListTraceOptions { get => (string)Regkey.getKeyLU("showStockListTraceOptions", "Y", title); set => Regkey.setKeyLU("showStockListTraceOptions", value, title); }
        public static bool StockListTraceBreakOnPipeType { get => (string)Regkey.getKeyLU("StockListTraceBreakOnPipeType", "True", title) == "True"; set => Regkey.setKeyLU("StockListTraceBreakOnPipeType", value, title); }
        public static bool StockListTraceBreakAboveSize { get => (string)Regkey.getKeyLU("StockListTraceBreakAboveSize", "False", title) == "True"; set => Regkey.setKeyLU("StockListTraceBreakAboveSize", value, title); }
        public static double StockListTraceBreakAboveSizeV { get { double.TryParse((string)Regkey.getKeyLU("StockListTraceBreakAboveSizeV", 2.5.ToString(), title), out double size); return size; } set => Regkey.setKeyLU("StockListTraceBreakAboveSizeV", value.ToString(), title); }
        public static bool StockListTraceBreakBelowSize { get => (string)Regkey.getKeyLU("StockListTraceBreakBelowSize", "False", title) == "True"; set => Regkey.setKeyLU("StockListTraceBreakBelowSize", value.ToString(), title); }
        public static double StockListTraceBreakBelowSizeV { get { double.TryParse((string)Regkey.getKeyLU("StockListTraceBreakBelowSizeV", 2.5.ToString(), title), out double size); return size; } set => Regkey.setKeyLU("StockListTraceBreakBelowSizeV", value, title); }
        public static bool StockListTraceBreakOnDirectionChange { get => (string)Regkey.getKeyLU("StockListTraceBreakOnDirectionChange", "False", title) == "True"; set => Regkey.setKeyLU("StockListTraceBreakOnDirectionChange", value, title); }
        public static bool JustDoItBreakOnThreadSize { get => (string)Regkey.getKeyLU("JustDoItBreakOnThreadSize", "False", title) == "True"; set => Regkey.setKeyLU("JustDoItBreakOnThreadSize", value, title); }
        public static bool JustDoItBreakOnWeldSize { get => (string)Regkey.getKeyLU("JustDoItBreakOnWeldSize", "False", title) == "True"; set => Regkey.setKeyLU("JustDoItBreakOnWeldSize", value, title); }
        public static string showDockedPanel { get => (string)Regkey.getKeyLU("dockedPanel", "Y", title); set => Regkey.setKeyLU("dockedPanel", value, title); }
        public static int revitLengthRoundTo { get => (int)Regkey.getKeyLU("revitLengthRoundTo", 1, title); set => Regkey.setKeyLU("revitLengthRoundTo", value, title); }
        public static string ShowOutAt45 { get => (string)Regkey.getKey(baseRegKey, "ShowOutAt45", "off", @"\configuration"); set { Regkey.setKey(baseRegKey, "ShowOutAt45", value, @"\configuration"); configurationChangedEvent?.Invoke("ShowOutAt45"); } }
        public static int LengthKeyPadType { get => (int)Regkey.getKey(baseRegKey, "LengthKeyPadType", 1, @"\configuration"); set { Regkey.setKey(baseRegKey, "LengthKeyPadType", value, @"\configuration"); configurationChangedEvent?.Invoke("LengthKeyPadType"); } }
        public static string enforceUniqueLines { get => (string)Regkey.getKey(baseRegKey, "enforceUniqueLines", "on", @"\configuration"); set { Regkey.setKey(baseRegKey, "enforceUniqueLines", value, @"\configuration"); configurationChangedEvent?.Invoke("enforceUniqueLines"); } }
        public static string autoIncrementNewLines { get => (string)Regkey.getKey(baseRegKey, "autoIncrementNewLines", "on", @"\configuration"); set { Regkey.setKey(baseRegKey, "autoIncrementNewLines", value, @"\configuration"); configurationChangedEvent?.Invoke("enforceUniqueLines"); } }
        public static string extractNonPipes { get => (string)Regkey.getKey(baseRegKey, "extractNonPipes", "off", @"\configuration"); set { Regkey.setKey(baseRegKey, "extractNonPipes", value, @"\configuration"); configurationChangedEvent?.Invoke("extractNonPipes"); } }
        public static string initialWeldLineName { get => (string)Regkey.getKey(baseRegKey, "initialWeldLineName", "ML-1", @"\configuration"); set { Regkey.setKey(baseRegKey, "initialWeldLineName", value, @"\configuration"); configurationChangedEvent?.Invoke("initialWeldLineName"); } }
        public static string initialThreadLineName { get => (string)Regkey.getKey(baseRegKey, "initialThreadLineName", "BL-1", @"\configuration"); set { Regkey.setKey(baseRegKey, "initialThreadLineName", value, @"\configuration"); configurationChangedEvent?.Invoke("initialThreadLineName"); } }
        public static string initialISPDropLineName { get => (string)Regkey.getKey(baseRegKey, "initialISPDropLineName", "ISP-1", @"\configuration"); set { Regkey.setKey(baseRegKey, "initialISPDropLineName", value, @"\configuration"); configurationChangedEvent?.Invoke("initialISPDropLineName"); } }
        public static string FavoriteHangers { get => (string)Regkey.getKey(baseRegKey, "favoriteHangers", "", ""); set => Regkey.setKey(baseRegKey, "favoriteHangers", value, ""); }
        public static bool supportEightthInch { get => Convert.ToBoolean(Regkey.getKeyLU("supportEightthInch", false, title)); set { Regkey.setKeyLU("supportEightthInch", value, title); configurationChangedEvent?.Invoke("supportEightthInch"); } }
        public static string VikingLocation = "Viking-Fabrication-Services";

        public static string FabLocationGid { get => (string)Regkey.getKeyLU("fabLocationGid", VikingLocation, title); set { if (!mayChange("fabLocationGid")) return; Regkey.setKeyLU("fabLocationGid", value, title); configurationChangedEvent?.Invoke("fabLocationGid"); } }

        public static string stockList_IncludeCapsPlugs { get => (string)Regkey.getKeyLU("stockList_IncludeCapsPlugs", "N", title); set => Regkey.setKeyLU("stockList_IncludeCapsPlugs", value, title); }

        public static string GroupBySelection { get => (string)Regkey.getKeyLU("GroupBySelection", "none", title); set => Regkey.setKeyLU("GroupBySelection", value, title); }
        public static string QuotedBy { get => (string)Regkey.getKeyLU("QuotedBy", "", title); set => Regkey.setKeyLU("QuotedBy", value, title); }


        public static string ignoreNetworkDriveWarning { get => (string)Regkey.getKey(baseRegKey, "ignoreNetworkDriveWarning", "", ""); set => Regkey.setKey(baseRegKey, "ignoreNetworkDriveWarning", value, ""); }

        public static string CurrentOwner { get; set; } = "U";

        public static bool isVListQuoteManagerInstalled
        {
            get
            {
                var commandLineArgs = Environment.GetCommandLineArgs();
                var folder = ".";
                if (commandLineArgs.Length > 0)
                {
                    folder = Path.GetDirectoryName(commandLineArgs[0])!;
                }
                string installerPath = $@"{folder}/vlistQuoteManager.dll";

                return File.Exists(installerPath);
            }
        }

        public static bool isCSRMode => CSRMode == "on";
        public static bool isCSRCentralMode => CSRCentralMode == "on";
        public static string CSRCentralMode
        {
            get
            {
                if (!isVListQuoteManagerInstalled)
                {
                    return "off";
                }
                return (string)Regkey.getKeyLU("CSRCentralMode", "off", title);
            }
            set
            {
                Regkey.setKeyLU("CSRCentralMode", value, title);
                configurationChangedEvent?.Invoke("CSRCentralMode");
            }
        }
        public static string CSRMode
        {
            get
            {
                if (!isVListQuoteManagerInstalled)
                {
                    return "off";
                }
                return (string)Regkey.getKeyLU("CSRMode", "off", title);
            }
            set
            {
                Regkey.setKeyLU("CSRMode", value, title);
                configurationChangedEvent?.Invoke("CSRMode");
            }
        }

    }

    /// <summary>
    /// Component types (components.component_type) that the .lanvozo exchange treats as no fitting
    /// to make: pipes and bull heads, which the pipe machines handle. Chosen apart from
    /// Components.eComponentType's codes, as the component database that sets them is not in the repo.
    /// </summary>
    public enum eItemType { ePipe = 14, eBullHead = 15 }
}

#if !VLIST // the vList add-in builds its own vListData classes
namespace vListData
{
    public class Category
    {
        public enum eCategoryType
        {
            Misc,
            Fittings,
            Grooved,
            PDB,
            PDG,
            PIB,
            PIG,
            HangerKits,
            Hidden,
            Weld,
            Parts,
            PartKits,
        }

        public System.Data.DataTable dtSizeDiameter { get; set; }

        public readonly string TableName = "category";

        public Dictionary<eCategoryType, string> dCategoryTypes = new Dictionary<eCategoryType, string>()
        {
            {eCategoryType.Misc,"Misc"},
            {eCategoryType.Fittings,"Fittings"},
            {eCategoryType.Grooved,"Grooved Fittings"},
            {eCategoryType.PDB,"Pipe Domestic Black"},
            {eCategoryType.PDG,"Pipe Domestic Galv"},
            {eCategoryType.PIB,"Pipe Imported Black"},
            {eCategoryType.PIG,"Pipe Imported Galv"},
            {eCategoryType.HangerKits ,"Hanger Kits"},
            {eCategoryType.Weld,"Weld"},
            {eCategoryType.Hidden,"Hidden"},
            {eCategoryType.Parts,"Parts"},
            {eCategoryType.PartKits,"Part Kits"},

        };

        public Dictionary<string, string> dSource = new Dictionary<string, string>()
        {
            {"D","Domestic"},
            {"I","Imported"},
        };

        public static Dictionary<string, string> dSourceBoth = new Dictionary<string, string>()
        {
            {"B","Both "},
            {"D","Domestic only"},
            {"I","Imported only"},
        };

        public Dictionary<long, string> dPressureRating = new Dictionary<long, string>()
        {
            {0,"N/A" },
            {300,"300#"}
        };

        public System.Data.DataTable dt;

    }

    public class Components
    {
        public enum eComponentType
        {
            UnKnown = 0,
            Fitting = 1,
            Outlet = 2,
            ATR = 3,
            DrillHole = 4,
            Cap = 5,
            Plug = 6,
            Nipple = 7,
            OutletNoHole = 8,
            DoubleRing = 9,
            Strut = 10,
            AngleIron = 11,
            RodCoupling = 12,
            MechTee = 13,
            LaborCharge = 20
        }

        public System.Data.DataTable dtAllList;

        public System.Data.DataTable dtFilteredList { get; set; }

        public System.Data.DataTable dtAllSchedules { get; set; }

        public System.Data.DataTable dt { get; set; }

        public readonly string TableName = "components";

        public Dictionary<eComponentType, string> dComponentTypes = new Dictionary<eComponentType, string>()
        {
            {eComponentType.UnKnown,"UnKnown"},
            { eComponentType.Fitting,"Fitting"},
            { eComponentType.Outlet,"Outlet"},
            { eComponentType.ATR,"ATR"},
            { eComponentType.DrillHole,"DrillHole"} ,
            { eComponentType.Cap,"Cap"},
            { eComponentType.Plug,"Plug"},
            { eComponentType.Nipple,"Nipple"},
            { eComponentType.DoubleRing,"Treat as double ring"},
            { eComponentType.Strut,"Uni-Strut"},
            { eComponentType.AngleIron,"Angle Iron"},
            { eComponentType.RodCoupling,"Rod Coupling"},
            { eComponentType.MechTee,"Mech Tee"},
            { eComponentType.LaborCharge,"Labor Charge"}
        };

        public System.Data.DataRow row { get; set; }

    }

    public class ComponentHangerKits
    {
        public System.Data.DataTable dt { get; set; }
        public System.Data.DataView dv;
        public readonly string TableName = "components_hanger_kits";
    }


    public class Hangers
    {
        public string HangerKitGid { get; set; } = "00Favorites";
        public double ImageWidth { get; set; } = 125;
        public System.Data.DataTable getHangers(bool sourceIsRevit)
        {
            List<string> lFavs = Newtonsoft.Json.JsonConvert.DeserializeObject<List<string>>(config_vList.FavoriteHangers) ?? [];

            string imageWidth = ImageWidth.ToString("N2");
            #region build select

            var imageFolder = $@"{config_vList.vikingStockListingData}\images\hangers\".Replace("'", "''");
            var select = $@"select '{imageFolder}'||png_default as png,k.component_gid as gid,iif(png_default='cynotor.png',c.name,'') as txt ,'' as fav_image,'{imageWidth}' as ImageWidth, m.family_name,m.type_name ";
            select = select + $@"  from {table.componentKeyPad.TableName} k left join components c on c.gid=k.component_gid ";
            select = select + $@" join subcategory s on c.subcategory_gid=s.gid ";
            select = select + $@" join category cat on cat.gid=s.category_gid ";
            select = select + $@" left join map m on m.component_gid=c.gid ";
            if (!HangerKitGid.Contains("Favorites") || lFavs.Count == 0)
            {
                select = select + $@" where cat.e_type='{(int)Category.eCategoryType.HangerKits}' and s.gid='{HangerKitGid.Replace("'", "''")}'";
            }
            else
            {
                var lste = string.Join("','", lFavs.Select(f => f?.Replace("'", "''")));
                select = select + $@" where c.gid in ('{lste}') ";
            }
            //need the tag to print based on hangers
            if(sourceIsRevit)
            {
                select += " and m.family_name is not null ";
            }
            select += "  order by png_default;";
            #endregion

            var dt = SqlUtils.read(select);
            foreach (System.Data.DataRow r in dt.Rows)
            {
                var gid = (string)r["gid"];
                r["fav_image"] = lFavs.Contains(gid) ? configCommon.pinPng : configCommon.unPinPng;
            }
            return dt;

        }
        public Dictionary<string, string> getHangerComponents()
        {
            //used to add the favorite's
            List<string> ids = Newtonsoft.Json.JsonConvert.DeserializeObject<List<string>>(config_vList.FavoriteHangers);
            var select = "";
            if (ids is not null && ids.Count > 0)
            {
                select += "select '00Favorites' as gid, ' Favorites' as name,'00' as sort union ";

            }
            select += $@"select s.gid,s.name,s.sort_order as sort from subcategory s ";
            select = select + $@" join category cat on cat.gid=s.category_gid ";
            select = select + $@" where e_type='{(int)Category.eCategoryType.HangerKits}' order by s.name;";

            var results = SqlUtils.read(select);
            return results.AsEnumerable().ToDictionary(row => row.Field<string>(1), row => row.Field<string>(0));
        }
    }

    public class ComponentKeyPad
    {
        public readonly string TableName = "components_keypad";
    }
}
#endif
