// Stand-in for Revit's family loading callbacks: what the host asks an add-in when a family being
// loaded is in the project already.
namespace Autodesk.Revit.DB
{
    public enum FamilySource { Family, Project }

    public interface IFamilyLoadOptions
    {
        bool OnFamilyFound(bool familyInUse, out bool overwriteParameterValues);
        bool OnSharedFamilyFound(Family sharedFamily, bool familyInUse, out FamilySource source, out bool overwriteParameterValues);
    }
}
