/*
 * Holds the settable data model for seam work columns. A StructSet for one seam owns a list of
 * StructWork entries, and each StructWork owns StructLayer entries that pair a rock code with a
 * thickness. Strings and collections default to empty values rather than null, so objects can be
 * created blank and filled in later; none of these classes contain logic.
 */
using DraneVik.Plugin.Features.Geology.Logic;

namespace DraneVik.Plugin.Features.Geology.Reserve.Logic;

/// <summary>Một lớp trong cột — mã đá + bề dày (m) + bổ sung tùy chọn.</summary>
public sealed class StructLayer
{
    public int Code { get; set; }
    public double Thickness { get; set; }
    public double? Ash { get; set; }
    public string Note { get; set; } = "";

    /// <summary>Chỉ số bổ sung theo tên — giống <see cref="AshSample.Extra"/>.</summary>
    public Dictionary<string, double> Extra { get; set; } = new();
}

/// <summary>Một đoạn công tác trong bộ — các lớp, cao độ nóc/đáy và số ghi đè.</summary>
public sealed class StructWork
{
    public string Name { get; set; } = "";

    public string Tag { get; set; } = "";
    public StructWorkKind Kind { get; set; }
    public List<StructLayer> Layers { get; set; } = new();
    /// <summary>
    /// Roof and floor elevations are optional and may be left null.
    /// </summary>
    public double? RoofZ { get; set; }
    public double? FloorZ { get; set; }

    /// <summary>Ghi đè bề dày; null = không ghi đè.</summary>
    public double? ThicknessOverride { get; set; }

    /// <summary>Ghi đè Ak; null = không ghi đè.</summary>
    public double? AshOverride { get; set; }

    /// <summary>Nguồn số liệu.</summary>
    public string Origin { get; set; } = "";
    public string Note { get; set; } = "";
}

/// <summary>Một bộ cột công tác của một vỉa.</summary>
public sealed class StructSet
{
    public string Seam { get; set; } = "";
    public StructDatum Datum { get; set; }
    /// <summary>
    /// Scale defaults to 100, and FromFloor, LinkPartings and DrawTable all default to true.
    /// </summary>
    public int Scale { get; set; } = 100;
    /// <summary>
    /// X and Y stay null until a position is assigned.
    /// </summary>
    public double? X { get; set; }
    public double? Y { get; set; }
    public bool FromFloor { get; set; } = true;
    public bool LinkPartings { get; set; } = true;
    public bool DrawTable { get; set; } = true;
    public double TextHeight { get; set; } = 2;

    /// <summary>Mã đá cho lớp kẹp (mặc định 6, xem <see cref="RockTable"/>).</summary>
    public int PartingCode { get; set; } = 6;

    public List<StructWork> Works { get; set; } = new();
}
