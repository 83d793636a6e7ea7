/*
 * Builds the add-in's Revit ribbon tab at startup. The entry point first records the Revit UI
 * language and version in shared config, creates the tab, and prepares help-video URLs. It then
 * calls one builder per panel; each adds push buttons or pulldowns whose commands are classes in
 * the assembly at _path. Several builders read the stored Revit year to leave out commands on
 * older versions, and attach a video as contextual help only when one is registered. After the
 * Utilities stack is built, the underlying Autodesk.Windows ribbon is searched by internal item id
 * so those buttons can be enlarged and re-imaged through reflection. The tab's panels are returned
 * wrapped in a RibbonLocalization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Data;
using System.IO;
using System.Windows.Input;
using System.Collections;
using System.Windows.Media;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI;
using System.Net.Http;
using RibbonPanel = Autodesk.Revit.UI.RibbonPanel;
using FenmeRia;
using Autodesk.Windows;



namespace Zenvizo
{
    /// <summary>
    /// All members are static. The only state they share is the config classes they write and read,
    /// and the assembly path below.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    [Journaling(JournalingMode.UsingCommandData)]
    class vikingRibbon
	{
        // Get the absolute path for this assembley after ot has been built.
        static readonly string _path = typeof(ZenvizoSplash).Assembly.Location;

        /// <summary>
        /// Runs the panel builders in a fixed order and returns a RibbonLocalization built from
        /// every panel now on the tab. The tab name comes from config, so the caller must have
        /// config loaded before calling this.
        /// </summary>
        public static FenmeRia.RibbonLocalization VikingRibbon(UIControlledApplication application)
        {
            // we need to create the tab outselves and attach the map to it, we cannot use the revit method. 
            string tabName = utilsNameSpace.config.title;

            // Both values are stored before any builder runs, because the builders compare
            // configCommon.revitYear against "2017", "2018" and "2019" to decide which buttons to
            // add.
            utilsNameSpace.config.reviUILanguage = application.ControlledApplication.Language.ToString();
            configNameSpace.configCommon.revitYear = application.ControlledApplication.VersionNumber;
            // The tab must exist before any CreateRibbonPanel call that names it.
            application.CreateRibbonTab(tabName);

            // Video URLs are processed here, before any getVideo call in the builders below reads
            // them.
            vDesignData.Messages.processVideoUrls();

            // ************* VIKING PRODUCT LIBRARY
            RibbonPanel panel = application.CreateRibbonPanel(tabName, "Families");
            panel.Title = "Families";
            panel.Visible = true;
            // The Families panel is created and shown on every version, but on 2017 and 2018 it
            // stays empty.
            if (configNameSpace.configCommon.revitYear!="2017" && configNameSpace.configCommon.revitYear != "2018")
            {
                BuildVikingLibraryPanel(panel);
            }

            // ************* EMEA TAB
            RibbonPanel emeaPanel = application.CreateRibbonPanel(tabName, "Sprinkler & Deluge");
            emeaPanel.Title = "Sprinkler & Deluge";
            // This panel and the Water Mist panel are fully built but start hidden. Other code has
            // to set Visible to show them.
            emeaPanel.Visible = false;
            BuildVikingEMEALibraryPanel(emeaPanel);                                                     //sprinkler panel with valves


            // ************* WATER MIST

            RibbonPanel waterMistPanel = application.CreateRibbonPanel(tabName, "Water Mist");
            waterMistPanel.Title = "Water Mist";
            waterMistPanel.Visible = false;

            BuildVikingEMEALibraryPanel2(waterMistPanel);                                               // ************* EMEA LIBRARY PANEL


            // ************* VIKING APPLICATIONS PANEL
            RibbonPanel vkPanelTools = application.CreateRibbonPanel(tabName, "Applications");
            vkPanelTools.Title = "Applications";
            BuildVikingToolsPanel(vkPanelTools);


            // ************* VIKING UTILITIES PANEL
            RibbonPanel vkPanelPipes = application.CreateRibbonPanel(tabName, "Utilities2");
            // The panel is created under the name "Utilities2" but shows the title "Utilities".
            // FixButtons finds it by that name, so the two strings must stay in step.
            vkPanelPipes.Title = "Utilities";
            BuildVikingUtiltiesPanel2Row(vkPanelPipes);
            // Must run after the stacked buttons exist and before anything else is added. It gets
            // the same dictionary the stack was built from, so it can rebuild each button's
            // internal id from its key.
            FixButtons(tabName, utilsNameSpace.config.utSprinkler);

            // These buttons are named without the "|2" suffix, so FixButtons would not match them
            // even if it ran later.
            BuildVikingPipeAndFittings(vkPanelPipes);

            // ************* VIKING INFORMATION
            RibbonPanel panelInfo = application.CreateRibbonPanel(tabName, "Information");
            panelInfo.Title = "Information";
            BuildInformationPanel(panelInfo);

            // ************* TEST PANEL - CHANGE ON NEW MACHINES
            if (utilsNameSpace.config.isJohnMachine || utilsNameSpace.config.isBrendanMachine )
            {

                // The test panel is built only when one of the machine flags in config is set.
                buildTestRibbolPanel(application, tabName);

            }

            // GetApplication panels for this tab include every panel added above, hidden ones too,
            // in creation order.
            return new FenmeRia.RibbonLocalization(application.GetRibbonPanels(tabName).AsEnumerable());


        }

        /// <summary>
        /// Adds a developer panel. Its first button runs a command from this assembly; the other
        /// four load classes from a second DLL at a fixed local path.
        /// </summary>
        private static void buildTestRibbolPanel(UIControlledApplication application, string tabName)
        {
            String f2 = Path.Combine(@"C:\work\DS-REVIT\bin\Debug", "VikingBase.dll");
            // When that DLL is absent, the method returns before creating the panel, so no empty
            // "testing" panel appears.
            if (!File.Exists(f2))  // if vikingBase.dll doesn't exist jut exit
            {
                return;
            }

            RibbonPanel testPanel = application.CreateRibbonPanel(tabName, "testing");
            PushButton btnTestingMenu1 = testPanel.AddItem(new PushButtonData("cmdUpgradeRFA", "Upgrade\nRFA", _path, "UtilitiesLibrary.cmdUpgradeRFA")) as PushButton;
            btnTestingMenu1.ToolTip = "Select rfa(s) to upgrade to this Revit version";

            // These four buttons use f2 as the assembly path, so Revit loads their command classes
            // from the second DLL rather than from _path.
            PushButton a = testPanel.AddItem(new PushButtonData("viking11", "viking01" + Environment.NewLine + "Alex", f2, "VikingBaseLoad01")) as PushButton;
            PushButton b = testPanel.AddItem(new PushButtonData("viking12", "viking02" + Environment.NewLine + "Alex", f2, "VikingBaseLoad02")) as PushButton;
            PushButton c = testPanel.AddItem(new PushButtonData("viking13", "viking03" + Environment.NewLine + "Sam", f2, "VikingBaseLoad03")) as PushButton;
            PushButton d = testPanel.AddItem(new PushButtonData("viking14", "viking04" + Environment.NewLine + "Sam", f2, "VikingBaseLoad04")) as PushButton;

            // Only the first of the four buttons gets contextual help.
            ContextualHelp contextHelp = new ContextualHelp(ContextualHelpType.Url, @"https://www.youtube.com/watch?v=Ki0ChhznHgI");
            a.SetContextualHelp(contextHelp);
        }


        /// <summary>
        /// Both buttons use the same version test, so on 2017 and 2018 the Applications panel is
        /// created with no items.
        /// </summary>
        private static void BuildVikingToolsPanel(RibbonPanel panel)
        {
            if (configNameSpace.configCommon.revitYear!="2017" && configNameSpace.configCommon.revitYear != "2018")
            {
                //********** SPRINKLER SELECTOR
                PushButton btnSelector = panel.AddItem(new PushButtonData("cmdSprinklerSelector", "Sprinkler\nSelector", _path, "UtilitiesLibrary.cmdSprinklerSelector")) as PushButton;
                btnSelector.ToolTip = "Search for a sprinkler that meets specific requirements";
                // The chained assignment gives the small and large images the same picture.
                btnSelector.Image =
                btnSelector.LargeImage = ZenbeRel.res.ribbonLargeImage("SprinklerSelectorRibbon");
                String videoUrl = vDesignData.Messages.getVideo(vDesignData.Messages.eNumber.eSprinklerSelector);
                // getVideo returns null when no video is registered for the entry, so contextual
                // help is attached only when a URL exists.
                if (videoUrl != null)
                {
                    ContextualHelp contextHelpsd = new ContextualHelp(ContextualHelpType.Url, videoUrl);
                    btnSelector.SetContextualHelp(contextHelpsd);
                }
            }

            // ********** VALVE CONFIGURATOR PUSH BUTTON ************
            if (configNameSpace.configCommon.revitYear != "2017" && configNameSpace.configCommon.revitYear != "2018")
            {
                PushButton btnValveConfigurator = panel.AddItem(new PushButtonData("cmdValveConfigurator", "Valve\nConfigurator", _path,
       "UtilitiesLibrary.cmdValveConfigurator")) as PushButton;
                btnValveConfigurator.ToolTip = "Configure a valve then load into Revit";
                btnValveConfigurator.Image =
                    btnValveConfigurator.LargeImage = ZenbeRel.res.ribbonLargeImage("ValveConfigurator");
                // Each block looks up its own video by enum value, so one button can have help
                // while the other has none.
                String videoUrl = vDesignData.Messages.getVideo(vDesignData.Messages.eNumber.eValveConfigurator);
                if (videoUrl != null)
                {
                    ContextualHelp contextHelpAss = new ContextualHelp(ContextualHelpType.Url, videoUrl);
                    btnValveConfigurator.SetContextualHelp(contextHelpAss);
                }
            }

        }




        /// <summary>
        /// Adds one pulldown filled from config.infItems, then an "Update Available" button that is
        /// always added whatever the update state is.
        /// </summary>
        private static void BuildInformationPanel(RibbonPanel panel)
        {
            PulldownButtonData btnStackInfo = new PulldownButtonData("INF", "Information");
            PulldownButton pulldown = panel.AddItem(btnStackInfo) as PulldownButton;
            pulldown.ToolTip = "Viking Information and help";
            pulldown.LargeImage = ZenbeRel.res.ribbonLargeImage("InformationRibbon");
            pulldown.Image = ZenbeRel.res.ribbonLargeImage("InformationRibbon");

            // Each entry's key becomes the command class name under InformationLibrary. Its value
            // supplies the label and the image name. Items appear in the dictionary's enumeration
            // order.
            foreach (var kvp in utilsNameSpace.config.infItems)
            {
                utilsNameSpace.config.ribbonInfo info = kvp.Value;
                addInfo(pulldown, info.shortName, kvp.Key, info.pngName, info.toolTip, info.pngName);

            }

            // The button is added on every start. Any check for whether an update really exists is
            // left to the command class it runs.
            PushButton btnUpdateAvailable = panel.AddItem(new PushButtonData("UpdateAvailable", "Update" + Environment.NewLine + "Available", _path,
                "InformationLibrary.UpdateAvailable")) as PushButton;

            btnUpdateAvailable.ToolTip = "An update is available, tap to go to webpage to down load the update";

            btnUpdateAvailable.LargeImage = ZenbeRel.res.ribbonLargeImage("InformationRibbonUpdateButton");
            btnUpdateAvailable.Image = ZenbeRel.res.ribbonLargeImage("InformationRibbonUpdateButton");

        }



        /// <summary>
        /// Adds one item to a pulldown that runs "UtilitiesLibrary." + itemName from this assembly.
        /// The internal name is the label plus "1", so two entries with the same short name would
        /// get the same internal name.
        /// </summary>
        static PushButton addUtility(PulldownButton btn, String name, String itemName, String toolTip, String _2)
        {
            PushButtonData btnName = new PushButtonData(name + "1", name, _path, "UtilitiesLibrary." + itemName);
            PushButton btn1 = btn.AddPushButton(btnName);
            btn1.ToolTip = toolTip;
            return btn1;
        }

        /// <summary>
        /// Like addUtility, but the command class comes from key and itemName is used as the image
        /// name. The tooltip is set empty rather than taken from an argument.
        /// </summary>
        static PushButton addInfo(PulldownButton btn, String name, String key, String itemName, String _1, String _2)
        {
            PushButtonData btnName = new PushButtonData(name + "1", name, _path, "InformationLibrary." + key);
            PushButton btn1 = btn.AddPushButton(btnName);
            btn1.ToolTip = "";
            // The same image object serves as both the small and the large image.
            btn1.Image = btn1.LargeImage = ZenbeRel.res.imageSource(itemName);
            return btn1;
        }



        private static void buildOptions(RibbonPanel panel)
        {
            // not used anymore
            PushButtonData aSC = new PushButtonData("cmdRPAnvil", "NFS", _path, "ProductLibrary.cmdRPAnvil");
            PushButtonData opt = new PushButtonData("cmdOptions", "Ribbon Options", _path,
    "ProductLibrary.cmdOptions");

            PushButtonData stackData2 = new PushButtonData("hide2", ".", _path, "cmdRPAnvil");

            // AddStackedItems returns the items in argument order: index 0 is the first data
            // passed and index 1 is the options button.
            IList<Autodesk.Revit.UI.RibbonItem> stackedItems = panel.AddStackedItems(aSC, opt);
            PushButton anvilButton = stackedItems[0] as PushButton;
            anvilButton.ToolTip = "Northwind Fire Solutions";
            anvilButton.Image = ZenbeRel.res.imageSource("ASC_logo32x32");

            PushButton optionsButton = stackedItems[1] as PushButton;
            optionsButton.ToolTip = "vDesign configuration options";
            optionsButton.Image = ZenbeRel.res.imageSource("Config_Icon");
        }


        /// <summary>
        /// Adds one large button that opens the configuration command. Both the Families panel and
        /// the Water Mist panel end with it.
        /// </summary>
        private static void buildOptionsNoAsc(RibbonPanel panel)
        {
            // tjis is what we want

            PushButtonData opt = new PushButtonData("cmdOptions", "Ribbon Options", _path,
   "ProductLibrary.cmdOptions");

            // The `as` cast yields a PushButton because the data passed is PushButtonData.
            PushButton btn = panel.AddItem(opt) as PushButton;
            btn.ToolTip = "vDesign configuration options";
            btn.Image =
            btn.LargeImage = ZenbeRel.res.ribbonLargeImage("options");

        }


        // *************  Sprinkler PUSH BUTTON ************
        private static void BuildVikingLibraryPanel(RibbonPanel panel)
        {

            // A single ContextualHelp object is built once and shared by every button in this
            // panel, so all eight product buttons open the same product-library video.
            String videoUrl = vDesignData.Messages.getVideo(vDesignData.Messages.eNumber.eProductLibrary);
            ContextualHelp contextHelp = null;
            if (videoUrl != null)
            {
                contextHelp = new ContextualHelp(ContextualHelpType.Url, videoUrl);
            }

            // Each button runs a different ProductLibrary command class from this assembly. The
            // internal names begin with "pl" and differ from one another.
            PushButtonData btnSprinkler = new PushButtonData("plSprinklers", "Sprinklers", _path,
    "ProductLibrary.Sprinklers");
            PushButton btn1 = panel.AddItem(btnSprinkler) as PushButton;
            btn1.ToolTip = "";
            btn1.Image =
            btn1.LargeImage = ZenbeRel.res.ribbonLargeImage("SprinklerRibbon");
            if (contextHelp != null)
            {
                btn1.SetContextualHelp(contextHelp);
            }

            // *************  DrySprinkler PUSH BUTTON ************
            PushButtonData btnDrySprinkler = new PushButtonData("plDrySprinklers", "Dry Barrel" + Environment.NewLine + "Sprinklers"
                , _path, "ProductLibrary.DrySprinklers");
            PushButton btn3 = panel.AddItem(btnDrySprinkler) as PushButton;
            btn3.ToolTip = "";
            btn3.Image =
           btn3.LargeImage = ZenbeRel.res.ribbonLargeImage("DrySprinklerRibbon");
            if (contextHelp != null)
            {
                btn3.SetContextualHelp(contextHelp);
            }


            // *************  AUTOMATIC VALVES  PUSH BUTTON ************
            PushButtonData btnValves = new PushButtonData("plValves", "Valves", _path,
            "ProductLibrary.Valves");
            PushButton btn8 = panel.AddItem(btnValves) as PushButton;
            btn8.ToolTip = "";
            btn8.Image =
                btn8.LargeImage = ZenbeRel.res.ribbonLargeImage("ValveRibbon");
            if (contextHelp != null)
            {
                btn8.SetContextualHelp(contextHelp);
            }

            // *************  EasyPAC RISER PUSH BUTTON ************
            PushButtonData btnEasypacRisers = new PushButtonData("plEasyPacs", "EasyPac" + Environment.NewLine + "Risers", _path,
    "ProductLibrary.EasyPac");
            PushButton btn15 = panel.AddItem(btnEasypacRisers) as PushButton;
            btn15.ToolTip = "";
            btn15.Image =
            btn15.LargeImage = ZenbeRel.res.ribbonLargeImage("EasyPac_ribbon");
            if (contextHelp != null)
            {
                btn15.SetContextualHelp(contextHelp);
            }

            // *************  FOAM PUSH BUTTON ************
            PushButtonData btnFoam = new PushButtonData("plFoams", "Foam", _path,
    "ProductLibrary.Foam");
            PushButton btnf = panel.AddItem(btnFoam) as PushButton;
            btnf.ToolTip = "";
            btnf.Image = btnf.LargeImage = ZenbeRel.res.ribbonLargeImage("foamUtiltiesRibbon");
            if (contextHelp != null)
            {
                btnf.SetContextualHelp(contextHelp);
            }


            // *************  FM200 PUSH BUTTON ************
            PushButtonData btnCleanAgent = new PushButtonData("plCleanAgents", "Special" + Environment.NewLine + "Hazards", _path,
    "ProductLibrary.CleanAgent");
            PushButton btn2 = panel.AddItem(btnCleanAgent) as PushButton;
            btn2.ToolTip = "";
            btn2.Image =
            btn2.LargeImage = ZenbeRel.res.ribbonLargeImage("CARibbonFam");
            if (contextHelp != null)
            {
                btn2.SetContextualHelp(contextHelp);
            }

            // *************  DETECTION & CONTROL PUSH BUTTON ************
            PushButtonData btnDetection = new PushButtonData("plDetection", "Detection" + Environment.NewLine + "& Control", _path,
    "ProductLibrary.Detection");
            PushButton btn6 = panel.AddItem(btnDetection) as PushButton;
            btn6.ToolTip = "";
            btn6.Image =
            btn6.LargeImage = ZenbeRel.res.ribbonLargeImage("VDCRibbon");
            if (contextHelp != null)
            {
                btn6.SetContextualHelp(contextHelp);
            }

            // *************  CABINETS PUSH BUTTON ************
            PushButtonData btnCabinets = new PushButtonData("plCabinet", "Cabinets", _path,
    "ProductLibrary.Cabinets");
            // Every button sets ToolTip to an empty string, so none of them shows tooltip text.
            PushButton btn9 = panel.AddItem(btnCabinets) as PushButton;
            btn9.ToolTip = "";
            btn9.Image =
            btn9.LargeImage = ZenbeRel.res.ribbonLargeImage("Cabinet");
            if (contextHelp != null)
            {
                btn9.SetContextualHelp(contextHelp);
            }

            // ************* BUTTON RELATED COMPONENTS
            PushButtonData btnViking1 = new PushButtonData("RelatedComponents", "Related" + Environment.NewLine + "Components"
                , _path, "ProductLibrary.RelatedComponents");
            PushButton btn14 = panel.AddItem(btnViking1) as PushButton;
            btn14.ToolTip = "";
            btn14.Image =
            btn14.LargeImage = ZenbeRel.res.ribbonLargeImage("RelatedComponents");
            if (contextHelp != null)
            {
                btn14.SetContextualHelp(contextHelp);
            }

            // *************  CONFIGURATION PUSH BUTTON ************
            buildOptionsNoAsc(panel);

        }// end of BuildVikingLibraryPanel






        /// <summary>
        /// Builds the hidden "Sprinkler &amp; Deluge" panel with five ProductLibrary buttons. No
        /// contextual help is attached to any of them.
        /// </summary>
        private static void BuildVikingEMEALibraryPanel(RibbonPanel panel)
        {

            // A "\n" in the label splits it across two lines, the same effect as
            // Environment.NewLine in the other builders.
            PushButtonData btnSprinkler = new PushButtonData("plEmeaWater", "Sprinkler\n& Nozzles", _path,
    "ProductLibrary.EmeaWater");
            PushButton btn1 = panel.AddItem(btnSprinkler) as PushButton;
            btn1.ToolTip = "";
            btn1.Image =
            btn1.LargeImage = ZenbeRel.res.ribbonLargeImage("EMEA_SprinklerNozzles");

            // *************  DrySprinkler PUSH BUTTON ************
            PushButtonData btnDrySprinkler = new PushButtonData("plEmeaFoam", "Wet,Dry,Deluge\n& Preaction", _path,
   "ProductLibrary.EmeaValves");
            PushButton btn3 = panel.AddItem(btnDrySprinkler) as PushButton;
            btn3.ToolTip = "";
            btn3.Image =
           btn3.LargeImage = ZenbeRel.res.ribbonLargeImage("EMEA_WetDeluge");


            // *************  AUTOMATIC  PUSH BUTTON ************
            PushButtonData btnValves = new PushButtonData("plEmeaGas", "Control Valves\n&Devices", _path,
            "ProductLibrary.EmeaControlValves");
            PushButton btn8 = panel.AddItem(btnValves) as PushButton;
            btn8.ToolTip = "";
            btn8.Image =
                btn8.LargeImage = ZenbeRel.res.ribbonLargeImage("EMEA_ControlValves");


            PushButtonData btnDetection = new PushButtonData("plEmeaDetection", "Alarm Devices\n&Monitoring", _path,
"ProductLibrary.EmeaDetection");
            PushButton btn6 = panel.AddItem(btnDetection) as PushButton;
            btn6.ToolTip = "";
            btn6.Image =
            btn6.LargeImage = ZenbeRel.res.ribbonLargeImage("EMEA_AlarmDevices");


            // The btnSprinkler variable is reused for the Grooved button. The earlier data was
            // already consumed by AddItem, so reassigning it does not affect the first button.
            btnSprinkler = new PushButtonData("plGrooved", "Grooved", _path,
"ProductLibrary.EmeaGrooved");
            PushButton btnG = panel.AddItem(btnSprinkler) as PushButton;
            btnG.ToolTip = "";
            btnG.Image =
            btnG.LargeImage = ZenbeRel.res.ribbonLargeImage("EMEA_grooved");


        }

        // ************* WATER MIST EMEA PANEL
        private static void BuildVikingEMEALibraryPanel2(RibbonPanel panel)
        {

            // The hidden "Water Mist" panel follows the same pattern: four ProductLibrary buttons
            // without help, then the options button.
            PushButtonData btnSprinkler = new PushButtonData("emeaWaterSupply", "Water Supply", _path, "ProductLibrary.EmeaWaterSupply");
            PushButton btn1 = panel.AddItem(btnSprinkler) as PushButton;
            btn1.ToolTip = "";
            btn1.Image =
            btn1.LargeImage = ZenbeRel.res.ribbonLargeImage("EMEA_WaterSupply");


            // *************  DrySprinkler PUSH BUTTON ************
            PushButtonData btnDrySprinkler = new PushButtonData("emeaEconAqua", "EconAqua", _path,
   "ProductLibrary.EmeaEconAqua");
            PushButton btn3 = panel.AddItem(btnDrySprinkler) as PushButton;
            btn3.ToolTip = "";
            btn3.Image =
           btn3.LargeImage = ZenbeRel.res.ribbonLargeImage("EMEA_EconAqua");


            // ************* BUTTON VALVES & ACCESSORIES
            PushButtonData btnSprinkler3 = new PushButtonData("emeaProCon", "Pro-Con", _path,
           "ProductLibrary.EmeaProCon");
            PushButton btn8 = panel.AddItem(btnSprinkler3) as PushButton;
            btn8.ToolTip = "";
            btn8.Image =
                btn8.LargeImage = ZenbeRel.res.ribbonLargeImage("EMEA_ProCon");


            PushButtonData btnSprinkler2 = new PushButtonData("emeaAccessories", "Valves\n& Accessories", _path,
"ProductLibrary.EmeaWaterMistAccessories");
            PushButton btn6 = panel.AddItem(btnSprinkler2) as PushButton;
            btn6.ToolTip = "";
            btn6.Image =
            btn6.LargeImage = ZenbeRel.res.ribbonLargeImage("EMEA_Accessories");






            // *************  CONFIGURATION PUSH BUTTON ************
            buildOptionsNoAsc(panel);



        }


        // ************* VIKING UTILITIES PANEL --- NEW 2 COLUMN


        private static void BuildVikingUtiltiesPanel2Row(RibbonPanel panel)
        {

            // Builds the Utilities stack two entries at a time. The loop's own i++ and the one
            // inside the body together advance i by two. With four entries: the pass at i=0 stacks
            // entries 0 and 1, i becomes 2, that pass stacks entries 2 and 3, and i becomes 4,
            // which ends the loop.
            for (int i = 0; i < utilsNameSpace.config.utSprinkler.Count; i++)
            {
                // ElementAt on a Dictionary walks the enumeration from the start on every call, so
                // the order follows the dictionary's enumeration.
                var item = utilsNameSpace.config.utSprinkler.ElementAt(i);
                String key = item.Key;
                var value = item.Value;

                // The "|2" suffix on the internal name is what FixButtons appends to each key when
                // it rebuilds the item id, so the two must match.
                PushButtonData firstButton = new PushButtonData(key + "|2", value.shortName,
    _path, "UtilitiesLibrary." + key)
                {
                    ToolTip = value.toolTip,
                    Image = ZenbeRel.res.imageSource(value.pngName),
                    LargeImage = ZenbeRel.res.imageSource(value.pngName),
                };
                // Each entry carries its own video id, so help is looked up per button rather than
                // shared.
                String videoUrl = vDesignData.Messages.getVideo(value.eid);
                if (videoUrl != null)
                {
                    ContextualHelp contextHelpre = new ContextualHelp(ContextualHelpType.Url, videoUrl);
                    firstButton.SetContextualHelp(contextHelpre);
                }

                // Moves on to the partner entry. The second button is built only when that index
                // is still inside the dictionary.
                i++;
                if (i < utilsNameSpace.config.utSprinkler.Count)
                {
                    item = utilsNameSpace.config.utSprinkler.ElementAt(i);
                    key = item.Key;
                    value = item.Value;
                    PushButtonData secondButton = new PushButtonData(key + "|2", value.shortName,
            _path, "UtilitiesLibrary." + key)
                    {
                        ToolTip = value.toolTip,
                        Image = ZenbeRel.res.imageSource(value.pngName),
                        LargeImage = ZenbeRel.res.imageSource(value.pngName),
                    };
                    String secondVideoUrl = vDesignData.Messages.getVideo(value.eid);
                    if (secondVideoUrl != null)
                    {
                        ContextualHelp contextHelpdde = new ContextualHelp(ContextualHelpType.Url, secondVideoUrl);
                        secondButton.SetContextualHelp(contextHelpdde);
                    }


                    // Stacked items are added here as small buttons. FixButtons later turns each
                    // one into a large, text-less button.
                    panel.AddStackedItems(firstButton, secondButton);

                }

            }



        }

        //pipemanager & flex manager

        private static void BuildVikingPipeAndFittings(RibbonPanel panel)
        {


            //pipemanage


            PushButton btnPipeLoader = panel.AddItem(new PushButtonData("cmdPipeManager", "Pipe\nManager", _path, "UtilitiesLibrary.cmdPipeManager")) as PushButton;
            // The chained assignment gives both image sizes the same picture, as in the other
            // builders.
            btnPipeLoader.ToolTip = "Load or create pipe types";
            btnPipeLoader.LargeImage =
                btnPipeLoader.Image = ZenbeRel.res.ribbonLargeImage("PipeManager");
            String pipeManagerVideoUrl = vDesignData.Messages.getVideo(vDesignData.Messages.eNumber.ePipeManager);
            if (pipeManagerVideoUrl != null)
            {
                ContextualHelp contextHelpPipeLoader = new ContextualHelp(ContextualHelpType.Url, pipeManagerVideoUrl);
                btnPipeLoader.SetContextualHelp(contextHelpPipeLoader);
            }

            //flex

            PushButton btnFlexLoader = panel.AddItem(new PushButtonData("cmdFlexManager", "Flex\nManager", _path, "UtilitiesLibrary.cmdFlexManager")) as PushButton;
            btnFlexLoader.ToolTip = "Create Flex Pipe configurations";
            btnFlexLoader.LargeImage =
            btnFlexLoader.Image = ZenbeRel.res.ribbonLargeImage("FlexPipeManager");
            String flexManagerVideoUrl = vDesignData.Messages.getVideo(vDesignData.Messages.eNumber.eFlexManager);
            if (flexManagerVideoUrl != null)
            {
                ContextualHelp contextHelpSmallLoader = new ContextualHelp(ContextualHelpType.Url, flexManagerVideoUrl);
                btnFlexLoader.SetContextualHelp(contextHelpSmallLoader);
            }

            // pipe fittings
            PulldownButtonData pipeFittingsData = new PulldownButtonData("VUP", "Pipe and\n fittings");
            // A pulldown gets its own image and optional help. Its entries come from
            // config.utPipeAndFittings.
            PulldownButton pulldown = panel.AddItem(pipeFittingsData) as PulldownButton;
            pulldown.LargeImage =
            pulldown.Image = ZenbeRel.res.ribbonLargeImage("pipeUtiltiesRibbon");
            String pipeAndFittingsVideoUrl = vDesignData.Messages.getVideo(vDesignData.Messages.eNumber.ePipeAndFittings);
            if (pipeAndFittingsVideoUrl != null)
            {
                ContextualHelp contextHelp = new ContextualHelp(ContextualHelpType.Url, pipeAndFittingsVideoUrl);
                pulldown.SetContextualHelp(contextHelp);
                // The help object is set on the created pulldown and also on the data it was built
                // from.
                pipeFittingsData.SetContextualHelp(contextHelp);
            }

            // pipe


            foreach (var kvp in utilsNameSpace.config.utPipeAndFittings)
            {
                String key = kvp.Key;
                // Any key containing "ASC" is skipped on 2017 and 2018. Every other entry is added
                // on all versions.
                if(key.Contains("ASC") && (configNameSpace.configCommon.revitYear == "2017" || configNameSpace.configCommon.revitYear == "2018"))
                {
                    // Skip these two commands for revit 2017 and 2018
                    continue;
                   
                }    
                utilsNameSpace.config.ribbonInfo info = kvp.Value;
                // info.pngName is passed in, but addUtility does not use it. The entries get no
                // image of their own.
                addUtility(pulldown, info.shortName, key, info.toolTip, info.pngName);
            }






            // The EMEA pipe pulldown is added on every version and reuses the PipeManager image.
            PulldownButtonData emeaPipes = new PulldownButtonData("EMEAP", "EMEA Pipe\nand fittings");
            PulldownButton emeaPipesButton = panel.AddItem(emeaPipes) as PulldownButton;
            emeaPipesButton.LargeImage =
            emeaPipesButton.Image = ZenbeRel.res.ribbonLargeImage("PipeManager");

            foreach (var kvp in utilsNameSpace.config.utEMEAPipes)
            {
                String key = kvp.Key;
                // The test depends only on the version, not on the key. On 2017, 2018 and 2019
                // every entry is skipped, and the pulldown is added with no items.
                if (configNameSpace.configCommon.revitYear == "2017" || configNameSpace.configCommon.revitYear == "2018" || configNameSpace.configCommon.revitYear == "2019")
                {
                    continue;
                }
                utilsNameSpace.config.ribbonInfo info = kvp.Value;
                addUtility(emeaPipesButton, info.shortName, key, info.toolTip, info.pngName);
            }

        }

        /// <summary>
        /// Finds an item on the underlying Autodesk.Windows ribbon. It matches the tab by Name and
        /// the panel by Source.Title. It returns the result of FindItem for the first matching
        /// panel, even if that result is null, and returns null when no tab or panel matches.
        /// </summary>
        public static Autodesk.Windows.RibbonItem GetButton(string tabName, string panelName, string itemName)
        {
            foreach (RibbonTab tab in ComponentManager.Ribbon.Tabs)
            {
                if (tab.Name == tabName)
                {
                    foreach (var panel in tab.Panels)
                    {
                        if (panel.Source.Title == panelName)
                        {
                            // Builds the internal id string from the tab, panel and item names.
                            // For tab "T", panel "P" and item "k|2" it searches for
                            // "CustomCtrl_%CustomCtrl_%T%P%k|2", looking in nested items as well.
                            return panel.FindItem("CustomCtrl_%CustomCtrl_%" + tabName + "%" + panelName + "%" + itemName, true);
                        }

                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Post-processes the stacked Utilities buttons on the live ribbon. For each key it
        /// rebuilds the item id, makes the item large with no text, and sets both images to the
        /// large ribbon image. Items whose key contains "NoButton" are hidden instead. Keys with no
        /// matching item are passed over.
        /// </summary>
        public static void FixButtons(string tabName, Dictionary<string, utilsNameSpace.config.ribbonInfo> items)
        {

            foreach (RibbonTab tab in ComponentManager.Ribbon.Tabs)
            {
                if (tab.Name == tabName)
                {
                    foreach (Autodesk.Windows.RibbonPanel panel in tab.Panels)
                    {

                        // The panel is matched by Source.Name, which is "Utilities2", not by its
                        // displayed title.
                        if (panel.Source.Name == "Utilities2")
                        {
                            foreach (var kvp in items)
                            {
                                String key = kvp.Key;
                                // key + "|2" reproduces the internal name given to each stacked
                                // button, so the lookup only finds buttons built by
                                // BuildVikingUtiltiesPanel2Row.
                                Autodesk.Windows.RibbonItem item = panel.FindItem("CustomCtrl_%CustomCtrl_%" + tabName + "%" + panel.Source.Name + "%" + key + "|2", true);
                                if (item != null)
                                {
                                    // The image comes from ribbonLargeImage, whereas the buttons
                                    // were built with imageSource, so the enlarged items show the
                                    // large variant.
                                    ImageSource image = ZenbeRel.res.ribbonLargeImage(kvp.Value.pngName);
                                    item.Size = RibbonItemSize.Large;
                                    item.ShowText = false;
                                    setAutodeskWindowsImage(item, "Image", image);
                                    setAutodeskWindowsImage(item, "LargeImage", image);
                                    // A matched "NoButton" item still receives the size and image
                                    // changes, and is then hidden with its text cleared.
                                    if (key.Contains("NoButton"))
                                    {
                                        item.IsVisible = false;
                                        item.Text = "";
                                    }


                                }

                            }
                        }


                    }
                }
            }

        }


        /// <summary>
        /// Sets a public instance property by name through reflection, so it works against whatever
        /// runtime type FindItem returned. Nothing happens when the item or image is null, or when
        /// the property does not exist or has no setter.
        /// </summary>
        private static void setAutodeskWindowsImage(Autodesk.Windows.RibbonItem item, string propertyName, ImageSource image)
        {
            if (item == null || image == null) return;

            // Use reflection to get the property info
            var propertyInfo = item.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public);

            // Check if the property exists and is settable
            if (propertyInfo != null && propertyInfo.CanWrite)
            {
                // Set the image value
                propertyInfo.SetValue(item, image);
            }
        }


        /// <summary>
        /// Describes getting the Autodesk.Windows ribbon item that lies behind a Revit API ribbon
        /// item.
        /// </summary>
        private interface IUIRevitItemConverter
        {
            global::Autodesk.Windows.RibbonItem GetRibbonItem(global::Autodesk.Revit.UI.RibbonItem item);
        }

        /// <summary>
        /// Gets the underlying item by calling a non-public instance method named "getRibbonItem"
        /// on the Revit item's runtime type.
        /// </summary>
        private class InternalMethodUIRevitItemConverter : IUIRevitItemConverter
        {
            public global::Autodesk.Windows.RibbonItem GetRibbonItem(global::Autodesk.Revit.UI.RibbonItem item)
            {
                // The call works only if that method exists on the runtime type. The `as` cast
                // returns null when the result is not an Autodesk.Windows RibbonItem.
                return item
                    .GetType()
                    .GetMethod("getRibbonItem", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(item, null) as global::Autodesk.Windows.RibbonItem;
            }
        }
    }


}
