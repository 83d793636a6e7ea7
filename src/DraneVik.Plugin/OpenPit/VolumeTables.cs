/*
 * Stores two kinds of named records inside the drawing through DwgJsonStore, each kind in its own
 * dictionary: table groups, which remember where and how a group's volume tables are drawn, and
 * volume periods, which freeze one calculation result as material, coal and section figures.
 * VolumePeriods.From turns a VolumeReport into a period, and List returns saved periods sorted for
 * display. Rows turns that list into table rows that end with a totals line. Clear removes a
 * group's drawn tables and its sign by tag while the document is locked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.OpenPit;

/// <summary>Nhóm bảng khối lượng — lưu trong từ điển <c>ZALDELIA_LOTHIEN_BANGKL</c> của bản vẽ.</summary>
public sealed class VolumeTableGroup
{
    public string Name { get; set; } = "";

    /// <summary>Toạ độ đặt bảng trên bản vẽ.</summary>
    public double X { get; set; }
    public double Y { get; set; }

    /// <summary>Chiều cao chữ trong bảng (m), mặc định 2,5.</summary>
    public double H { get; set; } = 2.5;

    /// <summary>Tham số tính khối lượng của nhóm.</summary>
    public VolumeRequest Request { get; set; } = new();

    /// <summary>Tiêu đề các bảng của nhóm — khoá bản vẽ là “KL_BANG|{tiêu đề}”.</summary>
    public List<string> Titles { get; set; } = new();

    public DateTime Updated { get; set; } = DateTime.Now;
}

/// <summary>Lưu các nhóm bảng khối lượng trên bản vẽ.</summary>
public static class VolumeTables
{
    public const string Dict = "ZALDELIA_LOTHIEN_BANGKL";

    /// <summary>Các nhóm bảng lưu trên bản vẽ (DwgJsonStore).</summary>
    public static List<VolumeTableGroup> List(Database db) =>
        DwgJsonStore.List<VolumeTableGroup>(db, Dict);

    /// <summary>
    /// Returns the first group whose name matches exactly (ordinal, case-sensitive), or null when
    /// there is none; it reloads the whole list on every call.
    /// </summary>
    public static VolumeTableGroup? Find(Database db, string name) =>
        List(db).FirstOrDefault(g => g.Name == name);

    public static void Save(Database db, VolumeTableGroup g)
    {
        // Stamps the save time before writing, so the stored copy always carries its last save
        // moment; the group is stored under its current Name.
        g.Updated = DateTime.Now;
        DwgJsonStore.Save(db, Dict, g.Name, g);
    }

    public static void Delete(Database db, string name) =>
        DwgJsonStore.Delete(db, Dict, name);

    /// <summary>Tag ký hiệu khối lượng trên bản vẽ.</summary>
    public static string SignTag(string pair) => "KL_KY|" + pair;

    /// <summary>Xóa hình bảng của nhóm (các bảng theo tiêu đề + ký hiệu) trên bản vẽ hiện tại; trả số đối tượng đã xóa.</summary>
    public static int Clear(Document doc, VolumeTableGroup g)
    {
        if (g is null) return 0;
        // One "KL_BANG|" tag per title plus the group's sign tag, e.g. titles A and B in group G
        // give {KL_BANG|A, KL_BANG|B, KL_KY|G}; duplicate titles collapse, and with no titles the
        // sign tag still remains.
        var keep = g.Titles.Select(t => "KL_BANG|" + t).Append(SignTag(g.Name)).ToHashSet();
        // The lock is needed because the database is changed, which AutoCAD requires outside a
        // command's own context; the using block releases it even on exception.
        using (doc.LockDocument())
        {
            // The set's Contains is the tag test, and DrawHelper.Clear's count is returned
            // unchanged.
            return DrawHelper.Clear(doc.Database, keep.Contains);
        }
    }
}

/// <summary>Một kỳ khối lượng — lưu trên bản vẽ qua <see cref="DwgJsonStore"/>.</summary>
public sealed class VolumePeriod
{
    public string Name { get; set; } = "";
    public DateTime Date { get; set; } = DateTime.Today;
    public short Color { get; set; } = 3;
    public VolumeRequest Request { get; set; } = new();

    /// <summary>Khối lượng đắp toàn nền của kỳ.</summary>
    public double Fill { get; set; }
    public double Area { get; set; }

    public List<PeriodMaterial> Materials { get; set; } = new();
    public List<PeriodSection> Sections { get; set; } = new();
    public string Note { get; set; } = "";

    /// <summary>Khối lượng đào — tổng theo các vật tư.</summary>
    public double Cut => Materials.Sum(m => m.Cut);
    /// <summary>
    /// Coal and Tonnes count only materials flagged Coal, while Cut counts all; e.g. coal 100
    /// m³/140 t plus rock 50 m³ gives Cut 150, Coal 100, Tonnes 140.
    /// </summary>
    public double Coal => Materials.Where(m => m.Coal).Sum(m => m.Cut);
    public double Tonnes => Materials.Where(m => m.Coal).Sum(m => m.Tonnes);
}

/// <summary>Một vật tư của kỳ — số lấy thẳng từ kết quả tính.</summary>
public sealed class PeriodMaterial
{
    public string Name { get; set; } = "";
    public bool Coal { get; set; }
    public double Cut { get; set; }
    /// <summary>Tấn than lấy thẳng từ kết quả tính.</summary>
    public double Tonnes { get; set; }
}

/// <summary>Một mặt cắt của kỳ — lấy từ kết quả tính.</summary>
public sealed class PeriodSection
{
    public string From { get; set; } = "";
    public string To { get; set; } = "";
    public double Distance { get; set; }
    public double CutA1 { get; set; }
    public double CutA2 { get; set; }
    public double Cut { get; set; }
    public double Fill { get; set; }
    public bool Edge { get; set; }
}

/// <summary>Kỳ tính lưu trên bản vẽ — từ điển <c>ZALDELIA_LOTHIEN_KYTINH</c> qua <see cref="DwgJsonStore"/>.</summary>
public static class VolumePeriods
{
    public const string Dict = "ZALDELIA_LOTHIEN_KYTINH";

    /// <summary>
    /// Sorting by Date, then Name, gives periods on the same day an alphabetical order.
    /// </summary>
    public static List<VolumePeriod> List(Database db) =>
        DwgJsonStore.List<VolumePeriod>(db, Dict).OrderBy(p => p.Date).ThenBy(p => p.Name).ToList();

    public static void Save(Database db, VolumePeriod p, string? oldName = null) =>
        DwgJsonStore.Save(db, Dict, p.Name, p, oldName);

    public static void Delete(Database db, string name) =>
        DwgJsonStore.Delete(db, Dict, name);

    public static VolumePeriod From(string name, VolumeReport rep, short color)
    {
        // Materials are read by index in step with r.CutByMaterial and r.Tonnes, and only positive
        // cuts are kept, e.g. cuts [120, 0, 35] keep materials 0 and 2. A null Sections list
        // becomes empty, and Date is left at today.
        var r = rep.Grid;
        return new VolumePeriod
        {
            Name = name,
            Color = color,
            Request = rep.Request,
            Fill = r.Fill,
            Area = r.Area,
            Materials = Enumerable.Range(0, r.Materials.Count)
                .Where(m => r.CutByMaterial[m] > 0)
                .Select(m => new PeriodMaterial
                {
                    Name = r.Materials[m].Name,
                    Coal = r.Materials[m].IsCoal,
                    Cut = r.CutByMaterial[m],
                    Tonnes = r.Tonnes(m)
                }).ToList(),
            Sections = (rep.Sections ?? new()).Select(s => new PeriodSection
            {
                From = s.From,
                To = s.To,
                Distance = s.Distance,
                CutA1 = s.CutA1,
                CutA2 = s.CutA2,
                Cut = s.Cut,
                Fill = s.Fill,
                Edge = s.Edge
            }).ToList()
        };
    }

    // Bảng màu cho kỳ mới.
    public static readonly short[] Palette = { 3, 5, 6, 4, 2, 30, 140, 210, 40, 92 };

    /// <summary>Hàng tiêu đề liệt kê kỳ.</summary>
    public static readonly string[] Header =
        { "Kỳ", "Ngày", "Trước → sau", "Khối lượng đào (m³)", "Khối lượng than (m³)", "Than (tấn)", "Khối lượng đắp (m³)", "Diện tích (ha)" };

    /// <summary>
    /// Gives one 8-cell row per period, in the given order and matching Header, then a "Cộng"
    /// totals row; an empty list yields only that totals row.
    /// </summary>
    public static List<string[]> Rows(IReadOnlyList<VolumePeriod> ps)
    {
        // Area is divided by 10 000 to show hectares: 25 000 gives "2.5" and 12 345 gives "1.23",
        // and invariant culture forces the dot separator.
        var rows = ps.Select(p => new[]
        {
            p.Name, p.Date.ToString("dd/MM/yyyy"), $"{p.Request.Before} → {p.Request.After}",
            VolumeService.N(p.Cut), VolumeService.N(p.Coal), VolumeService.N(p.Tonnes), VolumeService.N(p.Fill),
            (p.Area / 10000).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)
        }).ToList();
        // Totals add the derived Cut, Coal and Tonnes and the stored Fill; the date, before/after
        // and area cells stay empty, so area is never totalled.
        rows.Add(new[]
        {
            "Cộng", "", "",
            VolumeService.N(ps.Sum(p => p.Cut)), VolumeService.N(ps.Sum(p => p.Coal)),
            VolumeService.N(ps.Sum(p => p.Tonnes)), VolumeService.N(ps.Sum(p => p.Fill)), ""
        });
        return rows;
    }
}
