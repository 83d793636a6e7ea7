/*
 * Revit external command that writes a tracking entry and then shows the geometry-extract prompt
 * built from commandData. Exceptions during either step are returned as Failed.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using vCalc.Dialogs;
using BelsaVia.Network;
using configNameSpace;

namespace Zenvizo
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class cmdv120_ExtractGeometry : IExternalCommand
    {
        public virtual Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                Tracking mytrack = new Tracking(configHA.TID, "R", "ExGeometry", "", DalsaVia.appInfo.rt.getProjectPath());
                // Succeeded only means the prompt was created and Show returned. Whatever the
                // dialog does afterwards is not reported through this Result.
                new PromptForGeometryExtract(commandData).Show();
                return Result.Succeeded;
            }
            catch (Exception exception)
            {
                // Revit shows this message when Failed is returned.
                message = exception.Message;
                return Result.Failed;
            }
        }
    }
}
