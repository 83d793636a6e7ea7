using Calculations;
using RevitCmdNameSpace;
using xDesignManagerData;

namespace vInert.Tests
{
    /// <summary>What the program tells the user, and leaves, when the design cannot go on.</summary>
    public class ErrorPathTests
    {
        [Fact]
        public void APipeCannotBeTracedIntoAProjectWithoutVolume()
        {
            Project.New();
            TestSupport.Screen.Shown.Clear();
            xRevitDM.tracePipe("");
            Assert.Equal(new[] { ZenbeRel.res.Str("Please define a volume before tracing pipe") }, TestSupport.Screen.Shown);
        }

        [Fact]
        public void TheVentIsNotCalculatedForAConcentrationOutsideTheStandard()
        {
            Project.WithRoom("rb1230", 10, 5, 3);
            table.vent.read("Room 1");
            table.vent.XX_neg = 12;
            table.vent.konzentration = 6.5;
            Assert.Equal("For FSSA vent calculations, the concentration must be >=4.2% and <=6%", new CalcVent().doit());
            Assert.Equal(0, table.vent.XX_neg);
            Assert.Equal(0, table.vent.XX_pos);
        }

        [Fact]
        public void TheErrorsLeftByTheCalculationAreCounted()
        {
            Project.New();
            Project.Execute("insert into ErrorList (Idx, ErrContext, ErrId, ErrText, ErrTyp) values (0, 4, 5, 'Pipe too long', 1)");
            Assert.Equal("There are 1 errors", table.errorList.getErrorCount(false)[0L]);
        }

        [Fact]
        public void WithoutACylinderTheBillOfMaterialsStaysEmpty()
        {
            Project.WithRoom("rb1230", 10, 5, 3);
            table.plant.FlaschenArtikelnummer = 0;
            TestSupport.Screen.Shown.Clear();
            EvraRen.table.init("1230");
            EvraRen.table.productCatalog.createBillOfMaterial();
            Assert.Empty(EvraRen.table.productCatalog.bom);
            Assert.Contains(TestSupport.Screen.Shown, text => text.Contains("Could not find clyinder"));
        }
    }
}
