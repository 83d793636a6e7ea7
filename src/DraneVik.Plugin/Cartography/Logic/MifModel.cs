/*
 * Immutable records that hold MapInfo pen, brush, symbol, font and column settings; a null
 * BackColor lets a brush or font leave out the background colour.
 */
namespace DraneVik.Plugin.Features.Cartography.Logic;
// Kiểu bút, tô, ký hiệu, phông chữ và cột dữ liệu cho tệp MIF (MapInfo).

public sealed record MifPen(int Width, int Pattern, int Color);
public sealed record MifBrush(int Pattern, int ForeColor, int? BackColor);
public sealed record MifSymbol(int Shape, int Color, int Size, string Font = "", double Rotation = 0);
public sealed record MifFont(string Name, int Style, int Size, int ForeColor, int? BackColor);
public sealed record MifColumn(string Name, string Type);
