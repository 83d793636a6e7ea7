/*
 * Holds immutable records for a by-level volume report. Each StrataRow is one elevation band, or
 * an Outside catch-all, carrying cut, coal and fill. Each StrataSection carries one
 * cross-section's volumes. StrataReport bundles both lists for one section set and derives its
 * grand totals only from the level rows.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.UI;

namespace DraneVik.Plugin.Features.OpenPit
{
    /// <summary>Một dòng của báo cáo theo mức.</summary>
    public sealed record StrataRow(double From, double To,
        double Cut, double Coal, double Fill, bool Outside = false)
    {
        /// <summary>Nhãn dòng: khoảng mức "từ ÷ đến", hoặc dòng nằm ngoài các mức đã chia.</summary>
        public string Label => Outside
            ? "Ngoài các mức đã chia"
            : SectionService.FormatLevel(From) + " ÷ " + SectionService.FormatLevel(To);
    }

    /// <summary>Khối lượng Đào / Than / Lấp của một mặt cắt.</summary>
    public sealed record StrataSection(string Name, double Station, double Cut, double Coal, double Fill);

    /// <summary>Báo cáo khối lượng theo mức của một bộ mặt cắt:
    /// từng dòng theo mức, từng mặt cắt; tổng Đào / Than / Lấp cộng từ các dòng theo mức.</summary>
    public sealed record StrataReport(string Set, bool HasSeam,
        List<StrataRow> Levels, List<StrataSection> Sections)
    {
        /// <summary>
        /// Summed again on every read from the level rows, never from the section rows. An empty
        /// Levels list gives 0, and rows flagged Outside still count.
        /// </summary>
        public double Cut => Levels.Sum(l => l.Cut);
        /// <summary>
        /// HasSeam is not consulted here, so the total is whatever Coal values the rows hold.
        /// </summary>
        public double Coal => Levels.Sum(l => l.Coal);
        /// <summary>
        /// Also recomputed on each read; a null Levels list makes Sum throw.
        /// </summary>
        public double Fill => Levels.Sum(l => l.Fill);
    }
}
