/*
 * Records for the computed placement of a section set. Each SheetFrame is one sheet, with its
 * paper corner at X0,Y0 in drawing coordinates. Each SheetSlot places one section at X,Y on the
 * sheet given by Sheet.
 */
using System;
using System.Collections.Generic;

namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>
/// Khung giấy: một <b>tờ</b>. <c>X0,Y0</c> góc dưới-trái mép giấy (tọa độ bản vẽ).
/// </summary>
public sealed record SheetFrame(int Index,
    double X0, double Y0, double W, double H,
    double InX0, double InY0, double InW, double InH, double TitleY);

/// <summary>Ô trong lưới của một tờ.</summary>
public sealed record SheetSlot(int Sheet, double X, double Y);

/// <summary>
/// Kết quả xếp chỗ cho cả bộ mặt cắt.
/// </summary>
public sealed record SheetPlan(
    List<SheetFrame> Sheets, List<SheetSlot> Slots,
    int Cols, int Rows,
    double CellW, double CellH,      // bước giữa hai mặt cắt
    (double W, double H)? Level,
    (double X, double Y) Detail,
    double Unit)
{
    /// <summary>
    /// Defaults to an empty list, so a plan built without it has no legend sizes.
    /// </summary>
    public List<(double X, double Y)?> Legends { get; init; } = new();

    public bool LegendReserved { get; init; }
}
