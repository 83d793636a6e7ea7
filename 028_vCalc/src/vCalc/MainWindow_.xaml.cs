/*
 * The main application window: the constructor logs and tracks the start, registers itself as
 * appInfo.mainWindow, loads ten tab pages and the start page into frames, and subscribes to file,
 * localization, message, design-area and window events through eventsOn. Project change events
 * switch between the start panel and the tab layout. Message events drive the status label and its
 * show-me and video icons. One static component manager window is shared by the whole application;
 * it is opened from the selected pipe row and closed when the project changes or this window
 * closes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using vCalc.helpers;
using BelsaVia.Network;
using static BelsaVia.log;
using vCalcData;
using configNameSpace;
using ZenbeRel;
using DalsaVia;

namespace vCalc
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set true at the end of Window_Loaded and false in Window_Closing, but only after the
        /// close check has passed.
        /// </summary>
        public static bool isOpen { get; set; }
        /// <summary>
        /// Kept current by MainWindow_StateChanged.
        /// </summary>
        public static bool isMinimized { get; set; }

        #region public functions
        public MainWindow()
        {
            info(eApp.desktop, "Main window start " + configHA.dMarketComponentName[configHA.MarketComponentDb]);
            Tracking tr = new Tracking(configHA.TID, appInfo.isDesktop ? "D" : "R", "Market",
                configHA.dMarketComponentName[configHA.MarketComponentDb],
                appInfo.rt.getProjectPath());

            appInfo.mainWindow = this;

            // Must come before localize, the setEvents calls and eventsOn, because they all use
            // named XAML controls that do not exist until InitializeComponent runs.
            InitializeComponent();
            Icon = res.imageSourceIcon("vCalc_icon");

            Title = configHA.title;

            localize();

            tabManager.setEvents(this);
            MenuBar.setEvents(this);
            // Relative pack paths that each frame navigates to; the spaces are part of the page
            // file names.
            tab1.Source = new Uri("tabs/tab01 Project.xaml", UriKind.Relative);
            tab2.Source = new Uri("tabs/tab02 Pipe.xaml", UriKind.Relative);
            tab3.Source = new Uri("tabs/tab03 SourceAndResults.xaml", UriKind.Relative);
            tab4.Source = new Uri("tabs/tab04 Area.xaml", UriKind.Relative);
            tab5.Source = new Uri("tabs/tab05 FixedFlowPrv.xaml", UriKind.Relative);
            tab6.Source = new Uri("tabs/tab06 Nodes.xaml", UriKind.Relative);
            tab7.Source = new Uri("tabs/tab07 SimplePipe.xaml", UriKind.Relative);
            tab8.Source = new Uri("tabs/tab08 BulkPipe.xaml", UriKind.Relative);
            tab9.Source = new Uri("tabs/tab09 Messages.xaml", UriKind.Relative);
            tab10.Source = new Uri("tabs/tab10 Stop Elements.xaml", UriKind.Relative);
            frameStartPage.Source = new Uri("frames/startPage/StartPage.xaml", UriKind.Relative);

            IconToolBar.Init();

            // Attached last, after every control and frame is built.
            eventsOn();
            info(eApp.desktop, "Main window end");
        }
        #endregion

        #region Window events
        /// <summary>
        /// Common window settings
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // With the default off=false, the tabs appear only if a project is already open when
            // the window loads.
            showTabsLayout();

            // check command line for "test" to run the tests
            if (Environment.GetCommandLineArgs().Length > 1 && Environment.GetCommandLineArgs()[1].ToUpper().StartsWith("TEST"))
            {
                // Reached when the first argument after the executable path starts with TEST in
                // any case, so test, TESTS or Test1 all run the tests.
                info(eApp.desktop, "Run a test command line=" + Environment.GetCommandLineArgs()?.ToString() + "=");
                Testing.Tests.run();
            }
            isOpen = true;
            // If messages is null, no load status is announced.
            vCalcData.table.messages?.announceMessageStatus("mainwindowload");
        }
        private void eventsOn()
        {
            // Detaching first means a repeated eventsOn cannot double-subscribe; removing a
            // handler that was never attached does nothing.
            eventsOff();
            fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            res.localizationEvent += localize;

            btnComManager.MouseUp += BtnComManager_MouseUp;
            // DesignAreas and Messages expose static events, so these subscriptions stay in place
            // until eventsOff runs from Window_Unloaded.
            vCalcData.DesignAreas.designAreaChanged += DesignAreas_designAreaChanged;
            mainTabControl.SelectionChanged += MainTabControl_SelectionChanged;
            mnuFile.SubmenuOpened += MnuFile_SubmenuOpened;
            vCalcData.Messages.messagesChanged += Messages_messagesChanged;
            KeyDown += MainWindow_KeyDown;
            StateChanged += MainWindow_StateChanged;
            // drag/drop file
            AllowDrop = true;
            // DragEnter always offers Copy, whatever is dragged; MainWindow_Drop decides what to
            // do with it.
            DragEnter += MainWindow_DragEnter;
            Drop += MainWindow_Drop;
        }
        private void eventsOff()
        {
            fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
            res.localizationEvent -= localize;

            btnComManager.MouseUp -= BtnComManager_MouseUp;
            vCalcData.DesignAreas.designAreaChanged -= DesignAreas_designAreaChanged;
            mainTabControl.SelectionChanged -= MainTabControl_SelectionChanged;
            // Removing a newly built delegate still works, because delegates compare equal by
            // target and method.
            mnuFile.SubmenuOpened -= new RoutedEventHandler(MnuFile_SubmenuOpened);
            vCalcData.Messages.messagesChanged -= Messages_messagesChanged;
            KeyDown -= MainWindow_KeyDown;
            StateChanged -= MainWindow_StateChanged;
            // drag/drop file
            AllowDrop = false;
            DragEnter -= MainWindow_DragEnter;
            Drop -= MainWindow_Drop;
        }

        private void MainWindow_StateChanged(object sender, EventArgs e)
        {
            // Only Minimized gives true; both Normal and Maximized give false.
            isMinimized = this.WindowState == WindowState.Minimized;
        }

        private void MainWindow_Drop(object sender, DragEventArgs e)
        {
            // GetData returns null when the drop holds no files, and the null check below handles
            // that.
            string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
            // Single Selection here:
            if (files != null && files.Length > 0)
            {
                // Only the first file is opened; dropping three files opens files[0] and ignores
                // the rest.
                fileManager.openProject(file: files[0]);
            }
        }

        private void MainWindow_DragEnter(object sender, DragEventArgs e)
        {
            e.Effects = DragDropEffects.Copy;
        }

        /// <summary>
        /// most recently used project files
        /// </summary>
        private void MnuFile_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            // The recent-file list is stored under a key made from the window title plus
            // \LastUsed.
            List<string> files = BelsaVia.LastFilesUsed.get(configHA.title + "\\LastUsed");
            List<MenuItem> mnus = new List<MenuItem>() { mnuF1, mnuF2, mnuF3, mnuF4, mnuF5 };
            foreach (MenuItem mnu in mnus)
            {
                // All five items are hidden first, so entries left from a longer earlier list
                // disappear; with two files, only mnuF1 and mnuF2 are shown again.
                mnu.Visibility = Visibility.Collapsed;
            }
            // Math.Min caps the loop at the five fixed menu items, even when the list holds more
            // files.
            for (int i = 0; i < Math.Min(files.Count, 5); i++)
            {
                mnus[i].Visibility = Visibility.Visible;
                setMenuItemn(mnus[i], files[i]);
            }
        }
        private void setMenuItemn(MenuItem btn, string v)
        {
            // FileInfo.Name is the file name with its extension and no folder. The full path goes
            // to ToolTip, which mnuFile_Click reads back.
            FileInfo fi = new FileInfo(v);
            btn.Header = fi.Name;
            btn.ToolTip = v;
        }
        private void mnuFile_Click(object sender, RoutedEventArgs e)
        {
            // The path to open comes from the ToolTip set by setMenuItemn, not from the header.
            string file = (string)((FrameworkElement)sender).ToolTip;
            fileManager.openProject(file: file);
        }

        private void MainTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Any tab switch resets the cursor to normal.
            res.normalCursor();
        }
        private void DesignAreas_designAreaChanged(string action)
        {
            // Only at validation level ok are the icons hidden, the show-me handlers detached and
            // the safety text shown; at any other level the current message is left unchanged.
            if (vCalcData.table.messages.validationMessageLevel == enums.messageLevel.ok)
            {
                imgShowMe.Visibility = Visibility.Collapsed;
                imgShowURL.Visibility = Visibility.Collapsed;
                imgShowMe.MouseUp -= ShowMe_MouseUp;
                lblMessage.MouseUp -= ShowMe_MouseUp;
                imgShowURL.MouseUp -= ShowMe_MouseUp;
                lblMessage.Text = table.projectInformation.strSafety;
            }
        }
        private void Messages_messagesChanged(string action, string msg = "", string msgGid = "", string msgUrl = "")
        {
            // Everything is reset before being set again, so each control keeps at most one
            // handler however many messages arrive.
            imgShowMe.Visibility = Visibility.Collapsed;
            imgShowURL.Visibility = Visibility.Collapsed;
            imgShowMe.MouseUp -= new MouseButtonEventHandler(ShowMe_MouseUp);
            lblMessage.MouseUp -= new MouseButtonEventHandler(ShowMe_MouseUp);
            imgShowURL.MouseUp -= imgShowURL_MouseUp;
            // A non-empty message id makes both the icon and the label clickable to show the
            // message; an empty one leaves them inert.
            if (msgGid != "")
            {
                imgShowMe.Visibility = Visibility.Visible;
                imgShowMe.MouseUp += new MouseButtonEventHandler(ShowMe_MouseUp);
                lblMessage.MouseUp += new MouseButtonEventHandler(ShowMe_MouseUp);
            }
            // A non-empty URL shows the video icon, which calls ShowUrl.
            if (msgUrl != "")
            {
                imgShowURL.Visibility = Visibility.Visible;
                imgShowURL.MouseUp += imgShowURL_MouseUp;
            }
            lblMessage.Text = msg;
            lblMessage.ToolTip = msg;
        }
        private void BtnComManager_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // find component
            DataRow dr = null;
            // With an empty grid, dr stays null and the component manager is launched with no row.
            if (tabs.tab02_Pipe.dgvMe.Items.Count > 0)
            {
                // If no row is current, the first row is made current so that CurrentCell has an
                // item to read.
                if (tabs.tab02_Pipe.dgvMe.CurrentItem == null)
                {
                    tabs.tab02_Pipe.dgvMe.CurrentItem = tabs.tab02_Pipe.dgvMe.Items[0];
                }
                dr = ((DataRowView)tabs.tab02_Pipe.dgvMe.CurrentCell.Item).Row;
            }
            launchComponentManager(dr);
        }
        private void showTabsLayout(bool off = false)
        {
            // off=true forces the start panel, even when a project is open; the close action
            // relies on this.
            bool yes = fileManager.projectIsOpen;
            if (off) { yes = false; }
            this.tabControlFrame.Visibility = yes ? Visibility.Visible : Visibility.Collapsed;
            this.spStart.Visibility = yes ? Visibility.Collapsed : Visibility.Visible;
            lblMessage.Text = "";
            iconToolBar.Visibility = yes ? Visibility.Visible : Visibility.Collapsed;
        }
        private void FileManager_projectChangedEvent(bool bInitial, bool bNewProject, string action)
        {
            lblMessage.Text = "";
            lblProject.Text = "";
            // On close, the tabs are hidden and the method returns before tabManager.initialize
            // runs.
            if (action == "close")
            {
                showTabsLayout(true);
                return;
            }
            try
            {
                // Any other action rebuilds the tabs and shows the project file name, with its
                // full path in the tooltip.
                tabManager.initialize();
                lblProject.Text = table.projectInformation.ProjectFileName;
                lblProject.ToolTip = table.projectInformation.ProjectFilePath;
                showTabsLayout();
                // close the component manager
                try
                {
                    // The shared manager is closed and cleared, so the next launch builds a new
                    // one for the new project. The inner try means a failed close is only logged
                    // and does not reach the fatal handler.
                    if (componentManagerWindow != null)
                    {
                        componentManagerWindow.Close();
                        componentManagerWindow = null;
                    }
                }
                catch (Exception ec)
                {
                    info(eApp.desktop, "MainWindow Window_Closing componentManagerWindow " + ec.Message);
                }


            }
            catch (Exception e)
            {
                fatal(eApp.desktop, "project changed event error:" + e.Message, to: true);
            }
        }
        /// <summary>
        /// The optional parameter lets this method serve as the localizationEvent handler and also
        /// be called with no argument from the constructor.
        /// </summary>
        private void localize(string name = "")
        {
            lblMessage.Text = "";
            imgShowMe.Visibility = Visibility.Collapsed;
            imgShowMe.Source = res.imageSource("showMe");
            imgShowURL.Visibility = Visibility.Collapsed;
            imgShowURL.Source = res.imageSource("play_video");
            // The project label is refreshed here only in the Revit host when project information
            // exists.
            if (appInfo.isRevit && table.projectInformation != null)
            {
                lblProject.Text = table.projectInformation.ProjectFileName;
                lblProject.ToolTip = table.projectInformation.ProjectFilePath;
            }
            tabManager.localize();
            MenuBar.localize();
        }
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // In the desktop host, a nonzero result from fileManager.close cancels closing; isOpen
            // then stays true and the related windows stay open.
            if (appInfo.isDesktop && fileManager.close() != 0)
            {
                e.Cancel = true;
                return;
            }
            isOpen = false;
            CloseRelatedWindows();
        }

        /// <summary>
        /// Close all related windows when main window closes
        /// </summary>
        public void CloseRelatedWindows()
        {
            // An exception from any Close call ends the sequence at that point, and the empty
            // catch discards it.
            try
            {
                componentManagerWindow?.Close();
                // For the pipe generator, its pg3d window is closed rather than the generator
                // itself.
                if (IconToolBar.wPipeGenerator != null) { IconToolBar.wPipeGenerator.pg3d.Close(); }
                if (MenuBar.configWindow != null) { MenuBar.configWindow.Close(); }
                if (appInfo.wizardWindow != null) { appInfo.wizardWindow.Close(); }
                if (IconToolBar.render3D != null) { IconToolBar.render3D.Close(); }
                IconToolBar.CloseSystemVolume();
            }
            catch { }
        }
        /// <summary>
        /// stay the same component manager for entire application
        /// </summary>
        public static Window componentManagerWindow { get; set; }
        /// <summary>
        /// Open component manager with current data row
        /// </summary>
        /// <param name="dr"></param>
        public void launchComponentManager(DataRow dr)
        {
            // The pipes table is positioned on the row before the manager shows it.
            table.pipes.setRow(dr);
            // The first launch constructs the manager with the row; later launches reuse the same
            // window and only switch its current row.
            if (componentManagerWindow == null)
            {
                componentManagerWindow = new Managers.ComponentMgr(dr);
            }
            else
            {
                ((Managers.ComponentMgr)componentManagerWindow).SetCurrentDataRow(dr);
            }
            // A new tracking record is made on every launch.
            Tracking tr = new Tracking(configHA.TID,
                appInfo.isDesktop ? "D" : "R",
                "ComMgr", "", appInfo.rt.getProjectPath());
            componentManagerWindow.Show();
            // bring to front
            componentManagerWindow.Visibility = Visibility.Hidden;
            componentManagerWindow.Visibility = Visibility.Visible;
        }
        private void ShowMe_MouseUp(object sender, MouseButtonEventArgs e)
        {
            vCalcData.table.messages.ShowMeMessage();
        }

        private void imgShowURL_MouseUp(object sender, MouseButtonEventArgs e)
        {
            vCalcData.table.messages.ShowUrl();
        }
        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            // Detaching here releases the static event subscriptions that would otherwise keep
            // calling this window.
            eventsOff();
        }
        private void MainWindow_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Shift+F12, with either Shift key, opens the modal Developer dialog; F12 alone
            // does nothing.
            if (e.Key == Key.F12)
            {
                if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                {
                    Dialogs.Developer developer = new Dialogs.Developer();
                    developer.ShowDialog();
                }
            }
        }
        #endregion
    }
}
