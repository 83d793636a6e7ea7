/*
 * Plain mutable classes hold the user-entered cells of the input tables as strings, so parsing and
 * validation must happen wherever the rows are read. Positional records hold finished results,
 * also all strings, so numbers reach them already formatted. Every input property starts non-null,
 * as an empty string unless a default is given.
 */
namespace DraneVik.Plugin.Features.Survey.UI
{
    /// <summary>Bảng đỉnh lưới khống chế (tên đỉnh, toạ độ X/Y, độ cao H).</summary>
    public sealed class PtRow
    {
        public string Name { get; set; } = "";
        public string X { get; set; } = "";
        public string Y { get; set; } = "";
        public string H { get; set; } = "";
    }
    public sealed class AngRow
    {
        /// <summary>
        /// Off starts false on every new row; the same holds for each input class below that has
        /// it.
        /// </summary>
        public bool Off { get; set; }
        public string Back { get; set; } = "";
        public string At { get; set; } = "";
        public string Fore { get; set; } = "";
        public string Value { get; set; } = "";
    }
    public sealed class DistRow
    {
        public bool Off { get; set; }
        public string From { get; set; } = "";
        public string To { get; set; } = "";
        public string Value { get; set; } = "";
    }
    public sealed class AzRow
    {
        public bool Off { get; set; }
        public string From { get; set; } = "";
        public string To { get; set; } = "";
        public string Value { get; set; } = "";
        /// <summary>
        /// Kind defaults to the text "Lưới" rather than an empty string, so a new azimuth row
        /// already carries that value.
        /// </summary>
        public string Kind { get; set; } = "Lưới";
    }
    public sealed class SlopeRow
    {
        public bool Off { get; set; }
        public string From { get; set; } = "";
        public string To { get; set; } = "";
        public string SD { get; set; } = "";
        public string Z { get; set; } = "";
        public string HI { get; set; } = "";
        public string HT { get; set; } = "";
    }
    public sealed class DirRow
    {
        public bool Off { get; set; }
        public string At { get; set; } = "";
        /// <summary>
        /// Set starts as the text "1", so a new direction row already has a set number before the
        /// user types one.
        /// </summary>
        public string Set { get; set; } = "1";
        public string To { get; set; } = "";
        public string Value { get; set; } = "";
    }
    public sealed class HRow
    {
        public bool Off { get; set; }
        public string From { get; set; } = "";
        public string To { get; set; } = "";
        public string Dh { get; set; } = "";
        public string Len { get; set; } = "";
    }
    public sealed class SeqRow
    {
        public string Name { get; set; } = "";
        public string Angle { get; set; } = "";
        public string Dist { get; set; } = "";
    }
    /// <summary>
    /// Records compare by value across all fields and cannot be changed after construction, so
    /// updating a result means creating a new row.
    /// </summary>
    public sealed record ResRow(string Name, string X, string Y, string H,
        string MX, string MY, string MP, string Ell, string Note);

    public sealed record ObsRow(string Kind, string Label, string Measured,
        string V, string Adjusted, string W, string Sigma, string Mdb, string Ext, string Note);
    public sealed record CheckRow(string Item, string Value, string Limit, string Verdict, string Clause);
}
