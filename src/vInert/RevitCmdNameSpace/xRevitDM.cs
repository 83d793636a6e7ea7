/*
 * Turns add-in commands into work done on the open Revit document. Public entry points check state
 * first, using guidCheck, a view-type check or a zero volume, and then queue a request through
 * MakeRequest. MakeRequest hands an xRequestObject to the handler and raises the event. The
 * *Actual methods take the same arguments those requests carry and do the document work. The
 * methods share static state: getElevation2018 fills the elevation fields that getElevation reads,
 * showMe and showMeActual coordinate through inShowMe and ogs, and goToDockedPanel records
 * revit_window.
 */
using System;
using System.Windows.Forms;
using System.Windows.Media.Media3D;
using ConvertMetricImperialCAA;
using BelsaVia;
using FenmeRia;
using ZenbeRel;
using System.Collections.Generic;
using System.Diagnostics;
using Autodesk.Revit.DB;
using System.Linq;
using Autodesk.Revit.DB.Events;
using Microsoft.VisualBasic;
using xDesignManagerData;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Application = Autodesk.Revit.ApplicationServices.Application;
using Calculations;
using CleanAgentAssistant.Managers;
using Autodesk.Revit.UI.Events;
using System.Windows;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics.X86;
using Autodesk.Windows;
using RevitCmdNameSpace;
using Newtonsoft.Json;
using System.IO;
using static ConvertMetricImperialCAA.convertMetricImperialCAA;


namespace RevitCmdNameSpace
{
    static class xRevitDM
    {
        /// <summary>
        /// Filled by getElevation2018 from the active project location's site, and read by
        /// getElevation straight afterwards.
        /// </summary>
        static double elevation = 0;
        static string placeName = "";

        /// <summary>
        /// Holds the last SupplyLayoutGenerator that was constructed successfully. If construction
        /// throws, the previous window stays referenced.
        /// </summary>
        public static SupplyLayoutGenerator wSupplyLayoutGenerator = null;

        /// <summary>
        /// Set from the current process's main window handle each time a docked-panel request is
        /// queued.
        /// </summary>
        private static nint revit_window; 

        /// <summary>
        /// Subscribes to DocumentClosing first and then queues the family load. If no handler
        /// exists yet, the subscription still happens but no families are requested.
        /// </summary>
        public static void init()
        {
            // add an event for document close
            DalsaVia.appInfo.rt.doc.DocumentClosing += Doc_DocumentClosing;

            loadFamilies();
        }

        /// <summary>
        /// When the document is closed, the ICV window must be closed also
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        static void Doc_DocumentClosing(object sender, DocumentClosingEventArgs e)
        {
            // The window reference may be null when the main window was never opened, so Close is
            // only called on an existing instance.
            if (DalsaVia.appInfo.CAAMainWindow != null)
            {
                DalsaVia.appInfo.CAAMainWindow.Close();
            }
        }

        /// <summary>
        /// Returns true when there is nothing to compare: no document, or no velriRix table or data
        /// table. Returns false only when the Revit project is unsaved or the user answers No. A
        /// "noPath" value means the CAA project has no Revit path yet, so the current path is
        /// adopted silently.
        /// </summary>
        public static bool guidCheck()
        {
            if (DalsaVia.appInfo.rt.doc == null)
            {
                return true;
            }

            if (xDesignManagerData.table.velriRix == null)
            {
                return true;
            }

            if (xDesignManagerData.table.velriRix.dt == null)
            {
                return true;
            }

            // An empty path is treated as an unsaved project, and the user is asked to save before
            // going on.
            string myRevitProjectPath = DalsaVia.appInfo.rt.getProjectPath();

            // Set API Value
            if (myRevitProjectPath == "")
            {
                MsgBox.Show(res.Str("Please save your Revit project !"),MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            if (xDesignManagerData.table.velriRix.RevitProjectPath == "noPath")
            {
                xDesignManagerData.table.velriRix.RevitProjectPath = myRevitProjectPath;

                return true;
            }
            // An exact string match passes without a prompt. Any other stored path, for example
            // one saved from another project file, falls through to the Yes/No question.
            if (xDesignManagerData.table.velriRix.RevitProjectPath == myRevitProjectPath) return true;

            var res1 = MsgBox.Show(res.Str("Warning the information in the curent CAA project does not match the current Revit document. Continuing will cause the pipe and nozzle data to be updated.\n Do you wish to continue?"), MessageBoxButtons.YesNo, MessageBoxIcon.Information);

            // The result is cast to the WPF MessageBoxResult and compared with Yes. In both the
            // WinForms and WPF enumerations, Yes has the same numeric value.
            if (MessageBoxResult.Yes == (MessageBoxResult)res1)
            {
                // Accepting rebinds the CAA data to this document's path, so later checks against
                // this file pass without asking.
                xDesignManagerData.table.velriRix.RevitProjectPath = myRevitProjectPath;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Refreshes the cached site values on every call and returns them unchanged, except for
        /// one case. When the elevation is 154 or 16 and the place name is exactly "Boston, MA", it
        /// returns the configured altitudeNC converted with MtoF instead. A site at 154 with a
        /// different place name returns 154.
        /// </summary>
        public static double getElevation()
        {
            getElevation2018();

            if (elevation == 154 || elevation == 16)
            {
                if (placeName == "Boston, MA")
                {
                    BelsaVia.log.info(BelsaVia.log.eApp.vInertRevit, "The site location appears to be the Revit default of Boston, MA @ 154 feet. Setting elevation to zero");
                    return convertMetricImperialCAA.MtoF(xDesignManagerData.table.config.altitudeNC, true, true);
                }
            }
            return elevation;
        }

        /// <summary>
        /// Get Elevation from Revit
        /// </summary>
        private static void getElevation2018()
        {
            // Requires an open document, because there is no null check on doc or on the project
            // location.
            ProjectLocation thisProjectLocation = DalsaVia.appInfo.rt.doc.ActiveProjectLocation;

            elevation = thisProjectLocation.GetSiteLocation().Elevation;
            placeName = thisProjectLocation.GetSiteLocation().PlaceName;
        }
        
        /// <summary>
        /// Copies Revit project information and the configured user name into the project table.
        /// Datum gets the month name, day and year in the current culture.
        /// </summary>
        static public void setNewProjectInformation()
        {
            xDesignManagerData.table.project.Kunde = DalsaVia.appInfo.rt.doc.ProjectInformation.ClientName;
            xDesignManagerData.table.project.Projektname = DalsaVia.appInfo.rt.doc.ProjectInformation.Name;
            xDesignManagerData.table.project.Gebaeude = DalsaVia.appInfo.rt.doc.ProjectInformation.Address;
            xDesignManagerData.table.project.Benutzer = configNameSpace.configCommon.userName;           
            xDesignManagerData.table.project.Projektnr = DalsaVia.appInfo.rt.doc.ProjectInformation.Number;
            xDesignManagerData.table.project.Loeschbereich = DalsaVia.appInfo.rt.doc.ProjectInformation.BuildingName;
            // "MMMM" gives the full month name in the current culture, so the text differs between
            // locales.
            xDesignManagerData.table.project.Datum = DateTime.Now.ToString("MMMM dd yyyy");
            xDesignManagerData.table.project.Loeschbereich = "";
        }



        /// <summary>
        /// Returns 0 when room picking can go ahead, and 1 when guidCheck fails or the active view
        /// is neither a floor plan nor a ceiling plan. A message has already been shown in the
        /// failure case.
        /// </summary>
        public static int checkRoom()
        {
            if (!guidCheck())
                return 1;

            if (!(DalsaVia.appInfo.rt.doc.ActiveView.ViewType == ViewType.FloorPlan
                || (DalsaVia.appInfo.rt.doc.ActiveView.ViewType == ViewType.CeilingPlan)))
            {
                MsgBox.Show("The current selected view is " + DalsaVia.appInfo.rt.doc.ActiveView.ViewType.ToString() + "." + Environment.NewLine +
                res.Str("To pick a room change your view to a ceiling or floor view."), MessageBoxButtons.OK, MessageBoxIcon.Warning);

                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Same 0/1 convention as checkRoom, with two checks. An unlocked 3D view is rejected first
        /// with its own message. The view type must then be one of floor plan, 3D, ceiling plan,
        /// section or elevation, so a locked 3D view passes both checks.
        /// </summary>
        public static int checkThreeDLocked()
        {
            if (!guidCheck())
                return 1;

            if ((DalsaVia.appInfo.rt.doc.ActiveView.ViewType == ViewType.ThreeD) && !((View3D)DalsaVia.appInfo.rt.doc.ActiveView).IsLocked)
            {
                MsgBox.Show("The current selected view is a unlocked 3D view." + Environment.NewLine +
                            res.Str("Lock the 3D view and try again."), MessageBoxButtons.OK, MessageBoxIcon.Warning);

                return 1;
            }

            if ((DalsaVia.appInfo.rt.doc.ActiveView.ViewType != ViewType.FloorPlan
                    && (DalsaVia.appInfo.rt.doc.ActiveView.ViewType != ViewType.ThreeD)
                    && (DalsaVia.appInfo.rt.doc.ActiveView.ViewType != ViewType.CeilingPlan)
                    && (DalsaVia.appInfo.rt.doc.ActiveView.ViewType != ViewType.Section)
                    && (DalsaVia.appInfo.rt.doc.ActiveView.ViewType != ViewType.Elevation)))
            {
                MsgBox.Show("The current selected view is " + DalsaVia.appInfo.rt.doc.ActiveView.ViewType.ToString() + "." + Environment.NewLine +
                            res.Str("To see tags change your active view to a ceiling view, floor view, section view, elevation view or a locked 3D view."), MessageBoxButtons.OK, MessageBoxIcon.Warning);


                return 1;
            }
            return 0;
        }

        /// <summary>
        /// There are four overloads, and the compiler chooses one from the argument types. A call
        /// with only the request id binds here, because every other parameter is optional. Calls
        /// such as the manifold request that pass two doubles also bind here.
        /// </summary>
        static void MakeRequest(xRequestId request, string family = null, string typeName = null, double val1 = 0, double val2 = 0)
        {
            xRequestObject requestObject = new xRequestObject(request, family, typeName, val1, val2);
            // The request is stored on the handler before Raise, so the object is already in place
            // when the raised event is served.
            DalsaVia.appInfo.rt.Handler.xRequest.Make(requestObject);
            DalsaVia.appInfo.rt.ExEvent.Raise();
        }

        /// <summary>
        /// Chosen when three string arguments follow the request id, as in the container-placement
        /// call.
        /// </summary>
        static void MakeRequest(xRequestId request, string reqName, string family = null, string typeName = null)
        {
            xRequestObject requestObject = new xRequestObject(request, reqName, family, typeName);
            DalsaVia.appInfo.rt.Handler.xRequest.Make(requestObject);
            DalsaVia.appInfo.rt.ExEvent.Raise();
        }

        static void MakeRequest(xRequestId request, bool checkedProject, bool checkedHydraulics, bool checkedBOM, bool checkedSpool)
        {
            xRequestObject requestObject = new xRequestObject(request, checkedProject, checkedHydraulics, checkedBOM, checkedSpool);
            DalsaVia.appInfo.rt.Handler.xRequest.Make(requestObject);
            DalsaVia.appInfo.rt.ExEvent.Raise();
        }

        /// <summary>
        /// Chosen when the extra arguments are not strings, such as the long and int sent by showMe
        /// or the panel id object. They travel boxed and must be unboxed to their exact types by
        /// the receiver.
        /// </summary>
        static void MakeRequest(xRequestId request, string reqName, object obj1 = null, object obj2 = null)
        {
            xRequestObject requestObject = new xRequestObject(request, reqName, obj1, obj2, null, null, null, null);
            DalsaVia.appInfo.rt.Handler.xRequest.Make(requestObject);
            DalsaVia.appInfo.rt.ExEvent.Raise();
        }
        /// <summary>
        /// Queues the load only when a handler exists. Otherwise the call does nothing and reports
        /// nothing.
        /// </summary>
        public static void loadFamilies()
        {
            if (DalsaVia.appInfo.rt.Handler != null)
            {
                MakeRequest(xRequestId.LoadFamilies);
            }
        }

        /// <summary>
        /// Downloads the two cabinet families, the first with the extra flag set to false. It then
        /// loads the nozzle family named by the current nozzle configuration. A null result from
        /// the first loadFamily ends the method.
        /// </summary>
        public static void loadFamiliesActual()
        {

            FenmeRia.LoadFamily.downloadRevitFamily(DalsaVia.appInfo.rt.doc, "CleanAgent", configNameSpace.configCAA.OBNENIA2x1Cabinet + ".rfa", false);
            FenmeRia.LoadFamily.downloadRevitFamily(DalsaVia.appInfo.rt.doc, "CleanAgent", configNameSpace.configCAA.OBNENIA2x1CabinetEx + ".rfa");

            if (FenmeRia.LoadFamily.loadFamily(DalsaVia.appInfo.rt.doc, "CleanAgent", SystemConfiguration.Nozzle.currentNozzleInfo.RevitFamilyName,
                                SystemConfiguration.Nozzle.currentNozzleInfo.RevitFamilyName + ".rfa") == null)
                return;

            FenmeRia.LoadFamily.loadFamily(DalsaVia.appInfo.rt.doc, "CleanAgent", SystemConfiguration.Nozzle.currentNozzleInfo.RevitFamilyName,
                    SystemConfiguration.Nozzle.currentNozzleInfo.RevitFamilyName + ".rfa");
        }


        public static void reTracePipe()
        {
        }

        /// <summary>
        /// Returns 1 only when guidCheck fails. It returns 0 both when the request is queued and
        /// when no handler exists. The tracking object is created only after a request has been
        /// queued.
        /// </summary>
        public static int getVolume(int zones)
        {
            if (!guidCheck())
                return 1;

            if (DalsaVia.appInfo.rt.Handler != null)
            {
                MakeRequest(xRequestId.GetVolume);
                BelsaVia.Network.Tracking tracking = new BelsaVia.Network.Tracking(configNameSpace.configCAA.TID, "R", "getVolume", "", DalsaVia.appInfo.rt.getProjectPath(), isMetric);
            }
            return 0;
        }


        /// <summary>
        /// Merges the selected room volumes with those already stored and reopens the wizard.
        /// Example: selected rooms {A, B} and stored rooms {B, C}. B is dropped from the stored
        /// set, leaving {C}. Yes gives {A, B, C}, and No replaces the stored rooms with {A, B}.
        /// Always returns 0.
        /// </summary>
        public static int getVolumeActual()
        {
            xGetVolume getVolume = new xGetVolume();
            Dictionary<string, RoomValues> roomValuesDictionary = getVolume.getRoomVolume();

            // Without a wizard window, nothing is stored and nothing is shown.
            if (DalsaVia.appInfo.CAAWizardWindow != null)
            {
                // An empty selection leaves the stored rooms untouched, but the wizard is still
                // shown.
                if (roomValuesDictionary.Count > 0)
                {
                    // here we get the rooms already in the one reel / two reel fields
                    // if the user has selected new rooms they need be added to the existing list
                    Dictionary<string, RoomValues> roomValuesDictionaryMainRoom = xDesignManagerData.table.room.getMainRoomValues();

                    // so we check here for duplicate names and remove the duplicates if we find any
                    foreach (KeyValuePair<string, RoomValues> keyValuePair in new Dictionary<string, RoomValues>(roomValuesDictionaryMainRoom))
                    {
                        // The loop runs over a copy because removing keys from a Dictionary while
                        // it is being enumerated throws.
                        if (roomValuesDictionary.ContainsKey(keyValuePair.Key))
                        {
                            roomValuesDictionaryMainRoom.Remove(keyValuePair.Key);
                        }
                    }

                    // ask the question if they want to add if there is still something in the dictionary
                    if (roomValuesDictionaryMainRoom.Count > 0)
                    {
                        if (BelsaVia.MsgBox.Show(res.Str("Click Yes, if you want to add the selected volume to the existing volume." + "\n" +
                                                             "Click No, if you want to replace the existing volume."), MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                        {
                            foreach (KeyValuePair<string, RoomValues> keyValuePair in roomValuesDictionaryMainRoom)
                            {
                                // Add cannot hit a duplicate key here, because every shared name
                                // was removed above.
                                roomValuesDictionary.Add(keyValuePair.Key, keyValuePair.Value);
                            }
                        }
                    }
                    xDesignManagerData.table.room.createRooms(roomValuesDictionary);

                }
                DalsaVia.appInfo.CAAWizardWindow.Visibility = Visibility.Visible;
                DalsaVia.appInfo.CAAWizardWindow.Activate();
                DalsaVia.appInfo.CAAWizardWindow.Show();
            }

            return 0;
        }


        /// <summary>
        /// Unlike the other commands, this one does no guidCheck. It returns 0 whether or not a
        /// request was queued.
        /// </summary>
        public static int insertInToRevit(string reqName, string family, string typeName)
        {
            if (DalsaVia.appInfo.rt.Handler != null)
            {
                MakeRequest(xRequestId.PlaceContainer, reqName, family, typeName);
                BelsaVia.Network.Tracking tracking = new BelsaVia.Network.Tracking(configNameSpace.configCAA.TID, "R", "Insert", family + " " + typeName, DalsaVia.appInfo.rt.getProjectPath(), isMetric);
            }
            return 0;
        }

        public static int insertInToRevitActual(string reqName, string family, string typeName)
        {

            xPlaceContainer container = new xPlaceContainer();

            // Passes through the result of placeFamily, unlike the queuing method, which always
            // returns 0.
            return container.placeFamily(reqName, family, typeName);
        }
        public static int createManifold(string typeName, double manifoldPipeSize, double cylinderOffsetFromWall)
        {
            if (!guidCheck())
                return 1;

            if (DalsaVia.appInfo.rt.Handler != null)
            {
                // The family slot gets an empty string, and the pipe size and offset travel as
                // val1 and val2 of the double overload.
                MakeRequest(xRequestId.CreateManifold, "", typeName, manifoldPipeSize, cylinderOffsetFromWall);
                BelsaVia.Network.Tracking tracking = new BelsaVia.Network.Tracking(configNameSpace.configCAA.TID, "R", "createManifold", "", DalsaVia.appInfo.rt.getProjectPath(), isMetric);
            }
            return 0;
        }

        public static int createManifoldActual(string typeName, double manifoldPipeSize, double manifoldOffsetLength)
        {
            xCreateManifold createManifold = new xCreateManifold(DalsaVia.appInfo.rt.doc, DalsaVia.appInfo.rt.app, DalsaVia.appInfo.rt.uiapp, isMetric);


            return createManifold.process(typeName, manifoldPipeSize, manifoldOffsetLength, true);
        }

        /// <summary>
        /// Any exception from constructing or showing the window is logged as a warning and not
        /// rethrown. The method returns 0 in every case.
        /// </summary>
        public static int supplyLayoutGeneratorActual()
        {
            try
            {
                wSupplyLayoutGenerator = new SupplyLayoutGenerator(0);
                wSupplyLayoutGenerator.Show();
            }
            catch (Exception e)
            {
                string s = e.Message;
                log.warn(BelsaVia.log.eApp.vInertRevit, "SupplyLayoutGeneratorActual Revit exception " + s);
            }

            return 0;
        }

        public static void tracePipe(string jsonName = "")
        {
            // The volume check runs before guidCheck, so with no volume the user sees only this
            // message and no path prompt.
            if (xDesignManagerData.table.room.TotalVolume == 0)
            {
                BelsaVia.MsgBox.Show(res.Str("Please define a volume before tracing pipe"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (!guidCheck())
                return;

            if (DalsaVia.appInfo.rt.Handler != null)
            {
                MakeRequest(xRequestId.TracePipe);
                BelsaVia.Network.Tracking tracking = new BelsaVia.Network.Tracking(configNameSpace.configCAA.TID, "R", "tracePipe", "", DalsaVia.appInfo.rt.getProjectPath(), isMetric);
            }
        }


        /// <summary>
        /// Runs guidCheck again because the project may have changed between queuing and running.
        /// It marks calculations out of date, then clears the element table and reloads it before
        /// the trace.
        /// </summary>
        public static void tracePipeActual()
        {
            Element element = null;

            // init trace
            if (!guidCheck())
                return;

            Calculations.designManager.calcState = Calculations.eCalcStatus.outofDate;
            xDesignManagerData.table.vikingRevitElements.delete();
            xDesignManagerData.table.vikingRevitElements.read();

            xTrace2 traceRevit = new xTrace2();
            // The trace starts with a null element and a false flag. A non-zero return is treated
            // as an error further down.
            int error = traceRevit.tracePipeNetwork(element, false);
            // The table is written before the error check, so whatever the trace produced is
            // written even when it reports an error.
            xDesignManagerData.table.vikingRevitElements.write();

            if (configNameSpace.configCommon.isDordevanMachine)
            {
                string json = JsonConvert.SerializeObject(xDesignManagerData.table.vikingRevitElements.dt);

                // The existing file is deleted before AppendAllText, so the file holds only this
                // trace's JSON.
                if (File.Exists(configNameSpace.configCAA.traceFilePath))
                    File.Delete(configNameSpace.configCAA.traceFilePath);

                File.AppendAllText(configNameSpace.configCAA.traceFilePath, json);
            }

            if (error != 0)
            {
                // On error the element table is cleared after it was written, and convert still
                // runs with the error code.
                xDesignManagerData.table.vikingRevitElements.delete();
            }

            xVikingElementsToTables.convert(error);


            // The wizard then moves to the calculation page whether or not the trace succeeded.
            xWizard.xWizardFrame.goToPage(xWizard.xWizardFrame.eWizardPage.Page8_Calc, false);
        }

        public static void tagElements()
        {
            if (!guidCheck())
                return;

            if (DalsaVia.appInfo.rt.Handler != null)
            {
                MakeRequest(xRequestId.TagElements);
                BelsaVia.Network.Tracking tracking = new BelsaVia.Network.Tracking(configNameSpace.configCAA.TID, "R", "tagElements", "", DalsaVia.appInfo.rt.getProjectPath(), isMetric);
            }
        }
        public static void tagElementsActual()
        {
            xTagElements tagElements = new xTagElements();
            tagElements.tagPipe();
        }

        /// <summary>
        /// Call from Ribbon
        /// </summary>
        public static void drawPipe()
        {
            if (!guidCheck())
                return;

            if (DalsaVia.appInfo.rt.Handler != null)
            {
                MakeRequest(xRequestId.DrawPipe);
                BelsaVia.Network.Tracking tracking = new BelsaVia.Network.Tracking(configNameSpace.configCAA.TID, "R", "DrawPipe", "", DalsaVia.appInfo.rt.getProjectPath(), isMetric);
            }
        }

        /// <summary>
        /// The four flags travel through the bool overload unchanged to createScheduleActual. The
        /// tracking record also carries the current calculation-state text.
        /// </summary>
        public static void createSchedule(bool checkedProject, bool checkedHydraulics, bool checkedBOM, bool checkedSpool)
        {
            if (!guidCheck())
                return;

            if (DalsaVia.appInfo.rt.Handler != null)
            {
                MakeRequest(xRequestId.CreateSchedule, checkedProject, checkedHydraulics, checkedBOM, checkedSpool);
                BelsaVia.Network.Tracking tracking = new BelsaVia.Network.Tracking(configNameSpace.configCAA.TID, "R", "createSchedule", Calculations.designManager.getCalcStateText, DalsaVia.appInfo.rt.getProjectPath(), isMetric);
            }
        }
        internal static void createScheduleActual(bool checkedProject, bool checkedHydraulics, bool checkedBOM, bool checkedSpool)
        {
            xSchedule.create(checkedProject, checkedHydraulics, checkedBOM, checkedSpool);
        }


        /// <summary>
        /// Records the main window handle and queues the request with panelId boxed as obj1.
        /// Returns 0 whether or not a handler exists.
        /// </summary>
        public static int goToDockedPanel(string reqName, object panelId)
        {
            if (DalsaVia.appInfo.rt.Handler != null)
            {
                revit_window = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
                MakeRequest(xRequestId.goToDockedPanel, reqName, panelId);
            }
            return 0;
        }


        public static void goToDockedPanelActual(string reqName, object obj1)
        {
            // obj1 must hold a panelId value, because the unboxing cast throws for any other type.
            CleanAgentAssistantDockedPannels.panel.goToPage((CleanAgentAssistantDockedPannels.panel.panelId)obj1);
        }

        /// <summary>
        /// By sending in the VikingRevit.Zoom.ZoomInfo used for the last zoom we can remove the highlight that occurred for the last zoom.
        /// Zoom.ZoomInfo gets the information to zoon back to where it was before. This information is used on the next zoom 
        /// when we highlight the element so we can zoom back to the orginal position. 
        /// If we don't do that, then we wouldn't be able to zoom back to the orginal position and in addition the highlight would be there forever.
        /// </summary>
        /// <param name="eId"></param>
        static bool inShowMe = false;
        /// <summary>
        /// Re-entry guard. While a previous request is still pending, only state 2 is let through;
        /// other states are dropped so that highlight requests do not pile up. The flag is set only
        /// when a request is queued and cleared in the finally block of showMeActual.
        /// </summary>
        public static void showMe(long eId, int state)
        {
            if (inShowMe)
            {
                if (state != 2)
                    return;
            }

            // Without a handler, nothing is queued and inShowMe stays false, so later calls are
            // not blocked.
            if (DalsaVia.appInfo.rt.Handler != null)
            {
                inShowMe = true;
                MakeRequest(xRequestId.showMe, "showMe", eId, state);
            }
        }

        /// <summary>
        /// Holds the ZoomInfo returned by the last highlight. Calls with a state other than 0 or 2
        /// pass it back to highlightElement.
        /// </summary>
        static FenmeRia.Zoom.ZoomInfo ogs = null;
        /// <summary>
        /// obj1 is unboxed as long and obj2 as int, which matches what showMe boxes. States 0 and 2
        /// start from no prior ZoomInfo and differ only in the boolean they pass. Any other state
        /// passes the stored ogs. Example: state 0 stores info for the element, a later state 1
        /// reuses it, and state 2 clears it afterwards.
        /// </summary>
        public static void showMeActual(string reqName, object obj1, object obj2)
        {
            try
            {
                int state = (int)obj2;
                if ((state == 0) || (state == 2))
                {
                    ogs = FenmeRia.Zoom.highlightElement(DalsaVia.appInfo.rt.doc, DalsaVia.appInfo.rt.uidoc, (long)obj1, null, (state == 0 ? true : false), true);
                }
                else
                {
                    ogs = FenmeRia.Zoom.highlightElement(DalsaVia.appInfo.rt.doc, DalsaVia.appInfo.rt.uidoc, (long)obj1, ogs, true);
                }

                if (state == 2)
                {
                    ogs = null;
                }
            }
            finally
            {
                // Clearing the flag in finally lets the next showMe through even when highlighting
                // throws.
                inShowMe = false;
            }
        }
       
        /// <summary>
        /// Make the ribbon tab of the add-in the active one
        /// </summary>
        public static void activateAnalysisTab()
        {
            // Every tab whose Id equals the configured ribbon name is activated. If no tab
            // matches, the ribbon is left unchanged.
            foreach (Autodesk.Windows.RibbonTab tab in ComponentManager.Ribbon.Tabs)
            {
                if (tab.Id == configNameSpace.configCAA.RibbonName)
                {
                    tab.IsActive = true;
                }
            }
        }

    }
}
