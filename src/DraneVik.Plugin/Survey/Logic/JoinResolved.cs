using System.Collections.Generic;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>Kết quả khớp tên của một dòng nối: các điểm khớp được (theo thứ tự đi) và các tên thiếu.</summary>
public sealed record JoinResolved(JoinLine Line,
    List<(string Name, double N, double E, double H)> Points, List<string> Missing);
