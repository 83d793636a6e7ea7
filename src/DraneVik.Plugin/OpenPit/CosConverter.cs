using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.OpenPit;

/// <summary>
/// Chuyển điểm TOPO và nhãn cao độ → block cao độ, đặt tọa độ THẬT của điểm vào vị trí
/// block.
/// </summary>
public static class CosConverter
{
    /// <summary>Kết quả chuyển đổi.</summary>
    public readonly record struct Result(int Created, int FromPoints, int FromProxy,
        int Skipped, int Erased, int NotErased, int FromPairs = 0, int Ambiguous = 0);

    /// <summary>Nhãn số nguyên (tối đa 6 ký tự, có thể có dấu) → ElevLabel để ghép cặp.</summary>
    private static ElevLabel? SplitLabel(DBText t, int index)
    {
        string txt = t.TextString.Trim();
        string core = txt.TrimStart('-', '+');
        if (core.Length == 0 || txt.Length > 6 || !core.All(char.IsDigit)) return null;
        try
        {
            Extents3d e = t.GeometricExtents;
            double y = (t.Justify == AttachmentPoint.BaseLeft ? t.Position : t.AlignmentPoint).Y;
            return new ElevLabel(index, txt, e.MinPoint.X, e.MaxPoint.X, y, t.Height, t.Rotation);
        }
        catch { return null; }
    }

    public static Result Convert(Document doc, IReadOnlyList<ObjectId> ids, bool erase)
        => Convert(doc, ids, erase, null, out _, out _, out _);

    /// <summary>
    /// Chuyển điểm. <paramref name="byText"/>: <c>null</c> = đường tự nhận
    /// như cũ; có giá trị = đối sánh điểm với nhãn cao độ bằng CosTextMatch, chỉ xóa
    /// nhãn đã gán cho điểm.
    /// </summary>
    public static Result Convert(Document doc, IReadOnlyList<ObjectId> ids, bool erase,
        CosTextMode? byText, out CosTextMatchResult? textMatch,
        out List<DataIssue> issues, out double textHeight)
    {
        textMatch = null;
        issues = new();
        textHeight = 1.0;
        var db = doc.Database;
        var st = CosAutoUpdater.SettingsOf(doc);
        int created = 0, fromPoints = 0, fromProxy = 0, skipped = 0, erased = 0, notErased = 0, fromPairs = 0, ambiguous = 0;
        using var docLock = doc.LockDocument();
        using var tr = db.TransactionManager.StartTransaction();
        var defId = CosPointBlock.Ensure(db, tr, st.Decimals);
        CosAutoUpdater.KnownDefinition(db, defId);
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite)!;

        // đã có block cao độ ở vị trí (lớp, x, y) — bỏ qua tạo trùng
        var existing = new Dictionary<(string Layer, long X, long Y), List<double>>();
        foreach (ObjectId id in ms)
        {
            if (id.ObjectClass.DxfName != "INSERT") continue;
            if (tr.GetObject(id, OpenMode.ForRead) is not BlockReference bk || bk.BlockTableRecord != defId) continue;
            Remember(existing, CosConvertKey.Of(bk.Layer, bk.Position.X, bk.Position.Y), bk.Position.Z);
        }

        // ---- thu thập nguồn: MỌI entity trong danh sách ----
        var tops = new List<(Entity Ent, P3 P, string Number)>();     // toạ độ THẬT + số điểm
        var labels = new List<(DBText? T, MText? M, double X, double Y, double V, double H)>();
        var labelTexts = new List<(DBText T, ElevLabel L)>();
        var rings = new List<Circle>();
        foreach (ObjectId id in ids)
        {
            DBObject o = tr.GetObject(id, OpenMode.ForRead)!;
            if (o is DBText lt && SplitLabel(lt, labelTexts.Count) is { } lbl)
                labelTexts.Add((lt, lbl));
            switch (o)
            {
                case Circle c when c.Radius <= 1.0: rings.Add(c); break;
                case Entity e when PointCollector.IsMeasurePoint(e)
                    && PointCollector.TryMeasurePoint(e, out P3 p):
                    // entity ĐO ĐẠC (điểm TOPO THẬT, không phải nhãn văn bản).
                    tops.Add((e, p, ProxyNumber(e)));
                    break;
                case DBPoint dp:
                    // điểm cao độ (vẽ bằng lệnh POINT)
                    tops.Add((dp, new P3(dp.Position.X, dp.Position.Y, dp.Position.Z), ""));
                    break;
                case DBText dt when
                        (byText is null
                            ? ElevationText.TryParse(dt.TextString, out double tv)
                            : CosTextMatch.TryParseLoose(dt.TextString, out tv, out _)):
                    labels.Add((dt, null, dt.Position.X, dt.Position.Y, tv, dt.Height));
                    break;
                // Nhãn dùng MText (văn bản đa dòng) cũng được nhận.
                case MText mt when
                        byText is null
                            ? ElevationText.TryParse(mt.Text, out double tv2)
                            : CosTextMatch.TryParseLoose(mt.Text, out tv2, out _):
                    labels.Add((null, mt, mt.Location.X, mt.Location.Y, tv2, mt.TextHeight));
                    break;
            }
        }

        // ===== GHÉP CẶP nhãn phần nguyên + phần thập phân thành một cao độ; neo vào
        // điểm POINT hoặc vòng tròn nhỏ gần đó nếu có. =====
        var pairTexts = new HashSet<ObjectId>();
        foreach (var pair in CosTextPair.Pair(labelTexts.Select(lt => lt.L).ToList(), out ambiguous))
        {
            DBText intText = labelTexts[pair.IntIndex].T;
            DBText decText = labelTexts[pair.DecIndex].T;
            double h = intText.Height;
            double x = pair.X;
            double y = pair.Y;
            double reach = Math.Max(h, 0.3);
            Entity? anchor = null;
            int pointIndex = tops.FindIndex(q => q.Ent is DBPoint
                && Math.Abs(q.P.X - x) <= reach && Math.Abs(q.P.Y - y) <= reach);
            if (pointIndex >= 0)
            {
                anchor = tops[pointIndex].Ent;
                x = tops[pointIndex].P.X;
                y = tops[pointIndex].P.Y;
                tops.RemoveAt(pointIndex);
            }
            else
            {
                var ring = rings.FirstOrDefault(c => c.Radius <= 0.6 * h
                    && Math.Abs(c.Center.X - x) <= reach && Math.Abs(c.Center.Y - y) <= reach);
                if (ring != null)
                {
                    anchor = ring;
                    x = ring.Center.X;
                    y = ring.Center.Y;
                    rings.Remove(ring);
                }
            }

            pairTexts.Add(intText.ObjectId);
            pairTexts.Add(decText.ObjectId);
            var pairKey = CosConvertKey.Of(intText.Layer, x, y);
            if (Exists(existing, pairKey, pair.Z)) { skipped++; continue; }
            Remember(existing, pairKey, pair.Z);
            CosPointBlock.Insert(db, tr, ms, defId, intText.LayerId, x, y, pair.Z, "", "",
                st.TextHeight, st.Decimals, st.ShowStt, st.ShowCode);
            created++;
            fromPairs++;
            if (erase)
            {
                foreach (Entity en in new Entity?[] { intText, decText, anchor }.OfType<Entity>())
                {
                    tr.GetObject(en.ObjectId, OpenMode.ForWrite, false, true).Erase();
                    erased++;
                }
            }
        }

        // Nhãn cặp đã ghép → bỏ khỏi vòng gán vị trí.
        labels.RemoveAll(l => l.T is not null && pairTexts.Contains(l.T.ObjectId));

        var labelOfPoint = new Dictionary<int, int>();
        var usedLabels  = new HashSet<int>();
        if (byText is { } mode)
        {
            // Đối sánh điểm với nhãn cao độ.
            var cosData = new CosTextReader.Data();
            for (int i = 0; i < tops.Count; i++)
                CosTextReader.AddTarget(cosData, tops[i].Ent.ObjectId,
                    tops[i].P.X, tops[i].P.Y, tops[i].P.Z);
            for (int i = 0; i < labels.Count; i++)
            {
                Entity txt = (Entity?)labels[i].T ?? labels[i].M!;
                if (CosTextReader.Label(txt, i) is { } tb)
                    cosData.Labels.Add((txt.ObjectId, tb));
            }

            textHeight = cosData.MedianHeight;
            var res = CosTextMatch.Match(
                cosData.Targets.Select(t => t.Target).ToList(),
                cosData.Labels.Select(l => l.Label).ToList(),
                mode, 3.0, IntegerLabels.Auto);
            foreach (var (ti, _, z) in res.Assign)
                tops[ti] = (tops[ti].Ent, new P3(tops[ti].P.X, tops[ti].P.Y, z), tops[ti].Number);

            foreach (var kv in res.LabelOfTarget)
                labelOfPoint[kv.Key] = kv.Value;
            issues = CosTextCommands.ToIssues(res, cosData);
            textMatch = res;
        }

        for (int i = 0; i < tops.Count; i++)
        {
            var (px, p, num) = tops[i];
            // Trùng khi cùng lớp + X + Y và cùng Z.
            var key = CosConvertKey.Of(px.Layer, p.X, p.Y);
            if (Exists(existing, key, p.Z))
            {
                skipped++;
                if (erase)
                {
                    EraseLabelOf(i, labelOfPoint, usedLabels, labels, ref erased, tr);
                    EraseSource(px, ref erased, ref notErased, tr);
                }
                continue;
            }
            Remember(existing, key, p.Z);
            CosPointBlock.Insert(db, tr, ms, defId, px.LayerId, p.X, p.Y, p.Z, num, "",
                st.TextHeight, st.Decimals, st.ShowStt, st.ShowCode);
            created++;
            if (px is ProxyEntity) fromProxy++; else fromPoints++;
            if (erase)
            {
                if (byText is not null)
                {
                    // Chế độ đối sánh CHỈ xóa nhãn đã gán cho điểm này.
                    EraseLabelOf(i, labelOfPoint, usedLabels, labels, ref erased, tr);
                }
                else if (px is DBPoint)
                {
                    // Điểm POINT: xóa nhãn gần đó mang đúng cao độ của điểm.
                    for (int l = 0; l < labels.Count; l++)
                    {
                        var lb = labels[l];
                        double tol = Math.Max(3 * lb.H, 1.5);
                        if (usedLabels.Contains(l) || Math.Abs(lb.V - p.Z) > 0.006
                            || Math.Abs(lb.X - p.X) > tol || Math.Abs(lb.Y - p.Y) > tol)
                            continue;
                        usedLabels.Add(l);
                        Entity tgt = (Entity?)lb.T ?? lb.M!;
                        tr.GetObject(tgt.ObjectId, OpenMode.ForWrite, false, true).Erase();
                        erased++;
                        break;
                    }
                }
                EraseSource(px, ref erased, ref notErased, tr);
            }
        }

        tr.Commit();
        return new Result(created, fromPoints, fromProxy, skipped, erased, notErased, fromPairs, ambiguous);
    }
    /// <summary>Số điểm TOPO của entity ĐO ĐẠC gốc (giá trị XDATA ngay sau "TOADO").</summary>
    internal static string ProxyNumber(Entity px)
    {
        using var rb = px.XData;
        if (rb == null) return "";
        var v = rb.AsArray();
        for (int i = 0; i + 1 < v.Length; i++)
            if (v[i].TypeCode == 1000 && (string)v[i].Value == "TOADO"
                && v[i + 1].TypeCode == 1000)
                return ((string)v[i + 1].Value).Trim();
        return "";
    }

    /// <summary>Xóa entity nguồn sau khi chuyển.</summary>
    private static void EraseSource(Entity src, ref int erased, ref int notErased, Transaction tr)
    {
        try { tr.GetObject(src.ObjectId, OpenMode.ForWrite, false, true).Erase(); erased++; }
        catch (Autodesk.AutoCAD.Runtime.Exception ex)
        { notErased++; Log.Info($"Không xóa được {src.GetType().Name} {src.Handle}: {ex.ErrorStatus}"); }
    }

    private static bool Exists(Dictionary<(string Layer, long X, long Y), List<double>> d,
        (string Layer, long X, long Y) k, double z) =>
        d.TryGetValue(k, out var l) && l.Any(v => Math.Abs(v - z) <= 0.0005);

    private static void Remember(Dictionary<(string Layer, long X, long Y), List<double>> d,
        (string Layer, long X, long Y) k, double z)
    {
        if (!d.TryGetValue(k, out var l)) d[k] = l = new();
        l.Add(z);
    }

    private static void EraseLabelOf(int pointIndex, Dictionary<int, int> labelOfPoint, HashSet<int> usedLabels,
        List<(DBText? T, MText? M, double X, double Y, double V, double H)> labels, ref int erased, Transaction tr)
    {
        if (!labelOfPoint.TryGetValue(pointIndex, out int li) || !usedLabels.Add(li)) return;
        Entity tgt = (Entity?)labels[li].T ?? labels[li].M!;
        tr.GetObject(tgt.ObjectId, OpenMode.ForWrite, false, true).Erase();
        erased++;
    }
}
