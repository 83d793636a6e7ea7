/*
 * Holds shared Revit state for the add-in and a command that opens the docked panel. RevitThings
 * keeps two static window slots plus a request handler and ExternalEvent pair. cmdV01_Open passes
 * its command data to goToDockedPanel with the default panel id.
 */
using System.Windows;
using Autodesk.Revit.UI;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using vCalcPanels;
using BelsaVia;
using RevitCmdNameSpace;
using FenmeRia;
using vCalcData;
using configNameSpace;
using DalsaVia;
using vAppInfo = DalsaVia;

namespace Zenvizo
{
    public class RevitThings : RevitInfo
    {

        public static System.Windows.Window utiltiesWindow = null;
        public static System.Windows.Window informationWindow = null;

        public RequestHandler vCalcHandler { get; set; }
        public ExternalEvent vCalcExEvent { get; set; }

        public RevitThings()
        {

        }
    }


    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class cmdV01_Open : IExternalCommand
    {
        /// <summary>
        /// Returns whatever result goToDockedPanel gives, so Revit sees its success or failure
        /// directly.
        /// </summary>
        public virtual Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            return vAppInfo.appInfo.thisApp.goToDockedPanel(commandData, "cmdV01_Open", vCalcPanels.panel.panelId.Panel_Default);
        }

    }
}
