/*
 * Hosts the main vCalc window. It switches between a start panel and a tabbed project layout, and
 * it shows the status messages pushed by shared data classes. The constructor logs and tracks
 * startup, registers the window as DalsaVia.appInfo.mainWindow and loads ten tab pages plus a
 * start page into frames by relative path. It then subscribes to static events of fileManager,
 * ZenbeRel.res, vCalcData.DesignAreas and vCalcData.Messages. Project changes re-initialize the
 * tabs and toggle the layout from fileManager.projectIsOpen. A single static component manager
 * window is reused across launches until a project change closes it and sets it to null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk;
using System.Windows;
using System.Windows.Input;
using System.Data;
using System.Data.Common;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.ApplicationServices;
using System.Windows.Controls;
using System.ComponentModel;

using vCalc.helpers;


namespace vCalc
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set to true at the end of Window_Loaded and to false only when closing is not cancelled.
        /// It is static so other code can check it without a window reference.
        /// </summary>
        public static bool isOpen { get; set; }
        /// <summary>
        /// Kept current by MainWindow_StateChanged.
        /// </summary>
        public static bool isMinimized { get; set; }
        public MainWindow()
        {
            // The component name is looked up in dMarketComponentName using MarketComponentDb as
            // the key. Both this log line and the tracking call run before InitializeComponent, so
            // they rely only on configuration values.
            BelsaVia.log.info(BelsaVia.log.eApp.vCalc, "Main window start " + configNameSpace.configHA.dMarketComponentName[configNameSpace.configHA.MarketComponentDb]);
            // The second argument is "D" in desktop mode and "R" otherwise; launchComponentManager
            // uses the same convention.
            new BelsaVia.Network.Tracking(configNameSpace.configHA.TID, DalsaVia.appInfo.isDesktop ? "D" : "R", "Market", configNameSpace.configHA.dMarketComponentName[configNameSpace.configHA.MarketComponentDb], DalsaVia.appInfo.rt.getProjectPath());
            DalsaVia.appInfo.mainWindow = this;
            InitializeComponent();

            base.Icon = ZenbeRel.res.imageSourceIcon("vCalc_icon");
            this.Title = configNameSpace.configHA.title;



            // localize must run after InitializeComponent because it writes to lblMessage,
            // imgShowMe, imgShowURL and lblProject.
            localize();

            tabManager.setEvents(this);  //tab manager is outside the window.  set from this window pass parameter
            MenuBar.setEvents(this);//menu manager is outside the window class

            // Tab pages are resolved by relative XAML path, so renaming or moving these files
            // breaks loading.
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
            // eventsOn unsubscribes everything first, so calling it again does not attach any
            // handler twice.
            eventsOn();
            BelsaVia.log.info(BelsaVia.log.eApp.vCalc, "Main window end");

        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Passing false does not force the start page; the layout follows
            // fileManager.projectIsOpen.
            showTabsLayout(false);

            // Index 0 is the executable path. A first argument starting with "TEST" in any case,
            // such as "test1", runs Tests.run synchronously before isOpen is set.
            if (System.Environment.GetCommandLineArgs().Length > 1)
            {
                if (System.Environment.GetCommandLineArgs()[1].ToUpper().StartsWith("TEST"))
                {
                    BelsaVia.log.info(BelsaVia.log.eApp.vCalc, "Run a test command line=" + string.Join(" ", System.Environment.GetCommandLineArgs()) + "=");
                    vCalc.Testing.Tests.run();
                    
                }
            }
            isOpen = true;
            // messages can be null at this point; the null-conditional call then skips the
            // announcement.
            vCalcData.table.messages?.announceMessageStatus("mainwindowload");
        }
        private void eventsOn()  //the main window has to trigger events listed outside the main window class 
        {
            // A delegate created from the same target and method compares equal, so the removals
            // in eventsOff detach earlier subscriptions. Removing one that was never added does
            // nothing.
            eventsOff();
            fileManager.projectChangedEvent += new fileManager.projectChangedDelegate(FileManager_projectChangedEvent);
            ZenbeRel.res.localizationEvent += new ZenbeRel.res.localizationEventDelegate(localize);
            btnComManager.MouseUp += new MouseButtonEventHandler(BtnComManager_MouseUp);
            vCalcData.DesignAreas.designAreaChanged += new vCalcData.DesignAreas.designAreaChangedEventDelegate(DesignAreas_designAreaChanged);
            mainTabControl.SelectionChanged += new SelectionChangedEventHandler(MainTabControl_SelectionChanged);
            mnuFile.SubmenuOpened += new RoutedEventHandler(MnuFile_SubmenuOpened);
            vCalcData.Messages.messagesChanged += new vCalcData.Messages.messagesChangedEventDelegate(Messages_messagesChanged);
            this.KeyDown += MainWindow_KeyDown;
           
            StateChanged += MainWindow_StateChanged;
            // Without AllowDrop, WPF raises neither DragEnter nor Drop on this window.
            AllowDrop = true;
            DragEnter += MainWindow_DragEnter;
            Drop += MainWindow_Drop;
        }

        private void eventsOff()
        {
            // The static events hold references to this window. Detaching them stops handlers from
            // running on an unloaded window and lets it be collected.
            fileManager.projectChangedEvent -= new fileManager.projectChangedDelegate(FileManager_projectChangedEvent);
            ZenbeRel.res.localizationEvent -= new ZenbeRel.res.localizationEventDelegate(localize);
            btnComManager.MouseUp -= new MouseButtonEventHandler(BtnComManager_MouseUp);
            vCalcData.DesignAreas.designAreaChanged -= new vCalcData.DesignAreas.designAreaChangedEventDelegate(DesignAreas_designAreaChanged);
            mainTabControl.SelectionChanged -= new SelectionChangedEventHandler(MainTabControl_SelectionChanged);
            mnuFile.SubmenuOpened -= new RoutedEventHandler(MnuFile_SubmenuOpened);
            vCalcData.Messages.messagesChanged -= new vCalcData.Messages.messagesChangedEventDelegate(Messages_messagesChanged);
            this.KeyDown -= MainWindow_KeyDown;
            StateChanged -= MainWindow_StateChanged;
            AllowDrop = false;
            DragEnter -= MainWindow_DragEnter;
            Drop -= MainWindow_Drop;
        }

        private void MainWindow_StateChanged(object? sender, EventArgs e)
        {
            isMinimized = this.WindowState == WindowState.Minimized;
        }

        private void MainWindow_Drop(object sender, DragEventArgs e)
        {
            // GetData returns null when the dragged data is not a file list. If several files are
            // dropped, only strings[0] is opened.
            var strings = (string[])e.Data.GetData(DataFormats.FileDrop);
            if (strings != null && strings.Length > 0)
            {
                fileManager.openProject(true, strings[0]);
            }

        }
        private void MainWindow_DragEnter(object sender, DragEventArgs e)
        {
            // Copy is offered for any dragged data; non-file data is filtered out in
            // MainWindow_Drop.
            e.Effects = DragDropEffects.Copy;
        }

        private void MnuFile_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            // The recent-file list is read each time the File menu opens. All five slots are
            // collapsed first, then the first min(count, 5) are filled. For example, seven files
            // fill mnuF1–mnuF5 with files[0..4], while two files leave mnuF3–mnuF5 collapsed.
            List<string> files = BelsaVia.LastFilesUsed.get(configNameSpace.configHA.title + @"\LastUsed");
            List<MenuItem> fileMenuItems = new List<MenuItem>() { mnuF1, mnuF2, mnuF3, mnuF4, mnuF5 };
            foreach (MenuItem btn in fileMenuItems) { btn.Visibility = Visibility.Collapsed; }
            for (int i = 0; i < Math.Min(files.Count,5); i++)
            {
                fileMenuItems[i].Visibility = Visibility.Visible;
                setMenuItemn(fileMenuItems[i], files[i]);
            }

        }

        private void setMenuItemn(MenuItem btn, string v)
        {
            // FileInfo is used only to get the name without its folder for the header. The full
            // path goes into ToolTip, which mnuFile_Click reads back.
            var file = new System.IO.FileInfo(v);
            btn.Header = file.Name;
            btn.ToolTip = v;
        }

        private void mnuFile_Click(object sender, RoutedEventArgs e)
        {
            // This depends on setMenuItemn storing the full path in ToolTip, since the header
            // holds only the file name.
            string project = ((MenuItem)sender).ToolTip.ToString();
            fileManager.openProject(true, project);

        }

        private void MainTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ZenbeRel.res.normalCursor(true);
        }
        private void DesignAreas_designAreaChanged(string action)
        {

            // The safety text replaces the status line only when there is no validation message.
            // The icons are hidden and their click handlers removed.
            if (vCalcData.table.messages.validationMessageLevel == vCalcData.Messages.eLevel.none)
            {
                imgShowMe.Visibility = Visibility.Collapsed;
                imgShowURL.Visibility = Visibility.Collapsed;
                imgShowMe.MouseUp -= new MouseButtonEventHandler(this.ShowMe_MouseUp);
                lblMessage.MouseUp -= new MouseButtonEventHandler(this.ShowMe_MouseUp);
                imgShowURL.MouseUp -= new MouseButtonEventHandler(this.ShowMe_MouseUp);
                lblMessage.Text = vCalcData.table.projectInformation.strSafety;
            }
        }
        private void Messages_messagesChanged(string action, string msg = "", string msgGid = "", string msgUrl = "")
        {

            // Both icons and their handlers are reset on every message, so a message without a gid
            // or url leaves nothing clickable. Removing before adding also keeps handlers from
            // stacking up over repeated messages.
            imgShowMe.Visibility = Visibility.Collapsed;
            imgShowURL.Visibility = Visibility.Collapsed;

            imgShowMe.MouseUp -= new MouseButtonEventHandler(this.ShowMe_MouseUp);
            lblMessage.MouseUp -= new MouseButtonEventHandler(this.ShowMe_MouseUp);
            imgShowURL.MouseUp -= new MouseButtonEventHandler(this.imgShowURL_MouseUp);

            // An empty string means the value is absent. A non-empty gid makes both the icon and
            // the label call ShowMeMessage on click.
            if (msgGid != "")
            {
                imgShowMe.Visibility = Visibility.Visible;
                imgShowMe.MouseUp += new MouseButtonEventHandler(this.ShowMe_MouseUp);
                lblMessage.MouseUp += new MouseButtonEventHandler(this.ShowMe_MouseUp);
            }
            if (msgUrl != "")
            {
                imgShowURL.Visibility = Visibility.Visible;
                imgShowURL.MouseUp += new MouseButtonEventHandler(this.imgShowURL_MouseUp);
            }

            lblMessage.Text = msg;
            lblMessage.ToolTip = msg;
        }
        private void BtnComManager_MouseUp(object sender, MouseButtonEventArgs e)
        {
            //clicking on a pipe and then manager components will zoom to che pipe component
            DataRow dr = null;
            // If the pipe grid has rows but no current item, the first row is made current so a
            // row can be passed. An empty grid leaves dr null, and launchComponentManager is
            // called with null.
            if (tabs.tab02_Pipe.dgvMe.Items.Count > 0)
            {
                if (tabs.tab02_Pipe.dgvMe.CurrentItem == null) { tabs.tab02_Pipe.dgvMe.CurrentItem = tabs.tab02_Pipe.dgvMe.Items[0]; }
                dr = ((System.Data.DataRowView)tabs.tab02_Pipe.dgvMe.CurrentCell.Item).Row;
            }
            launchComponentManager(dr);
        }
        private void showTabsLayout(bool off = false)
        {
            // off = true forces the start panel regardless of the project state. The status text
            // is cleared on every call.
            bool on = fileManager.projectIsOpen;
            if (off) { on = false; }

            tabControlFrame.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            spStart.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
            lblMessage.Text = "";
            iconToolBar.Visibility = on ? Visibility.Visible : Visibility.Collapsed;

        }
        /// <summary>
        /// Holds one shared ComponentMgr instance; it is reset to null when a project change closes
        /// it.
        /// </summary>
        public static Window? componentManagerWindow { get; set; }

        private void FileManager_projectChangedEvent(bool bInitial, bool bNewProject, string action)
        {

            lblMessage.Text = "";
            lblProject.Text = "";
            // The "close" action only forces the start panel. Any other action re-initializes the
            // tabs and shows the layout according to projectIsOpen.
            if (action == "close")
            {
                showTabsLayout(true);
                return;

            }

            try
            {

                tabManager.initialize();


                lblProject.Text = vCalcData.table.projectInformation.ProjectFileName;
                lblProject.ToolTip = vCalcData.table.projectInformation.ProjectFilePath;

                showTabsLayout();
                try
                {
                    // Setting the field to null makes the next launchComponentManager build a new
                    // ComponentMgr. An error here is logged at info level and does not reach the
                    // outer fatal handler.
                    if (componentManagerWindow != null) { componentManagerWindow.Close(); componentManagerWindow = null; }
                }
                catch (Exception ex)
                {
                    BelsaVia.log.info(BelsaVia.log.eApp.vCalc, "MainWindow Window_Closing componentManagerWindow " + ex.Message);
                }
            }
            catch (Exception ex)
            {
                BelsaVia.log.fatal(BelsaVia.log.eApp.vCalc, "project changed event error:" + ex.Message, true);
            }
        }
        /// <summary>
        /// Subscribed to the localization event. It resets the message area and icon images, and
        /// refreshes the project label only in Revit mode when projectInformation exists.
        /// </summary>
        private void localize(string name = "")
        {
            lblMessage.Text = "";
            imgShowMe.Visibility = Visibility.Collapsed;
            imgShowMe.Source = ZenbeRel.res.imageSource("showMe");
            imgShowURL.Visibility = Visibility.Collapsed;
            imgShowURL.Source = ZenbeRel.res.imageSource("play_video");
            if (DalsaVia.appInfo.isRevit)
                if (vCalcData.table.projectInformation != null)
                {
                    lblProject.Text = vCalcData.table.projectInformation.ProjectFileName;
                    lblProject.ToolTip = vCalcData.table.projectInformation.ProjectFilePath;
                }
            tabManager.localize();
            MenuBar.localize();
        }
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // In desktop mode, a nonzero result from fileManager.close(true) cancels closing, so
            // isOpen stays true and related windows stay open.
            if (DalsaVia.appInfo.isDesktop)
            {
                if (fileManager.close(true) != 0) { e.Cancel = true; return; }
            }
            isOpen = false;
            CloseRelatedWindows();
    }

        public void CloseRelatedWindows()
        {
            // The first exception skips the remaining closes in this list and is ignored.
            try
            {
                componentManagerWindow?.Close();
                IconToolBar.wPipeGenerator?.pg3d.Close();
                MenuBar.configWindow?.Close();
                DalsaVia.appInfo.wizardWindow?.Close();
                IconToolBar.render3D?.Close();
                IconToolBar.CloseSystemVolume();
            }
            catch { }
        }
        /// <summary>
        /// Launches Component Manager with the specified pipe data row.
        /// </summary>
        /// <param name="dr">The DataRow containing the pipe information.</param>
        public void launchComponentManager(DataRow dr)
        {
            // Update the table with the current pipe row so it's available to all components
            vCalcData.table.pipes.setRow(dr);
            
            // Launch Component Manager with just the pipe row
            if (componentManagerWindow == null)
            {
                // The window is created only on the first launch. Later calls hand the new row to
                // the existing instance, and the cast assumes the field holds a ComponentMgr.
                componentManagerWindow = new vCalc.Managers.ComponentMgr(dr);
            }
            else
            {
                ((vCalc.Managers.ComponentMgr)componentManagerWindow).SetCurrentDataRow(dr);
            }
            
            // A tracking call is sent on every launch, not just when the window is created.
            new BelsaVia.Network.Tracking(configNameSpace.configHA.TID, DalsaVia.appInfo.isDesktop ? "D" : "R", "ComMgr", "", DalsaVia.appInfo.rt.getProjectPath());

            componentManagerWindow.Show();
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
            // Detaches everything eventsOn attached, including the static events, and turns off
            // AllowDrop.
            eventsOff();
           
        }

        private void MainWindow_KeyDown(object sender, KeyEventArgs e)
        {
            // Shift+F12, with either Shift key, opens the Developer dialog modally.
            if (e.Key == Key.F12)
            {
                if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                {
                    new vCalc.Dialogs.Developer().ShowDialog();

                }
            }
        }
    }
}
