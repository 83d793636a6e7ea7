/*
 * Revit external command that creates size tags with tag.createSizeTags(TagMethod.FLOWING) after
 * writing a tracking entry. Any exception becomes a Failed result carrying its message.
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
    public class cmdTagFlowingPipes : IExternalCommand
    {
        public virtual Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                Tracking mytrack = new Tracking(configHA.TID, "R", "TagFlowingPipes", "", DalsaVia.appInfo.rt.getProjectPath());
                // cmdTagPipes makes the same call with TagMethod.ALL, so FLOWING is what selects
                // the narrower set here.
                tag.createSizeTags(tag.TagMethod.FLOWING);
                return Result.Succeeded;
            }
            catch (Exception exception)
            {
                // The Tracking constructor runs inside the same try, so its exceptions are
                // reported here too.
                message = exception.Message;
                return Result.Failed;
            }
        }
    }
}
