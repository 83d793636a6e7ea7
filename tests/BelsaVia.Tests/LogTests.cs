using Xunit;

namespace BelsaVia.Tests
{
    public class LogTests
    {
        [Fact]
        public void Lines_go_to_a_log_file_under_the_program_data_folder()
        {
            string id = Guid.NewGuid().ToString("N");

            log.info(log.eApp.BelsaVia, "info " + id);
            log.warn(log.eApp.HA, "warn " + id);
            log.fatal(log.eApp.CAA, "fatal " + id, false);
            // A program that has no label of its own is logged under its name.
            log.info(log.eApp.vCalc, "named " + id);

            var text = string.Join("", Directory.GetFiles(TestSetup.DataFolder, "*.log", SearchOption.AllDirectories).Select(read));
            Assert.Contains(" I Common  info " + id, text);
            Assert.Contains(" W vCalc   warn " + id, text);
            Assert.Contains(" F vInert  fatal " + id, text);
            Assert.Contains(" I vCalc named " + id, text);
        }

        private static string read(string path)
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            return new StreamReader(fs).ReadToEnd();
        }
    }
}
