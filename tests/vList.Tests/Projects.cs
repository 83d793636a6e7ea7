using TestSupport;
using vList.helpers;
using vListData;

namespace vList.Tests
{
    /// <summary>Hand-made vList projects, started as vList starts one in Revit and filled in by SQL.</summary>
    static class Projects
    {
        public const string Model = "document path=\"C:\\Jobs\\Tower.rvt\"\nview 1 name=\"Level 1\" active\nprojectinfo 2\nparam 2 \"Project Name\"=\"Tower\" \"Client Name\"=\"Acme Sprinkler\"\n";

        /// <summary>A new project on a Revit model, with the test parts in the user's components; returns its path.</summary>
        public static string New(string model = Model)
        {
            Setup.Revit(model);
            fileManager.close(true, true);
            Databases.Execute(configNameSpace.config_vList.UserComponentPath, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", "parts.sql")).Replace("INSERT INTO", "INSERT OR IGNORE INTO"));
            Screen.Shown.Clear();
            // As the add-in's handler of a project change does: no stock list is being made.
            RevitCmdNameSpace.StockList.Processing = false;
            if (fileManager.newProject() != 0) throw new InvalidOperationException(string.Join("\n", Screen.Shown));
            return fileManager.prjFileName;
        }

        /// <summary>A 2" weld line ML-1 of the given piece lengths (inches), outlets as (piece, run length).</summary>
        public static void WeldLine(double[] lengths, params (int piece, double run)[] outlets)
        {
            string sql = "insert into WeldLines (gid, line_name) values ('L1', 'ML-1');";
            for (int i = 0; i < lengths.Length; i++)
                sql += $"insert into WeldPieces (gid, line_gid, piece_id, piece_name, diameter_id, end_prep, length, pipe_type_gid) values ('P{i + 1}', 'L1', {i + 1}, '{i + 1}', 7, 'GG', {lengths[i]}, 'T-Pipe10');";
            int n = 0;
            foreach (var (piece, run) in outlets)
                sql += $"insert into WeldOutLets (gid, weld_piece_gid, piece_id, outlet_id, run_length, center_length, diameter_id, d1, d2, component_gid, component_part_gid, fitting_pos) values ('O{++n}', 'P{piece}', {piece}, {n}, {run}, {run}, 7, 7, 3, 'T-Tee', 'T-Tee-2x1', 'U');";
            SqlUtils.executeNonQuery(sql);
        }
    }
}
