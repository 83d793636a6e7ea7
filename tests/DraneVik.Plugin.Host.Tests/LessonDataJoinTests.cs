using DraneVik.Plugin.Core.Geometry;
using DraneVik.Plugin.Features.Learning;
using DraneVik.Plugin.Features.Learning.Logic;
using Xunit;
using CoreApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace DraneVik.Plugin.Host.Tests;

/// <summary>The lessons' shipped demo terrain: every lesson builds its drawing, and the data gives the volumes the lessons state.</summary>
public class LessonDataJoinTests
{
    public LessonDataJoinTests() => Profile.Use();

    [Fact]
    public void EveryLessonBuildsItsDemoDrawing()
    {
        var folder = Path.Combine(Profile.Folder, "ZALDELIA CAD Demo");
        foreach (var rt in LessonRegistry.Lessons)
        {
            var files = DemoDrawingBuilder.Create(folder, rt.Lesson.Key);
            var doc = CoreApp.DocumentManager.Open(files.DwgPath);
            Assert.Equal(rt.Lesson.Key, DemoDrawingBuilder.ReadInfo(doc.Database)?.LessonKey);
            Assert.All(files.DataFiles, f => Assert.True(new FileInfo(f).Length > 0));
        }
    }

    [Fact]
    public void DemoTerrainGivesTheVolumesTheAcceptanceLessonStates()
    {
        var d = DemoTerrain.Generate();
        var (cut, _) = DemoTerrain.ExpectedVolume(d);
        var (plan, _) = AcceptanceLessonDef.ExpectedPlanVolume(d);
        // The lot is "5 đỉnh, 7,67 ha"; the haulage statistic lies about 2 % over the measured cut, and the month ≈ 96 % of plan.
        Assert.Equal((5, 7.67), (d.Boundary.Count, Math.Round(Polygon2D.Area(d.Boundary) / 10000, 2)));
        Assert.InRange((AcceptanceLessonDef.Statistic - cut) / cut * 100, 1, 3);
        Assert.InRange(cut / plan * 100, 95, 98);
        Assert.Equal(4, d.Points2Errors.Count);
    }
}
