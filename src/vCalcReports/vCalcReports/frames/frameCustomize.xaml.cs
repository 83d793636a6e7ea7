/*
 * Holds the report settings page: a PDF/HTML report-type toggle and an embedded layout page. On
 * load it reads ReportLayoutOptions from configHA.vCalcReportOptions, creates the layout page
 * once, sets the toggle from the current report type and subscribes the click handler. Each toggle
 * click writes the choice into the options and saves them at once. On unload, or when a host calls
 * CommitSettings, the toggle value is pushed into the options and saving is handled by the layout
 * page when it exists.
 */
using System.Windows;
using System.Windows.Controls;
using configNameSpace;
using vCalcDataReports;
using ZenbeRel;

namespace vCalcReports.frames
{
    /// <summary>
    /// Interaction logic for frameCustomize.xaml
    /// </summary>
    public partial class frameCustomize : Page
    {
        private bool settingsLoaded;
        private frameLayout layoutPage;

        public frameCustomize()
        {
            InitializeComponent();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Must run before bindControls, which reads Current.ReportType.
            ReportLayoutOptions.Load(configHA.vCalcReportOptions);

            initializeFrames();
            localize();
            bindControls();
            eventsOn();
            settingsLoaded = true;
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            CommitSettings();
            eventsOff();
            // Cleared so a later CommitSettings call does not push the toggle into a model this
            // page has not loaded.
            settingsLoaded = false;
        }

        // Creates the layout page once and shows it in the layout frame.
        private void initializeFrames()
        {
            if (layoutPage is null) layoutPage = new frameLayout();
            this.frameLayout.Content = layoutPage;
        }

        private void localize()
        {
            tabCompanyInfo.Header = res.Str("Company Information");
            tabLayout.Header = res.Str("Layout");

            lblReportType.Text = res.Str("Report Type");
            lblReportTypePdf.Text = "PDF";
            lblReportTypeHtml.Text = "HTML";
        }

        private void bindControls()
        {
            // The comparison ignores case, so "pdf" also turns the toggle on; any other value,
            // null included, shows HTML.
            tglReportType.Selected = string.Equals(vCalcDataReports.ReportLayoutOptions.Current.ReportType, "PDF", System.StringComparison.OrdinalIgnoreCase);
        }

        private void eventsOn()
        {
            // Removing the handler first leaves exactly one subscription after repeated loads.
            eventsOff();
            tglReportType.Click += TglReportType_Click;
        }

        private void eventsOff()
        {
            tglReportType.Click -= TglReportType_Click;
        }

        private void TglReportType_Click(object sender, System.EventArgs e)
        {
            updateReportTypeSettings();
            ReportLayoutOptions.Save(configHA.vCalcReportOptions);
        }

        private void updateReportTypeSettings()
        {
            if (ReportLayoutOptions.Current is null) return;
            // A selected toggle gives "PDF"; an unselected one gives "HTML".
            ReportLayoutOptions.Current.ReportType = tglReportType.Selected ? "PDF" : "HTML";
        }

        public void CommitSettings()
        {
            // Only update the model after Page_Loaded has loaded it.
            if (settingsLoaded) updateReportTypeSettings();

            // If the layout page exists, saving goes through its CommitSettings; otherwise the
            // options are saved here.
            if (layoutPage is not null) layoutPage.CommitSettings();
            else ReportLayoutOptions.Save(configHA.vCalcReportOptions);
        }
    }
}
