/*
 * Holds options for a pattern strip and splits its total Width between the left and right sides.
 */
namespace DraneVik.Plugin.Features.Utilities.Logic
{
    public sealed class PatternToolSettings
    {
        public string Pattern { get; set; } = "";
        public StripSide Side { get; set; }
        /// <summary>
        /// Width is the total strip thickness; Widths gives all of it to the chosen side, and any
        /// other Side value splits it evenly, so 2 gives (1, 1).
        /// </summary>
        public double Width { get; set; } = 2;
        public double Angle { get; set; }
        public double Scale { get; set; } = 1;
        public bool StripBoundary { get; set; } = false;
        public string Layer { get; set; } = "GC-TO_MAU";
        public string LastFolder { get; set; } = "";

        /// <summary>(bề dày phía trái, phía phải) theo phía được chọn.</summary>
        public (double left, double right) Widths() => Side switch
        {
            StripSide.Left => (Width, 0),
            StripSide.Right => (0, Width),
            _ => (Width / 2, Width / 2),
        };
    }
}
