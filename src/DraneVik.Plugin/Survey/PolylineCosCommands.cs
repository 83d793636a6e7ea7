/*
 * Two AutoCAD commands change the cos of polylines, 2D/3D polylines and lines. PolylineCosService
 * does the geometry and database work, while this class handles prompts, highlighting and
 * remembered settings. ZALDELIA_TD_DINHCOS runs a pick loop on one line at a time: each click is
 * located on the line and turned into a step that inserts a vertex or edits a vertex's cos. The
 * step is applied and pushed on an in-command undo stack, and the line's ObjectId is refreshed
 * afterwards because a step may replace the entity. OSNAP is suspended for the loop and restored
 * afterwards. ZALDELIA_TD_COSDUONG sets or shifts the cos of a whole selection in one call, and
 * the divide step and shift amount persist through SettingsStore under the two names below.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Survey.Logic;

namespace DraneVik.Plugin.Features.Survey;

/// <summary>
/// Keeps no state of its own between calls: per-run state lives inside the command lambdas, and
/// only SettingsStore carries values from one run to the next.
/// </summary>
public class PolylineCosCommands
{
    /// <summary>
    /// Key under which SettingsStore keeps CosLineSettings, the Congthem amount, between runs.
    /// </summary>
    public const string CosLineSettingsName = "td-cosduong";
    /// <summary>
    /// Key under which SettingsStore keeps VertexSettings, the Chiadeu step, between runs.
    /// </summary>
    public const string VertexSettingsName = "td-dinhcos";

    [CommandMethod("ZALDELIA_TD_DINHCOS")]
    public void VertexCosCommand()
    {
        // CommandGuard supplies the active document and editor, and everything below runs inside
        // its callback.
        CommandGuard.Run("ZALDELIA_TD_DINHCOS", (doc, ed) =>
        {
            var db = doc.Database;
            var line = PickLine(ed, db, "\nChọn đường cần thêm đỉnh / sửa cos (polyline, 3DPOLY, line): ");
            // Cancelling the first pick ends the command with nothing changed.
            if (line.IsNull) return;

            // Mỗi bước (một đỉnh, hoặc cả lần chia đều) nằm trên stack riêng của lệnh để Hoantac
            // lùi từng bước một.
            var undo = new Stack<List<PolylineCosService.Step>>();
            // Running totals for the closing message; Hoantac subtracts from them, so they always
            // match the steps still applied.
            int added = 0, edited = 0;
            bool warnedZeroCos = false;
            bool handleChanged = false;   // bề mặt/ranh giới tham chiếu handle cũ → có thể mồ côi
            bool insertMode = false;      // 'G' = gõ cos cho đỉnh vừa thêm (Shift+bấm)

            // Suspend OSNAP while we pick so a click near the line is not pulled onto a snap point.
            // Restored in finally{}.
            var oldOsnap = SuspendOsnap();
            try
            {
            // Each pass re-highlights the current line, because apply, undo and divide unhighlight
            // it first and may leave a different ObjectId in line.
            while (true)
            {
                Highlight(db, line, true);
                var pr = new PromptPointOptions(insertMode
                    ? "\nBấm chỗ thêm đỉnh (sẽ hỏi cos) [Gocos/Chiadeu/Doiduong/Hoantac] <Enter = xong>: "
                    : "\nBấm lên đường để THÊM đỉnh (cos tự nội suy), sát đỉnh có sẵn để SỬA cos [Gocos/Chiadeu/Doiduong/Hoantac] <Enter = xong>: ",
                    "Gocos Chiadeu Doiduong Hoantac") { AllowNone = true };
                var pt = ed.GetPoint(pr);
                // Every keyword branch ends at the continue below, so the loop only exits on
                // Enter, Esc or a cancelled cos prompt.
                if (pt.Status == PromptStatus.Keyword)
                {
                    switch (pt.StringResult)
                    {
                        case "Gocos":
                            // Bấm xong sẽ hiện ô gõ cos — cho đỉnh vừa thêm (3D, kiểu "gõ toạ độ"
                            // nhưng chỉ cần cao độ). Không khớp đỉnh có sẵn nào ⇒ vẫn thêm như
                            // thường, chỉ khác cos nhập vào thay vì nội suy.
                            insertMode = true;
                            continue;

                        case "Hoantac":
                            // An empty stack is only reported, and the loop carries on.
                            if (undo.Count == 0) { ed.WriteMessage("\n[ZALDELIA] Chưa có bước nào để hoàn tác."); break; }
                            var last = undo.Pop();
                            Highlight(db, line, false);   // handle about to change
                            // Undo in reverse so N+1 indices still name the right vertices.
                            for (int i = last.Count - 1; i >= 0; i--)
                            {
                                // Undo returns the id of the line after the step is reverted,
                                // which can differ from the current id when that step converted
                                // the entity.
                                line = PolylineCosService.Undo(db, last[i]);
                                // Counters drop one per reverted step, so undoing a divide group
                                // of 4 inserts lowers added by 4.
                                if (last[i].Kind == VertexHitKind.Insert) added--; else edited--;
                            }
                            ed.WriteMessage(last.Count == 1
                                ? $"\n[ZALDELIA] Đã hoàn tác: {last[0].Message}"
                                : $"\n[ZALDELIA] Đã hoàn tác lần chia đều ({last.Count} đỉnh).");
                            break;

                        case "Doiduong":
                            // Chuyển sang đường khác mà KHÔNG dừng lệnh: chọn xong lại vòng lặp, đến
                            // Enter mới thoát.
                            Highlight(db, line, false);
                            var next = PickLine(ed, db, "\nChọn đường khác: ");
                            // Cancelling this pick keeps the old line and its undo stack.
                            if (next.IsNull) break;

                            // Các bước trước thuộc đường cũ — giữ lại stack thì bấm Hoantac sẽ tìm sai
                            // đường. U sau lệnh vẫn hoàn tác cả lệnh; cái Hoantac trong lệnh này chỉ
                            // lùi trên đường hiện tại.
                            if (undo.Count > 0)
                                ed.WriteMessage("\n[ZALDELIA] Đã sang đường khác — Hoantac chỉ lùi trên đường mới; U sau lệnh vẫn hoàn tác cả lệnh.");
                            undo.Clear();
                            line = next;
                            break;

                        case "Chiadeu":
                            Highlight(db, line, false);
                            // A null result means the divide was cancelled, so line, stack and
                            // counters stay as they were.
                            var division = DivideInteractive(ed, db, line);
                            if (division != null)
                            {
                                // An empty group is never pushed, so Hoantac never pops a group
                                // without steps, whose message would read last[0].
                                if (division.Count > 0)
                                {
                                    // Keep working on the polyline as it ends up after the divide.
                                    line = division[division.Count - 1].Id;

                                    undo.Push(division);
                                    added += division.Count;

                                    // One converted step that lost its handle is enough to trigger
                                    // the warning at the end.
                                    foreach (var d in division)
                                        if (d.Converted && !d.HandleKept) { handleChanged = true; break; }
                                }
                            }
                            break;
                    }
                    continue;
                }
                // Enter or Esc ends the loop; the finally block still unhighlights the line and
                // restores OSNAP.
                if (pt.Status != PromptStatus.OK)
                {
                    break;
                }

                // Pick is in the current UCS; OCS/stored geometry is expected to be in WCS.
                var refp = pt.Value.TransformBy(ed.CurrentUserCoordinateSystem);
                // Recomputed on every click, so zooming between picks changes how close a click
                // must be.
                var tol = SnapTolerance();
                var hit = PolylineCosService.Locate(db, line, (refp.X, refp.Y), tol);

                if (hit.Kind == VertexHitKind.Miss)
                {
                    ed.WriteMessage("\n[ZALDELIA] Điểm bấm không nằm trên đường — bấm lên đường (hoặc sát đỉnh cần sửa cos).");
                    continue;
                }

                double? cosInput;
                // Only a plain click away from existing vertices takes the interpolated cos
                // silently; a hit on a vertex, or any hit after Gocos, opens the prompt.
                if (hit.Kind == VertexHitKind.Insert && !insertMode)
                {
                    // Bấm thường lên đường ⇒ nội suy, không hỏi.
                    cosInput = hit.InterpolatedZ;
                }
                else
                {
                    // Vòng đỏ đánh dấu chỗ bấm trong lúc hỏi cos.
                    using (new Marker(hit.X, hit.Y, hit.InterpolatedZ, tol, ed))
                        cosInput = AskCos(ed, hit);
                    insertMode = false;     // mỗi lần chỉ thêm đúng một đỉnh ở chế độ này
                }
                // Cancelling the cos prompt ends the whole loop, not just this click, and steps
                // already applied stay.
                if (cosInput == null) break;
                // Warns once per run, and only when 0 replaces a non-zero interpolated value, e.g.
                // typing 0 where the line reads 12.3; a line already at 0 stays silent.
                if (Math.Abs(cosInput.Value) < 1e-12 && Math.Abs(hit.InterpolatedZ) >= 1e-12 && !warnedZeroCos)
                {
                    ed.WriteMessage("\n[ZALDELIA] Lưu ý: cos 0 thường là chưa gán cos.");
                    warnedZeroCos = true;
                }

                Highlight(db, line, false);
                // Apply can return a step that changed nothing; it is still reported but neither
                // stacked nor counted.
                var step = PolylineCosService.Apply(db, line, hit, cosInput.Value);
                // Later picks must target step.Id, because a step that converts the entity leaves
                // the old id behind.
                line = step.Id;
                ed.WriteMessage("\n[ZALDELIA] " + step.Message);

                if (step.Changed)
                {
                    undo.Push(new List<PolylineCosService.Step> { step });
                    if (step.Converted && !step.HandleKept) handleChanged = true;
                    if (step.Kind == VertexHitKind.Insert) added++; else edited++;
                }
            }
            }
            finally
            {
                // Runs on every exit path, including exceptions from the service, so the line
                // never stays highlighted and OSMODE goes back to its saved value.
                Highlight(db, line, false);
                RestoreOsnap(oldOsnap);
            }

            if (added + edited > 0)
                ed.WriteMessage($"\n[ZALDELIA] Xong: thêm {added} đỉnh, sửa cos {edited} đỉnh."
                    + (handleChanged
                        ? " Đường đã đổi handle — nếu nó là ranh giới / lỗ / đối tượng thêm vào bề mặt thì chọn lại."
                        : "")
                    + " U để hoàn tác cả lệnh.\n");
            else ed.WriteMessage("\n");
        });
    }

    /// <summary>
    /// Asks for one entity of the four allowed classes, matched exactly because the second argument
    /// is true, and returns ObjectId.Null on any non-OK result. PolylineCosService.Check runs on
    /// each accepted pick before the id is handed back.
    /// </summary>
    private static ObjectId PickLine(Editor ed, Database db, string prompt)
    {
        var opts = new PromptEntityOptions(prompt);
        opts.SetRejectMessage("\nChỉ chọn polyline, 3DPOLY hoặc line.");
        opts.AddAllowedClass(typeof(Autodesk.AutoCAD.DatabaseServices.Polyline), true);
        opts.AddAllowedClass(typeof(Polyline2d), true);
        opts.AddAllowedClass(typeof(Polyline3d), true);
        opts.AddAllowedClass(typeof(Autodesk.AutoCAD.DatabaseServices.Line), true);
        var res = ed.GetEntity(opts);
        if (res.Status != PromptStatus.OK) return ObjectId.Null;
        PolylineCosService.Check(db, res.ObjectId);
        return res.ObjectId;
    }

    /// <summary>
    /// Trả về null nếu người dùng huỷ, và danh sách rỗng nếu chia đều nhưng chẳng có khúc nào
    /// phải chen đỉnh.
    /// </summary>
    private static List<PolylineCosService.Step> DivideInteractive(Editor ed, Database db, ObjectId id)
    {
        // Loaded first so the prompt can show the remembered step as its default.
        var settings = SettingsStore.Load<VertexSettings>(VertexSettingsName);
        // The negated comparison also catches NaN, so a stored step of 0, -2 or NaN falls back to
        // 5.
        if (!(settings.Step > 0)) settings.Step = 5;

        var pr = new PromptDoubleOptions("\nBước chia (m) <" + VertexCos.Format(settings.Step) + ">: ")
        {
            AllowNone = true,
            AllowNegative = false,
            AllowZero = false,
        };
        var r = ed.GetDouble(pr);
        double step;
        // Enter takes the default; Esc or any other status cancels the divide.
        if (r.Status == PromptStatus.None) step = settings.Step;
        else if (r.Status == PromptStatus.OK) step = r.Value;
        else return null;

        // Saved before the span picks, so a step typed here is remembered even if those picks are
        // cancelled.
        settings.Step = step;
        SettingsStore.Save(VertexSettingsName, settings);

        // Enter at the first pick = divide the whole line; otherwise only the stretch between two picks.
        VertexHit? from = null;
        VertexHit? to = null;

        Highlight(db, id, true);
        try
        {
            var first = PickOnLine(ed, db, id,
                "\nBấm điểm đầu khúc cần chia <Enter = cả đường>: ", true, out bool cancel);
            // Esc at the first pick cancels; Enter leaves from and to null, which Divide receives
            // for the whole-line case.
            if (cancel) return null;
            if (first.HasValue)
            {
                var last = PickOnLine(ed, db, id, "\nBấm điểm cuối khúc: ", false, out cancel);
                // Once a start is picked, a missing end pick counts as cancel, so a half-picked
                // span never divides.
                if (cancel || !last.HasValue) return null;
                from = first;
                to = last;
            }
        }
        finally
        {
            Highlight(db, id, false);
        }

        // With two hits only the stretch between them is divided; each returned step is one
        // inserted vertex with interpolated cos.
        var steps = PolylineCosService.Divide(db, id, step, from, to);
        ed.WriteMessage(steps.Count > 0
            ? $"\n[ZALDELIA] Đã chia đều: thêm {steps.Count} đỉnh, bước ≤ {VertexCos.Format(step)} m, cos nội suy."
            : "\n[ZALDELIA] Không cần thêm đỉnh: các đoạn đã ngắn hơn bước " + VertexCos.Format(step) + " m.");
        return steps;
    }

    /// <summary>
    /// Ask for a pick that lands on the line. Enter returns null when <paramref name="allowNone"/>
    /// is set; Esc (or Enter when it is not allowed) sets <paramref name="cancel"/>.
    /// </summary>
    private static VertexHit? PickOnLine(Editor ed, Database db, ObjectId id,
        string prompt, bool allowNone, out bool cancel)
    {
        cancel = false;
        // Misses repeat the prompt instead of failing, so the caller gets a hit, null for an
        // allowed Enter, or cancel set.
        while (true)
        {
            var pt = ed.GetPoint(new PromptPointOptions(prompt) { AllowNone = allowNone });
            if (pt.Status == PromptStatus.None && allowNone) return null;
            if (pt.Status != PromptStatus.OK)
            {
                cancel = true;
                return null;
            }

            // Uses the same UCS-to-WCS conversion and a freshly computed tolerance, so picks here
            // are located the same way as in the main loop.
            var p = pt.Value.TransformBy(ed.CurrentUserCoordinateSystem);
            var hit = PolylineCosService.Locate(db, id, (p.X, p.Y), SnapTolerance());
            if (hit.Kind != VertexHitKind.Miss)
                return hit;

            ed.WriteMessage("\n[ZALDELIA] Điểm bấm không nằm trên đường — bấm lên đường.");
        }
    }

    // ----------------------------------------------------------------- plumbing

    /// <summary>Turn object snap off for the duration of the command, returning the previous OSMODE
    /// to hand back to <see cref="RestoreOsnap"/>. Null when the system variable could not be read
    /// or set — then there is nothing to restore.</summary>
    private static object? SuspendOsnap()
    {
        try
        {
            // Kept in the boxed form it was read in, so RestoreOsnap can compare and write back
            // the identical value.
            var old = Application.GetSystemVariable("OSMODE");
            int bits = Convert.ToInt32(old, CultureInfo.InvariantCulture);
            const int suppressOnce = 0x4000;
            // Only the bit named suppressOnce is added and the other bits are left as they were;
            // nothing is written when that bit is already set.
            if ((bits & suppressOnce) == 0)
                Application.SetSystemVariable("OSMODE", (short)(bits | suppressOnce));
            return old;
        }
        catch (System.Exception ex)
        {
            // Failure is only logged; the command still runs with OSNAP as the user had it.
            Log.Info("ZALDELIA_TD_DINHCOS: không tắt được OSNAP (" + ex.Message + ").");
            return null;
        }
    }

    /// <summary>Put OSMODE back when it differs from the value saved at the start.</summary>
    private static void RestoreOsnap(object? old)
    {
        if (old is null) return;
        try
        {
            // Writes back only when the value changed during the command, e.g. a saved 33 that
            // became 16417 (33 | 0x4000) returns to 33.
            if (!Equals(Application.GetSystemVariable("OSMODE"), old))
                Application.SetSystemVariable("OSMODE", old);
        }
        catch (System.Exception ex)
        {
            // A failed restore is only logged, so it never masks the command's own result.
            Log.Info("ZALDELIA_TD_DINHCOS: không trả lại được OSNAP (" + ex.Message + ").");
        }
    }

    /// <summary>
    /// Ask for the cos value. A plain Enter accepts the interpolated value — the "just accept the
    /// interpolation" path — so clicking a vertex and typing nothing still does the sensible thing.
    /// Returns null when the user cancels.
    /// </summary>
    private static double? AskCos(Editor ed, VertexHit hit)
    {
        // Formatted once and used both as the current value shown and as the Enter default.
        string def = VertexCos.Format(hit.InterpolatedZ);
        // An insert asks for the new vertex's cos; an existing vertex is shown with its 1-based
        // number, so Index 0 appears as vertex 1.
        var pr = new PromptDoubleOptions(hit.Kind == VertexHitKind.Insert
            ? "\nCos đỉnh mới <" + def + ">: "
            : $"\nCos đỉnh {hit.Index + 1} (đang {def!}) <{def}>: ")
        {
            AllowNone = true,
            AllowNegative = true,
            AllowZero = true,
        };
        var r = ed.GetDouble(pr);
        // Enter returns the interpolated value unchanged; Esc or any other non-OK status returns
        // null, which ends the pick loop.
        if (r.Status == PromptStatus.None) return hit.InterpolatedZ;
        if (r.Status != PromptStatus.OK) return null;
        return r.Value;
    }

    /// <summary>
    /// Pick tolerance in drawing units, from PICKBOX (at least 3), VIEWSIZE and SCREENSIZE;
    /// 0.1 when they cannot be read.
    /// </summary>
    private static double SnapTolerance()
    {
        try
        {
            // A PICKBOX below 3 is raised to 3, so a tiny pick box still yields a usable
            // tolerance.
            double pickFraction = Math.Max(Convert.ToDouble(Application.GetSystemVariable("PICKBOX"), CultureInfo.InvariantCulture), 3);
            double viewSize = Convert.ToDouble(Application.GetSystemVariable("VIEWSIZE"), CultureInfo.InvariantCulture);
            // If SCREENSIZE does not come back as a Point2d, a height of 0 is passed on to
            // VertexCos.SnapTolerance.
            double screenHeight = Application.GetSystemVariable("SCREENSIZE") is Point2d screen ? screen.Y : 0;
            return VertexCos.SnapTolerance(pickFraction, viewSize, screenHeight);
        }
        catch (System.Exception ex)
        {
            Log.Info("ZALDELIA_TD_DINHCOS: không đọc được PICKBOX / VIEWSIZE / SCREENSIZE (" + ex.Message + ") — dùng ô chọn 0,1.");
            // Fallback tolerance in drawing units when any of the three system variables cannot be
            // read.
            return 0.1;
        }
    }

    /// <summary>
    /// Highlighting only affects the display, so a read-only open in a short committed transaction
    /// is enough. Null or erased ids are skipped, which matters after an undo or conversion has
    /// replaced the entity.
    /// </summary>
    private static void Highlight(Database db, ObjectId id, bool on)
    {
        if (id.IsNull || id.IsErased) return;
        using var tr = db.TransactionManager.StartTransaction();
        if (tr.GetObject(id, OpenMode.ForRead) is Entity ent)
        {
            if (on) ent.Highlight(); else ent.Unhighlight();
        }
        tr.Commit();
    }

    // ----------------------------------------------------------------- ZALDELIA_TD_COSDUONG

    [CommandMethod("ZALDELIA_TD_COSDUONG", CommandFlags.UsePickSet)]
    public void LineCosCommand()
    {
        CommandGuard.Run("ZALDELIA_TD_COSDUONG", (doc, ed) =>
        {
            var db = doc.Database;
            ObjectId[] ids;

            // UsePickSet lets an existing selection be used without prompting.
            var pre = ed.SelectImplied();
            if (pre.Status == PromptStatus.OK)
            {
                // The preselection is taken as is, without the type filter below, so SetCos can
                // receive other entity types.
                ids = pre.Value.GetObjectIds();
            }
            else
            {
                var sel = ed.GetSelection(
                    new PromptSelectionOptions { MessageForAdding = "\nChọn các đường cần đổi cos (polyline, 3DPOLY, line): " },
                    new SelectionFilter(new[] { new TypedValue(0, "LWPOLYLINE,POLYLINE,LINE") }));
                if (sel.Status != PromptStatus.OK)
                {
                    return;
                }
                ids = sel.Value.GetObjectIds();
            }

            if (ids.Length == 0)
            {
                return;
            }

            var settings = SettingsStore.Load<CosLineSettings>(CosLineSettingsName);
            // A null suggestion means no default, so Enter is not allowed at the next prompt.
            var suggested = PolylineCosService.Suggest(db, ids);

            bool add = false;
            var prompt = new PromptDoubleOptions(suggested != null
                ? "\nCos mới hoặc [Congthem] <" + VertexCos.Format(suggested.Value) + ">: "
                : "\nCos mới hoặc [Congthem]: ", "Congthem")
            {
                AllowNone = suggested != null,
                AllowNegative = true,
                AllowZero = true,
            };
            var r = ed.GetDouble(prompt);

            // Bare Enter with a default = "apply the common cos".
            // "Congthem" moves every line by the same amount instead.
            double value;
            // Congthem switches to shift mode, where every line moves by the same amount instead
            // of being set to one cos.
            if (r.Status == PromptStatus.Keyword)
            {
                var pa = new PromptDoubleOptions("\nCộng thêm vào cos (m, âm = hạ xuống) <" + VertexCos.Format(settings.Delta) + ">: ")
                {
                    AllowNone = true,
                    AllowNegative = true,
                    AllowZero = false,
                };
                var ra = ed.GetDouble(pa);
                // Enter reuses the remembered amount; AllowZero false rejects a typed 0.
                if (ra.Status == PromptStatus.None) value = settings.Delta;
                else if (ra.Status == PromptStatus.OK) value = ra.Value;
                else return;
                // A stored amount of 0 taken through Enter ends the command here, without saving
                // or touching any line.
                if (Math.Abs(value) < 1e-12) return;

                add = true;
                settings.Delta = value;
                // Only a non-zero amount reaches the store, so the next default is always the last
                // real shift.
                SettingsStore.Save(CosLineSettingsName, settings);
            }
            else if (r.Status == PromptStatus.None && suggested != null)
                value = suggested.Value;
            else if (r.Status == PromptStatus.OK)
                value = r.Value;
            else
                return;

            // With add false the value is the target cos; with add true it is the delta added to
            // each line.
            var result = PolylineCosService.SetCos(db, ids, value, add);
            ed.WriteMessage("\n" + CosReport(result, value, add) + "\n");
            // Prints at most the first 10 notes.
            foreach (var n in System.Linq.Enumerable.Take(result.Notes, 10))
                ed.WriteMessage("[ZALDELIA]   " + n + "\n");
        });
    }

    /// <summary>
    /// Builds one summary line from the CosResult counters, and each clause appears only when its
    /// count is above zero. For example, add true, value 0.5, Changed 3 and Locked 1 gives the
    /// change clause with a plus-signed 0.5 m, the locked-layer clause and the closing reminder.
    /// </summary>
    internal static string CosReport(PolylineCosService.CosResult r, double value, bool add)
    {
        string what = add ? "cộng " + (value > 0 ? "+" : "") + VertexCos.Format(value) + " m" : "cos " + VertexCos.Format(value);
        var sb = new System.Text.StringBuilder("[ZALDELIA] ");
        sb.Append(r.Changed > 0 ? $"Đã đổi cos {r.Changed} đường ({what})." : "Không đổi đường nào (" + what + ").");
        if (r.Unchanged > 0) sb.Append($" {r.Unchanged} đường đã đúng cos {VertexCos.Format(value)}.");
        if (r.Sloped > 0) sb.Append($" Bỏ qua {r.Sloped} đường dốc (đỉnh khác cos) — muốn dịch cả đường dốc thì dùng Congthem.");
        if (r.Locked > 0) sb.Append($" Bỏ qua {r.Locked} đường trên layer khóa.");
        if (r.Skipped > 0) sb.Append($" Bỏ qua {r.Skipped} đối tượng không đổi được.");
        // The zero-cos note applies only in set mode; a shift of 0 never gets here because the
        // command returns first.
        if (!add && r.Changed > 0 && Math.Abs(value) < 1e-12)
            sb.Append(" Lưu ý: cos 0 thường là chưa gán cos.");
        if (r.Regenerated > 0)
            sb.Append($" {r.Regenerated} đường nằm trên layer đồng mức / mặt 3D do ZALDELIA vẽ — Cập nhật bề mặt sẽ vẽ lại các đường này.");
        if (r.Changed > 0) sb.Append(" Chữ cos ghi trên đường không tự đổi. U để hoàn tác.");
        return sb.ToString();
    }

    /// <summary>
    /// Remembered Congthem amount; 1 applies until a value is saved.
    /// </summary>
    public sealed class CosLineSettings
    {
        public double Delta { get; set; } = 1;
    }

    /// <summary>
    /// Remembered Chiadeu step in metres; 5 applies until a value is saved.
    /// </summary>
    public sealed class VertexSettings
    {
        public double Step { get; set; } = 5;
    }

    /// <summary>
    /// Briefly draws a red ring of the snap tolerance where the pick landed while the cos prompt
    /// is up; a transient circle that never enters the database, erased on the way out.
    /// </summary>
    private sealed class Marker : IDisposable
    {
        private readonly Circle _c;
        private readonly Editor _ed;

        public Marker(double x, double y, double z, double tol, Editor ed)
        {
            _ed = ed;
            // Radius is the pick tolerance, floored at 1e-6 so it stays positive even if the
            // tolerance comes back as 0.
            _c = new Circle(new Point3d(x, y, z), Vector3d.ZAxis, Math.Max(tol, 1e-6))
            {
                ColorIndex = 1,    // red
            };
            TransientManager.CurrentTransientManager.AddTransient(_c,
                TransientDrawingMode.DirectTopmost, 128, new IntegerCollection());
            // Forces the ring onto the screen before the cos prompt blocks for input.
            ed.UpdateScreen();
        }

        public void Dispose()
        {
            // The same Circle instance that was added must be erased; it is then disposed because
            // it was never added to the database.
            TransientManager.CurrentTransientManager.EraseTransient(_c, new IntegerCollection());
            _c.Dispose();
            _ed.UpdateScreen();
        }
    }
}
