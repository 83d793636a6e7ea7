/*
 * Decides a scene role for a drawing layer from its name and from counts of what sits on it, with
 * no AutoCAD calls. Normalize folds a name to lower-case, mark-free, space-separated tokens, and
 * both IsJunk and Guess run the drafting-junk test on that form before any role rule. Guess first
 * takes the role of layers the plugin wrote, then walks ordered name rules interleaved with count
 * tests, so the first rule that matches wins and rule order settles names that fit several roles.
 * Block names on block-heavy layers are normalized the same way to spot trees and poles.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Features.Scene3D.Logic;

/// <summary>Counts per kind for one layer — the stats behind the guess.</summary>
/// <param name="ShortLines">Lines that are only short marks (crosses, dashes), not real edges.</param>
public sealed record LayerCounts(int Points, int OpenLines, int ClosedLines, int Lines3d,
    int Blocks, int ElevationBlocks, int Texts, int ElevationTexts, int Hatches,
    IReadOnlyList<string> TopBlocks,
    int ShortLines = 0)
{
    /// <summary>
    /// Used when Guess gets no counts: every count is zero and TopBlocks is empty, so count rules
    /// fall through and only name rules can fire.
    /// </summary>
    public static LayerCounts Empty { get; } =
        new(0, 0, 0, 0, 0, 0, 0, 0, 0, Array.Empty<string>());

    /// <summary>
    /// Leaves out ElevationBlocks, ElevationTexts and ShortLines; Guess weighs those as shares of
    /// Total or AllLines.
    /// </summary>
    public int Total => Points + OpenLines + ClosedLines + Lines3d + Blocks + Texts + Hatches;
    // Lines are the terrain-break evidence: slope toe, ditch, road edge, fence line…
    public int AllLines => OpenLines + ClosedLines + Lines3d;
}

/// <summary>
/// Guess what a layer holds from its name and the counts of what is on it.
/// Pure (no AutoCAD) — the command counts objects, this decides.
/// </summary>
public static class LayerRoleGuess
{
    public static string DisplayName(SceneRole r) => SceneRoles.Name(r);

    /// <summary>Lower-cased, marks stripped, words separated by single spaces — so every
    /// spelling of the same stem collides into one token.</summary>
    public static string Normalize(string layer)
    {
        // A null name becomes empty, so callers get an empty string back and never null.
        var s = (layer ?? "").Trim();
        if (s.Length == 0) return "";
        // Codepage-encoded VN names — reuse the text logic.
        if (Text.Logic.VnText.LooksTcvn3(s)) s = Text.Logic.VnText.Tcvn3ToUnicode(s, false);
        s = Text.Logic.VnText.StripMarks(s).ToLowerInvariant();
        var sb = new System.Text.StringBuilder(s.Length);
        // Any run of non-letters or non-digits becomes one space, and none is written at the start
        // or end, because a space is added only before a letter once text exists; e.g.
        // "__Taluy-Chan " gives "taluy chan".
        bool gap = false;
        foreach (var c in s)
            if (char.IsLetterOrDigit(c)) { if (gap && sb.Length > 0) sb.Append(' '); sb.Append(c); gap = false; }
            else gap = true;
        return sb.ToString();
    }

    /// <summary>Junk name — never scanned: this plugin's own layers ("ZALDELIA-…"), dimension/drafting
    /// layers, grids, design marks, viewports, the AutoCAD-reserved layers.</summary>
    public static bool IsJunk(string layer)
    {
        // The plugin prefix is tested on the raw trimmed name, before Normalize turns its
        // separator into a space.
        var name = (layer ?? "").Trim();
        // Layers this plugin itself writes.
        if (name.StartsWith("ZALDELIA-", StringComparison.OrdinalIgnoreCase) ||
            name.StartsWith("ZALDELIA_", StringComparison.OrdinalIgnoreCase)) return true;
        string n = Normalize(name);
        // A name made only of punctuation normalizes to empty and counts as junk.
        return n.Length == 0 || IsDraftingJunk(n);
    }

    /// <summary>Enough on its own: dimension layers, frames, grids, design marks, viewports,
    /// line-type-named drafting layers, reserved layers. Ground never carries these.</summary>
    private static bool IsDraftingJunk(string n)
    {
        var tok = n.Split(' ');
        string comp = n.Replace(" ", "");
        // Tok matches whole tokens, TokStarts token prefixes, and Has either the spaced or the
        // space-free form, so "kichthuoc" and "kich thuoc" both hit.
        bool Tok(string t) => Array.IndexOf(tok, t) >= 0;
        bool TokStarts(string t) => tok.Any(x => x.StartsWith(t, StringComparison.Ordinal));
        bool Has(string t) => n.Contains(t) || comp.Contains(t.Replace(" ", ""));

        // comp has its spaces removed, so these exact matches also catch spaced spellings such as
        // "def points".
        if (comp is "0" or "defpoints" or "cot") return true;              // reserved / static layers
        if (TokStarts("dim") || Has("kich thuoc") ||                        // dimension layer / style
            comp.StartsWith("khung", StringComparison.Ordinal) ||           // frame + title block
            Tok("luoi") || comp.StartsWith("luoi", StringComparison.Ordinal) || // a grid
            Has("toa do") || Has("thiet ke") || Tok("tke") || DesignYear.IsMatch(comp) || // design marks ("TK2022")
            Tok("viewport") || Tok("vport")) return true;                   // a viewport frame
        // ...and line-type words of drafting intent ("net manh", "net dut", "duong truc"…).
        return DraftingLine.IsMatch(n);
    }

    public static SceneRole Guess(string layer, LayerCounts? c = null)
    {
        // Without counts the stats are all zero, so the count test for terrain points cannot fire.
        c ??= LayerCounts.Empty;
        // Layers this plugin wrote carry their role in the name.
        if (SceneLayers.RoleOf(layer) is { } built) return built;

        string n = Normalize(layer);
        // Punctuation-only names have nothing to match and are ignored.
        if (n.Length == 0) return SceneRole.Ignore;
        string[] tok = n.Split(' ');
        string comp = n.Replace(" ", "");
        bool Tok(string t) => Array.IndexOf(tok, t) >= 0;
        bool TokStarts(string t) => tok.Any(x => x.StartsWith(t, StringComparison.Ordinal));
        bool Has(string t) => n.Contains(t) || comp.Contains(t.Replace(" ", ""));

        // ---- Not in the model. ----
        if (IsDraftingJunk(n)) return SceneRole.Ignore;

        // ---- Explicit, named roles. ----
        if (comp.StartsWith("dcai", StringComparison.Ordinal) ||
            comp.StartsWith("dcon", StringComparison.Ordinal) ||
            comp.StartsWith("mcai", StringComparison.Ordinal) ||
            comp.StartsWith("mcon", StringComparison.Ordinal) ||
            Has("dong muc") || Tok("dm")) return SceneRole.Contour;

        // Mostly elevation-tagged blocks/texts = terrain points, whatever the name;
        // require a real count before calling the layer terrain.
        int pz = c.ElevationBlocks + c.ElevationTexts;
        // Example: 4 elevation blocks and 2 elevation texts among 12 objects give pz 6, and 12 >=
        // 12 makes it terrain; among 13 it falls through. pz >= 3 keeps one or two tagged items
        // from deciding, Max(1, …) covers an empty layer, and contour names above still win.
        if (pz >= 3 && pz * 2 >= Math.Max(1, c.Total)) return SceneRole.TerrainPoint;

        // Name-only terrain points, reached when the counts did not already decide.
        if (comp is "cd" or "moi" or "cos" or "cote" ||
            comp.StartsWith("docao", StringComparison.Ordinal) ||
            comp.StartsWith("diem", StringComparison.Ordinal) || comp.StartsWith("hcs", StringComparison.Ordinal) ||
            Has("cao do") || Tok("cos") || Tok("cd")) return SceneRole.TerrainPoint;

        // Runs before the Ditch rule, whose "ranh" prefix would otherwise take these names.
        if (Has("ranh gioi") || Tok("rg")) return SceneRole.Boundary;

        if (Has("taluy") || Has("ta luy") || comp.StartsWith("taly", StringComparison.Ordinal) ||
            comp == "tly" || Tok("tly") || Has("chan tang") || Has("mep tang") || Has("bo tang"))
        {
            // All x-marks = a mark layer, not a slope: real toes/edges are drawn connected,
            // so a layer that is almost nothing but dashes is annotation, whatever it is named.
            int lines = c.AllLines;
            // Example: 18 short lines of 20 give 180 >= 180, so Ignore; 17 give 170 and it stays a
            // slope. The lines > 0 check keeps a layer with no lines from reading as all marks.
            if (lines > 0 && c.ShortLines * 10 >= lines * 9) return SceneRole.Ignore;
            // "chan" anywhere in the name makes a toe; every other slope name, including the "mep
            // tang" and "bo tang" forms, is a top.
            return Has("chan") ? SceneRole.SlopeToe : SceneRole.SlopeTop;
        }
        if (comp.StartsWith("ranh", StringComparison.Ordinal) || Has("thoat nuoc") || comp == "ctn" ||
            Tok("ctn") || Tok("muong") || comp.StartsWith("muong", StringComparison.Ordinal)) return SceneRole.Ditch;

        // ---- Poles vs wires. ----
        if (Has("cot dien") || comp.StartsWith("cdien", StringComparison.Ordinal) ||
            Has("chieu sang") || Tok("den") || Has("cot den") || comp == "den") return SceneRole.Pole;
        // Pole names are tested just above, so a name that also fits here is already a pole.
        if (Tok("dien") || Has("day dien") || Has("duong day") || comp == "dien")
        {
            // A wire-named layer with more blocks than lines holds the poles.
            if (c.Blocks <= c.AllLines || c.Blocks <= 0) return SceneRole.PowerLine;
            // Reached only when Blocks is positive and above AllLines, e.g. 6 blocks on 5 lines; 5
            // on 5 stays a power line.
            return SceneRole.Pole;
        }
        if (Has("duong sat") || Has("duong ray") || Tok("ray")) return SceneRole.Rail;
        if (Has("bang tai")) return SceneRole.Conveyor;

        // ---- Terrain & water. ----
        if (comp.Contains("suoi") || TokStarts("song") || Tok("ho") || Has("mat nuoc") || Has("ho nuoc") ||
            Tok("ao") || Has("kenh")) return SceneRole.Water;
        // Checked before the building rule so these name phrases stay labels even though they also
        // fit it.
        if (comp is "nen" || Has("ten nha") || Has("ten cong trinh") || Tok("tenct")) return SceneRole.BuildingLabel;
        if (Tok("nha") || (comp.StartsWith("nha", StringComparison.Ordinal) && !comp.StartsWith("nhan", StringComparison.Ordinal)) ||
            Has("cong trinh") || Has("toa nha"))
        {
            // A layer whose ONLY content is text is the NAME of the place on it, plainly.
            if (c.Texts > 0 && c.AllLines == 0 && c.Hatches == 0 && c.Blocks == 0)
                return SceneRole.BuildingLabel;
            // Any layer with lines, hatches or blocks, or an empty one, is a building.
            return SceneRole.Building;
        }
        // Edge phrases come before the generic road prefix on the next rule, which would otherwise
        // catch them.
        if (Has("le duong") || Has("bao duong") || Has("mep duong") || Has("vai duong") || Has("bo duong"))
            return SceneRole.RoadEdge;
        if (TokStarts("duong") || comp.StartsWith("duong", StringComparison.Ordinal)) return SceneRole.Road;
        if (comp.StartsWith("rao", StringComparison.Ordinal) || Has("hang rao")) return SceneRole.Fence;
        if (TokStarts("tuong") || Tok("ke") || Has("ke da") || comp == "ke") return SceneRole.Wall;

        // ---- Vegetation — where the words say so. ----
        if (Has("cay bui") || Tok("bui") || (Tok("hoa") && !Has("hoa giay")) || Has("bon hoa") ||
            Has("tham co") || Has("co canh")) return SceneRole.Shrub;
        // "cay" is matched anywhere in the compact name; shrub phrases that contain it were
        // already taken above.
        if (comp.Contains("cay") || comp.Contains("tree") || IsTreeWord(tok)) return SceneRole.Tree;

        // ---- Vegetation and poles from the evidence when the words don't say: a layer that is
        //      mostly blocks, whose leading block names match. ----
        if (c.Blocks > 0 && c.Blocks * 2 >= c.Total)
        {
            // Needs blocks to be at least half the total, e.g. 5 of 10; only the first five top
            // block names are read, in order, and the first match decides.
            foreach (var bn in c.TopBlocks.Take(5))
            {
                // Block names are folded like layer names so the same substrings match.
                var bw = Normalize(bn).Replace(" ", "");
                if (bw.Contains("tree") || bw.Contains("cay") || bw.Contains("thong") || bw.Contains("tung")) return SceneRole.Tree;
                if (bw.Contains("cotdien") || bw.StartsWith("cdien", StringComparison.Ordinal) || bw.StartsWith("den", StringComparison.Ordinal)) return SceneRole.Pole;
            }
            // Two or more tokens, the first a short code: a series of tree blocks.
            if (tok.Length >= 2 && tok[0].Length <= 2) return SceneRole.Tree;
        }

        // ---- Annotation that names nothing. ----
        if (Has("ghi chu") || Tok("text") || Tok("chu") || Has("dia danh")) return SceneRole.Label;

        return SceneRole.Ignore;   // an unnameable layer is never in the ground
    }

    /// <summary>Multi-word tree terms ("bachdan", "philao"): substring, compacted; otherwise a
    /// tree word heading the name.</summary>
    private static bool IsTreeWord(string[] tok)
    {
        // Tokens are rejoined without spaces so multi-word tree names match however they were
        // split.
        var comp = string.Concat(tok);
        if (comp.Contains("bachdan") || comp.Contains("philao") || comp.Contains("caudua")) return true;
        // After a short code token any tree word counts; leading the name, only "tung", "thong",
        // "tre" or "truc" does.
        int lead = tok.Length >= 2 && tok[0].Length <= 2 ? 1 : 0;
        string head = tok.ElementAtOrDefault(lead) ?? "";
        // Example: "c1 keo" has lead 1 and head "keo" in TreeWords, so it is a tree; "keo" alone
        // has lead 0 and is rejected, while "thong" alone passes.
        return lead < tok.Length && Array.IndexOf(TreeWords, head) >= 0
               && (lead == 1 || head is "tung" or "thong" or "tre" or "truc");
    }

    /// <summary>"TK2022", "thietke2022" — NOT the words tk/thietke alone.</summary>
    private static readonly System.Text.RegularExpressions.Regex DesignYear =
        new(@"^(tk|thietke|tke)\d{2,4}", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    /// <summary>A line-weight/line-type word in drafting context: "duong"/"net" followed by a word
    /// of drafting intent (bao, co ban, khuat, manh, dut, truc, cat…).</summary>
    private static readonly System.Text.RegularExpressions.Regex DraftingLine = new(
        "^(duong|net)\\s*(bao|co ban|coban|khuat|net dam|net manh|net dut|dam|manh|tam(?! thoi)|truc|giong|gach"
        + "|kich thuoc|dut|lien|chi dan|chi|cat)\\b"
        + "|^net\\s*(dam|manh|dut|khuat|lien|tam|bao)\\b",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// Any listed word counts after a short code token; leading a name, only the four named in
    /// IsTreeWord do.
    /// </summary>
    private static readonly string[] TreeWords =
        {"tung", "thong", "tre", "truc", "keo", "bachdan", "philao", "bang", "xoai", "buoi", "cau", "dua",
         "phuong", "sa", "mit", "nhan", "vai"};
}
