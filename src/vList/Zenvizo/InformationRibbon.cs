using System;
using System.Collections.Generic;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BelsaVia;
using BelsaVia.Network;
using configNameSpace;

namespace Zenvizo
{
    /// <summary>
    /// The Information panel of the vList tab: a pulldown with the about window, the contact page
    /// and the web page, and the button that the ribbon shows while an update is available. Each
    /// button runs the InformationLibrary command of the same key in the assembly at path.
    /// </summary>
    static class InformationRibbon
    {
        private static readonly Dictionary<string, ribbonInfo> infItems = new Dictionary<string, ribbonInfo>()
        {
            {"contactusds", new ribbonInfo{ shortName = "Contact us", pngName = "contactus"} },
            {"information", new ribbonInfo{ shortName = "Information", pngName = "information"} },
            {"webpage", new ribbonInfo{ shortName = "Digital Solutions Web Page", pngName = "webpage"} },
        };

        public static void BuildInformationPanel(RibbonPanel panel, string path)
        {
            PulldownButton pulldown = panel.AddItem(new PulldownButtonData("INF", "Information")) as PulldownButton;
            pulldown.ToolTip = "Viking Information and help";
            pulldown.Image = pulldown.LargeImage = ZenbeRel.res.ribbonLargeImage("InformationRibbon");
            foreach (var item in infItems)
            {
                PushButton button = pulldown.AddPushButton(new PushButtonData(item.Value.shortName + "1", item.Value.shortName, path, "InformationLibrary." + item.Key));
                button.Image = button.LargeImage = ZenbeRel.res.imageSource(item.Value.pngName);
            }
            PushButton update = panel.AddItem(new PushButtonData("UpdateAvailable", "Update" + Environment.NewLine + "Available", path, "InformationLibrary.UpdateAvailable")) as PushButton;
            update.ToolTip = "An update is available, tap to go to webpage to down load the update";
            update.Image = update.LargeImage = ZenbeRel.res.ribbonLargeImage("InformationRibbonUpdateButton");
        }
    }
}

namespace InformationLibrary
{
    /// <summary>The Information panel's commands: each opens a window or a page and changes no model.</summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public abstract class InformationCommand : IExternalCommand
    {
        protected abstract void Run();

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                Run();
                return Result.Succeeded;
            }
            catch (Exception e)
            {
                message = e.Message;
                return Result.Failed;
            }
        }
    }

    public class information : InformationCommand { protected override void Run() => DalsaVia.appInfo.thisApp.ShowInformationLibrary(); }

    public class contactusds : InformationCommand { protected override void Run() => utilsNameSpace.help.help.showHelp(configCommon.ContactUs(configCommon.isEMEA)); }

    public class webpage : InformationCommand { protected override void Run() => utilsNameSpace.help.help.showHelp(configCommon.DigitialURL); }

    public class UpdateAvailable : InformationCommand
    {
        protected override void Run()
        {
            new Tracking(config_vList.TID, "R", "Ribbon GetUpdate", "", "");
            goToUrl.go(configCommon.downloadUrl);
        }
    }
}
