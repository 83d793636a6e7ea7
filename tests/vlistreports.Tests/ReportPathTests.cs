using PDFCommon;
using TestSupport;
using vListReports.reports.common;
using Xunit;

namespace vlistreports.Tests
{
    [Collection("database")]
    public class ReportPathTests
    {
        [Fact]
        public void A_project_in_a_folder_whose_name_holds_pdf_gets_its_field_report_beside_it()
        {
            string folder = Path.Combine(Databases.Folder, Guid.NewGuid().ToString("N") + " Drawings.pdf");
            Directory.CreateDirectory(folder);
            string project = Path.Combine(folder, "Warehouse 7.vlist");
            File.Move(Jobs.Project(), project);

            string text = Jobs.Report(project, Options.eReportType.Field, ReportOptions.eReportType.Field, "Field");

            Assert.Contains("Non Weld Report", text);
        }
    }
}
