/*
 * Passes a single pending request from UI code into Revit's API context. Callers store a
 * RequestObject with Make, and when Revit runs the external event, RequestHandler.Execute takes
 * it. Execute then dispatches on requestId to the matching RevitPL or RevitUT method, using the
 * object's fields as arguments. The slot holds at most one request, so a Make before the previous
 * request is taken replaces it. A dispatched call that throws is logged with a summary of the
 * request and is not passed back to Revit.
 */
using RevitNameSpacePL;
using RevitNameSpaceUT;
using System;
using System.Linq;
using System.Text;
using System.Threading;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using System.Data.Common;

namespace RevitCmdNameSpace {
    /// <summary>
    /// Single-slot mailbox shared between the UI side and Revit's event; both operations use
    /// Interlocked.Exchange, so a Take and a Make never interleave on the reference.
    /// </summary>
    public class Request {
        private RequestObject m_request;

        public RequestObject Take() {
            // Swaps in null and returns what was there, so each request is handed out at most once
            // and a second Take returns null.
            return Interlocked.Exchange(ref m_request, null);
        }
        public void Make(RequestObject request) {
            // Any request still waiting is overwritten and never runs.
            Interlocked.Exchange(ref m_request, request);
        }
    }

    public class RequestHandler : IExternalEventHandler {
        private readonly Request m_request = new Request();

        public Request Request {
            get { return m_request; }
        }

        /// <summary>
        /// Name Revit uses to identify this external event handler.
        /// </summary>
        public String GetName() {
            return "RevitNameSpacePL External Event";
        }

        public void Execute(UIApplication uiapp) {
            RequestObject request = Request.Take();

            // A null here means the slot was already empty, for example when the event runs twice
            // after one Make; it is logged as a warning and ignored.
            if (request == null) {
                BelsaVia.log.warn(BelsaVia.log.eApp.Revit, "RequestHandler.Execute: Request.Take() returned null.");
                return;
            }

            try {
                switch (request.requestId) {
                    // None returns at once, without logging and without reaching the catch.
                    case RequestId.None:
                        return;
                    case RequestId.LoadSprinklerFamilies:
                        RevitPL.loadSprinklerFamilyActual(request.partNumber, false);
                        break;
                    case RequestId.LoadDrySprinklersFamilies:
                        RevitPL.loadSprinklerFamilyActual(request.partNumber, true);
                        break;
                    case RequestId.LoadEMEAStandaloneRFA:
                        RevitPL.loadEMEAStandaloneRFAActual(request.partNumber);
                        break;
                    case RequestId.LoadProductLibraryFamily:
                        RevitPL.loadProductLibraryFamilyActual(request.rfaName, request.typeName, request.partNumber, request.product);
                        break;
                    case RequestId.LoadRelatedProductLibraryFamily:
                        RevitPL.loadProducctLibraryZipFileActual(request.rfaName, request.product);
                        break;
                    case RequestId.GetServerInfo:
                        RevitPL.getServerInfoActual();
                        break;
                    case RequestId.CenterSprinkler:
                        RevitUT.centerSprinklerActual(request.i0);
                        break;
                    case RequestId.CreatePipe:
                        RevitUT.createPipeActual(request.partNumber);
                        break;
                    case RequestId.CreatePipeEMEA:
                        RevitUT.createPipeEMEAActual(request.partNumber);
                        break;
                    case RequestId.CreatePipeManagerPipe:
                        // obj0 is cast to the type this id expects; an object of another type
                        // throws InvalidCastException, which the catch below logs.
                        RevitUT.createPipeManagerPipeActual((xUtiltiesLibrary.xPipeManager.UserPipeType)request.obj0);
                        break;
                    case RequestId.CreateFlexManagerPipe:
                        RevitUT.createFlexManagerPipeActual((ZaldeTia.UtilitiesLibrary.xFlexManager.FlexConfiguration)request.obj0);
                        break;
                    case RequestId.ArmoverTool:
                        RevitUT.createArmoverActual(request.arm_opt);
                        break;
                    case RequestId.CutsNCouplingsTool:
                        RevitUT.createCutsNCouplingsActual(request.cutsncouplings_opt);
                        break;
                    case RequestId.RiserNippleTool:
                        RevitUT.createRiserNippleActual(request.d0);
                        break;
                    case RequestId.Layout:
                        RevitUT.layoutActual();
                        break;
                    case RequestId.Flex2Sprinkler:
                        RevitUT.flex2SprinklerActual();
                        break;
                    case RequestId.HealPipes:
                        RevitUT.healPipesActual();
                        break;
                    case RequestId.PipesAtPeak:
                        RevitUT.connectPipeAtPeakActual();
                        break;
                    case RequestId.DownstreamPipe:
                        RevitUT.downstreamPipeActual();
                        break;
                    case RequestId.ChangeTagSize:
                        RevitUT.changeTagSizeActual();
                        break;
                    case RequestId.TagPipeElevation:
                        RevitUT.tagPipeElevationActual();
                        break;
                    case RequestId.TagPipeSlope:
                        RevitUT.tagPipeSlopeActual();
                        break;
                    case RequestId.LayoutDraw:
                        RevitUT.layoutDrawActual();
                        break;
                    case RequestId.LayoutRollBack:
                        RevitUT.layoutRollBackActual();
                        break;
                    case RequestId.SymbolManagerCreatePng:
                        RevitUT.symbolManagerCreatePngActual(request.window, request.str);
                        break;
                    case RequestId.SymbolManagerApplyToRevit:
                        RevitUT.symbolManagerApplyToRevitActual();
                        break;
                    case RequestId.SymbolManagerRemoveAngledSprinklerAnnotation:
                        // i0 acts as a flag here: 1 gives true and any other value gives false.
                        RevitUT.symbolManagerRemoveAngledSprinklerAnnotationActual(request.i0 == 1 ? true : false);
                        break;
                    case RequestId.SymbolManagerInsertAngledSprinklerAnnotation:
                        RevitUT.symbolManagerInsertAngledSprinklerAnnotationActual();
                        break;
                    case RequestId.SymbolManagerCreateScheduleLegend:
                        RevitUT.symbolManagerCreateScheduleLegendActual();
                        break;
                    case RequestId.showMe:
                        RevitUT.showMeActual("showme", request.d0, request.d1);
                        break;
                    case RequestId.placeHanger:
                        RevitUT.processHangerPlacementActual(request.gid, request.familyName, request.typeName);
                        break;
                    case RequestId.pickHanger:
                        RevitUT.manualPickHangerActual();
                        break;
                    // Ids without a case are only logged as warnings, so a new RequestId does
                    // nothing until a case is added here.
                    default:
                        BelsaVia.log.warn(BelsaVia.log.eApp.Revit, "RequestHandler.Execute: unhandled RequestId=" + request.requestId.ToString());
                        break;
                }
            } catch (Exception e) {
                BelsaVia.log.fatal(BelsaVia.log.eApp.Revit, "RequestHandler ERROR | " + describeRequest(request) + " | " + e.GetType().Name + ": " + e.Message + Environment.NewLine + e.StackTrace, true);
            }
        }

        /// <summary>
        /// Builds a one-line summary for the error log that lists only fields holding a value:
        /// non-empty strings, non-zero i0 and d0, and non-null objects. Objects appear by type
        /// name, and str appears only by length. For example, LoadProductLibraryFamily with rfaName
        /// A and typeName B gives "RequestId=LoadProductLibraryFamily | rfaName=A | typeName=B".
        /// </summary>
        private static string describeRequest(RequestObject rq) {
            if (rq == null) return "(null)";
            var sb = new StringBuilder();
            sb.Append("RequestId=").Append(rq.requestId);
            if (!string.IsNullOrEmpty(rq.partNumber)) sb.Append(" | partNumber=").Append(rq.partNumber);
            if (!string.IsNullOrEmpty(rq.rfaName)) sb.Append(" | rfaName=").Append(rq.rfaName);
            if (!string.IsNullOrEmpty(rq.typeName)) sb.Append(" | typeName=").Append(rq.typeName);
            if (!string.IsNullOrEmpty(rq.product)) sb.Append(" | product=").Append(rq.product);
            if (rq.i0 != 0) sb.Append(" | i0=").Append(rq.i0);
            if (rq.d0 != 0) sb.Append(" | d0=").Append(rq.d0);
            if (rq.obj0 != null) sb.Append(" | obj0=").Append(rq.obj0.GetType().Name);
            if (rq.window != null) sb.Append(" | window=").Append(rq.window.GetType().Name);
            if (rq.str != null) sb.Append(" | str.Length=").Append(rq.str.Length);
            return sb.ToString();
        }
    }
}
