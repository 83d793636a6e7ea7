/*
 * Bundles one volume calculation run: its request, grid result, section rows, drawing name, run
 * time and zone count. Optional init-only properties carry section-method details and the band
 * result between the two surfaces.
 */
using System.Collections.Generic;
using System.Windows;
using Autodesk.AutoCAD.Windows;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Core;
using ClosedXML.Excel;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.OpenPit;

/// <summary>Kết quả một lần tính khối lượng: tham số, lưới, mặt cắt, tên bản vẽ, thời gian tính và số zone.</summary>
public sealed record VolumeReport(VolumeRequest Request, VolumeResult Grid,
    List<SectionVolumeRow> Sections, string DrawingName, double Seconds, int Zones)
{
    /// <summary>Kết quả dải mặt cắt giữa hai nền, nếu có.</summary>
    public DraneVik.Plugin.Features.OpenPit.Logic.TinTinResult? SectionBand { get; init; }
    /// <summary>
    /// Auto applies unless the creator sets another method; the other section options default to
    /// false or null.
    /// </summary>
    public SectionVolumeMethod SectionMethod { get; init; } = SectionVolumeMethod.Auto;
    public bool SectionEdges { get; init; }
    public CustomVolumeFormula? SectionFormula { get; init; }
    public Dictionary<string, double>? SectionCoal { get; init; }
    public bool SectionBandOtherScope { get; init; }
}
