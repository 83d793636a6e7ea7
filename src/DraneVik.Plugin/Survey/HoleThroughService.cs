/*
 * Hole-through (two drifts driven towards each other): lets the user pick or create a project saved
 * in the drawing and runs its dialog; the project is saved whenever the dialog closes without
 * cancel, and Insert places the sheet of the open tab. CheckAfterFace runs after each face survey:
 * when the two faces of a project have come within a new alert distance (50 / 20 / 7 / 3 m) it
 * says so on the command line, remembers the mark and offers to open the project on its tracking
 * tab.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Survey.Logic;
using DraneVik.Plugin.Features.Survey.UI;

namespace DraneVik.Plugin.Features.Survey;

/// <summary>Đào lò đối hướng (7.4): hồ sơ lưu trong bản vẽ, theo dõi hai gương, chèn phiếu.</summary>
public static class HoleThroughService
{
    public const string Layer = "TD-DOI_HUONG";

    private static SurveyController C => SurveyController.Instance;

    /// <summary>
    /// Mở hồ sơ <paramref name="project"/> (null = chọn hoặc tạo trong bản vẽ) ở thẻ
    /// <paramref name="tab"/>.
    /// </summary>
    public static void Run(Document doc, HoleThroughProject? project, int tab = 0)
    {
        var db = doc.Database;
        var p = project ?? ProjectPicker.Pick(doc, SurveyStore.ListHoleThrough(db), x => x.Name, x => x.Saved,
            n => new HoleThroughProject { Name = n, Drift1 = "", Drift2 = "", KName = "", Options = new(), Branches = new(), Notices = new() },
            "Đối hướng");
        if (p is null) return;
        var (action, d) = HoleThroughDialog.Show(p, C.All, SurveyStore.ListDrifts(db), ToleranceStore.Load().Shaft, tab);
        if (d is null) return;
        p = d.Result;
        p.Saved = DateTime.Now;
        SurveyStore.SaveHoleThrough(db, p, d.OldName);
        C.Status = "Đã lưu hồ sơ đào lò đối hướng \"" + p.Name + "\".";
        if (action == HoleThroughAction.Insert && SheetWriter.InsertAsk(doc, d.Title2, d.Sheet, d.Signers, Layer))
        {
            C.Status = "Đã chèn phiếu đào lò đối hướng \"" + p.Name + "\".";
            doc.Editor.WriteMessage("\n[ZALDELIA] " + C.Status + "\n");
        }
    }

    /// <summary>Sau khi đo gương lò <paramref name="drift"/>: báo khi hai gương của hồ sơ đối hướng tới mốc khoảng cách mới.</summary>
    public static void CheckAfterFace(Document doc, Drift drift)
    {
        var db = doc.Database;
        var lim = ToleranceStore.Load().Shaft;
        foreach (var p in SurveyStore.ListHoleThrough(db))
        {
            if (!Same(p.Drift1, drift.Name) && !Same(p.Drift2, drift.Name)) continue;
            var d1 = SurveyStore.FindDrift(db, p.Drift1 ?? "");
            var d2 = SurveyStore.FindDrift(db, p.Drift2 ?? "");
            if (d1 is null || d2 is null) continue;
            var t = HoleThrough.Track(d1, d2, p.K, lim);
            // Marks are ordered from far to near, so the reached one nearest to the faces is the last done.
            if (t.Current is not { } mark || p.LastAlert is { } last && mark >= last - 1e-6) continue;
            p.LastAlert = mark;
            SurveyStore.SaveHoleThrough(db, p);
            doc.Editor.WriteMessage($"\n[ZALDELIA] Đào lò đối hướng \"{p.Name}\": hai gương còn {t.Distance:0.0} m (≤ {mark:0} m) — "
                + (mark >= lim["dt.m50"] - 1e-6 ? "mốc cho hướng hai lò phải có X, Y, Z." : "lập thông báo bằng văn bản cho quản đốc và PGĐ kỹ thuật.") + "\n");
            if (Dialogs.Ask($"Hai gương của \"{p.Name}\" còn {t.Distance:0.0} m (mốc {mark:0} m).\n\nMở hồ sơ ở thẻ Theo dõi & thông báo?"))
                Run(doc, p, 1);
        }
    }

    private static bool Same(string? a, string b) => string.Equals((a ?? "").Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
}
