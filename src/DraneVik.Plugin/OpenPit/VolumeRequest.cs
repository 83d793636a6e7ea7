/*
 * Holds every input of a volume calculation. It can copy itself deeply through a JSON round trip.
 * It also yields a string key that changes only when a setting that affects the result changes.
 * Display-only fields are left out of both the stored form and the key.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.OpenPit;

/// <summary>
/// Tham số tính khối lượng: hai nền Trước/Sau, đường biên, cỡ ô, bước độ cao (mặc định 15 m),
/// vật tư, zone, vỉa, mặt cắt và các mặt mỏ.
/// </summary>
public sealed class VolumeRequest
{
    public string Before { get; set; } = "";
    public string After { get; set; } = "";
    /// <summary>Handle (hex) của đường biên đã chọn.</summary>
    public string BoundaryHandle { get; set; } = "";
    /// <summary>
    /// JsonIgnore keeps this note out of storage and out of ComputeKey, so Clone has to copy it
    /// back by hand.
    /// </summary>
    [JsonIgnore]
    public string BoundaryNote { get; set; } = "";
    public double CellSize { get; set; }
    public double LevelStep { get; set; } = 15;
    public double LevelBase { get; set; }
    public bool LevelCustom { get; set; }
    public List<double[]> LevelBands { get; set; } = new();
    public List<RockMaterial> Materials { get; set; } = RockMaterial.Defaults();
    public int DefaultMaterial { get; set; }
    /// <summary>Lớp chứa các zone vật tư.</summary>
    public string ZoneLayer { get; set; } = "";
    public int ZoneMaterial { get; set; } = 1;
    /// <summary>Lớp đường trần vỉa.</summary>
    public string SeamRoof { get; set; } = "";
    public string SeamFloor { get; set; } = "";
    public int SeamMaterial { get; set; } = 1;
    /// <summary>Bộ mặt cắt dùng tính khối lượng.</summary>
    public string SectionSet { get; set; } = "";
    public double TableTextHeight { get; set; } = 2.5;
    public bool Classify { get; set; }
    /// <summary>Mặt mỏ hiện tại và mặt thiết kế.</summary>
    public string PlanSurface { get; set; } = "";
    public string DesignSurface { get; set; } = "";
    public double PlanToe { get; set; } = 5;
    public double PlanHeight { get; set; } = 1.5;
    public double DesignToe { get; set; } = 2;
    /// <summary>Lớp vẽ khối trượt.</summary>
    public string SlideLayer { get; set; } = "KL-TRUOT_LO";
    public string TempDumpLayer { get; set; } = "KL-DO_TAM";
    /// <summary>Hệ số nở của khối đắp.</summary>
    public double FillSwell { get; set; }
    public VolumeRequest Clone()
    {
        // The serialize-then-deserialize round trip makes new list and array instances, so editing
        // the copy's Materials or LevelBands leaves the original untouched; serializing a non-null
        // object never produces JSON null, so the result is never null.
        var copy = JsonSerializer.Deserialize<VolumeRequest>(JsonSerializer.Serialize(this))!;
        copy.BoundaryNote = BoundaryNote;
        return copy;
    }

    /// <summary>Khoá tính toán: mọi tham số đã lưu, trừ chiều cao chữ trong bảng (không đổi kết quả tính).</summary>
    public string ComputeKey()
    {
        var key = Clone();
        // Zeroing the text height makes requests that differ only in it produce the same key, e.g.
        // heights 2.5 and 3.5 with all else equal give identical strings.
        key.TableTextHeight = 0;
        return JsonSerializer.Serialize(key);
    }
}
