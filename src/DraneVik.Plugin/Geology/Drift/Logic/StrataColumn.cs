/*
 * Holds plain settable data types: a layer with a code, thickness and texts; a fault with
 * position, angle, throw and two side flags; and an angle paired with an integer direction.
 */
namespace DraneVik.Plugin.Features.Geology.Drift.Logic;

public sealed class FaceLayer
{
    public int Code { get; set; }
    public double Thickness { get; set; }
    public string Seam { get; set; } = "";
    public string Note { get; set; } = "";
}

public sealed class FaceFault
{
    public string Name { get; set; } = "F1";
    public double X { get; set; }
    public double Angle { get; set; } = 70;
    public double Throw { get; set; }
    public bool DipRight { get; set; } = true;
    public bool DownRight { get; set; } = true;
    public string Note { get; set; } = "";
}

public readonly record struct FaceApparent(double Beta, int Dir);
