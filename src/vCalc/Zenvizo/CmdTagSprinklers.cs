/*
 * Revit external command that calls tag.createTags(true, TagMethod.ALL) after a tracking entry.
 * Any exception is reported to Revit as Failed along with its message.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;

using RevitUtilsNameSpace; // tag
using System;
using BelsaVia.Network;
using configNameSpace;

namespace Zenvizo
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class cmdTagSprinklers : IExternalCommand
    {
        public virtual Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                Tracking mytrack = new Tracking(configHA.TID, "R", "TagSpk", "", DalsaVia.appInfo.rt.getProjectPath());
                // Passing true with ALL pairs with cmdTagFlowingSprinklers, which passes true with
                // FLOWING.
                tag.createTags(true, tag.TagMethod.ALL);
                return Result.Succeeded;
            }
            catch (Exception exception)
            {
                message = exception.Message;
                return Result.Failed;
            }
        }
    }
}
