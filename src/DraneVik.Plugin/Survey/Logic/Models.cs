/*
 * Holds one surveyed point as a JSON-serializable record, plus the result of comparing a surveyed
 * distance with a taped one. TapeCheck takes all four numbers from the caller and only derives the
 * verdict, the relative error and the display text.
 */
using System;
using System.Text.Json.Serialization;

namespace DraneVik.Plugin.Features.Survey.Logic
{
    /// <summary>One surveyed point: date, N/E in metres, height (null when not measured), vertex index and note.</summary>
    public sealed record FaceSurvey
    {
        public DateTime Date { get; init; }
        public double N { get; init; }
        public double E { get; init; }
        public double? H { get; init; }
        public int Vi { get; init; }
        public string Note { get; init; } = "";

        /// <summary>Distance measured with a tape; null when not taped.</summary>
        public double? TapeMeters { get; init; }

        /// <summary>
        /// Derived from N and E and ignored by the serializer, so it is neither written to nor read
        /// from JSON.
        /// </summary>
        [JsonIgnore] public NE Pos => new(N, E);
    }

    /// <summary>§8.2.2, 8.2.3: surveyed against taped distance — the two must agree within Limit (1:200).</summary>
    public sealed record TapeCheck(double Survey, double Tape, double Diff, double Limit)
    {
        public const double Ratio = 200;
        public const string Clause = "TCVN 10673:2015 8.2.2, 8.2.3";

        /// <summary>
        /// Limit comes from the caller, and Ratio only feeds the text; a Diff exactly equal to
        /// Limit still passes.
        /// </summary>
        public bool Pass => Math.Abs(Diff) <= Limit;
        /// <summary>
        /// Survey 20.00 m and Tape 20.08 m with Diff 0.08 give 20.08 / 0.08 = 251, shown as 1/251.
        /// A Diff under 1e-9 gives infinity, and the text then drops the ratio.
        /// </summary>
        public double RelT => Math.Abs(Diff) > 1e-9 ? Math.Max(Survey, Tape) / Math.Abs(Diff) : double.PositiveInfinity;

        /// <summary>
        /// Diff is in metres and shown in whole centimetres, so 0.08 prints as 8; the closing
        /// verdict word follows Pass.
        /// </summary>
        public string Text => $"đo toạ độ {Survey:0.00} m · thước / laze {Tape:0.00} m · chênh {Diff * 100:0} cm" +
                              (double.IsInfinity(RelT) ? "" : $" (1/{RelT:0})") +
                              $" — {(Pass ? "Đạt" : "Không đạt")} 1:{Ratio:0}";
    }
}
