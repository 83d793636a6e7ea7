/*
 * Revit external command that removes tags through tag.removeTags. It writes a tracking entry
 * before doing so, and turns any exception into a Failed result that carries the message.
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
    public class cmdRemoveTags : IExternalCommand
    {
        public virtual Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                Tracking mytrack = new Tracking(configHA.TID, "R", "TagRemove", "", DalsaVia.appInfo.rt.getProjectPath());
                // No argument is passed, and commandData is not forwarded, so the document this
                // call works on is decided inside tag.
                tag.removeTags();
                return Result.Succeeded;
            }
            catch (Exception exception)
            {
                // A failure in either the Tracking constructor or removeTags ends up here.
                message = exception.Message;
                return Result.Failed;
            }
        }
    }
}
