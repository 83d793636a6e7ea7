/*
 * Revit external command that writes a tracking entry, runs the hydraulic calculation for known
 * sprinklers, stores its return value, and then opens the wizard on the peak-results key. Any
 * exception along the way stops the sequence and returns Failed with the message.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using FenmeRia;
using RevitCmdNameSpace; // HACommands
using vCalc;
using vCalc.Calculations; // hydraulicCalculation
using BelsaVia; // MsgBox
using ZenbeRel; // res
using System.Windows.Forms; // because of MessageBoxButtons, MessageBoxIcon...
using System;
using BelsaVia.Network;
using configNameSpace;

namespace Zenvizo
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class cmdv10_Calc : IExternalCommand
    {
        public virtual Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                Tracking mytrack = new Tracking(configHA.TID, "R", "RevitPeak", "", DalsaVia.appInfo.rt.getProjectPath());
                // The calculation runs to completion before the wizard is shown. If run throws,
                // calcStateValue is left unchanged and the wizard never opens.
                hydraulicCalculation.calcStateValue = hydraulicCalculation.run(eCalcType.KnownSprinklers);
                // This key is a literal string, not nameof. It names a different command than this
                // class, so renaming this class does not affect it.
                DalsaVia.appInfo.thisApp.ShowWizard(commandData, "cmd17_PeakResults");
                return Result.Succeeded;
            }
            catch (System.Exception ex)
            {
                // Exceptions from the tracking call, the calculation, or the wizard are all
                // reported here.
                message = ex.Message;
                return Result.Failed;
            }
        }
    }
}
