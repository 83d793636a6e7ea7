/*
 * Holds options for building regions as a boundary, a hatch or both, and Validate returns the
 * first broken rule as a message, or null when all pass.
 */
namespace DraneVik.Plugin.Features.Utilities.Logic
{
    public sealed class RegionSettings
    {
        public RegionMode Mode { get; set; }
        public bool Boundary { get; set; } = true;
        public string Layer { get; set; } = "GC-VUNG_KIN";
        public bool Hatch { get; set; } = true;
        public string Pattern { get; set; } = "ANSI31";
        public double PatternScale { get; set; } = 1;
        public int Color { get; set; } = 256;            // 256 = theo layer
        public string HatchLayer { get; set; } = "GC-TO_MAU";
        public double PatternAngle { get; set; }
        public bool Islands { get; set; } = true;
        public double MinArea { get; set; }
        public double Tolerance { get; set; } = 0.001;

        public string? Validate()
        {
            // The checks run in order, so settings with several problems report only the first.
            if (!Boundary && !Hatch) return "Chọn ít nhất một kết quả: đường biên hoặc mảng tô.";
            // Pattern and scale are checked only when a hatch is requested; !(x > 0) also rejects
            // NaN.
            if (Hatch && Pattern.Trim().Length == 0) return "Chưa chọn mẫu tô.";
            if (Hatch && !(PatternScale > 0)) return "Tỷ lệ mẫu tô phải dương.";
            if (MinArea < 0 || !(Tolerance > 0)) return "Diện tích nhỏ nhất ≥ 0, khoảng gộp đầu mút > 0.";
            if (Color < 0 || Color > 256) return "Màu phải 0–256 (256 = theo layer).";
            return null;
        }
    }
}
