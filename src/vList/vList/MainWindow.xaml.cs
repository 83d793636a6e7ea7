/*
 * Hosts the main window: it wires menus, tabs, drag-and-drop, keyboard shortcuts and status
 * messages to the file manager and tab manager. Window_Loaded loads each tab page, then calls
 * eventsOn last; each project change runs FileManager_projectChangedEvent, which re-initializes
 * the tabs and calls eventsOn again. Because eventsOn always calls eventsOff first, repeated calls
 * leave one subscription per handler instead of stacking duplicates. The window registers itself
 * in DalsaVia.appInfo.CAAMainWindow, which lets static code such as TabTableName reach the
 * selected tab.
 */
using ControlLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using BelsaVia;
using ZenbeRel;
using vList.ComponentManager;
using vList.helpers;
using vListData;

namespace vList
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : System.Windows.Window
    {
        public bool isDesktop { get; internal set; }
        /// <summary>
        /// passes filename in first instantiation arg
        /// </summary>
        public static String prjOpenFileName { get; set; }

        public static String TabTableName()
        {
            // Maps the selected tab's Name, lowercased, to a data table name. "weld" is checked
            // before "ispdrop", so a tab named "tabWeld" gives weldLines. Any tab matching
            // neither, such as the project tab, falls through to threadLines.
            String tabName = ((FrameworkElement)DalsaVia.appInfo.CAAMainWindow.mainTabControl.SelectedItem).Name;
            tabName = tabName.ToLower();
            if (tabName.Contains("weld"))
            {
                return vListData.table.weldLines.TableName;
            }
            if (tabName.Contains("ispdrop"))
            {
                return vListData.table.ispDropLines.TableName;
            }
            return vListData.table.threadLines.TableName;
        }

        public MainWindow()
        {
            InitializeComponent();
            Icon = ZenbeRel.res.imageSourceIcon("vList_icon");
            log.info(log.eApp.vList, "Starting vList");
            // Set here as well as in Window_Loaded, so static helpers can find this window before
            // it has loaded.
            DalsaVia.appInfo.CAAMainWindow = this;
            // localize has a defaulted string parameter, so it can serve as the localization
            // delegate and also be called with no arguments.
            ZenbeRel.res.localizationEvent += new ZenbeRel.res.localizationEventDelegate(localize);
        }

        private void eventsOn()
        {
            // Removing first keeps handlers from doubling, since eventsOn runs on load and again
            // on every project change.
            eventsOff();
            MessageEvent.messageEvent += MainWindow_messageChangedEvent;
            mnuFile.SubmenuOpened += MnuFile_SubmenuOpened;
            mainTabControl.SelectionChanged += MainTabControl_SelectionChanged;
            KeyDown += MainWindow_KeyDown;
            AllowDrop = true;
            DragEnter += MainWindow_DragEnter;
            Drop += MainWindow_Drop;
            fileManager.projectChangedEvent += new fileManager.projectChangedDelegate(FileManager_projectChangedEvent);

        }

        private void MainWindow_Drop(object sender, DragEventArgs e)
        {
            string[] files = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (files == null || files.Length == 0) return;

            // Several dropped files are accepted only if every one ends in ".pdf", ignoring case;
            // one non-PDF rejects the whole drop.
            if (files.Length > 1)
            {
                if (!files.All(f => f.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)))
                {
                    MsgBox.Show("Only AutoSprink PDF files can be combined.\nPlease drop PDF files only.", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                    return;
                }
                // BeginInvoke queues the import, so the drop handler returns and the drag
                // operation ends before the import starts.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    helpers.fileManager.importMultiplePdfs(files);
                }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                return;
            }

            // A single file of any extension goes to openProject; no PDF check applies here.
            string dropped = files[0];

            Dispatcher.BeginInvoke(new Action(() =>
            {
                helpers.fileManager.openProject(true, dropped);
            }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }
        private void MainWindow_DragEnter(object sender, DragEventArgs e) => e.Effects = DragDropEffects.Copy;
        private void eventsOff()
        {
            MessageEvent.messageEvent -= MainWindow_messageChangedEvent;
            mnuFile.SubmenuOpened -= MnuFile_SubmenuOpened;
            mainTabControl.SelectionChanged -= MainTabControl_SelectionChanged;
            KeyDown -= MainWindow_KeyDown;
            AllowDrop = false;
            DragEnter -= MainWindow_DragEnter;
            Drop -= MainWindow_Drop;
            helpers.fileManager.projectChangedEvent -= new fileManager.projectChangedDelegate(FileManager_projectChangedEvent);
        }

        private void MainTabControl_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            UtilityFunctions.manager.setCurrentTab(((FrameworkElement)((Selector)sender).SelectedItem).Name);
            // Level -2 makes MainWindow_messageChangedEvent clear the status text unconditionally,
            // so a message from the previous tab is not left showing.
            MessageEvent.Send("", -2);
        }

        private void MnuFile_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            // Shows up to five recent files. All five items are collapsed first so entries from a
            // longer earlier list disappear; with three files, mnuF1 to mnuF3 show and mnuF4 and
            // mnuF5 stay collapsed.
            List<String> lastUsedFiles = LastFilesUsed.get(configNameSpace.config_vList.title + "\\LastUsed");
            List<System.Windows.Controls.MenuItem> btnList = new List<System.Windows.Controls.MenuItem>()
            {mnuF1,mnuF2,mnuF3,mnuF4,mnuF5};
            foreach (System.Windows.Controls.MenuItem btn in btnList)
            {
                btn.Visibility = Visibility.Collapsed;
            }
            for (int i = 0; i < Math.Min(lastUsedFiles.Count, 5); i++)
            {
                btnList[i].Visibility = Visibility.Visible;
                setMenuItemn(btnList[i], lastUsedFiles[i]);
            }
        }

        private void setMenuItemn(System.Windows.Controls.MenuItem btn, String v)
        {
            // FileInfo is used only to split off the file name for the header. The full path goes
            // into ToolTip, which mnuFile_Click reads back as the file to open, so the tooltip
            // must keep holding the path.
            System.IO.FileInfo fi = new System.IO.FileInfo(v);
            btn.Header = fi.Name;
            btn.ToolTip = v;
        }

        private void mnuFile_Click(object sender, RoutedEventArgs e)
        {
            String fname = (String)((FrameworkElement)sender).ToolTip;
            vList.helpers.fileManager.openProject(true, fname);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            DalsaVia.appInfo.CAAMainWindow = this;
            localize();
            MenuBar.setEvents(this);
            helpers.tabManager.eventsOn();
            helpers.IconToolBar.Init();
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
            frameStartPage.Source = new Uri("frames/startPage/StartPage.xaml", UriKind.Relative);
            if (prjOpenFileName != null)
            {
                throw new Exception("prjOpenFileName=" + prjOpenFileName);
            }
            // The start panel or the tab frame is chosen from whether a project is already open.
            showTabsLayout();
            fileManager.projectChangedEvent += new fileManager.projectChangedDelegate(FileManager_projectChangedEvent);
            ConfigData.configChangedEvent += new ConfigData.configChangedEventDelegate(Config_configChangedEvent);
            // Fills the project label only if a project was already loaded before the window
            // appeared; otherwise the label is set by the project-changed handler.
            if (table.project != null)
            {
                lblProject.Text = table.project.ProjectFileName;
                lblProject.ToolTip = table.project.ProjectFilePath;
            }

            // A command-line argument is handed to the test run, which starts only a test its key
            // names; any other argument, such as the project file that App opens, does nothing there.
            if (Environment.GetCommandLineArgs().Length > 1)
            {
                Dispatcher.Invoke(() =>
                {
                    JALTATOR.Testing.Tests.run("");
                }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            }
            // The SelectedIndex change happens before eventsOn attaches
            // MainTabControl_SelectionChanged, so it does not reach setCurrentTab or clear the
            // message.
            mainTabControl.SelectedIndex = 0;
            localize();
            eventsOn();
        }

        private void Config_configChangedEvent(string actionName, string id)
        {
            if (actionName == "MassSystem")
            {
                localize();
            }
        }
        /// <summary>
        /// Tab frame and toolbar are shown together and the start panel hidden, or the reverse.
        /// Passing off = true forces the start panel even while a project is open. The status text
        /// is cleared either way.
        /// </summary>
        private void showTabsLayout(bool off = false)
        {
            Boolean showTabContent = !helpers.fileManager.isNotOpened;
            if (off) { showTabContent = false; };
            tabControlFrame.Visibility = showTabContent ? Visibility.Visible : Visibility.Collapsed;
            spStart.Visibility = showTabContent ? Visibility.Collapsed : Visibility.Visible;
            lblMessage.Text = "";
            iconToolBar.Visibility = showTabContent ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// On "close" the labels are cleared and the start panel is shown, and the method returns
        /// before tabManager.initialize. Any other action reads table.project, so it expects a
        /// loaded project.
        /// </summary>
        private void  FileManager_projectChangedEvent(string action, bool bInitial)
        {
            setVisibility();
            // Hidden first so the remote marker is shown only when fileManager reports a network
            // file.
            lblRemote.Visibility = Visibility.Collapsed;
            if (action == "close")
            {
                lblProject.Text = "";
                lblProject.ToolTip = null;
                showTabsLayout(true);
                return;
            }
            showTabsLayout();
            mainTabControl.SelectedIndex = 0;
            lblProject.Text = table.project.ProjectFileName;
            lblProject.ToolTip = table.project.ProjectFilePath;
            // Failures from tab initialization or re-subscribing are logged as fatal and not
            // rethrown, so the window stays open with the new project name already shown.
            try
            {
                helpers.tabManager.initialize();

                if (action != "close")
                {
                    lblRemote.Visibility = fileManager.isNetworkFile ? Visibility.Visible : Visibility.Collapsed;
                }
                eventsOn();
            }
            catch (Exception e)
            {
                log.fatal(log.eApp.vList, "project changed event error:" + e.Message, true);
            }
        }
        public void localize(string name = "")
        {
            Title = configNameSpace.config_vList.title;
            MenuBar.localize();
            helpers.tabManager.localize();
            setVisibility();
        }

        private void setVisibility()
        {
            // Both flags give "CSR / Central" and CSR alone gives "CSR"; otherwise the label stays
            // visible with empty text.
            if (configNameSpace.config_vList.isCSRMode && configNameSpace.config_vList.isCSRCentralMode) { lblMode.Text = "CSR / Central"; }
            else
            if (configNameSpace.config_vList.isCSRMode) { lblMode.Text = "CSR"; }
            else { lblMode.Text = ""; ; }
            lblMode.Visibility = Visibility.Visible;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (DalsaVia.appInfo.isDesktop)
            {
                // In desktop mode a close result of 1 cancels the window close and returns early,
                // so the auxiliary windows also stay open.
                var closeState = fileManager.close(true, false);
                if (closeState == 1) { e.Cancel = true; return; }
            }
            // Each auxiliary window is closed only if it exists; the null-conditional skips any
            // window that was never opened.
            DalsaVia.appInfo.programConfigurationWindow?.Close();
            DalsaVia.appInfo.mapManagerWindow?.Close();
            DalsaVia.appInfo.locationManagerWindow?.Close();
            DalsaVia.appInfo.componentManagerWindow?.Close();
            DalsaVia.appInfo.cynotorCatalogWebWindow?.Close();
        }
        private void MainWindow_messageChangedEvent(string newMessage, int level = 0)
        {
            // level:
            //-2 = Clear message
            // 0 = Normal message
            // 1 = cautionary/glitch message
            // 2 = Fatal message
            if (level < 0)
            {
                if (level == -2) { lblMessage.Text = ""; return; }
                // A negative level other than -2 clears the text only when it still shows this
                // same message, so a late clear does not erase a newer one. For example, ("Saved",
                // -1) clears only while "Saved" is displayed.
                if (newMessage == lblMessage.Text || lblMessage.Text == "")
                {
                    lblMessage.Text = "";
                }
                return;
            }
            // Level 2 is dark red and level 1 dark goldenrod; 0 and any other non-negative level
            // are black.
            if (level == 2)
            {
                lblMessage.Foreground = System.Windows.Media.Brushes.DarkRed;
            }
            else if (level == 1)
            {
                lblMessage.Foreground = System.Windows.Media.Brushes.DarkGoldenrod;
            }
            else
            {
                lblMessage.Foreground = System.Windows.Media.Brushes.Black;
            }
            lblMessage.Text = newMessage;

        }

        /// <summary>
        /// Launch component manager with selected DataRow information
        /// </summary>
        /// <param name="dr"></param>
        public void launchComponentManager(System.Data.DataRow dr)
        {
            // The window is built once with the first row passed in and then reused; later calls
            // show the existing window without passing their dr.
            if (DalsaVia.appInfo.componentManagerWindow == null)
            {
                DalsaVia.appInfo.componentManagerWindow = new ComponentMgr(dr, vListData.DataSetCreator.eDataSetType.Generic, false);
            }
            // A tracking record is created on every call, tagged "D" for desktop or "R" otherwise.
            new BelsaVia.Network.Tracking(configNameSpace.config_vList.trackingId,
                        DalsaVia.appInfo.isDesktop ? "D" : "R",
                        "ComMgr", "", DalsaVia.appInfo.rt.getProjectPath());
            DalsaVia.appInfo.componentManagerWindow.Owner = DalsaVia.appInfo.CAAMainWindow;
            DalsaVia.appInfo.componentManagerWindow.Show();
        }

        /// <summary>
        /// Ctrl+Z calls undo and Ctrl+Y calls redo on the current tab's manager.
        /// </summary>
        private void MainWindow_KeyDown(object sender, KeyEventArgs e)
        {
            // Shift+F12 opens the developer dialog modally. The three key checks are independent
            // ifs, so only the pressed key's branch acts.
            if (e.Key == Key.F12) //Launch Developer Dialog
            {
                if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                {
                    Dialogs.Developer developer = new Dialogs.Developer();
                    developer.ShowDialog();
                }
            }
            if (e.Key == Key.Z)
            {
                if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                {
                    // Undo and redo are keyed by the selected tab's Name, the same name
                    // setCurrentTab receives when tabs change.
                    string currentTabName = ((FrameworkElement)mainTabControl.SelectedItem).Name;
                    UtilityFunctions.manager.undo(currentTabName);
                }
            }
            if (e.Key == Key.Y)
            {
                if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                {
                    string currentTabName = ((FrameworkElement)mainTabControl.SelectedItem).Name;
                    UtilityFunctions.manager.redo(currentTabName);
                }
            }
        }
    }
}
