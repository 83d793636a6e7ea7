/*
 * Holds the add-in's process-wide settings in one static class: folder and file paths, web
 * endpoints, registry-backed user preferences, lists of accepted fitting and nozzle family names,
 * and the tables that describe each ribbon button. Many paths hang off zenvizoProgramData, which
 * is copied from configCommon when the type initializes. Some derived paths are fixed at that
 * moment, while property getters rebuild theirs on every read, so reassigning zenvizoProgramData
 * later moves only the getter-based ones. Preferences go through getKeyLU and setKeyLU under a
 * per-user key named from title; both swallow every registry error, so reads fall back to a
 * default and failed writes do nothing. The ribbon dictionaries map a button key to a ribbonInfo
 * whose unset string fields stay null.
 */
using configNameSpace;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using vDesignData;
using BelsaVia;

namespace utilsNameSpace {
    /// <summary>
    /// Static field initializers run once, in textual order, when the type is first touched. Paths
    /// built in initializers further down read zenvizoProgramData at that moment, so reordering
    /// these declarations can leave a path built from an empty or default value.
    /// </summary>
    public static class config {

        /// <summary>
        /// Feeds regKey, so assigning a new title through the internal setter moves every later
        /// read and write made by getKeyLU, setKeyLU, getKeyLM, setKeyLM and deleteKeyLU to a
        /// different key; values written under the old title are not carried over.
        /// </summary>
        public static string title { get; internal set; } = "vDesign";

        /// <summary>
        /// Cache for revitProgramDataDir: the empty string means the directory has not been
        /// resolved yet, and any non-empty value is returned as is on every later read.
        /// </summary>
        private static string rpgmData = "";

        /// <summary>
        /// Rebuilt on each read rather than stored, so it always follows the current title. With
        /// title "vDesign" the key path ends in a backslash followed by vDesign under the fixed
        /// Software prefix, and the registry helpers append a backslash plus a subKey to it.
        /// </summary>
        public static string regKey {
            get {
                return @"Software\Zenvizo\" + config.title;
            }
        }

        // --------------------------------------------------------------------------------

        public static string reviUILanguage { get; set; } = "";

        // --------------------------------------------------------------------------------

        public static string revitProgramDataDir {
            // Resolves once and caches: the first read probes the fixed C: location, falls back to
            // the ProgramData environment variable, and stores whichever candidate it picked in
            // rpgmData.
            get {
                // Any non-empty cache short-circuits the probing, so a directory that appears or
                // disappears later is not noticed for the rest of the process.
                if (rpgmData != "") {
                    return rpgmData;
                }
#pragma warning disable S1075 // URIs should not be hardcoded
                // The candidate is written into the cache before it is checked, so when the check
                // fails the next assignment overwrites it. Both candidates end in a backslash, so
                // callers can append a folder name directly.
                rpgmData = @"C:\ProgramData\Autodesk\";
                if (Directory.Exists(rpgmData)) {
                    // Returning here skips the environment variable entirely, even if it points to
                    // a different drive.
                    return rpgmData;
                }
                // Fallback built from the ProgramData environment variable; if that variable is
                // unset, string concatenation treats null as empty and the result is only the
                // trailing folder part, with no drive.
                rpgmData = Environment.GetEnvironmentVariable("ProgramData") + @"\Autodesk\";
#pragma warning restore S1075 // URIs should not be hardcoded
                var R = Directory.Exists(rpgmData);
                // Returned and cached whether or not the fallback directory exists, so callers get
                // a path even when neither location is present and must handle a missing folder
                // themselves.
                return rpgmData;
            }
        }

        // --------------------------------------------------------------------------------

        public static string datadir {
            // Reads configCommon.zenvizoProgramDataDir live on every access, unlike
            // zenvizoProgramData, which copies the same value only once during type
            // initialization.
            get {
                return configCommon.zenvizoProgramDataDir;
            }
        }

        // --------------------------------------------------------------------------------

        public static string zenvizoProgramData { get; set; } = datadir;

        // --------------------------------------------------------------------------------

        public static string zenvizoProgramDataRevit { get; set; } = zenvizoProgramData + @"Revit\";

        // --------------------------------------------------------------------------------

        public static string zenvizoProgramDataRevitFamilies {
            // Rebuilt on every read from zenvizoProgramDataRevit, which was itself fixed at type
            // initialization. Assigning zenvizoProgramDataRevit later moves this path, but
            // assigning zenvizoProgramData does not.
            get {
                return zenvizoProgramDataRevit + @"Families\";
            }
        }

        // --------------------------------------------------------------------------------

        public static string zenvizoProgramDataRevitFamiliesYear {
            // Same base as zenvizoProgramDataRevitFamilies with a year folder added. For example,
            // if zenvizoProgramDataRevit were X:\Data\Revit\ and revitYear were N, the result is
            // X:\Data\Revit\Families\N\. getFamilyPath builds on this value, so family files are
            // always sought under the year-specific folder.
            get {
                return zenvizoProgramDataRevit + @"Families\" + configCommon.revitYear + @"\";
            }
        }

        // --------------------------------------------------------------------------------

        public static string annotationProjectFolder {
            // The three SymbolManager folders (Project, Library, Work) share one pattern and read
            // zenvizoProgramData and revitYear on each access, so unlike zenvizoProgramDataRevit
            // they follow a reassigned zenvizoProgramData. Each ends with a backslash and is not
            // created here.
            get {
                return zenvizoProgramData + @"SymbolManager\Project\" + configCommon.revitYear + @"\";
            }
        }

        // --------------------------------------------------------------------------------

        public static string annotationLibraryFolder {
            // Same layout as annotationProjectFolder, with Library as the middle folder.
            get {
                return zenvizoProgramData + @"SymbolManager\Library\" + configCommon.revitYear + @"\";
            }
        }

        // --------------------------------------------------------------------------------

        public static string annotationWorkFolder {
            // Same layout again, with Work as the middle folder; unlike zenvizoDesignManagerWork,
            // no directory is created.
            get {
                return zenvizoProgramData + @"SymbolManager\Work\" + configCommon.revitYear + @"\";
            }
        }

        // --------------------------------------------------------------------------------

        public static string getFamilyPath(string subFolder, string name) {
            // The path is the year families folder followed by subFolder, a separator, the name
            // and ".rfa". The name should come without an extension, because ".rfa" is always
            // appended.
            return zenvizoProgramDataRevitFamiliesYear + subFolder + @"\" + name + ".rfa";
        }

        // --------------------------------------------------------------------------------

#pragma warning disable IDE0052 // Remove unread private members
        private static string zenvizoProgramDataDesignManager { get; set; } = zenvizoProgramData + @"CleanAgentAssistant\";
#pragma warning restore IDE0052 // Remove unread private members

        // --------------------------------------------------------------------------------

        public static string zenvizoProductsDB() {
#pragma warning disable S1075 // URIs should not be hardcoded
            // A fixed absolute path: the two literals join into one string, and the result depends
            // neither on zenvizoProgramData nor on any registry setting.
            return @"C:\Program Files\Zenvizo\net" + @"\Data\products.db";
#pragma warning restore S1075 // URIs should not be hardcoded
        }

        // --------------------------------------------------------------------------------

        public static string zenvizoDesignManagerTemplates() {
            // Built from the private design-manager path that was fixed at type initialization.
            // The folder is returned without an existence check, so callers reading templates must
            // cope with a missing directory.
            return zenvizoProgramDataDesignManager + @"templates\";
        }

        // -------------------------------------------------------------------------------
        /// <summary>
        /// picture directory
        /// where the show Me pictures are.
        /// </summary>
        internal static readonly string showMePng = zenvizoProgramData + @"vCalc\resources\showMe.png";

        // --------------------------------------------------------------------------------
        public static string zenvizoDesignManagerWork() {
            // Same base as zenvizoDesignManagerTemplates, but the folder is created on demand
            // before it is returned, so callers can write into it straight away.
            var w = zenvizoProgramDataDesignManager + @"work\";
            if (!Directory.Exists(w)) {
                // Directory.CreateDirectory also creates any missing parent folders. Errors such
                // as a denied write are not caught here and reach the caller.
                Directory.CreateDirectory(w);
            }
            // Returned with a trailing backslash so file names can be appended directly.
            return w;
        }

        // ============================================================

        public static string pipeTag { set; get; } = "OBNENIA Pipe Tag";
        /// <summary>
        /// Like pipeTag, these hold tag family names as plain settable properties. They are not
        /// persisted to the registry, so an assignment lasts only for the running process.
        /// </summary>
        public static string pipeFittingTag { set; get; } = "OBNENIA Pipe Fitting Tag";
        public static string nozzleTag { set; get; } = "OBNENIA Nozzle Tag";

        // --------------------------------------------------------------------------------

        public static bool isJohnMachine { get { return (Environment.MachineName == "WS-DEV-01" || Environment.MachineName == "WS-DEV-02"); } }

        // --------------------------------------------------------------------------------

        public static bool isBrendanMachine { get { return (Environment.MachineName == "WS-DEV-03"); } }

        // --------------------------------------------------------------------------------

        public static bool isDevMachine { get { return (Environment.GetEnvironmentVariable("DEV") != null); } }

        // --------------------------------------------------------------------------------

        public static bool isProdMachine { get { return (Environment.GetEnvironmentVariable("PROD") != null); } }

        // --------------------------------------------------------------------------------
        public static string ShowRibbonText {
            // Reads the value showRibbonText directly under regKey (empty subKey) and defaults to
            // "N" when the key or value is missing or the read fails. A value stored with a
            // non-string registry type comes back as null through the as cast.
            get { return getKeyLU("showRibbonText", "N", "") as string; }
            // Writes to the same place. setKeyLU swallows failures, so after a failed write the
            // getter keeps returning the old value.
            set { setKeyLU("showRibbonText", value, ""); }
        }

        // --------------------------------------------------------------------------------

        public static string DigitialURL {
            get {
                // Base address that RDGURL, FAQURL and TutorialsURL extend; it ends with a slash,
                // and those fields add their path segment without a leading one.
                return "https://digital.vendor.example/";
            }
        }

        /// <summary>
        /// The interpolated string has no placeholders, so this is effectively a constant; as a
        /// public non-readonly field, any code can reassign it.
        /// </summary>
        public static string DigitalSolutionsProductData = $"https://static-data.vendor.example/RevitFamilies/";
        public static string DigitalSolutionsURL {
            get {
                return "https://api.vendor.example/DS/";
            }
        }

        public static string DigitalSolutionsWebTools {
            get {
                // DigitalSolutionsSupportData is built from this value at type initialization, and
                // the trailing slash lets it append its segment directly.
                return "https://webtools.vendor.example/";
            }
        }

        /// <summary>
        /// Evaluated once at type initialization from the DigitalSolutionsWebTools getter, giving
        /// that base followed by supportData/. Later reads of the field do not re-run the getter.
        /// </summary>
        public static string DigitalSolutionsSupportData = $"{DigitalSolutionsWebTools}supportData/";

        /// <summary>
        /// Like FAQURL and TutorialsURL below, this field captures DigitialURL once at
        /// initialization; reassigning one of these fields does not affect the others.
        /// </summary>
        public static string RDGURL = $"{DigitialURL}app/";

        /// <summary>
        /// FAQURL and TutorialsURL append a segment with no trailing slash, so unlike RDGURL they
        /// do not end in a slash.
        /// </summary>
        public static string FAQURL = $"{DigitialURL}faqs";
        public static string TutorialsURL = $"{DigitialURL}tutorials";

        /// <summary>
        /// Chooses between two tracking endpoints on every read: the variant with an explicit port
        /// when isDevMachine is true, which is whenever a DEV environment variable exists
        /// regardless of its value, and the plain one otherwise.
        /// </summary>
        public static string DigitalSolutionsTrackingURL {
            get {
                if (isDevMachine) {
                    return "https://api.vendor.example:449/stat/tracking";
                } else {
                    return "https://api.vendor.example/stat/tracking";
                }
            }
        }

        // =====================================================================
        // returns a connection for registry values under this product

        public static object getKeyLU(string key, object defaultValue, string subKey = "") {
            // Any exception from opening or reading the key, such as a security error, is
            // swallowed and the default is returned, so callers cannot tell a missing value from a
            // failed read.
            try {
                // Opens regKey plus a backslash plus subKey under the current user, read-only. The
                // using disposes the handle on every exit path, including the early return.
                using (RegistryKey rk = Registry.CurrentUser.OpenSubKey($@"{regKey}\{subKey}")) {
                    // OpenSubKey yields null when the key does not exist, which falls through to
                    // the default.
                    if (rk != null) {
                        // GetValue returns the stored object with its registry type intact: a
                        // string value comes back as a string and a DWORD as an int, which is why
                        // string-typed callers use an as cast.
                        object o = rk.GetValue(key);
                        // Null means the value name is absent. An existing but empty string is
                        // returned as is and is not replaced by the default.
                        if (o != null) {
                            return o;
                        }
                    }
                }
            } catch {
            }
            // Reached when the key or value is missing or an exception was caught; defaultValue
            // may itself be null, as lastProductVersion passes.
            return defaultValue;
        }

        // --------------------------------------------------------------------------------

        private static object getKeyLM(string key, object defaultValue, string subKey = "") {
            // Mirror of getKeyLU against the local-machine hive instead of the current user; it is
            // private, and the same swallow-and-default rules apply.
            try {
                // Read-only open of the same relative path that getKeyLU uses, but under
                // HKEY_LOCAL_MACHINE.
                using (var rk = Registry.LocalMachine.OpenSubKey($@"{regKey}\{subKey}")) {
                    if (rk != null) {
                        var o = rk.GetValue(key);
                        if (o != null) {
                            return o;
                        }
                    }
                }
            } catch {
            }
            return defaultValue;
        }

        // --------------------------------------------------------------------------------

        public static void setKeyLU(string key, object o, string subKey = "") {
            // Every exception is swallowed, so when a write fails, for example because the key
            // cannot be written, there is no trace and the caller is not told.
            try {
                // Ensures the product key itself exists before the subkey is created; the handle
                // is disposed at once because only its creation matters.
                Registry.CurrentUser.CreateSubKey(regKey)?.Dispose();
                // Creates regKey plus subKey if it is missing, or opens it for writing; with an
                // empty subKey the value lands directly under the product key.
                using (var rk = Registry.CurrentUser.CreateSubKey($@"{regKey}\{subKey}", true)) {
                    if (rk != null) {
                        // SetValue picks the registry type from the runtime type: strings are
                        // stored as strings and an int as a DWORD. A double such as 6.4 has no
                        // native registry type and is stored as its string form, which the double
                        // getters below parse back.
                        rk.SetValue(key, o);
                        return;
                    }
                }
            } catch {
            }
        }

        // --------------------------------------------------------------------------------

        private static void setKeyLM(string key, object o, string subKey = "") {
            // Mirror of setKeyLU on the local-machine hive. Writing there usually needs elevated
            // rights, and any resulting failure is swallowed just as in the per-user variant.
            try {
                Registry.LocalMachine.CreateSubKey(regKey)?.Dispose();
                // Same create-or-open step as setKeyLU; the using disposes the key after the
                // single write.
                using (var rk = Registry.LocalMachine.CreateSubKey($@"{regKey}\{subKey}", true)) {
                    if (rk != null) {
                        rk.SetValue(key, o);
                        return;
                    }
                }
            } catch {
            }
        }

        // --------------------------------------------------------------------------------

        public static void deleteKeyLU(string key) {
            // The argument names a subkey under regKey, not a value, and DeleteSubKeyTree removes
            // it together with everything beneath it.
            try {
                Registry.CurrentUser.DeleteSubKeyTree(regKey + @"\" + key);
                // Both outcomes are logged as warnings. A key that does not exist makes
                // DeleteSubKeyTree throw, so it is reported as not deleted, together with the
                // exception message.
                log.warn(log.eApp.config, "The registry key " + regKey + @"\" + key + " was deleted");
            } catch (Exception ex) {
                log.warn(log.eApp.config, "The registry key " + regKey + @"\" + key + " was not deleted ex:" + ex.Message);
            }
        }

        // --------------------------------------------------------------------------------

        public static string lastProductVersion {
            // Stored under the Server subkey with null as the default, so callers see null both
            // when nothing was saved and when the read failed.
            get { return getKeyLU("lastProductVersion", null, "Server") as string; }
            // Assigning null passes null to SetValue, which rejects it; setKeyLU swallows that
            // exception, so the old value stays in place.
            set { setKeyLU("lastProductVersion", value, "Server"); }
        }

        public static string lastSymbolManagerVersion {
            // The value name carries revitYear, so each Revit year keeps its own entry in the same
            // Server subkey; for a revitYear of N the name is lastSymbolManagerVersion-N.
            get { return getKeyLU("lastSymbolManagerVersion-" + configCommon.revitYear, null, "Server") as string; }
            set { setKeyLU("lastSymbolManagerVersion-" + configCommon.revitYear, value, "Server"); }
        }

        // --------------------------------------------------------------------------------

        public static double PipeLengthM {
            // The six length and distance settings share the CutsNCouplings subkey and one
            // pattern: read the stored string, or a string default when it is missing, and parse
            // it as a double. With nothing saved this returns 6.4; after the setter stores 7.5,
            // the getter parses that text back to 7.5. Parsing uses the current culture, as does
            // the conversion SetValue makes. A non-string registry value becomes null through the
            // as cast, and double.Parse then throws.
            get { return double.Parse(getKeyLU("PipeLengthM", "6.4", "CutsNCouplings") as string); }
            // The value is boxed as a double, and setKeyLU stores it as text.
            set { setKeyLU("PipeLengthM", value, "CutsNCouplings"); }
        }

        // --------------------------------------------------------------------------------

        public static double PipeLengthI {
            // Default is 21.0 when nothing is stored; the read and parse path matches PipeLengthM.
            get { return double.Parse(getKeyLU("PipeLengthI", "21.0", "CutsNCouplings") as string); }
            set { setKeyLU("PipeLengthI", value, "CutsNCouplings"); }
        }

        // --------------------------------------------------------------------------------

        public static double MinLengthM {
            // Default is 150.00. The default string is parsed on each read, so 150.00 and 150 give
            // the same double.
            get { return double.Parse(getKeyLU("MinLengthM", "150.00", "CutsNCouplings") as string); }
            set { setKeyLU("MinLengthM", value, "CutsNCouplings"); }
        }

        // --------------------------------------------------------------------------------

        public static double MinLengthI {
            // Default is 0.5. A stored string that is not a number, such as an empty string, makes
            // double.Parse throw a FormatException out of this getter.
            get { return double.Parse(getKeyLU("MinLengthI", "0.5", "CutsNCouplings") as string); }
            set { setKeyLU("MinLengthI", value, "CutsNCouplings"); }
        }

        // --------------------------------------------------------------------------------

        public static double FittingDistanceM {
            // Default is 150.0; shares the CutsNCouplings subkey with the other five settings.
            get { return double.Parse(getKeyLU("FittingDistanceM", "150.0", "CutsNCouplings") as string); }
            set { setKeyLU("FittingDistanceM", value, "CutsNCouplings"); }
        }

        // --------------------------------------------------------------------------------

        public static double FittingDistanceI {
            // Default is 6.0. As with the others, the setter writes through setKeyLU, which
            // swallows failures, so the getter may keep returning the old value.
            get { return double.Parse(getKeyLU("FittingDistanceI", "6.0", "CutsNCouplings") as string); }
            set { setKeyLU("FittingDistanceI", value, "CutsNCouplings"); }
        }

        // --------------------------------------------------------------------------------

        public static List<string> validGroovedFittings = [
            "VPFL Grooved ADACAP",
            "VPFL Grooved Concentric Reducer",
            "VPFL Grooved Coupling FL",
            "VPFL Grooved Coupling",
            "VPFL Grooved Cross",
            "VPFL Grooved Eccentric Reducer",
            "VPFL Grooved Elbow SR",
            "VPFL Grooved Elbow",
            "VPFL Grooved End Cap",
            "VPFL Grooved Flange Adapter",
            "VPFL Grooved Tee MPT Branch",
            "VPFL Grooved Tee SR",
            "VPFL Grooved Tee",
            "VPF Weld Olet"
        ];

        // ----------

        public static List<string> validThreadedFittings = [
            "VPF Threaded Cap",
            "VPF Threaded Coupling",
            "VPF Threaded Cross",
            "VPF Threaded Elbow",
            "VPF Threaded Flange",
            "VPF Threaded Reducer",
            "VPF Threaded Tee",
            "VPF Threaded Union",
            "VPF Weld Olet"
        ];

        // ----------

        public static List<string> validMIFittings = [
            "VPF MI Threaded Cap",
            "VPF MI Threaded Coupling",
            "VPF MI Threaded Cross",
            "VPF MI Threaded Elbow",
            "VPF MI Threaded Flange",
            "VPF MI Threaded Reducer",
            "VPF MI Threaded Tee",
            "VPF MI Threaded Union"
        ];

        // ----------

        public static List<string> validGroovedFittingsMetric = [
            "VPFL M Grooved Elbow",
            "VPFL M Grooved Cross",
            "VPFL M Grooved Tee",
            "VPFL M Weld Olet",
            "VPFL M Grooved Coupling",
            "VPFL M Grooved Reducer",
            "VPFL M Grooved Cap",
            "VPFL M Grooved ADACAP",
            "VPFL M Grooved Coupling FL",
            "VPFL M Grooved Eccentric Reducer",
            "VPFL M Grooved Elbow SR",
            "VPFL M Grooved Flange Adapter",
            "VPFL M Grooved Tee MPT Branch",
            "VPFL M Grooved Tee SR"
        ];

        // ----------

        public static List<string> validThreadedFittingsMetric = [
            "VPF M Threaded Cap",
            "VPF M Threaded Coupling",
            "VPF M Threaded Cross",
            "VPF M Threaded Elbow",
            "VPF M Threaded Flange",
            "VPF M Threaded Reducer",
            "VPF M Threaded Tee",
            "VPF M Threaded Union",
            "VPF M Threaded Weld Olet",
        ];

        // ----------

        public static List<string> validMIFittingsMetric = [
            "VPF M MI Threaded Elbow",
            "VPF M MI Threaded Tee",
            "VPF M MI Threaded Cross",
            "VPF M MI Threaded Reducer",
            "VPF M MI Threaded Union",
            "VPF M MI Threaded Coupling",
            "VPF M MI Threaded Cap",
        ];

        // ----------

        public static List<string> validASC_GroovedFittings = [
            "ASC Grooved Concentric Reducer",
            "ASC Grooved Coupling FL",
            "ASC Grooved Coupling",
            "ASC Grooved Eccentric Reducer",
            "ASC Grooved Elbow SR",
            "ASC Grooved Elbow",
            "ASC Grooved End CAp",  // Note, this has a typo - should be "ASC Grooved End Cap",
            "ASC Grooved End of Line",
            "ASC Grooved Flange Adapter",
            "ASC Grooved Tee MPT Branch",
            "ASC Grooved Tee SR",
            "ASC Grooved Tee",
            "VPF Weld Olet",
            "VPFL Grooved Cross"
        ];

        // ----------

        public static List<string> validASC_FlangeFittings = [
            "ASC Flange Cross CI",
            "ASC Flange Elbow CI",
            "ASC Flange Elbow LR CI",
            "ASC Flange Reducer CI",
            "ASC Flange Tee CI"
        ];

        // ----------

        public static List<string> validASC_ThreadedMIFittings = [
            "ASC Threaded Cap MI",
            "ASC Threaded Coupling MI",
            "ASC Threaded Cross MI",
            "ASC Threaded Elbow MI",
            "ASC Threaded Reducer MI",
            "ASC Threaded Tee MI",
            "ASC Threaded Union MI"
        ];

        // ----------

        public static List<string> validASC_ThreadedDIFittings = [
            "ASC Threaded Cap DI",
            "ASC Threaded Coupling DI",
            "ASC Threaded Cross DI",
            "ASC Threaded Elbow DI",
            "ASC Threaded Flange CI",
            "ASC Threaded Reducing Coupling DI",
            "ASC Threaded Tee DI",
            "ASC Threaded Union DI"
        ];

        // ----------

        public static List<string> validFoamGrateNozzles = [
            "F21994", // 2" x 4", OBNENIA Foam/Grate Nozzle
            "F21995", // 2" x 5", OBNENIA Foam/Grate Nozzle
            "F21996", // 2" x 6", OBNENIA Foam/Grate Nozzle
            "F21947", // 3" x 4", OBNENIA Foam/Grate Nozzle
            "F21948", // 3" x 5", OBNENIA Foam/Grate Nozzle
            "F21949", // 3" x 6", OBNENIA Foam/Grate Nozzle
            "F13687", // 3" x 9" 0.2 GPM Foam Water,Zenvizo Foam/Grate Nozzle,Black
            "F13690", // 4" x 12" 0.3 GPM Foam Water,Zenvizo Foam/Grate Nozzle,Black
            "F02022", // 3" x 7" 0.2 GPM Foam Water,Zenvizo Foam/Grate Nozzle,Black
            "F13686", // 3" x 9" 0.2 GPM Foam/Water,Zenvizo Foam/Grate Nozzle,Black
            "F13689", // 4" x 12" 0.3 GPM Foam Water,Zenvizo Foam/Grate Nozzle,Black
            "F02012", // 3" x 7" 0.2 GPM Foam/Water,Zenvizo Foam/Grate Nozzle,Black
        ];

        // ----------

        // contains the symbols for each container type

        public static Dictionary<string, string> containerFamilies = new() {
            {"S", "OBNENIA Cylinder Swivel" },
            {"H", "OBNENIA Cylinder Horizontal" },
            {"N", "OBNENIA Cylinder Vertical" },
            {"V", "OBNENIA Cylinder Vertical with check valve" }
        };

        /// <summary>
        /// Describes one ribbon button: its text, tooltip, icon and family file, plus an optional
        /// message number. The dictionaries below fill it with object initializers, and any field
        /// they leave unset stays null, or at the enum default for eid.
        /// </summary>
        public class ribbonInfo {
            public string shortName;    // displayed in ribbon icon
            public string toolTip;      // shown to user by ribbon item

            public string rfaName;      // name of rfa to use to create id
            public string pngName;      // the icon
            public string altName;      // xml secondary matching names, for example, <element> in ValveData.xml - this matches in DigitalSolutions.SetRibbonInfo (json:digitalSolution)

            /// <summary>
            /// Set only in utSprinkler entries, and not in all of them; every other ribbonInfo in
            /// this class keeps the default Messages.eNumber value.
            /// </summary>
            public Messages.eNumber eid;

            /// <summary>
            /// Explicit parameterless constructor called by each target-typed new() initializer in
            /// the tables; it sets nothing, so every string field starts null.
            /// </summary>
            public ribbonInfo() {
            }
        }

        // ----------
        // these are used to create the ribbon buttons for the family groups
        // These dictionaries go from ribbon button name to data needed by that ribbon button
        public static Dictionary<string, ribbonInfo> plSprinklers = new() {
            { "StandardResponse", new() {
                        rfaName = "StandardResponse",       // needed to find family files
                        shortName = "Standard Response",    // needed to create ribbon button
                        toolTip = "Standard Coverage Standard Response"
                        } },
            { "QuickResponse", new() {
                        rfaName = "QuickResponse",
                        shortName = "Quick Response",
                        toolTip = "Standard Coverage Quick Response"
                        } },
            { "ExtendedCoverage", new() {
                        rfaName = "ExtendedCoverage",
                        shortName = "Extended Coverage",
                        toolTip = "ExtendedCoverage"
                        } },
            { "Storage", new() {
                        rfaName = "Storage",
                        shortName = "Storage",
                        toolTip = "Storage"
                        } },
            { "Special", new() {
                        rfaName = "Special",
                        shortName = "Special",
                        toolTip = "Special"
                        } },
            { "Residential", new() {
                        rfaName = "Residential",
                        shortName = "Residential",
                        toolTip = "Residential"
                        } },
            { "Nozzle", new() {
                        rfaName = "Nozzle",
                        shortName = "Spray Nozzles ",
                        toolTip = "Spray Nozzles"
                        } },
            { "VKSAccessories", new() {
                        shortName = "Accessories",
                        toolTip = "Accessories for Sprinklers",
                        pngName = "Accessory"
                        }}
        };

        /// <summary>
        /// Dry sprinkler buttons set only rfaName and shortName, except the accessories entry,
        /// which uses pngName in place of rfaName, so toolTip is null for every entry here.
        /// </summary>
        public static Dictionary<string, ribbonInfo> plDrySprinklers = new() {
            { "UprightPlainBarrel", new() {
                        rfaName = "UprightPlainBarrel",
                        shortName = "Upright Plain Barrel"
                        } },
             { "PendentPlainBarrel", new() {
                        rfaName = "PendentPlainBarrel",
                        shortName = "Pendant Plain Barrel"
                        } },
            { "PendentRecessedEscutcheon", new() {
                        rfaName = "PendentRecessedEscutcheon",
                        shortName = "Pendent Recessed Escutcheon"
                        } },
             { "PendentAdjustableEscutcheon", new() {
                        rfaName = "PendentAdjustableEscutcheon",
                        shortName = "Pendent Adjustable Escutcheon"
                        } },
             { "PendentFlush", new() {
                        rfaName = "PendentFlush",
                        shortName = "Pendent Flush"
                        } },
            { "HorizontalSidewallPlainBarrel", new() {
                        rfaName = "HorizontalSidewallPlainBarrel",
                        shortName = "Horizontal Sidewall Plain Barrel"
                        } },
            { "HorizontalSidewallRecessedEscutcheon", new() {
                        rfaName = "HorizontalSidewallRecessedEscutcheon.rfa",
                        shortName = "Horizontal Sidewall Recessed Escutcheon"
                        } },
            { "HorizontalSidewallAdjustableEscutcheon", new() {
                        rfaName = "HorizontalSidewallAdjustableEscutcheon",
                        shortName = "Horizontal Sidewall Adjustable Escutcheon"
                        } },
            { "VerticalSidewallPlainBarrel", new() {
                        rfaName = "VerticalSidewallPlainBarrel",
                        shortName = "Vertical Sidewall Plain Barrel"
                        } },
             { "PendentESFR", new() {
                        rfaName = "PendentESFR.rfa",
                        shortName = "Pendent ESFR",
                        }},
             { "VKDAccessories", new() {
                        shortName = "Accessories",
                        pngName = "Accessory"
                        }}
        };

        /// <summary>
        /// Three rfaName values equal the containerFamilies entries for keys S, N and V; key H has
        /// no button here. The accessories entry has no rfaName and carries a tooltip and an icon
        /// instead.
        /// </summary>
        public static Dictionary<string, ribbonInfo> plCleanAgent = new() {
            { "CASwivel", new( ) {
                        shortName = "Cylinder Swivel",
                        rfaName = "OBNENIA Cylinder Swivel",
                        } },
            { "CAVertical", new( ) {
                        shortName = "Cylinder Vertical",
                        rfaName = "OBNENIA Cylinder Vertical",
                        } },
            { "CAVerticalCV", new( ) {
                        shortName = "Cylinder Vertical with check valve",
                        rfaName = "OBNENIA Cylinder Vertical with check valve",
                        } },
            { "CANozzle1230", new( ) {
                        shortName = "Nozzle 1230",
                        rfaName = "OBNENIA Nozzle 1230",
                        } },
            { "CANozzle200", new( ) {
                        shortName = "Nozzle 200",
                        rfaName = "OBNENIA Nozzle 200",
                        } },
            { "CAAccessories", new() {
                        shortName = "Accessories",
                        toolTip = "Accessories for Clean Agent systems",
                        pngName = "Accessory"
                        }}

        };

        /// <summary>
        /// Fourteen foam buttons. Only the last three set pngName and only the accessories entry
        /// sets toolTip, so the rest have null in both fields.
        /// </summary>
        public static Dictionary<string, ribbonInfo> plFoam = new() {
            {"VFFoamChamber", new() {
                        shortName = "Foam Chamber",
                        rfaName = "VF Foam Chamber",
                        }},
            {"VFGrateNozzleAsmb", new() {
                        shortName = "Grate Nozzle Assembly",
                        rfaName = "VF Grate Nozzle Assembly",
                        }},
            {"VFHelideckGrate", new() {
                        shortName = "Helideck Grate",
                        rfaName = "VF Helideck Grate",
                        }},
            {"VFHelideckNozzle", new() {
                        shortName = "Helideck Nozzle",
                        rfaName = "VF Helideck Nozzle",
                        }},
            {"VFFoamMaker", new() {
                        shortName = "Foam Maker",
                        rfaName = "VF Foam Maker",
                        }},
            {"VFFoamPourer", new() {
                        shortName = "Foam Pourer",
                        rfaName = "VF Foam Pourer",
                        }},
            {"VFBladderTankorizontal", new() {
                        shortName = "Bladder Tank - Horizontal",
                        rfaName = "VF Bladder Tank - Horizontal",
                        }},
            {"VFBladderTankVertical", new() {
                        shortName = "Bladder Tank - Vertical",
                        rfaName = "VF Bladder Tank - Vertical",
                        }},
            {"VFSafeTank", new() {
                        shortName = "SAFE Tank",
                        rfaName = "VF SAFE Tank",
                        }},
            {"VFCRatioController", new() {
                        shortName = "Ratio Controller",
                        rfaName = "VF Ratio Controller",
                        }},
            {"VFILBPProportioner", new() {
                        shortName = "VF ILBP Proportioner",
                        rfaName = "VF ILBP Proportioner",
                        }},
            {"VFFomTecBFZInductor", new() {
                        shortName = "VF FomTec Between Flange BFZ Inductor",
                        rfaName = "VF FOMTEC BFZ Inductor",
                        pngName = "VFFomTecBFZInductor"
                        }},
            {"VFVNRWideRangeProportioner", new() {
                        shortName = "VF VNR Wide Range Proportioner",
                        rfaName = "VF VNR Wide Range Proportioner",
                        pngName = "VFVNRWideRangeProportioner"
                        }},
            {"VFAccessories", new() {
                        shortName = "Accessories",
                        toolTip = "Accessories for Foam systems",
                        pngName = "Accessory"
                        }}

        };

        /// <summary>
        /// Each of the nine valve entries sets altName, the secondary matching name described on
        /// the ribbonInfo field; for some, such as Model VXD and Model VXR, it equals shortName.
        /// None of them set pngName or toolTip.
        /// </summary>
        public static Dictionary<string, ribbonInfo> plValves = new() {
            {"VKVWetValveModelF", new() {
                        shortName = "Easy Riser® Check Valve",
                        rfaName = "VKV Wet Valve Model E-1 and F-1",
                        altName = "Easy Riser® Check Valve",
                    }},
            {"VKVWetValveModelJ", new() {
                        shortName = "Wet-Alarm Valve",
                        rfaName = "VKV Wet Valve Model J",
                        altName = "Model J-1 Alarm Valve",
                    }},
            {"VKVDryValveModelF", new() {
                        shortName = "Dry-Valve Model F",
                        rfaName = "VKV Dry Valve Model F",
                        altName = "Model F Dry",
                    }},
            {"VKVDryValveModelG", new() {
                        shortName = "Dry-Valve Model G",
                        rfaName = "VKV Dry Valve Model G",
                        altName = "Model G (Pre-Trimmed Only)",
                    }},
            {"VKVDelugeModelE", new() {
                        shortName = "Deluge-Valve Model E",
                        rfaName = "VKV Deluge Valve Model E",
                        altName = "Model E Angle Style",
                    }},
            {"VKVDelugeModelF", new() {
                        shortName = "Deluge-Valve Model F",
                        rfaName = "VKV Deluge Valve Model F",
                        altName = "Model F Straight Through",
                    }},
            {"VKVPreActionModelG", new() {
                        shortName = "Preaction-Model G",
                        rfaName = "VKV PreAction Model G",
                        altName= "PreactionModel G (Pre-Trimmed Only)",
                    }},
            {"VKVDryValveModelVXD", new() {
                        shortName = "Model VXD",
                        rfaName = "VKV Deluge Valve Model VXD",
                        altName = "Model VXD",
                    }},
            {"VKVVXR", new() {
                        shortName = "Model VXR",
                        rfaName = "VKV Dry Valve Model VXR",
                        altName = "Model VXR",
                    }}
        };

        /// <summary>
        /// Each of the four entries uses its own key as pngName. Three carry a long product
        /// description as toolTip, and the Standpipe entry has none.
        /// </summary>
        public static Dictionary<string, ribbonInfo> plEasyPac = new() {
            {"EasyPac_Commerical", new() {
                        shortName = "Commerical",
                        rfaName = "VKV EasyPac Commercial Riser Manifold",
                        pngName = "EasyPac_Commerical",
                        toolTip = "Zenvizo EasyPac Commercial Riser Manifold Assemblies are available in sizes 1-1/4”, 1-1/2”, 2”, 2-1/2”, 3”, 4”, 6” and 8” for commercial systems. They are available with an AGF TESTanDRAIN valve, and/or pressure relief valve (PRV) to meet NFPA 13 requirements for gridded systems and any system requiring a pressure relief valve. This configuration eliminates the need to drain the system before installing the relief valve, while a built in test port allows hydrostatic testing without draining the system. EasyPac Commercial Assemblies are designed with all required equipment and standard components that can be replaced in the field, including pressure gauges, Potter flow switches, 3-way gauge control valve and appropriate drain valve. All assemblies are available in grooved inlet and outlet connections 1-1/4”-8” using Schedule 10 steel pipe.The 1-1/4” to 2” assemblies are also available with male NPT threaded inlets and outlets, or threaded inlets x grooved outlets using Schedule 40 steel pipe."
                        }} ,
             {"EasyPac_FloorControl", new() {
                        shortName = "Floor Control",
                        rfaName = "VKV EasyPac Floor Control Riser Manifold",
                        pngName = "EasyPac_FloorControl",
                        toolTip = "Zenvizo EasyPac Floor Control Riser Manifold Assemblies are available in sizes 1-1/4”, 1-1/2”, 2”, 2-1/2”, 3”, 4”, 6” and 8” for commercial use, in high rise buildings requiring floor control assemblies. They are available with an AGF TESTanDRAIN valve, and/or pressure relief valve (PRV) to meet NFPA 13 requirements for gridded systems and any system requiring a pressure relief valve. This configuration eliminates the need to drain the system before installing the relief valve, while a built-in test port allows hydrostatic testing without draining the system.EasyPac Floor Control Assemblies include pressure gauges, Potter flow switches, 3-way gauge control valve and appropriate drain valve. Easypac assemblies are available in pipe sizes from 1-1/4” to 2-1/2” (DN32 to DN60), and are made with fabricated steel bodies. All Easypac assemblies are available in grooved inlet and outlet connections 1-1/4”-2-1/2” using Schedule 10 steel pipe body.The 1-1/4” to 2” assemblies are also available with male NPT threaded inlets and outlets, or threaded inlets x grooved outlets using Schedule 40 steel pipe."
                        }} ,
             {"EasyPac_Residential", new() {
                        shortName = "Residential",
                        rfaName = "VKV EasyPac Residential Riser Manifold",
                        pngName = "EasyPac_Residential",
                        toolTip = "Zenvizo EasyPac Residential Riser Manifold Assemblies are available in sizes 1”, 1-1/4”, 1-1/2”, and 2” for NFPA 13D and NFPA13R residential fire sprinkler systems. The configuration eliminates the need to drain the system before installing the relief valve, while a built in test port allows hydrostatic testing without draining the system. The EasyPac Residential Assemblies include pressure gauges, Potter flow switches, 3-way gauge control valve and 1” drain valve (or 1-1/4” for 2” Manifold). The EasyPac assemblies are made with steel bodies and are available in threaded or grooved connections."
                        }} ,
             {"EasyPac_Standpipe", new() {
                        shortName = "Standpipe",
                        rfaName = "VKV EasyPac Standpipe Assembly",
                        pngName = "EasyPac_Standpipe"
                        }}
        };

        /// <summary>
        /// Holds a single entry with only shortName set, so its rfaName, pngName and toolTip are
        /// null.
        /// </summary>
        public static Dictionary<string, ribbonInfo> plRelatedProducts = new() {// creators for custom products
            {"cmdRPAnvil", new() {
                        shortName = "Anvil products"
                        }}
        };

        /// <summary>
        /// Tool buttons rather than families, so no entry sets rfaName. Two-line labels are made by
        /// joining the parts with Environment.NewLine. Twenty of the twenty-two entries set eid;
        /// the two hanger entries do not and keep the enum default.
        /// </summary>
        public static Dictionary<string, ribbonInfo> utSprinkler = new() {// creators for custom products
            {"cmdSymbolManager", new() {
                        shortName = "Symbol" + Environment.NewLine + "Manager",
                        eid = Messages.eNumber.eSymbolManager,
                        pngName = "SymbolManager",
                        toolTip = "Show symbols for sprinklers on a slope. Change symbol for a sprinkler to a different symbol or one that you have created."
                        }},
            {"cmdlayoutTool", new() {
                        shortName = "Estimator",
                        eid = Messages.eNumber.eSprinklerEstimator,
                        pngName = "SprinklerLayoutEstimator",
                        toolTip = "Layout sprinklers in selected spaces bases on coverage"
                        }},
            {"showCoverage", new() {
                        shortName = "Show" + Environment.NewLine + "Coverage",
                        eid = Messages.eNumber.eShowCoverage,
                        pngName = "ShowSprinklerCoverage_32",
                        toolTip = "Show coverage area for sprinklers"
                        }},
            {"hideCoverage", new() {
                        shortName = "Hide" + Environment.NewLine + "Coverage",
                        eid = Messages.eNumber.eHideCoverage,
                        pngName = "HideSprinklerCoverage_32",
                        toolTip = "Hide the coverage area for sprinklers"
                        }},
            {"cmdArmover", new() {
                        shortName = "Armover",
                        eid = Messages.eNumber.eArmover,
                        pngName = "ArmOverCreator_32",
                        toolTip = "Create Rise,Drop,Tee over,Arm overs for one or many spriklers"
                        }},
            {"cmdRiserNipple", new() {
                        shortName = "Riser" + Environment.NewLine + "Nipple",
                        eid = Messages.eNumber.eRiserNipple,
                        pngName = "RiserNippleCreator_32",
                        toolTip = "Easily create a riser nipple between two pipes, this include pipes on opposing angles "
                        }},
            {"sprinkler2Tee", new() {
                        shortName = "Connect via " + Environment.NewLine + "tees / taps",
                        eid = Messages.eNumber.eConnectViaTapTee,
                        pngName = "ConnectSprinklerToTee_32",
                        toolTip = "Connect sprinkler(s) to a pipe using tap or tee"
                        }},
            {"connectSprinkler", new() {
                        shortName = "Connect" + Environment.NewLine + "This to That",
                        eid = Messages.eNumber.eConnectToFitting,
                        pngName = "ConnectSprinklerToFitting_32" ,
                        toolTip = "Connect one pipe-connected element to another by picking the connector to use on each."
                        }},
            {"cmdCutsNCouplings", new() {
                        shortName = "Cuts & " + Environment.NewLine + "couplings",
                        eid = Messages.eNumber.eCutsAndCouplings,
                        pngName = "CutPipeAddCoupling_32",
                        toolTip = "Add couplings to pipe (for fabrication) or remove a pipe between two fittings"
                        }},
            {"cmdBulkEditPipe", new() {
                        shortName = "Bulk Pipe" + Environment.NewLine + "Filter",
                        eid = Messages.eNumber.eBulkPipeFilter,
                        pngName = "BulkPipeFilter_32",
                        toolTip = "Filter pipe base on type,length,diameter and oriention then change the diameter. "
                        }},
            {"cmdDownstreamPipe", new() {
                        shortName = "Select Downstream" + Environment.NewLine + "Pipe",
                        eid = Messages.eNumber.eSelectDownstream,
                        pngName = "DownstreamPipeSelection",
                        toolTip = "Select all downstream pipe elements by selecting a pipe and clicking the direction to go."
                        }},
            {"cmdFlex2Sprinkler", new() {
                        shortName = "Flex 2" + Environment.NewLine + "Sprinkler",
                        eid = Messages.eNumber.eFlex2Sprinkler,
                        pngName = "BranchLineToSprinklerWithFlexLine",
                        toolTip = "Connect sprinklers to branch lines via Flex Pipes."
                        }},
            {"cmdTagPipeElevation", new() {
                        shortName = "Tag Pipe" + Environment.NewLine + "Elevation",
                        eid = Messages.eNumber.eTagPipeElevation,
                        pngName = "NotePipeElevation",
                        toolTip = "Tag pipe elevations relative to a chosen Level."
                        }},
            {"cmdTagPipeSlope", new() {
                        shortName = "Tag Pipe" + Environment.NewLine + "Slope",
                        eid = Messages.eNumber.eTagPipeSlope,
                        pngName = "TagPipeSlope",
                        toolTip = "Tag pipe slopes."
                        }},
            {"cmdCenterSprinkler", new() {
                        shortName = "Center Sprinkler" + Environment.NewLine + "In Ceiling",
                        eid = Messages.eNumber.eCenterSprinkler,
                        pngName = "CenterSprinklerInTile",
                        toolTip = "Center sprinklers in ceiling tiles or other areas. Select the sprinkler, then the corners of the desired tile."
                        }},
            {"cmdTagSize", new() {
                        shortName = "Change Tag" + Environment.NewLine + "Text Size",
                        eid = Messages.eNumber.eChangeTagTextSize,
                        pngName = "TagFontSize",
                        toolTip = "Change the base text size of specific tags."
                        }},
            {"cmdHealPipes", new() {
                        shortName = "Heal" + Environment.NewLine + "Pipes",
                        eid = Messages.eNumber.eHealPipes,
                        pngName = "MendPipe",
                        toolTip = "Rejoin disconnected pipes adjacent to eachother."
                        }},
            {"cmdPipeAtPeak", new() {
                        shortName = "Connect Sloped Pipes",
                        eid = Messages.eNumber.eConnectSlopedPipe,
                        pngName = "PeakPipeConnect",
                        toolTip = "Connect 2 sloped pipe ends at the same elevation with back to back elbows."
                        }},
            {"cmdPipeToFitting", new() {
                        shortName = "Connect Pipe To Fitting",
                        eid = Messages.eNumber.eConnectPipeToFitting,
                        pngName = "PipeToFitting",
                        toolTip = "Connect a pipe to a fitting, moving / extending it as necessary."
                        }},
            {"cmdFittingToPipe", new() {
                        shortName = "Connect Fitting to Pipe",
                        eid = Messages.eNumber.eConnectFittingToPipe,
                        pngName = "FittingToPipe",
                        toolTip = "Connect a fitting to a pipe by moving and connecting it."
                        }},
            {"cmdHanger", new() {
                        shortName = "Place" + Environment.NewLine + "Hanger",
                        pngName = "AddHanger",
                        toolTip = "Place a hanger"
                        }},
            {"cmdResizeHanger", new() {
                        shortName = "Resize" + Environment.NewLine + "Hangers",
                        pngName = "AdjustHangerSize",
                        toolTip = "Automatically update the pipe hanger diameters based on the current pipe sizing in the model."
                        }}

        };

        /// <summary>
        /// Empty table: enumerating it yields no entries, and any lookup by key fails.
        /// </summary>
        public static Dictionary<string, ribbonInfo> utFoam = new() {};  // creators for custom products

        /// <summary>
        /// Seven entries with only shortName and toolTip set; none gives rfaName or pngName.
        /// </summary>
        public static Dictionary<string, ribbonInfo> utPipeAndFittings = new() {// creators for custom products
            {"cmdPipeGrooved", new() {
                        shortName = "Zenvizo Grooved fittings and pipe",
                        toolTip = "All grooved fitttings are downloaded and a Zenvizo Grooved fittings pipe type is created"
                        }},
            {"cmdPipeThreaded", new() {
                        shortName = "Threaded Pipe - Class 150",
                        toolTip = "Threaded fitttings are downloaded and a Zenvizo Threaded Pipe - Class 150 pipe type is created"
                        }},
            {"cmdPipeCleanAgent", new() {
                        shortName = "Threaded Pipe - Class 300",
                        toolTip = "Class 300 threaded fitttings are downloaded and a Zenvizo Threaded Pipe - Class 300 pipe type is created"
                        }},
            {"cmdASC_GroovedFittings", new() {
                        shortName = "Grooved fittings and pipe",
                        toolTip = "Grooved fitttings are download and a threaded Fittings pipe type is created"
                        }},
            {"cmdASC_FlangeFittings", new() {
                        shortName = "Flanged CI fittings and pipe",
                        toolTip = "Fitttings are download and a flanged Fittings pipe type is created"
                        }},
            {"cmdASC_ThreadedDIFittings", new() {
                        shortName = "Threaded DI fittings and pipe",
                        toolTip = "Fitttings are download and a threaded DI pipe type is created"
                        }},
            {"cmdASC_ThreadedMIFittings", new() {
                        shortName = "Threaded MI fittings and pipe",
                        toolTip = "Fitttings are download and a threaded MI pipe type is created"
                        }}
        };

        /// <summary>
        /// Four pipe type entries, each with a shortName and a toolTip listing the pipe standards
        /// and DN size ranges; the two UK variants differ from the others in how the DN range is
        /// split between the standards.
        /// </summary>
        public static Dictionary<string, ribbonInfo> utEMEAPipes = new() {
            {"cmdMVPipe", new() {
                        shortName = "MV Pipe - Standard",
                        toolTip = "EN 10217 (DN32-DN400) + EN 10255 M (DN25) - Steel, Carbon"
                        }},
            {"cmdMVPipeG", new() {
                        shortName = "MV Pipe - Galvanized",
                        toolTip = "EN 10217 (DN32-DN400) + EN 10255 M (DN25) - Steel, Galvanized"
                        }},
            {"cmdMVPipeUK", new() {
                        shortName = "MV Pipe - Standard - UK",
                        toolTip = "EN 10217 (DN200-DN400) + EN 10255 M (DN25-DN150) - Steel, Carbon"
                        }},
            {"cmdMVPipeGUK", new() {
                        shortName = "MV Pipe - Galvanized - UK",
                        toolTip = "EN 10217 (DN200-DN400) + EN 10255 M (DN25-DN150) - Steel, Galvanized"
                        }}
        };

        /// <summary>
        /// Information buttons with only shortName and pngName; toolTip and rfaName stay null.
        /// </summary>
        public static Dictionary<string, ribbonInfo> infItems = new() {
            {"contactusds", new() {
                        shortName = "Contact us",
                        pngName = "contactus"
                        }},
            {"information", new() {
                        shortName = "Information",
                        pngName = "information"
                        }},
            {"webpage", new() {
                        shortName = "Digital Solutions Web Page",
                        pngName = "webpage"
                        }}
        };

        // --------------------------------------------------------------------------------
        public static readonly string hiExDataPath = zenvizoProgramData + "HiEx" + @"\Data\";
        /// <summary>
        /// Both HiEx paths are fixed once at type initialization from zenvizoProgramData.
        /// </summary>
        public static readonly string hiExTemplatesPath = zenvizoProgramData + "HiEx" + @"\templates\";

        // --------------------------------------------------------------------------------

#pragma warning disable S1075 // URIs should not be hardcoded
        public static readonly string ProductData = @"C:\ProgramData\Zenvizo\Revit\ProductData\";


        /// <summary>
        /// Expression-bodied, so it is rebuilt on every read from the cached revitProgramDataDir
        /// and the current revitYear, and the first read triggers the directory probing there. For
        /// a revitYear of N, the path continues with RVT N and then the threaded Class 300 fittings
        /// library folder.
        /// </summary>
        public static string revitPipeBasePath =>
            revitProgramDataDir + @"RVT " + configNameSpace.configCommon.revitYear + @"\Libraries\US Imperial\Pipe\Fittings\Malleable Iron\Class 300\Threaded\" + @"\";

        /// <summary>
        /// Same base as revitPipeBasePath, but it points at the Generic fittings folder of the US
        /// Imperial library and ends with a single backslash.
        /// </summary>
        public static string revitPipeBasePathGeneric =>
            revitProgramDataDir + @"RVT " + configNameSpace.configCommon.revitYear + @"\Libraries\US Imperial\Pipe\Fittings\Generic\";

        /// <summary>
        /// Fixed root for support data with no trailing backslash, so zenvizoSupportDataASC adds
        /// its own separator.
        /// </summary>
        public static string zenvizoSupportData = @"C:\ProgramData\Zenvizo\Data";
        /// <summary>
        /// Captured once at type initialization; reassigning zenvizoSupportData afterwards does not
        /// change this path.
        /// </summary>
        public static string zenvizoSupportDataASC = zenvizoSupportData + @"\asc.js";
#pragma warning restore S1075 // URIs should not be hardcoded

        /// <summary>
        /// A second title with an internal setter; unlike title, it does not feed regKey, so
        /// changing it leaves registry locations alone.
        /// </summary>
        public static string DMTitle { get; internal set; } = "vInert";

        // =====================================================================
        // button types
        //  Is here so don't have to type. and all text is in config file and the usercontrols are Simpler
        public static string BACK_SELECTED { get { return "Selected_Back"; } }

        /// <summary>
        /// Each button state is a pair of names: the Selected_ prefix for the chosen look and the
        /// NotSelected_ prefix for the other, followed by the button word. The getters return fixed
        /// strings, so callers must match them by exact text, casing included.
        /// </summary>
        public static string BACK_NOTSELECTED { get { return "NotSelected_Back"; } }
        public static string COMPLETE_SELECTED { get { return "Selected_Complete"; } }

        public static string COMPLETE_NOTSELECTED { get { return "NotSelected_Complete"; } }
        public static string NEXT_SELECTED { get { return "Selected_Next"; } }

        public static string NEXT_NOTSELECTED { get { return "NotSelected_Next"; } }
        public static string OK_SELECTED { get { return "Selected_Ok"; } }

        public static string OK_NOTSELECTED { get { return "NotSelected_OK"; } }
        public static string CANCEL_SELECTED { get { return "Selected_Cancel"; } }

        public static string CANCEL_NOTSELECTED { get { return "NotSelected_Cancel"; } }
        public static string YES_SELECTED { get { return "Selected_Yes"; } }

        public static string YES_NOTSELECTED { get { return "NotSelected_Yes"; } }
        public static string NO_SELECTED { get { return "Selected_No"; } }

        public static string NO_NOTSELECTED { get { return "NotSelected_No"; } }
        public static string SKIP_SELECTED { get { return "Selected_Skip"; } }

        public static string SKIP_NOTSELECTED { get { return "NotSelected_Skip"; } }
        /// <summary>
        /// The LoadRevit pair follows the same prefix scheme as the buttons above.
        /// </summary>
        public static string REVIT_LOAD_SELECTED { get { return "Selected_LoadRevit"; } }

        public static string REVIT_LOAD_NOTSELECTED { get { return "NotSelected_LoadRevit"; } }

        // =====================================================================
        // icon types

        public static string new_icon { get { return "New_Icon"; } }

        /// <summary>
        /// Icon names are fixed strings, each ending in _Icon, and callers match them by exact
        /// text.
        /// </summary>
        public static string Add_icon { get { return "Add_Icon"; } }
        public static string Nozzle_Icon { get { return "Nozzle_Icon"; } }

        public static string Container_Icon { get { return "Container_Icon"; } }
        public static string DesignCalc_Icon { get { return "DesignCalc_Icon"; } }

        public static string Export_Icon { get { return "Export_Icon"; } }
        public static string Help_Icon { get { return "Help_Icon"; } }

        public static string Import_Icon { get { return "Import_Icon"; } }
        public static string Open_Icon { get { return "Open_Icon"; } }

        public static string Pipeline_Icon { get { return "Pipeline_Icon"; } }
        public static string PipeOptimization_Icon { get { return "PipeOptimization_Icon"; } }

        public static string SaveAs_Icon { get { return "SaveAs_Icon"; } }
        public static string Save_Icon { get { return "Save_Icon"; } }

        public static string Tag_Icon { get { return "Tag_Icon"; } }
        public static string Trash_Icon { get { return "Trash_Icon"; } }

        public static string Volume_Icon { get { return "Volume_Icon"; } }
        public static string Wizard_Icon { get { return "Wizard_Icon"; } }

        /// <summary>
        /// Print and Schedule close the set; like the rest, they are read-only getters with no
        /// backing field, so the names cannot change at run time.
        /// </summary>
        public static string Print_Icon { get { return "Print_Icon"; } }
        public static string Schedule_Icon { get { return "Schedule_Icon"; } }
    }
}
