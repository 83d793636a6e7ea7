/*
 * Tracks, for each open drawing, the control stations that stored survey sources were measured
 * from, and which of them just changed. PointSaved records changed watched names and refreshes the
 * panel text. OnIdle later waits until no command runs, counts the dependent points, and then
 * either sends ZALDELIA_TD_TINHLAIDO or asks the user. The watched set is built lazily from
 * SourceStore and dropped by Invalidate after book saves, deletes and undo/redo. Start must run
 * once to hook the events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Survey.Logic;

namespace DraneVik.Plugin.Features.Survey;

/// <summary>
/// Theo dõi thay đổi toạ độ / tên của trạm mà điểm cos đo trong bản vẽ tính từ đó rồi hỏi
/// tính lại — app đang mở biết ngay, không đợi mở lại bản vẽ. Lệnh Hoàn tác/Làm lại thì
/// dựng lại tập trạm theo dõi.
/// </summary>
public static class SourceWatch
{
    /// <summary>
    /// Keyed by Database object; an entry is created on first use and removed only when its
    /// document is destroyed.
    /// </summary>
    static readonly Dictionary<Database, State> States = new();

    /// <summary>Trạng thái theo dõi riêng của từng bản vẽ.</summary>
    static State Of(Database db) => States.TryGetValue(db, out var s) ? s : States[db] = new State();

    /// <summary>Gọi khi dữ liệu nguồn / sổ danh mục đổi — dựng lại tập trạm ở lần quan sát sau.</summary>
    public static void Invalidate(Database db) => Of(db).Watched = null;

    /// <summary>
    /// Tên có phải trạm mà nguồn đo trong bản vẽ này cos từ đó không (không phân biệt hoa thường).
    /// </summary>
    public static bool IsWatched(Database db, string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        var s = Of(db);
        // A null set means stale: it is rebuilt as the union of stations taken from every book's
        // working copy, which is the original plus its edits.
        if (s.Watched == null)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (var book in SourceStore.List(db))
                    set.UnionWith(SourceRecalc.Watched(SourceRecalc.Working(book.Original(), book.Edits, out _)));
            }
            catch (Exception ex)
            {
                // On failure, stations gathered before the exception stay in the set, and that set
                // is cached until the next Invalidate.
                Log.Info("Nguồn đo: không đọc được sổ để theo dõi trạm — " + ex.Message);
            }
            s.Watched = set;
        }
        // The query is trimmed and the set ignores case, so " st1 " finds ST1.
        return s.Watched.Contains(name!.Trim());
    }

    /// <summary>Một điểm vừa thêm / sửa / xoá — ghi nhận nếu là trạm đang được theo dõi.</summary>
    public static void PointSaved(Database db, ControlPoint? old, ControlPoint? now)
    {
        // Toạ độ (sai số 0.0001) và tên không đổi thì bỏ qua; đổi tên cũng tính là đổi.
        if (old != null && now != null &&
            Math.Abs(old.N - now.N) <= 0.0001 && Math.Abs(old.E - now.E) <= 0.0001 &&
            old.H.HasValue == now.H.HasValue && Math.Abs(old.H.GetValueOrDefault() - now.H.GetValueOrDefault()) <= 0.0001 &&
            string.Equals(old.Name, now.Name, StringComparison.OrdinalIgnoreCase))
            return;
        // Any real change, even one that touches no watched station, lifts Silenced and refreshes
        // the panel.
        var s = Of(db);
        s.Silenced = false;      // thay đổi mới = nhắc lại
        // Both names are checked so that a rename counts: renaming watched T1 to T2 records T1. A
        // new point, where old is null, checks only its own name.
        if (old != null && IsWatched(db, old.Name)) s.Changed.Add(old.Name.Trim());
        if (now != null && IsWatched(db, now.Name)) s.Changed.Add(now.Name.Trim());
        ShowFor(db);
    }

    public static IReadOnlyCollection<string> Changed(Database db) => Of(db).Changed;

    /// <summary>Xoá danh sách trạm đã đổi. Đổi tiếp = nhắc lại.</summary>
    public static void Clear(Database db)
    {
        var s = Of(db);
        s.Changed.Clear();
        s.Silenced = false;
        ShowFor(db);
    }

    static void ShowFor(Database db)
    {
        // Only the active drawing drives the shared panel text. Other drawings get theirs when
        // DocumentActivated calls this again.
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null || !doc.Database.Equals(db)) return;
        SurveyController.Instance.SourcePending =
            States.TryGetValue(db, out var s) && s.Changed.Count > 0 ? Describe(s.Changed) : "";
    }

    static string Describe(IEnumerable<string> names)
    {
        // Names arrive in SortedSet order; seven names give the first five plus an ellipsis.
        var l = names.ToList();
        return "Trạm " + string.Join(", ", l.Take(5)) + (l.Count > 5 ? "…" : "") +
               " đổi toạ độ — điểm cos đo từ trạm này chờ tính lại.";
    }

    static bool _started;

    /// <summary>Lắp theo dõi một lần khi nạp plugin.</summary>
    public static void Start()
    {
        // Guard so the handlers are attached only once.
        if (_started) return;
        _started = true;
        var dm = Application.DocumentManager;
        Application.Idle += OnIdle;
        dm.DocumentToBeDestroyed += (_, e) => UiGuard.Run("gỡ theo dõi nguồn đo", () =>
        {
            // Removing the entry stops the dictionary from holding the closed drawing's Database.
            States.Remove(e.Document.Database);
            e.Document.CommandEnded -= OnCommandEnded;
        });
        dm.DocumentActivated += (_, e) => UiGuard.Run("hiện nguồn đo",
            () => { if (e.Document != null) ShowFor(e.Document.Database); });
        foreach (Document doc in dm) doc.CommandEnded += OnCommandEnded;
        dm.DocumentCreated += (_, e) => UiGuard.Run("theo dõi nguồn đo",
            () => e.Document.CommandEnded += OnCommandEnded);
    }

    /// <summary>
    /// Hoàn tác/Làm lại có thể đổi sổ nguồn đo — dựng lại tập trạm theo dõi ở lần quan sát sau.
    /// </summary>
    static void OnCommandEnded(object? sender, CommandEventArgs e)
    {
        if (sender is not Document doc) return;
        // Leading underscore and dot prefixes are stripped, so "_.UNDO" becomes UNDO.
        var n = e.GlobalCommandName.TrimStart('_', '.').ToUpperInvariant();
        if (n is "U" or "UNDO" or "REDO" or "MREDO")
            UiGuard.Run("dựng lại nguồn đo sau hoàn tác", () => Invalidate(doc.Database));
    }

    sealed class State
    {
        public SortedSet<string> Changed { get; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>Tập trạm lấy từ sổ nguồn đo; null = dựng lại ở lần hỏi sau.</summary>
        public HashSet<string>? Watched;
        /// <summary>
        /// Asking blocks re-entry while the dialog is open and Idle fires again. Silenced stops
        /// prompting until PointSaved or Clear resets it.
        /// </summary>
        public bool Asking, Silenced;
    }

    /// <summary>
    /// Bản vẽ có nguồn đo cos từ trạm vừa đổi — khi rỗi thì hỏi một lần (hoặc tự tính lại nếu
    /// đã bật), sau đó im cho tới thay đổi kế tiếp. Lỗi thì ghi log, không làm hỏng lệnh.
    /// </summary>
    static void OnIdle(object? sender, EventArgs e)
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null || !States.TryGetValue(doc.Database, out var s) || s.Changed.Count == 0 || s.Asking || s.Silenced)
            return;
        // Waits until no command runs and the editor is idle, so neither the prompt nor the sent
        // command interrupts the user.
        if (!string.IsNullOrEmpty(doc.CommandInProgress) || !doc.Editor.IsQuiescent) return;
        var db = doc.Database;
        s.Asking = true;
        try
        {
            var names = s.Changed.ToList();
            var n = SourceService.CountFromStations(db, names);
            // No point depends on these stations, so the list is emptied and the panel text
            // cleared without prompting.
            if (n == 0) { Clear(db); return; }
            if (SourceStore.Settings(db).AutoRecalc)
            {
                SourceService.RequestAutoApply(db);
                // Set before sending, so later Idle events do not send the command again while
                // Changed is still filled.
                s.Silenced = true;
                AcadCommand.Send("ZALDELIA_TD_TINHLAIDO");
                return;
            }
            // At most eight names are listed, while n counts the points for all of them.
            var q = $"Trạm {string.Join(", ", names.Take(8))}{(names.Count > 8 ? "…" : "")} vừa đổi toạ độ / " +
                    $"tên trong danh mục mốc — {n} điểm cos đo từ các trạm này (lưu nguồn đo).\n\n" +
                    "Xem trước và tính lại các điểm này?";
            if (Dialogs.Ask(q))
            {
                s.Silenced = true;
                AcadCommand.Send("ZALDELIA_TD_TINHLAIDO");
            }
            else
            {
                doc.Editor.WriteMessage($"\n[ZALDELIA] Chưa tính lại {n} điểm cos đo từ trạm " +
                    $"{string.Join(", ", names.Take(8))} — khi cần bấm \"Tính lại\" trên bảng ZALDELIA " +
                    "hoặc gõ ZALDELIA_TD_TINHLAIDO.\n");
                s.Silenced = true;   // không hỏi lại liên tục khi người ta cứ sửa
            }
        }
        catch (Exception ex)
        {
            // Lỗi trong Idle không được làm sập AutoCAD — chỉ ghi log.
            Log.Error("Nguồn đo: lỗi khi hỏi tính lại", ex);
        }
        finally { s.Asking = false; }
    }
}
