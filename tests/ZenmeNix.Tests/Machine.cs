using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using BelsaVia.Network;
using configNameSpace;
using HarmonyLib;
using Xunit;

// WPF sets the process DPI-aware through Windows as it loads, unless the program says not to.
[assembly: System.Windows.Media.DisableDpiAwareness]
// The setup keeps its state in statics and works in one machine: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZenmeNix.Tests
{
    /// <summary>
    /// The Windows machine that the setup runs on, made up in a temp folder: its Program Files
    /// folder (where the add-in manifests and the Revit installations are) and its ProgramData
    /// folder (where the Revit add-in folders are). The setup's fixed Windows paths
    /// (C:\ProgramData\...) are plain names here, made in the working folder. The licence server's
    /// addresses point at a closed port of this machine. The setup's wizard can't open: it stands
    /// in as a dialog that answers as a test says.
    /// </summary>
    internal static class Machine
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "ZenmeNix.Tests." + Guid.NewGuid().ToString("N"));
        public static readonly string ProgramFiles = Path.Combine(Root, "Program Files");
        public static readonly string ProgramData = Path.Combine(Root, "ProgramData");
        static readonly string logFolder = Path.Combine(Root, "data") + Path.DirectorySeparatorChar;

        /// <summary>What the wizard does when the setup shows it; null: it is not expected.</summary>
        public static Func<bool> Wizard;

        [ModuleInitializer]
        internal static void Init()
        {
            // The test host is the entry assembly; this one, which says so, takes its place before WPF loads.
            typeof(Assembly).GetMethod("SetEntryAssembly")?.Invoke(null, new object[] { typeof(Machine).Assembly });
            Lay();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Lay()
        {
            Directory.CreateDirectory(ProgramFiles);
            Directory.CreateDirectory(ProgramData);
            Directory.CreateDirectory(logFolder);
            Environment.CurrentDirectory = Root;
            Directory.CreateDirectory(@"C:\ProgramData\Zenvizo");
            Environment.SetEnvironmentVariable("ProgramData", ProgramData);
            configCommon.vikingProgramData = logFolder;
            // The logs folder as the log's pruning names it, which on Windows is the log file's own
            // folder: found, the pruning that runs beside the setup logs no error over its lines.
            Directory.CreateDirectory(configCommon.vikingProgramData + @"\logs\");

            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string closed = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";
            listener.Stop();
            configCommon.LicenseURL = closed;
            configCommon.RDGURL = closed;

            var harmony = new Harmony("ZenmeNix.Tests");
            harmony.Patch(typeof(Environment).GetMethod(nameof(Environment.GetFolderPath), new[] { typeof(Environment.SpecialFolder) }),
                prefix: new HarmonyMethod(typeof(Machine).GetMethod(nameof(FolderPath), BindingFlags.Static | BindingFlags.NonPublic)));
            harmony.Patch(AccessTools.Method(typeof(DependencyObject).Assembly.GetType("MS.Internal.AvTrace"), "ShouldCreateTraceSources"),
                prefix: new HarmonyMethod(typeof(Machine).GetMethod(nameof(NoTracing), BindingFlags.Static | BindingFlags.NonPublic)));
            harmony.Patch(AccessTools.Constructor(typeof(xMainWindow)),
                prefix: new HarmonyMethod(typeof(Machine).GetMethod(nameof(NoWindow), BindingFlags.Static | BindingFlags.NonPublic)));
            harmony.Patch(typeof(Window).GetMethod(nameof(Window.ShowDialog)),
                prefix: new HarmonyMethod(typeof(Machine).GetMethod(nameof(ShowWizard), BindingFlags.Static | BindingFlags.NonPublic)));
        }

        static bool FolderPath(Environment.SpecialFolder folder, ref string __result)
        {
            if (folder != Environment.SpecialFolder.ProgramFiles) return true;
            __result = ProgramFiles;
            return false;
        }

        static bool NoWindow() => false;

        static bool NoTracing(ref bool __result) => __result = false;

        static bool ShowWizard(ref bool? __result)
        {
            Assert.NotNull(Wizard);
            __result = Wizard();
            return false;
        }

        /// <summary>A machine with nothing installed and a setup not yet run.</summary>
        public static void Fresh()
        {
            foreach (string folder in new[] { ProgramFiles, ProgramData })
            {
                Directory.Delete(folder, true);
                Directory.CreateDirectory(folder);
            }
            App.alreadyAuthorized = false;
            App.authorizationCode = "";
            License.isHAValid = License.isCAAValid = License.isVListValid = License.licenseCheckWasDone = false;
        }

        /// <summary>Runs the setup with these arguments; returns its exit code and what it logged.</summary>
        public static (int exitCode, string log) Setup(Func<bool> wizard, params string[] args)
        {
            Wizard = wizard;
            int logged = Log().Length;
            var e = (StartupEventArgs)Activator.CreateInstance(typeof(StartupEventArgs), nonPublic: true);
            typeof(StartupEventArgs).GetField("_args", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(e, args);
            var app = (App)RuntimeHelpers.GetUninitializedObject(typeof(App));
            try
            {
                typeof(App).GetMethod("Application_Startup", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(app, new object[] { null, e });
                return (Environment.ExitCode, Log().Substring(logged));
            }
            finally
            {
                Environment.ExitCode = 0;
                Wizard = null;
            }
        }

        /// <summary>Puts a file of this text at this path under the machine's root.</summary>
        public static string Put(string path, string text)
        {
            path = Path.Combine(Root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>A Revit installation of this year, with a Revit.exe of version 2026.5 or none.</summary>
        public static string Revit(string year, bool exe)
        {
            string folder = Path.Combine(ProgramFiles, "Autodesk", "Revit " + year);
            Directory.CreateDirectory(folder);
            if (exe) File.Copy(typeof(Machine).Assembly.Location, Path.Combine(folder, "Revit.exe"));
            return folder;
        }

        public static string Log() =>
            string.Concat(Directory.GetFiles(logFolder, "*Installation*").Select(f =>
            {
                using var reader = new StreamReader(new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
                return reader.ReadToEnd();
            }));

        public static string AddinFolder(string year) => Path.Combine(ProgramData, "Autodesk", "Revit", "Addins", year);
    }
}
