using System.Collections.Generic;
using DraneVik.Plugin.Features.Survey.Logic;

namespace DraneVik.Plugin.Features.Cartography.Logic;

/// <summary>
/// Trang trí dọc một nét: các ký hiệu lặp lại theo bước trên nét.
/// Đơn vị mm nền.
/// </summary>
public sealed record LineDeco(
    double StepMm,
    IReadOnlyList<SymPrim> Prims,
    double StartMm = -1,
    bool Alternate = false,
    double WidthMm = 0);

/// <summary>Nét song song đi kèm một nét chính.</summary>
/// <param name="OffsetMm">Độ dịch sang bên so với nét chính, mm nền.</param>
/// <param name="WidthMm">Độ dày nét, mm nền.</param>
/// <param name="Pattern">Mẫu nét đứt, mm nền.</param>
public sealed record ParallelStroke(double OffsetMm, double WidthMm = 0, double[]? Pattern = null);
