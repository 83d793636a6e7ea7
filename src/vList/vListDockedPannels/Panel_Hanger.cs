/*
 * Docked panel page that shows a hanger selection frame and a hanger options frame, and keeps the
 * shared hanger table's image width in step with the panel's width. The constructor applies
 * localization and binding. Loaded hooks the localization, project-change and resize events, then
 * replays a "load" project change to fill the frames; Unloaded unhooks them. Each resize writes
 * the new width into vListData.table.hangers and raises that table's event.
 */
using vList;
using System;
using System.Windows;
using System.Windows.Controls;
using ZenbeRel;
using BelsaVia;
using vList.helpers;
using vListData;
using LANVOZO;

namespace vListDockedPannels {
    /// <summary>
    /// Associate UI with code
    /// </summary>
    public partial class Panel_Hanger : Page {
        //***************************************************************
        // initial activity 
        //***************************************************************
        #region initial activity
        public Panel_Hanger() {
            InitializeComponent();
            localize();
            bind();
        }
        //***************************************************************
        private void Window_Loaded(object sender, RoutedEventArgs e) {
            eventsOn();
            FileManager_projectChangedEvent("load", false);
        }
        //***************************************************************
        private void Page_Unloaded(object sender, RoutedEventArgs e) {
            eventsOff();
        }
        #endregion
        //***************************************************************
        // bind() - invoked whenever the data structure behind the dialog changes
        private void bind() {
        }
        //***************************************************************
        private void eventsOn() {
            // Unhooking first keeps a repeated Loaded from subscribing the same handlers twice.
            eventsOff();
            res.localizationEvent += localize;
            fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            SizeChanged += Panel_Hanger_SizeChanged;
        }
        //***************************************************************
        private void eventsOff() {
            res.localizationEvent -= localize;
            fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
            SizeChanged -= Panel_Hanger_SizeChanged;
        }
        //***************************************************************
        #region Events
        private void Panel_Hanger_SizeChanged(object sender, SizeChangedEventArgs e) {
            // All events, SizeChanged included, are unhooked while the width is pushed to the
            // table, so a layout change caused by that work cannot re-enter this handler. Any
            // exception is discarded, and the events are hooked again afterwards either way.
            eventsOff();
            try {
                determineImageSize();
                vListData.table.hangers.raiseEvent();
            } catch {

            }
            eventsOn();
        }
        //***************************************************************
        private void determineImageSize() {
            // Half of the width left after a 30-unit allowance: an ActualWidth of 330 gives (330 -
            // 30) / 2 = 150. Widths under 30 give a negative value, which is stored unchanged.
            double imageWidth = (ActualWidth - 30) / 2;

            vListData.table.hangers.ImageWidth = imageWidth;
        }
        //***************************************************************
        // reset the panel whenever the project is loaded or unloaded
        private void FileManager_projectChangedEvent(string action, bool bInitial) {
            // Only the selection frame is cleared on close; the options frame keeps its page.
            if (action == "close") {
                frameSource.Source = null;
            } else {
                frameSource.Source = new Uri("../../tabs/frames/frame hangerSelect.xaml?Revit", UriKind.Relative);
                optionSource.Source = new Uri("../../frames/frame hangerOptions.xaml", UriKind.Relative);
                // The null arguments are never read by the size handler. This call sets the image
                // width for the frames just loaded.
                Panel_Hanger_SizeChanged(null, null);
            }
            bind();
        }
        //***************************************************************
        private void localize(string name = "") {
        }
        //***************************************************************
        // project information config was loaded
        private void ProjectInformation_configChangedEvent(string configName) {

        }
        //***************************************************************
        #endregion
    }
}
