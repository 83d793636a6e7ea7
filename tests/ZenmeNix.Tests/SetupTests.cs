using System.Xml.Linq;
using BelsaVia.Network;
using Xunit;

namespace ZenmeNix.Tests
{
    public class SetupTests
    {
        public SetupTests() => Machine.Fresh();

        static void PutAddins()
        {
            foreach (string name in new[] { "vaDesign", "vCalc", "vInert", "vList" })
            {
                Machine.Put(@"Program Files/Zenvizo/net/" + name + ".addin", $"<RevitAddIns><AddIn Type=\"Application\"><Name>{name}</Name></AddIn></RevitAddIns>");
                Machine.Put(@"Program Files/Zenvizo/core/" + name + "Core.addin", $"<RevitAddIns><AddIn Type=\"Application\"><Name>{name}Core</Name></AddIn></RevitAddIns>");
            }
        }

        static string[] AddinNames(string path) => XDocument.Load(path).Root.Elements("AddIn").Select(a => (string)a.Element("Name")).ToArray();

        [Fact]
        public void A_quiet_setup_is_refused_without_the_licence_server_and_installs_nothing()
        {
            PutAddins();
            Machine.Revit("2024", exe: false);
            int wizards = 0;

            var (exitCode, log) = Machine.Setup(() => { wizards++; return false; }, "-UI=2", "-key=SECRET-1234");

            Assert.Contains("Command Line:-UI=2 -key=***", log);
            Assert.DoesNotContain("SECRET-1234", log);
            Assert.Contains("Quiet authorization failed.", log);
            Assert.Contains("No response from activation server.", log);
            // The refused quiet setup falls back to the wizard; closed without finishing, it ends.
            Assert.Equal(1, wizards);
            Assert.Equal(1, exitCode);
            Assert.False(License.isHAValid || License.isCAAValid || License.isVListValid);
            Assert.False(Directory.Exists(Machine.AddinFolder("2024")));
            Assert.False(File.Exists(Path.Combine(Machine.ProgramFiles, "Zenvizo", "net", "Zenvizo.addin")));
        }

        // Quiet mode takes "-UI=2" as written and a key of four characters or more; "-key" in any
        // case, whose value (one '=' only) never reaches the log. Otherwise the wizard opens.
        [Theory]
        [InlineData("-UI=2", "-Key=K9x7", true)]
        [InlineData("-UI=2", "-key=K9x", false)]
        [InlineData("-ui=2", "-key=K9x7", false)]
        [InlineData("-UI=2", "-key=K9=x7", false)]
        public void Switches_choose_quiet_mode_and_the_key_is_masked_in_the_log(string ui, string key, bool quiet)
        {
            int wizards = 0;

            var (_, log) = Machine.Setup(() => { wizards++; return false; }, ui, key);

            Assert.Contains("Command Line:" + ui + " -key=***", log);
            Assert.DoesNotContain("K9", log);
            Assert.Equal(quiet, log.Contains("Quiet Authorizing"));
            Assert.Equal(1, wizards);
        }

        [Fact]
        public void Licensed_addins_are_merged_into_each_installed_Revit_version_and_removed_on_uninstall()
        {
            PutAddins();
            Machine.Revit("2024", exe: false);
            Machine.Revit("2026", exe: true);
            string other = Machine.Put(Path.Combine(Machine.AddinFolder("2026"), "Other.addin"), "<RevitAddIns />");

            // The wizard activates the licence on the server, which is not here: the test begins
            // behind it, with a licence for vCalc (HA) and vList.
            var (exitCode, _) = Machine.Setup(() =>
            {
                License.isHAValid = License.isVListValid = true;
                return true;
            });

            Assert.Equal(0, exitCode);
            Assert.Equal(new[] { "vaDesign", "vCalc", "vList" }, AddinNames(Path.Combine(Machine.AddinFolder("2024"), "Zenvizo.addin")));
            // Revit 2026 from its version 5 on takes the .NET 8 add-ins.
            Assert.Equal(new[] { "vaDesignCore", "vCalcCore", "vListCore" }, AddinNames(Path.Combine(Machine.AddinFolder("2026"), "ZenvizoCore.addin")));
            Assert.Single(Directory.GetFiles(Machine.AddinFolder("2024")));
            Assert.False(Directory.Exists(Machine.AddinFolder("2025")));

            (exitCode, _) = Machine.Setup(null, "-uninstall");

            Assert.Equal(0, exitCode);
            Assert.Empty(Directory.GetFiles(Machine.AddinFolder("2024")));
            Assert.Equal(new[] { other }, Directory.GetFiles(Machine.AddinFolder("2026")));
        }

        [Fact]
        public void The_vInert_start_menu_shortcut_has_its_Viking_folder_when_it_is_the_only_one()
        {
            string startMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "Viking");
            if (Directory.Exists(startMenu)) Directory.Delete(startMenu, true);

            utilsNameSpace.shortcut.CreateStartMenuCAA();

            Assert.True(Directory.Exists(startMenu));
        }
    }
}
