/*
 * Describes map symbols as lists of primitive shapes, where each SymPrim sets only the fields its
 * kind uses, and groups them into a MapSymbol with a layer and colour.
 */
using System.Collections.Generic;

namespace DraneVik.Plugin.Features.Survey.Logic;

// Ký hiệu bản đồ: định nghĩa bằng hình học nguyên thuỷ, không dùng block file.
public sealed record SymPrim(
    SymPrimKind Kind,
    double X1 = 0, double Y1 = 0, double X2 = 0, double Y2 = 0,
    double R = 0, bool Filled = false,
    (double X, double Y)[]? Pts = null, bool Closed = false,
    string Text = "");

public sealed record MapSymbol(string Key, string Name, string Group, string Layer,
    short Color, IReadOnlyList<SymPrim> Prims);
