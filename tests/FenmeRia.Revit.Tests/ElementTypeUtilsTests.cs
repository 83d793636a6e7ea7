using Autodesk.Revit.DB;
using Xunit;

namespace FenmeRia.Revit.Tests
{
    public class ElementTypeUtilsTests
    {
        private const string Parts = @"
symbol 40 category=PipeFitting family=Cap name=S part=TransitionCap
symbol 41 category=PipeFitting family=Spud name=S part=SpudAdjustable
symbol 42 category=PipeAccessory family=Valve name=S part=ValveNormal
symbol 43 category=PipeFitting family=Flange name=S part=FlangeAssemblyTwoPiece
symbol 44 category=MechanicalEquipment family=Riser name=S
instance 50 symbol=40 at=0,0,0
instance 51 symbol=41 at=1,0,0
instance 52 symbol=42 at=2,0,0 ports=""2,0,0>1,0,0@0.08""
instance 53 symbol=43 at=3,0,0
instance 54 symbol=44 at=4,0,0 ports=""4,0,0>1,0,0@0.08""
";

        [Fact]
        public void ElementsAreToldApartByCategoryAndPartType()
        {
            Document doc = Documents.Open(Documents.BranchLine + Parts);

            Assert.True(doc.Get<Element>(10).isPipe());
            Assert.True(doc.Get<Element>(30).isSprinkler());
            Assert.True(ElementTypeUtils.isTee(doc.Get<Element>(20)));
            Assert.True(ElementTypeUtils.isElbow(doc.Get<Element>(21)));
            Assert.True(ElementTypeUtils.isCap(doc.Get<Element>(50)));
            Assert.True(doc.Get<Element>(51).isTap());
            Assert.True(ElementTypeUtils.isInlineValve(doc.Get<Element>(52)));
            Assert.True(doc.Get<Element>(53).isUnionOrFlange() && ElementTypeUtils.isFlange(doc.Get<Element>(53)));
            Assert.True(doc.Get<Element>(54).isMechanicalEquipment() && doc.Get<Element>(54).hasConnectors());
            Assert.False(doc.Get<Element>(50).hasConnectors());
            Assert.Equal((long)PartType.Tee, ElementTypeUtils.getPartType(doc.Get<Element>(20)));
            Assert.Equal(-1, ElementTypeUtils.getPartType(doc.Get<Element>(10)));
            Assert.Equal((long)BuiltInCategory.OST_PipeFitting, ElementTypeUtils.getFamilyCategory(doc.Get<Element>(21)));
        }

        [Fact]
        public void ElementsWithoutACategoryAreNothing()
        {
            Document doc = Documents.Open("fillpattern 9 name=Solid solid");
            Element pattern = doc.Get<Element>(9);

            Assert.False(pattern.isPipe() || pattern.isSprinkler() || pattern.hasConnectors());
            Assert.False(ElementTypeUtils.isSprinkler(null));
            Assert.False(ElementTypeUtils.isTee(pattern));
        }
    }
}
