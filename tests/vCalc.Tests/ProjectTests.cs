using vCalcData;

namespace vCalc.Tests
{
    public class ProjectTests
    {
        // A new project as New makes it: the shipped template copied, then opened with the user's
        // component database (the merge between them asks in a window, which can't open here).
        static string NewProject()
        {
            string path = Projects.Folder + "new-" + Guid.NewGuid().ToString("N") + ".vdb";
            File.Copy(configNameSpace.configHA.HAData + "emptyProject.vdb", path);
            table.openProject(path);
            table.openComponent(false);
            table.projectInformation.read();
            table.supply.read();
            table.nodeNames.read();
            table.designAreas.read();
            return path;
        }

        [Fact]
        public void TheTemplateOpensWithTheUsersComponentDatabase()
        {
            NewProject();

            Assert.True(File.Exists(configNameSpace.configHA.userComponentPath()));
            Assert.Equal(62.4, table.projectInformation.DensityNoWrite, 6);
        }

        [Fact]
        public void AnEmptyProjectFailsValidationForWantOfPipes()
        {
            NewProject();

            Assert.Equal(1, Validate.validation());
        }
    }
}
