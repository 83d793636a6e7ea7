/*
 * Holds the settings for staking chainage along a drift route: start chainage, curve radius, stake
 * spacing on straight and curved parts, a switch for stakes only at round hundreds, the chainage
 * text format, the label size with map scale, and whether labels and a table are drawn.
 */
namespace DraneVik.Plugin.Features.Survey.Logic
{
    /// Tham số đóng cọc: bán kính, mốc đầu, bước cọc, cọc tròn trăm,
    /// chi tiết cọc trên tuyến cong, dạng chain, cỡ chữ, nhãn và bảng.
    public sealed class DriftStakeOptions
    {
        public double Start { get; set; }          // mốc đầu = chain đầu tuyến
        public double Radius { get; set; }         // bán kính cong, m
        public double Step { get; set; } = 10;     // bước cọc, m
        public bool Hundred { get; set; } = true;  // chỉ đóng cọc tròn trăm
        public bool CurveDetail { get; set; }      // cọc riêng trên cung
        public double CurveStep { get; set; } = 5; // bước trên cung
        public bool KmFormat { get; set; }         // chain K0+000.00; false → 000.00
        public double TextMm { get; set; } = 2.0;  // cao chữ trên giấy, mm
        public double MapScale { get; set; } = 500; // tỉ lệ bình đồ
        public bool DrawLabels { get; set; } = true;
        public bool DrawTable { get; set; } = true;
    }
}
