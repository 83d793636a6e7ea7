/*
 * Runs the print-options window: it sets the icon, points three frame controls at their pages,
 * opens the project named by the first command-line argument, then localizes and wires the
 * buttons. Print commits the options frame, saves the report layout options, closes the window,
 * builds an HTML or PDF report next to the project file and opens it through the shell. The two
 * email buttons each open a new EmailOptions window for the project, marked "self" or "quote".
 * Every handler subscribed in eventsOn is removed again in eventsOff when the window closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.IO;
using configNameSpace;
using System.Diagnostics;
using ElvoLix;
using EmailOptionsNamespace;
using vCalcReports.frames;


namespace vCalcReports {
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window {
        public MainWindow() {
            this.Icon = ZenbeRel.res.imageSourceIcon("vInert_icon");
            InitializeComponent();

            // Frame navigation to these relative pack URIs does not finish inside the constructor,
            // so each frame's Content can still be null right after these lines.
            frameBOMOptions.Source = new Uri("frames/frameOXEOPrintOptions.xaml", UriKind.Relative);
            frameCompanyInfo.Source = new Uri("frames/frameCompanyInfo.xaml", UriKind.Relative);
            frameCustomize.Source = new Uri("frames/frameCustomize.xaml", UriKind.Relative);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e) {
            string cmd = "";
            // args[0] is the executable path, so args[1] is the first user argument; with no
            // argument cmd stays "" and openProject receives the empty string.
            string[] args = Environment.GetCommandLineArgs();

            if (args.Length > 1) {
                cmd = args[1];
            }

            vCalc.helpers.fileManager.openProject(cmd);

            // The string argument exists so localize matches the localizationEvent handler
            // signature; a direct call passes "".
            localize("");
            eventsOn();
        }
        private void Window_Closed(object sender, EventArgs e) {
            eventsOff();
        }

        #region =============== Events
        private void eventsOn() {
            // Unsubscribing first keeps a second eventsOn call from attaching handlers twice;
            // removing a handler that is not attached does nothing.
            eventsOff();
            ZenbeRel.res.localizationEvent += localize;

            btnPDF.MouseUp += BtnPDF_Click;
            btnSelf.MouseUp += BtnSelf_Click;
            btnQuote.MouseUp += BtnQuote_Click;
        }
        private void eventsOff() {
            ZenbeRel.res.localizationEvent -= localize;

            btnPDF.MouseUp -= BtnPDF_Click;
            btnSelf.MouseUp -= BtnSelf_Click;
            btnQuote.MouseUp -= BtnQuote_Click;
        }
        #endregion

        #region =============== Frame helpers
        private frames.frameOXEOPrintOptions getOptionsFrame() {
            // The as-cast yields null while the frame has not finished navigating or holds another
            // page type, and the caller then skips the commit through ?.
            return frameBOMOptions.Content as frames.frameOXEOPrintOptions;
        }
        #endregion

        #region =============== Event Handlers
        private void BtnPDF_Click(object sender, RoutedEventArgs e) {
            getOptionsFrame()?.CommitValues();

            ReportLayoutOptions.Save(configCAA.vCalcReportOptions);

            string mPath;

            this.Close();

            // The comparison is exact and ordinal: only "HTML" takes this branch, and "PDF",
            // "html" or null all produce a PDF.
            if (ReportLayoutOptions.Current.ReportType == "HTML") {
                xReportsNamespace.submittalHtml.create(vCalc.helpers.fileManager.prjFileName, false);
                // ChangeExtension swaps only the last extension, so job.prj becomes job.html in
                // the same folder.
                mPath = System.IO.Path.ChangeExtension(vCalc.helpers.fileManager.prjFileName, ".html");
            }
            else {
                xReportsNamespace.submittalPDF.create(vCalc.helpers.fileManager.prjFileName);
                mPath = System.IO.Path.ChangeExtension(vCalc.helpers.fileManager.prjFileName, ".pdf");
            }

            var process = new Process();
            process.StartInfo.FileName = mPath;
            process.StartInfo.ErrorDialog = true;
            process.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Normal;
            // Shell execute opens the report in whatever application is registered for .html or
            // .pdf, and ErrorDialog shows the system error dialog if that fails.
            process.StartInfo.UseShellExecute = true;
            process.Start();
        }
        private void BtnSelf_Click(object sender, EventArgs e) {
            btnSelf.Selected = false;
            // Show is modeless, so each click opens another independent EmailOptions window.
            new EmailOptions(vCalc.helpers.fileManager.prjFileName, "self").Show();
        }
        private void BtnQuote_Click(object sender, EventArgs e) {
            btnQuote.Selected = false;
            new EmailOptions(vCalc.helpers.fileManager.prjFileName, "quote").Show();
        }
        #endregion

        #region =============== Localization
        public void localize(string name = "") {
            this.Title = ZenbeRel.res.Str("Print options");

            btnPDF.Text = ZenbeRel.res.Str("Print");
            btnSelf.Text = ZenbeRel.res.Str("Send to self");
            btnQuote.Text = ZenbeRel.res.Str("Submit for quote");

            // The Print button is re-evaluated on every localization pass: TotalAgentQty 3 shows
            // it, while 2 or a null room collapses it.
            if (ElvoLix.table.room != null && ElvoLix.table.room.TotalAgentQty > 2) btnPDF.Visibility = Visibility.Visible;
            else btnPDF.Visibility = Visibility.Collapsed;
        }
        #endregion

    }
}
