using PDFCommon;
using TestSupport;
using vListReports.reports.common;
using Xunit;

namespace vlistreports.Tests
{
    [Collection("database")]
    public class MaterialCopyTests
    {
        [Fact]
        public void Each_copy_of_the_field_fab_materials_lists_the_same_quantities()
        {
            string project = Jobs.Project();
            table.open(project, false);
            ReportOptions.initialize_report_options(ReportOptions.eReportType.Field);
            ReportOptions.load_default_options(ReportOptions.eReportType.Field);
            ReportOptions.report_selection = ReportOptions.report_defaults;
            ReportOptions.report_selection.Single(sheet => sheet.sheet_title == "Fab Materials").num_copies = 2;
            ReportOptions.save_user_options(ReportOptions.eReportType.Field);
            table.close();
            Options.read(Jobs.WriteOptions(project, Options.eReportType.Field));
            vListReports.App.process();

            var copies = Jobs.Text(project.Replace(".vlist", " - Field.pdf")).Split('\n').Where(page => page.StartsWith("Fab Materials")).ToList();

            Assert.Equal(2, copies.Count);
            Assert.All(copies, page => Assert.Contains("74'0 2\" Sch-10", page));
        }
    }
}
