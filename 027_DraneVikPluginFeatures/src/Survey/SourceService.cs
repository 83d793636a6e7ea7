/*
 * Survey points tied to their source field books: how many linked points hang on a set of control
 * stations (so a station change can offer a recalculation), and the request, made when a station
 * changed in a drawing set to recalculate by itself, that the next recalculation runs without
 * asking.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using DraneVik.Plugin.Features.Survey.Logic;

namespace DraneVik.Plugin.Features.Survey;

public static class SourceService
{
    private static readonly HashSet<Database> AutoApply = new();

    /// <summary>Số điểm đo (có liên kết nguồn) được cos từ một trong các trạm <paramref name="stations"/>.</summary>
    public static int CountFromStations(Database db, IReadOnlyCollection<string> stations)
    {
        var names = new HashSet<string>(stations.Select(s => s.Trim()), StringComparer.OrdinalIgnoreCase);
        // The setups of each book that stand on, or sight back to, one of the stations.
        var setups = new HashSet<(string Book, int Setup)>();
        foreach (SourceBook book in SourceStore.List(db))
        {
            FieldBook fb = SourceRecalc.Working(book.Original(), book.Edits, out _);
            for (int i = 0; i < fb.Stations.Count; i++)
                if (SourceRecalc.Watched(new FieldBook { Stations = { fb.Stations[i] } }).Overlaps(names))
                    setups.Add((book.Id, i));
        }
        if (setups.Count == 0) return 0;
        int n = 0;
        using (Transaction tr = db.TransactionManager.StartOpenCloseTransaction())
        {
            foreach (ObjectId id in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
                if (tr.GetObject(id, OpenMode.ForRead) is Entity e && SourceLink.Read(e) is { } link && setups.Contains((link.BookId, link.Setup)))
                    n++;
            tr.Commit();
        }
        return n;
    }

    /// <summary>Lần tính lại kế tiếp của bản vẽ chạy luôn, không hỏi.</summary>
    public static void RequestAutoApply(Database db) => AutoApply.Add(db);

    /// <summary>Có yêu cầu tính lại tự động đang chờ không (và xóa yêu cầu).</summary>
    public static bool TakeAutoApply(Database db) => AutoApply.Remove(db);
}
