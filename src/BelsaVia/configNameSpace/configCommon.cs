/*
 * Holds process-wide settings as static members. These include fixed endpoint strings and icon
 * paths, a data directory that is resolved on first read and cached in vpgmData, and properties
 * that go to the registry through Regkey on every access. Several static fields are built at type
 * initialization from zenvizoProgramDataDir and from one another, so their values are set then and
 * do not follow later changes. The get-only endpoint properties, by contrast, are rebuilt from
 * baseURL on each read. The paired market, unit and legacy-pipe settings write through both setKey
 * and setKeyLM, and their reads pass the getKeyLM value as the default to getKey.
 */
using System;
using System.Collections.Generic;

using System.IO;
using System.Windows.Data;
using System.Windows.Markup;
using static System.Windows.Data.Binding;

using BelsaVia;
using BelsaVia.Network;
using ZenbeRel;


namespace configNameSpace
{
    public static partial class configCommon
    {
        /// <summary>
        /// Empty string, not null, means the data directory has not been resolved yet;
        /// zenvizoProgramDataDir checks for that.
        /// </summary>
        public static string? vpgmData = "";
        public static string? rpgmData = "";

        /// <summary>
        /// Built once at type initialization. DigitialURL already ends with a slash, so "download"
        /// is appended directly, giving ".../download".
        /// </summary>
        public static string downloadUrl = configCommon.DigitialURL + "download";

        public static string DigitalSolutionsProductData = "https://api.vendor.example/digital/data/CYNOTOR/Product_Data.csv"; public static string DigitalSolutionsSupportData = "https://api.vendor.example/digital/data/CYNOTOR/Support_Data.csv";
        public static string DigitalSolutionsSupportDataVList = "https://api.vendor.example/digital/data/CYNOTOR/Support_DataV.csv";
        public static string DigitalSolutionsDownloads = DigitalSolutionsDownloadsConst;
        
        public static string ZenvizoGroupIncURL = "https://vendor.example";
        private static readonly string ZenvizoContactUs = "https://vendor.example/pages/contact-us";
        private static readonly string ZenvizoContactUsEMEA = "https://www.vendor-uk.example/contact";

        public static readonly string CSRStatsURL_DEV = "https://ds-beta.partner.example/GetStats.aspx";
        public static readonly string CSRStatsURL_PROD = "https://app.partner.example/GetStats.aspx";
        public static readonly string CSRSqlURL_DEV = "https://aws-iis-beta.partner.example/crwebservice.asmx?WSDL";
        public static readonly string CSRSqlURL_PROD = "https://aws-iis.partner.example/crwebservice.asmx?WSDL";

        /// <summary>
        /// These initializers read zenvizoProgramDataDir during type initialization, so the data
        /// directory is resolved as soon as the class is first used. That path ends with a
        /// backslash, so "Data" and "config" become subfolders of it. The deeper paths add their
        /// own separator, giving for example "&lt;dir&gt;\Data\asc.js" and
        /// "&lt;dir&gt;\config\pipes\viking".
        /// </summary>
        public static string vikingSupportData = zenvizoProgramDataDir + "Data";
        public static string vikingSupportDataASC = vikingSupportData + "\\asc.js";
        public static string zenvizoConfig = zenvizoProgramDataDir + "config";
            
        public static string vikingConfigPipes = zenvizoConfig + "\\pipes";           
        public static string zenvizoConfigPipesZenvizo = vikingConfigPipes + "\\viking";

        public static string RDGURL = "https://www.vendor.example/resources/Unified_Technical_Guide.html";
        public static string FAQURL = "https://www.vendor.example/support/faq";
        public static string TutorialsURL = "https://www.vendor.example/support/downloads/training-video-library";
        public static string LicenseURL = "https://github.com/example-org/VDesign_VCalc_Plugin/blob/main/LICENSE.md";

        public static string validRevitVersion = "2020";
        /// <summary>
        /// The revitYear setter accepts only values found in this list. Anything else falls back to
        /// "2020".
        /// </summary>
        public static List<string> supportedRevitVersions = ["2020","2021","2022","2023","2024","2025","2026"];


        public static readonly string addPng = "pack://application:,,,/ZenvizoBitmapResources/new_16.png";
        public static readonly string dupPng = "pack://application:,,,/ZenvizoBitmapResources/duplicate_16.png";
        public static readonly string copyPng = "pack://application:,,,/ZenvizoBitmapResources/copy_16.png";
        public static readonly string delPng = "pack://application:,,,/ZenvizoBitmapResources/delete_16.png";
        public static readonly string pinPng = "pack://application:,,,/ZenvizoBitmapResources/pin_16.png";
        public static readonly string unPinPng = "pack://application:,,,/ZenvizoBitmapResources/unpin_16.png";
        public static readonly string showMePng = "pack://application:,,,/ZenvizoBitmapResources/showMe_16.png";
        public static readonly string showMePngH = "pack://application:,,,/ZenvizoBitmapResources/showMe_16H.png";

        public static readonly string editPng = "pack://application:,,,/ZenvizoBitmapResources/edit_16.png";
        public static readonly string insPng = "pack://application:,,,/ZenvizoBitmapResources/insert_16.png";

        public static readonly string blankPng = "pack://application:,,,/ZenvizoBitmapResources/blank_16.png";

        public static readonly string playVideo = "pack://application:,,,/ZenvizoBitmapResources/youTube26H.png";

        public static readonly string findPng = "pack://application:,,,/ZenvizoBitmapResources/find_16.png";

        /// <summary>
        /// Some image constants carry a leading comma and an "as" alias, shaped to be appended to a
        /// select column list. The others are bare image names.
        /// </summary>
        public static readonly string loc_image = ",'vLocation16' as loc_image";

        public static readonly string edit_image = "Edit_16x16";

        public static readonly string del_image = ",'Close16x16Black' as del_image";

        public static readonly string add_image = ",'Add_16x16' as add_image";

        public static readonly string ins_image = "Add_16x16Blue";

        public static readonly string no_image = "";

        public static readonly string play_video = ",'youTube26H' as video_image";

        public static readonly string find_image = ",'find_16' as find_image";

        public static readonly string vikingExePath = "C:\\Program Files\\Zenvizo";
        /// <summary>
        /// Both default to the production endpoints. The _DEV constants can be assigned in their
        /// place at run time.
        /// </summary>
        public static string CSRStatsURL = configCommon.CSRStatsURL_PROD;
        public static string CSRSqlURL = configCommon.CSRSqlURL_PROD;

        /// <summary>
        /// Picks the data directory on first use and caches it in vpgmData. After that, the cached
        /// value is returned without looking at the disk again.
        /// </summary>
        public static string zenvizoProgramDataDir
        {
            get
            {
                if(vpgmData != "")
                {
                    return vpgmData;
                }

                // The first candidate is accepted only when its template subfolder also exists. A
                // folder without templates falls through to the environment-variable path.
                vpgmData = "C:\\ProgramData\\Zenvizo\\";
                if (Directory.Exists(vpgmData) && Directory.Exists(vpgmData + "\\vInert\\Templates"))
                {
                    return vpgmData; //typical
                }

                //got here because c:\ProgramData is not on install device
                vpgmData = Environment.GetEnvironmentVariable("ProgramData") + "\\Zenvizo\\";

                if (Directory.Exists(vpgmData))
                {
                    _ = Directory.Exists(vpgmData + "\\vInert\\Templates");
                    return vpgmData; //typical
                }
                // The fallback path is cached and returned even when it does not exist. Nothing
                // here creates it.
                return vpgmData; //for some reason c:\Programdata\Zenvizo  does not exist
            }
        }
        public static string datadir => zenvizoProgramDataDir;

        public static string userName
        {
            // Stored per user. A missing value reads as the empty string.
            get => (string)BelsaVia.Regkey.getKeyLU("Name", "", "User");
            set => BelsaVia.Regkey.setKeyLU("Name", value, "User");
        }
        public static string userRole
        {
            get => (string)BelsaVia.Regkey.getKeyLU("Role", "", "User");
            set => BelsaVia.Regkey.setKeyLU("Role", value, "User");
        }

        public static string userId
        {
            // Read with getKeyLM and trimmed, so surrounding whitespace saved with the ID is
            // ignored.
            get => ((string)BelsaVia.Regkey.getKeyLM("User", "ID", "")).Trim();
            set => BelsaVia.Regkey.setKeyLM("User", "ID", value);
        }
        public static DateTime userDateTime
        {
            get
            {
                try
                {
                    // A missing value or an unparsable string both end in the catch.
                    // DateTime.MinValue then stands for "no usable value".
                    string? s = (string?)BelsaVia.Regkey.getKeyLU("Check", "", "User");
                    return DateTime.Parse(s);
                }
                catch
                {
                    return DateTime.MinValue;
                }
            }
            set => BelsaVia.Regkey.setKeyLU("Check", value, "User");
        }
        /// <summary>
        /// Each of these checks compares the machine name with fixed host names. The first three
        /// share one host name, so that machine answers true to all three.
        /// </summary>
        public static bool isJohnMachine => (Environment.MachineName == "V18106" || Environment.MachineName == "V22010");
        public static bool isBrendanMachine => (Environment.MachineName == "V18106" || Environment.MachineName == "V22011X");
        public static bool isScottMachine => (Environment.MachineName == "V18106" || Environment.MachineName == "V22007");
        public static bool isSarahMachine => (Environment.MachineName == "V22654");
        /// <summary>
        /// True when PROD is set to any value. isOldLANLEBEXMachine, by contrast, needs the exact
        /// value "LANLEBEX".
        /// </summary>
        public static bool isProdMachine => Environment.GetEnvironmentVariable("PROD") != null;
        public static bool isOldLANLEBEXMachine => Environment.GetEnvironmentVariable("LANLEBEX") == "LANLEBEX";
        /// <summary>
        /// Contains is case-sensitive, so only an upper-case "BUILD" in the machine name counts.
        /// </summary>
        public static bool isBuildMachine => (Environment.MachineName.Contains("BUILD"));
        public static bool isVFabProductionMachine => (Environment.MachineName == "BIM-VFM-PROD");
        public static bool isVFabDevMachine => (Environment.MachineName == "BIM-VFM");


        public static bool isZenvizoMachine
        {
            get
            {
                try
                {
                    // Machines outside a domain have no USERDNSDOMAIN. They return false here
                    // before ToUpper is reached.
                    if (Environment.GetEnvironmentVariable("USERDNSDOMAIN") == null)
                    {
                        return false;
                    }

                    // Upper-casing makes the match case-insensitive: a domain such as
                    // "corp.examplecorp.local" becomes upper case and contains the marker.
                    return (Environment.GetEnvironmentVariable("USERDNSDOMAIN").ToUpper().Contains("EXAMPLECORP"));
                }
                catch
                {
                    return false;
                }
            }
        }


        public static string DigitialURL => "https://digital.vendor.example/";
        /// <summary>
        /// Settable. Every endpoint property below concatenates it on each read, so assigning a new
        /// base retargets all of them at once.
        /// </summary>
        public static string baseURL { get; set; } = "https://api.vendor.example/";

        public static string DigitalSolutionsLANLEBEXMail => baseURL + "mail/sendODAMail";

        public static string DigitalSolutionsVListMail => baseURL + "mail/sendVListMail";

        public static string DigitalSolutionsCentralSendMail => baseURL + "mail/centralSendMail";

        public static string DigitalSolutionsWorld => baseURL + "world/getSupplyNet";

        public static string getVFSLocations => baseURL + "world/getVFS";
        public static string DigitalSolutionsURL => baseURL + "DS/";

        public static string DigitalSolutionsWebTools => "https://webtools.vendor.example/";



        public static string DigitalSolutionsOcean => "https://ds-vlist-data.nyc3.cdn.digitaloceanspaces.com/";
        public static string DigitalSolutionsVideos => baseURL+"help/videos/";

        public static string DigitalSolutionsTrackingURL => baseURL+"stat/tracking";

        /// <summary>
        /// Captured once from zenvizoProgramDataDir at type initialization. vikingProgramDataTemp
        /// is built from this first value, so setting vikingProgramData later does not move the
        /// temp path.
        /// </summary>
        public static string? vikingProgramData { get; set; } = zenvizoProgramDataDir;

        /// <summary>
        /// No separator is added, so the trailing backslash of the data directory is needed:
        /// "&lt;dir&gt;\" + "temp" gives "&lt;dir&gt;\temp".
        /// </summary>
        public static string? vikingProgramDataTemp { get; set; } = vikingProgramData + "temp";

        public static string ContactUs(bool isEmea)
        {
            if (isEmea)
                return ZenvizoContactUsEMEA;
            else
                return ZenvizoContactUs;
        }
        /// <summary>
        /// Creates the images folder under the support data path when missing, so callers can write
        /// into the returned path straight away. Directory.CreateDirectory also creates any missing
        /// parent folders.
        /// </summary>
        public static string ImagesDownloadedCYNOTOR()
        {
            string filePath; 

            filePath = configCommon.vikingSupportData + "\\images\\CYNOTOR";
            if (!Directory.Exists(filePath))
            {
                _ = Directory.CreateDirectory(filePath);
            }

            return filePath;

        }

        /// <summary>
        /// Stays null until assigned elsewhere.
        /// </summary>
        public static string? revitUILanguage { get; set; } = null;

        public static string? revitYear
        {
            get => validRevitVersion;
            // Example: "2024" is kept, while "2019" or null is replaced by "2020". Assigning
            // validRevitVersion directly skips this check.
            set
            {
                if (supportedRevitVersions.Contains(value!))
                    validRevitVersion = value;
                else
                    validRevitVersion = "2020";
            }
        }

        /// <summary>
        /// Parses the stored year string, so "2024" gives 2024. The validated setter keeps the
        /// value numeric.
        /// </summary>
        public static int revitYearVal =>  Convert.ToInt32(revitYear);

        public static string? revitDisplayUnit { get; set; } = null;

        public static string MXDMPath { get; set; } = "C:\\Program Files\\Zenvizo\\core\\MXDMRoot175";
        public static string baseRegKey => @"Software\Zenvizo\common";
        public static int ShowKPA
        {
            // Read as an int with 0 as the default when the value is absent.
            get => (int)BelsaVia.Regkey.getKey(baseRegKey, "kPa", 0);
            set => BelsaVia.Regkey.setKey(baseRegKey, "kPa", value);
        }
        public static string baseRegKeyVCalc => @"Software\Zenvizo\vCalc";
        public static string baseRegKeyVDesign => @"Software\Zenvizo\vDesign";

        public enum MassSystemType { Imperial = 1, Metric = 2 }



        /// <summary>
        /// The getKeyLM value, default 1 (Imperial in MassSystemType), is the fallback when the
        /// vCalc key under baseRegKeyVCalc is absent. The setter writes both places so the two stay
        /// equal.
        /// </summary>
        public static int massSystem 
        { get => (int)BelsaVia.Regkey.getKey(baseRegKeyVCalc, "MassSystem",  BelsaVia.Regkey.getKeyLM("vCalc", "MassSystem", 1)); 
          set { BelsaVia.Regkey.setKey(baseRegKeyVCalc, "MassSystem", value);
                BelsaVia.Regkey.setKeyLM("vCalc", "MassSystem", value);
            }
        }

        public static int BarPressureDecimalPlaces
        {
            get
            {
                // Range: 2 to 4 places for Bar display
                int places = (int)BelsaVia.Regkey.getKey(baseRegKeyVCalc, "BarPressureDecimalPlaces", 3);
                // Clamped on read as well as on write, so a value edited outside this code still
                // lands in range. For example, 6 reads as 4, 1 reads as 2, and a missing value
                // gives 3.
                return Math.Max(2, Math.Min(4, places)); // Clamp between 2-4
            }
            set => BelsaVia.Regkey.setKey(baseRegKeyVCalc, "BarPressureDecimalPlaces", Math.Max(2, Math.Min(4, value)));
        }

        /// <summary>
        /// These use -1 as the final default, so they are true only when neither key holds a value.
        /// Market and vCalcMarket fall back to 1 instead, so the two cannot be told apart through
        /// those properties.
        /// </summary>
        public static bool isMarketUndefined => (int)BelsaVia.Regkey.getKey(baseRegKeyVDesign, "Market", BelsaVia.Regkey.getKeyLM("vDesign", "Market", -1)) == -1;
        public static bool isvCalcMarketUndefined => (int)BelsaVia.Regkey.getKey(baseRegKeyVCalc, "Market", BelsaVia.Regkey.getKeyLM("vCalc", "Market", -1)) == -1;
        
        public enum eMarket { Americas = 1, EMEA = 2 };

        public static int ShowLegacyPipeTypes
        {
            // Defaults to 0 when neither key holds a value. The setter writes both keys.
            get => (int)BelsaVia.Regkey.getKey(baseRegKeyVDesign, "ShowLegacyPipeTypes", BelsaVia.Regkey.getKeyLM("vDesign", "ShowLegacyPipeTypes", 0));
            set
            {
                BelsaVia.Regkey.setKey(baseRegKeyVDesign, "ShowLegacyPipeTypes", value);
                BelsaVia.Regkey.setKeyLM("vDesign", "ShowLegacyPipeTypes", value);
            }
        }

        public static int Market
        {
            // With neither key present this reads as 1, Americas, so isEMEA is false until 2 is
            // stored.
            get => (int)BelsaVia.Regkey.getKey(baseRegKeyVDesign, "Market", BelsaVia.Regkey.getKeyLM("vDesign", "Market", 1)); 
            set
            {
                BelsaVia.Regkey.setKey(baseRegKeyVDesign, "Market", value);
                BelsaVia.Regkey.setKeyLM("vDesign", "Market", value);
            }
        }
        public static bool isEMEA => (Market == (int)eMarket.EMEA);
        public static int vCalcMarket
        {
            // A separate setting from Market, kept under the vCalc keys, so the two can differ.
            get => (int)BelsaVia.Regkey.getKey(baseRegKeyVCalc, "Market", BelsaVia.Regkey.getKeyLM("vCalc", "Market", 1));
            set 
            {
                BelsaVia.Regkey.setKey(baseRegKeyVCalc, "Market", value); 
                BelsaVia.Regkey.setKeyLM("vCalc", "Market", value);
            }
        }

        /// <summary>
        /// Called on every read of the path properties below, so each read creates the config
        /// folder if it is missing. The path is built from vikingProgramData as captured at
        /// initialization.
        /// </summary>
        private static string ConfigPath()
        {
            string datadir = vikingProgramData + "config\\";

            if (!System.IO.Directory.Exists(datadir))
            {
                System.IO.Directory.CreateDirectory(datadir);
            }
            return datadir;
        }
        public static string CompanyInfoFilePath => ConfigPath() + "companyInfo.json";
        public static string vListReportJson => ConfigPath() + "report.json";


        /// <summary>
        /// Imperial and Metric use the same numbers as MassSystemType.
        /// </summary>
        public static Dictionary<string, int> dUnits = new() {  { "Undefined", -1 },   { "Imperial", 1 },  { "Metric", 2 } };

        /// <summary>
        /// dMarketComponentK is the reverse of this map, so an entry added to one must also be
        /// added to the other.
        /// </summary>
        public static Dictionary<string, int> dMarketComponent = 
            new() {         { "Component"  , 0 }, { "Restaurant", 1 },  { "Museum", 2 },  { "Library", 3 },
                            { "University", 4 },  { "Hotel", 5 },  { "Hospital", 6 },  { "Water Treatment", 7 }};

        public static Dictionary<int, string> dMarketComponentK =
            new() {        {0, "Component"  },  { 1, "Restaurant" },  { 2, "Museum" },  { 3, "Library" },
                            {4, "University" },  { 5, "Hotel" },  { 6, "Hospital"},  {7, "Water Treatment"}};
    }

}// end namespace
