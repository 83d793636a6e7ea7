/*
 * Writes one comma-separated line per stake: name, Y, X and design elevation at the stake's
 * station, each to three decimals, then a fixed code.
 */
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.MineRoad.Logic;
using System.IO;
using System.Linq;
using System.Text;

namespace DraneVik.Plugin.Features.MineRoad {
    public static partial class RoadExcel {
        public static void WriteStakeFile(string path, RoadResult r) {
            var lines = r.Stakes.Select(s => {
                var p = r.Alignment.At(s.Station);
                return string.Join(",", [s.Name, p.Y.ToString("0.000", Inv), p.X.ToString("0.000", Inv),
                    r.Vertical.Elevation(s.Station).ToString("0.000", Inv), "DM"]);
            });
            // The file is UTF-8 without a byte-order mark. An IOException is rethrown as a
            // UserException naming the path.
            try { File.WriteAllLines(path, lines, new UTF8Encoding(false)); }
            catch (IOException ex) { throw new UserException("Không ghi được " + path + " (" + ex.Message + ")."); }
        }
    }
}
