/*
 * Holds the Revit handles the add-in works with. Assigning commandData fills in the UI
 * application, the active UI document, the document and the application in one step, and other
 * code reads them from here. The constructor also pairs a request handler with an ExternalEvent,
 * so that work can later be raised back into Revit's API context. getProjectName and
 * getProjectPath both read doc, so commandData must be assigned first.
 */
using System;
using System.IO;
using System.Linq;

using System.Windows.Forms;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.ApplicationServices;


namespace RevitCmdNameSpace
{
    public class RevitInfo
    {
        public RevitInfo()
        {
            Handler = new xCAARequestHandler();
            // Revit only allows ExternalEvent.Create within a valid API context, so this object
            // has to be built from a command or a startup callback.
            ExEvent = ExternalEvent.Create(Handler);
        }

        private ExternalCommandData commandData_;
		
        public ExternalCommandData commandData
        {
            get { return commandData_; }
            set
            {
                commandData_ = value;

                // All four handles are derived from value. A null value, or having no active
                // document, makes these lines throw after commandData_ and the earlier handles
                // have already been updated.
                uiapp = value.Application;
                uidoc = value.Application.ActiveUIDocument;
                doc = value.Application.ActiveUIDocument.Document;
                app = value.Application.Application;                
            }
        }

        public UIApplication uiapp { get; set; }
        public UIDocument uidoc { get; set; }
        public Document doc { get; set; }
		
        public Autodesk.Revit.ApplicationServices.Application app { get; set; }
		
        public xCAARequestHandler Handler { get; set; }
        public ExternalEvent ExEvent { get; set; }

        public Form currentForm { get; set; }

        public string projectPath { get; internal set; }

        public string getProjectName()
        {
            string t = doc.PathName;
            var args = Environment.GetCommandLineArgs();

            // An empty PathName means the document has never been saved. A process started with
            // the /viewer argument then reports "view only project"; otherwise an empty name is
            // returned.
            if (t == "")
            {
                if (args.Contains("/viewer"))
                    return "view only project";
                else
                    return "";
            }
            
            return Path.GetFileNameWithoutExtension(doc.PathName);
        }

        public string getProjectPath()
        {
            return FenmeRia.ProjectPath.getProjectPathHash(doc);
        }
    }
}
