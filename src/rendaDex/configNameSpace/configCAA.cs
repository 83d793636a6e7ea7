/*
 * Supplies the vInert paths and settings: data, template and work locations under the shared
 * program-data folder, config file paths, a registry-backed panel setting, the UI language, and
 * fixed lists of valid nozzle numbers and cylinder family names. The folder getters create their
 * directories on demand. The static constructor runs after all field initializers, so the base
 * folder is set when it builds traceFilePath. As a side effect, the first use of the class also
 * creates the work folder.
 */
using System.Collections.Generic;
using System.Linq;
using ZenbeRel;
using ConvertMetricImperialCAA;
using BelsaVia;

namespace configNameSpace
{
    public static class configCAA
    {
        public static string zenvizoProductsDB
        {
            get
            {
                return zenvizoProgramDataDesignManager + "data\\caa_products.vdb";
            }
        }

        public static string zenvizoDesignManagerDatPath
        {
            get
            {
                return ElvoLix.ConfigData.designManagerDatPath;
            }
        }

        /// <summary>
        /// Both accessors pass titleCAA as the last Regkey argument, so they depend on its current
        /// value.
        /// </summary>
        public static string showDockedPanel
        {
            get
            {
                return (string)Regkey.getKeyLU("dockedPanel", "Y", titleCAA);
            }

            set
            {

                Regkey.setKeyLU("dockedPanel", value, titleCAA);
            }
        }

        public static string zenvizoDesignManagerTemplates
        {
            get
            {
                return zenvizoProgramDataDesignManager + "templates\\";
            }
        }

        public static string zenvizoClassB
        {
            get
            {
                return zenvizoProgramDataDesignManager + "data\\classb.csv";
            }
        }

        /// <summary>
        /// Every vInert data, template and work path is built by appending to this.
        /// </summary>
        static string zenvizoProgramDataDesignManager { get; set; } = configCommon.vikingProgramData + "vInert\\";

        static readonly string traceFilePath;

        /// <summary>Where config files are held for Live process</summary>
        private static string ConfigPath()
        {
            // Creates the folder when it is absent, so CompanyInfoFilePath and vCalcReportOptions
            // point into a folder that exists when they return.
            string path = configCommon.vikingProgramData + "config\\";

            if (!System.IO.Directory.Exists(path))
                System.IO.Directory.CreateDirectory(path);
            return path;
        }

        public static string CompanyInfoFilePath
        {
            get
            {
                return ConfigPath() + "companyInfo.json";
            }
        }

        internal static readonly string RibbonName;
        public static string language
        {
            get
            {
                return res.Language;
            }

            set
            {
                res.Language = value;
            }
        }

        public static string vCalcReportOptions
        {
            get
            {
                return ConfigPath() + "vInertReportOptions.json";
            }
        }

        public static string zenvizoDesignManagerWork()
        {
            string path = zenvizoProgramDataDesignManager + "work\\";

            if (!System.IO.Directory.Exists(path))
                System.IO.Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// The MX200 lists take no part in ValidNozzles, validNozzles180 or validNozzles360, which
        /// are built from the MX1230 lists only.
        /// </summary>
        public static List<long> validMX200Nozzles180 = new List<long>()
        {
            889036, 889040, 889044
        };

        public static List<long> validMX200Nozzles360 = new List<long>()
        {
            889037, 889041, 889045
        };

        public static List<long> validMX1230Nozzles180 = new List<long>()
        {
            889061, 889062, 889063, 889064
        };

        public static List<long> validMX1230Nozzles360 = new List<long>()
        {
            889069, 889070, 889071, 889073
        };

        /// <summary>
        /// The 180 and 360 lists must stay above this line, because initializers run in order and
        /// Concat would throw on a null source.
        /// </summary>
        public static List<long> validMX1230Nozzles = validMX1230Nozzles180.Concat(validMX1230Nozzles360).ToList();
        /// <summary>
        /// These are copies, so changing ValidNozzles or the 180 and 360 lists leaves the MX1230
        /// lists as they are.
        /// </summary>
        public static List<long> ValidNozzles = validMX1230Nozzles.ToList();
        public static List<long> validNozzles180 = validMX1230Nozzles180.ToList();
        public static List<long> validNozzles360 = validMX1230Nozzles360.ToList();
        public static string OBNENIA2x1Cabinet { get; set; } = "OBNENIA 2x1 Cabinet";
        public static string OBNENIA2x1CabinetEx { get; set; } = "OBNENIA 2x1 Cabinet external tank";

        public static string titleCAA { get; internal set; } = "vInert";
        public static string TID { get; set; } = "vInert";

        public static Dictionary<string, string> containerFamilies = new Dictionary<string, string>()
        {
            { "S", "OBNENIA Cylinder Swivel" }, { "H", "OBNENIA Cylinder Horizontal" },
            { "N", "OBNENIA Cylinder Vertical" }, { "V", "OBNENIA Cylinder Vertical with check valve" }
        };

        /// <summary>
        /// RibbonName copies titleCAA once here, so a later change to titleCAA does not reach it;
        /// building traceFilePath also creates the work folder.
        /// </summary>
        static configCAA()
        {
            traceFilePath = zenvizoDesignManagerWork() + "trace.json";
            RibbonName = titleCAA;
        }
    }
}
