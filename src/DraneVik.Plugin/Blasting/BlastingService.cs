/*
 * Runs the blasting commands against blast sites kept in the drawing. Each command picks a site,
 * shows a dialog that returns an action and an edited copy, and saves that copy under the site's
 * previous name. It then draws, inserts tables, or starts an interactive pick on the command line.
 * The previous name is kept in old and passed to each save, and the looping commands refresh it
 * after every save. Timing and charge results are recomputed from the site whenever they are
 * needed. Picked points are converted from the current UCS to world coordinates, and table and
 * diagram corners are remembered per kind in the site's Places.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Blasting.Logic;
using DraneVik.Plugin.Features.Blasting.UI;
using DraneVik.Plugin.Features.Survey;
using DraneVik.Plugin.Features.Survey.Logic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using Editor = Autodesk.AutoCAD.EditorInput.Editor;

namespace DraneVik.Plugin.Features.Blasting
{
    /// Blasting operations on the blast sites stored in the drawing:
    ///   hole list + labels, depth tables, the plan diagram, the delay network
    ///   and the explosive charge tables.
    public static class BlastingService
    {
        /// Settings key for the plan-diagram options.
        public const string DiagramSettings = "nomin-sodo";
        /// <summary>
        /// Formats the charge totals with a dot decimal separator whatever the user's culture is.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// Names of the survey design blasts offered for import.
        private static List<string> DesignBlasts(Database db)
        {
            // Called on each pass of the hole-list loop, so the list is rebuilt every time the
            // dialog reopens.
            return SurveyStore.ListBlast(db).Select(b => b.Name).ToList();
        }

        private static void Msg(Document doc, string s)
        {
            // The leading and trailing newlines keep each tagged message on its own command-line
            // line.
            doc.Editor.WriteMessage("\n[ZALDELIA] " + s + "\n");
        }

        // ==============================================================
        // ZALDELIA_MIN_LO — hole list + labels
        // ==============================================================

        public static void Holes(Document doc)
        {
            var db = doc.Database;
            var site = BlastStore.Pick(doc, true);
            if (site == null) return;
            // old is null when the picked site is not stored yet. In that case the first save goes
            // in without a previous name and the retag step below is skipped.
            var old = BlastStore.Find(db, site.Name) != null ? site.Name : null;
            // The lambda captures the variable old, not its value. Once old is updated after a
            // save, later checks, including those the dialog makes, compare against the new stored
            // name. A clash returns the conflicting name; no clash returns null.
            Func<string, string> conflictOf = name => BlastNames.Conflict(name, old,
                BlastStore.List(db).Select(x => x.Name), DwgJsonStore.SafeKey);
            // Picking points and picking the free face reopen the dialog with the updated site.
            // Draw, and every other action, end the command.
            while (true)
            {
                var (action, edited) = HoleListDialog.Show(site, DesignBlasts(db),
                    (s, b) => BlastStore.ImportDesign(doc, s, b),
                    conflictOf);
                if (edited == null) return; // closed
                site = edited;
                // Renaming over a different blast is refused: saving would overwrite
                // that blast's stored list.
                var conflict = conflictOf(site.Name);
                if (conflict != null)
                    throw new UserException($"Đã có bãi nổ tên \"{conflict}\" — không lưu để khỏi ghi đè bãi nổ đó.");
                // The save happens before the retag, so the stored list already carries the new
                // name when drawn objects are moved to it.
                BlastStore.Save(db, site, old);
                // A renamed blast carries its already drawn objects across to the new tag.
                if (old != null && BlastNames.TagsChange(old, site.Name))
                {
                    var moved = BlastDrawer.Retag(db, old, site.Name);
                    // moved counts the retagged objects; when it is zero, nothing is reported.
                    if (moved > 0)
                        Msg(doc, $"Đổi tên bãi nổ \"{old}\" → \"{site.Name}\": {moved} đối tượng đã vẽ chuyển theo tên mới.");
                }
                // From here on, saves and conflict checks treat the just-saved name as the current
                // stored entry.
                old = site.Name;
                switch (action)
                {
                    case HoleListAction.Draw:
                        var n = BlastDrawer.DrawLabels(db, site);
                        Msg(doc, $"Đã vẽ nhãn {n.Holes} lỗ của bãi nổ \"{site.Name}\" (layer TK-NO_MIN_LO, TK-NO_MIN_NHAN).");
                        return;
                    case HoleListAction.PickPoints:
                        // PickPoints returns a message to show, or null. On null the site is not
                        // saved again and the dialog simply reopens.
                        var picked = BlastStore.PickPoints(doc, site);
                        if (picked != null)
                        {
                            // The name has not changed since the save above, so no previous name
                            // is passed.
                            BlastStore.Save(db, site, null);
                            Msg(doc, picked);
                        }
                        continue;
                    case HoleListAction.PickFace:
                        if (BlastStore.PickFreeFace(doc, site))
                        {
                            BlastStore.Save(db, site, null);
                            // The row count is the number of distinct Row values across the holes
                            // after the free-face pick.
                            Msg(doc, $"Hướng mặt tự do {site.FreeFaceAngle:0}°, đã xếp lại {site.Holes.Select(h => h.Row).Distinct().Count()} hàng.");
                        }
                        continue;
                    default:
                        // Any other action, such as a plain save, reports the hole count and ends
                        // the command.
                        Msg(doc, $"Đã lưu bãi nổ \"{site.Name}\": {site.Holes.Count} lỗ.");
                        return;
                }
            }
        }

        // ==============================================================
        // ZALDELIA_MIN_BANG — report tables
        // ==============================================================

        public static void Table(Document doc)
        {
            var db = doc.Database;
            var site = BlastStore.Pick(doc, false);
            if (site == null) return;
            var old = site.Name;
            var (action, edited) = DepthTableDialog.Show(site);
            if (edited == null) return;
            // The edited site is saved before any insert, so cancelling the insertion point still
            // keeps the dialog's edits.
            BlastStore.Save(db, edited, old);
            if (action == DepthTableAction.Insert)
            {
                // InsertAsk returns null when the corner prompt is cancelled. The code then falls
                // through to the plain "saved" message.
                var n = InsertAsk(doc, edited, "TKTH", BlastTables.Depth(edited));
                if (n != null) { Msg(doc, $"Đã chèn {n} bảng thiết kế – thực hiện / lỗ có nước (layer TK-NO_MIN_BANG)."); return; }
            }
            Msg(doc, $"Đã lưu bãi nổ \"{edited.Name}\".");
        }

        // ==============================================================
        // ZALDELIA_MIN_SODO — plan diagram
        // ==============================================================

        public static void Diagram(Document doc)
        {
            var db = doc.Database;
            var site = BlastStore.Pick(doc, false);
            if (site == null) return;
            var old = site.Name;
            // Options are loaded from settings and written back after the dialog, so the next
            // diagram opens with the last choices.
            var options = SettingsStore.Load<DiagramOptions>(DiagramSettings);
            var dialog = DiagramDialog.Show(site, options);
            // A null result means the dialog was cancelled: nothing is saved and nothing is drawn.
            if (dialog == null) return;
            (site, options) = dialog.Value;
            SettingsStore.Save(DiagramSettings, options);
            BlastStore.Save(db, site, old);
            // AskPlace writes the chosen corner into site.Places. That is one reason the site is
            // saved again after drawing.
            var place = AskPlace(doc, site, "SODO", "\nGóc trên trái khung sơ đồ");
            if (place == null) return;
            // Timing only where a delay network exists.
            var timing = site.Links.Count + site.Starts.Count > 0
                ? BlastTiming.Compute(site) : null;
            // The charge result is recomputed from the site just saved and handed to the drawer
            // together with the optional timing.
            var drawn = BlastDrawer.DrawDiagram(db, site, options, place.Value, timing, BlastCharge.Compute(site));
            BlastStore.Save(db, site, null);
            Msg(doc, $"Đã vẽ sơ đồ bãi nổ \"{site.Name}\" tỷ lệ 1:{site.Scale}: {drawn.Holes} lỗ, {drawn.Links} đoạn nối, {drawn.Dims} kích thước (layer TK-NO_MIN_SODO).");
        }

        // ==============================================================
        // ZALDELIA_MIN_KIP — delay network
        // ==============================================================

        /// ZALDELIA_MIN_KIP — pick the design blast, then run picking tasks against it until
        /// it is drawn, its table inserted or the dialog closed.
        public static void Delays(Document doc)
        {
            var db = doc.Database;
            var site = BlastStore.Pick(doc, false);
            if (site == null) return;
            var old = site.Name;
            while (true)
            {
                var (action, edited) = DelayDialog.Show(site);
                if (edited == null) return;
                site = edited;
                BlastStore.Save(db, site, old);
                old = site.Name; // the open list tracks a rename, or saves would orphan the old one
                switch (action)
                {
                    case DelayAction.Draw:
                        {
                            // Timing is computed from the site as saved in this pass, so it
                            // includes any links or starts picked in earlier passes.
                            var t = BlastTiming.Compute(site);
                            var n = BlastDrawer.DrawTiming(db, site, t);
                            // The whole-blast time is formatted with BlastTiming.Ms. The warning
                            // count is added only when at least one near pair exists.
                            Msg(doc, $"Đã vẽ {n.Links} đoạn nối, thời điểm nổ {n.Holes} lỗ (nổ cả bãi {BlastTiming.Ms(t.MaxTime)} ms)"
                                + (t.Near.Count > 0 ? $", {t.Near.Count} cặp lỗ cảnh báo (vòng đỏ)" : "") + " — layer TK-NO_MIN_KIP.");
                        }
                        return;
                    case DelayAction.Insert:
                        {
                            var t = BlastTiming.Compute(site);
                            // The firing-order table needs both the timing and the charge result,
                            // and both are freshly computed here.
                            var n = InsertAsk(doc, site, "THUTU", BlastTables.Timing(site, t, BlastCharge.Compute(site)));
                            if (n != null) Msg(doc, $"Đã chèn {n} bảng thứ tự nổ.");
                        }
                        return;
                    case DelayAction.PickLinks:
                        // PickLinks changes site.Links in place; the save then stores the result
                        // before the dialog reopens on the same object.
                        PickLinks(doc, site);
                        BlastStore.Save(db, site, null);
                        continue;
                    case DelayAction.PickStart:
                        PickStart(doc, site);
                        BlastStore.Save(db, site, null);
                        continue;
                    default:
                        Msg(doc, $"Đã lưu đấu nối bãi nổ \"{site.Name}\": {site.Links.Count} đoạn nối.");
                        return;
                }
            }
        }

        private static BlastHoleRec PickHole(Document doc, BlastSite s, Point3d ucsPoint)
        {
            // Converts the picked UCS point to world coordinates, because hole X and Y are
            // compared in WCS.
            var world = ucsPoint.TransformBy(doc.Editor.CurrentUserCoordinateSystem);
            // The search radius scales with the site's A and B but never drops below 1. For
            // example, A = 3 and B = 4 give 0.6 × 4 = 2.4 m, while A = B = 1 gives 0.6, which is
            // raised to 1 m.
            var tol = Math.Max(1.0, 0.6 * Math.Max(s.A, s.B));
            var row = BlastLayout.Nearest(s.Holes, world.X, world.Y, tol);
            // A null result is reported here, so callers just skip the pick silently.
            if (row == null) doc.Editor.WriteMessage($"\n  Không có lỗ trong bán kính {tol:0.#} m quanh điểm bấm.");
            return row;
        }

        /// A hole's WCS position in the active UCS, as a prompt base point.
        private static Point3d Ucs(Document doc, BlastHoleRec h)
        {
            var wcs = new Point3d(h.X, h.Y, 0);
            // Prompt base points are given in UCS, so the inverse of the UCS matrix maps the
            // hole's world position back. Z is always taken as 0.
            return wcs.TransformBy(doc.Editor.CurrentUserCoordinateSystem.Inverse());
        }

        /// Prints the delay roster and asks for a name or a number; null when cancelled.
        private static string AskDelay(Document doc, BlastSite s, string cur)
        {
            doc.Editor.WriteMessage("\nDanh mục kíp: " + string.Join(" · ",
                s.Delays.Select(d => $"{d.Name} ({BlastTiming.Ms(d.Ms)})")));
            // The current delay is shown as the default, so pressing Enter keeps it.
            var r = doc.Editor.GetString(new PromptStringOptions($"\nKíp nối (tên hoặc số ms) <{cur}>: ") { AllowSpaces = true });
            if (r.Status != PromptStatus.OK) return null;
            var t = r.StringResult.Trim();
            // Empty input returns cur unchanged, while cancelling returns null. Callers treat both
            // as "keep the current delay".
            if (t.Length == 0) return cur;
            // The text is first matched as a delay name. Failing that, it is parsed as a number
            // and matched to a roster entry within 1e-9 ms. For example, "25" selects the entry
            // whose Ms is 25.
            var item = s.FindDelay(t)
                ?? (BlastPaste.Num(t, out var ms) ? s.Delays.FirstOrDefault(x => Math.Abs(x.Ms - ms) < 1e-9) : null);
            if (item == null)
            {
                doc.Editor.WriteMessage($"\n  Không có kíp \"{t}\" trong danh mục (thêm ở hộp thoại Kíp vi sai).");
                // Unknown input is reported and the current delay is returned, so an invalid entry
                // never clears the chosen delay.
                return cur;
            }
            return item.Name;
        }

        /// Chained linking: the first point picks the source hole, then each next point
        /// picks a receiver — a link is added from the previous to the new hole with the
        /// current delay, and the new hole becomes the source for the next receiver.
        /// "Kip" changes the delay; Enter ends the chain, Esc ends the session.
        /// "Xoa" keyword: pick two holes and delete every link between them.
        /// Enter or "Xong" at the first prompt ends the session.
        public static void PickLinks(Document doc, BlastSite s)
        {
            // Redraws the timing network after each change.
            var ed = doc.Editor; var db = doc.Database;
            // Each preview recomputes the full timing and redraws it, so the picture always
            // matches s.Links and s.Starts.
            void Preview() => BlastDrawer.DrawTiming(db, s, BlastTiming.Compute(s));
            // The starting delay is the AutoInRow entry if the roster has it, otherwise the first
            // roster entry. With an empty roster it is an empty string, which stops the command
            // before any prompt.
            var delay = s.FindDelay(s.AutoInRow)?.Name ?? s.Delays.FirstOrDefault()?.Name ?? "";
            if (delay.Length == 0) throw new UserException("Danh mục kíp trống — nhập kíp ở hộp thoại Kíp vi sai trước.");
            int added = 0, removed = 0;
            Preview();
            while (true)
            {
                var opt = new PromptPointOptions(
                    $"\nBấm lỗ ĐẦU (nguồn tín hiệu) — kíp nối {delay} [Kip/Xoa/Xong] <Xong>: ") { AllowNone = true };
                opt.Keywords.Add("Kip"); opt.Keywords.Add("Xoa"); opt.Keywords.Add("Xong");
                var pr = ed.GetPoint(opt);
                if (pr.Status == PromptStatus.Keyword)
                {
                    if (pr.StringResult == "Kip") { delay = AskDelay(doc, s, delay) ?? delay; continue; }
                    // Any keyword other than Kip and Xoa, meaning Xong, ends the session.
                    if (pr.StringResult != "Xoa") break;
                    var a = ed.GetPoint("\nXóa đoạn nối — bấm lỗ thứ nhất: ");
                    // Cancelling either pick of the delete step returns to the first prompt
                    // without changing any links.
                    if (a.Status != PromptStatus.OK) continue;
                    var ia = PickHole(doc, s, a.Value);
                    if (ia == null) continue;
                    var b = ed.GetPoint(new PromptPointOptions("\nBấm lỗ thứ hai: ") { UseBasePoint = true, BasePoint = Ucs(doc, ia) });
                    if (b.Status != PromptStatus.OK) continue;
                    var ib = PickHole(doc, s, b.Value);
                    if (ib == null) continue;
                    // Same matches both directions, so one delete removes A→B as well as B→A, and
                    // count may exceed one.
                    var count = s.Links.RemoveAll(l => Same(l, ia.Name, ib.Name));
                    removed += count;
                    ed.WriteMessage(count > 0 ? $"\n  Đã xóa đoạn nối {ia.Name} – {ib.Name}." : $"\n  Không có đoạn nối {ia.Name} – {ib.Name}.");
                    Preview();
                    continue;
                }
                // Enter (None) or Esc at the source prompt ends the session.
                if (pr.Status != PromptStatus.OK) break;
                var prev = PickHole(doc, s, pr.Value);
                if (prev == null) continue;
                var chainBroken = false;
                while (true)
                {
                    var opt2 = new PromptPointOptions(
                        $"\nBấm lỗ NHẬN (nối từ {prev.Name}, kíp {delay}) [Kip] <hết chuỗi>: ")
                    { AllowNone = true, UseBasePoint = true, BasePoint = Ucs(doc, prev) };
                    opt2.Keywords.Add("Kip");
                    var pr2 = ed.GetPoint(opt2);
                    // Changing the delay keeps the chain and its current source hole.
                    if (pr2.Status == PromptStatus.Keyword) { delay = AskDelay(doc, s, delay) ?? delay; continue; }
                    if (pr2.Status == PromptStatus.None) break;   // Enter: end this chain
                    if (pr2.Status != PromptStatus.OK) { chainBroken = true; break; } // Esc: end whole session
                    var next = PickHole(doc, s, pr2.Value);
                    // A miss, or picking the source hole itself, just asks again. This keeps the
                    // chain and prevents a hole from linking to itself.
                    if (next == null || string.Equals(next.Name, prev.Name, StringComparison.OrdinalIgnoreCase)) continue;
                    // A new link replaces any existing one between this pair.
                    s.Links.RemoveAll(l => Same(l, prev.Name, next.Name));
                    // The link is directed from source to receiver and stores the delay by name.
                    s.Links.Add(new BlastLink { From = prev.Name, To = next.Name, Delay = delay });
                    added++; Preview(); prev = next; // chain: the new hole is the next source
                }
                if (chainBroken) break;
            }
            // Every way out of the outer loop reaches PruneLinks before the summary. The removed
            // count includes only deletions made with Xoa, not links replaced during chaining.
            s.PruneLinks();
            doc.Editor.WriteMessage($"\n[ZALDELIA] Bấm đấu nối: thêm {added}, xóa {removed} đoạn; bãi nổ có {s.Links.Count} đoạn nối.\n");
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so this reads (From = a and To = b) or (From = b and
        /// To = a), with names compared case-insensitively.
        /// </summary>
        private static bool Same(BlastLink l, string a, string b)
            => string.Equals(l.From, a, StringComparison.OrdinalIgnoreCase)
            && string.Equals(l.To, b, StringComparison.OrdinalIgnoreCase)
            || string.Equals(l.From, b, StringComparison.OrdinalIgnoreCase)
            && string.Equals(l.To, a, StringComparison.OrdinalIgnoreCase);

        /// Repeatable point picking; the "Them" keyword adds a start hole instead of
        /// replacing the current set.
        public static void PickStart(Document doc, BlastSite s)
        {
            // Once Them is chosen, add stays true and the prompt is reissued without the keyword.
            var add = false;
            BlastHoleRec row;
            while (true)
            {
                var opt = new PromptPointOptions(add ? "\nBấm lỗ khởi nổ thêm: " : "\nBấm lỗ khởi nổ [Them]: ");
                if (!add) opt.Keywords.Add("Them");
                var r = doc.Editor.GetPoint(opt);
                if (r.Status == PromptStatus.Keyword) { add = true; continue; }
                // Cancelling, or pressing Enter, leaves Starts unchanged.
                if (r.Status != PromptStatus.OK) return;
                row = PickHole(doc, s, r.Value);
                // The loop repeats only until one hole is found; each call records a single start
                // hole.
                if (row != null) break;
            }
            // Without Them, the chosen hole replaces every earlier start. With Them, it is
            // appended unless the list already has that name, ignoring case.
            if (!add) s.Starts.Clear();
            if (!s.Starts.Contains(row.Name, StringComparer.OrdinalIgnoreCase)) s.Starts.Add(row.Name);
            doc.Editor.WriteMessage($"\n[ZALDELIA] Lỗ khởi nổ: {string.Join(", ", s.Starts)}.\n");
        }

        // ==============================================================
        // ZALDELIA_MIN_THUOC — explosive charge
        // ==============================================================

        public static void Charge(Document doc)
        {
            var db = doc.Database;
            var site = BlastStore.Pick(doc, false);
            if (site == null) return;
            var old = site.Name;
            var (action, edited) = ChargeDialog.Show(site);
            if (edited == null) return;
            BlastStore.Save(db, edited, old);
            // The charge result is computed from the saved site and used both for the table and
            // for the totals in the messages.
            var result = BlastCharge.Compute(edited);
            if (action == ChargeAction.Insert)
            {
                var n = InsertAsk(doc, edited, "THUOC", BlastTables.Charge(edited, result));
                if (n != null) { Msg(doc, $"Đã chèn {n} bảng lượng thuốc nổ: tổng {result.TotalLoad.ToString("0.0", Inv)} kg, {result.TotalDetonators} kíp."); return; }
            }
            Msg(doc, $"Đã lưu bãi nổ \"{edited.Name}\": tổng thuốc {result.TotalLoad.ToString("0.0", Inv)} kg, {result.TotalDetonators} kíp.");
        }

        // ==============================================================
        // shared: ask for an insertion point, insert, store + remember it
        // ==============================================================

        public static int? InsertAsk(Document doc, BlastSite s, string kind, IReadOnlyList<BlastTable> tables)
        {
            // Returns null when the corner prompt is cancelled. Otherwise it returns the count
            // reported by InsertTables.
            var place = AskPlace(doc, s, kind, "\nĐiểm chèn bảng (góc trên trái)");
            if (place == null) return null;
            var n = BlastDrawer.InsertTables(doc, s, kind, place.Value, tables);
            // AskPlace has just stored the corner in s.Places, so the site is saved to keep that
            // corner for the next insert.
            BlastStore.Save(doc.Database, s, null);
            return n;
        }

        /// Asks for the table's corner point — Enter reuses the remembered spot.
        private static Point3d? AskPlace(Document doc, BlastSite s, string kind, string message)
        {
            // A remembered corner counts only if the entry exists, is not null and holds at least
            // X and Y. Z is set to 0.
            var old = s.Places.TryGetValue(kind, out var o) && o != null && o.Length >= 2
                ? (Point3d?)new Point3d(o[0], o[1], 0) : null;
            var opt = new PromptPointOptions(message + (old != null ? " (Enter = chỗ cũ): " : ": "))
            { AllowNone = old != null };
            var r = doc.Editor.GetPoint(opt);
            Point3d place;
            // A picked point is converted from UCS to world coordinates. A remembered corner is
            // already in world coordinates and is used as it is.
            if (r.Status == PromptStatus.OK) place = r.Value.TransformBy(doc.Editor.CurrentUserCoordinateSystem);
            else if (r.Status == PromptStatus.None && old != null) place = old.Value;
            else return null;
            // The corner is stored as world X and Y under kind. It persists only once the caller
            // saves the site.
            s.Places[kind] = new double[] { place.X, place.Y };
            return place;
        }
    }
}
