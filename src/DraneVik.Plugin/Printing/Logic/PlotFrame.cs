using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DraneVik.Plugin.Features.Printing.Logic;

/// <summary>
/// A sheet frame found in a drawing: where it came from, its name, its bounds, the paper size
/// matched to it, the layout it lies in, the block attributes it carries, its draw order and its
/// skew. Number is its place in the print order; the sheet list shows and ticks it.
/// </summary>
public sealed class PlotFrame : INotifyPropertyChanged
{
    public PlotFrame(FrameSource source, string name, Rect2 bounds, PaperMatch match, string layoutName,
        IReadOnlyDictionary<string, string>? attributes = null, long drawOrder = 0, double skewDegrees = 0)
    {
        Source = source;
        Name = name;
        Bounds = bounds;
        Match = match;
        LayoutName = layoutName;
        Attributes = attributes ?? new Dictionary<string, string>();
        DrawOrder = drawOrder;
        SkewDegrees = skewDegrees;
    }

    public FrameSource Source { get; }
    public string Name { get; }
    public Rect2 Bounds { get; }
    public PaperMatch Match { get; }
    public string LayoutName { get; }
    public IReadOnlyDictionary<string, string> Attributes { get; }
    public long DrawOrder { get; }
    public double SkewDegrees { get; }
    private int _number;
    private bool _isSelected = true;
    private string _pageText = "";

    public int Number { get => _number; set { _number = value; OnChanged(); } }
    public bool IsSelected { get => _isSelected; set { _isSelected = value; OnChanged(); } }
    /// <summary>The page the current profile gives this frame, as the sheet list shows it.</summary>
    public string PageText { get => _pageText; set { _pageText = value; OnChanged(); } }

    /// <summary>"Model" for model space, else the layout's name.</summary>
    public string SpaceName => string.IsNullOrEmpty(LayoutName) ? "Model" : LayoutName;
    /// <summary>A block frame turned off the quarter turns: it prints by its bounding box.</summary>
    public bool IsSkewed => !BlockFrameMath.IsQuarterTurn(SkewDegrees * Math.PI / 180);
    public string? Warning => IsSkewed
        ? $"Khung \"{Name}\" ({SpaceName}) xoay {SkewDegrees:0.##}° — in theo hình bao, cần kiểm tra khổ."
        : null;
    public string SourceText => Source switch
    {
        FrameSource.Layout => "Layout",
        FrameSource.Block => "Block",
        FrameSource.Polyline => "Polyline",
        _ => "Chọn tay",
    };
    public string SizeText => $"{Bounds.Width:0.##} × {Bounds.Height:0.##}";

    public PaperSize Paper => Match.Size;
    public bool PaperUncertain => Match.Uncertain;
    public bool IsLandscape => Bounds.Width >= Bounds.Height;
    /// <summary>The whole paper-space layout is the frame.</summary>
    public bool IsWholeLayout => Source == FrameSource.Layout;

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnChanged([CallerMemberName] string? name = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
