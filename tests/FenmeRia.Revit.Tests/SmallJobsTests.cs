using System.Security.Cryptography;
using System.Text;
using Autodesk.Revit.DB;
using Xunit;

namespace FenmeRia.Revit.Tests
{
    public class SmallJobsTests
    {
        [Fact]
        public void ElementIdsConvertBothWays()
        {
            Assert.Equal(42, new ElementId(42).getElementId());
            Assert.Equal(new ElementId(7), GetElementId.createElementId(7));
        }

        [Fact]
        public void ProjectPathIsHashedAndAnUnsavedProjectSaysSo()
        {
            string expected = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(@"C:\Jobs\demo.rvt"))).ToLowerInvariant();

            Assert.Equal(expected, ProjectPath.getProjectPathHash(Documents.Open(@"document path=""C:\Jobs\demo.rvt""")));
            Assert.Equal("project has no path", ProjectPath.getProjectPathHash(Documents.Open(@"document path=""""")));
        }

        [Fact]
        public void NozzleRoomPartComesFromItsParameterWhenTheProjectHasThatRoom()
        {
            Document doc = Documents.Open("symbol 8 category=Sprinklers family=N name=N\ninstance 31 symbol=8 at=0,0,0\nparam 31 RoomPart=\"Room 1|A\"");
            string error = "old";

            Assert.Equal("Room 1|A", GetRoomPart.get(doc, 31, new List<string> { "Room 1|A" }, ref error));
            Assert.Equal("", error);
            Assert.Equal("", GetRoomPart.get(doc, 31, new List<string> { "Room 2|A" }, ref error));
            Assert.NotEqual("", error);
        }

        [Fact]
        public void FireProtectionSystemTypeIsPreferred()
        {
            Assert.Equal(5, GetPipeSystemType.get(Documents.Open("systemtype 4 name=Domestic\nsystemtype 5 name=\"Fire Protection Other\"")).Value);
            Assert.Equal(4, GetPipeSystemType.get(Documents.Open("systemtype 4 name=Domestic\nsystemtype 5 name=Sanitary")).Value);
        }

        [Fact]
        public void OverrideUsesTheSolidFillAndTagsListTheirElements()
        {
            Document doc = Documents.Open("fillpattern 8 name=Hatch\nfillpattern 9 name=Solid solid\ntag 10 tags=3,5,3");

            Assert.Contains("pattern=9", OGSUtil.get_OGS(doc, new Color(255, 0, 0)).ToString());
            Assert.Equal(new long[] { 3, 5 }, IndependantTagUtil.get_TaggedLocalElementId(doc, doc.Get<IndependentTag>(10)).Select(id => id.Value));
            Assert.Throws<InvalidOperationException>(() => OGSUtil.get_OGS(Documents.Open("fillpattern 8 name=Hatch"), new Color(0, 0, 0)));
        }
    }
}
