using Newtonsoft.Json;
using PDFCommon;
using TestSupport;
using vListReports.reports.common;
using Xunit;

namespace vlistreports.Tests
{
    // The report manager's start (006's App) run headless for the fabrication system: its options
    // file and project information file, as its two arguments. The App itself is a WPF
    // application, which can't start here, so its steps are taken in its order.
    [Collection("database")]
    public class FabricationJobTests
    {
        [Fact]
        public void Without_registration_the_report_manager_stops_at_its_licence_check()
        {
            int shown = Screen.Shown.Count;

            Assert.False(BelsaVia.startup.check());

            Assert.Contains(Screen.Shown.Skip(shown), text => text.Contains("registration information is missing"));
        }

        [Fact]
        public void A_fabrication_job_writes_its_report_under_the_project_gid_with_the_job_name_it_was_given()
        {
            string project = Jobs.Project();
            Jobs.ChooseSheets(project, ReportOptions.eReportType.ShopReport);
            var gid = Guid.NewGuid();
            string options = Jobs.WriteOptions(project, Options.eReportType.Shop, o => { o.source = Options.eSource.vFab; o.vfm_project_gid = gid; });
            string info = Path.ChangeExtension(project, ".info.json");
            File.WriteAllText(info, JsonConvert.SerializeObject(new vFabProjectInfo { vlist_job_name = "Hangar 2 fab", vfab_fab_so = "SO-5521", vfab_do_optimization = true }));

            Options.read(options);
            Assert.True(Options.opt.isVFab);
            Assert.Equal(0, vFabProjectInfo.read(info));
            Options.opt.do_optimization = vFabProjectInfo.inf.vfab_do_optimization ? 1 : 0;
            Options.opt.project_name = vFabProjectInfo.inf.vlist_job_name;
            Options.opt.project_number = vFabProjectInfo.inf.vfab_fab_so;
            vListReports.App.process();

            string text = Jobs.Text(Jobs.Output(project) + gid + "_Shop.pdf");
            Assert.Contains("Weld Report", text);
            Assert.False(File.Exists(project.Replace(".vlist", " - Shop.pdf")));
            // The fabrication system keeps the cut lists for its own use.
            Assert.Equal(1L, Databases.Scalar(project, "select count(*) from sqlite_master where name = 'opt_stock_pipes'"));
        }
    }
}
