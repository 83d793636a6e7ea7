/*
 * Keeps survey source books in the drawing through DwgJsonStore, one JSON entry per book keyed by
 * its Id, with the shared settings in a separate dictionary. Saving or deleting a book calls
 * SourceWatch.Invalidate, so the watched-station set is rebuilt at the next check.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Survey.Logic;

namespace DraneVik.Plugin.Features.Survey;

/// <summary>
/// Nguồn đo trong bản vẽ. Mỗi tệp một bản ghi trong NOD riêng (ZALDELIA_TD_NGUONDO);
/// tuỳ chỉnh chung lưu riêng trong ZALDELIA_TD_NGUONDO_TL. Mỗi lần lưu / xoá thì tập trạm
/// đang theo dõi được dựng lại.
/// </summary>
public static class SourceStore
{
    const string Dict = "ZALDELIA_TD_NGUONDO";
    const string SettingsDict = "ZALDELIA_TD_NGUONDO_TL";

    /// <summary>Mọi tệp nguồn đo trong bản vẽ, cũ → mới.</summary>
    public static List<SourceBook> List(Database db) =>
        DwgJsonStore.List<SourceBook>(db, Dict).Where(b => b.Id.Length > 0).OrderBy(b => b.ImportedAt).ToList();

    /// <summary>
    /// Reads and sorts every book on each call, and returns null when no Id matches.
    /// </summary>
    public static SourceBook? Find(Database db, string id) => List(db).FirstOrDefault(b => b.Id == id);

    public static void Save(Database db, SourceBook b)
    {
        DwgJsonStore.Save(db, Dict, b.Id, b);
        // Without this, IsWatched keeps answering from the stations of the old book contents.
        SourceWatch.Invalidate(db);
    }

    public static void Delete(Database db, string id)
    {
        DwgJsonStore.Delete(db, Dict, id);
        SourceWatch.Invalidate(db);
    }

    /// <summary>
    /// Settings sit under the single key TL. With none stored, the defaults apply: AutoRecalc off,
    /// MaxXY 0.5, MaxZ 0.2.
    /// </summary>
    public static SourceSettings Settings(Database db) =>
        DwgJsonStore.List<SourceSettings>(db, SettingsDict).FirstOrDefault() ?? new SourceSettings();

    public static void SaveSettings(Database db, SourceSettings s) => DwgJsonStore.Save(db, SettingsDict, "TL", s);
}
