using System;
using System.Threading;
using Autodesk.Revit.UI;
using BelsaVia;

namespace RevitCmdNameSpace
{
    /// <summary>
    /// One request for the Revit API context; each request id reads only the slots its xRevitDM
    /// "Actual" method takes.
    /// </summary>
    public class xRequestObject
    {
        public xRequestId requestId { get; set; }
        public string reqName { get; set; }
        public string family { get; set; }
        public string typeName { get; set; }
        public double val1 { get; set; }
        public double val2 { get; set; }
        public object obj1 { get; set; }
        public object obj2 { get; set; }
        public object obj3 { get; set; }
        public object obj4 { get; set; }
        public object obj5 { get; set; }
        public object obj6 { get; set; }
        public bool checkedProject { get; set; } = true;
        public bool checkedHydraulics { get; set; } = true;
        public bool checkedBOM { get; set; } = true;
        public bool checkedSpool { get; set; } = true;

        public xRequestObject(xRequestId requestId, string family, string typeName, double val1, double val2)
        {
            this.requestId = requestId;
            this.family = family;
            this.typeName = typeName;
            this.val1 = val1;
            this.val2 = val2;
        }

        public xRequestObject(xRequestId requestId, string reqName, string family, string typeName)
        {
            this.requestId = requestId;
            this.reqName = reqName;
            this.family = family;
            this.typeName = typeName;
        }

        public xRequestObject(xRequestId requestId, bool checkedProject, bool checkedHydraulics, bool checkedBOM, bool checkedSpool)
        {
            this.requestId = requestId;
            this.checkedProject = checkedProject;
            this.checkedHydraulics = checkedHydraulics;
            this.checkedBOM = checkedBOM;
            this.checkedSpool = checkedSpool;
        }

        public xRequestObject(xRequestId requestId, string reqName, object obj1, object obj2, object obj3, object obj4, object obj5, object obj6)
        {
            this.requestId = requestId;
            this.reqName = reqName;
            this.obj1 = obj1;
            this.obj2 = obj2;
            this.obj3 = obj3;
            this.obj4 = obj4;
            this.obj5 = obj5;
            this.obj6 = obj6;
        }
    }

    /// <summary>
    /// A one-slot mailbox: Make replaces a request not yet taken, and Take empties the slot, so a
    /// request runs at most once.
    /// </summary>
    public class xRequest
    {
        private xRequestObject m_request;

        public xRequestObject Take()
        {
            return Interlocked.Exchange(ref m_request, null);
        }

        public void Make(xRequestObject request)
        {
            Interlocked.Exchange(ref m_request, request);
        }
    }

    /// <summary>
    /// Runs the request that the windows queued through xRevitDM.MakeRequest, in Revit's API
    /// context, by calling the matching xRevitDM "Actual" method.
    /// </summary>
    public class xCAARequestHandler : IExternalEventHandler
    {
        private readonly xRequest m_request = new xRequest();

        public xRequest xRequest
        {
            get { return m_request; }
        }

        public string GetName()
        {
            return configNameSpace.configCAA.titleCAA;
        }

        public void Execute(UIApplication uiapp)
        {
            xRequestObject request = m_request.Take();
            // Raised with nothing queued when a later Make replaced a request already taken.
            if (request == null)
            {
                return;
            }

            log.info(log.eApp.vInertRevit, "Request execute: " + request.requestId.ToString());
            switch (request.requestId)
            {
                case xRequestId.LoadFamilies:
                    xRevitDM.loadFamiliesActual();
                    break;
                case xRequestId.GetVolume:
                    xRevitDM.getVolumeActual();
                    break;
                case xRequestId.PlaceContainer:
                    xRevitDM.insertInToRevitActual(request.reqName, request.family, request.typeName);
                    break;
                case xRequestId.CreateManifold:
                    xRevitDM.createManifoldActual(request.typeName, request.val1, request.val2);
                    break;
                case xRequestId.TracePipe:
                    xRevitDM.tracePipeActual();
                    break;
                case xRequestId.TagElements:
                    xRevitDM.tagElementsActual();
                    break;
                case xRequestId.CreateSchedule:
                    xRevitDM.createScheduleActual(request.checkedProject, request.checkedHydraulics, request.checkedBOM, request.checkedSpool);
                    break;
                case xRequestId.goToDockedPanel:
                    xRevitDM.goToDockedPanelActual(request.reqName, request.obj1);
                    break;
                case xRequestId.showMe:
                    xRevitDM.showMeActual(request.reqName, request.obj1, request.obj2);
                    break;
                default:
                    log.warn(log.eApp.vInertRevit, "Request not handled: " + request.requestId.ToString());
                    break;
            }
        }
    }
}
