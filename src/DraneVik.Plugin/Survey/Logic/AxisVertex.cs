/*
 * Defines immutable survey data records: centre-line vertices with north, east and optional
 * height; direction readings taken at a station; the result of projecting a point onto the centre
 * line; marks along it; and check-table rows. Properties are init-only or positional, so each
 * value is fixed when the record is created, and records compare by value. AxisVertex derives its
 * position from its coordinates and leaves that position out of JSON. DirectionCheck turns its
 * nullable pass flag into display text.
 */
using System;
using System.Text.Json.Serialization;

namespace DraneVik.Plugin.Features.Survey.Logic
{
    /// <summary>
    /// Một đỉnh trục tim (N, E, H).
    /// </summary>
    public sealed record AxisVertex
    {
        /// <summary>
        /// N and E are the vertex's plane coordinates. Pos builds a new NE from them on every read,
        /// so the position always matches the current values.
        /// </summary>
        public double N { get; init; }
        public double E { get; init; }

        /// <summary>null = không rõ cao trình.</summary>
        public double? H { get; init; }

        /// <summary>
        /// JsonIgnore keeps the derived Pos out of JSON reading and writing. Only N, E and H are
        /// stored, and Pos is rebuilt from N and E.
        /// </summary>
        [JsonIgnore]
        public NE Pos => new(N, E);
    }

    /// <summary>
    /// Một bản ghi số đo hướng tại trạm đặt máy.
    /// </summary>
    public sealed record DirectionRecord
    {
        /// <summary>Ngày đo.</summary>
        public DateTime Date { get; init; }

        /// <summary>Loại máy/phương pháp đo.</summary>
        public DirectionMethod Method { get; init; }

        /// <summary>Tên trạm đặt máy.</summary>
        public string Station { get; init; } = "";

        /// <summary>Tên mốc ngắm.</summary>
        public string? Backsight { get; init; } = "";

        /// <summary>Góc ngang trạm. null = chưa nhập.</summary>
        public double? BetaA { get; init; }

        /// <summary>Góc ngang điểm đo.</summary>
        public double BetaL { get; init; }

        /// <summary>Khoảng ngang.</summary>
        public double DistAL { get; init; }

        /// <summary>Góc đứng điểm đo.</summary>
        public double Alpha0 { get; init; }

        /// <summary>Chiều dài mặt trục tại L.</summary>
        public double ChainageL { get; init; }

        /// <summary>Chiều dài mặt trục tại mặt đường.</summary>
        public double? ChainageFace { get; init; }

        /// <summary>Số điểm tim đường tại L.</summary>
        public string Points { get; init; } = "";

        /// <summary>Ghi chú.</summary>
        public string Note { get; init; } = "";
    }

    /// <summary>
    /// Kết quả chiếu một điểm lên trục tim.
    /// </summary>
    /// <param name="S">Vị trí dọc trục.</param>
    /// <param name="Offset">Khoảng cách ngang tới tim (có dấu).</param>
    /// <param name="Segment">Chỉ số đoạn thẳng trên trục chứa chân chiếu (0-based).</param>
    /// <param name="Foot">Chân chiếu trên trục.</param>
    /// <param name="Azimuth">Phương vị đoạn chứa chân chiếu.</param>
    /// <param name="Inside">True khi chân chiếu nằm trong phạm vi trục.</param>
    public sealed record AxisProjection(double S, double Offset, int Segment, NE Foot,
                                        double Azimuth, bool Inside);

    /// <summary>
    /// Một điểm mốc dọc trục tim tại vị trí <paramref name="S"/>.
    /// </summary>
    public sealed record AxisMark(string Name, double S, NE Pos, double? FloorH, double FromL, double? MarkH = null);

    /// <summary>Một hàng của bảng kiểm phương.</summary>
    public sealed record DirectionCheck(string Item, string Value, string Limit, bool? Pass, string Clause)
    {
        /// <summary>
        /// The `{ } p` pattern matches only when Pass has a value and binds it to p. True gives
        /// "Đạt" and false gives "Không đạt". A null Pass skips both branches and shows "—", which
        /// keeps an unchecked row apart from a failed one.
        /// </summary>
        public string Verdict => Pass is { } p ? p ? "Đạt" : "Không đạt" : "—";
    }
}
