/*
 * Immutable records carry one generated demo dataset: points, lines, boundary, axis, control
 * points, boreholes and the survey extents. Each borehole derives its depth from its ordered layer
 * list, and the extents derive width and height from their corner coordinates. DemoInfo is a
 * mutable class whose defaults hold until a setter replaces them.
 */
using System.Collections.Generic;

namespace DraneVik.Plugin.Features.Learning
{
    /// <summary>
    /// A single layer of the generated demo borehole.
    /// </summary>
    public sealed record DemoBoreLayer(double From, double To, string Rock);

    /// <summary>
    /// A generated demo borehole.
    /// </summary>
    public sealed record DemoBore(
        string Name,
        double East,
        double North,
        double Collar,
        List<DemoBoreLayer> Layers)
    {
        /// <summary>Total depth (the last layer's To).</summary>
        public double Depth => Layers.Count == 0 ? 0.0 : Layers[Layers.Count - 1].To;
    }

    /// <summary>
    /// The extents of the demo survey.
    /// </summary>
    public sealed record DemoExtents(
        double MinE,
        double MinN,
        double MaxE,
        double MaxN)
    {
        /// <summary>
        /// Computed on every read with no ordering check, so MinE 100 and MaxE 350 give 250, while
        /// swapped bounds give a negative width.
        /// </summary>
        public double Width => MaxE - MinE;
        public double Height => MaxN - MinN;
    }

    /// <summary>
    /// The complete generated dataset. Pure data, no Autodesk.AutoCAD
    /// references.
    /// </summary>
    public sealed record DemoData(
        List<DemoPoint> Points1,
        List<DemoPoint> Points2,
        List<DemoPointError> Points2Errors,
        List<List<(double X, double Y, double Z)>> Lines1,
        List<List<(double X, double Y, double Z)>> Lines2,
        List<(double X, double Y)> Boundary,
        List<(double X, double Y)> Axis,
        List<DemoControl> Control,
        List<DemoBore> Bores,
        DemoExtents Extents);

    /// <summary>
    /// Info payload describing a demo dataset.
    /// </summary>
    public sealed class DemoInfo
    {
        /// <summary>
        /// Every new instance starts at 2 until the setter assigns another value.
        /// </summary>
        public int DataVersion { get; set; } = 2;
        /// <summary>
        /// Defaults to an empty string rather than null.
        /// </summary>
        public string LessonKey { get; set; } = "";
        /// <summary>
        /// Has no initializer, so it stays at the default DateTime value until assigned.
        /// </summary>
        public System.DateTime CreatedAt { get; set; }
        /// <summary>
        /// Starts as an empty dictionary, so a new instance can add step texts at once; the setter
        /// can still replace it with any dictionary.
        /// </summary>
        public Dictionary<string, string> Steps { get; set; } =
            new Dictionary<string, string>();
    }
}
