/*
 * Finds every record in the drawing that refers to a surface by name, and rewrites those
 * references when the surface is renamed. Usages reads the section sets, the first stored volume
 * and haul requests, and the composed-surface definitions, and returns readable descriptions of
 * each place. Rename walks the same stores, then two settings entries, and saves each record it
 * altered. Names are compared exactly, except a composed base, which is trimmed first.
 */
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.Features.OpenPit.UI;
using Autodesk.AutoCAD.DatabaseServices;

namespace DraneVik.Plugin.Features.OpenPit;

/// <summary>
/// Tra cứu và đổi tên bề mặt ở mọi nơi tham chiếu nó.
/// </summary>
public static class SurfaceReferences
{
    /// <summary>
    /// Settings key for the bench request, whose Terrain field names a surface.
    /// </summary>
    const string BenchSettings = "thietke-tang";

    /// <summary>
    /// Nơi nào đang dùng bề mặt <paramref name="name"/>. Đọc các dữ liệu lưu trong bản vẽ.
    /// </summary>
    public static List<string> Usages(Database db, string name)
    {
        var places = SectionService.List(db)
            .Where(s => s.UsesSurface(name))
            .Select(s => $"hệ tuyến mặt cắt \"{s.Name}\"")
            .ToList();

        // Only the first stored volume request is examined; when none is stored, no volume usage
        // is reported.
        var v = DwgJsonStore.List<VolumeRequest>(db, "ZALDELIA_LOTHIEN_KHOILUONG").FirstOrDefault();
        if (v is not null)
        {
            if (v.Before == name || v.After == name)
                places.Add("tính khối lượng (bề mặt trước / sau)");
            if (v.SeamRoof == name || v.SeamFloor == name)
                places.Add("tách vỉa than khi tính khối lượng / cung độ (vách / trụ)");
        }

        var h = DwgJsonStore.List<HaulRequest>(db, "ZALDELIA_LOTHIEN_CUNGDO").FirstOrDefault();
        if (h is not null)
        {
            if (h.Before == name || h.After == name || h.DrapeSurface == name)
                places.Add("tính cung độ");
        }

        // Definitions named like the surface itself are skipped, so a surface is not listed as its
        // own base; a base of " A " matches "A".
        foreach (SurfaceDefinition d in SurfaceStore.List(db).Where(d => d.ComposeBase.Trim() == name && d.Name != name))
            places.Add($"bề mặt ghép \"{d.Name}\" (làm bề mặt nền)");

        return places;
    }

    /// <summary>
    /// Đổi tên ở mọi nơi tham chiếu, trả số nơi đã sửa trong bản vẽ.
    /// </summary>
    public static int Rename(Database db, string oldName, string newName)
    {
        // An unchanged name needs no rewrite, so storage is left untouched and zero is returned.
        if (oldName == newName) return 0;
        int changed = 0;

        // Swaps only an exact match and raises hit, so a record with several matching fields is
        // saved and counted once.
        string Replace(string value, ref bool hit)
        {
            if (value != oldName) return value;
            hit = true;
            return newName;
        }

        foreach (SectionSet s in SectionService.List(db))
            if (s.RenameSurface(oldName, newName))
            {
                SectionService.Save(db, s);
                changed++;
            }

        var hotkhoiluong = DwgJsonStore.List<VolumeRequest>(db, "ZALDELIA_LOTHIEN_KHOILUONG").FirstOrDefault();
        if (hotkhoiluong is not null)
        {
            bool hit = false;
            hotkhoiluong.Before = Replace(hotkhoiluong.Before, ref hit);
            hotkhoiluong.After = Replace(hotkhoiluong.After, ref hit);
            hotkhoiluong.SeamRoof = Replace(hotkhoiluong.SeamRoof, ref hit);
            hotkhoiluong.SeamFloor = Replace(hotkhoiluong.SeamFloor, ref hit);
            if (hit)
            {
                VolumeService.SaveLast(db, hotkhoiluong);
                changed++;
            }
        }

        var cungdo = DwgJsonStore.List<HaulRequest>(db, "ZALDELIA_LOTHIEN_CUNGDO").FirstOrDefault();
        if (cungdo is not null)
        {
            bool hit = false;
            cungdo.Before = Replace(cungdo.Before, ref hit);
            cungdo.After = Replace(cungdo.After, ref hit);
            cungdo.DrapeSurface = Replace(cungdo.DrapeSurface, ref hit);
            if (hit)
            {
                HaulService.SaveLast(db, cungdo);
                changed++;
            }
        }

        // Unlike Usages there is no self-exclusion; the trimmed base is compared, then the new
        // name is stored without whitespace.
        foreach (SurfaceDefinition d in SurfaceStore.List(db).Where(d => d.ComposeBase.Trim() == oldName))
        {
            d.ComposeBase = newName;
            SurfaceStore.Save(db, d);
            changed++;
        }

        // Settings entries are saved but not added to changed, which counts drawing records only.
        var view = SettingsStore.Load<BenchEdgeOptions>("bo-tang");
        if (view.Terrain == oldName)
        {
            view.Terrain = newName;
            SettingsStore.Save("bo-tang", view);
        }

        var bench = SettingsStore.Load<BenchRequest>(BenchSettings);
        if (bench.Terrain == oldName)
        {
            bench.Terrain = newName;
            SettingsStore.Save(BenchSettings, bench);
        }

        // For example, two section sets plus the volume request give 3.
        return changed;
    }
}
