// Stand-in for DesignManager.exe, the outside hydraulic calculation program (see the project file).
// It is started as vInert starts the real one:
//   DesignManager "<project copy>" --pcalc [--nozzle] --save --quit --nologo --quiet
// and writes into the copy's ErrorList the one entry that says no calculation engine is present.
using System.Data.SQLite;

namespace DesignManager
{
    internal static class Program
    {
        /// <summary>The error id the entry carries: below 10000, so vInert counts it as an error, not a warning.</summary>
        internal const int NoEngine = 1;
        internal const string NoEngineText = "No calculation engine is present: the hydraulic calculation was not run.";

        private static int Main(string[] args)
        {
            string project = args.FirstOrDefault(a => !a.StartsWith("--"));
            if (project == null || !File.Exists(project))
            {
                Console.Error.WriteLine("usage: DesignManager <project.mxdm> --pcalc [--nozzle] --save --quit --nologo --quiet");
                return 2;
            }
            using var db = new SQLiteConnection("Data Source=" + project + ";Version=3;");
            db.Open();
            using var cmd = new SQLiteCommand(db);
            // ErrContext 0x20: the project as a whole.
            cmd.CommandText = "delete from ErrorList; insert into ErrorList (Idx, ErrContext, ErrId, ErrText, ErrTyp) values (0, 32, :id, :text, 1)";
            cmd.Parameters.AddWithValue("id", NoEngine);
            cmd.Parameters.AddWithValue("text", NoEngineText);
            cmd.ExecuteNonQuery();
            return 0;
        }
    }
}
