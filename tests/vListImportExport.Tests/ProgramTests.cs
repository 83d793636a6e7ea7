using TestSupport;
using vList.Tests;
using vListWizard;
using Xunit;

namespace vListImportExport.Tests
{
    /// <summary>The program's arguments and the exit code each ends with.</summary>
    public class ProgramTests
    {
        const string Usage = "Command line \nArg 1- import,export,test import , test export\nArg 2- full path to file\nArg 3- (export only) destination path\nArg 4- (export only) network path";

        public ProgramTests()
        {
            Screen.Shown.Clear();
            Wizard.Opened.Clear();
            Wizard.Answer = (page, data) => Page12_MapImportHangers.isCancelled = Page10_MapImportPipe.isCancelled = Page11_MapImportParts.isCancelled = Page15_MapExportPipe.isCancelled = false;
        }

        [Fact]
        public void WithoutARegistrationTheProgramStopsAtItsStart()
        {
            Assert.Equal(1, Program.Start("tyl", Setup.Copy("job.tyl")));
            Assert.Equal(new[] { "The registration information is missing. Please reinstall Viking.msi. " }, Screen.Shown);
            Assert.Empty(Wizard.Opened);
        }

        [Theory]
        [InlineData(1, Usage)]
        [InlineData(1, Usage, "view", "job.vlist")]
        [InlineData(1, Usage, "tyl")]
        [InlineData(0, null, "datacheck")]
        // The self test's suite (the "tests" folder beside the program) is not installed here.
        [InlineData(-10, null, "test")]
        public void EachArgumentEndsWithItsExitCode(int exitCode, string shown, params string[] args)
        {
            Assert.Equal(exitCode, Program.Run(args));
            Assert.Equal(shown == null ? new string[0] : new[] { shown }, Screen.Shown);
        }

        /// <summary>
        /// The Access provider that reads and writes .lanvozo files is Windows-only: here the
        /// import ends in its error, which the program shows, and an earlier import beside the
        /// file stays as it was.
        /// </summary>
        [Fact]
        public void ALanvozoFileThatCantBeReadLeavesTheProjectBesideIt()
        {
            string lanvozo = Path.ChangeExtension(Setup.Copy("job.tyl"), ".lanvozo");
            File.WriteAllText(lanvozo, "");
            File.WriteAllText(Path.ChangeExtension(lanvozo, ".vlist"), "earlier");

            Assert.Equal(1, Program.Run("import", lanvozo));
            Assert.Equal("lanvozo import " + lanvozo + ": System.Data.OleDb is not supported on this platform.", Assert.Single(Screen.Shown));
            Assert.Equal("earlier", File.ReadAllText(Path.ChangeExtension(lanvozo, ".vlist")));
            Assert.Empty(Wizard.Opened);
        }

        [Fact]
        public void AnExportIsMappedThenEndsWhereNoLanvozoFileCanBeMade()
        {
            string tyl = Setup.Copy("job.tyl");
            Program.Run("tyl", tyl);
            Wizard.Opened.Clear();
            string dest = Path.Combine(Path.GetDirectoryName(tyl), "out.lanvozo");

            Assert.Equal(1, Program.Run("export", Path.ChangeExtension(tyl, ".vlist"), dest));
            Assert.Equal(new[] { vWizard.eWizardPage.p12_MapImportHangers, vWizard.eWizardPage.p15_MapExportPipe, vWizard.eWizardPage.p11_MapImportParts }, Wizard.Opened);
            Assert.StartsWith("lanvozo export " + dest + ": ", Assert.Single(Screen.Shown));
            Assert.False(File.Exists(dest));
        }
    }
}
