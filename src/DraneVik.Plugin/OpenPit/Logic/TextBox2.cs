/*
 * Holds a label box by centre and half-sizes, plus its anchor point.
 */
namespace DraneVik.Plugin.Features.OpenPit.Logic;

public sealed record TextBox2(
    double Cx,
    double Cy,
    double HalfW,
    double HalfH,
    double AnchorX,
    double AnchorY
);
