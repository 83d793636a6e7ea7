// Stand-in for Revit's views and annotation: a view keeps per-element graphic overrides; fill
// patterns, image types and tags are plain elements of the document.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class View : Element
    {
        private readonly Dictionary<ElementId, OverrideGraphicSettings> overrides = new Dictionary<ElementId, OverrideGraphicSettings>();

        internal View(Document document, string name) : base(document, BuiltInCategory.OST_Views) { Name = name; }

        public ViewType ViewType { get; internal set; } = ViewType.FloorPlan;

        /// <summary>The level a plan view shows.</summary>
        public Level GenLevel => Document.GetElement(LevelId) as Level;

        internal IReadOnlyDictionary<ElementId, OverrideGraphicSettings> Overrides => overrides;

        public OverrideGraphicSettings GetElementOverrides(ElementId elementId) =>
            overrides.TryGetValue(elementId, out var o) ? o.Copy() : new OverrideGraphicSettings();

        public void SetElementOverrides(ElementId elementId, OverrideGraphicSettings overrideGraphicSettings)
        {
            if (overrideGraphicSettings.IsEmpty) overrides.Remove(elementId);
            else overrides[elementId] = overrideGraphicSettings.Copy();
        }
    }

    public class Color
    {
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; }

        internal byte Red { get; }
        internal byte Green { get; }
        internal byte Blue { get; }
        public override string ToString() => Red + "," + Green + "," + Blue;
    }

    public partial class OverrideGraphicSettings
    {
        internal Color CutLineColor { get; private set; }
        internal Color ProjectionLineColor { get; private set; }
        internal Color SurfaceForegroundPatternColor { get; private set; }
        internal ElementId SurfaceForegroundPatternId { get; private set; }

        internal bool IsEmpty => !Halftone && CutLineColor == null && ProjectionLineColor == null && SurfaceForegroundPatternColor == null && SurfaceForegroundPatternId == null;

        public OverrideGraphicSettings SetCutLineColor(Color color) { CutLineColor = color; return this; }
        public OverrideGraphicSettings SetProjectionLineColor(Color color) { ProjectionLineColor = color; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color color) { SurfaceForegroundPatternColor = color; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternId(ElementId fillPatternId) { SurfaceForegroundPatternId = fillPatternId; return this; }

        internal OverrideGraphicSettings Copy() => (OverrideGraphicSettings)MemberwiseClone();

        public override string ToString() => string.Join(" ", new[]
        {
            CutLineColor == null ? null : "cut=" + CutLineColor,
            ProjectionLineColor == null ? null : "projection=" + ProjectionLineColor,
            SurfaceForegroundPatternId == null ? null : "pattern=" + SurfaceForegroundPatternId,
            SurfaceForegroundPatternColor == null ? null : "patterncolor=" + SurfaceForegroundPatternColor,
        }.Where(s => s != null));
    }

    public class FillPattern
    {
        internal FillPattern(bool isSolidFill) { IsSolidFill = isSolidFill; }

        public bool IsSolidFill { get; }
    }

    public class FillPatternElement : Element
    {
        private readonly FillPattern pattern;

        internal FillPatternElement(Document document, string name, bool solid) : base(document, null)
        {
            Name = name;
            pattern = new FillPattern(solid);
        }

        public FillPattern GetFillPattern() => pattern;
    }

    public enum ImageTypeSource { Import, Link }

    public class ImageTypeOptions
    {
        public ImageTypeOptions(string path, bool useRelativePath, ImageTypeSource sourceType)
        {
            Path = path;
            SourceType = sourceType;
        }

        internal string Path { get; }
        internal ImageTypeSource SourceType { get; }
        public double Resolution { get; set; } = 72;
    }

    /// <summary>An image loaded into (or linked to) the document, known by its file path.</summary>
    public class ImageType : ElementType
    {
        internal ImageType(Document document, string path, ImageTypeSource source) : base(document, BuiltInCategory.OST_RasterImages)
        {
            Path = path;
            Source = source;
            Name = System.IO.Path.GetFileName(path);
        }

        public string Path { get; }
        internal ImageTypeSource Source { get; }

        public static ImageType Create(Document document, ImageTypeOptions options) =>
            document.Add(new ImageType(document, options.Path, options.SourceType));

        public static ImageType Create(Document document, string path) => Create(document, new ImageTypeOptions(path, false, ImageTypeSource.Import));
    }

    /// <summary>A tag naming the elements it tags.</summary>
    public partial class IndependentTag : Element
    {
        internal IndependentTag(Document document, List<ElementId> tagged) : base(document, BuiltInCategory.OST_Tags) { Tagged = tagged; }

        internal List<ElementId> Tagged { get; }

        public ISet<ElementId> GetTaggedLocalElementIds() => new HashSet<ElementId>(Tagged);

        /// <summary>A tag of the referenced element, in the view, with its head at the point.</summary>
        public static IndependentTag Create(Document document, ElementId ownerDBViewId, Reference referenceToTag, bool addLeader, TagMode tagMode, TagOrientation tagOrientation, XYZ pnt)
        {
            if (document.GetElement(referenceToTag.ElementId) == null) throw new Exceptions.ArgumentException("The reference is not to an element of the document.");
            var tag = document.Add(new IndependentTag(document, new List<ElementId> { referenceToTag.ElementId }) { OwnerViewId = ownerDBViewId, Location = new LocationPoint(pnt) });
            return tag;
        }
        public ISet<LinkElementId> GetTaggedElementIds() => new HashSet<LinkElementId>(Tagged.Select(id => new LinkElementId(id)));

        /// <summary>The first tagged element, as older Revit versions give it.</summary>
        public ElementId TaggedLocalElementId => Tagged.FirstOrDefault() ?? ElementId.InvalidElementId;
        public LinkElementId TaggedElementId => new LinkElementId(TaggedLocalElementId);
    }
}

namespace Autodesk.Revit.DB
{
    public enum ViewType { Undefined, FloorPlan, CeilingPlan, Elevation, ThreeD, Schedule, DrawingSheet, Section, Legend, DraftingView }

    public enum TagMode { TM_ADDBY_CATEGORY, TM_ADDBY_MULTICATEGORY, TM_ADDBY_MATERIAL }

    public enum TagOrientation { Horizontal, Vertical, AnyModelDirection }

    public class View3D : View
    {
        internal View3D(Document document, string name) : base(document, name) { ViewType = ViewType.ThreeD; }

        /// <summary>From the eye toward the model; the stand-in's 3D views look down from the south-east.</summary>
        public XYZ ViewDirection { get; internal set; } = new XYZ(-1, 1, -1).Normalize();

        public bool IsLocked { get; internal set; }
    }
}
