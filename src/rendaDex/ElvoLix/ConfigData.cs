/*
 * Exposes application settings as properties that read and write registry values under regKey,
 * with each registry getter passing a default that applies while nothing is stored. Most values
 * sit directly under regKey; connection, the decimal-place counts and the trailing-zero flags pass
 * an extra subpath argument (k0, k1 or k2). The decimal-place and trailing-zero settings reuse the
 * value names var1 to var6 under different subpaths. The setters of massSystem, Market and
 * hideEmptySpaces also raise the static configChangedEvent with a name and the new value. Altitude
 * is persisted as meters in text form and converted on every read.
 */
using configNameSpace;
using BelsaVia;
using ZenbeRel;
using System.Collections.Generic;


namespace ElvoLix
{
    /// <summary>
    /// Class for Configurable Settings that need to be used throughout the application.
    /// Values can of the registry key can be used ina  property.
    /// </summary>
    public class ConfigData
    {
        /// <summary>
        /// Subpath for the six decimal-place counts. k2 holds the matching trailing-zero flags
        /// under the same names, so var1 pairs the two _con settings, var2 the _ft ones, and so on
        /// up to var6 for _psi.
        /// </summary>
        readonly string k1 = @"\Values\DecimalPlaces";
        readonly string k2 = @"\Values\NoTrailingZeros";
        /// <summary>
        /// Subpath used only by the connection setting.
        /// </summary>
        readonly string k0 = @"\Values";

        //List of languages to select from in config menu
        public Dictionary<string, string> languageItems = new Dictionary<string, string>
       {
           { "English", "en" },
           { "German", "de" }
       };


        //List of Nozzle Catalog items
        public Dictionary<string, string> dNozzle = new Dictionary<string, string>
       {
           { "NPT/ANSI", "NPT/ANSI" },
       };

        //Connection options
        public Dictionary<string, int> dConnection = new Dictionary<string, int>
       {
            { "Threaded", 1 },
            { "Welded", 0 },
       };

        //version and market combinations
        public Dictionary<string, eMarket> dMarket = new Dictionary<string, eMarket>
        {
            { "Americas" , eMarket.Americas }
        };

        /// <summary>
        /// The market list starts with Americas only; EMEA is added when the configCommon flag
        /// checked below is set, so the menu choices depend on the machine.
        /// </summary>
        public ConfigData()
        {
            // regKey is static and built from configCAA.titleCAA, so the logged path follows that
            // title.
            log.info(log.eApp.Socketnewsdlg, "OXEO Design Assistant CADPlugin Registry :" + regKey);
            if (configCommon.isJohnMachine)
            {
                dMarket.Add("EMEA",eMarket.EMEA);
            }
        }
        /// <summary>
        /// Only logs the culture reported by res.getCulture; no settings are read here.
        /// </summary>
        public void init()
        {
            log.info(log.eApp.Socketnewsdlg,
               "Language is:" + ZenbeRel.res.getCulture()
                );

        }


        /// <summary>
        /// Registry Path
        /// </summary>
        public static string regKey => @"Software\Viking\" + configCAA.titleCAA + @"\Defaults";


        /// <summary>
        /// System configuration parameters, access from a configuration property with this key
        /// </summary>
        //Regkey Access of System configuration parameters
        public int massSystem
        {
            get
            {
                // Defaults to 1 while no MassSystem value is stored.
                return (int)Regkey.getKey(regKey, "MassSystem", 1);
            }
            set
            {
                // The registry is written first, then the unit switch gets whether value equals 1,
                // then the event fires, so a handler reading massSystem already sees the new
                // value.
                Regkey.setKey(regKey, "MassSystem", value);
                // Unit conversion is switched before the event fires, so handlers see the new unit
                // mode.
                ConvertMetricImperialCAA.convertMetricImperialCAA.setImperialMetric(value == 1, true);
                // Handlers tell settings apart by this exact name string; Market raises "market"
                // in lowercase and hideEmptySpaces raises "hideEmptySpaces".
                configChangedEvent?.Invoke("MassSystem", value);

            }
        }

        public string pipeDetails
        {
            get
            {
                // Free text with default "off"; the setter writes any string it is given.
                return (string)Regkey.getKey(regKey, "pipeDetails", "off");
            }
            set
            {
                Regkey.setKey(regKey, "pipeDetails", value);

            }
        }

        /// <summary>
        /// Time out
        /// </summary>
        public int MXDMTimeout
        {
            get
            {
                // Default of 8 applies until a value is written.
                return (int)Regkey.getKey(regKey, "MXDMTimeout", 8);
            }
            set
            {
                Regkey.setKey(regKey, "MXDMTimeout", value);
            }
        }

        /// <summary>
        /// Path
        /// </summary>
        public static string projectPath
        {
            get
            {
                // Static, so it is readable without an instance; the default path from
                // configCAA.zenvizoDesignManagerWork is computed on every read, even when
                // ProjektPfad is stored.
                return (string)Regkey.getKey(regKey, "ProjektPfad", configCAA.zenvizoDesignManagerWork());
            }
            set
            {
                Regkey.setKey(regKey, "ProjektPfad", value);
            }
        }


        /// <summary>
        /// System selection of Nitrogen or Argon
        /// </summary>
        public int System
        {
            get
            {
                // The enum default is boxed into getKey and the result is cast to int, so callers
                // compare against the eAgent values as ints.
                return (int)Regkey.getKey(regKey, "System", Configuration.eAgent.Nitrogen);
            }
            set
            {
                Regkey.setKey(regKey, "System", value);
            }
        }

        //System Type (OXEO/OXEOPro)
        public int SystemType
        {
            get
            {
                return (int)Regkey.getKey(regKey, "SystemType", Configuration.eSystemType.OXEOPRO);
            }
            set
            {
                Regkey.setKey(regKey, "SystemType", value);
            }
        }

        /// <summary>
        /// Nozzle Selection (NPT/ANSI, etc)
        /// </summary>
        public string nozzle
        {
            get
            {
                return (string)Regkey.getKey(regKey, "Duesenkatalog", "NPT/ANSI");
            }
            set
            {
                Regkey.setKey(regKey, "Duesenkatalog", value);
            }
        }

        /// <summary>
        /// Welded or Thread
        /// </summary>
        public int connection
        {
            get
            {
                // Read and written under the k0 subpath; the stored 1 or 0 matches the Threaded
                // and Welded values in dConnection.
                return (int)Regkey.getKey(regKey, "Verbindung", 1, k0);
            }
            set
            {
                Regkey.setKey(regKey, "Verbindung", value, k0);
            }
        }


        /// <summary>
        /// NFPA or CEA
        /// </summary>
        public int guideline
        {
            get
            {
                // In the Americas market the stored value is ignored and 10 is returned. The
                // setter still writes, so the stored value takes effect again once Market changes.
                return isAmericas ? 10 : (int)Regkey.getKey(regKey, "Richtlinie", 10);
            }
            set
            {
                Regkey.setKey(regKey, "Richtlinie", value);
            }
        }

        public int approval
        {
            get
            {
                return (int)Regkey.getKey(regKey, "Approval", 501);
            }
            set
            {
                Regkey.setKey(regKey, "Approval", value);
            }
        }

        public int hazardScope
        {
            get
            {
                return (int)Regkey.getKey(regKey, "HazardScope", 1600);
            }
            set
            {
                Regkey.setKey(regKey, "HazardScope", value);
            }
        }

        /// <summary>
        /// Altitude in Feet
        /// </summary>
        public double altitude
        {
            // Nothing in feet is persisted; each read takes the stored meters from altitudeNC and
            // converts them.
            get
            {
                // returns Metric or Imperial altitude
                return ConvertMetricImperialCAA.convertMetricImperialCAA.MtoF(altitudeNC, true, false);
            }
            set
            {
                //sets in meters
                double meters = ConvertMetricImperialCAA.convertMetricImperialCAA.FtoM(value, false);
                // Stored as text with two decimals, so 304.8012 meters is written as "304.80". N2
                // also inserts the current culture's group separator for values of 1000 or more.
                Regkey.setKey(regKey, "altitude", meters.ToString("N2"));
            }
        }

        /// <summary>
        /// Altitude in Meters
        /// </summary>
        public double altitudeNC
        {
            get
            {
                double meters;
                // If the text cannot be parsed, TryParse leaves meters at 0, so an unreadable
                // stored value reads as zero altitude instead of throwing.
                double.TryParse((string)Regkey.getKey(regKey, "altitude", "0"), out meters);
                return meters;
            }
        }

        /// <summary>
        /// Decimal Points Metric
        /// </summary>
        public int decimalPts_con
        {
            get
            {
                // Defaults to 2 places; this var1 under k1 pairs with trailZero_con's var1 under
                // k2.
                return (int)Regkey.getKey(regKey, "var1", 2, k1);
            }
            set
            {
                Regkey.setKey(regKey, "var1", value, k1);

            }
        }

        /// <summary>
        /// Decimal Points
        /// </summary>
        public int decimalPts_ft
        {
            get
            {
                return (int)Regkey.getKey(regKey, "var2", 2, k1);
            }
            set
            {
                Regkey.setKey(regKey, "var2", value, k1);

            }
        }

        /// <summary>
        /// Decimal Points
        /// </summary>
        public int decimalPts_ft2
        {
            get
            {
                return (int)Regkey.getKey(regKey, "var3", 2, k1);
            }
            set
            {
                Regkey.setKey(regKey, "var3", value, k1);

            }
        }

        /// <summary>
        /// Decimal Points
        /// </summary>
        public int decimalPts_ft3
        {
            get
            {
                return (int)Regkey.getKey(regKey, "var4", 2, k1);
            }
            set
            {
                Regkey.setKey(regKey, "var4", value, k1);

            }
        }

        /// <summary>
        /// Decimal Points
        /// </summary>
        public int decimalPts_lb
        {
            get
            {
                return (int)Regkey.getKey(regKey, "var5", 2, k1);
            }
            set
            {
                Regkey.setKey(regKey, "var5", value, k1);

            }
        }

        /// <summary>
        /// Decimal Points
        /// </summary>
        public int decimalPts_psi
        {
            get
            {
                return (int)Regkey.getKey(regKey, "var6", 2, k1);
            }
            set
            {
                Regkey.setKey(regKey, "var6", value, k1);

            }
        }


        /// <summary>
        /// Trailing Zeros Conversion
        /// </summary>
        public bool trailZero_con
        {
            get
            {
                // Only the exact lowercase text "true" reads as true. Any other stored text,
                // including "True", reads as false, while a missing value reads true through the
                // default.
                return (string)Regkey.getKey(regKey, "var1", "true", k2) == "true";
            }
            set
            {
                // Written as lowercase text so that the getters' exact comparison matches.
                Regkey.setKey(regKey, "var1", value ? "true" : "false", k2);

            }
        }

        /// <summary>
        /// Trailing Zeros
        /// </summary>
        public bool trailZero_ft
        {
            get
            {
                return (string)Regkey.getKey(regKey, "var2", "true", k2) == "true";
            }
            set
            {
                Regkey.setKey(regKey, "var2", value ? "true" : "false", k2);
            }
        }

        /// <summary>
        /// Trailing Zeros
        /// </summary>
        public bool trailZero_ft2
        {
            get
            {
                return (string)Regkey.getKey(regKey, "var3", "true", k2) == "true";
            }
            set
            {
                Regkey.setKey(regKey, "var3", value ? "true" : "false", k2);
            }
        }

        /// <summary>
        /// Trailing Zeros
        /// </summary>
        public bool trailZero_ft3
        {
            get
            {
                return (string)Regkey.getKey(regKey, "var4", "true", k2) == "true";
            }
            set
            {
                Regkey.setKey(regKey, "var4", value ? "true" : "false", k2);
            }
        }

        /// <summary>
        /// Trailing Zeros
        /// </summary>
        public bool trailZeros_lb
        {
            get
            {
                return (string)Regkey.getKey(regKey, "var5", "true", k2) == "true";
            }
            set
            {
                Regkey.setKey(regKey, "var5", value ? "true" : "false", k2);
            }
        }

        /// <summary>
        /// Trailing Zeros
        /// </summary>
        public bool trailZero_psi
        {
            get
            {
                return (string)Regkey.getKey(regKey, "var6", "true", k2) == "true";
            }
            set
            {
                Regkey.setKey(regKey, "var6", value ? "true" : "false", k2);
            }
        }

        public static string MXDMPath
        {
            get
            {
                // The DesignManager paths below append to this value on every access, so a change
                // in configCommon.MXDMPath shows up at once.
                return configCommon.MXDMPath;
            }
        }

        public static string designManagerDatPath
        {
            get
            {
                return MXDMPath + "\\DesignManager.dat";
            }
        }
        /// <summary>
        /// An instance property although it uses only static data, unlike designManagerDatPath.
        /// </summary>
        public string designManagerBrandDatPath
        {
            get
            {
                return MXDMPath + "\\DesignManager.brand";
            }
        }

        public string designManagerExePath
        {
            get
            {
                return MXDMPath + "\\DesignManager.exe";
            }
        }


        public eMarket Market
        {
            get
            {
                // Stored as an int and cast back; a stored number outside 1 and 2 still casts to
                // eMarket without error.
                return (eMarket)(int)Regkey.getKey(regKey, "Market", eMarket.Americas);
            }
            set
            {
                // The enum is written as its int value, 1 or 2.
                Regkey.setKey(regKey, "Market", (int)value);
                configChangedEvent?.Invoke("market", (int)value);

            }
        }

        /// <summary>
        /// Reads through the shared table.config instance rather than this object; both read the
        /// same registry value.
        /// </summary>
        public bool isAmericas => table.config.Market == eMarket.Americas;


        /// <summary>
        /// Changed event dispatcher
        /// </summary>
        public delegate void configChangedEventDelegate(string actionName, long id);
        /// <summary>
        /// Static, so one subscription receives changes from every ConfigData instance; the id is
        /// the int setting value widened to long.
        /// </summary>
        public static event configChangedEventDelegate configChangedEvent;

        #region localVariables
        public int hideEmptySpaces
        {
            get
            {
                // Defaults to 1 while nothing is stored.
                return (int)Regkey.getKey(regKey, "hideEmptySpaces", 1);
            }
            set
            {
                Regkey.setKey(regKey, "hideEmptySpaces", value);
                configChangedEvent?.Invoke("hideEmptySpaces", value);

            }
        }
        #endregion

        /// <summary>
        /// Numbering starts at 1; these ints are what Market stores in the registry.
        /// </summary>
        public enum eMarket
        {
            Americas = 1,
            EMEA = 2
        }


    }
}
