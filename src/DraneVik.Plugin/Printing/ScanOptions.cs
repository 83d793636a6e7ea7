using System.Collections.Generic;
using DraneVik.Plugin.Features.Printing.Logic;

namespace DraneVik.Plugin.Features.Printing;

/// <summary>Điều kiện quét khung.</summary>
public sealed record ScanOptions(
    IReadOnlyList<FrameRule> Rules,
    bool IncludeModel,
    bool IncludeLayouts,
    SheetOrder Order);
