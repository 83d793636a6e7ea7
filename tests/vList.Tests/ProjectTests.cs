using TestSupport;
using vList.helpers;
using vListData;
using Xunit;

namespace vList.Tests
{
    public class ProjectTests
    {
        const string Model = "document path=\"C:\\Jobs\\Tower.rvt\"\nview 1 name=\"Level 1\" active\nprojectinfo 2\nparam 2 \"Project Name\"=\"Tower\" \"Client Name\"=\"Acme Sprinkler\" \"Project Number\"=\"2417\"";

        [Fact]
        public void NewProjectIsCopiedFromTheTemplateAndTakesTheRevitProjectInformation()
        {
            Setup.Revit(Model);
            Screen.Shown.Clear();
            Assert.Equal(0, fileManager.newProject());
            Assert.Empty(Screen.Shown);
            Assert.Equal("Tower", table.project.ProjectName);
            Assert.Equal("Acme Sprinkler", table.project.CustomerName);
            string path = fileManager.prjFileName;
            Assert.Contains("ISPDropLines", SqlUtils.tableNames());
            fileManager.close(true, true);
            Assert.Equal("Tower", Databases.Scalar(path, "select project_name from project"));
        }
    }
}
