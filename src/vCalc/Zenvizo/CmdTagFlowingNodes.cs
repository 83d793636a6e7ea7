/*
 * Revit external command that calls tag.createTags with false and TagMethod.FLOWING after writing
 * a tracking entry. It reports any exception's message back to Revit as a Failed result.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;

using RevitUtilsNameSpace; // tag
using System;
using BelsaVia.Network;
using configNameSpace;

namespace Zenvizo
{
    // Commands
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class cmdTagFlowingNodes : IExternalCommand
    {
        public virtual Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                Tracking mytrack = new Tracking(configHA.TID, "R", "TagFNodes", "", DalsaVia.appInfo.rt.getProjectPath());
                // The sprinkler commands pass true for the first argument. Passing FLOWING instead
                // of ALL is the only difference from cmdTagNodes.
                tag.createTags(false, tag.TagMethod.FLOWING);
                return Result.Succeeded;
            }
            catch (Exception exception)
            {
                // Revit displays this message when Failed is returned.
                message = exception.Message;
                return Result.Failed;
            }
        }
    }
}
