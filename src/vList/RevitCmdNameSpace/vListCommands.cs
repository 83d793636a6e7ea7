/*
 * Connects docked-panel and ribbon actions to the Revit API. The helper methods pack a request id,
 * a name and up to five arguments into an xRequestObject, hand it to one of two handlers and raise
 * the matching ExternalEvent. The methods ending in Actual take those same objects back as plain
 * object parameters, cast them to their real types and do the Revit work, opening transactions
 * where needed. The IExternalCommand classes are ribbon entry points: most log a Tracking record,
 * some check stock-list state or the active view, then call tag, hanger, trace or docked-panel
 * routines. Shared static state includes inShowMe, which blocks repeated highlight requests, ogs,
 * which keeps the last highlight so it can be undone, and StockList.Processing, which gates the
 * stock-list commands.
 */
#region usings
using System;
using System.Collections.Generic;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI.Selection;

using System.Diagnostics;

using configNameSpace;

using BelsaVia;
using System.Windows.Forms;
using System.Windows.Threading;

using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI.Events;

using vListDockedPannels;
using Newtonsoft.Json;
using ZenbeRel;
using Autodesk.Revit.Attributes;
using FenmeRia;

using Autodesk.Revit.DB.Plumbing;
using RevitUtilsNameSpace;
using vListWizard;
using System.Windows;
using ReachablePipes;

using BelsaVia.Network;
using RevitTraceInterface;

#endregion

namespace RevitCmdNameSpace
{
    /// <summary>
    /// Holds the request helpers, their Actual bodies and the view and project checks. All members
    /// are static, so every caller shares the two fields below.
    /// </summary>
    internal static class vListCommands
    {
        /// <summary>
        /// Set to true when a showMe request is queued and cleared in showMeActual's finally block.
        /// While it is true, showMe drops new requests unless they are unhighlight requests (state
        /// 2).
        /// </summary>
        private static bool inShowMe = false;
        /// <summary>
        /// Holds the ZoomInfo returned by the last highlightElement call. A state 1 request passes
        /// it back in so the earlier highlight can be replaced, and a state 2 request sets it to
        /// null.
        /// </summary>
        private static FenmeRia.Zoom.ZoomInfo ogs = null;

        /// <summary>
        /// ExternalEvent.Raise only queues the event for Revit to run later, so this returns before
        /// the work is done and callers get no result from the request.
        /// </summary>
        private static void MakeRequest(xRequestId request, string reqName, object obj1 = null, object obj2 = null, object obj3 = null, object obj4 = null, object obj5 = null)
        {
            xRequestObject xRequestObject = new(request, reqName, obj1, obj2, obj3, obj4, obj5);
            DalsaVia.appInfo.rt.Handler.xRequest.Make(xRequestObject);
            DalsaVia.appInfo.rt.ExEvent.Raise();
        }
        /// <summary>
        /// Same as MakeRequest but uses Handler2 and ExEvent2. In this class only
        /// clearElementsCreateTags uses it.
        /// </summary>
        private static void MakeRequest2(xRequestId request, string reqName, object obj1 = null, object obj2 = null, object obj3 = null, object obj4 = null, object obj5 = null)
        {
            xRequestObject xRequestObject = new(request, reqName, obj1, obj2, obj3, obj4, obj5);
            DalsaVia.appInfo.rt.Handler2.xRequest.Make(xRequestObject);
            DalsaVia.appInfo.rt.ExEvent2.Raise();
        }

        /// <summary>
        /// Closes the CAA main window if one is open, so it does not outlive the document that is
        /// closing.
        /// </summary>
        private static void Doc_DocumentClosing(object sender, DocumentClosingEventArgs e)
        {
            if (DalsaVia.appInfo.CAAMainWindow != null)
            {
                DalsaVia.appInfo.CAAMainWindow.Close();
            }
        }

        /// <summary>
        /// Returns true to let the caller go on and false to stop it. No Revit document, or no
        /// vList project loaded, counts as nothing to check, so it returns true.
        /// </summary>
        public static bool guidCheck()
        {
            if (DalsaVia.appInfo.rt.doc == null) return true;
            if (vListData.table.project == null)    //  no current vList project
            {
                return true;
            }
            string currentPath = DalsaVia.appInfo.rt.getProjectPath();
            // An empty path means the Revit document has never been saved, so there is no path to
            // bind the vList project to.
            if (currentPath == "")
            {
                BelsaVia.MsgBox.Show(res.Str("Please save your Revit project !"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return false;
            }
            // The "noPath" marker means the vList project has no Revit path yet. The current path
            // is stored and no prompt is shown.
            if (vListData.table.project.RevitProjectPath == "noPath")
            {
                //  fresh project but no Revit path yet, save it.
                vListData.table.project.RevitProjectPath = currentPath;
                return true;
            }
            if (vListData.table.project.RevitProjectPath == currentPath)
                return true;
            // On a path mismatch, Yes rebinds the vList project to the current document's path, so
            // the warning does not appear again for this document. No returns false.
            if (BelsaVia.MsgBox.Show(res.Str("Warning the information in the curent vList project does not match the current Revit document. Continuing may have unxpected problems.") + Environment.NewLine + res.Str(" Do you wish to continue?"), System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Asterisk) == System.Windows.Forms.DialogResult.Yes)
            {
                vListData.table.project.RevitProjectPath = currentPath;
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Copies the client, name, address, number and building name from Revit's
        /// ProjectInformation into the vList project record, along with the current user, today's
        /// date, the document path and the configured quoter. The writes share one SQLite
        /// transaction that commits after the last assignment. If a read throws before that,
        /// disposing the uncommitted transaction rolls it back.
        /// </summary>
        public static void setNewProjectInformation()
        {
            using (System.Data.SQLite.SQLiteTransaction sqlTrans = vListData.table.vListPojectSqlConnection.BeginTransaction())
            {
                vListData.table.project.CustomerName = DalsaVia.appInfo.rt.doc.ProjectInformation.ClientName;
                vListData.table.project.ProjectName = DalsaVia.appInfo.rt.doc.ProjectInformation.Name;
                vListData.table.project.ShipToAddress = DalsaVia.appInfo.rt.doc.ProjectInformation.Address;
                vListData.table.project.ListedBy = configCommon.userName;
                vListData.table.project.ProjectNumber = DalsaVia.appInfo.rt.doc.ProjectInformation.Number;
                vListData.table.project.ShipToJobName = DalsaVia.appInfo.rt.doc.ProjectInformation.BuildingName;
                // The "d" format is the current culture's short date pattern, so the stored text
                // depends on the machine's locale.
                string da = DateTime.Now.ToString("d");
                vListData.table.project.ProjectDate = da;
                vListData.table.project.RevitProjectPath = DalsaVia.appInfo.rt.getProjectPath();
                vListData.table.project.QuotedBy = config_vList.QuotedBy;
                sqlTrans.Commit();
            }
        }

        /// <summary>
        /// Queues through the second handler (Handler2/ExEvent2) rather than the main one.
        /// </summary>
        static internal void clearElementsCreateTags(List<long> processedElements, List<string> processedLineNames)
        {
            MakeRequest2(xRequestId.clearElementsCreateTags, "clearElementsCreateTags", processedElements, processedLineNames);
        }
        /// <summary>
        /// Within one "vList tag" transaction, clears colour overrides on the processed elements
        /// and creates line tags for each processed line name. Any exception is logged as fatal and
        /// is not rethrown.
        /// </summary>
        static internal void clearElementsCreateTagsActual(object obj1, object obj2)
        {
            try
            {
                List<long> processedElements = (List<long>)obj1;
                List<string> processedLineNames = (List<string>)obj2;
                using Transaction tran = new(DalsaVia.appInfo.rt.doc);
                tran.Start("vList tag");
                // These run with useTransaction false because they are already inside the "vList tag"
                // transaction started above. Revit does not allow a second Transaction to start
                // while one is open.
                colorElementsActual(processedElements, -1, -1, -1, false);
                if (processedLineNames.Count > 0)
                    foreach (string lineName in processedLineNames)
                    {
                        Tag.createTags(lineName, "line", false);
                    }
                tran.Commit();
                // Runs after the commit, and only when no line names were tagged. It queues a
                // separate request that sends the docked panel back to its home page, using panel
                // id 0.
                if (processedLineNames.Count == 0)
                    goToDockedPanel("cmdHome", 0);
            }
            catch (Exception e)
            {
                log.fatal(log.eApp.lib, "clearElementsCreateTagsActual:" + e.Message, true);
            }

        }

        /// <summary>
        /// Color a Revit model element
        /// </summary>
        /// <param name="elementIds"></param>
        /// <param name="r"></param>
        /// <param name="g"></param>
        /// <param name="b"></param>
        /// <param name="useTransaction"></param>
        public static void colorElements(List<long> elementIds, int r = -1, int g = -1, int b = -1, bool useTransaction = true)
        {
            // An r of -1, the default, means remove colour overrides rather than apply a colour.
            MakeRequest(xRequestId.colorElements, "colorElements", elementIds, r, g, b, useTransaction);
        }
        /// <summary>
        /// Always returns 0. An empty or null id list returns at once without opening a
        /// transaction. Only r is checked for -1, so g and b are used only when r is a real value.
        /// </summary>
        public static int colorElementsActual(object obj1, object obj2, object obj3, object obj4, object obj5)
        {
            Transaction tranColor = null;
            try
            {
                List<long> elementIds = (List<long>)obj1;
                int r = (int)obj2;
                int g = (int)obj3;
                int b = (int)obj4;
                bool useTransaction = (bool)obj5;
                
                if (elementIds == null || elementIds.Count == 0)
                {
                    return 0;
                }

                // Callers that already hold an open transaction pass false, because Revit does not
                // allow a second Transaction to start while one is open.
                if (useTransaction)
                {
                    tranColor = new Transaction(DorsaNor.JALTATORData.doc, "Color");
                    tranColor.Start("ChangeColor");
                }

                OverrideGraphicSettings ogs;
                if (r == -1)
                {
                    // A default OverrideGraphicSettings has nothing set, so applying it clears any
                    // earlier colour on the element in this view.
                    ogs = new OverrideGraphicSettings();
                    // The first id is the element the highlight centres on, and the whole list is
                    // passed as the extra argument. The false value fills showMeActual's third
                    // argument.
                    showMeActual(elementIds[0], 1, false, elementIds);
                }
                else
                {
                    // In the default unchecked context the byte casts wrap values outside 0 to
                    // 255. For example, r = 300 becomes 44.
                    ogs = OGSUtil.get_OGS(DorsaNor.JALTATORData.doc, new Autodesk.Revit.DB.Color((byte)r, (byte)g, (byte)b));
                    showMeActual(elementIds[0], 0, false, elementIds);
                }

                // Overrides are set only on the active view, so other views of the same elements
                // keep their look.
                foreach (long i in elementIds)
                {
                    ElementId eId = GetElementId.createElementId(i);
                    DalsaVia.appInfo.rt.doc.ActiveView.SetElementOverrides(eId, ogs);
                }
                if (useTransaction)
                {
                    // The commit is skipped if an exception fires part way through. The
                    // transaction opened here is then rolled back in the catch block.
                    tranColor.Commit();
                }
            }
            catch (Exception e)
            {
                // The status check makes sure only a transaction this method opened, and that is
                // still open, gets rolled back. When useTransaction is false, tranColor stays
                // null.
                if (tranColor != null && tranColor.GetStatus() == TransactionStatus.Started)
                    tranColor.RollBack();
                log.warn(log.eApp.lib, "colorElementsActual() error:" + e.Message);
            }
            return 0;
        }

        /// <summary>
        /// If the current view is a 3d and it is unlocked warn user.
        /// If Its a floor plan ceiling plan or section 2D view or a locked 3d view then OK
        /// if this is an elevation view then OK, in 2015 though the text will be upssized odd.
        /// </summary>
        /// <returns></returns>
        public static int checkThreeDLocked()
        {
            // Returns 0 to proceed and 1 to stop. A failed guidCheck stops without a further
            // message here.
            if (!vListCommands.guidCheck()) return 1;
            if (DalsaVia.appInfo.rt.doc.ActiveView.ViewType == ViewType.ThreeD)
            {
                // The cast relies on views of ViewType ThreeD being View3D instances.
                View3D curView = (View3D)DalsaVia.appInfo.rt.doc.ActiveView;
                if (!curView.IsLocked)
                {
                    BelsaVia.MsgBox.Show("The current selected view is a unlocked 3D view." + Environment.NewLine + res.Str("Lock the 3D view and try again."), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                    return 1;
                }
            }
            // A 3D view reaching this test is known to be locked, because unlocked ones returned 1
            // above. Any other type, such as a schedule or drafting view, gets the message below.
            if ((DalsaVia.appInfo.rt.doc.ActiveView.ViewType == ViewType.FloorPlan)
                 || (DalsaVia.appInfo.rt.doc.ActiveView.ViewType == ViewType.ThreeD)
                 || (DalsaVia.appInfo.rt.doc.ActiveView.ViewType == ViewType.CeilingPlan)
                 || (DalsaVia.appInfo.rt.doc.ActiveView.ViewType == ViewType.Section)
                 || (DalsaVia.appInfo.rt.doc.ActiveView.ViewType == ViewType.Elevation))
            {
                return 0;
            }
            BelsaVia.MsgBox.Show("The current selected view is " + DalsaVia.appInfo.rt.doc.ActiveView.ViewType.ToString() + "." + Environment.NewLine + res.Str("To see tags change your active view to a ceiling view, floor view, section view, elevation view or a locked 3D view."), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
            return 1;
        }

        public static void loadFamilies()
        {
        }

        public static void loadFamiliesActual()
        {
        }

        public static void tracePipe(bool oneLine, string path = "")
        {
            // Saves the project and marks its source before tracing. The trace runs at once on the
            // calling thread rather than through a queued request.
            vList.helpers.fileManager.saveProject();
            vListData.table.project.ProjectSource = "vList_Revit";
            vListCommandsTrace.tracePipeActual(oneLine);

            _ = new Tracking(
              config_vList.trackingId,
              "R",
              "tracePipe",
              "",
              DalsaVia.appInfo.rt.getProjectPath()
              );
        }

        /// <summary>
        /// Logs the use, then queues the colour request. obj must be a ReachablePipeData, because
        /// showListedPipeActual casts it to that type.
        /// </summary>
        public static void showListedPipe(object obj)
        {
            _ = new Tracking(
              config_vList.trackingId,
              "R",
              "ShowListedPipes",
              "",
              DalsaVia.appInfo.rt.getProjectPath()
              );

            MakeRequest(xRequestId.colorListedPipes, "colorListedPipes", obj);
        }
        internal static void showListedPipeActual(object obj1)
        {
            // This cast is outside the try, so an argument of the wrong type throws to the caller
            // rather than being logged.
            ReachablePipeData reachablePipeData = (ReachablePipeData)obj1;
            try
            {
                ReachablePipeData rpd = (ReachablePipeData)obj1;
                ReachablePipes.ReachablePipes.HandleRequest(rpd);
            }
            catch (Exception e)
            {
                // Two fatal entries are written: a localized, user-facing message and a second one
                // carrying the exception text.
                log.fatal(log.eApp.mepConnector, res.Str("Show listed pipes command failed."), true);
                log.fatal(log.eApp.mepConnector, "Show listed pipes command failed! " + e.Message, false);
            }
        }

        /// <summary>
        /// Handle Trace Map Process.
        /// </summary>
        internal static void traceMapProcess()
        {
            MakeRequest(xRequestId.traceMapProcess, "traceMapProcess");
        }

        internal static void traceMapProcessActual()
        {
        }

        private static void OnIdling(object sender, IdlingEventArgs e)
        {
        }
        /// <summary>
        /// Queues only when the main handler exists and otherwise does nothing. It returns 0 either
        /// way, and reqName becomes the request name.
        /// </summary>
        public static int goToDockedPanel(string reqName, object panelId)
        {
            if (DalsaVia.appInfo.rt.Handler != null)
            {
                MakeRequest(xRequestId.goToDockedPanel, reqName, panelId);
            }
            return 0; // by this time we know there is a document open.

        }
        public static void goToDockedPanelActual(object obj1)
        {
            // Unboxing an int into the panelId enum works when the underlying types match. That is
            // why clearElementsCreateTagsActual can pass a plain 0 here.
            panel.goToPage((panel.panelId)obj1);
        }

        /// <summary>
        /// A state of 2 (unhighlight) ignores the inShowMe guard, so clearing a highlight is never
        /// dropped. If the handler is missing, nothing is queued and inShowMe stays false.
        /// </summary>
        public static void showMe(long eId, int state)
        {
            if (inShowMe && state != 2) return;
            if (DalsaVia.appInfo.rt.Handler != null)
            {
                inShowMe = true;
                MakeRequest(xRequestId.showMe, "showMe", eId, state);
            }
        }

        /// <summary>
        /// Display an element in the Revit UI
        /// </summary>
        /// <param name="eId">ElementId of the element to make visable</param>
        /// <param name="state">0 - start or restart, 1 - unhighight and highlight, 2 - unhighlight</param>
        public static void showMeActual(object obj1, object obj2, object obj3, object obj4 = null)
        {
            try
            {
                // A null third argument defaults to true, as for a request queued by showMe, which
                // passes only an id and a state.
                if (obj3 == null)
                {
                    obj3 = true;
                }
                int state = (int)obj2;
                // States 0 and 2 start from no previous ZoomInfo. The fourth argument is true for
                // state 0 and false for state 2. Every other state value, including 1, takes the
                // else branch, passing in the stored ogs and true.
                if (state == 0 || state == 2)
                {
                    ogs = FenmeRia.Zoom.highlightElement(DalsaVia.appInfo.rt.doc, DalsaVia.appInfo.rt.uidoc, (long)obj1, null, state == 0, (bool)obj3, obj4);
                }
                else
                {
                    ogs = FenmeRia.Zoom.highlightElement(DalsaVia.appInfo.rt.doc, DalsaVia.appInfo.rt.uidoc, (long)obj1, ogs, true, (bool)obj3, obj4);
                }
                // Example: showMe(42, 0) stores the ZoomInfo for element 42. showMe(43, 1) passes
                // it back while moving to 43. showMe(43, 2) calls again with null and then forgets
                // the stored value.
                if (state == 2)
                {
                    ogs = null;
                }
            }
            finally
            {
                // Runs even when highlightElement throws, so a failed highlight does not block
                // later showMe requests. The exception itself still propagates, because there is
                // no catch.
                inShowMe = false;
            }
        }

        public static void manualPickHanger()
        {
            // The empty string only fills an argument slot. manualPickHangerActual takes no
            // parameters.
            MakeRequest(xRequestId.pickHanger, "pickHanger", "");
        }

        public static void manualPickHangerActual()
        {
            _ = new Tracking(
              config_vList.trackingId,
              "R",
              "pickHanger",
              "",
              DalsaVia.appInfo.rt.getProjectPath()
              );

            // Logs the use first, then hands off to the hanger command, which picks the last
            // hanger.
            DorsaNor.HangerCommand.ManualPickLastHanger();
        }
        

        public static void processHangerPlacement(string gid, string familyName, string typeName)
        {
            // gid, familyName and typeName travel in that order and come back as obj1 to obj3.
            MakeRequest(xRequestId.placeHanger, "placeHanger", gid, familyName, typeName);
        }

        public static void processHangerPlacementActual(object obj1, object obj2, object obj3)
        {
            string globalId = (string)obj1;
            string familyName = (string)obj2;
            string typeName = (string)obj3;
            // The hanger's global id goes into the tracking record as its detail field.
            _ = new Tracking(
                config_vList.trackingId,
                "R",
                "insertHangers",
                globalId,
                DalsaVia.appInfo.rt.getProjectPath()
                );
            DorsaNor.HangerCommand.InsertHangerCommand(globalId, familyName, typeName);
        }

        /// <summary>
        /// Add stop tag before revitUIApplication_Idling event handler has finished it's work so that if user has changed the spelling
        /// of the tag it will use the correct text as opposed to the orginal text.
        /// </summary>
        public static void processStop(long elementId = 0)
        {
            // An id of 0 means the user picks a point on a pipe. If the pick returns null, no
            // request is made.
            if (elementId == 0)
            {
                FenmeRia.PickUtils.PointPickElement ppe = FenmeRia.PickUtils.PickPipePoint(DalsaVia.appInfo.rt.uidoc);
                if (ppe != null)
                {
                    MakeRequest(xRequestId.processStop, "processStop", ppe.element);
                }
            }
            else
            {
                // A nonzero id is resolved to its Element here, on the calling side, and the
                // Element itself is queued rather than the id.
                ElementId eid = GetElementId.createElementId(elementId);
                Element pipe = DalsaVia.appInfo.rt.doc.GetElement(eid);
                MakeRequest(xRequestId.processStop, "processStop", pipe);
            }
        }
        public static void processStopActual(object obj1)
        {
            long elementId = GetElementId.getElementId(((Element)obj1).Id);
            // The stops table returns a stop name for the element, or an empty string. A name adds
            // a stop tag with that text, and an empty string removes the element's stop tag.
            string stopName = vListData.table.stops.processElement(elementId);
            if (stopName != "")
            {
                Tag.addStopTag(elementId, stopName);
            }
            else
            {
                Tag.delStopTag(elementId);
            }
        }

        /// <summary>
        /// nodeMap maps an element id (as a long) to the new name to write into that element's Mark
        /// parameter.
        /// </summary>
        internal static void changeNodeName(Dictionary<long, string> nodeMap)
        {
            MakeRequest(xRequestId.ChangeNodeName, "changeNodeName", nodeMap);
        }

        /// <summary>
        /// A null map does nothing. Ids with no matching element, or elements without a Mark
        /// parameter, are skipped silently. Every change shares one transaction, committed after
        /// the loop.
        /// </summary>
        internal static void changeNodeNameActual(object obj1)
        {
            if (obj1 == null) return;
            try
            {
                Dictionary<long, string> nodeMap = (Dictionary<long, string>)obj1;
                using (Transaction transaction = Tag.beginTransaction())
                {
                    foreach (long eId in nodeMap.Keys)
                    {
                        string nodeName = nodeMap[eId];
                        ElementId elementId = GetElementId.createElementId(eId);
                        Element element = DalsaVia.appInfo.rt.doc.GetElement(elementId);
                        if (element != null)
                        {
                            Parameter param = element.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                            if (param != null)
                            {
                                // The element's entry is dropped from the tag cache before its
                                // Mark changes. The whole cache is rebuilt from vListData.Pieces
                                // afterwards.
                                Tag.allTags.Remove(eId);
                                param.Set(nodeName);
                            }
                        }
                    }
                    transaction.Commit();
                }
            }
            catch (Exception e)
            {
                // Failures are logged only at info level, and the transaction is disposed without
                // a commit.
                log.info(log.eApp.mepConnector, "changeNodeNameActual exception:" + e.Message);
            }
            // Runs whether or not the loop threw, so Tag.allTags is always reloaded from the vList
            // pieces.
            Tag.allTags = vListData.Pieces.getElements();

        }

        internal static void RefreshTags()
        {
            MakeRequest(xRequestId.tagRefresh, "tagRefresh");
        }

        internal static void RefreshTagsActual()
        {
            // Same call as cmdTagShowPipeNameTags, but without the active-view check.
            Tag.createTags("", "line", true);
        }
    } // END vListCommands

    #region cmd_ICommands
    /// <summary>
    /// Opens the home page of the docked panel. It is refused with Cancelled while a stock list is
    /// being processed, so that workflow is not interrupted.
    /// </summary>
    [Transaction(TransactionMode.Manual), Regeneration(RegenerationOption.Manual)]
    public class cmdHome : IExternalCommand
    {
        // This method is used to edit external commands
        public virtual Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (StockList.Processing)
            {
                BelsaVia.MsgBox.Show("Processing a stock list", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return Result.Cancelled;
            }
            return DalsaVia.appInfo.thisApp.goToDockedPanel(commandData, "cmdHome", panel.panelId.Panel_Default);
        }
    }

    /// <summary>
    /// Removes orphaned tags from the active document. Any exception goes into message and returns
    /// Failed, which lets Revit report it to the user.
    /// </summary>
    [Transaction(TransactionMode.Manual), Regeneration(RegenerationOption.Manual)]
    public class cmdRemoveOrphanedTags : IExternalCommand
    {
        public virtual Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                _ = new Tracking(
                    config_vList.TID,
                    "R",
                    "TagRemoveOrphan",
                    "",
                    DalsaVia.appInfo.rt.getProjectPath()
                    );

                Tag.removeOrphanedTags(commandData.Application.ActiveUIDocument.Document);
                return Result.Succeeded;
            }
            catch (Exception e)
            {
                message = e.Message;
                return Result.Failed;
            }
        }
    }

    /// <summary>
    /// Passes an empty type to removeTags, whereas the pipe-name and dimension commands pass "line"
    /// and "dim".
    /// </summary>
    [Transaction(TransactionMode.Manual), Regeneration(RegenerationOption.Manual)]
    public class cmdRemoveTags : IExternalCommand
    {
        public virtual Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                _ = new Tracking(
                    config_vList.TID,
                    "R",
                    "RemoveTags",
                    "",
                    DalsaVia.appInfo.rt.getProjectPath()
                    );

                Tag.removeTags("");
                return Result.Succeeded;
            }
            catch (Exception e)
            {
                message = e.Message;
                return Result.Failed;
            }
        }
    }

    /// <summary>
    /// Returns whatever Result the hanger resize routine produces. Exceptions become Failed.
    /// </summary>
    [Transaction(TransactionMode.Manual), Regeneration(RegenerationOption.Manual)]
    public class cmdResizeHanger : IExternalCommand
    {
        public virtual Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {

            try
            {
                _ = new Tracking(
                    config_vList.TID,
                    "R",
                    "ResizeHangers",
                    "",
                    DalsaVia.appInfo.rt.getProjectPath()
                    );

                return DorsaNor.HangerResizeCommand.HangerResize(commandData.Application.ActiveUIDocument.Document);
            }
            catch (Exception e)
            {
                message = e.Message;
                return Result.Failed;
            }
        }
    }

    /// <summary>
    /// The view check runs before tracking, so a rejected view logs nothing. Failed is returned
    /// after checkThreeDLocked has already shown its own message.
    /// </summary>
    [Transaction(TransactionMode.Manual), Regeneration(RegenerationOption.Manual)]
    public class cmdTagShowPipeNameTags : IExternalCommand
    {
        public virtual Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                if (vListCommands.checkThreeDLocked() != 0)
                    return Result.Failed;

                _ = new Tracking(
                    config_vList.TID,
                    "R",
                    "TagShowPipeNameTags",
                    "",
                    DalsaVia.appInfo.rt.getProjectPath()
                    );

                Tag.createTags("", "line", true);
                return Result.Succeeded;
            }
            catch (Exception e)
            {
                message = e.Message;
                return Result.Failed;
            }
        }
    }

    /// <summary>
    /// Removes only tags of type "line".
    /// </summary>
    [Transaction(TransactionMode.Manual), Regeneration(RegenerationOption.Manual)]
    public class cmdTagRemovePipeNameTags : IExternalCommand
    {
        public virtual Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                _ = new Tracking(
                    config_vList.TID,
                    "R",
                    "TagRemovePipeNameTags",
                    "",
                    DalsaVia.appInfo.rt.getProjectPath()
                    );

                Tag.removeTags("line");
                return Result.Succeeded;
            }
            catch (Exception e)
            {
                message = e.Message;
                return Result.Failed;
            }
        }
    }

    /// <summary>
    /// Same flow as the pipe-name command, but creates "dim" tags after the view check.
    /// </summary>
    [Transaction(TransactionMode.Manual), Regeneration(RegenerationOption.Manual)]
    public class cmdTagShowDimensionTags : IExternalCommand
    {
        public virtual Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                if (vListCommands.checkThreeDLocked() != 0)
                    return Result.Failed;

                _ = new Tracking(
                    config_vList.TID,
                    "R",
                    "TagShowDimensionTags",
                    "",
                    DalsaVia.appInfo.rt.getProjectPath()
                    );

                Tag.createTags("", "dim", true);
                return Result.Succeeded;
            }
            catch (Exception e)
            {
                message = e.Message;
                return Result.Failed;
            }
        }
    }

    /// <summary>
    /// Removes only tags of type "dim".
    /// </summary>
    [Transaction(TransactionMode.Manual), Regeneration(RegenerationOption.Manual)]
    public class cmdTagRemoveDimensionTags : IExternalCommand
    {
        public virtual Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                _ = new Tracking(
                    config_vList.TID,
                    "R",
                    "TagRemoveDimensionTags",
                    "",
                    DalsaVia.appInfo.rt.getProjectPath()
                    );

                Tag.removeTags("dim");
                return Result.Succeeded;
            }
            catch (Exception e)
            {
                message = e.Message;
                return Result.Failed;
            }
        }
    }

    /// <summary>
    /// Opens the hanger page of the docked panel. It is refused while a stock list is being
    /// processed.
    /// </summary>
    [Transaction(TransactionMode.Manual), Regeneration(RegenerationOption.Manual)]
    public class cmdHanger : IExternalCommand
    {
        public virtual Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            if (StockList.Processing)
            {
                BelsaVia.MsgBox.Show("Processing a stock list", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return Result.Cancelled;
            }
            try
            {
                return DalsaVia.appInfo.thisApp.goToDockedPanel(commandData, "cmdHanger", panel.panelId.Panel_Hanger);
            }
            catch (Exception e)
            {
                message = e.Message;
                return Result.Failed;
            }
        }
    }

    /// <summary>
    /// Opens the stock-list start page. It checks StockList.Processing but, unlike
    /// cmdStockListLine, does not set it.
    /// </summary>
    [Transaction(TransactionMode.Manual), Regeneration(RegenerationOption.Manual)]
    public class cmdStockListSystem : IExternalCommand
    {
        public virtual Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {

                if (StockList.Processing)
                {
                    BelsaVia.MsgBox.Show("Already processing a stock list", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                    return Result.Cancelled;
                }
                return DalsaVia.appInfo.thisApp.goToDockedPanel(commandData, "cmdStockListSystem_Start", panel.panelId.Panel_StockListSystem_Start);
            }
            catch (Exception e)
            {
                message = e.Message;
                return Result.Failed;
            }
        }
    }

    /// <summary>
    /// The prompt is opened with Show, so it is modeless and the command returns Succeeded at once.
    /// The colouring happens later through the prompt's buttons.
    /// </summary>
    [Transaction(TransactionMode.Manual), Regeneration(RegenerationOption.Manual)]
    public class cmd_ShowListedPipes : IExternalCommand
    {
        public virtual Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            //show dialog box that will react for color or remove colour custom button click
            try
            {
                _ = new Tracking(
                    config_vList.TID,
                    "R",
                    "ColorListedPipesWindow",
                    "",
                    DalsaVia.appInfo.rt.getProjectPath()
                    );

                vList.Dialogs.PromptForColorPipes prompt = new();
                prompt.Show();
                return Result.Succeeded;
            }
            catch (Exception e)
            {
                message = e.Message;
                return Result.Failed;
            }
        }
    }

    /// <summary>
    /// Sets StockList.Processing first to block re-entry, then traces synchronously. If no paths
    /// are found, or the mapping step returns nonzero, it clears the flag, goes back to the home
    /// panel and returns Failed. If mapping succeeds and the user selected mappings, the wizard
    /// opens on the mappings page, and the docked panel moves to the stock list with the flag still
    /// set.
    /// </summary>
    [Transaction(TransactionMode.Manual), Regeneration(RegenerationOption.Manual)]
    public class cmdStockListLine : IExternalCommand
    {
        public virtual Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                if (StockList.Processing)
                {
                    BelsaVia.MsgBox.Show("Already processing a stock list", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                    return Result.Cancelled;
                }
                StockList.Processing = true;
                vListCommands.tracePipe(true);
                if (Interface.paths.Count == 0)
                {
                    StockList.Processing = false;
                    DalsaVia.appInfo.thisApp.goToDockedPanel(commandData, "cmdHome", panel.panelId.Panel_Default);
                    return Result.Failed;
                }
                // createMappings returns 0 to go on and reports through selectedCount how many
                // mappings were selected. For example, selectedCount = 3 opens the wizard's
                // mappings page before the stock list panel is shown.
                int excute = traceMap.createMappings(out int selectedCount);
                if (excute != 0)
                {
                    StockList.Processing = false;
                    DalsaVia.appInfo.thisApp.goToDockedPanel(commandData, "cmdHome", panel.panelId.Panel_Default);
                    return Result.Failed;  // create traceMap was canceled to allow ? modify
                }
                if (selectedCount > 0)
                {
                    vWizard.goToPage(vWizard.eWizardPage.p07_Mappings, true, DalsaVia.appInfo.wizardWindow);
                }
                return DalsaVia.appInfo.thisApp.goToDockedPanel(commandData, "cmdStockList", panel.panelId.Panel_Stocklist);
            }
            catch (Exception e)
            {
                message = e.Message;
                // Any exception clears the flag so later stock-list commands are not blocked, and
                // the error is logged at info level.
                StockList.Processing = false;
                log.info(log.eApp.lib, "cmdStockListLine err=" + e.Message);
                return Result.Failed;
            }
        }
    }

    /// <summary>
    /// Calls processStop with its default id of 0, so the user is asked to pick a pipe point before
    /// a stop request is queued.
    /// </summary>
    [Transaction(TransactionMode.Manual), Regeneration(RegenerationOption.Manual)]
    public class cmdStop : IExternalCommand
    {
        public virtual Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                vListCommands.processStop();
                return Result.Succeeded;
            }
            catch (Exception e)
            {
                message = e.Message;
                return Result.Failed;
            }
        }
    }

    #endregion
} // END namespace RevitCmdNameSpace
