using Autodesk.Revit.UI;
using BelsaVia;
using configNameSpace;
using FenmeRia;

namespace Zenvizo
{
    /// <summary>
    /// Builds vCalc's ribbon: a tab and a panel, both named configHA.title, with one push button
    /// per configHA.vCalcItems entry, and the "tag" entry as a pulldown of the tagOptions. The
    /// button's name is the command class name in namespace Zenvizo, which RevitTools reads back to
    /// show or hide the buttons.
    /// </summary>
    class vikingRibbon
    {
        private static readonly string _path = typeof(vikingRibbon).Assembly.Location;

        public static RibbonLocalization VikingRibbon(UIControlledApplication application)
        {
            configCommon.revitUILanguage = application.ControlledApplication.Language.ToString();
            configCommon.revitYear = application.ControlledApplication.VersionNumber;

            string tabName = configHA.title;
            application.CreateRibbonTab(tabName);

            RibbonPanel panel = application.CreateRibbonPanel(tabName, configHA.title);
            panel.Title = configHA.title;
            foreach (var item in configHA.vCalcItems)
            {
                ribbonInfo info = item.Value;
                if (item.Key != "tag")
                {
                    PushButton pushButton = panel.AddItem(new PushButtonData(item.Key, info.shortName, _path, "Zenvizo." + item.Key)) as PushButton;
                    pushButton.ToolTip = info.toolTip;
                    pushButton.Image = pushButton.LargeImage = ZenbeRel.res.ribbonLargeImage(info.pngName);
                }
                else
                {
                    PulldownButton tagButton = panel.AddItem(new PulldownButtonData(item.Key, info.shortName)) as PulldownButton;
                    tagButton.ToolTip = info.toolTip;
                    tagButton.Image = tagButton.LargeImage = ZenbeRel.res.ribbonLargeImage(info.pngName);
                    foreach (var tagItem in configHA.tagOptions)
                    {
                        PushButton tagCommand = tagButton.AddPushButton(new PushButtonData(tagItem.Key, tagItem.Value.shortName, _path, "Zenvizo." + tagItem.Key));
                        tagCommand.ToolTip = tagItem.Value.toolTip;
                        tagCommand.Image = tagCommand.LargeImage = ZenbeRel.res.ribbonLargeImage(tagItem.Value.pngName);
                    }
                }
            }

            return new RibbonLocalization(application.GetRibbonPanels(tabName));
        }
    }
}
