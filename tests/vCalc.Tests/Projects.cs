using System.Data.SQLite;
using System.Runtime.CompilerServices;
using configNameSpace;
using TestSupport;

namespace vCalc.Tests
{
    // vCalc's program data in a folder of its own: the shipped data files where the program
    // looks for them (configHA.HAData), and projects made from the shipped template.
    public static class Projects
    {
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "vCalc.Tests." + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;

        [ModuleInitializer]
        internal static void Init()
        {
            Directory.CreateDirectory(Folder);
            configCommon.vikingProgramData = Folder;
            Screen.Install();
            foreach (string data in new[] { "emptyProject.vdb", "components.vdb" })
                File.Copy(Path.Combine(AppContext.BaseDirectory, "data", data), configHA.HAData + data, true);
        }


        public static object Scalar(string path, string sql)
        {
            using var cn = new SQLiteConnection("Data Source=" + path + ";Version=3");
            cn.Open();
            using var cmd = new SQLiteCommand(sql, cn);
            return cmd.ExecuteScalar();
        }
    }
}
