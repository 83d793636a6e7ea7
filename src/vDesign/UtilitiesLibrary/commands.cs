using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace UtilitiesLibrary {
    /// <summary>
    /// The ribbon's utility commands. A command with a tool window hands its own class name, which
    /// is the ribbon key, to the add-in's ShowUtilitiesForm; the others run their tool at once.
    /// Errors go back to Revit through message with Result.Failed.
    /// </summary>
    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    [Autodesk.Revit.Attributes.Regeneration(Autodesk.Revit.Attributes.RegenerationOption.Manual)]
    public abstract class utilitiesWindowCommand : IExternalCommand {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) {
            try {
                Zenvizo.vDesign.thisApp.ShowUtilitiesForm(commandData, GetType().Name);
                return Result.Succeeded;
            } catch (Exception e) {
                message = e.Message;
                return Result.Failed;
            }
        }
    }

    public class cmdSprinklerSelector : utilitiesWindowCommand { }
    public class cmdValveConfigurator : utilitiesWindowCommand { }
    public class cmdPipeManager : utilitiesWindowCommand { }
    public class cmdFlexManager : utilitiesWindowCommand { }
    public class cmdUpgradeRFA : utilitiesWindowCommand { }
    public class cmdSymbolManager : utilitiesWindowCommand { }
    public class cmdlayoutTool : utilitiesWindowCommand { }
    public class cmdArmover : utilitiesWindowCommand { }
    public class cmdRiserNipple : utilitiesWindowCommand { }
    public class cmdCutsNCouplings : utilitiesWindowCommand { }
    public class cmdBulkEditPipe : utilitiesWindowCommand { }
    public class cmdDownstreamPipe : utilitiesWindowCommand { }
    public class cmdFlex2Sprinkler : utilitiesWindowCommand { }
    public class cmdTagPipeElevation : utilitiesWindowCommand { }
    public class cmdTagPipeSlope : utilitiesWindowCommand { }
    public class cmdCenterSprinkler : utilitiesWindowCommand { }
    public class cmdTagSize : utilitiesWindowCommand { }
    public class cmdHealPipes : utilitiesWindowCommand { }
    public class cmdPipeAtPeak : utilitiesWindowCommand { }
    public class cmdPipeGrooved : utilitiesWindowCommand { }
    public class cmdPipeThreaded : utilitiesWindowCommand { }
    public class cmdPipeCleanAgent : utilitiesWindowCommand { }
    public class cmdASC_GroovedFittings : utilitiesWindowCommand { }
    public class cmdASC_FlangeFittings : utilitiesWindowCommand { }
    public class cmdASC_ThreadedDIFittings : utilitiesWindowCommand { }
    public class cmdASC_ThreadedMIFittings : utilitiesWindowCommand { }
    public class cmdMVPipe : utilitiesWindowCommand { }
    public class cmdMVPipeG : utilitiesWindowCommand { }
    public class cmdMVPipeUK : utilitiesWindowCommand { }
    public class cmdMVPipeGUK : utilitiesWindowCommand { }

    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    [Autodesk.Revit.Attributes.Regeneration(Autodesk.Revit.Attributes.RegenerationOption.Manual)]
    public class showCoverage : IExternalCommand {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) {
            return ZaldeTia.UtilitiesLibrary.showHideCoverage.Execute(commandData, ref message, elements, true);
        }
    }

    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    [Autodesk.Revit.Attributes.Regeneration(Autodesk.Revit.Attributes.RegenerationOption.Manual)]
    public class hideCoverage : IExternalCommand {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) {
            return ZaldeTia.UtilitiesLibrary.showHideCoverage.Execute(commandData, ref message, elements, false);
        }
    }

    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    [Autodesk.Revit.Attributes.Regeneration(Autodesk.Revit.Attributes.RegenerationOption.Manual)]
    public class sprinkler2Tee : IExternalCommand {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) {
            return ZaldeTia.UtilitiesLibrary.xSprinkler2Tee.Sprinkler2Tee.Execute(commandData, ref message, elements);
        }
    }

    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    [Autodesk.Revit.Attributes.Regeneration(Autodesk.Revit.Attributes.RegenerationOption.Manual)]
    public class connectSprinkler : IExternalCommand {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) {
            return ZaldeTia.UtilitiesLibrary.xConnectSprinkler.ConnectSprinkler.Execute(commandData, ref message, elements);
        }
    }

    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    [Autodesk.Revit.Attributes.Regeneration(Autodesk.Revit.Attributes.RegenerationOption.Manual)]
    public class cmdFittingToPipe : IExternalCommand {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) {
            return ZaldeTia.UtilitiesLibrary.xPipeToFitting.FittingToPipeCommand.Execute(commandData, ref message, elements);
        }
    }

    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    [Autodesk.Revit.Attributes.Regeneration(Autodesk.Revit.Attributes.RegenerationOption.Manual)]
    public class cmdPipeToFitting : IExternalCommand {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) {
            return ZaldeTia.UtilitiesLibrary.xPipeToFitting.PipeToFittingCommand.Execute(commandData, ref message, elements);
        }
    }

    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    [Autodesk.Revit.Attributes.Regeneration(Autodesk.Revit.Attributes.RegenerationOption.Manual)]
    public class cmdHanger : IExternalCommand {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) {
            try {
                return Zenvizo.vDesign.thisApp.goToDockedPanel(commandData, GetType().Name, GalbeNo.panel.panelId.Panel_Hanger);
            } catch (Exception e) {
                message = e.Message;
                return Result.Failed;
            }
        }
    }

    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    [Autodesk.Revit.Attributes.Regeneration(Autodesk.Revit.Attributes.RegenerationOption.Manual)]
    public class cmdResizeHanger : IExternalCommand {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) {
            return RevitCmdNameSpace.HangerResizeCommand.HangerResize(commandData.Application.ActiveUIDocument.Document);
        }
    }
}
