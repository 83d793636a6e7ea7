/*
 * The survey data of the active drawing, shared by the survey panel and the survey commands: the
 * control-point catalogue (all points and the rows the panel shows), the drifts, the status line
 * and the note of stations whose change awaits a recalculation. It also carries out the catalogue
 * commands: coordinate system, add, edit, delete, zoom to, draw, import and export points.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.ApplicationServices;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Printing;
using DraneVik.Plugin.Features.Printing.Logic;
using DraneVik.Plugin.Features.Survey.Logic;
using DraneVik.Plugin.Features.Survey.UI;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace DraneVik.Plugin.Features.Survey;

/// <summary>Một dòng mốc trên bảng.</summary>
public sealed class PointRow(ControlPoint point)
{
    public ControlPoint Point { get; } = point;
    public string Name => Point.Name;
    public string X => Point.N.ToString("0.000");
    public string Y => Point.E.ToString("0.000");
    public string H => Point.H?.ToString("0.000") ?? "";
    public string Kind => Point.Kind;
}

/// <summary>Một dòng lò trên bảng.</summary>
public sealed class DriftRow(Drift drift)
{
    public Drift Drift { get; } = drift;
    public string Name => Drift.Name;
    public int Faces => Drift.Faces.Count;
    public string Seam => Drift.Seam;
    public string LastFace => Drift.Faces.Count > 0 ? DriftMath.Date(Drift.Faces[^1].Date) : "chưa đo gương";
    public string Chainage => (Drift.Faces.Count > 0 ? DriftMath.Chainages(Drift)[^1] : Drift.StartChainage).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " m";
}

/// <summary>Trắc địa của bản vẽ đang mở: danh mục mốc, lò, dòng trạng thái.</summary>
public sealed class SurveyController : INotifyPropertyChanged
{
    public static SurveyController Instance { get; } = new();

    private string _status = "";
    private string _sourcePending = "";
    private PointRow? _selectedPoint;
    private DriftRow? _selectedDrift;

    /// <summary>Mọi mốc trong danh mục của bản vẽ.</summary>
    public List<ControlPoint> All { get; private set; } = new();
    /// <summary>Các mốc đang hiện trên bảng.</summary>
    public ObservableCollection<PointRow> Points { get; } = new();
    public ObservableCollection<DriftRow> Drifts { get; } = new();
    /// <summary>Lò dùng gần nhất (mặc định cho lần hỏi sau).</summary>
    public string? LastDrift { get; set; }

    public string Status { get => _status; set { _status = value; OnChanged(); } }

    /// <summary>Trạm vừa đổi mà điểm đo còn chưa tính lại (rỗng = không có).</summary>
    public string SourcePending { get => _sourcePending; set { _sourcePending = value; OnChanged(); } }

    public PointRow? SelectedPoint { get => _selectedPoint; set { _selectedPoint = value; OnChanged(); } }
    public DriftRow? SelectedDrift { get => _selectedDrift; set { _selectedDrift = value; OnChanged(); } }

    /// <summary>Đọc lại danh mục mốc và lò của bản vẽ (null = bản vẽ đang mở).</summary>
    public void Refresh(Document? doc)
    {
        doc ??= AcadApp.DocumentManager.MdiActiveDocument;
        string? keep = SelectedPoint?.Name;
        All = doc == null ? new List<ControlPoint>() : SurveyStore.ListPoints(doc.Database);
        Points.Clear();
        foreach (ControlPoint p in All.OrderBy(p => p.Name, NaturalComparer.Instance)) Points.Add(new PointRow(p));
        SelectedPoint = Points.FirstOrDefault(r => r.Name == keep);
        OnChanged(nameof(All));
        RefreshDrifts(doc);
        if (doc != null)
            Status = $"{All.Count} mốc · {Drifts.Count} lò · hệ toạ độ {SurveyStore.GetSystem(doc.Database).Describe()}";
    }

    /// <summary>Đọc lại danh sách lò, chọn lò <paramref name="select"/> nếu có.</summary>
    public void RefreshDrifts(Document? doc, string? select = null)
    {
        doc ??= AcadApp.DocumentManager.MdiActiveDocument;
        string? keep = select ?? SelectedDrift?.Name;
        Drifts.Clear();
        if (doc != null)
            foreach (Drift d in SurveyStore.ListDrifts(doc.Database).OrderBy(d => d.Name, NaturalComparer.Instance)) Drifts.Add(new DriftRow(d));
        SelectedDrift = Drifts.FirstOrDefault(d => string.Equals(d.Name, keep, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Ghi (thêm hoặc thay <paramref name="oldName"/>) một mốc, vẽ lại nó, tùy chọn phóng tới.</summary>
    public void Upsert(Document doc, ControlPoint cp, string? oldName, bool zoom)
    {
        using (doc.LockDocument())
        {
            if (oldName != null) ControlPointDrawer.Erase(doc.Database, oldName);
            SurveyStore.SavePoint(doc.Database, cp, oldName);
            ControlPointDrawer.Draw(doc.Database, new[] { cp }, SurveySettings.Load());
        }
        Refresh(doc);
        SelectedPoint = Points.FirstOrDefault(r => r.Name == cp.Name);
        if (zoom) ZoomTo(doc, cp);
        Status = $"Đã lưu mốc {cp.Name}.";
    }

    // ── Lệnh danh mục mốc ─────────────────────────────────────────────────────

    /// <summary>Hệ toạ độ của bản vẽ và kiểu vẽ mốc.</summary>
    public void EditSystem(Document doc)
    {
        var r = CoordSystemDialog.Show(SurveyStore.GetSystem(doc.Database), SurveySettings.Load());
        if (r == null) return;
        using (doc.LockDocument()) SurveyStore.SaveSystem(doc.Database, r.System);
        r.Settings.Save();
        Refresh(doc);
        Status = "Hệ toạ độ: " + r.System.Describe();
    }

    /// <summary>Thêm mốc (toạ độ gợi ý từ điểm bấm nếu có).</summary>
    public void Add(Document doc, ControlPoint? seed)
    {
        Refresh(doc);
        var r = PointEditDialog.Show(seed ?? new ControlPoint(), All.Select(p => p.Name).ToList(), true);
        if (r == null) return;
        using (doc.LockDocument()) SurveyStore.SavePoint(doc.Database, r.Point);
        if (r.Draw) using (doc.LockDocument()) ControlPointDrawer.Draw(doc.Database, new[] { r.Point }, SurveySettings.Load());
        Refresh(doc);
        Status = $"Đã thêm mốc {r.Point.Name}.";
    }

    /// <summary>Sửa mốc đang chọn trên bảng (hoặc hỏi tên).</summary>
    public void Edit(Document doc)
    {
        ControlPoint? p = Chosen(doc, "sửa");
        if (p == null) return;
        var r = PointEditDialog.Show(p, All.Where(x => x.Name != p.Name).Select(x => x.Name).ToList(), false);
        if (r == null) return;
        if (r.Draw) Upsert(doc, r.Point, p.Name, false);
        else
        {
            using (doc.LockDocument()) SurveyStore.SavePoint(doc.Database, r.Point, p.Name);
            Refresh(doc);
            Status = $"Đã sửa mốc {r.Point.Name}.";
        }
    }

    public void Delete(Document doc)
    {
        ControlPoint? p = Chosen(doc, "xóa");
        if (p == null || !Dialogs.Ask($"Xóa mốc {p.Name} khỏi danh mục và bản vẽ?")) return;
        using (doc.LockDocument())
        {
            ControlPointDrawer.Erase(doc.Database, p.Name);
            SurveyStore.DeletePoint(doc.Database, p.Name);
        }
        Refresh(doc);
        Status = $"Đã xóa mốc {p.Name}.";
    }

    public void Zoom(Document doc)
    {
        ControlPoint? p = Chosen(doc, "phóng tới");
        if (p != null) ZoomTo(doc, p);
    }

    /// <summary>Vẽ lại mọi mốc của danh mục.</summary>
    public void DrawAll(Document doc)
    {
        int n;
        using (doc.LockDocument())
        {
            foreach (ControlPoint p in All) ControlPointDrawer.Erase(doc.Database, p.Name);
            n = ControlPointDrawer.Draw(doc.Database, All, SurveySettings.Load());
        }
        Status = $"Đã vẽ {n} mốc.";
    }

    /// <summary>Nhập danh mục mốc từ tệp TXT / CSV (X = Bắc).</summary>
    public void ImportFile(Document doc)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Title = "Nhập danh mục mốc", Filter = "Tệp mốc (*.txt;*.csv)|*.txt;*.csv|Mọi tệp (*.*)|*.*" };
        if (dlg.ShowDialog() != true) return;
        ControlPointFile.Result r = ControlPointFile.Read(dlg.FileName);
        using (doc.LockDocument())
        {
            foreach (ControlPoint p in r.Points)
            {
                ControlPointDrawer.Erase(doc.Database, p.Name);
                SurveyStore.SavePoint(doc.Database, p, All.Any(x => x.Name == p.Name) ? p.Name : null);
            }
            ControlPointDrawer.Draw(doc.Database, r.Points, SurveySettings.Load());
        }
        Refresh(doc);
        Status = $"Đã nhập {r.Points.Count} mốc từ {Path.GetFileName(dlg.FileName)}"
            + (r.Swapped ? " (cột X / Y đã đổi chỗ)" : "") + (r.Errors.Count > 0 ? $"; {r.Errors.Count} dòng lỗi: " + string.Join("; ", r.Errors.Take(5)) : "") + ".";
        doc.Editor.WriteMessage("\n[ZALDELIA] " + Status + "\n");
    }

    /// <summary>Xuất danh mục mốc ra tệp cho máy đo.</summary>
    public void ExportFile(Document doc)
    {
        if (All.Count == 0) throw new UserException("Danh mục mốc trống.");
        var dlg = new Microsoft.Win32.SaveFileDialog { Title = "Xuất danh mục mốc", Filter = "Văn bản tab (*.txt)|*.txt", FileName = "Danh muc moc.txt" };
        if (dlg.ShowDialog() != true) return;
        ControlPointFile.Write(dlg.FileName, All);
        Status = $"Đã xuất {All.Count} mốc ra {Path.GetFileName(dlg.FileName)}.";
        doc.Editor.WriteMessage("\n[ZALDELIA] " + Status + "\n");
    }

    /// <summary>The point selected on the panel, else the one whose name the user types.</summary>
    private ControlPoint? Chosen(Document doc, string what)
    {
        Refresh(doc);
        if (SelectedPoint != null) return SelectedPoint.Point;
        if (All.Count == 0) throw new UserException("Danh mục mốc trống.");
        var r = doc.Editor.GetString(new Autodesk.AutoCAD.EditorInput.PromptStringOptions($"\nTên mốc cần {what}: ") { AllowSpaces = false });
        if (r.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) return null;
        return All.FirstOrDefault(p => string.Equals(p.Name, r.StringResult.Trim(), StringComparison.OrdinalIgnoreCase))
            ?? throw new UserException($"Không có mốc \"{r.StringResult.Trim()}\".");
    }

    private static void ZoomTo(Document doc, ControlPoint p) =>
        ViewHelper.ZoomTo(doc.Editor, new Rect2(p.E - 25, p.N - 25, p.E + 25, p.N + 25));

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnChanged([CallerMemberName] string? name = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
