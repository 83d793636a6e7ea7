namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>Look of a drawn rail profile: the table rows shown, grade arrows, the horizontal and
/// vertical scales and the sizes in paper millimetres.</summary>
public sealed class RailStyle
{
    public bool RowRail { get; set; } = true;
    public bool RowDrain { get; set; } = true;
    public bool RowFloor { get; set; } = true;
    public bool RowDesign { get; set; } = true;
    public bool RowShift { get; set; } = true;
    public bool RowRailGrade { get; set; } = true;
    public bool RowDrainGrade { get; set; } = true;
    public bool RowStep { get; set; } = true;
    public bool RowChain { get; set; } = true;
    public bool RowName { get; set; } = true;
    public bool RowNote { get; set; } = true;
    public bool Arrows { get; set; } = true;
    public double HScale { get; set; } = 1000;
    public double VScale { get; set; } = 100;
    public double TextMm { get; set; } = 2.0;
    public double ValueMm { get; set; } = 1.8;
    public double TitleMm { get; set; } = 4.0;
    public double RowMm { get; set; } = 10.0;
    public double LabelMm { get; set; } = 42.0;
    /// <summary>Elevation grid step (m); 0 = chosen from the spread of levels.</summary>
    public double GridStep { get; set; }
    public double TickStep { get; set; } = 20;
    public string NumberFont { get; set; } = "isocp.shx";
    public double NumberWidth { get; set; } = 1.0;

    /// <summary>Drawing units (m) per paper millimetre: HScale / 1000.</summary>
    [System.Text.Json.Serialization.JsonIgnore] public double K => HScale / 1000.0;
    /// <summary>Vertical exaggeration HScale / VScale (1 when VScale is not positive).</summary>
    [System.Text.Json.Serialization.JsonIgnore] public double Exag => VScale > 0 ? HScale / VScale : 1.0;
}
