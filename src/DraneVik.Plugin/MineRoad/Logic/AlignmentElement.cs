/*
 * Holds one element of the route, placed by its distance S0 and its length, with end coordinates
 * plus optional arc and spiral data; defaulted fields leave a plain line.
 */
namespace DraneVik.Plugin.Features.MineRoad.Logic {
    /// <param name="S0">Расстояние вдоль трассы до начала элемента; конец элемента S1 = S0 + Length.</param>
    public sealed record AlignmentElement(
        double S0,
        double Length,
        double X0,
        double Y0,
        double X1,
        double Y1,
        double Cx = 0.0,
        double Cy = 0.0,
        double Radius = 0.0,
        double Start = 0.0,
        double Sweep = 0.0,
        int Curve = -1,
        int SpiralKind = 0,
        double SpiralA2 = 0.0,
        double Heading = 0.0,
        int Turn = 0
    ) {
        /// <summary>
        /// The default Radius of 0 means not an arc.
        /// </summary>
        public bool IsArc => Radius > 0.0;
        public bool IsSpiral => SpiralKind != 0;
        /// <summary>
        /// For example, S0 = 100 and Length = 25 give S1 = 125.
        /// </summary>
        public double S1 => S0 + Length;
    }
}
