using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BelsaVia;

namespace RevitCmdNameSpace
{
    /// <summary>
    /// The Revit handles of the session. A command sets commandData, which fills the others from
    /// the active document, and then a new Handler with its ExEvent; in the desktop program the
    /// Handler stays null and no request is made.
    /// </summary>
    public class RevitInfo
    {
        private ExternalCommandData commandData_ = null;

        public ExternalCommandData commandData
        {
            get => commandData_;
            set
            {
                commandData_ = value;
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
        public RequestHandler Handler { get; set; }
        public ExternalEvent ExEvent { get; set; }

        public Form currentForm { get; set; }

        public string projectPath { get; internal set; }

        /// <summary>
        /// The Revit version year (2024, 2025, ...), 0 before a command has run.
        /// </summary>
        public int versionNumber => int.TryParse(app?.VersionNumber, out int year) ? year : 0;

        /// <summary>
        /// Returns a hash derived from the document, not a filesystem path, despite the name.
        /// </summary>
        public string getProjectPath()
        {
            return FenmeRia.ProjectPath.getProjectPathHash(doc);
        }
    }

    /// <summary>
    /// One request and its arguments: the name and family strings of an insert, or up to four
    /// objects, obj1 being the request's name.
    /// </summary>
    public class RequestObject
    {
        public xRequestId requestId { get; set; }
        public string reqName { get; set; }
        public string family { get; set; }
        public string typeName { get; set; }
        public object obj1;
        public object obj2;
        public object obj3;
        public object obj4;

        public RequestObject(xRequestId requestId, string reqName, string family, string typeName)
        {
            this.requestId = requestId;
            this.reqName = reqName;
            this.family = family;
            this.typeName = typeName;
        }

        public RequestObject(xRequestId requestId, object obj1, object obj2, object obj3, object obj4)
        {
            this.requestId = requestId;
            this.reqName = obj1 as string;
            this.obj1 = obj1;
            this.obj2 = obj2;
            this.obj3 = obj3;
            this.obj4 = obj4;
        }
    }

    /// <summary>
    /// Holds at most one pending request; a newer Make replaces any request not yet taken.
    /// </summary>
    public class Request
    {
        private RequestObject m_request;

        public RequestObject Take()
        {
            return Interlocked.Exchange(ref m_request, null);
        }

        public void Make(RequestObject request)
        {
            Interlocked.Exchange(ref m_request, request);
        }
    }

    /// <summary>
    /// Runs the pending request in Revit's API context when the external event is raised: each
    /// xRequestId goes to the matching *Actual method of HACommands.
    /// </summary>
    public class RequestHandler : IExternalEventHandler
    {
        public Request xRequest { get; } = new Request();

        public string GetName()
        {
            return "vCalc External Event";
        }

        public void Execute(UIApplication uiapp)
        {
            RequestObject request = xRequest.Take();
            if (request == null)
            {
                log.warn(log.eApp.Revit, "RequestHandler.Execute: no request.");
                return;
            }

            try
            {
                switch (request.requestId)
                {
                    case xRequestId.None:
                        return;
                    case xRequestId.insertSource:
                        HACommands.insertSupplyActual(request.reqName, request.family, request.typeName);
                        break;
                    case xRequestId.goToDockedPanel:
                        HACommands.goToDockedPanelActual(request.reqName, request.obj2);
                        break;
                    case xRequestId.pickDesignAreaSprinklers:
                        HACommands.pickDesignAreaSprinklersActual(request.reqName, request.obj2);
                        break;
                    case xRequestId.drawDesignAreaSprinklers:
                        HACommands.drawDesignAreaSprinklersActual(request.reqName, request.obj2);
                        break;
                    case xRequestId.tracePipe:
                        HACommands.tracePipeActual(request.obj2);
                        break;
                    case xRequestId.pickSupply:
                        HACommands.selectSupplyActual(request.reqName);
                        break;
                    case xRequestId.showMe:
                        HACommands.showMeActual(request.obj2, request.obj3);
                        break;
                    case xRequestId.SetSupply:
                        HACommands.setSupplyActual(request.reqName);
                        break;
                    case xRequestId.refreshDesignAreaSprinklers:
                        HACommands.refreshDesignAreaSprinklersActual(request.reqName, request.obj2);
                        break;
                    case xRequestId.pickDesignAreaRegion:
                        HACommands.pickDesignAreaRegionActual(request.reqName, request.obj2);
                        break;
                    case xRequestId.CreateSchedule:
                        HACommands.createScheduleActual();
                        break;
                    case xRequestId.showReachablePipe:
                        HACommands.showReachablePipeActual(request.obj2);
                        break;
                    case xRequestId.ChangeNodeName:
                        HACommands.changeNodeNameActual(request.obj2, request.obj3);
                        break;
                    case xRequestId.pickFixedFlowPrv:
                        HACommands.pickFixedFlowPrvActual(request.reqName);
                        break;
                    case xRequestId.ChangeNodeNameBulk:
                        HACommands.changeAllNodeNamesActual((Dictionary<long, string>)request.obj2);
                        break;
                    default:
                        log.warn(log.eApp.Revit, "RequestHandler.Execute: unhandled xRequestId=" + request.requestId);
                        break;
                }
            }
            catch (Exception e)
            {
                log.fatal(log.eApp.Revit, "RequestHandler ERROR | " + request.requestId + " | " + e.GetType().Name + ": " + e.Message + Environment.NewLine + e.StackTrace, true);
            }
        }
    }
}
