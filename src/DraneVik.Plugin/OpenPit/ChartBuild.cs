using System.Collections.Generic;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.OpenPit;

/// <summary>Nguồn dữ liệu khả dụng cho biểu đồ (kết quả tính trong bản vẽ) + điền sẵn hộp thoại.</summary>
public sealed record ChartSources(
    IReadOnlyList<string> Surfaces,
    IReadOnlyList<string> Sets,
    IReadOnlyList<(ChartPeriodSource Source, string Label)> PeriodSources,
    IReadOnlyList<(string Key, string Label)> ForecastItems,
    string? LastBefore,
    string? LastAfter);

/// <summary>Số cho biểu đồ + tag thay phiên cũ khi vẽ lại + dòng tóm tắt.</summary>
public sealed record ChartBuild(ChartData Data, string Tag, string Summary);
