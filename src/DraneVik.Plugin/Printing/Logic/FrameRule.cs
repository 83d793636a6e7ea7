/*
 * One rule for finding sheet frames: block names, polyline layers or the size of a sample frame.
 * Rules live in the printing settings and are edited in the profile window, which watches them.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DraneVik.Plugin.Features.Printing.Logic;

/// <summary>Quy tắc nhận khung: theo tên block, theo layer polyline, hoặc theo kích thước khung mẫu.</summary>
public sealed class FrameRule : INotifyPropertyChanged
{
    /// <summary>Sai lệch cho phép khi so kích thước với khung mẫu (1%).</summary>
    public const double SizeTolerance = 0.01;

    private bool _enabled = true;
    private bool _anyLength;

    public FrameRuleKind Kind { get; set; }
    /// <summary>Mẫu tên block hoặc layer (có thể nhiều mẫu, tách bởi ; hoặc ,).</summary>
    public string Pattern { get; set; } = "";
    /// <summary>Kích thước khung mẫu, đơn vị bản vẽ.</summary>
    public double Width { get; set; }
    public double Height { get; set; }

    public bool Enabled
    {
        get => _enabled;
        set { _enabled = value; OnChanged(); }
    }

    /// <summary>Chỉ so chiều cao (cạnh ngắn): khung dài tùy ý.</summary>
    public bool AnyLength
    {
        get => _anyLength;
        set { _anyLength = value; OnChanged(); }
    }

    public static FrameRule ForBlock(string pattern) => new() { Kind = FrameRuleKind.Block, Pattern = pattern };

    public static FrameRule ForLayer(string layer) => new() { Kind = FrameRuleKind.Layer, Pattern = layer };

    public static FrameRule Sample(double width, double height, bool anyLength) =>
        new() { Kind = FrameRuleKind.SampleSize, Width = width, Height = height, AnyLength = anyLength };

    /// <summary>
    /// Cùng kích thước với khung mẫu, quay 90° cũng được: cạnh ngắn (và cạnh dài, trừ khi
    /// <see cref="AnyLength"/>) lệch không quá <see cref="SizeTolerance"/>.
    /// </summary>
    public bool MatchesSize(double width, double height)
    {
        if (Kind != FrameRuleKind.SampleSize || Width <= 0 || Height <= 0) return false;
        static bool Near(double a, double b) => Math.Abs(a - b) <= SizeTolerance * b;
        double shortSide = Math.Min(width, height), longSide = Math.Max(width, height);
        double sampleShort = Math.Min(Width, Height), sampleLong = Math.Max(Width, Height);
        return Near(shortSide, sampleShort) && (AnyLength || Near(longSide, sampleLong));
    }

    public override string ToString() => Kind switch
    {
        FrameRuleKind.Block => "Block: " + Pattern,
        FrameRuleKind.Layer => "Layer: " + Pattern,
        FrameRuleKind.SampleSize => AnyLength
            ? $"Khung mẫu cao {Math.Min(Width, Height):0.##} (dài tùy ý)"
            : $"Khung mẫu {Width:0.##} × {Height:0.##}",
        _ => "Bố cục mẫu: " + Pattern,
    };

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnChanged([CallerMemberName] string? name = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
