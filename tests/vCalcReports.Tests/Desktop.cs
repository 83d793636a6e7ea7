using System.Data.SQLite;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Threading;
using configNameSpace;
using HarmonyLib;

// WPF's start checks the program's DPI setting through Windows; the tests are the program here.
[assembly: System.Windows.Media.DisableDpiAwareness]

namespace vCalcReports.Tests
{
    // The parts of the desktop that the report program touches, played here, where no window can
    // open: message boxes are answered OK and their text kept (Screen), the busy cursor is left alone,
    // files that the program hands to the shell to open are kept instead of opened, and the
    // program's window is a bare object whose dispatcher drops the progress bar's updates.
    public static class Desktop
    {
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "vCalcReports.Tests." + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
        public static readonly List<string> Opened = new List<string>();

        // The report program's settings and log go to Folder. The tests are the program that WPF
        // starts in (Assembly.SetEntryAssembly, .NET 9 and later).
        [ModuleInitializer]
        internal static void Init()
        {
            Directory.CreateDirectory(Folder);
            configCommon.vikingProgramData = Folder;
            typeof(Assembly).GetMethod("SetEntryAssembly").Invoke(null, new object[] { typeof(Desktop).Assembly });
            var harmony = new Harmony("tests.desktop");
            TestSupport.Screen.Install();
            Patch(harmony, typeof(ZenbeRel.res).GetMethod(nameof(ZenbeRel.res.waitCursor)), nameof(Skip));
            Patch(harmony, typeof(ZenbeRel.res).GetMethod(nameof(ZenbeRel.res.normalCursor)), nameof(Skip));
            Patch(harmony, typeof(Dispatcher).GetMethod(nameof(Dispatcher.Invoke), new[] { typeof(Action), typeof(DispatcherPriority), typeof(CancellationToken), typeof(TimeSpan) }), nameof(Skip));
            Patch(harmony, typeof(Process).GetMethod(nameof(Process.Start), Type.EmptyTypes), nameof(ShellOpen));
        }

        static void Patch(Harmony harmony, MethodBase method, string prefix) =>
            harmony.Patch(method, prefix: new HarmonyMethod(typeof(Desktop).GetMethod(prefix, BindingFlags.Static | BindingFlags.NonPublic)));

        static bool Skip() => false;

        static bool ShellOpen(Process __instance, ref bool __result)
        {
            if (!__instance.StartInfo.UseShellExecute)
                return true;
            lock (Opened)
                Opened.Add(__instance.StartInfo.FileName);
            return false;
        }

        // A WPF window can't be made here. The reports only ask the window for its dispatcher,
        // to post progress updates: the stand-in has the window's layout up to that field (a
        // dispatcher object holds nothing else), and its "dispatcher" drops every update.
        sealed class WindowStandIn
        {
            public object dispatcher = new object();
        }

        public static MainWindow Window => Unsafe.As<MainWindow>(new WindowStandIn());

        // A project file in a folder of its own, made as vCalc makes it: the shipped template
        // (vCalc's data/emptyProject.vdb), with the rows of Data/results.sql and the SQL given.
        public static string Project(string name, params string[] sql)
        {
            string folder = Path.Combine(Folder, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, name);
            File.Copy(Path.Combine(AppContext.BaseDirectory, "data", "emptyProject.vdb"), path);
            using var cn = new SQLiteConnection("Data Source=" + path + ";Version=3");
            cn.Open();
            foreach (var text in sql.Prepend(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", "results.sql"))))
            {
                using var cmd = new SQLiteCommand(text, cn);
                cmd.ExecuteNonQuery();
            }
            return path;
        }
    }
}
