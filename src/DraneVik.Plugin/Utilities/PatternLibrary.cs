/*
 * The user's hatch-pattern library: one NAME.pat file per pattern in the folder where the rock
 * patterns are installed, which is kept on the drawing program's support path so hatches find the
 * files. FromDrawing reads the strokes drawn inside a sample cell, relative to the cell's lower
 * left corner, and hands them to PatternMaker.FromTile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Geology;
using DraneVik.Plugin.Features.Utilities.Logic;

namespace DraneVik.Plugin.Features.Utilities;

/// <summary>Thư viện mẫu tô (.pat) của người dùng.</summary>
public static class PatternLibrary
{
    private static string PathOf(string name) => Path.Combine(RockPatternInstaller.Folder, name.Trim().ToUpperInvariant() + ".pat");

    /// <summary>Tạo thư mục thư viện và đưa nó vào đường dẫn hỗ trợ (lỗi chỉ ghi nhật ký).</summary>
    public static void EnsureSupportPath()
    {
        try
        {
            Directory.CreateDirectory(RockPatternInstaller.Folder);
            RockPatternInstaller.AddSupportPath(RockPatternInstaller.Folder);
        }
        catch (Exception ex) { Log.Info("Đường dẫn thư viện mẫu tô: " + ex.Message); }
    }

    /// <summary>Có tệp NAME.pat trong thư viện.</summary>
    public static bool HasFile(string name) => File.Exists(PathOf(name));

    public static bool Exists(string name) => HasFile(name);

    /// <summary>Ghi mẫu thành NAME.pat (ghi đè); trả đường dẫn tệp.</summary>
    public static string Save(PatDefinition def)
    {
        Directory.CreateDirectory(RockPatternInstaller.Folder);
        string path = PathOf(def.Name);
        File.WriteAllText(path, def.FileText());
        return path;
    }

    /// <summary>Nét mẫu trong ô (x0, y0)–(x1, y1) thành các dòng mẫu lặp đúng ô; bỏ viền ô và nét ra ngoài ô.</summary>
    public static PatternBuild FromDrawing(Database db, (double X0, double Y0, double X1, double Y1) cell,
        IEnumerable<ObjectId> ids, ObjectId cellId)
    {
        double w = cell.X1 - cell.X0, h = cell.Y1 - cell.Y0, tol = 1e-6 * Math.Max(w, h);
        bool Inside((double X, double Y) p) =>
            p.X >= cell.X0 - tol && p.X <= cell.X1 + tol && p.Y >= cell.Y0 - tol && p.Y <= cell.Y1 + tol;
        var segments = new List<(double, double, double, double)>();
        int outside = 0;
        using (var tr = db.TransactionManager.StartOpenCloseTransaction())
        {
            foreach (var id in ids.Where(i => i != cellId))
            {
                var e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                var pts = e is DBPoint dp ? new List<(double X, double Y)> { (dp.Position.X, dp.Position.Y), (dp.Position.X, dp.Position.Y) }
                    : e is null ? null : RegionToolService.Points(e, tr) is { } g ? (g.closed ? g.pts.Append(g.pts[0]).ToList() : g.pts) : null;
                if (pts is null || pts.Count < 2) continue;
                if (!pts.All(Inside)) { outside++; continue; }
                for (int i = 0; i + 1 < pts.Count; i++)
                    segments.Add((pts[i].X - cell.X0, pts[i].Y - cell.Y0, pts[i + 1].X - cell.X0, pts[i + 1].Y - cell.Y0));
            }
            tr.Commit();
        }
        var built = PatternMaker.FromTile(w, h, segments);
        if (outside > 0) built.Warnings.Add($"Bỏ {outside} nét ra ngoài ô mẫu.");
        return built;
    }
}
