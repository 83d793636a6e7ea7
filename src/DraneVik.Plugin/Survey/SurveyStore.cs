/*
 * Keeps survey data in named dictionaries of the drawing database, one dictionary per kind of
 * record, by passing a fixed dictionary name and a key built by Key from the record's name to
 * DwgJsonStore. List methods read every record of a kind and sort it by name with NaturalComparer.
 * Find methods scan the same list for a name match after trimming, ignoring case. Save methods
 * take an optional old name for renames and turn it into an old key. Control points alone are
 * routed through SourceWatch, which receives the stored record from before a save or delete
 * together with the new one.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.Json;
using Autodesk.AutoCAD.DatabaseServices;
using DraneVik.Plugin.Features.Survey.Logic;
using Polyfills;
using SHA1 = Polyfills.SHA1Polyfill;

namespace DraneVik.Plugin.Features.Survey;

/// <summary>
/// Lưu trữ dữ liệu trắc địa trong bản vẽ (DWG): hệ tọa độ dự án, hệ địa phương
/// của bản vẽ, các điểm khống chế và các bộ sổ đo. Mỗi loại nằm trong một kho
/// riêng; mỗi bản ghi được lưu theo một khóa cố định suy ra từ tên.
/// </summary>
public static class SurveyStore
{
    /// <summary>
    /// One dictionary holds two records told apart only by their key: "HT" holds the project
    /// coordinate system and "GD" holds the drawing's local system, each with the other field left
    /// null.
    /// </summary>
    private const string SystemDict = "ZALDELIA_TD_HETOADO";  // hệ tọa độ + hệ địa phương
    private const string PointDict  = "ZALDELIA_TD_MOC";      // mỗi điểm khống chế = 1 bản ghi

    /// <summary>
    /// Each field-book kind has its own dictionary, so the same name can be used in two kinds
    /// without their keys clashing.
    /// </summary>
    private const string DriftDict   = "ZALDELIA_TD_LO";      // bộ sổ đường lò
    private const string AdjustDict  = "ZALDELIA_TD_BINHSAI"; // bộ sổ bình sai
    private const string OrientDict  = "ZALDELIA_TD_DINHHUONG"; // bộ sổ định hướng
    private const string HeightDict  = "ZALDELIA_TD_CHUYENCAO"; // bộ sổ chuyển cao độ
    private const string BlastDict   = "ZALDELIA_TD_KHOANNO";   // bộ sổ khoan nổ mìn
    private const string MonitorDict = "ZALDELIA_TD_QUANTRAC";  // bộ sổ quan trắc
    private const string HoleDict    = "ZALDELIA_TD_DOIHUONG";  // bộ sổ đào đối hướng

    // ── Hệ tọa độ dự án ──────────────────────────────────────────────────────────
    public static CoordSystem GetSystem(Database db) =>
        DraneVik.Plugin.Core.DwgJsonStore.List<SystemRecord>(db, SystemDict).FirstOrDefault(r => r.Key == "HT")?.System
        ?? new CoordSystem();

    /// <summary>
    /// GetSystem falls back to a new default CoordSystem, so only this tells whether an "HT" record
    /// has actually been saved.
    /// </summary>
    public static bool HasSystem(Database db) =>
        DraneVik.Plugin.Core.DwgJsonStore.List<SystemRecord>(db, SystemDict).Any(r => r.Key == "HT");

    /// <summary>
    /// No old key is passed, and Local stays null in this record because the local system is kept
    /// separately under "GD".
    /// </summary>
    public static void SaveSystem(Database db, CoordSystem cs) =>
        DraneVik.Plugin.Core.DwgJsonStore.Save<SystemRecord>(db, SystemDict, "HT", new SystemRecord("HT", cs, null), null);

    // ── Hệ địa phương của bản vẽ ─────────────────────────────────────────────────
    public static LocalSystem? GetLocal(Database db) =>
        DraneVik.Plugin.Core.DwgJsonStore.List<SystemRecord>(db, SystemDict).FirstOrDefault(r => r.Key == "GD")?.Local;

    /// <summary>
    /// GetLocal returns null until this has run once, since there is no default local system.
    /// </summary>
    public static void SaveLocal(Database db, LocalSystem local) =>
        DraneVik.Plugin.Core.DwgJsonStore.Save<SystemRecord>(db, SystemDict, "GD", new SystemRecord("GD", null, local), null);

    // Bản ghi hệ (hệ tọa độ + hệ địa phương) — record để Equals/Deconstruct miễn phí.
    private sealed record SystemRecord(string Key,
        CoordSystem? System,
        LocalSystem? Local);

    // ── Điểm khống chế ───────────────────────────────────────────────────────────
    public static System.Collections.Generic.List<ControlPoint> ListPoints(Database db) =>
        DraneVik.Plugin.Core.DwgJsonStore.List<ControlPoint>(db, PointDict)
            .OrderBy(p => p.Name, NaturalComparer.Instance)
            .ToList();

    /// <summary>
    /// Every point is read and scanned. The trimmed name is compared ignoring case, which matches
    /// Key's upper-casing: "m1 " finds a point saved as "M1".
    /// </summary>
    public static ControlPoint? Find(Database db, string name) =>
        DraneVik.Plugin.Core.DwgJsonStore.List<ControlPoint>(db, PointDict)
           .FirstOrDefault(p => string.Equals(p.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));

    /// p.Name = tên hiện dùng (tên mới); oldName = tên cũ nếu đang đổi tên.
    public static void SavePoint(Database db, ControlPoint p, string? oldName = null)
    {
        // When renaming, the old name is the one whose record already exists, so it is used both
        // for the watch check and to load the previous state.
        var sourceName = oldName ?? p.Name;
        // Both names are checked so that a rename into or out of a watched name still reaches
        // SourceWatch.
        var watched = SourceWatch.IsWatched(db, sourceName) || SourceWatch.IsWatched(db, p.Name);
        // The previous record must be read before the save, because afterwards Find on an
        // unchanged name would return the new values.
        var before = watched ? Find(db, sourceName) : null;
        // The record goes under the key of its current name. The old name's key is passed only
        // when oldName is given.
        DraneVik.Plugin.Core.DwgJsonStore.Save(db, PointDict, Key(p.Name), p, oldName == null ? null : Key(oldName));
        // before is null when the point is new or was not found under sourceName.
        if (watched) SourceWatch.PointSaved(db, before, p);
    }

    public static void DeletePoint(Database db, string name)
    {
        // The point is loaded only when its name is watched. An unwatched or missing point leaves
        // before null, so no notification follows, but the delete still runs.
        var before = SourceWatch.IsWatched(db, name) ? Find(db, name) : null;
        DraneVik.Plugin.Core.DwgJsonStore.Delete(db, PointDict, Key(name));
        // The same PointSaved call is reused, with null as the new value.
        if (before is not null) SourceWatch.PointSaved(db, before, null);
    }

    // ── Bộ sổ đường lò ───────────────────────────────────────────────────────────
    public static System.Collections.Generic.List<Drift> ListDrifts(Database db) =>
        DraneVik.Plugin.Core.DwgJsonStore.List<Drift>(db, DriftDict)
            .OrderBy(d => d.Name, NaturalComparer.Instance).ToList();

    public static Drift? FindDrift(Database db, string name) =>
        DraneVik.Plugin.Core.DwgJsonStore.List<Drift>(db, DriftDict)
            .FirstOrDefault(d => string.Equals(d.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Unlike the Save methods for orientation and later kinds, this passes the old key whenever
    /// oldName is given, even if it yields the same key as the new name.
    /// </summary>
    public static void SaveDrift(Database db, Drift d, string? oldName = null) =>
        DraneVik.Plugin.Core.DwgJsonStore.Save(db, DriftDict, Key(d.Name), d, oldName == null ? null : Key(oldName));

    public static void DeleteDrift(Database db, string name) =>
        DraneVik.Plugin.Core.DwgJsonStore.Delete(db, DriftDict, Key(name));

    /// <summary>
    /// Adjustment projects follow the same list, find, save and delete pattern as drifts, in their
    /// own dictionary.
    /// </summary>
    public static System.Collections.Generic.List<AdjProject> ListAdjust(Database db) =>
        DraneVik.Plugin.Core.DwgJsonStore.List<AdjProject>(db, AdjustDict)
            .OrderBy(p => p.Name, NaturalComparer.Instance).ToList();

    public static AdjProject? FindAdjust(Database db, string name) =>
        DraneVik.Plugin.Core.DwgJsonStore.List<AdjProject>(db, AdjustDict)
            .FirstOrDefault(p => string.Equals(p.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));

    public static void SaveAdjust(Database db, AdjProject p, string? oldName = null) =>
        DraneVik.Plugin.Core.DwgJsonStore.Save(db, AdjustDict, Key(p.Name), p, oldName == null ? null : Key(oldName));

    public static void DeleteAdjust(Database db, string name) =>
        DraneVik.Plugin.Core.DwgJsonStore.Delete(db, AdjustDict, Key(name));

    // ── Bộ sổ định hướng ─────────────────────────────────────────────────────────
    public static System.Collections.Generic.List<OrientProject> ListOrient(Database db) =>
        DraneVik.Plugin.Core.DwgJsonStore.List<OrientProject>(db, OrientDict).OrderBy(p => p.Name, NaturalComparer.Instance).ToList();

    /// <summary>
    /// The old key is dropped when a rename changes only case or surrounding spaces: "a1" and " A1"
    /// both give key "A1", so the call is made as if there were no rename.
    /// </summary>
    public static void SaveOrient(Database db, OrientProject p, string? oldName = null) =>
        DraneVik.Plugin.Core.DwgJsonStore.Save(db, OrientDict, Key(p.Name), p, oldName == null || Key(oldName) == Key(p.Name) ? null : Key(oldName));

    // ── Bộ sổ khoan nổ mìn ───────────────────────────────────────────────────────
    public static System.Collections.Generic.List<BlastProject> ListBlast(Database db) =>
        DraneVik.Plugin.Core.DwgJsonStore.List<BlastProject>(db, BlastDict).OrderBy(p => p.Name, NaturalComparer.Instance).ToList();

    public static void SaveBlast(Database db, BlastProject p, string? oldName = null) =>
        DraneVik.Plugin.Core.DwgJsonStore.Save(db, BlastDict, Key(p.Name), p, oldName == null || Key(oldName) == Key(p.Name) ? null : Key(oldName));

    // ── Bộ sổ quan trắc ─────────────────────────────────────────────────────────
    public static System.Collections.Generic.List<MonitorProject> ListMonitor(Database db) =>
        DraneVik.Plugin.Core.DwgJsonStore.List<MonitorProject>(db, MonitorDict).OrderBy(p => p.Name, NaturalComparer.Instance).ToList();

    public static void SaveMonitor(Database db, MonitorProject p, string? oldName = null) =>
        DraneVik.Plugin.Core.DwgJsonStore.Save(db, MonitorDict, Key(p.Name), p, oldName == null || Key(oldName) == Key(p.Name) ? null : Key(oldName));

    // ── Bộ sổ đào đối hướng / lỗ xuyên ──────────────────────────────────────────
    public static System.Collections.Generic.List<HoleThroughProject> ListHoleThrough(Database db) =>
        DraneVik.Plugin.Core.DwgJsonStore.List<HoleThroughProject>(db, HoleDict).OrderBy(p => p.Name, NaturalComparer.Instance).ToList();

    public static void SaveHoleThrough(Database db, HoleThroughProject p, string? oldName = null) =>
        DraneVik.Plugin.Core.DwgJsonStore.Save(db, HoleDict, Key(p.Name), p, oldName == null || Key(oldName) == Key(p.Name) ? null : Key(oldName));

    // ── Bộ sổ chuyển cao độ ──────────────────────────────────────────────────────
    public static System.Collections.Generic.List<HeightTransferProject> ListHeight(Database db) =>
        DraneVik.Plugin.Core.DwgJsonStore.List<HeightTransferProject>(db, HeightDict).OrderBy(p => p.Name, NaturalComparer.Instance).ToList();

    public static void SaveHeight(Database db, HeightTransferProject p, string? oldName = null) =>
        DraneVik.Plugin.Core.DwgJsonStore.Save(db, HeightDict, Key(p.Name), p, oldName == null || Key(oldName) == Key(p.Name) ? null : Key(oldName));

    /// <summary>
    /// Holds the long-profile records, one per name, like the other field-book dictionaries.
    /// </summary>
    private const string ProfileDict = "ZALDELIA_TD_TRACDOC"; // bộ sổ trắc dọc

    /// <summary>Các tuyến trắc dọc, sắp theo tên.</summary>
    public static System.Collections.Generic.List<LongProfileProject> ListProfiles(Database db) =>
        DraneVik.Plugin.Core.DwgJsonStore.List<LongProfileProject>(db, ProfileDict).OrderBy(p => p.Name, NaturalComparer.Instance).ToList();

    public static void SaveProfile(Database db, LongProfileProject p, string? oldName = null) =>
        DraneVik.Plugin.Core.DwgJsonStore.Save(db, ProfileDict, Key(p.Name), p, oldName == null || Key(oldName) == Key(p.Name) ? null : Key(oldName));

    /// <summary>Khóa bản ghi suy ra từ tên: tên đã cắt khoảng trắng và viết hoa nếu
    /// chỉ gồm chữ, số, khoảng trắng, '-', '.', '_' và dài dưới 200 ký tự; ngược lại
    /// là "H" + 16 ký tự hex đầu của SHA1 (UTF-8) của tên đó.</summary>
    internal static string Key(string name)
    {
        // Trimming and upper-casing first makes keys ignore case and surrounding spaces: " lo-2a "
        // becomes "LO-2A".
        var key = name.Trim().ToUpperInvariant();
        // char.IsLetterOrDigit also accepts accented and non-Latin letters, so Vietnamese names
        // stay readable keys. An empty name, a name of 200 or more characters, or one with any
        // other character, such as "M/3", becomes "H" plus the first 16 hex characters of the SHA1
        // of the normalized key. Because the hash is taken after upper-casing, names that differ
        // only in case still map to the same key.
        return key.Length > 0 && key.Length < 200 && key.All(c => char.IsLetterOrDigit(c) || c is ' ' or '-' or '.' or '_')
            ? key
            : "H" + Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(key)))[..16];
    }
}
