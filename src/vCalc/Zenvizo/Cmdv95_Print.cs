/*
 * Revit external command that runs the report through Report.run. Any exception is reported back
 * as Failed.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using vReportsNamespace; // Report.run()
using BelsaVia.Network;
using System;

namespace Zenvizo
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class cmdv95_Print : IExternalCommand
    {
        public virtual Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                // No tracking entry is written and nothing from commandData is passed, so this
                // command depends only on state already held by the report code.
                Report.run();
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
