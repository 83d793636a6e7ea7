/*
 * Bridges a WPF tool window and Revit. Each public entry point packs its tool's arguments into a
 * RequestObject, stores it on revitInfo.Handler.Request, raises revitInfo.ExEvent, then builds a
 * Tracking entry naming the tool and the project path. The matching *Actual methods do the model
 * work against revitInfo.doc or revitInfo.uiapp. Most of them first return 1 when the document has
 * no active view, then call a tool's Process method and re-show xWindow. init must run before any
 * other call, because every method reads revitInfo. showMe and showMeActual share the inShowMe
 * flag and the ogs value to keep one highlight sequence in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using utilsNameSpace;
using Autodesk;
using System.Windows.Controls;
using Autodesk.Revit;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.DB.Architecture;


using RevitUtilsNameSpace;
using SymbolManager;

using xUtiltiesLibrary;

using Forms=System.Windows.Forms; 
using Media=System.Windows.Media;

using Microsoft.Win32;
using Autodesk.Revit.UI.Events;

using RevitCmdNameSpace;
using ZaldeTia.UtilitiesLibrary.armovers;
using ZaldeTia.UtilitiesLibrary.riserNipple;
using BelsaVia;
using ZaldeTia.UtilitiesLibrary.CutsNCouplings;
using BelsaVia.Network;
using ZenbeRel;
using ZaldeTia.UtilitiesLibrary.xTagSize;
using ZaldeTia.UtilitiesLibrary.xTagSlope;
using ZaldeTia.UtilitiesLibrary.xDownstreamPipe;
using ZaldeTia.UtilitiesLibrary.xFlex2Sprinkler;
using DalsaVia;
using System.Net.Http;
using Newtonsoft.Json;
using xUtiltiesLibrary.Forms;
using xUtiltiesLibrary.xPipeManager;

namespace RevitNameSpaceUT
{
    /// <summary>
    /// All state lives in the four static fields below, so every caller shares one window, one
    /// context and one highlight sequence.
    /// </summary>
    public static class RevitUT
    {
        /// <summary>
        /// Tool window that several *Actual methods re-show after their tool finishes;
        /// createRiserNippleActual also forces it topmost.
        /// </summary>
        public static System.Windows.Window xWindow {get; set;}
        /// <summary>
        /// Shared context supplying Handler, ExEvent, doc, uidoc, uiapp and the project path; every
        /// method dereferences it, so a call before init throws NullReferenceException.
        /// </summary>
        public static RevitInfo revitInfo;
        /// <summary>
        /// Set when showMe queues a request and cleared in showMeActual's finally block, so only
        /// one start or toggle request is pending at a time.
        /// </summary>
        static bool inShowMe = false;
        /// <summary>
        /// Keeps the value returned by showElement.highlightElement between showMe calls; it is
        /// handed back on a toggle (state 1) and reset to null when a sequence ends (state 2).
        /// </summary>
        static object ogs = null;

        /// <summary>
        /// Stores the window and context used by all later calls; calling it again replaces both
        /// for every caller.
        /// </summary>
        public static void init(System.Windows.Window window, RevitInfo thing_)
        {
            xWindow = window;
            revitInfo = thing_;
        }

        public static void close()
        {
        }

        /// <summary>
        /// Each MakeRequest overload wraps one payload shape in a RequestObject, stores it with
        /// Handler.Request.Make and only then raises ExEvent, so the request is already in place
        /// when the raised event is handled. This one carries nothing beyond the id and the
        /// context.
        /// </summary>
        private static void MakeRequest(RequestId request)
        {
            RequestObject req = new RequestObject(request, revitInfo);
            revitInfo.Handler.Request.Make(req);

            revitInfo.ExEvent.Raise();
        }
        /// <summary>
        /// Single double payload, used for the riser diameter.
        /// </summary>
        private static void MakeRequest(RequestId request, double d0)
        {
            RequestObject req = new RequestObject(request, revitInfo, d0);
            revitInfo.Handler.Request.Make(req);

            revitInfo.ExEvent.Raise();
        }
        /// <summary>
        /// Single string payload, used for pipe command names and for the placeholder text that
        /// layoutRollback sends.
        /// </summary>
        private static void MakeRequest(RequestId request, string partNumber)
        {
            RequestObject req = new RequestObject(request, revitInfo, partNumber);
            revitInfo.Handler.Request.Make(req);

            revitInfo.ExEvent.Raise();
        }
        /// <summary>
        /// Int plus double payload; callers with only an int, such as centerSprinkler, pass 0.0 for
        /// the double.
        /// </summary>
        private static void MakeRequest(RequestId request, int i0, double d0)
        {
            RequestObject req = new RequestObject(request, revitInfo, i0, d0);
            revitInfo.Handler.Request.Make(req);

            revitInfo.ExEvent.Raise();
        }
        /// <summary>
        /// String plus two doubles; showMe reaches this overload because its long element id and
        /// int state convert implicitly to double.
        /// </summary>
        private static void MakeRequest(RequestId request, string str, double d0, double d1)
        {
            RequestObject req = new RequestObject(request, revitInfo, str, d0, d1);
            revitInfo.Handler.Request.Make(req);

            revitInfo.ExEvent.Raise();
        }
        
        /// <summary>
        /// Unlike most overloads, this one hands the window and file paths to RequestObject without
        /// revitInfo.
        /// </summary>
        private static void MakeRequest(RequestId request, System.Windows.Window window, string [] str)
        {
            RequestObject req = new RequestObject(request, window, str);
            revitInfo.Handler.Request.Make(req);

            revitInfo.ExEvent.Raise();
        }

        /// <summary>
        /// Armover options travel as one typed payload alongside the context.
        /// </summary>
        private static void MakeRequest(RequestId request, ArmoverUtilities.ArmoverOptions arm_opt)
        {
            RequestObject req = new RequestObject(request, revitInfo, arm_opt);
            revitInfo.Handler.Request.Make(req);
            revitInfo.ExEvent.Raise();
        }

        /// <summary>
        /// Cuts and couplings options travel as one typed payload alongside the context.
        /// </summary>
        private static void MakeRequest(RequestId request, ZaldeTia.UtilitiesLibrary.CutsNCouplings.CutsNCouplings.CutsNCouplingsOptions options)
        {
            RequestObject req = new RequestObject(request, revitInfo, options);
            revitInfo.Handler.Request.Make(req);
            revitInfo.ExEvent.Raise();
        }

        /// <summary>
        /// Builds its RequestObject from the id and four strings only, without revitInfo.
        /// </summary>
        private static void MakeRequest(RequestId placeHanger, string desc, string gid, string familyName, string typeName)
        {
            RequestObject req = new RequestObject(placeHanger, desc, gid, familyName, typeName);
            revitInfo.Handler.Request.Make(req);
            revitInfo.ExEvent.Raise();
        }

        /// <summary>
        /// Generic payload of one or two objects. Calls whose arguments match no typed overload
        /// resolve here, such as the flex and pipe manager configurations, with obj1 left null, and
        /// manualPickHanger's two strings.
        /// </summary>
        private static void MakeRequest(RequestId request, object obj0, object obj1 = null)
        {
            RequestObject req = new RequestObject(request, revitInfo, obj0, obj1);
            revitInfo.Handler.Request.Make(req);
            revitInfo.ExEvent.Raise();
        }

        /// <summary>
        /// place the correct nipple on the selected pipe
        /// </summary>
        public static int riserNippleTool(double rise_diam)
        {
            // With no handler, nothing is queued or tracked and the method still returns 0, so the
            // return value does not tell the caller whether the request was sent.
            if (revitInfo.Handler != null)
            {
                MakeRequest(RequestId.RiserNippleTool, rise_diam);
                // Tracking is built after the request is queued and is tagged with the tool name
                // and the active project path.
                Tracking t = new Tracking("UTL", "R", "RiserNippleTool", "", revitInfo.getProjectPath());
            }

            return 0;
        }        
        
        public static int cutsNCouplingTool(ZaldeTia.UtilitiesLibrary.CutsNCouplings.CutsNCouplings.CutsNCouplingsOptions options)
        {
            // Same queue-then-track pattern as riserNippleTool, with the options object as the
            // payload.
            if (revitInfo.Handler != null)
            {
                MakeRequest(RequestId.CutsNCouplingsTool,options);
                Tracking t = new Tracking("UTL", "R", "CutsNCouplingTool", "", revitInfo.getProjectPath());
            }

            return 0;
        }

        /// <summary>
        /// armover button call - will send fire protection pipe to appropriate armover tool
        /// </summary>
        public static int armoverTool(ArmoverUtilities.ArmoverOptions arm_opt)
        {
            // Same pattern; the options object goes unchanged to createArmoverActual's counterpart
            // request.
            if (revitInfo.Handler != null)
            {
                MakeRequest(RequestId.ArmoverTool,arm_opt);
                Tracking t = new Tracking("UTL", "R", "ArmoverTool", "", revitInfo.getProjectPath());
            }

            return 0;
        }

        /// <summary>
        /// handles flex pipe creation
        /// </summary>
        public static int createFlexManagerPipe(ZaldeTia.UtilitiesLibrary.xFlexManager.FlexConfiguration pt)
        {
            if (revitInfo.Handler != null)
            {
                MakeRequest(RequestId.CreateFlexManagerPipe, pt);
                // pt.Name is read for tracking, so a null configuration throws here after the
                // request has already been queued.
                Tracking t = new Tracking("UTL", "R", "CreateFlexManagerPipe", pt.Name, revitInfo.getProjectPath());
            }

            return 0;
        }

        /// <summary>
        /// Runs FlexCommand.Process directly, with no active-view check, and returns 0 whatever
        /// Process does.
        /// </summary>
        internal static int createFlexManagerPipeActual(ZaldeTia.UtilitiesLibrary.xFlexManager.FlexConfiguration pt)
        {
            ZaldeTia.UtilitiesLibrary.xFlexManager.FlexCommand.Process(pt);
            return 0;
        }

        /// <summary>
        /// handles pipe creation
        /// </summary>
        public static int createPipeManagerPipe(UserPipeType pt)
        {
            if (revitInfo.Handler != null)
            {
                MakeRequest(RequestId.CreatePipeManagerPipe, pt);
                // As above, pt.Name is read after queuing, so pt must not be null.
                Tracking t = new Tracking("UTL", "R", "CreatePipeManagerPipe", pt.Name, revitInfo.getProjectPath());
            }

            return 0;
        }

        /// <summary>
        /// No active-view check here. A progress window is shown first, then PipeCommand.CreatePipe
        /// reports through two callbacks: one passes percent and status to Update, the other passes
        /// a final message to Done.
        /// </summary>
        internal static int createPipeManagerPipeActual(UserPipeType pt)
        {
            PipeProgressWindow progressWindow = new PipeProgressWindow();
            progressWindow.Show();

            try
            {
                PipeCommand.CreatePipe(revitInfo.doc, pt,
                    (pct, status) => progressWindow.Update(pct, status),
                    msg => progressWindow.Done(msg));
            }
            catch (Exception ex)
            {
                // On failure the error is logged as fatal and the progress window is force-closed
                // so it does not stay open after the exception.
                BelsaVia.log.fatal(BelsaVia.log.eApp.UTILITIES, ex.Message, true);
                progressWindow.ForceClose();
            }

            // Returns 0 on both success and failure.
            return 0;
        }

        /// <summary>
        /// actual call to RiserNipple.process
        /// </summary>
        public static int createRiserNippleActual(double diam)
        {
            // A null active view is taken to mean the stored document is no longer the one the
            // tool was launched from. The user is told, and 1 is returned without touching the
            // model. Most *Actual methods below open with this same guard.
            if (revitInfo.doc.ActiveView == null)
            {
                msgBox mb = new msgBox(
                    ZenbeRel.res.Str("It looks like you have switched projects since launching the riser nipple tool.") + Environment.NewLine + Environment.NewLine
                    + ZenbeRel.res.Str("This can only run in the Revit project that was active when it was started."), Forms.MessageBoxButtons.OK, Forms.MessageBoxIcon.Asterisk);
                return 1;
            }
            // Exceptions from the nipple tool are logged rather than rethrown, so this still
            // returns 0 after a failure.
            try
            {
                RiserNipple rn = new RiserNipple();
                rn.process(diam, revitInfo.uiapp);
            }
            catch (Exception ex)
            {
                BelsaVia.log.fatal(BelsaVia.log.eApp.UTILITIES, ex.Message, true);
            }
            finally
            {
                // The finally block re-shows the tool window and keeps it on top on every path
                // past the guard. There is no null check on xWindow here, so init must have
                // supplied a window.
                xWindow.Show();
                xWindow.Topmost = true;
            }
            return 0;
        }

        /// <summary>
        /// actual call to CutsNCouplings.process
        /// </summary>
        public static int createCutsNCouplingsActual(ZaldeTia.UtilitiesLibrary.CutsNCouplings.CutsNCouplings.CutsNCouplingsOptions options)
        {
            if (revitInfo.doc.ActiveView == null)
            {
                msgBox mb = new msgBox(
                    ZenbeRel.res.Str("It looks like you have switched projects since launching the Cuts and Coupling utility.") + Environment.NewLine + Environment.NewLine
                    + ZenbeRel.res.Str("This can only run in the Revit project that was active when it was started."), Forms.MessageBoxButtons.OK, Forms.MessageBoxIcon.Asterisk);
                return 1;
            }
            else
            {
                try
                {
                    CutsNCouplings cutsNCouplings = new CutsNCouplings();
                    // The tool's own status is returned on success. The window is re-shown only on
                    // this path; after an exception the method logs the error and returns 1.
                    int status = cutsNCouplings.process(options, revitInfo.uiapp);

                    xWindow?.Show();
                    return status;
                }
                catch (Exception ex)
                {
                    BelsaVia.log.fatal(BelsaVia.log.eApp.UTILITIES, "Cuts and couplings experienced an error: " + ex.Message, true);
                    return 1;
                }
            }
        }

        /// <summary>
        /// actual call to Armover.process
        /// </summary>
        public static int createArmoverActual(ArmoverUtilities.ArmoverOptions arm_opt)
        {
            if (revitInfo.doc.ActiveView == null)
            {
                msgBox mb = new msgBox(ZenbeRel.res.Str("It looks like you have switched projects since launching the armover utility.") + Environment.NewLine + Environment.NewLine
                    + ZenbeRel.res.Str("The armover utility can only run in the Revit project that was active when it was started."), Forms.MessageBoxButtons.OK, Forms.MessageBoxIcon.Asterisk);
                return 1;
            }
            Armover arm = new Armover();
            // There is no try block here, so an exception from Armover.process reaches the caller
            // and skips re-showing the window.
            int ret = arm.process(arm_opt, revitInfo.uiapp);

            if (xWindow != null) xWindow.Show();
            return ret;

        }

        #region taggingMethods
        /// <summary>
        /// The name argument goes only into the tracking entry; the queued request carries no
        /// payload.
        /// </summary>
        public static void changeTagSize(string name)
        {
            if (revitInfo.Handler != null)
            {
                MakeRequest(RequestId.ChangeTagSize);
                Tracking t = new Tracking("UTL", "R", "ChangeTagSize", name, revitInfo.getProjectPath());
            }
        }

        public static int changeTagSizeActual()
        {
            if (revitInfo.doc.ActiveView == null)
            {
                msgBox mb = new msgBox(
                    ZenbeRel.res.Str("It looks like you have switched projects since launching the tag change tag size utility.") + Environment.NewLine + Environment.NewLine
                    + ZenbeRel.res.Str("The change tag size utility can only run in the Revit project that was active when it was started."), Forms.MessageBoxButtons.OK, Forms.MessageBoxIcon.Asterisk);
                return 1;
            }
            // Returns TagSizeCommand's result directly, without re-showing xWindow as the
            // neighbouring tag methods do.
            return ZaldeTia.UtilitiesLibrary.xTagSize.TagSizeCommand.Process(revitInfo.uiapp);
        }

        public static void tagPipeSlope(string rfa)
        {
            if (revitInfo.Handler != null)
            {
                // The rfa argument is recorded in tracking only; the request itself has no
                // payload.
                MakeRequest(RequestId.TagPipeSlope);
                Tracking t = new Tracking("UTL", "R", "TagPipeSlope", rfa, revitInfo.getProjectPath());
            }
        }

        public static int tagPipeSlopeActual()
        {
            if (revitInfo.doc.ActiveView == null)
            {
                msgBox mb = new msgBox(
                    ZenbeRel.res.Str("It looks like you have switched projects since launching the tag pipe slope utility.") + Environment.NewLine + Environment.NewLine
                    + ZenbeRel.res.Str("The tag pipe slope utility can only run in the Revit project that was active when it was started."), Forms.MessageBoxButtons.OK, Forms.MessageBoxIcon.Asterisk);
                return 1;
            }


            // The command's result is passed back unchanged after the window is re-shown, when one
            // exists.
            int ret = PipeSlopeCommand.Process(revitInfo.uiapp);
            if (xWindow != null) xWindow.Show();

            return ret;

        }

        public static void tagPipeElevation()
        {
            if (revitInfo.Handler != null)
            {
                MakeRequest(RequestId.TagPipeElevation);
                Tracking t = new Tracking("UTL", "R", "TagPipeElevation", "", revitInfo.getProjectPath());
            }
        }

        public static int tagPipeElevationActual()
        {
            if (revitInfo.doc.ActiveView == null)
            {
                msgBox mb = new msgBox(
                    ZenbeRel.res.Str("It looks like you have switched projects since launching the tag pipe elevation utility.") + Environment.NewLine + Environment.NewLine
                    + ZenbeRel.res.Str("The tag pipe elevation utility can only run in the Revit project that was active when it was started."), Forms.MessageBoxButtons.OK, Forms.MessageBoxIcon.Asterisk);
                return 1;
            }


            // Same guard, call and re-show sequence as the slope tool, using the elevation
            // command.
            int ret = ZaldeTia.UtilitiesLibrary.xTagPipeElevation.TagPipeElevationCommand.Process(revitInfo.uiapp);
            if (xWindow != null) xWindow.Show();

            return ret;
        }
        
         public static void downstreamPipe(string e)
         {
             if (revitInfo.Handler != null)
             {
                 // The argument e is recorded in tracking only.
                 MakeRequest(RequestId.DownstreamPipe);
                 Tracking t = new Tracking("UTL", "R", "DownstreamPipe", e, revitInfo.getProjectPath());
             }
         }

         public static int downstreamPipeActual()
         {
             if (revitInfo.doc.ActiveView == null)
             {
                 msgBox mb = new msgBox(
                     ZenbeRel.res.Str("It looks like you have switched projects since launching the downstream pipe utility.") + Environment.NewLine + Environment.NewLine
                     + ZenbeRel.res.Str("The downstream pipe utility can only run in the Revit project that was active when it was started."), Forms.MessageBoxButtons.OK, Forms.MessageBoxIcon.Asterisk);
                 return 1;
             }

             // DownstreamPipe.Process gets the whole UI application and returns the status passed
             // back to the caller.
             int ret = DownstreamPipe.Process(revitInfo.uiapp);
             if (xWindow != null) xWindow.Show();

             return ret;
         }

         public static void connectPipeAtPeak()
         {
             if (revitInfo.Handler != null)
             {
                 MakeRequest(RequestId.PipesAtPeak);
                 Tracking t = new Tracking("UTL", "R", "PipesAtPeak", "", revitInfo.getProjectPath());
             }
         }

         public static int connectPipeAtPeakActual()
         {
             if (revitInfo.doc.ActiveView == null)
             {
                 msgBox mb = new msgBox(
                     ZenbeRel.res.Str("It looks like you have switched projects since launching the connect pipes at peak utility.") + Environment.NewLine + Environment.NewLine
                     + ZenbeRel.res.Str("The connect pipes at peak utility can only run in the Revit project that was active when it was started."), Forms.MessageBoxButtons.OK, Forms.MessageBoxIcon.Asterisk);
                 return 1;
             }

             // Returns the peak-connection command's status; the window is re-shown only when init
             // supplied one.
             int ret = ZaldeTia.UtilitiesLibrary.xPipesAtPeak.PipesAtPeakCommand.Process(revitInfo.uiapp);
             if (xWindow != null) xWindow.Show();

             return ret;
         }

         public static void healPipes(string type)
         {
             if (revitInfo.Handler != null)
             {
                 // The type argument is recorded in tracking only; the heal command receives
                 // nothing from it.
                 MakeRequest(RequestId.HealPipes);
                 Tracking t = new Tracking("UTL", "R", "HealPipes", type, revitInfo.getProjectPath());
             }
         }

         public static int healPipesActual()
         {
             if (revitInfo.doc.ActiveView == null)
             {
                 msgBox mb = new msgBox(
                     ZenbeRel.res.Str("It looks like you have switched projects since launching the heal pipes utility.") + Environment.NewLine + Environment.NewLine
                     + ZenbeRel.res.Str("The heal pipes utility can only run in the Revit project that was active when it was started."), Forms.MessageBoxButtons.OK, Forms.MessageBoxIcon.Asterisk);
                 return 1;
             }

             int ret = ZaldeTia.UtilitiesLibrary.xHealPipe.HealPipeCommand.Process(revitInfo.uiapp);
             if (xWindow != null) xWindow.Show();

             return ret;
         }
        #endregion 

        #region flex2sprinkler
        public static void flex2Sprinkler()
        {
            if (revitInfo.Handler != null)
            {
                // No payload; the tool works from the current Revit state through uiapp.
                MakeRequest(RequestId.Flex2Sprinkler);
                Tracking t = new Tracking("UTL", "R", "Flex2Sprinkler", "", revitInfo.getProjectPath());
            }
        }

        public static int flex2SprinklerActual()
        {
            if (revitInfo.doc.ActiveView == null)
            {
                msgBox mb = new msgBox(
                    ZenbeRel.res.Str("It looks like you have switched projects since launching the flex2sprinkler utility.") + Environment.NewLine + Environment.NewLine
                    + ZenbeRel.res.Str("The flex2sprinkler utility can only run in the Revit project that was active when it was started."), Forms.MessageBoxButtons.OK, Forms.MessageBoxIcon.Asterisk);
                return 1;
            }


            // The command's status is returned after the window is re-shown.
            int ret = Flex2Sprinkler.Process(revitInfo.uiapp);
            if (xWindow != null) xWindow.Show();

            return ret;

        }

        public static void centerSprinkler(int type)
        {
            if (revitInfo.Handler != null)
            {
                // The type value travels in the int slot of the request, with 0.0 filling the
                // unused double.
                MakeRequest(RequestId.CenterSprinkler, type, 0.0);
                Tracking t = new Tracking("UTL", "R", "CenterSprinkler", type.ToString(), revitInfo.getProjectPath());
            }
        }

        public static int centerSprinklerActual(int mode)
        {
            if (revitInfo.doc.ActiveView == null)
            {
                msgBox mb = new msgBox(
                    ZenbeRel.res.Str("It looks like you have switched projects since launching the centerSprinkler utility.") + Environment.NewLine + Environment.NewLine
                    + ZenbeRel.res.Str("The centerSprinkler utility can only run in the Revit project that was active when it was started."), Forms.MessageBoxButtons.OK, Forms.MessageBoxIcon.Asterisk);
                return 1;
            }


            // The int is cast straight to CenterMode, and C# does not reject numbers outside the
            // enum in such a cast, so the caller must send one of its values.
            ZaldeTia.UtilitiesLibrary.xCenterSprinklerInTile.CenterSprinklerInTile.CenterMode cmode = (ZaldeTia.UtilitiesLibrary.xCenterSprinklerInTile.CenterSprinklerInTile.CenterMode)mode;

            int ret = ZaldeTia.UtilitiesLibrary.xCenterSprinklerInTile.CenterSprinklerInTile.Process(revitInfo.uiapp, cmode);
            if (xWindow != null) xWindow.Show();

            return ret;

        }

        #endregion 

        #region layout
        public static void layout()
        {
            if (revitInfo.Handler != null)
            {
                MakeRequest(RequestId.Layout);
                Tracking t = new Tracking("UTL", "R", "Layout", "", revitInfo.getProjectPath());
            }
        }

        public static void layoutActual()
        {
            // The layout window is shown only if its constructor left it open, that is, when
            // isClosed is false.
            xLayoutAdjust xLA = new xLayoutAdjust(revitInfo);
            if (!xLA.isClosed) xLA.Show();
        }
        #endregion

        #region layout draw
        public static void layoutDraw()
        {
            if (revitInfo.Handler != null)
            {
                MakeRequest(RequestId.LayoutDraw);
                Tracking t = new Tracking("UTL", "R", "Layout", "", revitInfo.getProjectPath());
            }
        }
        public static void layoutDrawActual()
        {
            // Drawing and rollback go straight to DrawManager, with no active-view check and no
            // return code.
            xUtiltiesLibrary.DrawManager.drawSprinklers();
        }
        public static void layoutRollback()
        {
            if (revitInfo.Handler != null)
            {
                // No tracking entry is created for a rollback; the text "nothing" is sent as the
                // single-string payload.
                MakeRequest(RequestId.LayoutRollBack, "nothing");
            }
        }
        public static void layoutRollBackActual()
        {
            xUtiltiesLibrary.DrawManager.rollBackChanges();
        }
        #endregion

        #region createPipe
        public static int createPipe(string strPipeName)
        {
            if (revitInfo.Handler != null)
            {
                // Queues the command name; createPipeActual then picks the fitting families to
                // load from it.
                MakeRequest(RequestId.CreatePipe, strPipeName);
                Tracking t = new Tracking("UTL", "R", "CreatePipe", strPipeName, revitInfo.getProjectPath());
            }

            return 0;
        }
        #endregion

        public static int createPipeEMEA(string strPipeName)
        {
            if (revitInfo.Handler != null)
            {
                MakeRequest(RequestId.CreatePipeEMEA, strPipeName);
                Tracking t = new Tracking("UTL", "R", "CreatePipeEMEA", strPipeName, revitInfo.getProjectPath());
            }

            return 0;
        }

        public static int createPipeEMEAActual(string strPipeName)
        {
            // Same guard as the other tools. revit.init then binds the helper to the current
            // document before PipeCommand.CreateEMEAPipe runs under a progress window.
            if (revitInfo.doc.ActiveView == null)
            {
                msgBox mb = new msgBox(
                    ZenbeRel.res.Str("It looks like you have switched projects since starting the create pipe process.") + Environment.NewLine + Environment.NewLine
                    + ZenbeRel.res.Str("Create pipe can only run in the Revit project that was active when it was started."), Forms.MessageBoxButtons.OK, Forms.MessageBoxIcon.Asterisk);
                return 1;
            }

            RevitUtilsNameSpace.revit.init(revitInfo.doc);

            PipeProgressWindow progressWindow = new PipeProgressWindow();
            progressWindow.Show();
            try
            {
                PipeCommand.CreateEMEAPipe(revitInfo.doc, strPipeName,
                    (pct, status) => progressWindow.Update(pct, status),
                    msg => progressWindow.Done(msg));
            }
            catch (Exception ex)
            {
                BelsaVia.log.fatal(BelsaVia.log.eApp.UTILITIES, ex.Message, true);
                // The failure is only logged and the window force-closed, so the method still
                // returns 0.
                progressWindow.ForceClose();
            }

            return 0;
        }

        #region createPipe

        public static int createPipeActual(string strPipeName)
        {
            if (revitInfo.doc.ActiveView == null)
            {
                msgBox mb = new msgBox(
                        ZenbeRel.res.Str("It looks like you have switched projects since starting the create pipe process.") + Environment.NewLine + Environment.NewLine
                        + ZenbeRel.res.Str("Create pipe can only run in the Revit project that was active when it was started."), Forms.MessageBoxButtons.OK, Forms.MessageBoxIcon.Asterisk);
                return 1;
            }

            // Stays empty for any name other than the three recognised commands; in that case no
            // families are loaded, but the routing table is still built.
            List<string> fittingFamilies = new List<string>();
            // Binds the helper to the current document before any family is loaded through it.
            RevitUtilsNameSpace.revit.init(revitInfo.doc);

            // Example: "cmdPipeThreaded" with metric units selects
            // config.validThreadedFittingsMetric, and each family in that list is passed to
            // revit.loadFamily with "Pipe" before the table is created.
            if (strPipeName == "cmdPipeGrooved")
            {
                fittingFamilies = utilsNameSpace.convertMetricImperial.isMetric ? config.validGroovedFittingsMetric : config.validGroovedFittings;
            }
            else if (strPipeName == "cmdPipeThreaded")
            {
                fittingFamilies = utilsNameSpace.convertMetricImperial.isMetric ? config.validThreadedFittingsMetric : config.validThreadedFittings;
            }
            else if (strPipeName == "cmdPipeCleanAgent")
            {
                fittingFamilies = utilsNameSpace.convertMetricImperial.isMetric ? config.validMIFittingsMetric : config.validMIFittings;
            }

            foreach (string fittingFamily in fittingFamilies)
            {
                RevitUtilsNameSpace.revit.loadFamily("Pipe", fittingFamily);
            }

            // The routing table is built for the same command name and unit flag that chose the
            // families.
            new FenmeRia.CreatePipeRoutingTable(revitInfo.doc, utilsNameSpace.convertMetricImperial.isMetric).createPipeRoutingTable(strPipeName);

            return 0;
        }
        #endregion

        #region Symbol manager
        public static int symbolManagerCreatePng(System.Windows.Window window, string[] filePaths)
        {
            if (revitInfo.Handler != null)
            {
                // The window and file paths travel with the request so the actual step can reload
                // that window.
                MakeRequest(RequestId.SymbolManagerCreatePng, window, filePaths);
                Tracking t = new Tracking("UTL", "R", "SymbolManagerCreatePng", "", revitInfo.getProjectPath());
            }

            return 0;
        }

        public static int symbolManagerCreatePngActual(System.Windows.Window window, string[] rfaName)
        {
            if (revitInfo.doc.ActiveView == null)
            {
                msgBox mb = new msgBox(
                        ZenbeRel.res.Str("It looks like you have switched projects since launching connect to main.") + Environment.NewLine + Environment.NewLine
                        + ZenbeRel.res.Str("Symbol Manager Create Png can only run in the Revit project that was active when it was started."), Forms.MessageBoxButtons.OK, Forms.MessageBoxIcon.Asterisk);
                return 1;
            }

            // Constructing createPNG with the family names is the whole image step here. The
            // window is then cast to xPickSymbol, which throws InvalidCastException for any other
            // window type, and its load is called.
            createPNG maker = new createPNG(rfaName);
            
            ((xPickSymbol)window).load();

            return 0;
        }

        public static int symbolManagerApplyToRevit()
        {
            if (revitInfo.Handler != null)
            {
                MakeRequest(RequestId.SymbolManagerApplyToRevit);
                Tracking t = new Tracking("UTL", "R", "SymbolManagerApplyToRevit", "", revitInfo.getProjectPath());
            }

            return 0;
        }

        public static int symbolManagerApplyToRevitActual()
        {
            if (revitInfo.doc.ActiveView == null)
            {
                msgBox mb = new msgBox(
                        ZenbeRel.res.Str("It looks like you have switched projects since launching connect to main.") + Environment.NewLine + Environment.NewLine
                        + ZenbeRel.res.Str("Symbol Manager Apply To Revit can only run in the Revit project that was active when it was started."), Forms.MessageBoxButtons.OK, Forms.MessageBoxIcon.Asterisk);
                return 1;
            }
                        
            // Constructing applySymbolsToRevit is the only step taken; the instance is not kept.
            applySymbolsToRevit apply = new applySymbolsToRevit();

            return 0;
        }

        public static void symbolManagerRemoveAngledSprinklerAnnotation(bool removeAll)
        {
            if (revitInfo.Handler != null)
            {
                // The flag is sent as 1 or 0 in the int slot, with 0.0 in the unused double.
                MakeRequest(RequestId.SymbolManagerRemoveAngledSprinklerAnnotation, removeAll == true ? 1 : 0, 0.0);
                Tracking t = new Tracking("UTL", "R", "SymbolManagerRemoveAngledSprinklerAnnotation", "", revitInfo.getProjectPath());
            }
        }
        public static void symbolManagerRemoveAngledSprinklerAnnotationActual(bool removeAll)
        {
            // The *Actual methods in this region check Handler again and do nothing when it is
            // null.
            if (revitInfo.Handler != null)
            {
                angledSprinklers sandA = new angledSprinklers();
                sandA.removeSymbols(removeAll);
            }
        }

        public static void symbolManagerInsertAngledSprinklerAnnotation()
        {
            if (revitInfo.Handler != null)
            {
                MakeRequest(RequestId.SymbolManagerInsertAngledSprinklerAnnotation);
                Tracking t = new Tracking("UTL", "R", "SymbolManagerInsertAngledSprinklerAnnotation", "", revitInfo.getProjectPath());
            }
        }
        public static void symbolManagerInsertAngledSprinklerAnnotationActual()
        {
            if (revitInfo.Handler != null)
            {
                angledSprinklers sandA = new angledSprinklers();
                // The insert step creates a fresh angledSprinklers instance each time; no state
                // carries over between calls.
                sandA.insertSymbols();
            }
        }


        public static void symbolManagerCreateScheduleLegend()
        {
            if (revitInfo.Handler != null)
            {
                MakeRequest(RequestId.SymbolManagerCreateScheduleLegend);
                Tracking t = new Tracking("UTL", "R", "SymbolManagerCreateScheduleLegend", "", revitInfo.getProjectPath());
            }
        }
        public static void symbolManagerCreateScheduleLegendActual()
        {
            if (revitInfo.Handler != null)
            {
                // An applySymbolsToRevit instance is built before schedule.createScheduleLegend
                // runs.
                applySymbolsToRevit apply = new applySymbolsToRevit();

                schedule.createScheduleLegend();
            }
        }
        #endregion 

        /// <summary>
        /// The state argument is 0 to start a highlight, 1 to toggle it and 2 to end it. While a
        /// request is pending, calls with state 0 or 1 are dropped so repeated calls do not pile
        /// up, but an ending call is always queued.
        /// </summary>
        public static void showMe(long eId, int state)
        {
            if (inShowMe && state != 2) return; //prevent a backlock of calling show me

            // The flag is set only when a request will actually be queued; otherwise nothing would
            // run showMeActual to clear it, and later calls would be blocked.
            if (revitInfo.Handler != null) inShowMe = true;

            // The element id and state reach showMeActual as obj1 and obj2 through the
            // string/double/double overload.
            if (revitInfo.Handler != null) MakeRequest(RequestId.showMe, "showMe", eId, state);
        }

        public static void showMeActual(string reqName, double obj1, double obj2)
        {
            try
            {
                // Both values arrive as doubles and are cast back: obj2 to the int state, obj1 to
                // the long element id.
                int state = (int)obj2;
                //0 = start, 1 = toggle, 2 = end, switch to pick element.
                if (state==0 || state == 2)
                {
                    // Start (0) and end (2) both pass null instead of the kept ogs value; start
                    // passes true as the last argument and end passes false.
                    ogs = showElement.highlightElement(revitInfo.doc, revitInfo.uidoc, (long)obj1, null, state == 0 ? true : false);
                }
                else
                {
                    // A toggle hands the previous result back to highlightElement and keeps the
                    // new one for the next call.
                    ogs = showElement.highlightElement(revitInfo.doc, revitInfo.uidoc, (long)obj1, ogs, true);  
                }

                if (state == 2)
                {
                    // Ending a sequence drops the kept value, so the next start begins from null.
                    ogs = null;
                }
            }
            finally
            {
                // Cleared even if highlighting throws, so the next showMe call is accepted.
                inShowMe = false;
            }
        }


        /// <summary>
        /// Manual hanger tool used to overrule/correct any hangers that would not place properly from the selection methods
        /// </summary>
        public static void manualPickHanger()
        {
            // Two strings resolve to the object overload, with the empty string filling obj1.
            MakeRequest(RequestId.pickHanger, "pickHanger", "");
        }

        public static void manualPickHangerActual()
        {
            // This tracking entry reads the project path from appInfo.rt, not from revitInfo.
            Tracking t = new Tracking("util", "R", "pickHanger", "", appInfo.rt.getProjectPath());
            HangerCommand.ManualPickLastHanger();
        }

        public static void processHangerPlacement(string gid, string familyName, string typeName)
        {
            // Uses the four-string overload, so the description and hanger identifiers travel
            // without revitInfo.
            MakeRequest(RequestId.placeHanger, "placeHanger", gid, familyName, typeName);
        }

        public static void processHangerPlacementActual(object obj1, object obj2, object obj3)
        {
            // The three objects are cast to strings. A non-string value throws
            // InvalidCastException, while null passes through as a null string.
            string desc = (string)obj1, gid = (string)obj2, hangerSize = (string)obj3;

            Tracking t = new Tracking("util", "R", "insertHangers", desc, appInfo.rt.getProjectPath());
            
            HangerCommand.InsertHangerCommand(desc, gid, hangerSize);
        }
    }


}
