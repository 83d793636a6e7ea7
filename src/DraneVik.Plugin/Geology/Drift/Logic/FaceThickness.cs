namespace DraneVik.Plugin.Features.Geology.Drift.Logic;

/// <summary>How layer thickness is measured on a face; the order follows the dialog list.</summary>
public enum FaceThickness
{
    /// <summary>Vertically, at the face centre.</summary>
    Vertical,
    /// <summary>True thickness, square to the bedding.</summary>
    Normal,
}
