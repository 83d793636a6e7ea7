/*
 * Main window of the report printer. The constructor takes the project path and tracking data from
 * the command line and opens the project. Only if that succeeds does it load company info and
 * layout options, build the tab frames and hook the events; otherwise it returns early and leaves
 * the frames null, which later code guards with null checks. Choosing a design area rereads that
 * area, the sprinklers and the design information. Print commits the customization frames, then
 * produces an HTML report, a PDF report or both while a progress bar is shown.
 */
using System;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Windows;
using System.Windows.Controls;

using vCalcReports.frames;


namespace vCalcReports
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public string projectFullPath = "";
        public string trackingJsonData = "";

        frames.frameProjectInformation frameProjectInfo;
        frames.frameDesignInformation frameDesignInfo;
        frames.frameCompanyInfo frameCompanyInformation;
        frames.frameCustomize frameCustomization;
        vCalc.frames.frame03_ScreenShots frameScreenShots;


        public MainWindow()
        {
            ZenbeRel.res.setCulture(configNameSpace.configHA.language);
            Icon = ZenbeRel.res.imageSourceIcon("vCalc_icon");
            InitializeComponent();
            String[] args = Environment.GetCommandLineArgs();
            // Index 0 of GetCommandLineArgs is the executable path, so args[1] is the project file
            // and args[2] the tracking data. Missing arguments leave the empty defaults.
            if (args.Length > 1)
            {
                projectFullPath = args[1];
            }
            if (args.Length > 2)
            {
                trackingJsonData = args[2];
            }
            // A nonzero result means the project did not open, and everything below, including the
            // event wiring, is then skipped.
            if (vCalc.helpers.fileManager.openProject(projectFullPath) != 0) return;
            vCalcDataReports.Company_Info.init();
            vCalcDataReports.Company_Info.read();
            vCalcDataReports.ReportLayoutOptions.Load(configNameSpace.configHA.vCalcReportOptions);

            // The window and the project frame both bind to the shared projectInformation object
            // from table.
            this.DataContext = vCalcDataReports.table.projectInformation;

            progressReport.Visibility = Visibility.Hidden;

            reloadCombo();
            initializeFrames();
            eventsOn();
            localize();
            bindControls();
            BelsaVia.FrameUtils.setVideoFrame(frameHelpVideo, configNameSpace.configHA.title, 1005);
        }

        private void initializeFrames()
        {
            // Project Information
            frameProjectInfo = new frameProjectInformation();
            frameProjectInfo.DataContext = vCalcDataReports.table.projectInformation;
            frameScreenShots = new vCalc.frames.frame03_ScreenShots();
            frameProjectInfo.frameScreenShots.Navigate(frameScreenShots);
            frameProjectInformation.Content = frameProjectInfo;

            // Design Area
            frameDesignInfo = new frameDesignInformation();
            frameDesignInformation.Content = frameDesignInfo;

            // Customize - Company information
            frameCompanyInformation = new frameCompanyInfo();
            frameCustomization = new frameCustomize();
            frameCustomization.frameCompanyInfo.Content = frameCompanyInformation;
            frameCustomize.Content = frameCustomization;
        }
        private void eventsOn()
        {
            btnPrint.Click += BtnPrint_Click;
            cbxDesignArea.SelectionChanged += CbxDesignArea_SelectionChanged;
            Closing += MainWindow_Closing;
        }

        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            vCalc.helpers.fileManager.close();
        }

        private void CbxDesignArea_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (((ComboBox)sender).SelectedValue == null) return;
            // The cast expects the id value to be an Int64, which is how SQLite integer columns
            // come back.
            Int64 id = (Int64)((ComboBox)sender).SelectedValue;
            vCalcDataReports.table.designAreas.read(id);
            vCalcDataReports.table.sprinklers.read();
            refreshDesignAreaInfo();
            frameScreenShots?.RefreshScreenShots();
        }
        private void refreshDesignAreaInfo()
        {
            if (frameDesignInfo == null) return;
            vCalcDataReports.table.designAreasInfo.read();
            // Clearing DataContext first makes WPF rebind even when designAreasInfo is the same
            // object as before, since assigning the same reference raises no change.
            frameDesignInfo.DataContext = null;
            frameDesignInfo.DataContext = vCalcDataReports.table.designAreasInfo;
            frameDesignInfo.Localize();
        }
        private void reloadCombo()
        {
            vCalcDataReports.table.designAreas.read();
            // The handler is detached while the source and selection are set, so that filling the
            // combo and selecting the current area does not run the selection reload. It is
            // attached again afterwards.
            this.cbxDesignArea.SelectionChanged -= CbxDesignArea_SelectionChanged;
            this.cbxDesignArea.ItemsSource = vCalcDataReports.table.designAreas.dt.DefaultView;
            this.cbxDesignArea.DisplayMemberPath = "name";
            this.cbxDesignArea.SelectedValuePath = "id";
            this.cbxDesignArea.SelectedValue = vCalcDataReports.table.designAreas.Id;
            this.cbxDesignArea.SelectionChanged += CbxDesignArea_SelectionChanged;
        }

        void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The constructor builds the frames but never calls refreshDesignAreaInfo, so the
            // first design-area information and screenshots are loaded here once the window is
            // shown.
            localize();
            refreshDesignAreaInfo();
            frameScreenShots?.RefreshScreenShots();


        }
        private void bindControls()
        {
        }

        public void localize()
        {


            lblDesignArea.Text = ZenbeRel.res.Str("Design area");
            // The header shows only the file name, and the tooltip gives the full path.
            txtBlkProjectName.Text = Path.GetFileName(projectFullPath);
            txtBlkProjectName.ToolTip = projectFullPath;


            this.Title = ZenbeRel.res.Str("Print Hydraulic Calculation Report");
            tabProjectInformation.Header = ZenbeRel.res.Str("Project");
            tabDesignInformation.Header = ZenbeRel.res.Str("Design Area");
            tabCustomize.Header = ZenbeRel.res.Str("Customize");
            frameProjectInfo?.Localize();
            frameDesignInfo?.Localize();
            frameCompanyInformation?.Localize();
            btnPrint.Text = ZenbeRel.res.Str("Print");



        }

        private void BtnPrint_Click(object sender, EventArgs e)
        {
            frameCompanyInformation?.CommitSettings();
            frameCustomization?.CommitSettings();
            this.btnPrint.Selected = false;
            // The print button is hidden and the progress bar shown for the length of the
            // synchronous printSelectedReport call, then the two are swapped back.
            btnPrint.Visibility = Visibility.Hidden;
            progressReport.Visibility = Visibility.Visible;
            progressReport.Margin = new Thickness(0, 0, 10, 0);
            progressReport.Minimum = 0;
            progressReport.Maximum = getProgressMaximum();
            progressReport.Value = 1;
            printSelectedReport();
            progressReport.Visibility = Visibility.Hidden;
            btnPrint.Visibility = Visibility.Visible;
        }

        private bool shouldPrintBothReportTypes()
        {
            return configNameSpace.configCommon.isScottMachine;
        }

        private bool isHtmlReportSelected()
        {
            // The comparison ignores case, so "html" also matches; any other value, or null, falls
            // through to PDF.
            return string.Equals(vCalcDataReports.ReportLayoutOptions.Current.ReportType, "HTML", StringComparison.OrdinalIgnoreCase);
        }

        private int getProgressMaximum()
        {
            // HTML output, alone or together with PDF, uses a maximum of 18 and PDF alone uses 16;
            // the bar starts at 1.
            if (shouldPrintBothReportTypes() || isHtmlReportSelected())
                return 18;

            return 16;
        }

        private void printSelectedReport()
        {
            // When the configCommon flag is set, both reports are made, HTML first and then PDF,
            // whatever report type is selected.
            if (shouldPrintBothReportTypes())
            {
                vReportsNamespace.xSubmittal.create(vCalc.helpers.fileManager.prjFileName, this);
                vReportsNamespace.printPdf.create(vCalc.helpers.fileManager.prjFileName, this);
                return;
            }

            if (isHtmlReportSelected())
            {
                vReportsNamespace.xSubmittal.create(vCalc.helpers.fileManager.prjFileName, this);
                return;
            }

            vReportsNamespace.printPdf.create(vCalc.helpers.fileManager.prjFileName, this);
        }
    }
}
