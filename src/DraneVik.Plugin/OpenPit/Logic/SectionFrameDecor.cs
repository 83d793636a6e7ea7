/*
 * Computes the plain-number layout of a section frame: scale levels from bottom to top, grid marks
 * built on those levels, column widths for the rulers and side title, and a line thickness.
 * GridMarks calls Levels and the ruler-side predicates, and LeftColumn and RightColumn take the
 * width that RulerWidth returns. No state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>
/// Рамочный декор профиля (РАЗРЕЗ): уровни шкалы высот, метки сетки горизонтов, ширины колонок
/// рамки и толщина линий — чистая геометрия без AutoCAD.
/// </summary>
public static class SectionFrameDecor
{
    /// <summary>
    /// Ширина левой колонки полосного режима (в единицах высоты текста h).
    /// </summary>
    public const double BandLabelColumn = 16;

    /// <summary>Рулетка есть на левой стороне профиля.</summary>
    public static bool RulerLeft(SectionRulerSide r) => r != SectionRulerSide.Right;

    /// <summary>Рулетка есть на правой стороне профиля.</summary>
    public static bool RulerRight(SectionRulerSide r) => r != SectionRulerSide.Left;

    /// <summary>Уровни шкалы от низа до верха (мсм) с шагом; шаг ≤ 0 — только границы.</summary>
    public static List<double> Levels(double bottom, double top, double step)
    {
        var res = new List<double>();
        // A step at or below 1e-9 would never move the loop forward, so only the two limits are
        // returned, in the order given.
        if (step <= 1e-9) return [bottom, top];
        // The 1e-6 slack keeps the top level when the sum of steps lands just past it: bottom 100,
        // top 130, step 10 gives 100, 110, 120, 130. If bottom is above top, the list is empty.
        for (double y = bottom; y <= top+1e-6; y += step) res.Add(y);
        return res;
    }

    /// <summary>
    /// Метки сетки горизонтов: в полном режиме — линия на всю длину профиля на каждом уровне,
    /// иначе — тики длиной tick у боковых шкал, без крайних уровней (низ и верх).
    /// </summary>
    public static List<(double X1, double X2, double Y)> GridMarks(SectionGridMode mode, SectionRulerSide ruler, double len, double bottom, double top, double step, double tick)
    {
        var res = new List<(double, double, double)>();
        if (mode == SectionGridMode.None) return res;
        // Capping the tick at half the length keeps the left and right ticks from overlapping: len
        // 10 and tick 8 give ticks 0–5 and 5–10.
        tick = Math.Min(tick, len / 2);
        // Full mode draws every level, both limits included. Tick mode skips levels within 1e-6 of
        // bottom or top, so a scale with only those two levels gets no marks.
        foreach (var y in Levels(bottom, top, step))
            if (mode == SectionGridMode.Full) res.Add((0, len, y));
            else if (y <= bottom+1e-6 || y >= top-1e-6) continue;
            else
            {
                // Every ruler value other than Right gets a left tick, and every value other than
                // Left gets a right tick.
                if (RulerLeft(ruler)) res.Add((0, tick, y));
                if (RulerRight(ruler)) res.Add((len-tick, len, y));
            }
        return res;
    }

    /// <summary>
    /// Ширина колонки шкалы высот от длины самой длинной подписи: отступ h плюс символы
    /// шириной 0,8·h × 0,75.
    /// </summary>
    public static double RulerWidth(double h, IEnumerable<string> labels)
    {
        // DefaultIfEmpty makes the longest length 0 when there are no labels, so the width is then
        // just h.
        int max = labels.Select(l => l.Length).DefaultIfEmpty().Max();
        // Example: h 2 and a longest label of 6 characters give 2 + 6·2·0.8·0.75 = 9.2.
        return h*1+max*h*0.8*0.75;
    }

    /// <summary>Ширина левой колонки: в полосном режиме — под колонку подписей,
    /// иначе под левую шкалу и боковой заголовок; не меньше h.</summary>
    public static double LeftColumn(double h, bool band, SectionRulerSide ruler, double rulerW, double sideTitleH) =>
        band ? h*BandLabelColumn : Math.Max((RulerLeft(ruler) ? rulerW : 0)+(sideTitleH > 0 ? sideTitleH*1.6 : 0), h);

    /// <summary>Ширина правой колонки рамки.</summary>
    public static double RightColumn(SectionRulerSide ruler, double rulerW) => RulerRight(ruler) ? rulerW : 0;

    /// <summary>
    /// Ширина линии: «Авто» (0,2) — 0,08 высоты текста, иначе мм × масштаб / 1000.
    /// </summary>
    public static double LineWidth(double mm, double scale, double textHeight) =>
        Math.Abs(mm-0.2) < 1e-12 ? textHeight*0.08 : Math.Max(0, mm)*scale/1000;
}
