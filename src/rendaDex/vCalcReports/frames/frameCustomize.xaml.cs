/*
 * Lets the user choose between PDF and HTML reports through a toggle and hosts a layout sub-page
 * that is visible only for PDF. Each Loaded reloads ReportLayoutOptions from the config path,
 * reuses or creates the layout page, sets the labels, binds the toggle and subscribes its click
 * handler. Each toggle click writes the choice into the options and saves it at once. Unloaded
 * commits through CommitSettings, unsubscribes, and clears the loaded flag.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using configNameSpace;
using ElvoLix;
using ZenbeRel;

namespace vCalcReports.frames {
    /// <summary>
    /// Interaction logic for frameCustomize.xaml
    /// </summary>
    public partial class frameCustomize : Page {
        /// <summary>
        /// Stays false until bindControls has set the toggle from the loaded options, so
        /// CommitSettings never copies a stale toggle state into the options.
        /// </summary>
        private bool settingsLoaded = false;

        public frameCustomize() {
            InitializeComponent();
        }

        #region =============== Events
        private void Page_Loaded(object sender, RoutedEventArgs e) {
            // Reloading on every Loaded means returning to this page picks up options saved
            // elsewhere since it was last shown.
            ReportLayoutOptions.Load(configCAA.vCalcReportOptions);
            initializeFrames();
            localize();
            bindControls();
            eventsOn();

            settingsLoaded = true;
        }
        private void Page_Unloaded(object sender, RoutedEventArgs e) {
            CommitSettings();

            eventsOff();

            settingsLoaded = false;
        }
        #endregion

        #region =============== Frame Maintenance
        private frameLayout layoutPage;
        private void initializeFrames() {
            // The layout page is created once and kept, so returning to this page reuses the same
            // instance and its state.
            if (this.layoutPage == null) this.layoutPage = new frameLayout();
            this.frameLayout.Content = layoutPage;
        }
        #endregion

        #region =============== Localization
        private void localize() {
            this.lblReportType.Text = res.Str("Report Type");
            this.lblReportTypePdf.Text = "PDF";
            this.lblReportTypeHtml.Text = "HTML";
        }
        #endregion

        #region =============== Controls
        private void bindControls() {
            this.tglReportType.Selected = string.Equals(ReportLayoutOptions.Current.ReportType, "PDF", StringComparison.OrdinalIgnoreCase);
            // Hidden keeps the layout area's space reserved, unlike Collapsed, so the page does
            // not shift when the type changes.
            this.frameLayout.Visibility = ReportLayoutOptions.Current.ReportType == "PDF" ? Visibility.Visible : Visibility.Hidden;
        }
        private void eventsOn() {
            eventsOff();
            tglReportType.Click += TglReportType_Click;
        }
        private void eventsOff() {
            tglReportType.Click -= TglReportType_Click;
        }
        #endregion

        #region =============== Event Handlers
        private void TglReportType_Click(object sender, EventArgs e) {
            updateReportTypeSettings();
            ReportLayoutOptions.Save(configCAA.vCalcReportOptions);
            this.frameLayout.Visibility = ReportLayoutOptions.Current.ReportType == "PDF" ? Visibility.Visible : Visibility.Hidden;
        }
        #endregion

        #region =============== Model Maintenance
        private void updateReportTypeSettings() {
            if (ReportLayoutOptions.Current == null) return;
            // A selected toggle means PDF and an unselected one means HTML.
            ReportLayoutOptions.Current.ReportType = tglReportType.Selected ? "PDF" : "HTML";
        }
        #endregion

        #region =============== Commit
        public void CommitSettings() {
            // If no layout page was created, the options are saved directly here; otherwise only
            // the layout page's CommitSettings is called.
            if (settingsLoaded) updateReportTypeSettings();
            if (this.layoutPage != null) layoutPage.CommitSettings();
            else ReportLayoutOptions.Save(configCAA.vCalcReportOptions);
        }
        #endregion
    }
}
