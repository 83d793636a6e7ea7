/*
 * Bundles the Revit session objects kept between calls: command data, application, the add-in id,
 * the external event with its handler, and the current form. The active UI document and document
 * are read from uiapp on every access. Project name and path are derived from the document's path.
 */
using Autodesk.Revit.UI;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Events;
using System;
using System.Windows.Forms;
using System.IO;
using System.Linq;
using RevitNameSpaceUT;

namespace RevitCmdNameSpace {
    public class RevitInfo {
        public bool isDesktop {
            get;
        }
        public ExternalCommandData commandData { get; set; }
        public UIApplication uiapp { get; set; }
        public UIDocument uidoc {
            // uidoc and doc read through uiapp each time, so they follow whichever document is
            // active; they throw if uiapp is unset or no document is open.
            get => uiapp.ActiveUIDocument;
        }
        public Document doc {
            get => uidoc.Document;
        }
        public Autodesk.Revit.ApplicationServices.Application app { get; set; }
        public AddInId AppId { get; set; }
        public RequestHandler Handler { get; set; }
        public ExternalEvent ExEvent { get; set; }
        public Form currentForm { get; set; }

        public string getProjectName() {

            string path = doc.PathName;
            string[] args = System.Environment.GetCommandLineArgs();
            // An unsaved document has an empty PathName. It is reported as "view only project"
            // only when Revit was started with the /viewer argument; otherwise an empty name is
            // returned.
            if (path == "") {
                if (args.Contains("/viewer")) return "view only project";
                return "";
            }
            // Returns the file name without folder or extension, for example Tower.rvt gives
            // Tower.
            return Path.GetFileNameWithoutExtension(doc.PathName);
        }

        public string getProjectPath() {
            return FenmeRia.ProjectPath.getProjectPathHash(doc);
        }

    }
}
