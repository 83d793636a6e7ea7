/*
 * Stocklist dialog with two panels: print options, and e-mail options for submitting the stocklist
 * for a quote. The Quote and Back buttons swap which panel is visible. Print runs the stocklist
 * report. Submit checks the contact e-mail, branch and phone, runs the report and hands the
 * project path to BuildForEmail.create, which packages and posts the request. Options are
 * initialized for stock_list in the constructor, before Page_Loaded wires the events.
 */
namespace vList.ReportManager;

/// <summary>
/// Interaction logic for StockList.xaml
/// </summary>
public partial class Report_Stocklist : Window
{
    public Report_Stocklist( )
    {
        InitializeComponent();
        frameStyle.Source = new Uri("../frames/FrameStyle.xaml?Stocklist Print Options" + "?done", UriKind.Relative);
        framePrintOptions.Source = new Uri("./frames/Frame Print Options StockList.xaml", UriKind.Relative);
        framePrintCustomization.Source = new Uri("./frames/Frame CompanyInfo.xaml", UriKind.Relative);
        frameEmailOptions.Source = new Uri("./frames/Frame EmailOptions.xaml", UriKind.Relative);

        // The e-mail panel starts hidden; BtnQuote_Click and btnBack_Click toggle it against
        // stockListOptions so that only one panel shows at a time.
        eMailOptions.Visibility = Visibility.Collapsed;
        Icon = res.imageSourceIcon("viking1");
        
        log.info(log.eApp.reportmanager, "Initializing report options");
        ReportOptions.initialize_report_options(ReportOptions.eReportType.stock_list);
    }
    public void Page_Loaded(object sender, RoutedEventArgs e)
    {
        localize();
        eventsOn();
    }
    public void Page_Unloaded(object sender, RoutedEventArgs e)
    {
        eventsOff();
    }

    void eventsOn( )
    {
        // Unsubscribing first stops a repeated Page_Loaded from attaching the handlers twice.
        eventsOff();
        res.localizationEvent += new res.localizationEventDelegate(this.localize);

        btnPrint.Click += new EventHandler(BtnPrint_Click);
        btnQuote.Click += new EventHandler(BtnQuote_Click);

        FrameStyle.frameEvent += new FrameStyle.eventDeligate(FrameStyle_frameEvent);
    }

    void eventsOff()
    {
        res.localizationEvent -= new res.localizationEventDelegate(this.localize);
        btnPrint.Click -= new EventHandler(BtnPrint_Click);
        btnQuote.Click -= new EventHandler(BtnQuote_Click);
        FrameStyle.frameEvent -= new FrameStyle.eventDeligate(FrameStyle_frameEvent);
    }
    private void FrameStyle_frameEvent(string action)
    {
        Close();
    }
    void BtnQuote_Click(object? sender, EventArgs e)
    {
        eMailOptions.Visibility = System.Windows.Visibility.Visible;
        stockListOptions.Visibility = System.Windows.Visibility.Collapsed;
    }
    public void localize(string name = "")
    {
        txtPrintOptions.Text = "Print options"; 
        txtCustom.Text = "Customize";
        btnPrint.Text = res.Str("Print");
        btnQuote.Text = res.Str("Submit for quote");
        btnSubmit.Text = "Submit";
        btnBack.Text = "Back";
    }
    void BtnPrint_Click(object? sender, EventArgs e)
    {
        // The selected state is cleared before the report runs, so it is reset even if the run
        // throws.
        btnPrint.Selected = false;

        try
        {
            // Close sits inside the try, so if the report throws, the dialog stays open; the
            // cursor is restored in both cases.
            res.waitCursor();
            Report.run(Options.eReportType.stock_list);
            Close();
        }
        catch (Exception ex)
        {
            log.fatal(log.eApp.reportmanager, "run stocklist button click unexpected error:" + ex.Message);
        }
        res.normalCursor(false);
    }
    void btnCancel_MouseUp(object sender, MouseButtonEventArgs e)
    {
        Close();
    }

    private void btnSubmit_Click(object sender, EventArgs e)
    {
        btnSubmit.Selected = false;

        // The checks run in the order e-mail, branch, phone. The first one that fails shows its
        // message and returns before the wait cursor is set; a whitespace-only e-mail or branch
        // counts as empty.
        if (BelsaVia.VikingEmail.Options.Email.Trim().Length == 0)
        {
            MsgBox.Show(res.Str("Please enter an e-mail address"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (CYNOTORBranch.BranchVFS.Trim().Length == 0)
        {
            MsgBox.Show(res.Str("Please select a branch"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (!BelsaVia.VikingEmail.IsValidPhone(BelsaVia.VikingEmail.Options.Phone))
        {
            MsgBox.Show(res.Str("Please a valid phone number"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        res.waitCursor();
        log.warn(log.eApp.reportmanager, "btnSubmit_Click start");

        // The report is run with false as its second argument; BuildForEmail then zips the file
        // named by Options.opt.pdfName together with the project file.
        Report.run(Options.eReportType.stock_list, false);

        log.warn(log.eApp.reportmanager, "btnSubmit_Click create email");
        // isSelfOnly is left at false, so the request is tracked as emailquote rather than
        // emailself.
        vReportsNamespace.BuildForEmail.create(Options.opt.projectFullPath);

        res.normalCursor(false);

        log.warn(log.eApp.reportmanager, "btnSubmit_Click end");
        // The dialog closes once create returns; create reports its own outcome by a message box
        // or the log.
        Close();
    }
    private void btnBack_Click(object sender, EventArgs e)
    {
        eMailOptions.Visibility = System.Windows.Visibility.Collapsed;
        stockListOptions.Visibility = System.Windows.Visibility.Visible;
    }


}
