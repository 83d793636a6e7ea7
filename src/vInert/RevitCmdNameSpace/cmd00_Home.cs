/*
 * Revit external command that opens the add-in's docked panel on its default page and hands back
 * whatever result that call reports.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using BelsaVia;
using DalsaVia;
using FenmeRia;


using appInfo = DalsaVia.appInfo;
using System.Windows.Automation.Peers;
using Autodesk.Revit.UI.Selection;
using System.Windows.Controls.Ribbon;
using Application = Autodesk.Revit.ApplicationServices.Application;
using xDesignManagerData;
using System.Windows.Media;
using Color = Autodesk.Revit.DB.Color;
using System.Drawing;
using Microsoft.Win32;
using SystemConfiguration;
using static SystemConfiguration.Nozzle;

namespace RevitCmdNameSpace
{
    /// <summary>
    /// Manual transaction mode means Revit opens no transaction around this command, so any model
    /// change made behind it must start its own.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class cmd00_Home : IExternalCommand
    {
        public virtual Result Execute(ExternalCommandData commandData,
            ref string message, ElementSet elements)
        {
            // The message and elements arguments are left untouched, so any failure text Revit
            // shows has to come from the panel call's result.
            return appInfo.thisApp.goToDockedPanel(commandData, nameof(cmd00_Home), CleanAgentAssistantDockedPannels.panel.panelId.Panel_Default);
        }
    }
}
