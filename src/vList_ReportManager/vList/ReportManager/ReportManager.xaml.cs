/*
 * Opens the report menu for one project. The constructor loads options from the named JSON, then
 * company info and the project table, and wires six menu buttons; each button opens a report
 * dialog modally and closes this window once that dialog returns. A shared static progress window,
 * qt, shows messages raised by the optimizer and the PDF utilities through ProgressEvent, and
 * BuildForEmail also reaches it to hide it. eventsOn makes the subscriptions to static events;
 * Page_Unloaded drops them and closes the progress window.
 */
using vListReports.reports.common;

namespace vList.ReportManager;

public partial class ReportManager : Window
{
    /// <summary>
    /// Static so other classes can reach the progress window; it is null before construction and
    /// after Page_Unloaded, so users check it for null.
    /// </summary>
    public static quickText qt;
    public ReportManager(string jsonName)
    {
        // Options must be read first: table.open takes its path from Options.opt.projectFullPath,
        // and later handlers read Options.opt.
        Options.read(jsonName);
        Company_Info.init();
        table.open(Options.opt.projectFullPath);
        InitializeComponent();

        localize();
        bind();
        eventsOn();
        frameStyle.Source = new Uri("./frames/FrameStyle.xaml?Select a report to print?done", UriKind.Relative);

        // localize has already set Icon above, so the icon set here is the one that stays.
        Icon = res.imageSourceIcon("viking1");
        // The progress window is shown and then collapsed at once; it stays hidden until
        // ProgressEvent makes it visible.
        qt = new();
        qt.Show();
        qt.Visibility = Visibility.Collapsed;
    }
    void eventsOn( )
    {
        // Unsubscribing first stops a repeated call from attaching each handler twice; removing a
        // fresh delegate works because delegates compare equal by target and method.
        eventsOff();

        btnStockList.Click += new EventHandler(BtnStockList_Click);
        btnShopReports.Click += new EventHandler(BtnShopReports_Click);
        btnShopLabels.Click += new EventHandler(BtnShopLabels_Click);
        btnFieldReports.Click += new EventHandler(BtnFieldReports_Click);
        btnFieldStockList.Click += new EventHandler(BtnFieldStockList_Click);
        btnLooseOnly.Click += new EventHandler(BtnLooseOnly_Click);
                                              
        // These three events are static, so they keep this window referenced until eventsOff runs
        // in Page_Unloaded.
        FrameStyle.frameEvent += new FrameStyle.eventDeligate(FrameStyle_frameEvent);
        vListReports.optimizer.projOptimizer.Event += ProgressEvent;
        vListReports.reports.common.PdfUtils.Event += ProgressEvent;
    }
    void eventsOff( )
    {
        btnStockList.Click -= new EventHandler(BtnStockList_Click);
        btnShopReports.Click -= new EventHandler(BtnShopReports_Click);
        btnShopLabels.Click -= new EventHandler(BtnShopLabels_Click);
        btnFieldReports.Click -= new EventHandler(BtnFieldReports_Click);
        btnFieldStockList.Click -= new EventHandler(BtnFieldStockList_Click);
        btnLooseOnly.Click -= new EventHandler(BtnLooseOnly_Click);
                                               
        FrameStyle.frameEvent -= new FrameStyle.eventDeligate(FrameStyle_frameEvent);
        vListReports.optimizer.projOptimizer.Event -= ProgressEvent;
        vListReports.reports.common.PdfUtils.Event -= ProgressEvent;
    }
    /// <summary>
    /// May be raised off the UI thread, so the update goes through the Dispatcher at Background
    /// priority; Invoke blocks the raising thread until the UI thread has run it. Every exception
    /// is swallowed, so reporting progress cannot stop the caller's work, and action is ignored.
    /// </summary>
    void ProgressEvent(string action, string msg)
    {
        if (qt == null) return;
        try
        {
            Dispatcher.Invoke(() =>
            {
                try
                {
                    qt.Visibility = Visibility.Visible;
                    qt.set(msg);
                }
                catch
                {
                }
            }, System.Windows.Threading.DispatcherPriority.Background);
        }
        catch
        {
        }
    }
    /// <summary>
    /// Any frame event closes the manager; action is not inspected.
    /// </summary>
    private void FrameStyle_frameEvent(string action)
    {
        Close();
    }
    /// <summary>
    /// Each report button opens its dialog modally and closes the manager after the dialog returns,
    /// whatever the dialog did.
    /// </summary>
    void BtnFieldStockList_Click(object? sender, EventArgs e)
    {
        new Report_Field().ShowDialog();
        Close();
    }
    void BtnFieldReports_Click(object? sender, EventArgs e)
    {
        new Report_MasterSheet().ShowDialog();
        Close();
    }
    void BtnShopLabels_Click(object? sender, EventArgs e)
    {
        new Report_Labels().ShowDialog();
        Close();
    }
    void BtnShopReports_Click(object? sender, EventArgs e)
    {
        new Report_Shop().ShowDialog();
        Close();
    }
    void BtnStockList_Click(object? sender, EventArgs e)
    {
        new Report_Stocklist().ShowDialog();
        Close();
    }
    void BtnLooseOnly_Click(object? sender, EventArgs e)
    {
        // With zero loose parts the user is told, the fact is logged and the manager stays open.
        if (ReportData.getTotalLoose() == 0)
        {
            MessageBox.Show("No Loose Parts Found.  Loose Only Report will not be generated.", "Loose Only Report", MessageBoxButton.OK, MessageBoxImage.Information);
            log.info(log.eApp.reportmanager, "No Loose Parts Found.  Loose Only Report will not be generated.");
            return;
        }
        new Report_LooseOnly().ShowDialog();
        Close();
    }
    private void Page_Loaded(object sender, RoutedEventArgs e)
    {
        // A blank or whitespace-only name, e.g. "  ", trims to length 0, so the manager warns and
        // closes right after loading.
        if (Options.opt.project_name.Trim().Length == 0)
        {
            MessageBox.Show("Your project does not have a name." + Environment.NewLine + "Please name it and try again.", "Project Name Missing", MessageBoxButton.OK, MessageBoxImage.Warning);
            this.Close();
        }
    }
    private void Page_Unloaded(object sender, RoutedEventArgs e)
    {
        // Leaving qt null makes later ProgressEvent calls and hideProgress do nothing.
        eventsOff();
        qt?.Close();
        qt = null;
    }
    /// <summary>
    /// Captions do not follow the button names: btnFieldStockList reads Field reports and
    /// btnFieldReports reads Master sheets, which matches the dialogs they open.
    /// </summary>
    public void localize()
    {
        Icon = res.imageSourceIcon("vList_icon");
        btnStockList.Text = "Stocklist";
        btnShopLabels.Text = "Shop labels";
        btnShopReports.Text = "Shop reports";
        btnFieldStockList.Text = "Field reports";
        btnFieldReports.Text = "Master sheets";
        btnLooseOnly.Text = "Loose only";
    }
    void bind() { }
}
