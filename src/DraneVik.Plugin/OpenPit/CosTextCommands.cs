/*
 * Sets or checks the elevation of selected survey points from nearby elevation labels. The user
 * selects points, cos blocks and texts, then picks a mode. Inside one locked transaction, the
 * reader splits the selection into targets and labels, CosTextMatch pairs them, and each assigned
 * target gets its new Z unless the mode only checks. Match issues become DataIssue records and a
 * summary line is printed. HiddenNote then warns, in its own later transaction, about frozen or
 * off layers, and Report circles the issues at a size scaled by the median label height.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.OpenPit
{
    // Pick the cos points (POINT or the cos block) and the elevation texts;
    // each point is matched to its nearest label and the point is lifted to
    // that elevation.
    public class CosTextCommands
    {
        public const string Command = "ZALDELIA_LT_COSCHU";

        /// <summary>
        /// UsePickSet lets objects already selected before the command starts feed GetSelection.
        /// </summary>
        [CommandMethod(Command, CommandFlags.UsePickSet)]
        public void ByText()
        {
            CommandGuard.Run(Command, delegate (Document doc, Editor ed)
            {
                PromptSelectionResult sel = ed.GetSelection(
                    new PromptSelectionOptions { MessageForAdding = "\nChọn vùng có điểm (POINT, điểm cos ZALDELIA) và chữ cao độ: " },
                    new SelectionFilter(new[]
                    {
                        new TypedValue((int)DxfCode.Start, "POINT,TEXT,MTEXT,INSERT"),
                    }));
                // A cancelled or empty selection ends the command before anything is read or
                // changed.
                if (sel.Status != PromptStatus.OK) return;

                // Passing true offers the check-only keyword; a null result means the prompt was
                // cancelled.
                CosTextMode? mode = AskMode(ed, true);
                if (mode == null) return;

                ObjectId[] ids = sel.Value.GetObjectIds();
                Database db = doc.Database;

                int movedPoints = 0, movedBlocks = 0;
                List<DataIssue> issues = new List<DataIssue>();
                // Declared outside the transaction so the summary and the report after commit can
                // still use the match result and label height.
                CosTextMatchResult r;
                double height;
                using (doc.LockDocument())
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    CosTextReader.Data d = CosTextReader.Read(tr, ids, includeCosBlocks: true);
                    height = d.MedianHeight;
                    // Both lists keep the order Read built them in, and each item's index equals
                    // its position, so the first item of every Assign entry indexes d.Targets
                    // directly.
                    r = CosTextMatch.Match(d.Targets.Select(t => t.Item2).ToList(),
                        d.Labels.Select(l => l.Item2).ToList(), mode.Value, 3, IntegerLabels.Auto);
                    // Check-only writes nothing, but the transaction still commits after issues
                    // are collected.
                    if (mode.Value != CosTextMode.CheckOnly)
                    {
                        // The drawing's decimals setting is only used when a cos block's elevation
                        // is rewritten.
                        int decimals = CosAutoUpdater.SettingsOf(doc).Decimals;
                        foreach ((int t, int _, double z) in r.Assign)
                        {
                            Entity e = (Entity)tr.GetObject(d.Targets[t].Item1, OpenMode.ForWrite);
                            // A POINT keeps its X and Y; only its Z is replaced.
                            if (e is DBPoint pt)
                            {
                                pt.Position = new Point3d(pt.Position.X, pt.Position.Y, z);
                                movedPoints++;
                            }
                            else if (e is BlockReference br)
                            {
                                // Cos blocks go through CosPointBlock.SetZ rather than a plain
                                // position change, with the drawing's decimals passed along.
                                CosPointBlock.SetZ(br, tr, db, z, decimals);
                                movedBlocks++;
                            }
                        }
                    }
                    issues.AddRange(ToIssues(r, d));
                    tr.Commit();
                }

                // In check-only mode the counts describe what would be assigned, so the heading
                // changes and the split by entity type is left out.
                string head = mode.Value == CosTextMode.CheckOnly ? "Sẽ gán" : "Đã gán";
                string msg = $"{head} cao độ theo chữ cho {r.Assign.Count} điểm"
                    + (mode.Value == CosTextMode.CheckOnly ? ""
                        : $" ({movedPoints} POINT, {movedBlocks} điểm cos)")
                    + $" · {r.AlreadyOk} điểm khớp chữ sẵn"
                    + $" · {r.Count(CosTextIssueKind.NoLabel)} điểm cao độ 0 không có chữ"
                    + $" · {r.Count(CosTextIssueKind.Ambiguous)} điểm chữ mơ hồ"
                    + (r.Count(CosTextIssueKind.Mismatch) > 0
                        ? $" · {r.Count(CosTextIssueKind.Mismatch)} điểm cao độ khác chữ (chế độ Z0 không sửa — chạy lại chế độ Lech)"
                        : "")
                    + (r.UnusedLabels > 0 ? $" · {r.UnusedLabels} chữ không gần điểm nào" : "")
                    + (r.IntegerLabelsDropped > 0
                        ? $" · bỏ {r.IntegerLabelsDropped} chữ số nguyên (vùng đa số có phần lẻ)" : "")
                    + $" ({r.OffsetText}).";
                ed.WriteMessage("\n[ZALDELIA] " + msg);
                if (mode.Value != CosTextMode.CheckOnly && r.Assign.Count > 0)
                    ed.WriteMessage(" U để hoàn tác.");
                // Runs after the main transaction has committed, in a separate read-only pass over
                // the drawing.
                string hidden = HiddenNote(db);
                if (hidden != null)
                    ed.WriteMessage("\n      ⚠ " + hidden);
                // The median label height from the reader sets the circle size in Report.
                Report(doc, ed, issues, height);
                Log.Info($"{Command} ({mode.Value}): {msg}");
            });
        }

        // Cos POINTs and labels on frozen/off layers are invisible and cannot be
        // window-selected, so the command would silently work on fewer points.
        // The note names those layers so the hidden points are not missed.
        internal static string HiddenNote(Database db)
        {
            using Transaction tr = db.TransactionManager.StartTransaction();
            // Maps each frozen or switched-off layer's id to its name, so entities can be matched
            // by LayerId without opening their layers again.
            Dictionary<ObjectId, string> hidden = new Dictionary<ObjectId, string>();
            foreach (ObjectId id in (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead))
            {
                if (!(tr.GetObject(id, OpenMode.ForRead) is LayerTableRecord lr)
                    || (!lr.IsFrozen && !lr.IsOff))
                    continue;
                hidden[id] = lr.Name;
            }
            // With no hidden layers, model space is never scanned.
            if (hidden.Count == 0) return null;
            Dictionary<string, int> byLayer = new Dictionary<string, int>();
            int hiddenTexts = 0;
            BlockTableRecord ms = (BlockTableRecord)tr.GetObject(
                SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            // Only model space is scanned, and the DxfName test skips opening anything that is not
            // a POINT or TEXT.
            foreach (ObjectId id in ms)
            {
                string cls = id.ObjectClass.DxfName;
                if (cls != "POINT" && cls != "TEXT") continue;
                Entity e = (Entity)tr.GetObject(id, OpenMode.ForRead);
                if (!hidden.TryGetValue(e.LayerId, out string name)) continue;
                // Points are counted per layer; a TEXT counts only if it parses as an elevation,
                // and MTEXT is not counted at all.
                if (cls == "POINT")
                    byLayer[name] = byLayer.TryGetValue(name, out int c) ? c + 1 : 1;
                else if (CosTextMatch.TryParseLoose(((DBText)e).TextString, out _, out _))
                    hiddenTexts++;     // a cos label on a hidden layer is invisible too
            }
            tr.Commit();
            // Hidden layers that hold no points and no elevation texts produce no note.
            if (byLayer.Count == 0 && hiddenTexts == 0) return null;
            // Only the four layers with the most hidden points are named, while the total counts
            // all of them. For example, with 10, 5, 3, 2 and 1 points, the note lists four layers
            // but says 21 POINT.
            return $"{byLayer.Values.Sum()} POINT{(hiddenTexts > 0 ? $" và {hiddenTexts} chữ cao độ" : "")} "
                + "nằm trên layer đóng băng / tắt (" + string.Join(", ",
                byLayer.OrderByDescending(k => k.Value).Take(4).Select(k => $"\"{k.Key}\" {k.Value}"))
                + ") — không chọn được; bật / làm tan băng layer (LAYTHW, LAYON) rồi chạy lại nếu cần chuyển cả các điểm đó.";
        }

        /// <summary>
        /// When allowCheck is false, the Kiemtra keyword is neither shown nor accepted.
        /// </summary>
        internal static CosTextMode? AskMode(Editor ed, bool allowCheck)
        {
            PromptKeywordOptions opt = new PromptKeywordOptions(allowCheck
                ? "\nGán cho điểm nào (Z0 = chỉ điểm cao độ 0, Lech = mọi điểm lệch chữ, Kiemtra = chỉ báo cáo) [Z0/Lech/Kiemtra] <Z0>: "
                : "\nGán cho điểm nào (Z0 = chỉ điểm cao độ 0, Lech = mọi điểm lệch chữ) [Z0/Lech] <Z0>: ",
                allowCheck ? "Z0 Lech Kiemtra" : "Z0 Lech")
            { AllowNone = true };
            opt.Keywords.Default = "Z0";
            PromptResult pr = ed.GetKeywords(opt);
            // Enter alone returns None and is taken as Z0; any other non-OK status, such as
            // cancel, returns null.
            if (pr.Status != PromptStatus.OK && pr.Status != PromptStatus.None) return null;
            return (pr.Status == PromptStatus.OK ? pr.StringResult : "Z0") switch
            {
                "Lech" => CosTextMode.Mismatch,
                "Kiemtra" => CosTextMode.CheckOnly,
                _ => CosTextMode.ZeroOnly,
            };
        }

        internal static List<DataIssue> ToIssues(CosTextMatchResult r, CosTextReader.Data data)
        {
            // Any kind other than NoLabel or Ambiguous is reported as a mismatch. The position
            // takes X and Y from the issue and Z from the target that i.Target indexes, so that
            // index must point into data.Targets.
            return r.Issues.Select(i => new DataIssue(
                i.Kind switch
                {
                    CosTextIssueKind.NoLabel => IssueKind.NoLabel,
                    CosTextIssueKind.Ambiguous => IssueKind.LabelAmbiguous,
                    _ => IssueKind.LabelMismatch,
                },
                new P3(i.X, i.Y, data.Targets[i.Target].Item2.Z), i.Message)).ToList();
        }

        internal static void Report(Document doc, Editor ed, List<DataIssue> issues, double textHeight)
        {
            // With no issues only a newline is written, which closes the summary line.
            if (issues.Count == 0) { ed.WriteMessage("\n"); return; }
            // The circle size is twice the label height but at least 1: a height of 0.8 gives 1.6,
            // and 0.3 gives 1.
            OpenPitController.Instance.ShowIssues(doc, issues,
                Math.Max(2 * textHeight, 1));
            ed.WriteMessage($"\n      {issues.Count} vị trí cần xem đã khoanh đỏ (layer ZALDELIA-LT-KIEM_TRA)"
                + " và liệt kê trên bảng ZALDELIA — nháy đúp hoặc ZALDELIA_LT_ZOOMLOI để zoom tới.\n");
        }
    }
}
