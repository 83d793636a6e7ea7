/*
 * Main application window that connects file drops, the recent-files menu, tab changes and
 * keyboard shortcuts to the project file manager and the tab and undo manager. Window_Loaded sets
 * the source of each tab page. It then shows either the start panel or the tab layout, depending
 * on whether a project is open, and ends by calling eventsOn. eventsOn always calls eventsOff
 * first, so running it again after every project change leaves each handler attached once. The
 * status bar shows the project name and path, a CSR mode tag, a network flag, and messages from
 * MessageEvent, whose level picks a colour or clears the text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.JavaScript;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DalsaVia;
using BelsaVia;
using VikingControls;
using ZenbeRel;
using vList.helpers;
using vList.Tables;
using vListData;
using vListData.UtilityFunctions;
using vListReports;
using WinForms = System.Windows.Forms;

using configNameSpace;

namespace vList
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        static MainWindow()
        {
        }
        /// <summary>
        /// Maps the selected tab's name to a table name. The name is lowercased, so a tab named
        /// "TabISPDrop" becomes "tabispdrop" and matches the ISP drop table. "weld" is tested
        /// first, and any other tab, including ones that are not line tables, falls through to the
        /// thread lines table. The tab control is reached through appInfo.CAAMainWindow, so this
        /// only works after the constructor has run.
        /// </summary>
        public static string TabTableName()
        {
            string name = ((TabItem)appInfo.CAAMainWindow.mainTabControl.SelectedItem).Name;
            name = name.ToLower();
            if (name.Contains("weld"))
            {
                return table.weldLines.TableName;
            }
            else if (name.Contains("ispdrop"))
            {
                return table.ispDropLines.TableName;
            }
            else return table.threadLines.TableName;
        }
        public bool isDesktop { get; internal set; }
        public static string? prjOpenFileName { get; set; } = null;
        /// <summary>
        /// Registers this instance as appInfo.CAAMainWindow so that static code such as
        /// TabTableName can reach the tab control, and hooks localize to res.localizationEvent so a
        /// language change re-labels the window.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            Icon = res.imageSourceIcon("vList_icon");
            log.info(log.eApp.vList, "Starting vList");
            appInfo.CAAMainWindow = this;
            res.localizationEvent += localize;
        }
        private void eventsOn()
        {
            eventsOff();
            MessageEvent.messageEvent += MainWindow_messageChangedEvent;
            mnuFile.SubmenuOpened += MnuFile_SubmenuOpened;
            mainTabControl.SelectionChanged += MainTabControl_SelectionChanged;
            KeyDown += MainWindow_KeyDown;

            // IMPORTATION

            this.AllowDrop = true;
            this.DragEnter += MainWindow_DragEnter;
            this.Drop += MainWindow_Drop;

            // PROJECT CHANGED
            vList.helpers.fileManager.projectChangedEvent += fileManager_projectChangedEvent;

        }

        /// <summary>
        /// When several files are dropped, every one must end in .pdf (any case) or nothing is
        /// imported. A single file is passed to openProject with no extension check.
        /// </summary>
        private void MainWindow_Drop(object sender, DragEventArgs e)
        {
            string[]? files = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (files == null || files.Length == 0) return;

            // MULTIPLE FILES -> combine only AutoSprink PDFs
            if (files.Length > 1)
            {
                // Check that ALL dropped files are PDFs
                bool allPdf = files.All(f =>
                    f.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase));

                if (!allPdf)
                {
                    MsgBox.Show(
                        "Only AutoSprink PDF files can be combined.\n" +
                        "Please drop PDF files only.",
                        WinForms.MessageBoxButtons.OK,
                        WinForms.MessageBoxIcon.Warning);
                    return;
                }

                // Launch combined import dialog
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    fileManager.importMultiplePdfs(files);
                }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);

                return;
            }

            // SINGLE FILE -> normal open
            string dropped = files[0];

            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                fileManager.openProject(true, dropped);
            }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }
    


        /// <summary>
        /// Accepts every drag as a copy; the filtering happens in MainWindow_Drop.
        /// </summary>
        private void MainWindow_DragEnter(object sender, DragEventArgs e)
        {
            e.Effects = DragDropEffects.Copy;
        }

        /// <summary>
        /// Besides detaching the handlers, this turns AllowDrop off, so the window refuses drops
        /// until eventsOn runs again.
        /// </summary>
        private void eventsOff()
        {
            MessageEvent.messageEvent -= MainWindow_messageChangedEvent;
            mnuFile.SubmenuOpened -= MnuFile_SubmenuOpened;
            mainTabControl.SelectionChanged -= MainTabControl_SelectionChanged;
            KeyDown -= MainWindow_KeyDown;

            // IMPORTATION
            this.AllowDrop = false;
            this.DragEnter -= MainWindow_DragEnter;
            this.Drop -= MainWindow_Drop;

            // PROJECT CHANGED
            vList.helpers.fileManager.projectChangedEvent -= fileManager_projectChangedEvent;
        }

        private void MainTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Passes the new tab's name to the manager; level -2 then clears the status message
            // unconditionally.
            UtilityFunctions.manager.setCurrentTab(((TabItem)((TabControl)sender).SelectedItem).Name);
            MessageEvent.Send("", -2); // clear all messages
        }

        /// <summary>
        /// Fills the five fixed recent-file menu items from the stored list under the title's
        /// "LastUsed" key.
        /// </summary>
        private void MnuFile_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            List<String>? lstFiles = BelsaVia.LastFilesUsed.get(configNameSpace.config_vList.title + '\\' + "LastUsed");
            List<MenuItem> lstMItems = new List<MenuItem>() { mnuF1, mnuF2, mnuF3, mnuF4, mnuF5 };
            // All five items are collapsed first so entries left from a longer earlier list
            // disappear. For example, with three stored files, mnuF1 to mnuF3 are shown and mnuF4
            // and mnuF5 stay hidden.
            foreach (MenuItem mi in lstMItems)
            {
                mi.Visibility = Visibility.Collapsed;
            }
            for (int ix = 0; ix < Math.Min(lstFiles.Count, 5); ix++)
            {
                lstMItems[ix].Visibility = Visibility.Visible;
                setMenuItemn(lstMItems[ix], lstFiles[ix]);
            }
        }
        /// <summary>
        /// The header shows only the file name, while the full path is kept in ToolTip, where
        /// mnuFile_Click reads it back to open the project.
        /// </summary>
        private void setMenuItemn(MenuItem btn, string v)
        {
            FileInfo fi = new FileInfo(v);
            btn.Header = fi.Name;
            btn.ToolTip = v;
        }
        private void mnuFile_Click(object sender, RoutedEventArgs e)
        {
            string sFile = (string)((FrameworkElement)sender).ToolTip;
            vList.helpers.fileManager.openProject(true, sFile);
        }
        /// <summary>
        /// Startup order matters here: localization and the menu, tab and toolbar wiring come
        /// first, then the page sources, then the start page and layout, and last eventsOn, which
        /// turns on drag-and-drop and the input handlers.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            appInfo.CAAMainWindow = this;

            #region localize
            localize();
            #endregion localize
            MenuBar.setEvents(this);
            vList.helpers.tabManager.eventsOn();
            vList.helpers.IconToolBar.Init();

            #region setup tabs

            page1.Source = new Uri("tabs/Tab01 Project.xaml", UriKind.Relative);
            page2.Source = new Uri("tabs/Tab02 Weld.xaml", UriKind.Relative);
            page3.Source = new Uri("tabs/Tab03 Thread.xaml", UriKind.Relative);
            page33.Source = new Uri("tabs/Tab11 ISPDrop.xaml", UriKind.Relative);
            page4.Source = new Uri("tabs/Tab04 Hangers.xaml", UriKind.Relative);
            page6.Source = new Uri("tabs/Tab06 Loose.xaml", UriKind.Relative);
            page7.Source = new Uri("tabs/Tab07 Fabrication.xaml", UriKind.Relative);
            page8.Source = new Uri("tabs/Tab08 Messages.xaml", UriKind.Relative);
            tabBulkEdit.Visibility = Visibility.Collapsed;
            page10.Source = new Uri("tabs/Tab10 Stops.xaml", UriKind.Relative);
            #endregion setup tabs

            #region do one-time setup

            frameStartPage.Source = new Uri("frames/startPage/StartPage.xaml", UriKind.Relative);
            if (prjOpenFileName != null)
            {
                throw new Exception("prjOpenFileName=" + prjOpenFileName);
            }
            else
            {
                showTabsLayout();
            }
            #endregion do one-time setup
            // The configuration change subscription is made only here; eventsOn and eventsOff do
            // not touch it.
            vList.helpers.fileManager.projectChangedEvent += fileManager_projectChangedEvent;
            vListData.ConfigData.configChangedEvent += Config_configChangedEvent;
            #region show project name and path in lower left corner
            if (table.project != null)
            {
                lblProject.Text = table.project.ProjectFileName;
                lblProject.ToolTip = table.project.ProjectFilePath;
            }
            #endregion show project name and path in lower left corner
            // Any command-line argument runs the test suite. Dispatcher.Invoke blocks until the
            // tests have run, before the first tab is selected.
            if (System.Environment.GetCommandLineArgs().Length > 1)
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    JALTATOR.Testing.Tests.run("");
                }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            }
            mainTabControl.SelectedIndex = 0;

            localize();

            eventsOn();
        }

        /// <summary>
        /// Only the "MassSystem" action re-localizes; the id is not used.
        /// </summary>
        private void Config_configChangedEvent(string actionName, string id)
        {
            if (actionName == "MassSystem")
            {
                localize();
            }
        }

        /// <summary>
        /// The tab layout is shown when a project is open and off is false. In that case the tab
        /// frame and icon toolbar are visible and the start panel is hidden; otherwise the reverse.
        /// The status message is cleared in both cases.
        /// </summary>
        private void showTabsLayout(bool off = false)
        {
            bool b = !fileManager.isNotOpened;
            if (off) { b = false; }
            tabControlFrame.Visibility = b ? Visibility.Visible : Visibility.Collapsed;
            spStart.Visibility = b ? Visibility.Collapsed : Visibility.Visible;
            lblMessage.Text = "";
            iconToolBar.Visibility = b ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// A "close" action clears the project label and forces the start layout. Every other
        /// action reads table.project, so it expects a loaded project. It then reinitializes the
        /// tabs, shows the remote label for network files, and re-attaches the handlers. Any
        /// exception in that last part is logged as fatal instead of propagating.
        /// </summary>
        private void fileManager_projectChangedEvent(string action, bool bInitial)
        {
            setVisibility();
            lblRemote.Visibility = Visibility.Collapsed;
            // After a close, table.project is not read, and the project label is cleared.
            if (action == "close")
            { 
                lblProject.Text = "";
                lblProject.ToolTip = null;
                showTabsLayout(true);
                return;
            }
            showTabsLayout();
            // Every open or change returns the user to the first tab.
            mainTabControl.SelectedIndex = 0;
            #region show project name and path in lower left corner
            lblProject.Text = table.project.ProjectFileName;
            lblProject.ToolTip = table.project.ProjectFilePath;
            #endregion show project name and path in lower left corner
            try
            {
                tabManager.initialize();
                if (action != "close")
                {
                    lblRemote.Visibility = fileManager.isNetworkFile ? Visibility.Visible : Visibility.Collapsed;
                }
                eventsOn();
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vList, "project changed event error:" + ex.Message, true);
            }
        }
        /// <summary>
        /// Called from the constructor's localization event, on load, and when the mass system
        /// setting changes. It refreshes the title, menu, tabs and mode label together.
        /// </summary>
        public void localize(string name = "")
        {
            this.Title = configNameSpace.config_vList.title;
            MenuBar.localize();
            tabManager.localize();
            setVisibility();
        }
        /// <summary>
        /// The mode label reads "CSR / Central" when both CSR flags are set and "CSR" when only CSR
        /// mode is on; otherwise it is empty but still visible.
        /// </summary>
        private void setVisibility()
        {
            if (configNameSpace.config_vList.isCSRMode)
            {
                if (configNameSpace.config_vList.isCSRCentralMode)
                {
                    lblMode.Text = "CSR / Central";
                }
                else
                {
                    lblMode.Text = "CSR";
                }
            }
            else
            {
                lblMode.Text = "";
            }
            lblMode.Visibility = Visibility.Visible;
        }
        /// <summary>
        /// On desktop, fileManager.close returning 1 cancels the window close, leaving the app
        /// open. Otherwise the close goes ahead, with rv treated as 0 when not on desktop, and each
        /// auxiliary window that exists is closed.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            int rv = (appInfo.isDesktop ? fileManager.close(true, false) : 0);
            if (rv == 1)
            {
                e.Cancel = true;
                return;
            }
            appInfo.programConfigurationWindow?.Close();
            appInfo.mapManagerWindow?.Close();
            appInfo.locationManagerWindow?.Close();
            appInfo.componentManagerWindow?.Close();
            appInfo.cynotorCatalogWebWindow?.Close();
        }
        /// <summary>
        /// A negative level clears instead of setting the message. Level -2 always blanks the text.
        /// Level -1 clears only when it names the message currently shown, or when the text is
        /// already empty. So if "Saved" is on screen, a -1 for "Loading" leaves "Saved" in place.
        /// </summary>
        private void MainWindow_messageChangedEvent(string newMessage, int level = 0)
        {
            if (level < 0) //special case used to reset message
            {
                if (level == -2) // reset and blank out whole message
                {
                    lblMessage.Text = ""; // this is the message
                }
                else // -1
                {
                    if (newMessage == lblMessage.Text || lblMessage.Text == "")
                    {
                        lblMessage.Text = ""; // this is the message
                    }
                }
                return;
            }
            // Level 2 is shown in dark red, 1 in dark goldenrod, and any other level in black.
            if (level == 2) lblMessage.Foreground = System.Windows.Media.Brushes.DarkRed;
            else if (level == 1) lblMessage.Foreground = System.Windows.Media.Brushes.DarkGoldenrod;
            else lblMessage.Foreground = System.Windows.Media.Brushes.Black;

            lblMessage.Text = newMessage; // this is the message
        }

        /// <summary>
        /// The component manager window is created only once, so dr only matters on the first call.
        /// Later calls reuse and re-show the existing window. A tracking record with "D" for
        /// desktop or "R" otherwise is created on every call.
        /// </summary>
        public void launchComponentManager(System.Data.DataRow dr)
        {
            if (appInfo.componentManagerWindow == null) appInfo.componentManagerWindow = new ComponentManager.ComponentMgr(dr, vListData.DataSetCreator.eDataSetType.Generic, false);
            BelsaVia.Network.Tracking trk = new BelsaVia.Network.Tracking(configNameSpace.config_vList.trackingId, appInfo.isDesktop ? "D" : "R", "ComMgr", "", appInfo.rt.getProjectPath());
            appInfo.componentManagerWindow.Owner = appInfo.CAAMainWindow;
            appInfo.componentManagerWindow.Show();
        }

        private void MainWindow_KeyDown(object sender, KeyEventArgs e)
        {
            // Shift+F12 opens the developer dialog modally; F12 alone does nothing.
            if (e.Key.Equals(Key.F12)) // show info
            {
                if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                {
                    vList.Dialogs.Developer d = new Dialogs.Developer();
                    d.ShowDialog();
                }
            }
            // Ctrl+Z is routed to undo and Ctrl+Y to redo, the usual convention;
            // both act on the selected tab by name.
            if (e.Key.Equals(Key.Z)) // Edit/Undo
            {
                if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                {
                    string myTab = ((TabItem)mainTabControl.SelectedItem).Name; //!! tab thang sort of table
                    manager.undo(myTab);
                }
            }
            if (e.Key.Equals(Key.Y)) // Edit/Redo
            {
                if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                {
                    string myTab = ((TabItem)mainTabControl.SelectedItem).Name; //!! tab thang sort of table
                    manager.redo(myTab);
                }
            }
        }
    }
}
