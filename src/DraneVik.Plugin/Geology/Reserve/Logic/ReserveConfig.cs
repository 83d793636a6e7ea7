/*
 * Holds plain settable data for reserve estimation. ReserveSettings carries the layer, labelling
 * and default options plus the list of ReserveBlock entries, each tied to a CAD region by its
 * handle. BlockHole records one hole's thickness, quality, position and extra figures for a block.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraneVik.Plugin.Features.Geology.Reserve.Logic;

/// <summary>Một khối trữ lượng: vùng + vỉa đích + hạng.</summary>
public sealed class ReserveBlock
{
    /// <summary>Handle của Region trong CAD (định danh & chọn lại).</summary>
    public string Handle { get; set; } = "";
    /// <summary>Tên khối / số hiệu.</summary>
    public string Name { get; set; } = "";
    /// <summary>Vỉa tính trữ lượng trong khối.</summary>
    public string Seam { get; set; } = "";
    /// <summary>Hạng trữ lượng (theo bảng hạng trong cấu hình).</summary>
    public string Category { get; set; } = "";
    /// <summary>
    /// Free text; like the other strings it starts empty, never null, on a new block.
    /// </summary>
    public string Note { get; set; } = "";

    /// <summary>Giá trị khai riêng cho khối (tùy chọn, null = không khai).</summary>
    public double? Thickness { get; set; }
    /// <summary>
    /// Optional per-block override like Thickness and Ash; null means not declared.
    /// </summary>
    public double? Dip { get; set; }
    /// <summary>
    /// Optional per-block density; null means not declared.
    /// </summary>
    public double? Density { get; set; }
    public double? Ash { get; set; }        // null = không khai
}

/// <summary>Thiết lập lưu lại: danh mục hạng + mặc định.</summary>
public sealed class ReserveSettings
{
    public string Layer { get; set; } = "DC-KHOI_TRU_LUONG";
    public bool TrueThickness { get; set; } = true;
    public double NearDistance { get; set; }       // m
    public ReserveDipSource DipSource { get; set; }
    public double DefaultDensity { get; set; }
    /// <summary>
    /// Each new settings object starts with the list from ReserveCalc.DefaultCategories, and a
    /// block's Category names one of these entries.
    /// </summary>
    public List<string> Categories { get; set; } = ReserveCalc.DefaultCategories();
    /// <summary>
    /// Starts empty, so a fresh settings object always has a non-null block list.
    /// </summary>
    public List<ReserveBlock> Blocks { get; set; } = new();
    public double TextHeight { get; set; } = 3.0;
    public bool LabelDetail { get; set; } = true;
}

/// <summary>Một lỗ khoan tham gia trữ lượng + chất lượng.</summary>
public sealed record BlockHole(
    string Hole,
    double HoleThickness,        // chiều dày theo lỗ, m
    double TrueThickness,        // chiều dày thực m
    double? Ash,                 // độ tro khô %
    double? CoreDip,             // góc dốc, độ
    bool Inside,                 // trong miền khối
    double Distance,             // khoảng cách
    IReadOnlyDictionary<string, double> Extra,
    bool Deviated);              // lỗ nghiêng
