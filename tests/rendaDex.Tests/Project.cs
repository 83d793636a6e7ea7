using System.Data.SQLite;
using System.Runtime.CompilerServices;
using configNameSpace;
using ElvoLix;
using vCalc.helpers;

namespace TestSupport
{
    // The machine as vInert's installer leaves it, in a folder of its own: the program data folder
    // with the parts catalogue and the submittal template, the hydraulic program's data file, and
    // a hand-made calculated project.
    public static class Project
    {
        // No request leaves this machine: the web services' address is a closed local port unless a
        // test starts a service of its own.
        public const string NoServer = "http://127.0.0.1:9/";

        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "rendaDex.Tests." + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;

        // The program's paths are Windows paths: here each is one file name in the folder.
        [ModuleInitializer]
        internal static void Init()
        {
            Directory.CreateDirectory(Folder);
            configCommon.vikingProgramData = Folder;
            configCommon.baseURL = NoServer;
            Screen.Install();
            Desktop.Install();
            Screen.WithoutCursor(typeof(fileManager).GetMethod(nameof(fileManager.initProject)));
            Screen.WithoutCursor(typeof(xReportsNamespace.BuildForEmail).GetMethod(nameof(xReportsNamespace.BuildForEmail.create)));
            Execute(Folder + "vInert\\data\\caa_products.vdb", "products.sql");
            File.Copy(Path.Combine(AppContext.BaseDirectory, "templates", "submittal2.html"), Folder + "vInert\\templates\\submittal2.html");
            // The hydraulic program's folder is named from the root of drive C:, which here is a
            // name in the working folder.
            Directory.SetCurrentDirectory(Folder);
            Execute(ConfigData.designManagerDatPath, "designmanager.sql");
        }

        /// <summary>
        /// A new copy of the calculated project, opened as rendaDex opens its argument, and what
        /// the report window's option pages do when they load.
        /// </summary>
        public static string Open(string extraSql = "")
        {
            string path = Path.Combine(Folder, Guid.NewGuid().ToString("N") + " plant.mxdm");
            Execute(path, "project.sql", extraSql);
            fileManager.openProject(path);
            table.flask.readFlask(table.plant.FlaschenArtikelnummer);
            table.room.allRoomsResidualOxygen();
            Company_Info.init();
            Company_Info.read();
            return path;
        }

        static void Execute(string path, string script, string extraSql = "")
        {
            using var cn = new SQLiteConnection("Data Source=" + path + ";Version=3");
            cn.Open();
            using var cmd = new SQLiteCommand(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", script)) + extraSql, cn);
            cmd.ExecuteNonQuery();
        }
    }
}
