using vCalc.helpers;
using vCalcData;

namespace vCalc.Tests
{
    public class FileManagerTests
    {
        [Fact]
        public void NewProjectIsTheTemplateOpenedWithTheUsersComponents()
        {
            string path = Projects.Folder + "new-" + Guid.NewGuid().ToString("N") + ".vdb";

            Assert.Equal(0, fileManager.newProject(path));

            Assert.Equal(path, fileManager.prjFileName);
            Assert.True(fileManager.projectIsOpen);
            Assert.Equal(2L, Projects.Scalar(path, "select count(*) from components where component_type = 3"));
        }
    }
}
