using System.Text.Json.Serialization;
using DraneVik.Plugin.Features.Tables.Logic;

namespace DraneVik.Plugin.Features.Printing.Logic;

/// <summary>The paper and scale settings of a print profile, with its device, pens and output files.</summary>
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
    [JsonIgnore]
    public double FixedScaleMmPerUnit => (DrawingUnit == DrawingUnit.Millimeter ? 1.0 : 1000.0) / ScaleDenominator;

    /// <summary>Plot device (.pc3); empty means the paper printer chosen on this machine.</summary>
    public string Device { get; set; } = "DWG To PDF.pc3";
    public string StyleSheet { get; set; } = "monochrome.ctb";
    public bool PlotLineweights { get; set; } = true;
    public bool ScaleLineweights { get; set; }
    public bool PlotTransparency { get; set; }
    public bool Center { get; set; } = true;
    public int Copies { get; set; } = 1;
    public string FileNameTemplate { get; set; } = FileNameBuilder.DefaultSheetTemplate;
    public bool MergePdf { get; set; }
    /// <summary>Only the merged PDF is kept, not the single sheets.</summary>
    public bool KeepMergedOnly { get; set; }
    public string MergedFileTemplate { get; set; } = FileNameBuilder.DefaultMergedTemplate;
    /// <summary>Empty means a folder next to the drawing.</summary>
    public string OutputFolder { get; set; } = "";
    public bool OpenAfterPlot { get; set; } = true;
    public string PdfAuthor { get; set; } = "ZALDELIA CAD";
    public bool PdfShxComments { get; set; }

    /// <summary>A template profile (built in or from the shared folder): saved only under a new name.</summary>
    [JsonIgnore]
    public bool IsReadOnly { get; set; }

    [JsonIgnore]
    public string DisplayName => IsReadOnly ? Name + " (mẫu)" : Name;

    /// <summary>A copy that is no template, so it can be edited and saved.</summary>
    public PrintProfile Clone()
    {
        var copy = (PrintProfile)MemberwiseClone();
        copy.IsReadOnly = false;
        return copy;
    }
}
