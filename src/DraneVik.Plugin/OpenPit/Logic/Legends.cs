/*
 * Holds legend rows and the box geometry used to place them. LegendBox derives positions from its
 * stored sizes in local coordinates: X grows right from the left edge, and Y is negative, going
 * down from the top edge. Rows stack below the title and its rule, each RowH tall.
 */
namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>
/// Одна строка легенды: вид образца, подпись и цвет образца.
/// </summary>
public sealed record LegendItem(LegendKind Kind, string Label, short? Color);

/// <summary>
/// Геометрия легенды: размеры рамки, отступ, высоты заголовка и строк, размеры образца,
/// высоты текста строк и заголовка.
/// </summary>
public sealed record LegendBox(double W, double H, double Pad, double TitleH,
    double RowH, double SwatchW, double SwatchH, double TextH, double TitleTextH)
{
    /// <summary>Y центра заголовка (локальные координаты: отсчёт вниз от верхнего края).</summary>
    public double TitleY => -(Pad+TitleH/2);
    /// <summary>Y линии под заголовком.</summary>
    public double RuleY => -(Pad+TitleH);
    /// <summary>Y центра i-й строки.</summary>
    public double RowY(int i) => -(Pad+TitleH+RowH*(i+0.5));
    /// <summary>
    /// The swatch runs from Pad to Pad+SwatchW, and the text starts one more Pad to the right.
    /// </summary>
    public double SwatchX0 => Pad;
    public double SwatchX1 => Pad+SwatchW;
    public double TextX => Pad*2+SwatchW;
}
