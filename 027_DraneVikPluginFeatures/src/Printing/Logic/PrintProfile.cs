using DraneVik.Plugin.Features.Tables.Logic;

namespace DraneVik.Plugin.Features.Printing.Logic;

/// <summary>The paper and scale settings of a print profile.</summary>
public sealed class PrintProfile
{
    public string Name { get; set; } = "";
    /// <summary>A paper size name, or <see cref="PagePlanner.AutoPaper"/> to follow each frame.</summary>
    public string Paper { get; set; } = PagePlanner.AutoPaper;
    public PaperMode PaperMode { get; set; }
    public PaperOrientation Orientation { get; set; }
    /// <summary>A frame that is a whole layout prints with that layout's own page setup.</summary>
    public bool UseLayoutPageSetup { get; set; }
    public ScaleMode ScaleMode { get; set; }
    /// <summary>N of the fixed scale 1:N.</summary>
    public double ScaleDenominator { get; set; } = 1000;
    public DrawingUnit DrawingUnit { get; set; }

    /// <summary>Paper millimetres per drawing unit at the fixed scale: 1 m at 1:1000 is 1 mm.</summary>
    public double FixedScaleMmPerUnit => (DrawingUnit == DrawingUnit.Millimeter ? 1.0 : 1000.0) / ScaleDenominator;
}
