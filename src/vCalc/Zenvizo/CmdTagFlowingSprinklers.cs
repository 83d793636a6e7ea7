/*
 * Revit external command that calls tag.createTags(true, TagMethod.FLOWING) after writing a
 * tracking entry. It returns Failed with the exception message if anything throws.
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
    public class cmdTagFlowingSprinklers : IExternalCommand
    {
        public virtual Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                Tracking mytrack = new Tracking(configHA.TID, "R", "TagFSpk", "", DalsaVia.appInfo.rt.getProjectPath());
                // This is the same call as cmdTagFlowingNodes except the first argument is true,
                // which matches cmdTagSprinklers.
                tag.createTags(true, tag.TagMethod.FLOWING);
                return Result.Succeeded;
            }
            catch (Exception exception)
            {
                // Revit shows this message to the user when Failed is returned.
                message = exception.Message;
                return Result.Failed;
            }
        }
    }
}
