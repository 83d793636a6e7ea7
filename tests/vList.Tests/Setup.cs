using System.Reflection;
using System.Runtime.CompilerServices;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using configNameSpace;
using TestSupport;

// WPF sets the process DPI-aware through Windows as it loads, unless the program says not to.
[assembly: System.Windows.Media.DisableDpiAwareness]
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace vList.Tests
{
    /// <summary>
    /// The machine as the installer leaves it (the templates in ProgramData's vList\data folder),
    /// the web services at an address where nothing answers, and vList started in Revit on a
    /// stand-in document, as its OnViewActivated sets the document context.
    /// </summary>
    static partial class Setup
    {
        public const string NoServer = "http://127.0.0.1:9/";

        [ModuleInitializer]
        internal static void Init()
        {
            typeof(Assembly).GetMethod("SetEntryAssembly")?.Invoke(null, new object[] { typeof(Setup).Assembly });
            Directory.CreateDirectory(Databases.Folder);
            configCommon.vikingProgramData = Databases.Folder;
            configRevit.zenvizoProgramDataRevit = Databases.Folder;
            configCommon.baseURL = NoServer;
            Screen.Install();
            Registry.Install();
            Wizard.Install();
            // As vList's start does.
            ZenbeRel.res.setCulture(config_vList.language);
            Directory.CreateDirectory(config_vList.vikingStockListingData);
            foreach (string template in new[] { "empty.vdb", "viking_parts.vdb" })
                File.Copy(Path.Combine(AppContext.BaseDirectory, "data", template), config_vList.vikingStockListingData + template, true);
            var harmony = new HarmonyLib.Harmony("tests.setup");
            Screen.WithoutWpfTracing();
            foreach (var method in typeof(vList.helpers.fileManager).GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Where(m => m.DeclaringType == typeof(vList.helpers.fileManager)))
            {
                Screen.WithoutCursor(method);
                harmony.Patch(method, transpiler: new HarmonyLib.HarmonyMethod(typeof(Setup).GetMethod(nameof(LocalPaths), BindingFlags.Static | BindingFlags.NonPublic)));
            }
        }

        /// <summary>
        /// The Windows shell, which tells a network share from a local folder, is not here: every
        /// path is a local one.
        /// </summary>
        static IEnumerable<HarmonyLib.CodeInstruction> LocalPaths(IEnumerable<HarmonyLib.CodeInstruction> body)
        {
            var shell = typeof(BelsaVia.CheckFilePath).GetMethod(nameof(BelsaVia.CheckFilePath.PathIsNetworkPath));
            foreach (var instruction in body)
            {
                if (instruction.operand as MethodInfo == shell)
                    instruction.operand = typeof(Setup).GetMethod(nameof(IsNetworkPath), BindingFlags.Static | BindingFlags.NonPublic);
                yield return instruction;
            }
        }

        static bool IsNetworkPath(string path) => false;

        public static Document Doc(this UIApplication ui) => ui.ActiveUIDocument.Document;

        /// <summary>A Revit document open in the stand-in, handed to vList as its commands hand it on.</summary>
        public static UIApplication Revit(string text)
        {
            string path = Path.Combine(Databases.Folder, Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(path, text);
            var app = new Application();
            app.OpenDocumentFile(path);
            var ui = new UIApplication(app);
            DalsaVia.appInfo.rt.commandData = new ExternalCommandData(ui);
            return ui;
        }
    }
}
