using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using CleanAgentAssistant.helpers;
using configNameSpace;
using HarmonyLib;
using xDesignManagerData;

namespace vInert.Tests
{
    /// <summary>
    /// The machine the tests play: a ProgramData folder holding vInert's shipped data (under the
    /// names the program builds, Windows separators and all), the calculation program stand-in at
    /// MXDMPath, the network pointed at a closed port of this machine, and a person who answers the
    /// message boxes. WPF can't draw here, so the busy cursor is not shown.
    /// </summary>
    internal static class Project
    {
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "vInert.Tests." + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;

        /// <summary>The Revit project the add-in works in (a stand-in document).</summary>
        public const string Document = @"
document path=""C:\Jobs\server room.rvt""
view 1 name=""Level 1"" active
";

        [ModuleInitializer]
        internal static void Init()
        {
            Directory.CreateDirectory(Folder);
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => { try { Directory.Delete(Folder, true); } catch (IOException) { } };
            configCommon.vikingProgramData = Folder;
            string shipped = Path.Combine(AppContext.BaseDirectory, "ProgramData", "vInert");
            File.Copy(Path.Combine(shipped, "templates", "empty1230V2.mxdm"), Folder + "vInert\\templates\\empty1230V2.mxdm");
            File.Copy(Path.Combine(shipped, "data", "caa_products.vdb"), Folder + "vInert\\data\\caa_products.vdb");
            File.Copy(Path.Combine(shipped, "data", "classb.csv"), Folder + "vInert\\data\\classb.csv");

            configCommon.MXDMPath = Folder + "mxdm";
            Directory.CreateDirectory(configCommon.MXDMPath);
            string native = Path.Combine("runtimes", System.Runtime.InteropServices.RuntimeInformation.RuntimeIdentifier, "native");
            Directory.CreateDirectory(Folder + native);
            foreach (string file in new[] { "DesignManager.dll", "DesignManager.deps.json", "DesignManager.runtimeconfig.json", "System.Data.SQLite.dll" }
                .Concat(Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, native)).Select(f => Path.Combine(native, Path.GetFileName(f)))))
                File.Copy(Path.Combine(AppContext.BaseDirectory, file), Folder + file);
            File.Copy(Path.Combine(AppContext.BaseDirectory, "DesignManager.dat"), configCommon.MXDMPath + "\\DesignManager.dat");
            File.Copy(Path.Combine(AppContext.BaseDirectory, "DesignManager"), configCommon.MXDMPath + "\\DesignManager.exe");

            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string closed = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";
            listener.Stop();
            configCommon.baseURL = closed;
            configCommon.LicenseURL = closed;
            configCommon.RDGURL = closed;

            Open(Document);

            // WPF makes the process DPI-aware through Windows as it loads, unless the program says
            // not to (DisableDpiAwareness, AssemblyInfo.cs): the tests are that program.
            typeof(Assembly).GetMethod("SetEntryAssembly")?.Invoke(null, new object[] { typeof(Project).Assembly });
            var harmony = new Harmony("vInert.Tests");
            TestSupport.Screen.Install();
            // Every box is answered No, so a new project is not saved before the next.
            TestSupport.Screen.Answer = DialogResult.No;
            foreach (string cursor in new[] { nameof(ZenbeRel.res.waitCursor), nameof(ZenbeRel.res.normalCursor) })
                harmony.Patch(typeof(ZenbeRel.res).GetMethod(cursor), transpiler: new HarmonyMethod(typeof(Project).GetMethod(nameof(NoCursor), BindingFlags.Static | BindingFlags.NonPublic)));
        }

        /// <summary>
        /// The cursor methods' body becomes a plain return: WPF, which the cursor is, can't load
        /// in the test host (it would make the process DPI-aware through Windows first).
        /// </summary>
        private static IEnumerable<CodeInstruction> NoCursor(IEnumerable<CodeInstruction> body) => new[] { new CodeInstruction(System.Reflection.Emit.OpCodes.Ret) };

        /// <summary>Makes the stand-in document of the text the add-in's active document.</summary>
        public static Autodesk.Revit.UI.UIApplication Open(string text)
        {
            string path = Folder + Guid.NewGuid().ToString("N") + ".txt";
            File.WriteAllText(path, text);
            var app = new Autodesk.Revit.ApplicationServices.Application();
            Autodesk.Revit.DB.Document doc = app.OpenDocumentFile(path);
            var uiapp = new Autodesk.Revit.UI.UIApplication(app);
            DalsaVia.appInfo.rt.uiapp = uiapp;
            DalsaVia.appInfo.rt.uidoc = uiapp.ActiveUIDocument;
            DalsaVia.appInfo.rt.doc = doc;
            DalsaVia.appInfo.rt.app = app;
            return uiapp;
        }

        /// <summary>
        /// A new project from the shipped template, as the program makes one (File, New): the
        /// design concentration at the agent's default, no rooms, no containers.
        /// </summary>
        public static void New()
        {
            Assert.Equal(0, fileManager.newProject(true));
        }

        /// <summary>A new project with one room of the given size (m), of the agent picked by its wizard button.</summary>
        public static void WithRoom(string agent, double length, double width, double height)
        {
            New();
            table.systemConfig.set(agent);
            table.room.createRoom("Room 1", "Main", length, width, height, 0, -1, true, 0);
        }
    
        public static void Execute(string sql)
        {
            using var c = new System.Data.SQLite.SQLiteCommand(sql, table.dbProject);
            c.ExecuteNonQuery();
        }

        public static object Scalar(string sql)
        {
            using var c = new System.Data.SQLite.SQLiteCommand(sql, table.dbProject);
            return c.ExecuteScalar();
        }
    }
}
