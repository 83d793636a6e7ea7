using PDFCommon;
using TestSupport;
using vListReports.reports.common;
using Xunit;

namespace vlistreports.Tests
{
    [Collection("database")]
    public class ListingErrorTests
    {
        [Fact]
        public void Every_line_of_long_listing_errors_stays_on_the_shop_report_pages()
        {
            var messages = Enumerable.Range(1, 8).Select(m => string.Join(" ", Enumerable.Range(1, 95).Select(w => $"r{m}t{w}"))).ToList();
            string project = Jobs.Project(string.Concat(messages.Select((message, i) => $"insert into messages (gid, message, line_name) values ('{Guid.NewGuid()}', '{message}', 'W1.{i}');")));

            string text = Jobs.Report(project, Options.eReportType.Shop, ReportOptions.eReportType.ShopReport, "Shop");

            Assert.All(messages.SelectMany(message => message.Split(' ')), word => Assert.Contains(" " + word + " ", text));
        }
    }
}
