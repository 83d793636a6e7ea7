/*
 * Hosts the project toolbar page, with new, open, save-as and close buttons, a fitting standard
 * combo box and a frame that shows the project tab. The constructor sets visibility, localizes
 * texts and fills the combo box, then wires handlers to the buttons and to static events of res,
 * ProjectInformation, fileManager and CategoryMember. The buttons only forward to fileManager,
 * whose projectChangedEvent then reloads the frame, visibility and combo box. Picking a combo
 * entry writes its key back to the open project's FittingStandard.
 */
using ControlLib;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BelsaVia;
using vCalc.helpers;
using vCalcData;
using ZenbeRel;

namespace vCalcPanels
{
    /// <summary>
    /// Interaction logic for Panel Default.xaml
    /// </summary>
    public partial class Panel_Default : Page
    {
        public Panel_Default()
        {
            InitializeComponent();
            setVisibility();
            localize();
            // bind attaches the combo handler itself when a project exists. eventsOn below first
            // removes it through eventsOff and then adds it back, so it ends up attached once.
            bind();
            eventsOn();
        }

        #region EventHandling

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The frame is filled only when project data exists and fileManager reports an open
            // project. Otherwise it is cleared, so no earlier tab stays visible.
            if (vCalcData.table.projectInformation == null || fileManager.projectIsOpen == false)
            {
                tab01.Source = null;
            }
            else
            {
                tab01.Source = new Uri("../../tabs/tab01 Project.xaml", UriKind.Relative);
            }
        }
        #endregion

        void bind()
        {
            if (table.projectInformation != null)
            {
                // Detaching during the refill stops the programmatic SelectedValue assignment from
                // firing the handler and writing the same value back into FittingStandard. With no
                // project, nothing is bound and the handler is left as it was.
                cbxFitting.SelectionChanged -= CbxFitting_SelectionChanged;
                cbxFitting.ItemsSource = CategoryMember.dFittingMember;
                cbxFitting.DisplayMemberPath = "Value";
                cbxFitting.SelectedValuePath = "Key";
                cbxFitting.SelectedValue = table.projectInformation.FittingStandard;
                cbxFitting.SelectionChanged += CbxFitting_SelectionChanged;
            }
        }
        void eventsOn()
        {
            // Removing every handler first stops repeated calls from stacking subscriptions, which
            // would make each event run its handler several times.
            eventsOff();
            btnOpen.MouseUp += BtnOpen_Click;
            btnSaveAs.MouseUp += BtnSaveAs_Click;
            btnNew.MouseUp += BtnNew_Click;
            btnClose.MouseUp += BtnClose_MouseUp;
            btnWatch.Click += BtnWatch_Click;
            res.localizationEvent += localize;
            ProjectInformation.configChangedEvent += ProjectInformation_configChangedEvent;
            fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            cbxFitting.SelectionChanged += CbxFitting_SelectionChanged;
            CategoryMember.categoryMemberChangedEvent += CategoryMember_categoryMemberChangedEvent;
        }
        void eventsOff()
        {
            btnOpen.MouseUp -= BtnOpen_Click;
            btnSaveAs.MouseUp -= BtnSaveAs_Click;
            btnNew.MouseUp -= BtnNew_Click;
            btnClose.MouseUp -= BtnClose_MouseUp;
            btnWatch.Click -= BtnWatch_Click;
            res.localizationEvent -= localize;
            ProjectInformation.configChangedEvent -= ProjectInformation_configChangedEvent;
            fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
            cbxFitting.SelectionChanged -= CbxFitting_SelectionChanged;
            CategoryMember.categoryMemberChangedEvent -= CategoryMember_categoryMemberChangedEvent;
        }

        private void CategoryMember_categoryMemberChangedEvent(string Name, string gid)
        {
            bind();
        }

        private void CbxFitting_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // SelectedValuePath is Key, so this stores the selected item's key, not its displayed
            // Value text.
            table.projectInformation.FittingStandard = (string)cbxFitting.SelectedValue;
        }
        private void FileManager_projectChangedEvent(bool bInitial, bool bNewProject, string action)
        {
            // A close action clears the frame even while projectInformation is still set. Any
            // other action reloads the project tab.
            if (vCalcData.table.projectInformation == null || action == "close")
            {
                tab01.Source = null;
            }
            else
            {
                tab01.Source = new Uri("../../tabs/tab01 Project.xaml", UriKind.Relative);
            }
            setVisibility();
            bind();
        }

        void setVisibility()
        {

            // The chained assignment gives all six controls the same value, so close, save-as, the
            // watcher and the fitting selector appear only while a project is open.
            btnClose.Visibility = btnSaveAs.Visibility = lblWatch.Visibility = btnWatch.Visibility = lblFitting.Visibility = cbxFitting.Visibility = fileManager.projectIsOpen ? Visibility.Visible : Visibility.Collapsed;
        }
        private void BtnWatch_Click(object sender, EventArgs e)
        {

        }

        private void BtnSaveAs_Click(object sender, EventArgs e)
        {
            fileManager.saveAsProject(false);
        }

        private void BtnOpen_Click(object sender, EventArgs e)
        {
            fileManager.openProject(true, null);
        }
        private void BtnNew_Click(object sender, EventArgs e)
        {
            fileManager.newProject("");
        }

        private void BtnClose_MouseUp(object sender, MouseButtonEventArgs e)
        {
            fileManager.closeProject();
        }

        /// <summary>
        /// Also runs as the res.localizationEvent handler, and the string parameter lets it fit
        /// that event. Texts and the normal and hover icon pairs are reloaded from res each time
        /// the event fires.
        /// </summary>
        void localize(string name = "")
        {
            lblWatch.Text = res.Str("Selection watcher");
            btnNew.ToolTip = res.Str("Start a new project.");
            btnNew.ImageSource = res.imageSource("New_Icon");
            btnNew.ImageSourceHover = res.imageSource("New_Icon_H");

            btnOpen.ToolTip = res.Str("Open an existing project.");
            btnOpen.ImageSource = res.imageSource("Open_Icon");
            btnOpen.ImageSourceHover = res.imageSource("Open_Icon_H");

            btnSaveAs.ToolTip = res.Str("Save project to a different name.");
            btnSaveAs.ImageSource = res.imageSource("SaveAs_Icon");
            btnSaveAs.ImageSourceHover = res.imageSource("SaveAs_Icon_H");

            btnClose.ToolTip = res.Str("Close project.");
            btnClose.ImageSource = res.imageSource("Close_Icon");
            btnClose.ImageSourceHover = res.imageSource("Close_Icon_H");
            lblFitting.Text = res.Str("Fitting ");

        }
        private void ProjectInformation_configChangedEvent(string configName)
        {
        }
    }
}
