using Xunit;

namespace ZenmeNix.Tests
{
    public class RevitVersionHelperTests
    {
        public RevitVersionHelperTests() => Machine.Fresh();

        [Fact]
        public void Revit_installations_their_versions_and_addin_folders_are_found_in_the_folder_layout()
        {
            string revit2026 = Machine.Revit("2026", exe: true);
            string revit2024 = Machine.Revit("2024", exe: false);

            Assert.Equal(revit2026, RevitVersionHelper.FindRevitInstallDir("2026"));
            Assert.Null(RevitVersionHelper.FindRevitInstallDir("2023"));
            Assert.Equal(5, RevitVersionHelper.GetRevitMinorVersion(revit2026));
            Assert.Equal(0, RevitVersionHelper.GetRevitMinorVersion(revit2024));
            Assert.Equal(new[]
            {
                Path.Combine("/pd1", "Autodesk", "Revit", "Addins", "2026"),
                Path.Combine("/pd2", "Autodesk", "Revit", "Addins", "2026"),
                Path.Combine(Machine.ProgramFiles, "Autodesk", "Revit", "Addins", "2026"),
            }, RevitVersionHelper.GetAllAddinFolders("2026", new[] { "/pd1", "/pd2" }));
        }
    }
}
