using System.Data.SQLite;
using System.Reflection;
using System.Runtime.CompilerServices;
using Autodesk.Revit.UI;
using configNameSpace;
using HarmonyLib;
using TestSupport;

// WPF's start checks the program's DPI setting through Windows; the tests are the program here.
[assembly: System.Windows.Media.DisableDpiAwareness]

namespace vCalc.Tests
{
    // vCalc's program data in a folder of its own: the shipped data files where the program
    // looks for them (configHA.HAData), and projects made from the shipped template. There is no
    // screen: message boxes are answered (Screen), the busy cursor is not set, and the usage
    // tracking, which reads Windows' registry and posts to the network, sends nothing.
    public static class Projects
    {
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "vCalc.Tests." + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;

        [ModuleInitializer]
        internal static void Init()
        {
            typeof(Assembly).GetMethod("SetEntryAssembly").Invoke(null, new object[] { typeof(Projects).Assembly });
            Directory.CreateDirectory(Folder);
            configCommon.vikingProgramData = Folder;
            Screen.Install();
            var harmony = new Harmony("tests.vcalc");
            var skip = Prefix(nameof(Skip));
            harmony.Patch(typeof(ZenbeRel.res).GetMethod(nameof(ZenbeRel.res.waitCursor)), skip);
            harmony.Patch(typeof(ZenbeRel.res).GetMethod(nameof(ZenbeRel.res.normalCursor)), skip);
            harmony.Patch(AccessTools.Method(typeof(BelsaVia.Network.Tracking), "TrackingActual"), skip);
            foreach (string warning in new[] { nameof(BelsaVia.networkDriveWarning.ignore), nameof(BelsaVia.networkDriveWarning.ignoreSaveAs) })
                harmony.Patch(typeof(BelsaVia.networkDriveWarning).GetMethod(warning), Prefix(nameof(NotOnANetworkShare)));
            harmony.Patch(typeof(System.Windows.Forms.CommonDialog).GetMethod(nameof(System.Windows.Forms.CommonDialog.ShowDialog), Type.EmptyTypes), Prefix(nameof(SaveDialog)));
            Screen.WithoutWpfTracing();
            foreach (string data in new[] { "emptyProject.vdb", "components.vdb" })
                File.Copy(Path.Combine(AppContext.BaseDirectory, "data", data), configHA.HAData + data, true);
        }

        static HarmonyMethod Prefix(string name) => new HarmonyMethod(typeof(Projects).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic));

        static bool Skip() => false;

        // Windows' shell says whether a project is on a network share, which warns; none is here.
        static bool NotOnANetworkShare(ref int __result)
        {
            __result = 0;
            return false;
        }

        /// <summary>The name the user gives in the next save dialog.</summary>
        public static string SaveAs;

        static bool SaveDialog(System.Windows.Forms.CommonDialog __instance, ref System.Windows.Forms.DialogResult __result)
        {
            ((System.Windows.Forms.FileDialog)__instance).FileName = SaveAs;
            __result = System.Windows.Forms.DialogResult.OK;
            return false;
        }

        /// <summary>
        /// A supply (node 20) feeding a 2" schedule 40 main to a tee (21) and two K5.6 sprinklers
        /// (30, 31), which make the design area "Area A".
        /// </summary>
        public const string Network = @"
update src set node=20, supply_name='City', static_pressure=80, residual_pressure=60, residual_flow=1000, hose_allowance=250;
insert into pipes (id, start, ""end"", length, pipe_length, diameter, cfactor, roughness, size_id, diameter_name, schedule_gid, display_id) values
  (1, 20, 21, 10, 10, 2.157, 120, 0.00015, 4, '2""', 'c0a1f3de-0000-4000-8000-000000000040', 1),
  (2, 21, 30, 10, 10, 2.157, 120, 0.00015, 4, '2""', 'c0a1f3de-0000-4000-8000-000000000040', 2),
  (3, 21, 31, 10, 10, 1.097, 120, 0.00015, 1, '1""', 'c0a1f3de-0000-4000-8000-000000000040', 3);
insert into node_names (node, node_name, sprinkler) values (20, 'SRC', 0), (21, 'N1', 0), (30, 'S1', 1), (31, 'S2', 1);
insert into design_areas (id, name) values (1, 'Area A');
insert into design_area_info (id) values (1);
insert into sprinklers (node, name, kfactor, density, area, min_flow, min_pressure, design_area_id) values
  (30, 'S1', 5.6, 0.1, 130, 13, 7, 1), (31, 'S2', 5.6, 0.1, 130, 13, 7, 1);";

        /// <summary>What the solver writes for Network's design area: 41 gpm from the supply, 21 to S1 and 20 to S2.</summary>
        public const string Results = @"
insert into pipes_results (pipes_id, design_area_id, real_flow, pf, start_pressure, end_pressure, velocity) values
  (1, 1, 41, 1.1, 16.2, 15.1, 3.6), (2, 1, 21, 0.3, 15.1, 14.8, 1.8), (3, 1, 20, 2.0, 15.1, 13.1, 6.8);
insert into pipes_simple (design_area_id, start, ""end"", schedule_gid, size_id, diameter, c_factor, length, pipe_length, flow, pf, start_pressure, end_pressure, velocity) values
  (1, 20, 21, 'c0a1f3de-0000-4000-8000-000000000040', 4, 2.157, 120, 10, 10, 41, 1.1, 16.2, 15.1, 3.6),
  (1, 21, 30, 'c0a1f3de-0000-4000-8000-000000000040', 4, 2.157, 120, 10, 10, 21, 0.3, 15.1, 14.8, 1.8),
  (1, 21, 31, 'c0a1f3de-0000-4000-8000-000000000040', 1, 1.097, 120, 10, 10, 20, 2.0, 15.1, 13.1, 6.8);
update sprinklers set real_flow=21, pressure=14.8 where node=30;
update sprinklers set real_flow=20, pressure=13.1 where node=31;";

        /// <summary>A new project as New makes it: the shipped template copied to the scratch file and opened.</summary>
        public static string New()
        {
            Assert.Equal(0, vCalc.helpers.fileManager.newProject());
            return vCalc.helpers.fileManager.prjFileName;
        }

        /// <summary>A project file made from the shipped template and the SQL, opened as Open does.</summary>
        public static string Open(params string[] sql)
        {
            string path = Folder + Guid.NewGuid().ToString("N") + ".vdb";
            File.Copy(configHA.HAData + "emptyProject.vdb", path);
            using (var cn = new SQLiteConnection("Data Source=" + path + ";Version=3"))
            {
                cn.Open();
                foreach (string text in sql)
                    using (var cmd = new SQLiteCommand(text, cn))
                        cmd.ExecuteNonQuery();
            }
            Assert.Equal(0, vCalc.helpers.fileManager.openProject(true, path));
            Assert.Equal(path, vCalc.helpers.fileManager.prjFileName);
            return path;
        }

        public static object Scalar(string path, string sql)
        {
            using var cn = new SQLiteConnection("Data Source=" + path + ";Version=3");
            cn.Open();
            using var cmd = new SQLiteCommand(sql, cn);
            return cmd.ExecuteScalar();
        }

        /// <summary>A fresh Revit session with the stand-in document open, as the command data Revit hands a command.</summary>
        public static ExternalCommandData Revit(string document)
        {
            string path = Path.Combine(Folder, Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(path, document);
            var app = new Autodesk.Revit.ApplicationServices.Application();
            app.OpenDocumentFile(path);
            return new ExternalCommandData(new UIApplication(app));
        }
    }
}
