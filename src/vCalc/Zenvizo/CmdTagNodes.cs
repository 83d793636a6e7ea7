/*
 * Revit external command that calls tag.createTags(false, TagMethod.ALL) after a tracking entry is
 * written. Exceptions become a Failed result with their message.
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
    public class cmdTagNodes : IExternalCommand
    {
        public virtual Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                Tracking mytrack = new Tracking(configHA.TID, "R", "TagNodes", "", DalsaVia.appInfo.rt.getProjectPath());
                // cmdTagFlowingNodes and cmdTagSignificantNodes pass the same false flag and vary
                // only the TagMethod.
                tag.createTags(false, tag.TagMethod.ALL);
                return Result.Succeeded;
            }
            catch (Exception exception)
            {
                // Both the tracking construction and the tagging call are covered by this catch.
                message = exception.Message;
                return Result.Failed;
            }
        }
    }
}
