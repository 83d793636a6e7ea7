/*
 * Revit external application whose OnStartup and OnShutdown both return Succeeded and do nothing
 * else. It registers no ribbon items or events. It exposes the static field _app through Instance
 * and records its assembly's file path in _path.
 */
using System.Windows;
using System.Windows.Forms;
using System.Reflection;
using System.Windows.Markup;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using MsgBox= System.Windows.MessageBox ;
using Binding = System.Windows.Data.Binding ;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.DB.Electrical;
using ZenvizoApplication=Zenvizo.ZenvizoSplash;
using Zenvizo;

namespace Zenvizo
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    [Journaling(JournalingMode.NoCommandData)]
    public class ZenvizoSplash : IExternalApplication
    {
        /// <summary>
        /// Static holder that the Instance property reads from.
        /// </summary>
        internal static ZenvizoSplash _app = null;

         public ZenvizoSplash()
        {

        }
         /// <summary>
         /// Evaluated once during type initialization; it is the path of the assembly that contains
         /// this class.
         /// </summary>
         private static string _path = (typeof(ZenvizoSplash)).Assembly.Location;
         public static ZenvizoSplash Instance
         {
             get { return _app; }
         }

        public Result OnShutdown(UIControlledApplication application)
        {
            return Result.Succeeded;
        }

        public Result OnStartup(UIControlledApplication application)
        {
            return Result.Succeeded;
           
        }
   
    }

   

   
}
