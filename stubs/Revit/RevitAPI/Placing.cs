// Stand-in for the Revit creation calls that place family instances and annotation: an instance
// at a point (on a level, or in one view), a spot elevation, a dimension.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.Creation
{
    public partial class Document
    {
        /// <summary>An instance of the type at the point, on the level.</summary>
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, DB.Structure.StructuralType structuralType)
        {
            if (!symbol.IsActive) throw new Exceptions.ArgumentException("The symbol is not active.");
            FamilyInstance instance = document.Add(new FamilyInstance(document, symbol, location));
            instance.LevelId = level?.Id ?? ElementId.InvalidElementId;
            return instance;
        }

        /// <summary>An instance of an annotation type, drawn in the view only.</summary>
        public FamilyInstance NewFamilyInstance(XYZ origin, FamilySymbol symbol, View specView)
        {
            FamilyInstance instance = document.Add(new FamilyInstance(document, symbol, origin));
            instance.OwnerViewId = specView.Id;
            return instance;
        }

        /// <summary>A spot elevation of the referenced point, shown at origin in the view, of the first spot elevation type.</summary>
        public SpotDimension NewSpotElevation(View view, Reference reference, XYZ origin, XYZ bend, XYZ end, XYZ refPt, bool hasLeader)
        {
            if (document.GetElement(reference.ElementId) == null) throw new Exceptions.ArgumentException("The reference is not to an element of the document.");
            var type = (SpotDimensionType)new FilteredElementCollector(document).OfClass(typeof(SpotDimensionType)).FirstElement();
            return document.Add(new SpotDimension(document, view, reference, origin, type));
        }

        public Dimension NewDimension(View view, Line line, ReferenceArray references)
        {
            if (references.Size < 2) throw new Exceptions.ArgumentException("A dimension needs two references.");
            return document.Add(new Dimension(document, view, line, references));
        }
    }
}
