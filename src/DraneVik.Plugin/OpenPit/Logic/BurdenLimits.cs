namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>Khoảng cho phép của khoảng cách chân (burden toé). FrontBand dùng cho CẢ lỗ trước lẫn lỗ hàng trong.</summary>
public sealed record BurdenLimits
{
    /// <summary>W min (m) — vi phạm nếu &lt; W min.</summary>
    public double WMin { get; init; }
    /// <summary>W max (m) — vi phạm nếu &gt; W max.</summary>
    public double WMax { get; init; }
    /// <summary>C min (m) — áp dụng riêng cho lỗ trước.</summary>
    public double CMin { get; init; }
    /// <summary>Dải (m) song song hố: dùng tại chân (→ Wgeo) VÀ tính đi/lên/hạ mặt (→ Wface) cho cả lỗ trước và lỗ trong.</summary>
    public double FrontBand { get; init; } = BurdenMath.DefaultFrontBand;
    /// <summary>Bước nhảy khe visual — tắt: một bảng chỉ tính cho 1 hàng, 2 hàng tính riêng.</summary>
    public double Step { get; init; } = BurdenMath.DefaultStep;
    /// <summary>Chiều dài đất xả bua — khai báo, để dành báo cáo/mặt cắt, KHÔNG dùng trong vòng quét burden.</summary>
    public double Stemming { get; init; } = BurdenMath.DefaultStemming;
}
