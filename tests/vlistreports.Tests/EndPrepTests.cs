using PDFCommon;
using TestSupport;
using vListReports.reports.common;
using Xunit;

namespace vlistreports.Tests
{
    [Collection("database")]
    public class EndPrepTests
    {
        [Fact]
        public void A_welded_piece_with_one_end_prep_letter_still_gets_its_stock_list()
        {
            string project = Jobs.Project("update WeldPieces set end_prep = 'G' where piece_id = 3;");

            string text = Jobs.Report(project, Options.eReportType.StockList, ReportOptions.eReportType.StockList, "Stocklist");

            Assert.Contains("Welded Lines", text);
        }
    }
}
