/*
 * Shop report dialog. The constructor loads the print-option and company-info frames and
 * initializes report options for the shop report type; Page_Loaded then sets the texts and
 * subscribes to events. The print button runs the shop report only when at least one of welded,
 * threaded or hanger material is selected, and then closes the window; a frame event also closes
 * it.
 */
namespace vList.ReportManager;

/// <summary>
/// Interaction logic for Shop.xaml
/// </summary>
public partial class Report_Shop : Window
{
    public Report_Shop( )
    {
        InitializeComponent( );
        frameStyle.Source = new Uri("../frames/FrameStyle.xaml?Shop Reports " + " Print Options?done", UriKind.Relative);
        framePrintOptions.Source = new Uri("./frames/Frame Print Options Shop.xaml", UriKind.Relative);
        framePrintCustomization.Source = new Uri("./frames/Frame CompanyInfo.xaml", UriKind.Relative);
        Icon = res.imageSourceIcon("viking1");

        log.info(log.eApp.reportmanager, "Initializing report options");
        ReportOptions.initialize_report_options(ReportOptions.eReportType.shop_report);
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
        eventsOff();
        // localize takes an optional string so it can serve as the localization handler; when the
        // language changes, the captions are set again.
        res.localizationEvent += new res.localizationEventDelegate(this.localize);
        btnNext.Click += new EventHandler(BtnNext_Click);

        FrameStyle.frameEvent += new FrameStyle.eventDeligate(FrameStyle_frameEvent);
    }
    void eventsOff( )
    {
        res.localizationEvent -= new res.localizationEventDelegate(this.localize);
        btnNext.Click -= new EventHandler(BtnNext_Click);
        FrameStyle.frameEvent -= new FrameStyle.eventDeligate(FrameStyle_frameEvent);
    }
    private void FrameStyle_frameEvent(string action)
    {
        Close();
    }

    public void localize(string name = "")
    {
        txtPrintOptions.Text = "Print options";
        txtCustom.Text = "Customize";

        btnNext.Text = res.Str("Print");
    }
    void BtnNext_Click(object? sender, EventArgs e)
    {
        // Clearing the selected state first means it is reset even when the material check returns
        // early.
        btnNext.Selected = false;

        try
        {
            // A flag counts as selected only when it equals exactly 1.
            if (Options.opt.doWelded == 1 || Options.opt.doThreaded == 1 || Options.opt.doHangers == 1)
            {
                res.waitCursor();
                Report.run(Options.eReportType.shop_report);
            }
            else
            {
                // Without a material selection the dialog stays open, and because the cursor was
                // never changed there is nothing to restore.
                MsgBox.Show("Please make a material selection.", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
        }
        catch (Exception ex)
        {
            // A failed run is logged as fatal and execution carries on below, so the cursor is
            // restored and the window closes either way.
            log.fatal(log.eApp.reportmanager, "Shot report unexpected error:" + ex.Message);
        }

        res.normalCursor(false);
        Close();
    }
}
