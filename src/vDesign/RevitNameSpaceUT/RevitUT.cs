/*
 * Turns calls from a WPF window into queued Revit work and then does that work against the active
 * document. Each public tool method builds a RequestObject through one of the MakeRequest
 * overloads, stores it on revitInfo.Handler, raises revitInfo.ExEvent and records a Tracking
 * entry. A matching "Actual" method runs the tool directly on revitInfo's doc, uidoc or uiapp.
 * Many of the Actual methods first check that the document still has an active view, show a
 * message and return 1 if it does not, and re-show xWindow when they finish. init must run before
 * any other member, because every path reads revitInfo without a null check. The class also holds
 * static state (inShowMe, ogs) that carries the highlight cycle from one showMe request to the
 * next.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.DB;
using Autodesk.Revit.ApplicationServices;
using RevitCmdNameSpace;
using utilsNameSpace;
using BelsaVia;
using RevitUtilsNameSpace;

namespace RevitNameSpaceUT
{
    /// <summary>
    /// Static holder of the window and Revit context shared by every request and Actual method, so
    /// only one window and one RevitInfo are tied to it at a time.
    /// </summary>
    public static class RevitUT
    {
        /// <summary>
        /// Window that the tool methods show again after their work ends; null! only silences
        /// nullable warnings, so it stays null until init sets it.
        /// </summary>
        public static Window xWindow { get; set; } = null!;

        /// <summary>
        /// Supplies the Handler and ExEvent that requests go through, the doc, uidoc and uiapp the
        /// Actual methods work on, and the project path used by tracking.
        /// </summary>
        public static RevitCmdNameSpace.RevitInfo revitInfo = null!;

        /// <summary>
        /// Must be called before any other member; a second call replaces both the window and the
        /// context for every later request.
        /// </summary>
        public static void init(Window window, RevitCmdNameSpace.RevitInfo thing_)
        {
            xWindow = window;
            revitInfo = thing_;
        }

        /// <summary>
        /// Empty, so nothing set by init is released or reset here.
        /// </summary>
        public static void close()
        {
        }

        //---------request---------
        private static void MakeRequest(RequestId request)
        {
            // Every overload keeps this order: the request object is stored on the handler before
            // the event is raised, so the request is already in place when the event fires.
            var cc = new RevitCmdNameSpace.RequestObject(request, revitInfo);
            revitInfo.Handler.Request.Make(cc);
            revitInfo.ExEvent.Raise();
        }

        // double variant
        private static void MakeRequest(RequestId request, double d0)
        {
            // Used by riserNippleTool to carry the riser diameter.
            var cc = new RevitCmdNameSpace.RequestObject(request, revitInfo, d0);
            revitInfo.Handler.Request.Make(cc);
            revitInfo.ExEvent.Raise();
        }

        // string variant
        private static void MakeRequest(RequestId request, string partNumber)
        {
            var cc = new RevitCmdNameSpace.RequestObject(request, revitInfo, partNumber);
            revitInfo.Handler.Request.Make(cc);
            revitInfo.ExEvent.Raise();
        }

        // int + double variant
        private static void MakeRequest(RequestId request, int i0, double d0)
        {
            // Used by centerSprinkler and symbolManagerRemoveAngledSprinklerAnnotation, which pass
            // an int flag with 0 as the unused double.
            var cc = new RevitCmdNameSpace.RequestObject(request, revitInfo, i0, d0);
            revitInfo.Handler.Request.Make(cc);
            revitInfo.ExEvent.Raise();
        }

        // string + double + double variant
        private static void MakeRequest(RequestId request, string str, Double d0, Double d1)
        {
            // Used by showMe; the long element id and int state convert implicitly to the two
            // doubles, and showMeActual casts them back.
            var cc = new RevitCmdNameSpace.RequestObject(request, revitInfo, str, d0, d1);
            revitInfo.Handler.Request.Make(cc);
            revitInfo.ExEvent.Raise();
        }

        // window + string[] variant
        private static void MakeRequest(RequestId request, System.Windows.Window window, string[] str)
        {
            // Unlike the other overloads this one does not pass revitInfo into the RequestObject,
            // only the window and the string array.
            var cc = new RevitCmdNameSpace.RequestObject(request, window, str);
            revitInfo.Handler.Request.Make(cc);
            revitInfo.ExEvent.Raise();
        }

        private static void MakeRequest(RequestId request, ZaldeTia.UtilitiesLibrary.armovers.ArmoverUtilities.ArmoverOptions arm_opt)
        {
            var cc = new RevitCmdNameSpace.RequestObject(request, revitInfo, arm_opt);
            revitInfo.Handler.Request.Make(cc);
            revitInfo.ExEvent.Raise();
        }
        private static void MakeRequest(RequestId request, ZaldeTia.UtilitiesLibrary.CutsNCouplings.CutsNCouplings.CutsNCouplingsOptions options)
        {
            var cc = new RevitCmdNameSpace.RequestObject(request, revitInfo, options);
            revitInfo.Handler.Request.Make(cc);
            revitInfo.ExEvent.Raise();
        }


        /// <summary>
        /// Also built without revitInfo; the first parameter is named placeHanger, but whatever
        /// RequestId the caller passes is used.
        /// </summary>
        private static void MakeRequest(RequestId placeHanger, string desc, string gid, string familyName, string typeName)
        {
            var cc = new RequestObject(placeHanger, desc, gid, familyName, typeName);
            revitInfo.Handler.Request.Make(cc);
            revitInfo.ExEvent.Raise();
        }

        // object + object variant
        private static void MakeRequest(RequestId request, object obj0, object obj1 = null)
        {
            // Catch-all overload: calls whose arguments fit no typed overload, such as
            // manualPickHanger's two strings, resolve here; obj1 is null when left out.
            var cc = new RequestObject(request, revitInfo, obj0, obj1);

            revitInfo.Handler.Request.Make(cc);
            revitInfo.ExEvent.Raise();
        }


        //-----end---request----

        public static int riserNippleTool(double rise_diam)
        {
            // Shared pattern: with no Handler nothing is queued and nothing is tracked. The
            // Tracking object is created only for its constructor's effect and is not kept.
            if (revitInfo.Handler != null)
            {
                MakeRequest(RequestId.RiserNippleTool, rise_diam);
                new BelsaVia.Network.Tracking("UTL", "R", "RiserNippleTool", "", revitInfo.getProjectPath());
            }
            // Returns 0 whether or not a request was queued, so the result does not tell the
            // caller that the tool ran.
            return 0;
        }

        public static int cutsNCouplingTool(ZaldeTia.UtilitiesLibrary.CutsNCouplings.CutsNCouplings.CutsNCouplingsOptions options)
        {
            if (revitInfo.Handler != null)
            {
                MakeRequest(RequestId.CutsNCouplingsTool, options);
                new BelsaVia.Network.Tracking("UTL", "R", "CutsNCouplingTool", "", revitInfo.getProjectPath());
            }
            return 0;
        }
        public static int armoverTool(ZaldeTia.UtilitiesLibrary.armovers.ArmoverUtilities.ArmoverOptions arm_opt)
        {
            if (revitInfo.Handler != null)
            {
                MakeRequest(RequestId.ArmoverTool, arm_opt);
                new BelsaVia.Network.Tracking("UTL", "R", "ArmoverTool", "", revitInfo.getProjectPath());
            }
            return 0;
        }

        public static int createFlexManagerPipe(ZaldeTia.UtilitiesLibrary.xFlexManager.FlexConfiguration pt)
        {
            if (revitInfo.Handler != null)
            {
                // Goes through the object overload with an explicit null second argument; the
                // configuration's Name becomes the tracking detail.
                MakeRequest(RequestId.CreateFlexManagerPipe, pt, null);
                new BelsaVia.Network.Tracking("UTL", "R", "CreateFlexManagerPipe", pt.Name, revitInfo.getProjectPath());
            }

            return 0;
        }

        internal static int createFlexManagerPipeActual(ZaldeTia.UtilitiesLibrary.xFlexManager.FlexConfiguration pt)
        {
            // Unlike the riser and armover paths, this does no active-view check and does not
            // re-show xWindow.
            ZaldeTia.UtilitiesLibrary.xFlexManager.FlexCommand.Process(pt);
            return 0;
        }

        public static int createPipeManagerPipe(xUtiltiesLibrary.xPipeManager.UserPipeType pt)
        {
            if (revitInfo.Handler != null)
            {
                MakeRequest(RequestId.CreatePipeManagerPipe, pt, null);
                new BelsaVia.Network.Tracking("UTL", "R", "CreatePipeManagerPipe", pt.Name, revitInfo.getProjectPath());
            }

            return 0;
        }

        internal static int createPipeManagerPipeActual(xUtiltiesLibrary.xPipeManager.UserPipeType pt)
        {
            // The progress window is shown before creation starts. The callbacks forward percent
            // and status to it, and onComplete hands it the final message.
            var progressWindow = new xUtiltiesLibrary.xPipeManager.PipeProgressWindow();
            progressWindow.Show();
            try
            {
                xUtiltiesLibrary.xPipeManager.PipeCommand.CreatePipe(revitInfo.doc, pt,
                    onProgress: (pct, status) => progressWindow.Update(pct, status),
                    onComplete: (msg) => progressWindow.Done(msg));
            }
            catch (Exception ex)
            {
                // On failure the error is logged and the progress window is force-closed. On
                // success it is left for Done to finish, and 0 is returned either way.
                log.fatal(log.eApp.revit, ex.Message, true);
                progressWindow.ForceClose();
            }
            return 0;
        }

        public static int createRiserNippleActual(double diam)
        {
            // A null ActiveView on the document captured at init is taken as a sign that the user
            // switched projects; the tool is skipped and 1 is returned.
            if (revitInfo.doc.ActiveView == null)
            {
                new msgBox(ZenbeRel.res.Str("It looks like you have switched projects since launching the riser nipple tool.") + Environment.NewLine + Environment.NewLine + ZenbeRel.res.Str("This can only run in the Revit project that was active when it was started."), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return 1;
            }
            try
            {
                ZaldeTia.UtilitiesLibrary.riserNipple.RiserNipple riserThings = new ZaldeTia.UtilitiesLibrary.riserNipple.RiserNipple();
                // The diameter is passed through unchanged from the double carried by the request.
                riserThings.process(diam, revitInfo.uiapp);
            }
            catch (Exception e)
            {
                log.fatal(log.eApp.revit, e.Message, true);
            }
            finally
            {
                // The finally block shows the window and keeps it on top whether process finished
                // or threw; the exception itself is only logged, and 0 is still returned.
                xWindow.Show();
                xWindow.Topmost = true;
            }

            return 0;
        }

        public static int createCutsNCouplingsActual(ZaldeTia.UtilitiesLibrary.CutsNCouplings.CutsNCouplings.CutsNCouplingsOptions options)
        {
            if (revitInfo.doc.ActiveView == null)
            {
                new msgBox(ZenbeRel.res.Str("It looks like you have switched projects since launching the Cuts and Coupling utility.") + Environment.NewLine + Environment.NewLine + ZenbeRel.res.Str("This can only run in the Revit project that was active when it was started."), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return (1);
            }
            try
            {
                var cC = new ZaldeTia.UtilitiesLibrary.CutsNCouplings.CutsNCouplings();
                // The result of process is returned as is, so a non-zero value from the utility
                // reaches the caller unchanged.
                var result = cC.process(options, revitInfo.uiapp);
                // The window is shown again on success. After an exception the error is
                // logged, the window is shown and 1 is returned.
                xWindow?.Show();
                return result;
            }
            catch (Exception e)
            {
                log.fatal(log.eApp.revit, "Cuts and couplings experienced an error: " + e.Message, true);
                xWindow?.Show();
                return (1);
            }
        }

        public static int createArmoverActual(ZaldeTia.UtilitiesLibrary.armovers.ArmoverUtilities.ArmoverOptions arm_opt)
        {
            if (revitInfo.doc.ActiveView == null)
            {
                new msgBox(ZenbeRel.res.Str("It looks like you have switched projects since launching the armover utility.") + Environment.NewLine + Environment.NewLine + ZenbeRel.res.Str("The armover utility can only run in the Revit project that was active when it was started."), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return 1;
            }

            // There is no try/catch here, so an exception from process reaches the caller and
            // skips the window re-show below.
            var result = new ZaldeTia.UtilitiesLibrary.armovers.Armover().process(arm_opt, revitInfo.uiapp);
 
            xWindow?.Show();

            return result;
        }
        
        /// <summary>
        /// name is only the tracking detail; the queued request carries no data.
        /// </summary>
        public static void changeTagSize(string name)
        {
            if (revitInfo.Handler != null)
            {
                MakeRequest(RequestId.ChangeTagSize);
                new BelsaVia.Network.Tracking("UTL", "R", "ChangeTagSize", name, revitInfo.getProjectPath());
            }
        }
        public static int changeTagSizeActual()
        {
            if (revitInfo.doc.ActiveView == null)
            {
                new msgBox(ZenbeRel.res.Str("It looks like you have switched projects since launching the tag change tag size utility.") + Environment.NewLine + Environment.NewLine + ZenbeRel.res.Str("The change tag size utility can only run in the Revit project that was active when it was started."), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return 1;
            }
            // Returns the command's result directly and, unlike the neighbouring tag tools, does
            // not re-show xWindow.
            return ZaldeTia.UtilitiesLibrary.xTagSize.TagSizeCommand.Process(revitInfo.uiapp);
        }

        /// <summary>
        /// rfa is used only for tracking; the request itself carries no argument.
        /// </summary>
        public static void tagPipeSlope(string rfa)
        {
            if (revitInfo.Handler != null)
            {
                MakeRequest(RequestId.TagPipeSlope);
                new BelsaVia.Network.Tracking("UTL", "R", "TagPipeSlope", rfa, revitInfo.getProjectPath());
            }
        }
        public static int tagPipeSlopeActual()
        {
            if (revitInfo.doc.ActiveView == null)
            {
                new msgBox(ZenbeRel.res.Str("It looks like you have switched projects since launching the tag pipe slope utility.") + Environment.NewLine + Environment.NewLine + ZenbeRel.res.Str("The tag pipe slope utility can only run in the Revit project that was active when it was started."), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return 1;
            }
            // As in the other pipe and tag tools, the window is re-shown only when Process returns
            // normally.
            var result = ZaldeTia.UtilitiesLibrary.xTagSlope.PipeSlopeCommand.Process(revitInfo.uiapp);

            xWindow?.Show();

            return result;
        }


        public static void tagPipeElevation()
        {
            if (revitInfo.Handler != null)
            {
                MakeRequest(RequestId.TagPipeElevation);
                new BelsaVia.Network.Tracking("UTL", "R", "TagPipeElevation", "", revitInfo.getProjectPath());
            }
        }
        public static int tagPipeElevationActual()
        {
            if (revitInfo.doc.ActiveView == null)
            {
                new msgBox(ZenbeRel.res.Str("It looks like you have switched projects since launching the tag pipe elevation utility.") + Environment.NewLine + Environment.NewLine + ZenbeRel.res.Str("The tag pipe elevation utility can only run in the Revit project that was active when it was started."), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return 1;
            }
            var result = ZaldeTia.UtilitiesLibrary.xTagPipeElevation.TagPipeElevationCommand.Process(revitInfo.uiapp);

            xWindow?.Show();

            return result;
        }

        /// <summary>
        /// e is used only as the tracking detail.
        /// </summary>
        public static void downstreamPipe(string e)
        {
            if (revitInfo.Handler != null)
            {
                MakeRequest(RequestId.DownstreamPipe);
                new BelsaVia.Network.Tracking("UTL", "R", "DownstreamPipe", e, revitInfo.getProjectPath());
            }
        }

        public static int downstreamPipeActual()
        {
            if (revitInfo.doc.ActiveView == null)
            {
                new msgBox(ZenbeRel.res.Str("It looks like you have switched projects since launching the downstream pipe utility.") + Environment.NewLine + Environment.NewLine + ZenbeRel.res.Str("The downstream pipe utility can only run in the Revit project that was active when it was started."), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return (1);
            }
            var result = ZaldeTia.UtilitiesLibrary.xDownstreamPipe.DownstreamPipe.Process(revitInfo.uiapp);

            xWindow?.Show();

            return result;
        }

        public static void connectPipeAtPeak()
        {
            if (revitInfo.Handler != null)
            {
                MakeRequest(RequestId.PipesAtPeak);
                new BelsaVia.Network.Tracking("UTL", "R", "PipesAtPeak", "", revitInfo.getProjectPath());
            }
        }

        public static int connectPipeAtPeakActual()
        {
            if (revitInfo.doc.ActiveView == null)
            {
                new msgBox(ZenbeRel.res.Str("It looks like you have switched projects since launching the connect pipes at peak utility.") + Environment.NewLine + Environment.NewLine + ZenbeRel.res.Str("The connect pipes at peak utility can only run in the Revit project that was active when it was started."), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return (1);
            }

            var result = ZaldeTia.UtilitiesLibrary.xPipesAtPeak.PipesAtPeakCommand.Process(revitInfo.uiapp);
            xWindow?.Show();

            return result;
        }

        /// <summary>
        /// type reaches only the tracking entry; healPipesActual takes no mode.
        /// </summary>
        public static void healPipes(string type)
        {
            if (revitInfo.Handler != null)
            {
                MakeRequest(RequestId.HealPipes);
                new BelsaVia.Network.Tracking("UTL", "R", "HealPipes", type, revitInfo.getProjectPath());
            }
        }


        public static int healPipesActual()
        {
            if (revitInfo.doc.ActiveView == null)
            {
                new msgBox(ZenbeRel.res.Str("It looks like you have switched projects since launching the heal pipes utility.") + Environment.NewLine + Environment.NewLine + ZenbeRel.res.Str("The heal pipes utility can only run in the Revit project that was active when it was started."), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return (1);
            }

            var result = ZaldeTia.UtilitiesLibrary.xHealPipe.HealPipeCommand.Process(revitInfo.uiapp);
            xWindow?.Show();
            return result;
        }
        public static void flex2Sprinkler()
        {
            if (revitInfo.Handler != null)
            {
                MakeRequest(RequestId.Flex2Sprinkler);
                new BelsaVia.Network.Tracking("UTL", "R", "Flex2Sprinkler", "", revitInfo.getProjectPath());
            }
        }


        public static int flex2SprinklerActual()
        {
            if (revitInfo.doc.ActiveView == null)
            {
                new msgBox(ZenbeRel.res.Str("It looks like you have switched projects since launching the flex2sprinkler utility.") + Environment.NewLine + Environment.NewLine + ZenbeRel.res.Str("The flex2sprinkler utility can only run in the Revit project that was active when it was started."), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return (1);
            }

            var result = ZaldeTia.UtilitiesLibrary.xFlex2Sprinkler.Flex2Sprinkler.Process(revitInfo.uiapp);
            xWindow?.Show();
            return result;
        }

        public static void centerSprinkler(int type)
        {
            if (revitInfo.Handler != null)
            {
                // The type travels as the int half of the int+double overload, and 0 fills the
                // double slot; centerSprinklerActual receives it as mode.
                MakeRequest(RequestId.CenterSprinkler, type, 0);
                new BelsaVia.Network.Tracking("UTL", "R", "CenterSprinkler", type.ToString(), revitInfo.getProjectPath());
            }
        }


        public static int centerSprinklerActual(int mode)
        {
            if (revitInfo.doc.ActiveView == null)
            {
                new msgBox(ZenbeRel.res.Str("It looks like you have switched projects since launching the centerSprinkler utility.") + Environment.NewLine + Environment.NewLine + ZenbeRel.res.Str("The centerSprinkler utility can only run in the Revit project that was active when it was started."), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return (1);
            }
            // The int is cast straight to CenterMode with no range check, so an int outside the
            // defined members passes through as an unnamed enum value.
            var csm = (ZaldeTia.UtilitiesLibrary.xCenterSprinklerInTile.CenterSprinklerInTile.CenterMode)mode;
            var result = ZaldeTia.UtilitiesLibrary.xCenterSprinklerInTile.CenterSprinklerInTile.Process(revitInfo.uiapp, csm);
            xWindow?.Show();
            return result;
        }
        
        public static void layout()
        {
            if (revitInfo.Handler != null)
            {
                MakeRequest(RequestId.Layout);
                new BelsaVia.Network.Tracking("UTL", "R", "Layout", "", revitInfo.getProjectPath());
            }
        }
        /// <summary>
        /// Opens the layout window with the shared context and shows it only when isClosed is false
        /// after construction.
        /// </summary>
        public static void layoutActual()
        {
            var layout = new xUtiltiesLibrary.xLayoutAdjust(revitInfo);
            if (!layout.isClosed) layout.Show();
        }

        public static void layoutDraw()
        {
            if (revitInfo.Handler != null)
            {
                MakeRequest(RequestId.LayoutDraw);
                new BelsaVia.Network.Tracking("UTL", "R", "Layout", "", revitInfo.getProjectPath());
            }
        }

        /// <summary>
        /// Draws through DrawManager with no active-view check and no window re-show.
        /// </summary>
        public static void layoutDrawActual()
        {
            xUtiltiesLibrary.DrawManager.drawSprinklers();
        }

        public static void layoutRollback()
        {
            if (revitInfo.Handler != null)
            {
                // The single string argument picks the string overload over the object one;
                // "nothing" is passed only to fill that slot, and no tracking is recorded.
                MakeRequest(RequestId.LayoutRollBack, "nothing");
            }
        }
        public static void layoutRollBackActual()
        {
            xUtiltiesLibrary.DrawManager.rollBackChanges();
        }

        public static int createPipe(string strPipeName)
        {
            if (revitInfo.Handler != null)
            {
                MakeRequest(RequestId.CreatePipe, strPipeName);
                new BelsaVia.Network.Tracking("UTL", "R", "CreatePipe", strPipeName, revitInfo.getProjectPath());
            }
            return 0;
        }
        public static int createPipeEMEA(string strPipeName)
        {
            if (revitInfo.Handler != null)
            {
                MakeRequest(RequestId.CreatePipeEMEA, strPipeName);
                new BelsaVia.Network.Tracking("UTL", "R", "CreatePipeEMEA", strPipeName, revitInfo.getProjectPath());
            }
            return 0;
        }

        public static int createPipeEMEAActual(string strPipeName)
        {
            if (revitInfo.doc.ActiveView == null)
            {
                new msgBox(ZenbeRel.res.Str("It looks like you have switched projects since starting the create pipe process.") + Environment.NewLine + Environment.NewLine +
                           ZenbeRel.res.Str("Create pipe can only run in the Revit project that was active when it was started."), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return 1;
            }

            // Binds the shared revit helper to this document before the pipe is created.
            RevitUtilsNameSpace.revit.init(revitInfo.doc, null, null);

            // Same progress-window handling as createPipeManagerPipeActual: on an exception it is
            // force-closed, and 0 is returned in every case past the view check.
            var progressWindow = new xUtiltiesLibrary.xPipeManager.PipeProgressWindow();
            progressWindow.Show();
            try
            {
                xUtiltiesLibrary.xPipeManager.PipeCommand.CreateEMEAPipe(revitInfo.doc, strPipeName,
                    onProgress: (pct, status) => progressWindow.Update(pct, status),
                    onComplete: (msg) => progressWindow.Done(msg));
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.revit, ex.Message, true);
                progressWindow.ForceClose();
            }
            return 0;
        }

        public static int createPipeActual(string strPipeName)
        {
            if (revitInfo.doc.ActiveView == null)
            {
                new msgBox(ZenbeRel.res.Str("It looks like you have switched projects since starting the create pipe process.") + Environment.NewLine + Environment.NewLine +
                           ZenbeRel.res.Str("Create pipe can only run in the Revit project that was active when it was started."), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return 1;
            }

            // The list starts empty, so a pipe name other than the three below loads no fittings
            // but still builds a routing table under that name.
            List<string> lFitting = new List<string>();
            RevitUtilsNameSpace.revit.init(revitInfo.doc, null, null);

            if (strPipeName == "cmdPipeGrooved")
            {
                // For example, "cmdPipeGrooved" with isMetric true loads
                // config.validGroovedFittingsMetric, and with isMetric false it loads
                // config.validGroovedFittings.
                lFitting = convertMetricImperial.isMetric == true ? config.validGroovedFittingsMetric : config.validGroovedFittings;
            }
            else if (strPipeName == "cmdPipeThreaded")
            {
                lFitting = convertMetricImperial.isMetric == true ? config.validThreadedFittingsMetric : config.validThreadedFittings;
            }
            else if (strPipeName == "cmdPipeCleanAgent")
            {
                lFitting = convertMetricImperial.isMetric ? config.validMIFittingsMetric : config.validMIFittings;
            }

            foreach (string str in lFitting)
            {
                // Each fitting family is loaded from the "Pipe" group one at a time, using the
                // same flag values for every family.
                RevitUtilsNameSpace.revit.loadFamily("Pipe", str, null, false, true, false);
            }

            // The routing table is built only after the fittings are loaded, using the same metric
            // setting that chose them.
            var createPipeRouting = new FenmeRia.CreatePipeRoutingTable(revitInfo.doc, convertMetricImperial.isMetric);
            createPipeRouting.createPipeRoutingTable(strPipeName);

            return 0;
        }


        /// <summary>
        /// The window is passed in the request so the Actual method can reload it once the images
        /// exist.
        /// </summary>
        public static int symbolManagerCreatePng(System.Windows.Window window, string[] filePaths)
        {
            if (revitInfo.Handler != null)
            {
                MakeRequest(RequestId.SymbolManagerCreatePng, window, filePaths);
                new BelsaVia.Network.Tracking("UTL", "R", "SymbolManagerCreatePng", "", revitInfo.getProjectPath());
            }
            return 0;
        }


        public static int symbolManagerCreatePngActual(System.Windows.Window window, string[] rfaName)
        {
            if (revitInfo.doc.ActiveView == null)
            {
                new msgBox(ZenbeRel.res.Str("It looks like you have switched projects since launching connect to main.") + Environment.NewLine + Environment.NewLine +
                           ZenbeRel.res.Str("Symbol Manager Create Png can only run in the Revit project that was active when it was started."), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return 1;
            }

            // Creating the PNGs runs in the constructor. The cast that follows throws if the
            // window passed in is not an xPickSymbol.
            new SymbolManager.createPNG(rfaName);
            ((xUtiltiesLibrary.Forms.xPickSymbol)window).load();
            return 0;
        }

        public static int symbolManagerApplyToRevit()
        {
            if (revitInfo.Handler != null)
            {
                MakeRequest(RequestId.SymbolManagerApplyToRevit);
                new BelsaVia.Network.Tracking("UTL", "R", "SymbolManagerApplyToRevit", "", revitInfo.getProjectPath());
            }
            return 0;
        }

        public static int symbolManagerApplyToRevitActual()
        {
            if (revitInfo.doc.ActiveView == null)
            {
                new msgBox(ZenbeRel.res.Str("It looks like you have switched projects since launching connect to main.") + Environment.NewLine + Environment.NewLine +
                           ZenbeRel.res.Str("Symbol Manager Apply To Revit can only run in the Revit project that was active when it was started."), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return 1;
            }

            // Applying symbols runs in the constructor; the object itself is discarded.
            new SymbolManager.applySymbolsToRevit();
            return 0;
        }

        public static void symbolManagerRemoveAngledSprinklerAnnotation(bool removeAll)
        {
            if (revitInfo.Handler != null)
            {
                // The bool is encoded as 1 or 0 in the int slot, and 0 fills the double slot.
                MakeRequest(RequestId.SymbolManagerRemoveAngledSprinklerAnnotation, removeAll == true ? 1 : 0, 0);
                new BelsaVia.Network.Tracking("UTL", "R", "SymbolManagerRemoveAngledSprinklerAnnotation", "", revitInfo.getProjectPath());
            }
        }

        public static void symbolManagerRemoveAngledSprinklerAnnotationActual(bool removeAll)
        {
            // This re-checks Handler even though the removal does not use it, so with no Handler
            // the call does nothing.
            if (revitInfo.Handler != null)
            {
                new SymbolManager.angledSprinklers().removeSymbols(removeAll);
            }
        }

        public static void symbolManagerInsertAngledSprinklerAnnotation()
        {
            if (revitInfo.Handler != null)
            {
                MakeRequest(RequestId.SymbolManagerInsertAngledSprinklerAnnotation);
                new BelsaVia.Network.Tracking("UTL", "R", "SymbolManagerInsertAngledSprinklerAnnotation", "", revitInfo.getProjectPath());
            }
        }

        /// <summary>
        /// Like the remove method, inserts nothing when Handler is null.
        /// </summary>
        public static void symbolManagerInsertAngledSprinklerAnnotationActual()
        {
            if (revitInfo.Handler != null)
            {
                new SymbolManager.angledSprinklers().insertSymbols();
            }
        }

        public static void symbolManagerCreateScheduleLegend()
        {
            if (revitInfo.Handler != null)
            {
                MakeRequest(RequestId.SymbolManagerCreateScheduleLegend);
                new BelsaVia.Network.Tracking("UTL", "R", "SymbolManagerCreateScheduleLegend", "", revitInfo.getProjectPath());
            }
        }

        public static void symbolManagerCreateScheduleLegendActual()
        {
            if (revitInfo.Handler != null)
            {
                // Symbols are applied to the project before the schedule legend is created from
                // them.
                new SymbolManager.applySymbolsToRevit();
                SymbolManager.schedule.createScheduleLegend();
            }
        }

        /// <summary>
        /// True while a showMe request is queued and not yet handled; showMeActual clears it.
        /// </summary>
        static bool inShowMe = false;
        public static void showMe(long eId, int state)
        {
            // Drops new requests while one is pending, except state 2, which is always queued. For
            // example, with a request pending, showMe(id, 1) returns at once but showMe(id, 2)
            // still goes through.
            if (inShowMe && state != 2) return;

            if (revitInfo.Handler != null)
            {
                inShowMe = true;
                // The "showMe" name, long id and int state select the string+double+double
                // overload through implicit numeric conversions.
                MakeRequest(RequestId.showMe, "showMe", eId, state);
            }

        }
        /// <summary>
        /// Keeps the value returned by highlightElement from one call for the next one. Mode 1 and
        /// other non-zero modes pass it back; mode 2 clears it.
        /// </summary>
        static object ogs = null;

        public static void showMeActual(string reqName, double eId, double state)
        {
            try
            {
                // State arrives as a double and is truncated to an int. Modes 0 and 2 start from a
                // null previous value, and their last argument is true for 0 and false for 2.
                var mode = (int)state;
                if (mode == 0 || mode == 2)
                {
                    ogs = RevitUtilsNameSpace.showElement.highlightElement(revitInfo.doc, revitInfo.uidoc, (long)eId, null, mode == 0);
                }
                else
                {
                    // Any other mode passes the value kept from the previous call back in, with
                    // true as the last argument.
                    ogs = RevitUtilsNameSpace.showElement.highlightElement(revitInfo.doc, revitInfo.uidoc, (long)eId, ogs, true);
                }
                // After mode 2 the stored value is discarded, so a following mode 1 call passes
                // null.
                if (mode == 2) ogs = null;
            }
            finally
            {
                // Cleared in finally so that an exception during highlighting does not block every
                // later showMe call.
                inShowMe = false;
            }
        }
        public static void manualPickHanger()
        {
            // There is no Handler check here, unlike the other request methods; the two strings
            // resolve to the object overload, and tracking is done in the Actual method instead.
            MakeRequest(RequestId.pickHanger, "pickHanger", "");
        }
        public static void manualPickHangerActual()
        {
            // Tracking here uses the "util" category and DalsaVia.appInfo.rt for the project path
            // rather than revitInfo.
            new BelsaVia.Network.Tracking("util", "R", "pickHanger", "", DalsaVia.appInfo.rt.getProjectPath());
            RevitCmdNameSpace.HangerCommand.ManualPickLastHanger();

        }
        public static void processHangerPlacement(string gid, string familyName, string typeName)
        {
            // The five strings select the overload that builds the RequestObject without
            // revitInfo.
            MakeRequest(RequestId.placeHanger, "placeHanger", gid, familyName, typeName);
        }

        public static void processHangerPlacementActual(string gid, string familyName, string typeName)
        {
            // The family name is the tracking detail; the insert command then receives the id,
            // family name and type name in that order.
            new BelsaVia.Network.Tracking("util", "R", "insertHangers", familyName, DalsaVia.appInfo.rt.getProjectPath());
            RevitCmdNameSpace.HangerCommand.InsertHangerCommand(gid, familyName, typeName);

        }

    }
}
