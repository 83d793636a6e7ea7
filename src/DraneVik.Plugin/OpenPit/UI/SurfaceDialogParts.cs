/*
 * The pieces the surface dialog works with: its result (the definition and whether to draw the
 * mesh and contours), one tickable layer row, and the host that lets the dialog pick a boundary
 * polyline in the drawing and count the layers' data inside it.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.OpenPit.UI;

public sealed record SurfaceDialogResult(SurfaceDefinition Definition, bool DrawMesh, bool DrawContours);

/// <summary>One layer row of the surface dialog: its data and whether its points and lines are used.</summary>
public sealed class LayerChoice(LayerDataSummary summary) : INotifyPropertyChanged
{
    private bool _usePoints, _useLines;

    public LayerDataSummary Summary { get; } = summary;
    public string Layer => Summary.Layer;
    /// <summary>Measured points: proxy survey points and plain points.</summary>
    public int Measured => Summary.ProxyPoints + Summary.Points;

    public bool UsePoints { get => _usePoints; set { _usePoints = value; Changed(); } }
    public bool UseLines { get => _useLines; set { _useLines = value; Changed(); } }

    /// <summary>Set once the row is filled in: from then on a tick change is reported.</summary>
    public bool Sync { get; set; }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Changed([CallerMemberName] string? name = null)
    {
        if (Sync) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}

/// <summary>Chọn polyline kín làm vùng dựng bề mặt, và đếm số liệu các layer trong vùng.</summary>
public sealed class SurfaceRegionHost(Document doc)
{
    /// <summary>Handle của polyline kín đã chọn; null khi hủy.</summary>
    public string? Pick()
    {
        var opt = new PromptEntityOptions("\nChọn polyline kín làm vùng dựng bề mặt: ");
        opt.SetRejectMessage("\nChỉ chọn polyline.");
        opt.AddAllowedClass(typeof(Polyline), true);
        opt.AddAllowedClass(typeof(Polyline2d), true);
        opt.AddAllowedClass(typeof(Polyline3d), true);
        PromptEntityResult res = doc.Editor.GetEntity(opt);
        if (res.Status != PromptStatus.OK) return null;
        using Transaction tr = doc.Database.TransactionManager.StartTransaction();
        var curve = (Curve)tr.GetObject(res.ObjectId, OpenMode.ForRead);
        tr.Commit();
        if (!curve.Closed) throw new UserException("Polyline đã chọn không kín.");
        return res.ObjectId.Handle.ToString();
    }

    /// <summary>Số liệu các layer trong vùng (handle rỗng = cả bản vẽ).</summary>
    public List<LayerDataSummary> Summarize(string? boundaryHandle) =>
        PointCollector.Summarize(doc.Database, string.IsNullOrEmpty(boundaryHandle) ? null : boundaryHandle);
}
