// Stand-in for Revit API namespaces that the project's code imports but takes no type from yet;
// each holds only this marker so that the import resolves.
namespace Autodesk.Revit.DB.Electrical { internal static class NamespaceMarker { } }
namespace Autodesk.Revit.DB.Mechanical { internal static class NamespaceMarker { } }
namespace Autodesk.Revit.DB.Structure { internal static class NamespaceMarker { } }
namespace Autodesk.Revit.DB.Analysis { internal static class NamespaceMarker { } }
namespace Autodesk.Revit.Attributes { internal static class NamespaceMarker { } }
namespace Autodesk.Revit.DB.ExtensibleStorage { internal static class NamespaceMarker { } }
