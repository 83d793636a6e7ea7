/*
 * Hosts the print-options window for the field report. The constructor points three frames at
 * their pages and initializes report options for the field type. The Print button runs the report
 * once at least one material is chosen. Handlers are attached on load and detached on unload, and
 * a cancel raised by the style frame closes the window.
 */
namespace vList.ReportManager {

    using PDFCommon;
    using System;
    using System.Windows;
    using BelsaVia;
    using ZenbeRel;

    using static PDFCommon.ReportOptions;
    using static vListReports.reports.common.Options;

    public partial class Report_Field: Window {

        public Report_Field() {
            InitializeComponent();
            // FrameStyle.Page_Loaded reads the text after the '?' as its title, so this query sets
            // the heading shown in the style frame.
            frameStyle.Source = new Uri("../frames/FrameStyle.xaml?Field Reports Print Options", UriKind.Relative);
            framePrintOptions.Source = new Uri("./frames/Frame Print Options Field.xaml", UriKind.Relative);
            framePrintCustomization.Source = new Uri("./frames/Frame CompanyInfo.xaml", UriKind.Relative);

            log.info(log.eApp.reportManager, "Initializing report options");
            initialize_report_options(ReportOptions.eReportType.Field);
        }
        public void Page_Loaded(object sender, RoutedEventArgs e) {
            localize();
            eventsOn();
        }

        public void Page_Unloaded(object sender, RoutedEventArgs e) {
            eventsOff();
        }
        private void eventsOn() {
            // Detaching first keeps handlers from being attached twice if the window loads more
            // than once; removing a handler that is not attached does nothing.
            eventsOff();
            res.localizationEvent += this.localize;
            btnNext.Click += BtnNext_Click;
            FrameStyle.frameEvent += FrameStyle_frameEvent;
        }
        private void eventsOff() {
            res.localizationEvent -= this.localize;
            btnNext.Click -= BtnNext_Click;
            FrameStyle.frameEvent -= FrameStyle_frameEvent;
        }
        /// <summary>
        /// frameEvent is static, so a cancel from any FrameStyle page closes this window; the
        /// action string is ignored.
        /// </summary>
        private void FrameStyle_frameEvent(string action) {
            this.Close();
        }

        public void localize(string name = "") {
            txtPrintOptions.Text = "Print options";
            txtCustom.Text = "Customize";
            btnNext.Text = res.Str("Print");
        }

        private void BtnNext_Click(object? sender, EventArgs e) {
            btnNext.Selected = false;

            try {
                // At least one of welded, threaded or hangers must equal 1. Otherwise the user is
                // warned and the window stays open, and the cursor is left alone because
                // waitCursor was never called.
                if (opt.doWelded == 1 || opt.doThreaded == 1 || opt.doHangers == 1) {
                    res.waitCursor();
                    Report.run(vListReports.reports.common.Options.eReportType.field);
                }
                else {
                    MsgBox.Show("Please make a material selection.", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                    return;
                }
            }
            catch (Exception ex) {
                // The error is logged and execution falls through, so the cursor is restored and
                // the window closes whether or not the report succeeded.
                log.fatal(log.eApp.reportManager, "Field report unexpected error:" + ex.Message, true);
            }

            res.normalCursor(false);
            this.Close();
        }
    }
}
