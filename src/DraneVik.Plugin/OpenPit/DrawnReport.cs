/*
 * Holds the data types produced by the drawn-section computation. One `DrawnRow` per section
 * carries its box, per-layer hatch areas, spacing and axis. `DrawnReport` gathers the rows, the
 * volume steps, the per-level volumes and warnings, and its total cut and fill are summed from the
 * steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.OpenPit.Logic;
using Exception = System.Exception;
using DbTransaction = Autodesk.AutoCAD.DatabaseServices.Transaction;

namespace DraneVik.Plugin.Features.OpenPit
{
    /// <summary>Một mặt cắt kết quả: tên, hộp bao, đào/đắp (m³) và diện tích từng hatch (Layers).</summary>
    public sealed class DrawnRow
    {
        public string Name { get; set; } = "";
        /// <summary>Số trích từ tên ("Mặt cắt 7b"→7).</summary>
        public int? Number { get; set; }
        public (double L, double B, double R, double T) Box { get; set; }
        public double Cut { get; set; }
        public double Fill { get; set; }
        /// <summary>
        /// Layer names are matched here without regard to case.
        /// </summary>
        public Dictionary<string, double> Layers { get; } = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Khoảng tới mặt cắt liền trước; 0 khi là đầu tuyến.</summary>
        public double Distance { get; set; }
        public string AxisSource { get; set; } = "";
        /// <summary>Ghi chú của mặt cắt.</summary>
        public string Note { get; set; } = "";
        /// <summary>Mốc riêng của mặt cắt; trống → mốc chung.</summary>
        public ElevationAxis? Axis { get; set; }
        public ObjectId BeforeId { get; set; }
        public ObjectId AfterId { get; set; }
        /// <summary>
        /// These profiles are internal and are not exposed as properties like the object ids above.
        /// </summary>
        internal Profile Before;
        internal Profile After;
        public string Key { get; set; }
        public bool Named { get; set; }
    }

    /// <summary>Kết quả tổng hợp: các mặt cắt + đào/đắp từng đoạn + KL theo mức cao độ.</summary>
    public sealed class DrawnReport
    {
        public List<DrawnRow> Rows { get; } = new List<DrawnRow>();
        public List<DrawnStep> Steps { get; set; } = new List<DrawnStep>();
        /// <summary>Mép các mức cao độ và KL đào/đắp theo từng mức.</summary>
        public List<double> LevelEdges { get; } = new List<double>();
        public double[] LevelCut { get; set; } = Array.Empty<double>();
        public double[] LevelFill { get; set; } = Array.Empty<double>();
        /// <summary>
        /// Totals come from `Steps`, not `Rows`, so a report with rows but no steps reports zero
        /// cut and fill.
        /// </summary>
        public double Cut => Steps.Sum(s => s.Cut);
        public double Fill => Steps.Sum(s => s.Fill);
        public int Junk { get; set; }
        public int Unnamed { get; set; }
        public List<string> Warnings { get; } = new List<string>();
        public List<string> EdgeMissing { get; set; } = new List<string>();
    }
}
