using Autodesk.Revit.DB;
using Xunit;

namespace FenmeRia.Revit.Tests
{
    public class FormatAndIntersectTests
    {
        [Fact]
        public void LengthsAreWrittenInFeetAndInchesToTheGivenAccuracy()
        {
            Document doc = Documents.Open("view 1 name=L1");

            Assert.Equal("10' - 6\"", GetFormatOptions.getFormattedLength(doc, 10.5 + 0.1 / 12));
            Assert.Equal("1' - 1 5/8\"", GetFormatOptions.getFormattedLength(doc, 1 + 1.6 / 12, 0.125));
        }

        [Theory]
        [InlineData("10' 6\"", 10.5)]
        [InlineData("not a length", 0)]
        public void TypedLengthsAreReadInFeet(string text, double feet)
        {
            Assert.Equal(feet, GetFormatOptions.getRevitLength(Documents.Open("view 1 name=L1"), text), 9);
        }

        [Fact]
        public void PipeSizeRoundingChangesTheDocumentsUnits()
        {
            Document doc = Documents.Open("view 1 name=L1");
            Assert.Equal("1 3/8\"", GetFormatOptions.getFormattedDiameter(doc, 1.4 / 12, doc.GetUnits()));

            GetFormatOptions.SetPipeSizeRounding(doc, 0.25);

            Assert.Equal("1 1/2\"", GetFormatOptions.getFormattedDiameter(doc, 1.4 / 12, doc.GetUnits()));
        }

        [Fact]
        public void CrossingAxesMeetAtOnePoint()
        {
            Line axis = Line.CreateUnbound(new XYZ(0, 0, 0), new XYZ(1, 0, 0));

            Assert.Equal(SetComparisonResult.Overlap, CurveIntersectUtil.Intersect(axis, Line.CreateUnbound(new XYZ(5, -3, 0), new XYZ(0, 1, 0)), out List<XYZ> points));
            Assert.Equal(new XYZ(5, 0, 0).ToString(), Assert.Single(points).ToString());
        }
    }
}
