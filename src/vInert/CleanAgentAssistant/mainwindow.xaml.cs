/*
 * Main application window that hosts the project tabs and a status bar and reacts to project,
 * configuration and data events. The constructor fixes the thread culture, registers the window in
 * appInfo and binds it to the shared systemConfig table. Window_Loaded points each tab frame at
 * its page, checks that a template file exists, chooses between the start panel and the tabs, and
 * wires events. Project open and close notifications then switch the layout and refresh the labels
 * from the static xDesignManagerData.table data. eventsOn is called at the end of loading and
 * after each project change.
 */
using ConvertMetricImperialCAA;
using ControlLib;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DalsaVia;
using BelsaVia;
using ZenbeRel;
using xDesignManagerData;
using configNameSpace;
using System.Windows.Controls.Primitives;

namespace CleanAgentAssistant
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial  class MainWindow : Window
    {
        public bool isDesktop { get; internal set; }
        /// <summary>
        /// Must be null when the window loads, or Window_Loaded throws an exception that carries
        /// this name.
        /// </summary>
        public static string prjOpenFileName { get; set; }
        public MainWindow()
        {

            // Only CurrentCulture is set, not CurrentUICulture, so number and date formatting and
            // parsing on this thread follow en-US whatever the OS settings are.
            System.Globalization.CultureInfo customCulture = System.Globalization.CultureInfo.CreateSpecificCulture("en-US");
           System.Threading.Thread.CurrentThread.CurrentCulture = customCulture;

            InitializeComponent();

            Icon = res.imageSourceIcon("vInert_icon");

            log.info(log.eApp.app, "Starting vInert ");
            // VelriRix_calculationStateChangedEvent returns early while this is null.
            appInfo.CAAMainWindow = this;
            RevitCmdNameSpace.xRevitDM.init();
            // XAML bindings on the window resolve against the shared systemConfig object.
            this.DataContext = xDesignManagerData.table.systemConfig; 

            lbllang.MouseUp += Lbllang_MouseUp;
            lblUnits.MouseUp += LblUnits_MouseUp;

           // localize has an optional string parameter so it can serve as this event's handler.
           res.localizationEvent += localize;

        }

        /// <summary>
        /// eventsOff runs first because eventsOn is called from Window_Loaded and again on every
        /// project change. Removing a handler that is not attached does nothing, so each handler
        /// ends up attached exactly once.
        /// </summary>
        private void eventsOn()
        {
            eventsOff();
            
            xDesignManagerData.Configuration.agentChangedEvent += agentChanged;
            xDesignManagerData.PlantData.changeSelectedContainerEvent += Plant_changeSelectedContainerEvent;
            xDesignManagerData.PlantData.containerQtyValidateFillEvent += Plant_containerQtyValidateFillEvent;
            xDesignManagerData.velriRix.calculationStateChangedEvent += VelriRix_calculationStateChangedEvent;
            BelsaVia.MessageEvent.messageEvent+= MainWindow_messageChangedEvent;

            mnuFile.SubmenuOpened += MnuFile_SubmenuOpened;

            this.KeyDown += MainWindow_KeyDown;


        }



        /// <summary>
        /// Mirrors eventsOn line for line; any handler added there must also be removed here.
        /// </summary>
        private void eventsOff()
        {

            xDesignManagerData.Configuration.agentChangedEvent -= agentChanged;
            xDesignManagerData.PlantData.changeSelectedContainerEvent -= Plant_changeSelectedContainerEvent;
            xDesignManagerData.PlantData.containerQtyValidateFillEvent -= Plant_containerQtyValidateFillEvent;
            xDesignManagerData.velriRix.calculationStateChangedEvent -= VelriRix_calculationStateChangedEvent;
            BelsaVia.MessageEvent.messageEvent -= MainWindow_messageChangedEvent;

            mnuFile.SubmenuOpened -= MnuFile_SubmenuOpened;

            this.KeyDown -= MainWindow_KeyDown;
        }

        /// <summary>
        /// Rebuilds the recent-files entries each time the File menu opens. All five items are
        /// collapsed, then the first min(count, 5) are shown. For example, with 3 stored files
        /// mnuF1 to mnuF3 are shown and mnuF4 and mnuF5 stay collapsed.
        /// </summary>
        private void MnuFile_SubmenuOpened(object sender, RoutedEventArgs e)
        {
          List<string> _files=  LastFilesUsed.get(configCAA.titleCAA + "\\LastUsed");
            List<MenuItem> btns= new List<MenuItem>() {mnuF1,mnuF2,mnuF3,mnuF4,mnuF5 };

            foreach (MenuItem btn in btns)
            {
                btn.Visibility=Visibility.Collapsed;
            }

            for (int i = 0; i < Math.Min(_files.Count,5);i++)
            {
                btns[i].Visibility = Visibility.Visible;
                setMenuItemn(btns[i], _files[i]);   
            }
        }

        /// <summary>
        /// The header shows only the file name, while the ToolTip keeps the full path that
        /// mnuFile_Click reads back.
        /// </summary>
        private void setMenuItemn(MenuItem btn, string v)
        {
            FileInfo f = new FileInfo(v);
            btn.Header = f.Name;
            btn.ToolTip= v;
           
        }

        private void mnuFile_Click(object sender, RoutedEventArgs e)
        {
            
            // The path comes from the ToolTip set in setMenuItemn, so the two methods must stay in
            // step.
            string filename = (string)((MenuItem)sender).ToolTip;

            CleanAgentAssistant.helpers.fileManager.openProject(true,filename);
        }

        private void LblUnits_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Flips the mass system: 0 becomes 1, and any other value becomes 0.
            xDesignManagerData.table.config.massSystem = xDesignManagerData.table.config.massSystem == 0 ? 1 : 0;
        }

        private void Lbllang_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Creates one ProgramConfiguration window the first time and reuses it on later
            // clicks; Window_Closing closes it.
            if (MenuBar.programConfigurationWindow == null)
            {
                MenuBar.programConfigurationWindow = new windows.ProgramConfiguration();

            }

            MenuBar.programConfigurationWindow.Show();

            MenuBar.programConfigurationWindow.Activate();
        }

        private void Plant_containerQtyValidateFillEvent()
        {
            lblRequestedContainers.Text = table.plant.FlaschenAnzahl.ToString();
        }

        private void VelriRix_calculationStateChangedEvent()
        {
           

            if (appInfo.CAAMainWindow == null)return;
            lblCalcState.Text = xDesignManagerData.table.velriRix.CalculationState.ToString();
        }

        private void Plant_changeSelectedContainerEvent()
        {
            lblContainerVal.Text = table.plant.FlaschenArtikelnummer.ToString();
        }

        /// <summary>
        /// The agent argument is not read; the data comes from currentAgentInfo, so
        /// FileManager_projectChangedEvent passes 0. An empty URL hides its hyperlink with Hidden,
        /// which keeps its layout space.
        /// </summary>
        private void agentChanged(long agent)
        {
            lblAgent.Text = xDesignManagerData.table.systemConfig.currentAgentInfo.LongDesc;

            hypProductPage.Visibility = xDesignManagerData.table.systemConfig.currentAgentInfo.ProductURL == "" ? Visibility.Hidden : Visibility.Visible;
            hypDesignManual.Visibility = xDesignManagerData.table.systemConfig.currentAgentInfo.DesignManualUrl == "" ? Visibility.Hidden : Visibility.Visible;
            hypDesignManualMore.Visibility = xDesignManagerData.table.systemConfig.currentAgentInfo.DesignManualMoreUrl == "" ? Visibility.Hidden : Visibility.Visible;

            lblProductPage.Text = xDesignManagerData.table.systemConfig.currentAgentInfo.ProductURLText;
            lblDesignManual.Text = xDesignManagerData.table.systemConfig.currentAgentInfo.DesignManualUrlText;
            lblDesignManualMore.Text = xDesignManagerData.table.systemConfig.currentAgentInfo.DesignManualMoreUrlText;

        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            DalsaVia.appInfo.CAAMainWindow = this;
            localize();

            MenuBar.setEvents(this);
           
            CleanAgentAssistant.helpers.tabManager.eventsOn();

            CleanAgentAssistant.helpers.IconToolBar.Init();

          

            // Each frame loads its page from a path relative to the application.
            page1.Source = new System.Uri("tabs/Tab01 Project.xaml", UriKind.Relative);
            page2.Source = new System.Uri("tabs/Tab02 RoomVolume.xaml", UriKind.Relative);         
            page3.Source = new System.Uri("tabs/Tab03 Containers.xaml", UriKind.Relative);
            page4.Source = new System.Uri("tabs/Tab04 Pipe.xaml", UriKind.Relative);
            page5.Source = new System.Uri("tabs/Tab05 Zones.xaml", UriKind.Relative);
            page6.Source = new System.Uri("tabs/Tab06 Nozzles.xaml", UriKind.Relative);
            page10.Source = new System.Uri("tabs/Tab10 Vent.xaml", UriKind.Relative);
            page20.Source = new System.Uri("tabs/Tab20 ResidualOxygen.xaml", UriKind.Relative);
            frameStartPage.Source = new System.Uri("frames/startPage/StartPage.xaml", UriKind.Relative);


            // The path is built by plain concatenation, so the templates folder string must end
            // with a separator.
            if (!System.IO.File.Exists(configCAA.vikingDesignManagerTemplates + "empty1230V2.mxdm"))
            {
                log.fatal(log.eApp.app, "A template file is missing." + configCAA.vikingDesignManagerTemplates + "empty1230V2.mxdm", false);
                log.fatal(log.eApp.app, "A template file is missing. You need to reinstall !", true);
                // Shuts down with exit code 10; the return stops the rest of the loading from
                // running.
                System.Windows.Application.Current.Shutdown(10);
                return;
            }

            if (prjOpenFileName != null)
            {
                throw new Exception("prjOpenFileName=" + prjOpenFileName);
            }
            else
            {
                // With off set to false, the layout follows whether a project is already open.
                showTabsLayout(false);
                
                
                
            }

            // These two handlers are added here only once, and eventsOff does not remove them.
            helpers.fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            xDesignManagerData.ConfigData.configChangedEvent += ConfigData_configChangedEvent;

            cmbTests.SelectionChanged += CmbTests_SelectionChanged;

            if ((xDesignManagerData.table.velriRix != null))
            {
                lblProject.Text = table.velriRix.ProjectName;
            }

            if (appInfo.isDesktop)
            {
                if (Environment.GetCommandLineArgs().Length > 1)
                {
                    // Tests are queued at ApplicationIdle so they start after the window has
                    // finished loading.
                    this.Dispatcher.BeginInvoke(new System.Action(() => {  CAA2.Testing.Tests.run(""); }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                }
            }

           
            
            setCmbTests();
           
            mainTabControl.SelectedIndex = 0;

            if ((xDesignManagerData.table.velriRix != null))
            {
                lblProject.Text = table.velriRix.ProjectName;
            }
            localize();

            // Data and menu events are wired last, after the labels and layout are set up.
            eventsOn();
        }

        private void ConfigData_configChangedEvent(string actionName, long id)
        {
            localize();
        }

        private void CmbTests_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Runs the test named by the selected value.
            CAA2.Testing.Tests.run((string)cmbTests.SelectedValue);
        }

        private void setCmbTests()
        {
            // The tests combo box is always collapsed here, so its selection handler is reached
            // only if something else shows it.
            cmbTests.Visibility = Visibility.Collapsed;




        }

        /// <summary>
        /// off set to true forces the closed-project layout. Otherwise the tabs, agent label,
        /// hyperlinks and toolbar are shown only when a project is open, and the start panel is
        /// shown in the opposite case. The status message is cleared either way.
        /// </summary>
        private void showTabsLayout(bool off=false)
        {
            bool onoff = !helpers.fileManager.isNotOpened ;
            if (off) onoff = false;

            tabControlFrame.Visibility = onoff? Visibility.Visible : Visibility.Collapsed;
            spStart.Visibility = onoff? Visibility.Collapsed: Visibility.Visible;

            

            lblAgent.Visibility = onoff ? Visibility.Visible : Visibility.Collapsed;

            lblMessage.Text = "";

            hypProductPage .Visibility= onoff ? Visibility.Visible : Visibility.Collapsed;
            hypDesignManual .Visibility= onoff ? Visibility.Visible : Visibility.Collapsed;
            hypDesignManualMore .Visibility= onoff ? Visibility.Visible : Visibility.Collapsed;

            iconToolBar.Visibility = onoff? Visibility.Visible : Visibility.Collapsed;


        }

        /// <summary>
        /// A "close" action hides the tabs and returns before touching velriRix. Any other action
        /// shows the tabs, selects the first tab and refreshes the labels. It then clears rollback,
        /// re-initialises unit conversion and re-wires the events.
        /// </summary>
        private void FileManager_projectChangedEvent(string action, bool bInitial)
        {
            setVisibility();

            if (action == "close")
            {
                
                showTabsLayout(true);
                return;
            }
            else
            {
                showTabsLayout( false);

            }

            mainTabControl.SelectedIndex = 0;

            // This runs outside the try block, so a null velriRix here throws out of the handler.
            lblProject.Text = table.velriRix.ProjectName;

            try
            {
                helpers.tabManager.initialize();
                agentChanged(0);
                Plant_changeSelectedContainerEvent();
                VelriRix_calculationStateChangedEvent();
              

                setCmbTests();

                rollback.Clear();

                // Conversion precision comes from the project's decimal places for feet, cubic
                // feet and pounds.
                convertMetricImperialCAA.init(table.config.decimalPts_ft, table.config.decimalPts_ft3, table.config.decimalPts_lb);

                eventsOn();

            }

            catch (Exception ex)
            {
                // The error is logged as fatal and not rethrown, so later steps in the try block
                // are skipped.
                log.fatal(log.eApp.app, "project changed event error:" + ex.Message, true);


            }


        }


        /// <summary>
        /// Refreshes the title, menu texts, tab texts, culture label and units label, then
        /// reapplies visibility. It runs on localization events, configuration changes and twice
        /// during loading.
        /// </summary>
        public void localize(string name="")
        {
            Title = configCAA.titleCAA;

            MenuBar.localize();
            
            helpers.tabManager.localize();
            
            lbllang.Text = res.getCulture();
            lblUnits.Text = convertMetricImperialCAA.isMetric ? res.Str("Metric") : res.Str("Imperial");
            
            setVisibility();
        }

        private void setVisibility()
        {
            // These three status labels are always collapsed, even though their event handlers
            // keep updating their text.
            lblContainerVal.Visibility =
            lblRequestedContainers.Visibility =
            lblCalcState.Visibility =
                    Visibility.Collapsed;

            // The units and language labels show only when a project is open and one of the two
            // machine checks is true.
            lblUnits.Visibility = lbllang.Visibility = (helpers.fileManager.projectIsOpen &&(configCommon.isDordevanMachine || configCommon.isRalvedorMachine)) ?
                Visibility.Visible : Visibility.Collapsed;

        }




        private void DesignManual_Click(object sender, RoutedEventArgs e)
        {
            goToUrl.go(xDesignManagerData.table.systemConfig.currentAgentInfo.DesignManualUrl);
        }
        private void ProductPage_Click(object sender, RoutedEventArgs e)
        {
            goToUrl.go(xDesignManagerData.table.systemConfig.currentAgentInfo.ProductURL);
        }



        /// <summary>
        /// Outside desktop mode the window closes without prompting. A result of 1 from
        /// fileManager.close cancels closing. Otherwise the wizard and configuration windows are
        /// closed with it.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (appInfo.isDesktop == false) return;
            if (helpers.fileManager.close(true) == 1)
            {
                e.Cancel = true;
                return;
            }

            if (appInfo.CAAWizardWindow != null) appInfo.CAAWizardWindow.Close();

            if (MenuBar.programConfigurationWindow != null) MenuBar.programConfigurationWindow.Close();




        }

        private void MainWindow_messageChangedEvent(string newMessage, int level = 0)
        {



            // Level 2 shows dark red, level 1 dark goldenrod, and any other level black.
            if (level == 2) lblMessage.Foreground = System.Windows.Media.Brushes.DarkRed;
            else if (level == 1) lblMessage.Foreground = System.Windows.Media.Brushes.DarkGoldenrod;
            else lblMessage.Foreground = System.Windows.Media.Brushes.Black;

            lblMessage.Text = newMessage;

        }


        private void MainWindow_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Shift+F12, with either Shift key, opens the Developer dialog, which is modal.
            if (e.Key == Key.F12)
            {
                if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                {


                    vInert.Dialogs.Developer auv = new vInert.Dialogs.Developer();
                    auv.ShowDialog();


                }
            }
        }

        private void DesignManualMore_Click(object sender, RoutedEventArgs e)
        {
            // The link comes from Configuration.dmOxeoMore, while agentChanged sets this
            // hyperlink's visibility from currentAgentInfo.DesignManualMoreUrl.
            goToUrl.go(Configuration.dmOxeoMore);
            


        }
    }
}
