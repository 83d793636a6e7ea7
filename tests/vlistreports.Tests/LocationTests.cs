using PDFCommon;
using TestSupport;
using vListReports.reports.common;
using Xunit;

namespace vlistreports.Tests
{
    [Collection("database")]
    public class LocationTests
    {
        [Fact]
        public void Opening_a_project_whose_locations_have_no_visible_column_keeps_their_ids()
        {
            string project = Jobs.Project("drop table locations; create table locations (id INTEGER, gid TEXT PRIMARY KEY, name TEXT DEFAULT '', cynotor_name TEXT DEFAULT '', owner TEXT DEFAULT 'V');" +
                " insert into locations (id, gid, name) values (7, 'Viking-Fabrication-Services', 'Viking Fabrication'), (9, 'db8f2d27-bd39-4167-bcc4-66b85bf54454', 'Dallas, TX');");

            Jobs.Report(project, Options.eReportType.LooseOnly, ReportOptions.eReportType.LooseOnly, "LooseOnly");

            Assert.Equal("7,9", Databases.Scalar(project, "select group_concat(id) from (select id from locations order by id)"));
            Assert.Contains("visible", Databases.Columns(project, "locations"));
        }
    }
}
