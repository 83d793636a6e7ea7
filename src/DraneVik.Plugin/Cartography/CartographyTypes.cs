/*
 * Holds the settings for one MIF import as a record whose defaults apply to any parameter left
 * out, and gathers that import's outcome in a mutable result object.
 */
using System;
using System.Collections.Generic;
using System.Text;
using DraneVik.Plugin.Features.Cartography.Logic;

namespace DraneVik.Plugin.Features.Cartography
{
    /// <summary>Tùy chọn cho việc nhập MIF vào bản vẽ: mã hóa, cột tên lớp, tiền tố lớp, nét ASCII,
    /// tỷ lệ, tô hatch, chữ, cột nhãn và cao chữ, thay thế đối tượng cũ.</summary>
    public sealed record MifImportOptions(
        MifEncoding Encoding = MifEncoding.Auto,
        string LayerColumn = "",
        string Prefix = "MIF-",
        bool Ascii = true,
        int Scale = 1000,
        bool Hatch = true,
        bool Texts = true,
        string LabelColumn = "",
        double LabelMm = 2.0,
        bool Replace = true);

    /// <summary>Nhật ký sau khi chuyển một file MIF → lớp AutoCAD.</summary>
    public sealed class MifImportResult
    {
        public int Entities { get; set; }
        public int Replaced { get; set; }
        public int Hatches { get; set; }
        public int Labels { get; set; }
        public bool CoordWarn { get; set; }
        public string CoordMessage { get; set; } = "";
        public string Encoding { get; set; } = "";
        /// <summary>
        /// Layer names are compared ignoring case, so names differing only in case are kept once,
        /// in sorted order.
        /// </summary>
        public SortedSet<string> Layers { get; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Starts empty, and the indexer throws KeyNotFoundException for a kind that was never
        /// added.
        /// </summary>
        public Dictionary<MifKind, int> Counts { get; } = new();
        public List<string> Warnings { get; } = new();
    }
}
