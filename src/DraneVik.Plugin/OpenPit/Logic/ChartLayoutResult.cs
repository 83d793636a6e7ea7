/*
 * Holds the computed chart figures as plain values: text records, line segments, bar corners and
 * legend swatches, plus a linear axis scale that gives tick values and maps a value to a 0–1
 * fraction of its range. ChartLayoutResult collects all of these with the plot rectangle, curve
 * points and an error string in one object, so every consumer reads the same numbers.
 */
namespace DraneVik.Plugin.Features.OpenPit.Logic
{
    /// <summary>A drawn string with its position, height, alignment, rotation and role.</summary>
    public sealed record ChartText(string Text, double X, double Y, double Height, ChartAlign Align,
                                   double Rotation, ChartTextRole Role, bool Number);

    /// <summary>One straight screen line between two points, with its role.</summary>
    public sealed record ChartSegment(double X1, double Y1, double X2, double Y2, ChartLineRole Role);

    /// <summary>
    /// One bar, reduced to two opposite corners — the quad is
    /// X0,Y0 / X1,Y0 / X1,Y1 / X0,Y1, so a bar is an object, not four vertex pairs the caller must keep paired.
    /// </summary>
    public sealed record ChartBar(double X0, double Y0, double X1, double Y1, int Series, int Category,
                                  double Value, short Color);

    /// <summary>One legend entry: a filled box, or (<see cref="IsLine"/>) a short line.</summary>
    public sealed record ChartSwatch(double X0, double Y0, double X1, double Y1, short Color, bool IsLine);

    /// <summary>
    /// A linear scale over [<see cref="Min"/>,<see cref="Max"/>], in <see cref="Step"/>s.
    /// </summary>
    public sealed record AxisScale(double Min, double Max, double Step)
    {
        /// <summary>
        /// Number of steps across the range, rounded to absorb floating error and never less than
        /// 1; for example, Min 0, Max 100 and Step 20 give 5.
        /// </summary>
        public int Count => System.Math.Max(1, (int)System.Math.Round((Max - Min) / Step));

        /// <summary>Tick positions, Min upward by <see cref="Step"/>; a value within rounding of zero is returned as zero.</summary>
        public System.Collections.Generic.IEnumerable<double> Ticks()
        {
            // The bound is inclusive, so both ends are yielded: with Count 5 and Step 20 this
            // gives the six ticks 0, 20, 40, 60, 80 and 100.
            for (var i = 0; i <= Count; i++)
            {
                var v = Min + i * Step;
                // Snaps values like -0.3 + 3 × 0.1, which comes to about 5.6e-17, to an exact 0 so
                // the label prints as zero.
                yield return System.Math.Abs(v) < Step * 1e-9 ? 0 : v;
            }
        }

        /// <summary>
        /// Returns 0 at Min and 1 at Max with no clamping, so values outside the range fall below 0
        /// or above 1; for example, 50 on [0,200] gives 0.25.
        /// </summary>
        public double Fraction(double v) => (v - Min) / (Max - Min);
    }

    /// <summary>
    /// The figure once it is arithmetic rather than drawing: the plot area, scales, bars, lines, texts,
    /// curve and legend a renderer draws.
    /// </summary>
    public sealed class ChartLayoutResult
    {
        public double Width   { get; init; }
        public double Height  { get; init; }
        public double PlotX0  { get; set; }
        public double PlotY0  { get; set; }
        public double PlotX1  { get; set; }
        public double PlotY1  { get; set; }

        public AxisScale? Value     { get; set; }
        public AxisScale? Secondary { get; set; }

        public System.Collections.Generic.List<ChartBar>     Bars   { get; } = new();
        public System.Collections.Generic.List<ChartSegment> Lines  { get; } = new();
        public System.Collections.Generic.List<ChartText>    Texts  { get; } = new();
        public short CurveColor { get; set; } = 7;  // ACI white = black on a white layout
        public System.Collections.Generic.List<(double X, double Y)> Curve { get; } = new();
        public System.Collections.Generic.List<ChartSwatch>  Legend { get; } = new();
        public string? Error { get; set; }
    }
}
