/*
 * Holds the options for converting curves, and Validate checks only the values the chosen Mode
 * uses, returning the first problem as a message or null.
 */
namespace DraneVik.Plugin.Features.Utilities.Logic
{
    public sealed class CurveConvertSettings
    {
        public CurveConvertMode Mode { get; set; }
        public double Tolerance { get; set; } = 0.05;
        public ArcSplitMode ArcMode { get; set; } = ArcSplitMode.Sagitta;
        public double ArcValue { get; set; } = 0.05;
        public bool Force2D { get; set; }
        public ElevationPick Elevation { get; set; }
        public bool DeleteSource { get; set; } = true;
        public int SmoothSegments { get; set; } = 8;           // mỗi nhịp
        public PointOrder Order { get; set; }
        public ThroughOutput Output { get; set; }
        public bool Closed { get; set; }
        public string Layer { get; set; } = "";

        /// <summary>Thông báo lỗi của thông số, hoặc null khi hợp lệ.</summary>
        public string? Validate()
        {
            // Written as !(x > 0) so NaN is rejected along with zero and negatives.
            if (Mode == CurveConvertMode.ThroughPoints && !(Tolerance > 0))
                return "Sai số phải dương.";
            if ((Mode == CurveConvertMode.ArcToSegments || Mode == CurveConvertMode.Poly2dTo3d) && !(ArcValue > 0))
                return "Thông số chia cung phải dương.";
            // The segment limit applies only in the Modes that use ArcValue.
            if ((Mode == CurveConvertMode.ArcToSegments || Mode == CurveConvertMode.Poly2dTo3d)
                && ArcMode == ArcSplitMode.Count && ArcValue > 10000)
                return "Số đoạn mỗi cung tối đa 10 000.";
            // SmoothSegments is range-checked only in ThroughPoints mode.
            if (Mode == CurveConvertMode.ThroughPoints
                && (SmoothSegments < 1 || SmoothSegments > 100))
                return "Số đoạn mỗi nhịp từ 1 đến 100.";
            return null;
        }
    }
}
