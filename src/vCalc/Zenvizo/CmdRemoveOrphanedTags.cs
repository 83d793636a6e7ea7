/*
 * Revit external command that deletes orphaned tags from the active document. It records a
 * tracking entry first, then passes the active UI document's Document to tag.removeOrphanedTags.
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
    public class cmdRemoveOrphanedTags : IExternalCommand
    {
        public virtual Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                Tracking mytrack = new Tracking(configHA.TID, "R", "TagRemoveOrphan", "", DalsaVia.appInfo.rt.getProjectPath());
                // This is the only tag command that passes a document. If there is no active UI
                // document, the property access throws and the catch reports the failure.
                tag.removeOrphanedTags(commandData.Application.ActiveUIDocument.Document);
                return Result.Succeeded;
            }
            catch (Exception exception)
            {
                // When Execute returns Failed, Revit shows this text to the user, so the exception
                // message is what the user sees.
                message = exception.Message;
                return Result.Failed;
            }
        }
    }
}
