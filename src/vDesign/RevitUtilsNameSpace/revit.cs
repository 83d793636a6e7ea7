using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitUtilsNameSpace
{
    /// <summary>
    /// The document the pipe and layout tools work on, set once before they run, and family
    /// loading into it from the add-in's family folders.
    /// </summary>
    public static class revit
    {
        public static Document doc { get; private set; }
        public static UIDocument uidoc { get; private set; }
        public static Autodesk.Revit.ApplicationServices.Application app { get; private set; }

        public static void init(Document document, UIDocument uiDocument, Autodesk.Revit.ApplicationServices.Application application)
        {
            doc = document;
            uidoc = uiDocument;
            app = application;
        }

        public static void init(RevitCmdNameSpace.RevitInfo rt)
        {
            init(rt.doc, rt.uidoc, rt.app);
        }

        /// <summary>
        /// Loads family familyName (file rfaName, default familyName + ".rfa") of the group's
        /// folder into the document; see FenmeRia.LoadFamily.loadFamily. Null when it can't be had.
        /// </summary>
        public static Family loadFamily(string group, string familyName, string rfaName, bool reload, bool activate, bool inTransaction)
        {
            return FenmeRia.LoadFamily.loadFamily(doc, group, familyName, rfaName, reload, activate, inTransaction);
        }
    }
}
