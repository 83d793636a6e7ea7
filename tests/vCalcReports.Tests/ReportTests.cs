using BelsaVia;
using configNameSpace;
using UglyToad.PdfPig;
using vCalc.helpers;
using vCalcDataReports;
using vReportsNamespace;
using Xunit;

namespace vCalcReports.Tests
{
    // The report program's jobs on a small calculated project (Data/results.sql on the shipped
    // template): open it as the window does at its start, then print the PDF report or the HTML
    // submittal.
    public class ReportTests : IDisposable
    {
        readonly int messages = TestSupport.Screen.Shown.Count;

        public ReportTests()
        {
            // The help video list would be fetched from the maker's server: none here.
            HelpVideos.videoList[configHA.title] = new List<HelpVideos.Video>();
            File.Copy(Path.Combine(AppContext.BaseDirectory, "data", "submittal.html"), configHA.HAData + "submittal.html", true);
            File.Delete(configHA.CompanyInfoFilePath);
            File.Delete(configHA.vCalcReportOptions);
        }

        public void Dispose() => fileManager.close();

        // What MainWindow does at its start before the window shows.
        static string Open(string project)
        {
            Assert.Equal(0, fileManager.openProject(project));
            Company_Info.init();
            Company_Info.read();
            ReportLayoutOptions.Load(configHA.vCalcReportOptions);
            return project;
        }

        static string PdfText(string file)
        {
            using var pdf = PdfDocument.Open(file);
            return string.Join(" ", pdf.GetPages().SelectMany(p => p.GetWords()).Select(w => w.Text));
        }

        [Fact]
        public void The_PDF_report_holds_the_project_its_supply_analysis_and_its_pipes_and_is_opened()
        {
            string project = Open(Desktop.Project("Warehouse 12.vdb"));

            printPdf.create(fileManager.prjFileName, Desktop.Window);

            string pdf = Path.ChangeExtension(project, ".pdf");
            Assert.Contains(pdf, Desktop.Opened);
            string text = PdfText(pdf);
            Assert.Contains("Warehouse 12 Design Area: Area A", text);
            Assert.Contains("Location Springfield", text);
            Assert.Contains("Occupancy Ordinary Hazard 1", text);
            // Supply at 80 psi static, 60 psi residual at 1000 gpm: at 60 gpm (two sprinklers of
            // 30 gpm) it gives 79.89 psi, 39.89 psi above the 40 psi that the system needs; with
            // the 250 gpm of hose 77.71 psi.
            Assert.Contains("Supply Pressure Available 79.89 psi Safety Margin 39.89 psi", text);
            Assert.Contains("Supply Pressure Available w/ Hose 77.71 psi Safety Margin w/ Hose 37.71 psi", text);
            Assert.Contains("S1 10.00 5.60 0.00 0.00 28.70 30.00", text);
            Assert.Contains("Schedule 40 SRC N2 2\" 20.000 10.00 30.00", text);
            Assert.Contains("EQL Details", text);
            Assert.Equal(messages, TestSupport.Screen.Shown.Count);
        }

        [Fact]
        public void The_HTML_submittal_fills_every_mark_of_the_template_with_the_project()
        {
            string project = Open(Desktop.Project("Warehouse 12.vdb"));

            xSubmittal.create(fileManager.prjFileName, Desktop.Window);

            string html = Path.ChangeExtension(project, ".html");
            Assert.Contains(html, Desktop.Opened);
            string text = File.ReadAllText(html);
            Assert.DoesNotMatch("%[A-Z_]+%", text);
            Assert.Contains("<dd class=\"a\">ProjectName: Warehouse 12</dd>", text);
            Assert.Contains("Results for design area Area A", text);
            Assert.Contains("<tr><td>Safety Margin w/ Hose</td><td>37.71 psi</td></tr>", text);
            Assert.Contains("<tr><td>S2</td><td>10.00</td><td>5.60</td>", text);
            Assert.Contains("<tr><td>Tee</td><td>T</td><td>5.00</td><td>10.00</td></tr>", text);
            Assert.Contains("<h5>Path 1</h5>", text);
            Assert.Equal(messages, TestSupport.Screen.Shown.Count);
        }

        [Fact]
        public void The_company_and_the_layout_options_come_from_their_JSON_files_and_the_options_are_kept_on_close()
        {
            File.WriteAllText(configHA.CompanyInfoFilePath, "{\"Company\":\"Northwind Sprinkler\",\"City\":\"Dayton\",\"State\":\"OH\",\"Fax\":\"555-0199\"}");
            File.WriteAllText(configHA.vCalcReportOptions, "{\"TitleBoxText\":\"Riser 3 Calculation\",\"ReportType\":\"\"}");
            string project = Open(Desktop.Project("Warehouse 12.vdb"));
            Assert.Equal("PDF", ReportLayoutOptions.Current.ReportType);

            printPdf.create(fileManager.prjFileName, Desktop.Window);

            string text = PdfText(Path.ChangeExtension(project, ".pdf"));
            Assert.Contains("Northwind Sprinkler Dayton, OH", text);
            Assert.Contains("Fax: 555-0199", text);
            Assert.Contains("Riser 3 Calculation", text);
            fileManager.close();
            Assert.Contains("\"TitleBoxText\": \"Riser 3 Calculation\"", File.ReadAllText(configHA.vCalcReportOptions));
        }

        [Fact]
        public void At_the_first_start_the_company_comes_from_the_stock_listing_and_a_broken_file_reads_as_empty()
        {
            string stock = configHA.vikingStockListingData + "\\companyInfo.json";
            File.WriteAllText(stock, "{\"Company\":\"Stock Listing Fire\"}");
            try
            {
                Company_Info.init();
                Company_Info.read();
                Assert.Equal("Stock Listing Fire", Company_Info.AddressInfo.Company);
            }
            finally
            {
                File.Delete(stock);
            }

            File.WriteAllText(configHA.CompanyInfoFilePath, "{ not json");
            Company_Info.read();
            Assert.Equal("", Company_Info.AddressInfo.Company);
        }

        [Fact]
        public void A_project_that_is_not_there_is_reported_and_not_opened()
        {
            string missing = Path.Combine(Desktop.Folder, "gone", "Missing.vdb");
            Directory.CreateDirectory(Path.GetDirectoryName(missing));

            Assert.NotEqual(0, fileManager.openProject(missing));

            Assert.Contains(TestSupport.Screen.Shown.Skip(messages), m => m.StartsWith("openProject failed:") && m.Contains("no such table"));
            Assert.Equal("", fileManager.prjFileName);
        }

        [Fact]
        public void A_node_with_a_PRV_and_no_pressure_result_gets_a_blank_pressure_cell_in_both_reports()
        {
            string project = Open(Desktop.Project("PRV.vdb", "insert into prv (node, nodename, max_pressure) values (4, 'S2', 20); delete from pipes_results where pipes_id = 3;"));

            printPdf.create(fileManager.prjFileName, Desktop.Window);
            xSubmittal.create(fileManager.prjFileName, Desktop.Window);

            // Node, elevation, K-factor, hose allowance, PRV, pressure (blank), real flow.
            Assert.Contains("S2 10.00 5.60 0.00 20.00 30.00", PdfText(Path.ChangeExtension(project, ".pdf")));
            Assert.Contains("<tr><td>S2</td><td>10.00</td><td>5.60</td><td>0.00</td><td>20.00</td><td></td><td>30.00</td></tr>", File.ReadAllText(Path.ChangeExtension(project, ".html")));
        }

        [Fact]
        public void A_project_without_results_gives_neither_report_and_says_why()
        {
            string project = Open(Desktop.Project("Not calculated.vdb", "delete from pipes_simple; delete from pipes_results;"));

            printPdf.create(fileManager.prjFileName, Desktop.Window);
            xSubmittal.create(fileManager.prjFileName, Desktop.Window);

            Assert.False(File.Exists(Path.ChangeExtension(project, ".pdf")));
            Assert.False(File.Exists(Path.ChangeExtension(project, ".html")));
            var shown = TestSupport.Screen.Shown.Skip(messages).ToList();
            Assert.Equal(2, shown.Count);
            Assert.All(shown, m => Assert.StartsWith("This project does not have the required results", m));
        }

        [Fact]
        public void Clearing_a_cells_errors_removes_the_messages_logged_for_its_row_and_column_only()
        {
            Open(Desktop.Project("Messages.vdb"));
            table.messages.log(Messages.eNumber.eSprinklerKFactor, "sprinklers", 1, "kfactor", "K-factor is zero");
            table.messages.log(Messages.eNumber.eSprinklerMinFlow, "sprinklers", 1, "min_flow", "Minimum flow is zero");

            table.messages.clearCellErrors("1", "kfactor");

            Assert.Equal("min_flow", new System.Data.SQLite.SQLiteCommand("select group_concat(\"column\") from messages where rec_id = 1;", table.vCalcProjectSqlConnection).ExecuteScalar());
        }

        [Fact]
        public void A_statement_that_fails_on_a_user_library_listed_first_still_runs_on_the_project()
        {
            string project = Open(Desktop.Project("Curves.vdb", "insert into curves (gid, eqlcurve_gid) values ('c1', null);"));
            // A user library that is not open stands first of the two component connections.
            table.vCalcUserComponentSqlConnection = new System.Data.SQLite.SQLiteConnection("Data Source=" + project);
            table.vCalcComponentSqlConnections.Insert(0, table.vCalcUserComponentSqlConnection);

            table.curves.noNulls();

            Assert.Equal(0L, new System.Data.SQLite.SQLiteCommand("select count(1) from curves;", table.vCalcProjectSqlConnection).ExecuteScalar());
        }
    }
}
