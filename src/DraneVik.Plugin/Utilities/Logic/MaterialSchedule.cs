/*
 * Holds the options and rows for a material take-off of blocks identified by an attribute key,
 * with optional table insertion and spreadsheet export.
 */
using System.Collections.Generic;

namespace DraneVik.Plugin.Features.Utilities.Logic;

/// <summary>
/// Thống kê vật tư (CatCAD "Thống kê vật tư") theo block mã vật tư: vẽ bảng, sinh file Excel.
/// </summary>
public sealed class MaterialRow
{
    /// <summary>
    /// Rows start selected, so a new row is included unless it is cleared.
    /// </summary>
    public bool Use { get; set; } = true;
    public int Count { get; set; }
    public string Block { get; set; } = "";
    public string Key { get; set; } = "";
    public string Display { get; set; } = "";
    public string Unit { get; set; } = "";
    public string Note { get; set; } = "";
}

/// <summary>Tên hiển thị + đơn vị mặc định cho một mã block.</summary>
public sealed class MaterialAlias
{
    public string Display { get; set; } = "";
    public string Unit { get; set; } = "";
}

public sealed class MaterialSettings
{
    /// <summary>Tag thuộc tính chứa mã trên block.</summary>
    public string KeyTag { get; set; } = "";

    public string Title { get; set; } = "BẢNG THỐNG KÊ VẬT TƯ";
    public string DefaultUnit { get; set; } = "cái";
    public double TextHeight { get; set; } = 2.5;

    /// <summary>Vẽ bảng trên bản vẽ.</summary>
    public bool InsertTable { get; set; } = true;

    /// <summary>Tạo file Excel song song.</summary>
    public bool ExportExcel { get; set; }

    /// <summary>Mở file vừa tạo.</summary>
    public bool OpenExcel { get; set; } = true;

    /// <summary>
    /// Keys are compared ignoring case, so "bolt" and "BOLT" share one alias entry with its display
    /// name and unit.
    /// </summary>
    public Dictionary<string, MaterialAlias> Aliases { get; set; } =
        new(System.StringComparer.OrdinalIgnoreCase);
}
