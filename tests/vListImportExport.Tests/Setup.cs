using System.Reflection;
using System.Runtime.CompilerServices;
using configNameSpace;
using TestSupport;

// WPF sets the process DPI-aware through Windows as it loads, unless the program says not to.
[assembly: System.Windows.Media.DisableDpiAwareness]
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace vListImportExport.Tests
{
    /// <summary>
    /// The machine as the installer and vList leave it (the templates in ProgramData's vList\data
    /// folder), the web services at an address where nothing answers, the registry kept in memory,
    /// message boxes and the wizard's pages answered (vList.Tests' Registry and Wizard).
    /// </summary>
    static class Setup
    {
        [ModuleInitializer]
        internal static void Init()
        {
            typeof(Assembly).GetMethod("SetEntryAssembly")?.Invoke(null, new object[] { typeof(Setup).Assembly });
            configCommon.vikingProgramData = Databases.Folder;
            configCommon.baseURL = "http://127.0.0.1:9/";
            Screen.Install();
            vList.Tests.Registry.Install();
            vList.Tests.Wizard.Install();
            ZenbeRel.res.setCulture("en", true);
            Directory.CreateDirectory(config_vList.vikingStockListingData);
            foreach (string template in new[] { "empty.vdb", "viking_parts.vdb" })
                File.Copy(Path.Combine(AppContext.BaseDirectory, "data", template), config_vList.vikingStockListingData + template, true);
            // The user's component database as vList leaves it: brought up to date, with the test parts.
            new vMerge.vListMergeTable().open(config_vList.UserComponentPath);
            Databases.Execute(config_vList.UserComponentPath, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", "parts.sql")));
            foreach (var type in new[] { typeof(vList.helpers.fileManager), typeof(TYL.tyl), typeof(LANVOZO.lanvozo) })
                foreach (var method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Where(m => m.DeclaringType == type))
                    Screen.WithoutCursor(method);
        }

        /// <summary>A copy of a file of Data/ in a folder of its own, as a user would pick it.</summary>
        public static string Copy(string name)
        {
            string folder = Path.Combine(Databases.Folder, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, name);
            File.Copy(Path.Combine(AppContext.BaseDirectory, "Data", name), path);
            return path;
        }
    }
}
