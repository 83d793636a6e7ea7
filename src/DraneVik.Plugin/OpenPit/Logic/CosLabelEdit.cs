/*
 * Reconciles a block's CAODO text, its displayed whole and fraction labels, and its elevation,
 * returning which of them should drive the others and the resulting value. Decide compares the
 * parsed CAODO with Z, then the labels with what CosLabel.Split would print for Z, and uses
 * TryParseDisplayed to recover a number from edited labels. Only when attributes were edited and Z
 * was not does an attribute win. Every other path either leaves the block alone or rewrites the
 * labels from Z.
 */
using System;
using System.Globalization;
using System.Linq;

namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>
/// Pure decisions for editing a CoorZ label. The CAODO attribute (data) and the displayed
/// value and fraction (labels) must end up agreeing, and the engineer may have edited either
/// side. These methods only CLASSIFY a disagreement and turn it into a value; they never touch
/// AutoCAD, so the awkward rules — sign recovery, fraction-only edits, drift detection — can
/// be tested without a live dialog.
/// </summary>
public static class CosLabelEdit
{
    /// <summary>A difference below this is rounding noise, not an edit. Matches <see cref="CosImportDedupe.ZTol"/>.</summary>
    public const double Tolerance = 5e-4;

    /// <summary>
    /// Parses the displayed value and its fraction pair back to one elevation, handling the
    /// negative values the pair loses: "-0" + ".50" would lose the sign entirely if the whole
    /// part were parsed as a number (-0 is 0 in plain arithmetic).
    /// </summary>
    public static bool TryParseDisplayed(string? whole, string? fraction, out double value)
    {
        // value is 0 whenever the method returns false.
        value = 0;
        string w = (whole ?? "").Trim(), f = (fraction ?? "").Trim();
        // A blank whole part fails even when a fraction is present.
        if (w.Length == 0) return false;

        // A decimal point means the whole elevation was typed into the first field;
        // parse it as one number.
        if (w.IndexOf('.') >= 0 || w.IndexOf(',') >= 0)
            return ElevationText.TryParse(w, out value);

        // The sign is read from the text, not the number, so "-0" with "50" gives -0.5.
        bool negative = w.StartsWith("-", StringComparison.Ordinal);
        // What remains must be plain digits; letters or an inner sign fail.
        string digits = w.TrimStart('-', '+').Trim();
        if (digits.Length == 0 || !digits.All(char.IsDigit)) return false;
        // An empty fraction means the whole part is taken alone.
        if (f.Length > 0 && !f.All(char.IsDigit)) return false;

        // The pieces are joined as text and parsed with the invariant culture, so '.' is the
        // separator on any system locale.
        if (!double.TryParse(digits + (f.Length > 0 ? "." + f : ""),
                NumberStyles.Float, CultureInfo.InvariantCulture, out double magnitude))
            return false;
        value = negative ? -magnitude : magnitude;
        return true;
    }

    /// <summary>
    /// Decides how to synchronize one block. <paramref name="attrsEdited"/> says whether the
    /// attributes were edited; <paramref name="zChanged"/> says whether the elevation changed.
    /// </summary>
    public static CosSyncAction Decide(string caodo, string whole, string fraction,
        double z, int decimals, bool attrsEdited, bool zChanged, out double target)
    {
        // target stays at Z unless a branch replaces it.
        target = z;
        bool validCaodo = ElevationText.TryParse(caodo, out double caodoZ);

        // Either side may carry the edit, but only one is honoured: the labels are
        // re-derived from one number.
        if (attrsEdited && !zChanged)
        {
            // Example: CAODO 1281.00 with Z 1280.45 differs by 0.55, so CAODO wins with target
            // 1281.
            if (validCaodo && Math.Abs(caodoZ - z) > Tolerance)
            {
                target = caodoZ;
                return CosSyncAction.FromCaodo;
            }

            // The CAODO attribute agrees with Z, but the displayed label text does not.
            (string vText, string fText) = CosLabel.Split(z, decimals);
            if (!string.Equals((whole ?? "").Trim(), vText, StringComparison.Ordinal)
                || !string.Equals((fraction ?? "").Trim(), fText, StringComparison.Ordinal))
            {
                // Labels that cannot be parsed are rewritten from Z.
                if (TryParseDisplayed(whole, fraction, out double d))
                {
                    (string dv, string df) = CosLabel.Split(d, decimals);
                    // Re-splitting the parsed labels separates real edits from formatting: "1280"
                    // with "450" at two decimals parses to 1280.45 and splits back to ("1280",
                    // "45"). That matches Z's labels, so they are only rewritten.
                    if (dv != vText || df != fText)
                    {
                        // The value is rounded to three decimals, the precision CosLabel.Full
                        // shows.
                        target = Math.Round(d, 3, MidpointRounding.AwayFromZero);
                        return CosSyncAction.FromDisplayed;
                    }
                }
                return CosSyncAction.RewriteLabels;
            }
        }

        // Reached when attributes were not the only edit, or when the labels already matched. The
        // block is left alone only if CAODO parses and agrees with Z.
        if (validCaodo && !(Math.Abs(caodoZ - z) > Tolerance)) return CosSyncAction.None;
        return CosSyncAction.RewriteLabels;
    }
}
