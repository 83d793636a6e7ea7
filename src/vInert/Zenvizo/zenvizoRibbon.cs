using Autodesk.Revit.UI;
using configNameSpace;
using BelsaVia;
using FenmeRia;

namespace Zenvizo
{
    /// <summary>
    /// Builds the vInert tab: one panel with a push button per configCAA.ribbonItems entry.
    /// </summary>
    class zenvizoRibbon
    {
        /// <summary>
        /// Assembly path used for every button, so each command class must live in this same
        /// assembly.
        /// </summary>
        private static string _path = typeof(zenvizoRibbon).Assembly.Location;

        /// <summary>
        /// Returns a localization wrapper over every panel on the tab.
        /// </summary>
        public static RibbonLocalization ZenvizoRibbon(UIControlledApplication application)
        {
            configCommon.revitUILanguage = application.ControlledApplication.Language.ToString();
            configCommon.revitYear = application.ControlledApplication.VersionNumber;

            // The tab and the panel share the title, which RevitTools looks the panel up by.
            string tabName = configCAA.titleCAA;
            application.CreateRibbonTab(tabName);

            RibbonPanel panel = application.CreateRibbonPanel(tabName, configCAA.titleCAA);
            panel.Title = configCAA.titleCAA;
            foreach (var item in configCAA.ribbonItems)
            {
                // The key is both the button's internal name and the command class name under
                // RevitCmdNameSpace, which RevitTools shows and hides by.
                PushButton pushButton = panel.AddItem(new PushButtonData(item.Key, item.Value.shortName, _path, "RevitCmdNameSpace." + item.Key)) as PushButton;
                pushButton.ToolTip = item.Value.toolTip;
                pushButton.Image = pushButton.LargeImage = ZenbeRel.res.ribbonLargeImage(item.Value.pngName);
            }

            return new RibbonLocalization(application.GetRibbonPanels(tabName));
        }
    }
}
