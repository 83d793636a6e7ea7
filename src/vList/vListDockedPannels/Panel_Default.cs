/*
 * Docked home panel page that offers new, open, save-as, close and export commands for the current
 * project and shows its project tab. On load it sets which buttons are visible, applies localized
 * text and icons, and hooks the button clicks plus two shared static events. The resource
 * localization event re-runs localize, and the file manager's project-changed event re-runs the
 * visibility step. Every command hands straight off to fileManager or ImportExport, and the panel
 * keeps no state beyond its controls and the frame source.
 */
using Autodesk.Revit.DB;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RevitCmdNameSpace;
using configNameSpace;
using ZenbeRel;
using static RevitTraceInterface.traceMap;
using vListWizard;
using static RevitTraceInterface.Interface;
using RevitTraceInterface;
using vList.helpers;
using vListData;
using ControlLib;
using DalsaVia;
using BelsaVia;
using vList;
using LANVOZO;


namespace vListDockedPannels {
    /// <summary>
    /// Interaction logic for Panel_Default.xaml
    /// </summary>
    public partial class Panel_Default : Page {
        public Panel_Default() {
            InitializeComponent();
        }
        //***************************************************************
        private void Window_Loaded(object sender, RoutedEventArgs e) {
            setVisibility();
            localize();
            bind();
            // Events are hooked last, after visibility and text are set. eventsOn unhooks first,
            // so a second Loaded does not add duplicate handlers.
            eventsOn();
        }
        //***************************************************************
        // bind() - invoked whenever the data structure behind the dialog changes
        private void bind() {

        }
        //***************************************************************
        private void eventsOn() {
            eventsOff();
            btnOpen.MouseUp += BtnOpen_Click;
            btnSaveAs.MouseUp += BtnSaveAs_Click;
            btnNew.MouseUp += BtnNew_Click;
            btnClose.MouseUp += BtnClose_MouseUp;
            btnExport.MouseUp += BtnExport_MouseUp;
            // localize takes an optional string so it fits the localization event's delegate; the
            // argument itself is never read.
            res.localizationEvent += localize;
            fileManager.projectChangedEvent += FileManager_projectChangedEvent;
        }
        //***************************************************************
        private void eventsOff() {
            // undo all of the events triggered above
            btnOpen.MouseUp -= BtnOpen_Click;
            btnSaveAs.MouseUp -= BtnSaveAs_Click;
            btnNew.MouseUp -= BtnNew_Click;
            btnClose.MouseUp -= BtnClose_MouseUp;
            btnExport.MouseUp -= BtnExport_MouseUp;
            res.localizationEvent -= localize;
            fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
        }
        //***************************************************************
        private void FileManager_projectChangedEvent(string action, bool bInitial) {
            // setVisibility only assigns the tab source while a project is open, so this is the
            // step that empties the frame when the project closes.
            if (action == "close") { tab01.Source = null; }
            setVisibility();
            bind();
        }
        //***************************************************************
        private void setVisibility() {
            // One chained assignment gives Save As, Export and Close the same state: hidden while
            // no project is open, visible otherwise. New and Open are never changed here, so they
            // stay visible.
            btnSaveAs.Visibility = btnExport.Visibility = btnClose.Visibility = fileManager.isNotOpened ? Visibility.Hidden : Visibility.Visible;

            if (!fileManager.isNotOpened) {
                // Reached from Loaded and from every project-change event, so the tab source is
                // assigned whenever a project is open at either point.
                tab01.Source = (new Uri("../../tabs/tab01 Project.xaml", UriKind.Relative));
            }
        }
        //***************************************************************
        #region Events


        //***************************************************************
        private void BtnSaveAs_Click(object sender, EventArgs e) {
            fileManager.saveAsProject(false);
        }
        //***************************************************************
        private void BtnOpen_Click(object sender, EventArgs e) {
            fileManager.openProject();
        }
        //***************************************************************
        private void BtnNew_Click(object sender, EventArgs e) {
            fileManager.newProject();
        }
        //***************************************************************
        private void BtnClose_MouseUp(object sender, MouseButtonEventArgs e) {
            fileManager.closeProject();
        }
        //***************************************************************
        private static void BtnExport_MouseUp(object sender, MouseButtonEventArgs e) {
            try {
                // Exports whatever file name fileManager currently reports for the project. Any
                // exception is logged with its message through log.fatal rather than thrown out of
                // the mouse handler.
                ImportExport.export(fileManager.prjFileName);
            } catch (Exception ex) {
                log.fatal(log.eApp.VICADS, $"Export error :{ex.Message}", true);
            }

        }
        //***************************************************************
        private void localize(string name = "") {
            // Tooltip text goes through res.Str, and each button gets a normal and a hover icon by
            // resource name. This reruns on each localization event, so the panel follows a
            // language change.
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

            btnExport.ToolTip = res.Str("Export lanvozo project.");
            btnExport.ImageSource = res.imageSource("Export_Icon");
            btnExport.ImageSourceHover = res.imageSource("Export_Icon_H");
        }
    }
    //*******************************************************************
    #endregion
}
