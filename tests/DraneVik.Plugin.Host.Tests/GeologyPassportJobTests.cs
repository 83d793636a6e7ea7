using Autodesk.AutoCAD.DatabaseServices;
using DraneVik.Plugin.Core.Drafting;
using DraneVik.Plugin.Features.Geology;
using DraneVik.Plugin.Features.Geology.Logic;
using DraneVik.Plugin.Features.Geology.Reserve;
using DraneVik.Plugin.Features.Passport;
using Xunit;

namespace DraneVik.Plugin.Host.Tests;

/// <summary>The geology and passport commands, run with answers to their prompts on hand-made stand-in drawings.</summary>
public class GeologyPassportJobTests
{
    public GeologyPassportJobTests() => Profile.Use();

    [Fact]
    public void SeamThicknessPointsAreWrittenAtEachHoleOfTheLinkedProjectAndAnUnknownSeamIsRefused()
    {
        var doc = Job.New();
        var rocks = GeologyService.LoadRocks();
        var p = new GeoProject();
        foreach (var (name, x, top) in new[] { ("LK1", 0.0, 30.0), ("LK2", 100.0, 40.0) })
        {
            var h = new Borehole { Name = name, X = 2300000, Y = 500000 + x, Z = 120 };
            h.Rows.AddRange([new BoreRow { Depth = 0, Code = rocks.Codes.First(c => !c.Coal).Code },
                new BoreRow { Depth = top, Code = rocks.Codes.First(c => c.Coal).Code, Seam = "V11" }, new BoreRow { Depth = top + 2.5 }]);
            p.Holes.Add(h);
        }
        var path = Path.Combine(Profile.Folder, "vỉa" + GeoProject.Extension);
        GeologyService.Save(path, p);
        using (doc.LockDocument()) GeologyService.Link(doc, path);

        var line = Job.Run(doc, new ReserveCommands().QualityPoints, "", "");
        Assert.Contains("Vỉa V11: 2 điểm chiều dày tính trữ lượng / độ tro (layer DC-DIEM_CHIEU_DAY), 2 lỗ khoan chưa có độ tro", line);
        Assert.Contains(Job.All<DBText>(doc.Database), t => t.Layer == "DC-DIEM_CHIEU_DAY" && t.TextString.Contains("2.5"));
        Assert.Contains("Không có vỉa \"V99\" trong dự án (có: V11).", Job.Run(doc, new ReserveCommands().QualityPoints, "V99"));
    }

    [Fact]
    public void A3FrameIsInsertedAtTheScaleAndNumbersItsSheets()
    {
        var doc = Job.New();
        var cmd = new PassportCommands();
        var line = Job.Run(doc, cmd.Frame, "100", "0,0", "HC", "");
        Assert.Contains("Đã chèn khung A3 tỷ lệ 1:100", line);
        Job.Run(doc, cmd.Frame, "", "100,0", "", "");
        var frames = Job.All<BlockReference>(doc.Database).Where(b => b.Name == FrameBlock.Name).ToList();
        Assert.Equal(2, frames.Count);
        Assert.All(frames, f => Assert.Equal(100, f.ScaleFactors.X, 9));
        using var tr = doc.Database.TransactionManager.StartOpenCloseTransaction();
        var sheets = frames.Select(f => f.AttributeCollection.Cast<ObjectId>().Select(a => (AttributeReference)tr.GetObject(a, OpenMode.ForRead))
            .Where(a => a.Tag is "MA_BO" or "SO_TO").Select(a => a.TextString).ToList());
        Assert.Equal([["HC", "1"], ["HC", "2"]], sheets);
    }

    [Fact]
    public void SteelSectionsAreOutlinedHatchedAndNamedAndImpossibleSizesAreRefused()
    {
        var doc = Job.New();
        var line = Job.Run(doc, new SteelCommands().Steel, "SVP22", "Mm", "", "0,0", "");
        Assert.Contains("Đã gạch 1 mặt cắt thép SVP22 (layer HC-VC_THEP_MC, ANSI31)", line);
        var hatch = Assert.Single(Job.All<Hatch>(doc.Database));
        Assert.Equal(("ANSI31", SteelCommands.Layer), (hatch.PatternName, hatch.Layer));
        Assert.Equal("SVP22", Assert.Single(Job.All<DBText>(doc.Database)).TextString);
        Assert.True(Assert.Single(Job.All<Polyline>(doc.Database)).Closed); // the whole outline

        line = Job.Run(doc, new SteelCommands().Steel, "Nhap", "120", "64", "70", "7.3");
        Assert.Contains("Kích thước thép I không hợp lệ (s < b, 2t < h).", line);
    }
}
