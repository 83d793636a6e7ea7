/*
 * Collects e-mail options for sending a report. The window loads its options page into a frame and
 * checks that an address and a branch are set. It then generates the HTML report without tracking
 * and builds the e-mail from the project path. Both the previous button and cancel close this
 * window and reopen Report_Stocklist as a modal dialog.
 */
namespace vList.ReportManager {

    using vReportsNamespace;
    using ZenbeRel;
    using BelsaVia;
    using System;
    using System.Windows;
    using static BelsaVia.VikingEmail;
    using System.Windows.Input;

    public partial class EmailOptions: Window {

        private readonly string projectName;

        public EmailOptions(string projectName) {
            this.projectName = projectName;
            InitializeComponent();
            frameEmailOptions.Source = new Uri("./frames/Frame EmailOptions.xaml", UriKind.Relative);
            // The buttons are wired here rather than in eventsOn, which is empty, so these
            // handlers are attached once per window.
            btnNext.Click += BtnNext_Click;
            btnPrev.Click += BtnPrev_Click;
        }

        private void BtnPrev_Click(object? sender, EventArgs e) {
            // Reuses the cancel path; the null event arguments are never read there.
            btnCancel_MouseUp(sender!, (null as MouseButtonEventArgs)!);
        }

        private void BtnNext_Click(object? sender, EventArgs e) {
            btnNext.Selected = false;
            // The checks run in order, e-mail address first and branch second; either failure
            // returns before the wait cursor is set.
            if (!validate()) { return; }
            if (BelsaVia.CYNOTORBranch.BranchVFS.Trim().Length == 0) {
                MsgBox.Show(res.Str("Please select a branch"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }

            res.waitCursor();

            // Passing tracking false skips the Tracking record. Report.run also calls showReport,
            // which opens opt.pdfName unless the report type is rebar.
            Report.run(vListReports.reports.common.Options.eReportType.html, false);
            BuildForEmail.create(vListReports.reports.common.Options.opt.projectFullPath, false);

            res.normalCursor(false);
            this.Close();
        }
        private bool validate() {

            if (Options.Email.Trim().Length == 0) {
                MsgBox.Show(res.Str("Please enter an e-mail address"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return false;
            }
            return true;
        }

        public void Page_Loaded(object sender, RoutedEventArgs e) {
            localize();
            eventsOn();
        }

        public void Page_Unloaded(object sender, RoutedEventArgs e) {
        }
        private void eventsOn() {
        }

        public void localize() {
            btnNext.Text = res.Str("Send");
            btnPrev.Text = res.Str("Cancel");
            lblTitle.Text = "E-mail options";
        }

        private void btnCancel_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            // The window closes first, then ShowDialog blocks until Report_Stocklist is closed.
            this.Close();
            Window f = new Report_Stocklist();
            f.ShowDialog();
        }

    }
}
