using DraneVik.Plugin.Features.Printing.Logic;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using Xunit;

namespace DraneVik.Plugin.Tests;

public class PrintingTests
{
    static readonly MediaInfo A3 = new("ISO_A3", 420, 297, 5, 5, 5, 5);
    static readonly MediaInfo A2 = new("ISO_A2", 594, 420, 0, 0, 0, 0);

    static PlotFrame Frame(double w, double h) =>
        new(FrameSource.Polyline, "K1", new Rect2(0, 0, w, h), new PaperMatch(PaperSizes.Find("A3")!, 1, false), "Model", null, 0, 0) { Number = 1 };

    [Fact]
    public void PagePlanAtFixedScaleAndExactFrame()
    {
        // 400 × 280 m at 1:1000 is 400 × 280 mm, inside A3's 410 × 287 printable area.
        var p = new PrintProfile { Paper = "A3", PaperMode = PaperMode.Fixed, ScaleMode = ScaleMode.Fixed, ScaleDenominator = 1000 };
        var (plan, skip) = PagePlanner.Make(Frame(400, 280), p, [A3, A2], toFile: false);
        Assert.Null(skip);
        Assert.Equal((A3, 1d, "A3"), (plan!.Media, plan.MmPerUnit!.Value, plan.PaperName));
        // At 1:900 it prints 444 × 311 mm and the frame is skipped.
        p.ScaleDenominator = 900;
        (plan, skip) = PagePlanner.Make(Frame(400, 280), p, [A3, A2], toFile: false);
        Assert.Null(plan);
        Assert.Contains("444 x 311 mm vượt khổ A3", skip);

        // Exact frame: 800 × 400 with A3's 297 mm short side is a 594 × 297 page, which only A2
        // holds; centred on A2 it starts at (0, (420 − 297)/2).
        p.PaperMode = PaperMode.ExactFrame;
        (plan, _) = PagePlanner.Make(Frame(800, 400), p, [A3, A2], toFile: true);
        Assert.Equal(A2, plan!.Media);
        Assert.Equal(297.0 / 400, plan.MmPerUnit!.Value, 12);
        Assert.Equal(new CropBox(0, 61.5, 594, 297), plan.Crop);
        Assert.Equal("594x297", plan.PaperName);
    }

    [Fact]
    public void QuotedPastedPathIsAdded()
    {
        var path = Path.Combine(Path.GetTempPath(), "Bản vẽ 1.dwg");
        var (files, added) = FileListOps.AddUnique([], ["\"" + path + "\""], ".dwg");
        Assert.Equal((path, 1), (Assert.Single(files), added));
    }

    static string Pdf(string dir, string name, params (double W, double H)[] pages)
    {
        using var d = new PdfDocument();
        foreach (var (w, h) in pages)
        {
            var pg = d.AddPage();
            pg.Width = XUnit.FromMillimeter(w);
            pg.Height = XUnit.FromMillimeter(h);
        }
        var path = Path.Combine(dir, name);
        d.Save(path);
        return path;
    }

    [Fact]
    public void MergeSplitAndCropPdfs()
    {
        var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dvpdf-" + Guid.NewGuid().ToString("N"))).FullName;
        try
        {
            var a = Pdf(dir, "a.pdf", (210, 297));
            var b = Pdf(dir, "b.pdf", (420, 297), (594, 420));
            var merged = Path.Combine(dir, "all.pdf");
            PdfTools.Merge([a, b], merged, ["A", "B"]);
            var sizes = PdfTools.GetPageSizesMm(merged);
            Assert.Equal([210d, 420d, 594d], sizes.Select(s => Math.Round(s.Width, 3)));
            Assert.True(PdfTools.LooksLikePdf(merged));
            Assert.False(PdfTools.LooksLikePdf(Path.Combine(dir, "none.pdf")));

            string[] outs = [Path.Combine(dir, "1.pdf"), Path.Combine(dir, "2.pdf"), Path.Combine(dir, "3.pdf")];
            Assert.Empty(PdfTools.Split(merged, outs, [null, new CropBox(10, 10, 400, 277), null]));
            var cut = PdfTools.GetPageSizesMm(outs[1]).Single();
            Assert.Equal((400d, 277d), (Math.Round(cut.Width, 3), Math.Round(cut.Height, 3)));

            Assert.Throws<InvalidOperationException>(() => PdfTools.Split(merged, outs.Take(2).ToList()));
            Assert.Throws<InvalidOperationException>(() => PdfTools.Merge([], Path.Combine(dir, "empty.pdf")));
            Assert.Empty(Directory.GetFiles(dir, "~*"));
        }
        finally { Directory.Delete(dir, true); }
    }
}
