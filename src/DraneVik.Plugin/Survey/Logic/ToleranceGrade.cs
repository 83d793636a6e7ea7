/*
 * Holds immutable tolerance grades whose nullable coefficients decide which limit formula applies:
 * a null coefficient means that form is absent for the grade. Angle limits come from FBetaFactor,
 * which prefers the published K and otherwise uses 2·m_β when the practice flag is set. Height
 * limits come from FhLimitMm, and FhFormula builds the matching readable text in the same order of
 * preference. ToleranceCheck holds one finished row and turns its nullable result into verdict
 * text.
 */
using System;

namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>
/// One accuracy grade of a traverse or leveling line, with its angle,
/// closure, side and height tolerances and the clause they come from.
/// Limits that are practice rather than a published clause are flagged,
/// and a grade may be marked provisional.
/// </summary>
public sealed record ToleranceGrade
{
    public string Key { get; init; } = "";
    public string Name { get; init; } = "";
    /// <summary>Leveling rather than traverse.</summary>
    public bool Height { get; init; }

    /// <summary>Mean angle error m_β per station.</summary>
    public double? MBeta { get; init; }
    /// <summary>Coefficient K with f_β = K·√n; null when unpublished.</summary>
    public double? FBetaK { get; init; }
    /// <summary>
    /// f_β = 2·m_β·√n is PROPOSED PRACTICE when <see cref="FBetaK"/> is
    /// null.
    /// </summary>
    public bool FBetaPractice { get; init; }

    /// <summary>Relative closure tolerance T at the minimum requirement, 1/T.</summary>
    public double? RelClosureT { get; init; }
    /// <summary>Closed-loop relative closure tolerance, 1/T.</summary>
    public double? RelClosureClosedT { get; init; }
    /// <summary>The relative closure limit is practice rather than a published clause.</summary>
    public bool RelClosurePractice { get; init; }

    /// <summary>Side relative tolerance threshold (1 : SideRelT).</summary>
    public double? SideRelT { get; init; }
    public bool PredictClosure { get; init; }

    public double? MinSide { get; init; }
    public double? MaxSide { get; init; }
    public int? MaxSides { get; init; }
    public double? MaxLengthKm { get; init; }

    /// <summary>Max point error.</summary>
    public double? MaxPointError { get; init; }
    /// <summary>Relative tolerance per side (1/K) in the distance condition.</summary>
    public double? RelSideT { get; init; }
    /// <summary>f_h = A·√[L] mm.</summary>
    public double? FhPerSqrtKm { get; init; }
    /// <summary>f_h = A·√n mm.</summary>
    public double? FhPerSqrtN { get; init; }
    /// <summary>L unit in km for the √[L] form (0.1 if L in 100 m units).</summary>
    public double? FhUnitKm { get; init; }
    /// <summary>Trigonometric leveling: f_h = A·[l]/√n cm, [l] in m.</summary>
    public double? FhTrigCmPerM { get; init; }

    public string Clause { get; init; } = "";
    public string Practice { get; init; } = "";
    public bool Provisional { get; init; }
    public string Note { get; init; } = "";

    /// <summary>
    /// The effective "A" in f_β = A·√n: <see cref="FBetaK"/> when published,
    /// else 2·MBeta when <see cref="FBetaPractice"/> is set.
    /// </summary>
    public double? FBetaFactor => FBetaK
        ?? (FBetaPractice && MBeta is {} m ? 2 * m : null);

    /// <summary>f_β limit for n stations (n taken as at least 1).</summary>
    public double? FBetaLimit(int n) =>
        FBetaFactor is {} a ? a * Math.Sqrt(Math.Max(n, 1)) : null;

    /// <summary>
    /// Gives the practice label only when no published K exists and the practice flag is set;
    /// otherwise it returns Clause as it stands, even if that is empty.
    /// </summary>
    public string FBetaSource => FBetaK is null && FBetaPractice
        ? PracticeLabel("f_β = 2·m_β·√n")
        : Clause;

    /// <summary>
    /// The bracketed Practice text is appended only when it is non-empty, so a grade with no
    /// Practice gives just the prefix and the formula.
    /// </summary>
    public string PracticeLabel(string what) =>
        "Thông lệ: " + what + (Practice.Length > 0 ? " (" + Practice + ")" : "");

    /// <summary>
    /// Permitted height misclosure in mm. The trigonometric formula applies
    /// when the line length and segment count are known; otherwise the √n
    /// form by stations or the √L form by length is used.
    /// </summary>
    public double? FhLimitMm(double lengthKm, int stations, HeightWeight w,
        int segments = 0)
    {
        // Converts units: lengthKm·1000 gives [l] in metres, and ×10 turns centimetres into
        // millimetres. For example, a = 0.04, 2 km and 4 segments give 10·0.04·2000/√4 = 400 mm.
        // Zero length or zero segments skips this form.
        if (FhTrigCmPerM is {} a && lengthKm > 0 && segments > 0)
            return 10 * a * lengthKm * 1000 / Math.Sqrt(segments);
        // The √n-by-stations form wins over √L only when station weighting is requested; the
        // station count is clamped to 1.
        if (w == HeightWeight.Stations && FhPerSqrtN is {} bn)
            return bn * Math.Sqrt(Math.Max(stations, 1));
        if (FhPerSqrtKm is {} bk)
        {
            // The unit falls back to 1 km when it is missing or not positive, and the length is
            // clamped above zero. For example, A = 20 with a 0.1 km unit and 0.4 km gives 20·√4 =
            // 40 mm.
            double unit = FhUnitKm is {} u && u > 0 ? u : 1, km = Math.Max(lengthKm, 1e-6);
            return bk * Math.Sqrt(km / unit);
        }
        // Falls back to √n even under length weighting when no √L coefficient exists, and gives
        // null for a grade with no height coefficients.
        return FhPerSqrtN is {} ch ? ch * Math.Sqrt(Math.Max(stations, 1)) : null;
    }

    /// <summary>
    /// Uses the same preference order as FhLimitMm, but picks the trigonometric text whenever that
    /// coefficient is set, without checking length or segment count.
    /// </summary>
    public string FhFormula(HeightWeight w)
    {
        if (FhTrigCmPerM is {} a) return ToleranceTable.Fmt(a, 2) + "·[l]/√n cm";
        if (w == HeightWeight.Stations && FhPerSqrtN is {} bn)
            return ToleranceTable.Fmt(bn, 0) + "√n mm";
        if (FhPerSqrtKm is {} bk)
        {
            // The unit note appears only when the unit differs from 1 km, and shows it in metres,
            // so 0.1 becomes 100 m.
            string u = FhUnitKm is {} un && un > 0 && Math.Abs(un - 1) > 1e-9
                ? " (L đơn vị " + ToleranceTable.Fmt(un * 1000, 0) + " m)" : "";
            return ToleranceTable.Fmt(bk, 0) + "√L mm" + u;
        }
        // Returns an empty string when the grade has no height coefficient.
        return FhPerSqrtN is {} ch ? ToleranceTable.Fmt(ch, 0) + "√n mm" : "";
    }
}

/// <summary>
/// One verdict row:
/// "item ... | value-with-unit ... | limit ... | Đạt | Không đạt".
/// </summary>
public sealed record ToleranceCheck(
    string Item, string Value, string Limit, bool? Pass,
    string Clause = "", bool Provisional = false)
{
    /// <summary>
    /// A null Pass means the item was not judged, and shows as a dash.
    /// </summary>
    public string Verdict => Pass is { } v ? (v ? "Đạt" : "Không đạt") : "—";
}
