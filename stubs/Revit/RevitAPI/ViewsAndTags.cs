// Stand-in for what Revit's views and tags do beyond the basics: the levels a plan view cuts,
// elements hidden temporarily (hide/isolate), halftone overrides, and independent tags created on
// an element and given another tag type.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum TemporaryViewMode { TemporaryHideIsolate = 1, RevealHiddenElements = 2 }

    public enum TagMode { TM_ADDBY_CATEGORY = 0, TM_ADDBY_MULTICATEGORY = 1, TM_ADDBY_MATERIAL = 2 }

    public enum TagOrientation { Horizontal = 0, Vertical = 1, AnyModelDirection = 2 }

    public class Level : Element
    {
        internal Level(Document document, string name, double elevation) : base(document, BuiltInCategory.OST_Levels)
        {
            Name = name;
            Elevation = elevation;
        }

        public double Elevation { get; }
    }

    public partial class View
    {
        private readonly HashSet<ElementId> hiddenTemporarily = new HashSet<ElementId>();

        /// <summary>The level a plan view is on; null for other views.</summary>
        public Level GenLevel => Document.GetElement(GenLevelId) as Level;
        internal ElementId GenLevelId { get; set; } = ElementId.InvalidElementId;

        internal IReadOnlyCollection<ElementId> HiddenTemporarily => hiddenTemporarily;

        public void HideElementsTemporary(ICollection<ElementId> elementIds)
        {
            foreach (ElementId id in elementIds) hiddenTemporarily.Add(id);
        }

        public bool IsInTemporaryViewMode(TemporaryViewMode mode) =>
            mode == TemporaryViewMode.TemporaryHideIsolate && hiddenTemporarily.Count > 0;

        public void DisableTemporaryViewMode(TemporaryViewMode mode)
        {
            if (mode == TemporaryViewMode.TemporaryHideIsolate) hiddenTemporarily.Clear();
        }
    }

    public partial class OverrideGraphicSettings
    {
        internal bool Halftone { get; private set; }

        public OverrideGraphicSettings SetHalftone(bool halftone) { Halftone = halftone; return this; }
    }

    public partial class IndependentTag
    {
        internal ElementId TagTypeId { get; private set; } = ElementId.InvalidElementId;

        public ElementId OwnerViewId { get; internal set; } = ElementId.InvalidElementId;
        public XYZ TagHeadPosition { get; set; }

        /// <summary>Tags the referenced element in the view, its head at the point.</summary>
        public static IndependentTag Create(Document document, ElementId ownerViewId, Reference referenceToTag, bool addLeader, TagMode tagMode, TagOrientation tagOrientation, XYZ point)
        {
            if (document.openTransaction == null) throw new Exceptions.InvalidOperationException("A tag is created inside a transaction.");
            if (document.GetElement(referenceToTag.ElementId) == null) throw new Exceptions.ArgumentException("The reference names no element of the document.");
            IndependentTag tag = document.Add(new IndependentTag(document, new List<ElementId> { referenceToTag.ElementId }));
            tag.OwnerViewId = ownerViewId;
            tag.TagHeadPosition = point;
            return tag;
        }

        public ElementId ChangeTypeId(ElementId typeId)
        {
            if (Document.GetElement(typeId) is not ElementType) throw new Exceptions.ArgumentException("The id is not an element type.");
            TagTypeId = typeId;
            return Id;
        }
    }

    public partial class Reference
    {
        public Reference(Element element) : this(element.Id) { }
    }
}
