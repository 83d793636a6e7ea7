/*
 * Builds the add-in's Revit ribbon tab. It first stores the Revit UI language and version number
 * in configCommon, then creates a tab named after config_vList.title. It fills one panel from
 * config_vList.ribbonItems and adds an "Information" panel, then returns a RibbonLocalization
 * built from every panel on that tab. Each push button names a command class
 * "RevitCmdNameSpace.<key>" in this same assembly. The single entry keyed "tag" becomes a pulldown
 * whose child buttons come from config_vList.tagOptions.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using configNameSpace;
using BelsaVia;
using FenmeRia;

namespace Zenvizo {
    /// <summary>
    /// The Ribbon Commands class with Journaling options set
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    [Journaling(JournalingMode.UsingCommandData)]

    class vikingRibbon {
        /// <summary>
        /// Location of this assembly, passed to every PushButtonData so Revit loads the command
        /// classes from this same file.
        /// </summary>
        private static string _path = typeof(vikingRibbon).Assembly.Location;

        public static RibbonLocalization VikingRibbon(UIControlledApplication application) {
            // Recorded before any panel is built, so code reached while building can read the
            // language and year from configCommon.
            configCommon.revitUILanguage = application.ControlledApplication.Language.ToString();
            configCommon.revitYear = application.ControlledApplication.VersionNumber;

            string tabName = config_vList.title;
            application.CreateRibbonTab(tabName);

            BuildVListPanel(application, tabName);

            RibbonPanel informationPanel = application.CreateRibbonPanel(tabName, "Information");
            informationPanel.Title = "Information";
            InformationRibbon.BuildInformationPanel(informationPanel, _path);

            return new RibbonLocalization(application.GetRibbonPanels(tabName));
        }

        private static void BuildVListPanel(UIControlledApplication application, string tabName) {
            RibbonPanel vListPanel = application.CreateRibbonPanel(tabName, config_vList.title);
            vListPanel.Title = config_vList.title;
            // Each dictionary key is used both as the button's internal name and as the command
            // class name under RevitCmdNameSpace.
            foreach (var item in config_vList.ribbonItems) {
                ribbonInfo normalItem = item.Value;
                // Only the key "tag" becomes a pulldown; every other entry becomes a plain push
                // button.
                if (item.Key != "tag") {
                    PushButton pushButton = vListPanel.AddItem(new PushButtonData(item.Key, normalItem.shortName, _path, "RevitCmdNameSpace." + item.Key)) as PushButton;
                    pushButton.ToolTip = normalItem.toolTip;
                    // The same image serves as both the small and the large icon.
                    pushButton.Image = pushButton.LargeImage = ZenbeRel.res.ribbonLargeImage(normalItem.pngName);
                } else {
                    PulldownButtonData bigButton = new PulldownButtonData(item.Key, normalItem.shortName);
                    PulldownButton tagButton = vListPanel.AddItem(bigButton) as PulldownButton;
                    tagButton.Image = tagButton.LargeImage = ZenbeRel.res.ribbonLargeImage(normalItem.pngName);
                    // In this branch the key is always "tag", so this comparison is false and the
                    // pulldown is created hidden.
                    tagButton.Visible = item.Key == "cmdV01_Open";
                    foreach (var tagItem in config_vList.tagOptions) {
                        string key = tagItem.Key;
                        ribbonInfo value = tagItem.Value;
                        // Adds one child button per tag option, each bound to the command class
                        // named by the option's key.
                        addUtility(tagButton, value.shortName, key, value.toolTip, value.pngName);
                    }
                }
            }

        }
        /// <summary>
        /// The child's internal name is the display name plus "1", while its command class comes
        /// from itemName, so the label and the class it runs are set independently.
        /// </summary>
        private static PushButton addUtility(PulldownButton btn, string name, string itemName, string toolTip, string pngName) {
            PushButtonData data = new PushButtonData(name + "1", name, _path, "RevitCmdNameSpace." + itemName);
            PushButton aPush = btn.AddPushButton(data);
            aPush.ToolTip = toolTip;
            aPush.Image = aPush.LargeImage = ZenbeRel.res.ribbonLargeImage(pngName);
            return aPush;
        }

    }
}
