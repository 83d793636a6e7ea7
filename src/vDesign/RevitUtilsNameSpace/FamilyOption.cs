using Autodesk.Revit.DB;

namespace RevitUtilsNameSpace {
    /// <summary>
    /// Answers Revit when a family being loaded is in the project already: the new copy replaces
    /// it, parameter values included.
    /// </summary>
    public class FamilyOption : IFamilyLoadOptions {
        public bool OnFamilyFound(bool familyInUse, out bool overwriteParameterValues) {
            overwriteParameterValues = true;
            return true;
        }

        public bool OnSharedFamilyFound(Family sharedFamily, bool familyInUse, out FamilySource source, out bool overwriteParameterValues) {
            source = FamilySource.Family;
            overwriteParameterValues = true;
            return true;
        }
    }
}
