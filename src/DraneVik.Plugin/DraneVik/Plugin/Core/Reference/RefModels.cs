using System.Collections.Generic;

namespace DraneVik.Plugin.Core.Reference;

/// <summary>Một hàng ký hiệu: ký hiệu và nghĩa.</summary>
public sealed record RefSymbol(string Symbol, string Meaning);

/// <summary>Công thức: biểu thức + số hiệu + bảng ký hiệu.</summary>
public sealed record RefFormula(string Expr, string Number = "", IReadOnlyList<RefSymbol>? Symbols = null);
