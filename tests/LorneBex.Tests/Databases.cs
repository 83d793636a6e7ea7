using System.Data.SQLite;
using System.Runtime.CompilerServices;
using configNameSpace;

namespace TestSupport
{
    // Hand-made vList databases, made from the SQL scripts in Data/ in a folder of their own.
    public static class Databases
    {
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "vList.Tests." + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;

        // The log goes to the temp folder, and message boxes are answered.
        [ModuleInitializer]
        internal static void Init()
        {
            Directory.CreateDirectory(Folder);
            configCommon.vikingProgramData = Folder;
            Screen.Install();
        }

        public static string Create(string name, params string[] scripts)
        {
            string path = Path.Combine(Folder, Guid.NewGuid().ToString("N") + " " + name);
            foreach (var script in scripts)
                Execute(path, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", script)));
            return path;
        }

        public static void Execute(string path, string sql)
        {
            using var cn = new SQLiteConnection("Data Source=" + path + ";Version=3");
            cn.Open();
            using var cmd = new SQLiteCommand(sql, cn);
            cmd.ExecuteNonQuery();
        }

        public static object Scalar(string path, string sql)
        {
            using var cn = new SQLiteConnection("Data Source=" + path + ";Version=3");
            cn.Open();
            using var cmd = new SQLiteCommand(sql, cn);
            return cmd.ExecuteScalar();
        }

        public static List<string> Columns(string path, string table)
        {
            using var cn = new SQLiteConnection("Data Source=" + path + ";Version=3");
            cn.Open();
            using var cmd = new SQLiteCommand("PRAGMA table_info(" + table + ")", cn);
            using var reader = cmd.ExecuteReader();
            var names = new List<string>();
            while (reader.Read())
                names.Add(reader.GetString(1));
            return names;
        }
    }
}
