namespace DraneVik.Plugin.Features.OpenPit.Logic;

using System.Collections.Generic;

/// <summary>Đỉnh/đoạn đứt gãy tách khỏi đa đoạn.</summary>
public sealed record BreaklineOutlier(P3 Vertex, double NearMin, double NearMax, int Near, int LineVertices, int Line);

/// <summary>Kết quả kiểm tra: đa đoạn được giữ, danh sách đỉnh/đoạn đứt gãy tách ra và số đa đoạn bị bỏ.</summary>
public sealed record BreaklineCheckResult(List<Breakline> Kept, List<BreaklineOutlier> Outliers, int RemovedLines);
