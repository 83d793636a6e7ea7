/*
 * Lets the user pick or create a project saved in the drawing, then runs the shaft-orientation
 * dialog in a loop. The project is saved every time the dialog closes without cancel. Writing to
 * the catalogue reopens the dialog on the same tab. Inserting ends the loop and places the result
 * sheet. SaveToCatalog and SaveHeights are the shared writers for coordinates and heights, and
 * height transfer uses them too.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Survey.Logic;
using DraneVik.Plugin.Features.Survey.UI;
using CadApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace DraneVik.Plugin.Features.Survey;

/// <summary>Chọn hồ sơ trong bản vẽ: một thì mở luôn, nhiều thì chạy dòng nhắc liệt kê
/// hồ sơ đã lưu. Dùng chung cho mọi hồ sơ lưu sẵn (Định hướng, Chuyển cao).</summary>
internal static class ProjectPicker
{
    public static T? Pick<T>(Document doc, List<T> list, Func<T, string> name, Func<T, DateTime> saved,
        Func<string, T> create, string what) where T : class
    {
        // With no saved projects, a new one is returned without asking; it is not stored here.
        if (list.Count == 0) return create(what + " 1");
        // The most recently saved project is the default offered when the user presses Enter.
        var current = list.OrderByDescending(saved).First();
        if (list.Count == 1) return current;
        doc.Editor.WriteMessage("\n" + what + " trong bản vẽ: " + string.Join(" · ", list.Select(name)));
        var ps = new PromptStringOptions("\nTên hồ sơ cần mở, hoặc Moi để tạo mới <" + name(current) + ">: ")
        {
            AllowSpaces = true,
        };
        var res = doc.Editor.GetString(ps);
        // On cancel this returns null, and callers then stop.
        if (res.Status != PromptStatus.OK) return null;
        var ans = res.StringResult.Trim();
        if (ans.Length == 0) return current;
        if (string.Equals(ans, "Moi", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(ans, "Mới", StringComparison.OrdinalIgnoreCase))
        {
            // The new name starts at count+1 and counts up until it is unused. For example, with
            // "Giếng 1" and "Giếng 3" it tries "Giếng 3", which is taken, and settles on "Giếng
            // 4".
            var n = what + " " + (list.Count + 1);
            for (var i = list.Count + 2; list.Any(x => string.Equals(name(x), n, StringComparison.OrdinalIgnoreCase)); i++)
                n = $"{what} {i}";
            return create(n);
        }
        // Names match without regard to case, and an unknown name throws UserException.
        return list.FirstOrDefault(x => string.Equals(name(x), ans, StringComparison.OrdinalIgnoreCase))
               ?? throw new UserException($"Không có hồ sơ \"{ans}\".");
    }
}

/// <summary>Định hướng mặt bằng qua giếng. Phiếu thể hiện bằng bảng của
/// AutoCAD trên lớp riêng.</summary>
public static class OrientService
{
    public const string Layer = "TD-DINH_HUONG";

    private static SurveyController C => SurveyController.Instance;

    /// <summary>Hàm số độ hội tụ kinh tuyến tại một điểm theo hệ toạ độ của bản vẽ — một nguồn
    /// cho cả Định hướng / Chuyển cao / Xử lý số liệu. Trả <c>null</c> nếu bản vẽ chưa có
    /// hệ toạ độ.</summary>
    public static Func<NE, double>? Convergence(Database db)
    {
        // Without a coordinate system there is no convergence function, so callers get null.
        if (!SurveyStore.HasSystem(db)) return null;
        var cs = SurveyStore.GetSystem(db);
        return p => PlanAdjust.Convergence(cs, p);
    }

    public static void Run(Document doc)
    {
        var db = doc.Database;
        var p = ProjectPicker.Pick(doc, SurveyStore.ListOrient(db), x => x.Name, x => x.Saved,
            n => new OrientProject { Name = n }, "Giếng");
        if (p is null) return;
        // The tab is carried between rounds so the dialog reopens where the user left it.
        var tab = 0;
        OrientAction action;
        OrientDialog? d;
        for (;;)
        {
            (action, d) = OrientDialog.Show(p, C.All, Convergence(db), ToleranceStore.Load().Shaft, tab);
            if (d is null) return;
            // The edited project replaces p and is saved before the action is handled, passing
            // d.OldName along with it.
            p = d.Result;
            p.Saved = DateTime.Now;
            SurveyStore.SaveOrient(db, p, d.OldName);
            tab = d.CurrentTab;
            // Only Insert leaves the loop, which guarantees d is non-null when the sheet is
            // inserted.
            if (action == OrientAction.Insert) break;
            if (action == OrientAction.ToCatalog)
            {
                // Ghi thẳng điểm nghiệm bình sai vào danh mục — tên trùng (tên cũ nhỏ
                // hoa/thường) thì cập nhật, chưa có thì thêm.
                var (added, updated) = SaveToCatalog(db, d.CatalogPoints);
                C.Refresh(doc);
                C.Status = $"Danh mục mốc: thêm {added}, cập nhật {updated} điểm từ định hướng \"{p.Name}\".";
                doc.Editor.WriteMessage("\n[ZALDELIA] " + C.Status + "\n");
                continue;
            }
            if (action == OrientAction.OpenAdjust)
            {
                // Opens the most recently saved adjustment project, or a new "Hồ sơ 1", on its
                // points page, then ends Run.
                var a = SurveyStore.ListAdjust(db).OrderByDescending(x => x.Saved).FirstOrDefault()
                        ?? new AdjProject { Name = "Hồ sơ 1" };
                AdjustDialog.Show(doc, a, C.All, AdjustDialog.Page.Points);
                return;
            }
            C.Status = "Đã lưu hồ sơ định hướng \"" + p.Name + "\".";
            return;
        }
        // If the insertion point is cancelled, the status is not changed, but the project has
        // already been saved.
        if (SheetWriter.InsertAsk(doc, d.Title2, d.Sheet, d.Signers, Layer))
        {
            C.Status = "Đã chèn phiếu định hướng \"" + p.Name + "\".";
            doc.Editor.WriteMessage("\n[ZALDELIA] " + C.Status + "\n");
        }
    }

    /// <summary>
    /// Ghi danh sách điểm vào danh mục mốc khống chế — đặt lại toạ độ
    /// (N, E), giữ thuộc tính + cao độ nếu đã có. Điểm đã có thì <em>cập
    /// nhật</em>; chưa có mới <em>thêm</em> — một nguồn duy nhất cho mọi lần lưu Định hướng /
    /// Chuyển cao / Xử lý số liệu (thêm lẫn cập nhật).
    /// </summary>
    public static (int Added, int Updated) SaveToCatalog(Database db, IEnumerable<ControlPoint> points)
    {
        var a = 0;
        var u = 0;
        foreach (var pt in points)
        {
            // An existing point keeps its height and other fields; only N and E are replaced, and
            // its note is kept if it is non-empty.
            var ex = SurveyStore.Find(db, pt.Name);
            var p = ex is null ? pt : ex with
            {
                N = pt.N,
                E = pt.E,
                // Giữ mô tả đã có; chưa có thì lấy từ dữ liệu mới.
                Note = ex.Note.Length > 0 ? ex.Note : pt.Note,
            };
            // Existing points are saved under their stored name, and new points pass null.
            SurveyStore.SavePoint(db, p, ex?.Name);
            if (ex is null) a++;
            else u++;
        }
        return (a, u);
    }

    /// <summary>
    /// Ghi độ cao vào danh mục mốc khống chế — chỉ điểm ĐÃ có trong danh mục (giá trị nên là
    /// cao độ đã xử lý). Giữ nguyên toạ độ (N, E); cập nhật cao độ H.
    /// </summary>
    public static (int Updated, List<string> Missing) SaveHeights(Database db,
        IEnumerable<(string Name, double H)> heights)
    {
        var n = 0;
        var missing = new List<string>();
        foreach (var (name, h) in heights)
        {
            // Blank names are skipped and not reported as missing.
            if (name.Trim().Length == 0) continue;
            var ex = SurveyStore.Find(db, name);
            if (ex is null)
            {
                missing.Add(name);
                continue;
            }
            // H is rounded to three decimals before saving, for example 12.34567 becomes 12.346.
            // Names not in the catalogue are returned rather than created.
            SurveyStore.SavePoint(db, ex with { H = Math.Round(h, 3) }, ex.Name);
            n++;
        }
        return (n, missing);
    }
}
