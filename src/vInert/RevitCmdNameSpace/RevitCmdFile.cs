/*
 * Revit ribbon commands, each an IExternalCommand whose Execute hands work to shared add-in code
 * and reports the outcome back to Revit. Most forward to DalsaVia.appInfo.thisApp.ShowWizardCAA
 * with a button key and a flag. The others trace pipes, run a report, tag elements or open a
 * supply layout window. Every Execute catches exceptions, copies the exception text into message
 * so Revit can show it, and returns Result.Failed; otherwise it returns Result.Succeeded. The
 * supply layout command keeps its window in a static field so that repeated clicks reuse one
 * window.
 */
using System;
using System.ComponentModel.Design;

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.ApplicationServices;

using CleanAgentAssistant.Managers;

using ConvertMetricImperialCAA;

using configNameSpace;


namespace RevitCmdNameSpace
{
    /// <summary>
    /// Manual transaction mode means Revit opens no transaction around Execute, so any model change
    /// made by the called code must open its own transaction.
    /// </summary>
    [TransactionAttribute(TransactionMode.Manual)]
    [RegenerationAttribute(RegenerationOption.Manual)]

    public class cmd70_OpenUi : IExternalCommand
    {
        public virtual Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                DalsaVia.appInfo.thisApp.ShowDesignManager(commandData);
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return Result.Failed;
            }
        }
    }

    [TransactionAttribute(TransactionMode.Manual)]
    [RegenerationAttribute(RegenerationOption.Manual)]

    public class cmd15_SelectAgent : IExternalCommand
    {
        public virtual Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {                
                // Button key "btnConfig" is passed with the flag false. The placement, nozzle and
                // volume commands make the same call with their own keys and true.
                DalsaVia.appInfo.thisApp.ShowWizardCAA(commandData, "btnConfig", false);
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return Result.Failed;
            }
        }
    }

    [TransactionAttribute(TransactionMode.Manual)]
    [RegenerationAttribute(RegenerationOption.Manual)]

    public class cmd30_PlaceContainer : IExternalCommand
    {
        public virtual Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                DalsaVia.appInfo.thisApp.ShowWizardCAA(commandData, "btnPlaceContainer", true);
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return Result.Failed;
            }
        }
    }

    [TransactionAttribute(TransactionMode.Manual)]
    [RegenerationAttribute(RegenerationOption.Manual)]

    public class cmd35_NozzleEstimate : IExternalCommand
    {
        public virtual Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                DalsaVia.appInfo.thisApp.ShowWizardCAA(commandData, "btnNozzle", true);
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return Result.Failed;
            }
        }
    }


    [TransactionAttribute(TransactionMode.Manual)]
    [RegenerationAttribute(RegenerationOption.Manual)]

    public class cmd20_Volume : IExternalCommand
    {
        public virtual Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                DalsaVia.appInfo.thisApp.ShowWizardCAA(commandData, "btnGetVolume", true);
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return Result.Failed;
            }
        }
    }


    [TransactionAttribute(TransactionMode.Manual)]
    [RegenerationAttribute(RegenerationOption.Manual)]

    public class cmd40_Trace : IExternalCommand
    {
        public virtual Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                // Pipe tracing is started with an empty argument, and commandData is not passed
                // on.
                xRevitDM.tracePipe("");
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return Result.Failed;
            }
        }
    }

    [TransactionAttribute(TransactionMode.Manual)]
    [RegenerationAttribute(RegenerationOption.Manual)]

    public class cmd50_Calc : IExternalCommand
    {
        public virtual Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                // Calculation uses the "btnCalc" key with the flag false, as configuration and
                // schedule do.
                DalsaVia.appInfo.thisApp.ShowWizardCAA(commandData, "btnCalc", false);
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return Result.Failed;
            }
        }
    }

    [TransactionAttribute(TransactionMode.Manual)]
    [RegenerationAttribute(RegenerationOption.Manual)]

    public class cmd80_SupplyLayoutGenerator : IExternalCommand
    {
        /// <summary>
        /// Static, so the window outlives a single Execute call and is shared by every run of this
        /// command in the session. It is null until the first run.
        /// </summary>
        public static SupplyLayoutGenerator SupplyLayoutGenerator;
        public virtual Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                // On the first run the field is null and these calls throw. In WPF, a window that
                // has been closed also throws when it is made visible again. Either failure drops
                // into the catch, which builds a fresh window.
                try
                {
                    SupplyLayoutGenerator.Visibility = System.Windows.Visibility.Visible;
                    SupplyLayoutGenerator.Activate();
                }
                catch
                {
                    // Usage tracking is recorded only when a new window is created, not when an
                    // existing one is brought forward. It passes the project path hash and whether
                    // metric units are active.
                    new BelsaVia.Network.Tracking(configCAA.TID, "R", "SupplyLayoutGenerator", "", DalsaVia.appInfo.rt.getProjectPath(), ConvertMetricImperialCAA.convertMetricImperialCAA.isMetric);

                    SupplyLayoutGenerator = new SupplyLayoutGenerator(0);
                    SupplyLayoutGenerator.Show();
                }
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                // Only failures outside the reuse-or-create logic reach here, such as an exception
                // while building or showing the new window. They are written to the CAA log as a
                // warning.
                BelsaVia.log.warn(BelsaVia.log.eApp.CAA, "SupplyLayoutGenerator Revit exception " + message);
                return Result.Failed;
            }
        }
    }

    [TransactionAttribute(TransactionMode.Manual)]
    [RegenerationAttribute(RegenerationOption.Manual)]
    public class cmdv95_Print : IExternalCommand
    {
        public virtual Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                vReportsNamespace.Report.run();
                // Restores the normal cursor after the report finishes. The failure path passes
                // false instead.
                ZenbeRel.res.normalCursor(true);
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                ZenbeRel.res.normalCursor(false);
                return Result.Failed;
            }
        }
    }

    [TransactionAttribute(TransactionMode.Manual)]
    [RegenerationAttribute(RegenerationOption.Manual)]
    public class cmdv96_Schedule : IExternalCommand
    {
        public virtual Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                // Schedule uses key "btnSchedule" with the flag false.
                DalsaVia.appInfo.thisApp.ShowWizardCAA(commandData, "btnSchedule", false);
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return Result.Failed;
            }
        }
    }

    [TransactionAttribute(TransactionMode.Manual)]
    [RegenerationAttribute(RegenerationOption.Manual)]
    public class cmdtag : IExternalCommand
    {
        public virtual Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                // A nonzero result from the 3D lock check aborts before tagging. The message is
                // left unset, so Revit receives Failed with no explanation text.
                if (xRevitDM.checkThreeDLocked() != 0)
                {
                    return Result.Failed;
                }
                xRevitDM.tagElements();
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
