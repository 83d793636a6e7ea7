using TestSupport;
using vList.Tests;
using vListWizard;
using Xunit;

namespace vListImportExport.Tests
{
    /// <summary>
    /// "tyl &lt;file&gt;": a takeoff file becomes a project beside it (Data/job.tyl: a welded line
    /// of two pieces with an outlet and a valve, a threaded line with a tee, two clevis hangers
    /// and a loose part), mapped through the wizard's pages as a person accepts them.
    /// </summary>
    public class TylTests
    {
        static readonly vWizard.eWizardPage[] mappingPages = { vWizard.eWizardPage.p12_MapImportHangers, vWizard.eWizardPage.p10_MapImportPipe, vWizard.eWizardPage.p11_MapImportParts };

        /// <summary>Imports the takeoff, changed by change, the pages answered with this answer (accepted by default); returns the exit code.</summary>
        static int Import(out string project, Action<vWizard.eWizardPage> answer = null, string file = "job.tyl", Func<string, string> change = null)
        {
            string tyl = Setup.Copy(file);
            if (change != null)
                File.WriteAllText(tyl, change(File.ReadAllText(tyl)));
            project = Path.ChangeExtension(tyl, ".vlist");
            Wizard.Opened.Clear();
            Screen.Shown.Clear();
            Wizard.Answer = (page, data) =>
            {
                Page12_MapImportHangers.isCancelled = Page10_MapImportPipe.isCancelled = Page11_MapImportParts.isCancelled = false;
                answer?.Invoke(page);
            };
            return Program.Run("tyl", tyl);
        }

        static object Scalar(string project, string sql) => Databases.Scalar(project, sql);

        [Fact]
        public void ATakeoffBecomesAProjectOfItsLines()
        {
            Assert.Equal(0, Import(out string project));
            Assert.Equal(mappingPages, Wizard.Opened);
            Assert.Equal("Harbor Tower", Scalar(project, "select project_name from project"));
            Assert.Equal("vList_TYL_import", Scalar(project, "select project_source from project"));
            Assert.Equal("ML-1:T-Pipe10:120.0,ML-1:T-Pipe10:252.0", Scalar(project, "select group_concat(l.line_name||':'||pipe_type_gid||':'||length) from WeldPieces p join WeldLines l on l.gid=p.line_gid order by piece_id"));
            Assert.Equal("BR-1:T-Pipe40:T-Tee-1:54.0", Scalar(project, "select l.line_name||':'||pipe_type_gid||':'||component_part_gid||':'||length from ThreadPieces p join ThreadLines l on l.gid=p.line_gid"));
            Assert.Equal("ML-1.1:2:T-Clevis,ML-1.2:1:T-Clevis", Scalar(project, "select group_concat(line_name||':'||qty||':'||hanger_kit_gid) from (select * from HangerLines order by line_name)"));
            Assert.Equal("Escutcheon:4", Scalar(project, "select description||':'||qty from LooseParts"));
        }

        [Fact]
        public void WeldOutletsAreNumberedAlongThePieceAndValvesAreNotMadeOn()
        {
            Import(out string project);
            // Outlet, valve and the piece's end, by run length: a centre length that disagrees with
            // the runs is corrected and noted; the valve is left unmade at position W, the end without a
            // fitting at position 0.
            Assert.Equal("1:24.0:24.0:1:Y:T-Outlet-2x1,2:72.0:48.0:W:N:T-Valve-2,3:120.0:48.0:0:N:" + configNameSpace.config_vList.OINoFittingPart,
                Scalar(project, "select group_concat(outlet_id||':'||run_length||':'||center_length||':'||fitting_pos||':'||make_on||':'||component_part_gid) from (select o.* from WeldOutLets o join WeldPieces p on p.gid=o.weld_piece_gid where p.piece_id=1 order by outlet_id)"));
            Assert.Equal("Center length updated from 30 to 24 on line ML-1.1", Scalar(project, "select message from messages where \"column\"='center_length'"));
        }

        [Fact]
        public void CorrectedCentreLengthsReachTheProjectWhereTheDecimalSeparatorIsAComma()
        {
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try
            {
                // The outlet at 2.1 ft: its centre and the next outlet's become fractions of an inch.
                Import(out string project, change: tyl => tyl.Replace("\"1\"|\"1\"|\"2\"|", "\"1\"|\"1\"|\"2.1\"|"));
                Assert.Equal("1:25.2,2:46.8,3:48.0", Scalar(project, "select group_concat(outlet_id||':'||center_length) from (select o.* from WeldOutLets o join WeldPieces p on p.gid=o.weld_piece_gid where p.piece_id=1 order by run_length)"));
            }
            finally
            {
                System.Globalization.CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void HangersTakeTheirKitWithTheRodCutToTheHangersLength()
        {
            Import(out string project);
            Assert.Equal("ML-1.1:T-Ring-2:7:0.0,ML-1.1:T-Rod-38:30:18.0,ML-1.2:T-Ring-2:7:0.0,ML-1.2:T-Rod-38:30:6.0",
                Scalar(project, "select group_concat(line_name||':'||part_gid||':'||diameter_id||':'||length) from (select l.line_name, p.* from HangerParts p join HangerLines l on l.gid=p.hanger_line_gid order by l.line_name, p.part_gid)"));
        }

        [Fact]
        public void TheUsersPipeMappingWinsOverVikings()
        {
            Import(out string project, page =>
            {
                if (page == vWizard.eWizardPage.p10_MapImportPipe)
                    vListData.SqlUtils.executeNonQuery("insert into map_pipeType (gid, pipe_type, component_gid, owner, import_type) values ('U-Map10', 'SCH 10', 'T-Pipe40', 'U', 'tyl');");
            });
            Assert.Equal("T-Pipe40", Scalar(project, "select group_concat(distinct pipe_type_gid) from WeldPieces"));
        }

        [Fact]
        public void ACancelledMappingStopsTheImportBeforeAnyLine()
        {
            Assert.Equal(1, Import(out string project, page =>
            {
                if (page == vWizard.eWizardPage.p10_MapImportPipe)
                    Page10_MapImportPipe.isCancelled = true;
            }));
            Assert.Equal(mappingPages.Take(2), Wizard.Opened);
            Assert.Equal(0L, Scalar(project, "select count(*) from WeldLines"));
        }

        [Fact]
        public void ATakeoffWithoutAJobIsRefusedBeforeAnyMapping()
        {
            string tyl = Setup.Copy("job.tyl");
            File.WriteAllLines(tyl, File.ReadAllLines(tyl).Skip(3));
            Wizard.Opened.Clear();
            Screen.Shown.Clear();
            Assert.Equal(1, Program.Run("tyl", tyl));
            Assert.Empty(Wizard.Opened);
            Assert.Contains("TYL import no Jobs table?", Screen.Shown);
        }
    }
}
