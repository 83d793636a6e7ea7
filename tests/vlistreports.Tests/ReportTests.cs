using PDFCommon;
using TestSupport;
using vListReports.reports.common;
using Xunit;

namespace vlistreports.Tests
{
    [Collection("database")]
    public class ReportTests
    {
        [Fact]
        public void The_shop_report_lists_the_cut_pieces_their_welds_and_materials()
        {
            string text = Jobs.Report(Jobs.Project(), Options.eReportType.Shop, ReportOptions.eReportType.ShopReport, "Shop");

            Assert.Contains("Warehouse 7", text);
            Assert.Contains("Weld Report", text);
            Assert.Contains("W1.1", text);
            Assert.Contains("GR-Tee", text);
            Assert.Contains("Non Weld Report", text);
            Assert.Contains("W1.3", text);
            Assert.Contains("Pipe Piece Summary", text);
            Assert.Contains("Fab Materials", text);
            Assert.Contains("10-200", text);
            Assert.Contains("Outlet is too close to the pipe end", text);
        }

        [Fact]
        public void The_stock_list_lists_the_lines_the_pipe_used_and_the_loose_material()
        {
            string text = Jobs.Report(Jobs.Project(), Options.eReportType.StockList, ReportOptions.eReportType.StockList, "Stocklist");

            Assert.Contains("Welded Lines", text);
            Assert.Contains("Threaded Line", text);
            Assert.Contains("Pipe Utilization", text);
            Assert.Contains("Clevis hanger", text);
            Assert.Contains("Cap 2\" grooved", text);
        }

        [Fact]
        public void A_loose_hanger_part_without_a_name_leaves_the_next_parts_on_the_same_page()
        {
            string project = Jobs.Project("update HangerLines set fabricate_hanger = 0;" +
                " insert into HangerParts (gid, hanger_line_gid, part_gid, qty) values ('0b0c6ad0-1d34-4f6e-9d8e-000000000063', '0b0c6ad0-1d34-4f6e-9d8e-000000000051', 'gone', 1);");

            string text = Jobs.Report(project, Options.eReportType.StockList, ReportOptions.eReportType.StockList, "Stocklist");

            Assert.Contains("Clevis hanger", Jobs.Page(text, "Hanger Loose Material"));
        }

        [Fact]
        public void The_field_report_lists_the_threaded_make_ons_the_pieces_without_welds_and_the_fabricated_hangers()
        {
            string text = Jobs.Report(Jobs.Project(), Options.eReportType.Field, ReportOptions.eReportType.Field, "Field");

            Assert.Contains("Threaded Make-On Stock List", text);
            Assert.Contains("TH-Elbow 90", text);
            Assert.Contains("W1.3", Jobs.Page(text, "Non Weld Report"));
            Assert.DoesNotContain("W1.1", Jobs.Page(text, "Non Weld Report"));
            Assert.Contains("Fabricated Hangers", text);
            Assert.Contains("All thread rod", text);
        }

        [Fact]
        public void The_master_sheets_carry_the_job_for_loading_welding_and_bundling()
        {
            string text = Jobs.Report(Jobs.Project(), Options.eReportType.Master, ReportOptions.eReportType.MasterSheets, "Master");

            foreach (string sheet in new[] { "Job Load / Delivery Sheet", "Welder Job Quality", "Coupon Certification", "Hanger Production Sheet", "Bundle Log" })
            {
                Assert.Contains("Warehouse 7", Jobs.Page(text, sheet));
                Assert.Contains("Acme Sprinkler", Jobs.Page(text, sheet));
            }
        }

        [Fact]
        public void The_loose_only_report_lists_the_loose_parts_without_cutting_anything()
        {
            string project = Jobs.Project();

            string text = Jobs.Report(project, Options.eReportType.LooseOnly, ReportOptions.eReportType.LooseOnly, "LooseOnly");

            Assert.Contains("Loose Material", text);
            Assert.Contains("C-200", text);
            Assert.DoesNotContain("Weld Report", text);
            Assert.Equal(0L, Databases.Scalar(project, "select count(*) from sqlite_master where name = 'opt_stock_pipes'"));
        }

        [Fact]
        public void An_empty_project_gives_a_report_of_its_cover_alone()
        {
            string project = Jobs.Project("delete from WeldLines; delete from WeldPieces; delete from WeldOutLets; delete from ThreadLines; delete from ThreadPieces;" +
                " delete from HangerLines; delete from HangerParts; delete from LooseParts; delete from messages;");

            string text = Jobs.Report(project, Options.eReportType.Shop, ReportOptions.eReportType.ShopReport, "Shop");

            Assert.Contains("Job Summary", text);
            Assert.DoesNotContain("Weld Report", text);
            Assert.DoesNotContain("Fab Materials", text);
        }

        [Fact]
        public void Without_chosen_sheets_the_user_is_told_and_no_report_is_written()
        {
            string project = Jobs.Project();
            int shown = Screen.Shown.Count;

            Options.read(Jobs.WriteOptions(project, Options.eReportType.Shop));
            vListReports.App.process();

            Assert.Contains("Shop Report Options Failed to Load.", Screen.Shown.Skip(shown));
            Assert.False(File.Exists(project.Replace(".vlist", " - Shop.pdf")));
        }

        [Fact]
        public void A_missing_options_file_opens_no_project_and_writes_no_report()
        {
            string missing = Path.Combine(Databases.Folder, Guid.NewGuid().ToString("N") + ".json");
            int reports = Directory.GetFiles(Databases.Folder, "*.pdf", SearchOption.AllDirectories).Length;

            Assert.Equal(0, Options.read(missing));
            Assert.Equal("", Options.opt.projectFullPath);
            Assert.Equal(missing, Options.opt.vListReportsJsonFileName);
            vListReports.App.process();

            Assert.Equal(reports, Directory.GetFiles(Databases.Folder, "*.pdf", SearchOption.AllDirectories).Length);
        }
    }
}
