/*
 * Holds plain settable data. ExistingSectionRow describes one cross-section found already drawn,
 * with its plan endpoints, coordinates, optional scale, station and direction, a duplicate flag
 * and text fields. BoundaryLayers keeps a list of boundary layer names.
 */
using System.Collections.Generic;
using DraneVik.Plugin.Features.Geology.Logic;

namespace DraneVik.Plugin.Features.Geology;

/// <summary>Một hàng quét: mặt cắt đã vẽ sẵn trong bản vẽ.</summary>
public sealed class ExistingSectionRow
{
    public bool Use { get; set; }
    /// <summary>
    /// Text properties start empty rather than null, while the arrays and Ruler stay null until
    /// set.
    /// </summary>
    public string Name { get; set; } = "";
    /// <summary>Đầu A của tuyến cắt trên mặt bằng.</summary>
    public double[] PlanA { get; set; }
    /// <summary>Đầu B của tuyến cắt trên mặt bằng.</summary>
    public double[] PlanB { get; set; }
    public double TitleX { get; set; }
    public double TitleY { get; set; }
    public double X0 { get; set; }
    public double Y0 { get; set; }
    public double X1 { get; set; }
    public double Y1 { get; set; }
    public double? Scale { get; set; }
    public RulerFit Ruler { get; set; }
    public double? Station { get; set; }
    public double? Direction { get; set; }
    /// <summary>Mặt cắt trùng với mặt cắt khác.</summary>
    public bool Duplicate { get; set; }
    public string Set { get; set; } = "";
    public string Plan { get; set; } = "";
    public string Status { get; set; } = "";
}

/// <summary>Danh sách layer ranh giới mỏ.</summary>
public sealed class BoundaryLayers
{
    /// <summary>
    /// Created empty so that names can be added without a null check.
    /// </summary>
    public List<string> Layers { get; set; } = new List<string>();
}
