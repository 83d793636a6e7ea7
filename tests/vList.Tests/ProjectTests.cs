using TestSupport;
using vList.helpers;
using vListData;
using Xunit;

namespace vList.Tests
{
    public class ProjectTests
    {
        [Fact]
        public void NewProjectIsCopiedFromTheTemplateAndTakesTheRevitProjectInformation()
        {
            string path = Projects.New();
            Assert.Empty(Screen.Shown);
            Assert.Equal("Tower", table.project.ProjectName);
            Assert.Equal("Acme Sprinkler", table.project.CustomerName);
            // The schema steps brought the template up to date and the merge took in the parts.
            Assert.Contains("ISPDropLines", SqlUtils.tableNames());
            Assert.Equal("Sch 10 Black", SqlUtils.executeScalar("select name from components where gid='T-Pipe10'"));
            fileManager.close(true, true);
            Assert.Equal("Tower", Databases.Scalar(path, "select project_name from project"));
        }

        [Fact]
        public void SavedAsProjectOpensWithItsLines()
        {
            Projects.New();
            Projects.WeldLine(new[] { 120.0 });
            string saved = Path.Combine(Databases.Folder, "Tower " + Guid.NewGuid().ToString("N") + ".vlist");
            fileManager.saveAsProject(false, saved);
            Assert.Equal(saved, fileManager.prjFileName);
            fileManager.close(true, true);

            Assert.Equal(0, fileManager.openProject(true, saved));
            Assert.Equal("ML-1", SqlUtils.executeScalar("select line_name from WeldLines"));
        }

        [Fact]
        public void AMissingFileOrAFileThatIsNoProjectIsNotOpened()
        {
            Projects.New();
            fileManager.close(true, true);
            Assert.Equal(1, fileManager.openProject(true, Path.Combine(Databases.Folder, "missing.vlist")));

            string notes = Path.Combine(Databases.Folder, Guid.NewGuid().ToString("N") + " notes.vlist");
            File.WriteAllText(notes, "not a project");
            Screen.Shown.Clear();
            Assert.Equal(1, fileManager.openProject(true, notes));
            Assert.Contains(Screen.Shown, text => text.Contains("not a database"));
            // Nothing is left open that a later close or save would act on.
            Assert.False(fileManager.projectIsOpen);
        }

        [Fact]
        public void TheDesktopProgramStopsAtTheRegistrationCheck()
        {
            var revit = DalsaVia.appInfo.rt;
            Screen.Shown.Clear();
            var start = typeof(vListProgramConfiguration.App).GetMethod("Application_Startup", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            try
            {
                // No registration here: the check refuses, and the program asks WPF's current
                // application, which a test has none of, to end it before any window opens.
                Exception end = Record.Exception(() => start.Invoke(System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(typeof(vListProgramConfiguration.App)), new object[] { null, null }));
                Assert.IsType<NullReferenceException>(end?.InnerException);
                Assert.Contains(Screen.Shown, text => text.Contains("registration information is missing"));
            }
            finally
            {
                DalsaVia.appInfo.rt = revit;
            }
        }
    }
}
