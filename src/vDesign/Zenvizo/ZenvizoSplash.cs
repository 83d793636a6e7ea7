/*
 * Registers a Revit external application whose startup and shutdown do nothing and report success.
 * It also exposes a static Instance accessor and the assembly's file path.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using ZenbeRel;
using System.Windows.Forms;

#nullable disable
namespace Zenvizo
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    [Journaling(JournalingMode.UsingCommandData)]
    public class ZenvizoSplash : IExternalApplication
    {
        public static ZenvizoSplash Instance => ZenvizoSplash._app;

        public Result OnShutdown(UIControlledApplication application) => Result.Succeeded;

        public Result OnStartup(UIControlledApplication application) => Result.Succeeded;

        internal static ZenvizoSplash _app = null;
        private static string _path = typeof (ZenvizoSplash).Assembly.Location;
    }
}
