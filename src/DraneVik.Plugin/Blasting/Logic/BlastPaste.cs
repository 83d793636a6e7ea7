/*
 * Turns clipboard text copied from a spreadsheet into hole records and merges them into a
 * BlastSite. Parse splits the text into lines and cells and decides whether the first line is a
 * header by passing each cell through Plain and Header. It then feeds every cell to TrySet, which
 * reads numbers with Num, and returns the holes, the columns the paste actually supplied and any
 * per-cell errors. Merge updates holes whose names already exist, copying only those supplied
 * columns with Copy. It adds the rest and names unnamed ones with NextName, and Title gives the
 * column labels used in error messages.
 */
namespace DraneVik.Plugin.Features.Blasting.Logic;

/// <summary>
/// Dán bảng khoan vào bãi nổ — bảng Excel hoặc Google Sheet.
///
/// Người ta không gõ tên lỗ vào AutoCAD nhiều hơn mười cái. Số cả bãi nằm trong bảng khoan
/// đo ở hiện trường; chép sang rồi nhập từng cái là việc không làm. Copy từ Excel hay
/// Google Sheet ra clipboard (tab + xuống dòng), rồi dán thẳng vào bảng này: mỗi ô một
/// chỗ của bảng, không cần chắc dòng tiêu đề đúng thứ tự.
///
/// Dòng tiêu đề nhận theo từ khoá, bỏ dấu và khoảng trắng thừa trước. Không nhận ra thì
/// xếp theo thứ tự mặc định Tên, X, Y, Z, D, L tk, L tt, H, W, a, b, f, Nước, Ghi chú.
/// </summary>
public static class BlastPaste
{
    /// <summary>Thứ tự mặc định khi dán không có dòng tiêu đề.</summary>
    public static readonly HoleField[] DefaultOrder =
    {
        HoleField.Name, HoleField.N, HoleField.E, HoleField.Z, HoleField.D,
        HoleField.DepthDesign, HoleField.DepthActual, HoleField.H, HoleField.W, HoleField.A, HoleField.B, HoleField.F, HoleField.Water, HoleField.Note
    };

    /// <summary>Tóm tắt một lần dán.</summary>
    public sealed record PasteResult(
        IReadOnlyList<BlastHoleRec> Holes,
        IReadOnlyList<HoleField> Fields,
        IReadOnlyList<string> Errors,
        bool HasHeader);

    // =========================================================================
    //  Đọc
    // =========================================================================

    public static PasteResult Parse(string text)
    {
        // Windows and old Mac line ends become \n before splitting, and whitespace-only lines are
        // dropped, so index i counts non-blank lines only and the row number in error messages is
        // i + 1 of this filtered list.
        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n')
            .Where(l => l.Trim().Length > 0).ToList();
        var holes = new List<BlastHoleRec>();
        var errors = new List<string>();
        // Empty or all-blank input returns one error and no fields, so Merge then adds and updates
        // nothing.
        if (lines.Count == 0) return new PasteResult(holes, new List<HoleField>(), new List<string> { "Không có dữ liệu." }, false);

        // Dòng đầu là tiêu đề khi nhận ra ít nhất hai ô và không ô nào là số.
        var first = Split(lines[0]);
        // Header yields null for any cell it cannot place, and those nulls keep their column
        // position so later rows stay aligned.
        var headers = first.Select(Header).ToList();
        // A data row can contain a text cell that happens to match a keyword, so the
        // no-numeric-cell test keeps such rows from being taken as a header; "Tên lỗ | X | Y" has
        // three recognised cells and no numbers, so it is one.
        var hasHeader = headers.Count(h => h != null) >= 2
                        && first.Count(c => Num(c, out _)) == 0;
        var startAt = hasHeader ? 1 : 0;
        // Without a header, columns are read in DefaultOrder; with one, an unrecognised header
        // cell leaves its whole column unread.
        var fields = hasHeader
            ? headers
            : DefaultOrder.Select(f => (HoleField?)f).ToList();

        for (var i = startAt; i < lines.Count; i++)
        {
            var cells = Split(lines[i]);
            var rec = new BlastHoleRec();
            var any = false;
            // Cells beyond the known columns are ignored, and a short row leaves its missing
            // fields at their defaults.
            for (var c = 0; c < cells.Count && c < fields.Count; c++)
            {
                var field = fields[c];
                // Blank cells never reach TrySet, so they leave the record's default (empty
                // string, 0 or null) instead of raising an error.
                if (!field.HasValue || cells[c].Trim().Length == 0) continue;
                // A failed cell adds an error but does not drop the row.
                if (!TrySet(rec, field.Value, cells[c], out var err))
                    errors.Add($"Dòng {i + 1}, cột {c + 1} ({Title(field.Value)}): {err}");
                else any = true;
            }
            // A row is kept if at least one cell was set; a row whose cells were all blank or all
            // invalid is dropped.
            if (any) holes.Add(rec);
        }
        // Lists the columns the paste supplied: fields cut to the widest row, with unread columns
        // and duplicates removed. With no header and a widest row of 3 cells, the 14-entry
        // DefaultOrder gives Name, N, E, and Merge copies exactly these columns into existing
        // holes.
        var used = fields.Take(lines.Select(l => Split(l).Count).DefaultIfEmpty(0).Max()).Where(f => f.HasValue)
            .Select(f => f!.Value).Distinct().ToList();
        return new PasteResult(holes, used, errors, hasHeader);
    }

    /// <summary>Ghép kết quả dán vào một bãi nổ. Lỗ nào tên đã có thì chỉ ghi các cột bảng
    /// có; lỗ mới thì bảng phải có cột tọa độ.</summary>
    public static (int added, int updated, List<string> errors) Merge(BlastSite s, PasteResult r)
    {
        var added = 0;
        var updated = 0;
        var errors = new List<string>(r.Errors);
        // Site đã có lỗ có chiều dài thiết kế thì lỗ mới của bảng thiếu chiều dài cũng là
        // gạch đi, không phải lỗ nguyên vẹn.
        var grid = s.Holes.Any(h => h.DepthDesign.HasValue);
        // A new hole can only be added when the paste has both N and E columns; updates to
        // existing holes need neither.
        var haveXY = r.Fields.Contains(HoleField.N) && r.Fields.Contains(HoleField.E);
        foreach (var rec in r.Holes)
        {
            // FindHole ignores case and trims the pasted name; an unnamed record is never matched
            // and can only be added as new.
            var old = rec.Name.Length > 0 ? s.FindHole(rec.Name) : null;
            if (old != null)
            {
                // Every supplied column overwrites the old value, even where this row's cell was
                // blank: the record still holds its default there, so Copy writes null, 0 or an
                // empty string.
                foreach (var f in r.Fields.Where(f => f != HoleField.Name))
                    Copy(rec, old, f);
                updated++;
                continue;
            }
            if (!haveXY)
            {
                // Lỗ mới mà không có tọa độ thì vẽ vào đâu? Bỏ, ghi.
                errors.Add($"Lỗ \"{rec.Name}\" không có trong bãi nổ và bảng dán không có cột X, Y — bỏ qua.");
                continue;
            }
            // NextName checks the site's current holes, which already include earlier additions
            // from this loop, so two unnamed rows get different names.
            if (rec.Name.Length == 0) rec.Name = NextName(s, "L");
            // grid was computed from the holes present before this paste, so holes added earlier
            // in this loop do not change it.
            if (grid && !rec.DepthDesign.HasValue) rec.Extra = true;
            // Because the hole is added before the next record is looked up, a name repeated later
            // in the same paste finds this hole and updates it rather than adding a second one.
            s.Holes.Add(rec);
            added++;
        }
        return (added, updated, errors);
    }

    /// <summary>Tên lỗ chưa dùng — L1, L2…</summary>
    public static string NextName(BlastSite s, string prefix)
    {
        // Starts at count + 1 and steps up until the name is free, ignoring case; holes L1, L2, L4
        // give n = 4, L4 is taken, so L5 is returned.
        var n = s.Holes.Count + 1;
        while (s.FindHole(prefix + n.ToString(System.Globalization.CultureInfo.InvariantCulture)) != null) n++;
        return prefix + n.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// N goes to Y and E goes to X, the same mapping TrySet uses; Extra is never copied, and any
    /// field not listed does nothing.
    /// </summary>
    public static void Copy(BlastHoleRec from, BlastHoleRec to, HoleField f)
    {
        switch (f)
        {
            case HoleField.Name: to.Name = from.Name; break;
            case HoleField.N: to.Y = from.Y; break;
            case HoleField.E: to.X = from.X; break;
            case HoleField.Z: to.Z = from.Z; break;
            case HoleField.D: to.D = from.D; break;
            case HoleField.DepthDesign: to.DepthDesign = from.DepthDesign; break;
            case HoleField.DepthActual: to.DepthActual = from.DepthActual; break;
            case HoleField.H: to.H = from.H; break;
            case HoleField.W: to.W = from.W; break;
            case HoleField.A: to.A = from.A; break;
            case HoleField.B: to.B = from.B; break;
            case HoleField.F: to.F = from.F; break;
            case HoleField.Water: to.Water = from.Water; break;
            case HoleField.Note: to.Note = from.Note; break;
            case HoleField.Row: to.Row = from.Row; break;
            case HoleField.InHole: to.InHole = from.InHole; break;
        }
    }

    // =========================================================================
    //  Chuyển ô
    // =========================================================================

    public static bool TrySet(BlastHoleRec h, HoleField f, string text, out string error)
    {
        error = null;
        // Every field is read from the trimmed cell, so Name, Note and InHole are stored without
        // surrounding spaces.
        var s = text.Trim();
        // Text fields are handled first and return here; only numeric fields go on to Num below.
        switch (f)
        {
            case HoleField.Name:
                if (s.Length == 0) { error = "tên lỗ trống"; return false; }
                h.Name = s;
                return true;
            case HoleField.Note:
                h.Note = s;
                return true;
            case HoleField.InHole:
                h.InHole = s;
                return true;
            case HoleField.Row:
                // Row accepts only a non-negative integer in invariant form, and blank gives 0,
                // which BlastHoleRec treats as not recorded; "2.0" and "-1" are both errors.
                if (s.Length == 0) h.Row = 0;
                else if (int.TryParse(s, System.Globalization.NumberStyles.Integer,
                             System.Globalization.CultureInfo.InvariantCulture, out var row) && row >= 0)
                    h.Row = row;
                else { error = $"\"{s}\" không phải số hàng"; return false; }
                return true;
        }
        double? v = null;
        if (s.Length > 0)
        {
            // Text that Num cannot read is rejected for every numeric field. The next check
            // rejects negatives for D, both depths, H, W, A, B, F and Water, while Z and the two
            // coordinates may be negative.
            if (!Num(s, out var d)) { error = $"\"{s}\" không phải số"; return false; }
            // Chiều cao âm trong bảng khoan là đo sai, không phải ý đồ.
            if (f is HoleField.D or HoleField.DepthDesign or HoleField.DepthActual
                or HoleField.H or HoleField.W or HoleField.A or HoleField.B or HoleField.F or HoleField.Water
                && d < 0)
            { error = $"\"{s}\" âm"; return false; }
            v = d;
        }
        switch (f)
        {
            case HoleField.N:
                // Parse never passes a blank cell, so this missing-coordinate error arises only
                // when a caller passes one directly; the other numeric fields take null for blank.
                if (v == null) { error = "thiếu toạ độ"; return false; }
                h.Y = v.Value;
                break;
            case HoleField.E:
                if (v == null) { error = "thiếu toạ độ"; return false; }
                h.X = v.Value;
                break;
            case HoleField.Z: h.Z = v; break;
            case HoleField.D: h.D = v; break;
            case HoleField.DepthDesign: h.DepthDesign = v; break;
            case HoleField.DepthActual: h.DepthActual = v; break;
            case HoleField.H: h.H = v; break;
            case HoleField.W: h.W = v; break;
            case HoleField.A: h.A = v; break;
            case HoleField.B: h.B = v; break;
            case HoleField.F: h.F = v; break;
            case HoleField.Water: h.Water = v; break;
        }
        return true;
    }

    /// <summary>Số thập phân kiểu Việt (dấu phẩy) và kiểu Mỹ (dấu chấm), và số trong bảng
    /// Excel có ngăn nghìn. Dấu cách giữa các chữ số được bỏ trước khi đọc.</summary>
    public static bool Num(string s, out double v)
    {
        // Ordinary and non-breaking spaces are removed everywhere, so "1 234,5" becomes "1234,5"
        // before the separator rules run.
        var t = s.Trim().Replace(" ", "").Replace("\u00A0", "");
        // A lone comma is always a decimal point: "1234,5" reads 1234.5 and "1,234" reads 1.234.
        // When both signs are present the one that comes last is the decimal point and the other
        // is taken as a thousands separator and removed.
        if (t.Contains(',') && !t.Contains('.')) t = t.Replace(',', '.'); // 0,35 → 0.35
        else if (t.Contains(',') && t.Contains('.'))
            t = t.LastIndexOf(',') > t.LastIndexOf('.')
                ? t.Replace(".", "").Replace(',', '.')   // 1.234,5 → 1234.5
                : t.Replace(",", "");   // 1,234.5 → 1234.5
        // Float style under the invariant culture allows a sign, one point and an exponent but no
        // group separators, so "1.234.567" fails; NaN and infinity are refused as well.
        return double.TryParse(t, System.Globalization.NumberStyles.Float,
                   System.Globalization.CultureInfo.InvariantCulture, out v)
               && !double.IsNaN(v) && !double.IsInfinity(v);
    }

    /// <summary>
    /// One separator is chosen for the whole line: tab, then semicolon, then runs of spaces. Tab
    /// and semicolon splits keep empty cells so columns stay aligned, but the space split drops
    /// them, so there a blank middle cell moves later cells one column left.
    /// </summary>
    private static List<string> Split(string line)
    {
        if (line.Contains('\t')) return line.Split('\t').ToList();
        if (line.Contains(';')) return line.Split(';').ToList(); // Excel kiểu Việt
        return line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
    }

    // =========================================================================
    //  Nhận tiêu đề
    // =========================================================================

    /// <summary>Ô nào là cột nào. Null khi không nhận ra được.</summary>
    public static HoleField? Header(string cell)
    {
        // Plain removes accents, case and extra spaces first, so "Tên  Lỗ" and "ten lo" are
        // handled alike.
        var t = Plain(cell);
        if (t.Length == 0) return null;
        // Short names such as "d" or "x" are compared exactly against the text before any
        // parenthesised unit, while longer keywords are searched in the whole text.
        var first = t.Split('(')[0].Trim(); // "d (mm)" → "d"
        // Tests run in order and the first hit wins, so a header holding two keywords takes the
        // earlier one: "Cos mặt tầng" becomes Z, not H, because the "cos" test comes before the
        // "tang" test.
        if (t.Contains("ghi chu") || t == "note") return HoleField.Note;
        if (t.Contains("kip")) return HoleField.InHole;
        if (t.Contains("nuoc")) return HoleField.Water;
        if (t.Contains("bac") || first is "x" or "n" or "north") return HoleField.N;
        if (t.Contains("dong") || first is "y" or "e" or "east") return HoleField.E;
        if (t.Contains("duong kinh") || first is "d" or "dk") return HoleField.D;
        if (t.Contains("duong can") || first == "w") return HoleField.W;
        if (t.Contains("do cung") || first == "f") return HoleField.F;
        if (first is "hang" or "row") return HoleField.Row;
        if (t.Contains("sau") || t.Contains("chieu dai") || first is "l" or "ltk" or "ltt")
        {
            // Within the depth branch "tt" or "thuc" marks the actual depth, and anything else,
            // "ltk" or "Sâu TK" included, is the design depth; "Chiều sâu thực tế" gives
            // DepthActual.
            if (t.Contains("tt") || t.Contains("thuc")) return HoleField.DepthActual;
            return HoleField.DepthDesign;
        }
        if (t.Contains("cao mieng") || t.Contains("cos") || first is "z" or "cao" or "cao do") return HoleField.Z;
        if (t.Contains("tang") || first == "h") return HoleField.H;
        if (first == "a") return HoleField.A;
        if (first == "b") return HoleField.B;
        // Name is tested last and only by a leading "ten" or an exact first word, so "Ghi chú tên"
        // has already become Note.
        if (t.StartsWith("ten", StringComparison.Ordinal) || first is "lo" or "lo khoan" or "so hieu" or "so lo" or "name" or "hole") return HoleField.Name;
        return null;
    }

    /// <summary>
    /// These labels appear in Parse's error messages, and each one run back through Header maps to
    /// its own field; for example "X (Bắc)" becomes "x (bac)" and then N.
    /// </summary>
    public static string Title(HoleField f) => f switch
    {
        HoleField.Name => "Tên lỗ",
        HoleField.N => "X (Bắc)",
        HoleField.E => "Y (Đông)",
        HoleField.Z => "Cao miệng (m)",
        HoleField.D => "d (mm)",
        HoleField.DepthDesign => "Sâu TK (m)",
        HoleField.DepthActual => "Sâu TT (m)",
        HoleField.H => "H tầng (m)",
        HoleField.W => "W (m)",
        HoleField.A => "a (m)",
        HoleField.B => "b (m)",
        HoleField.F => "f",
        HoleField.Water => "Nước (m)",
        HoleField.Note => "Ghi chú",
        HoleField.Row => "Hàng",
        HoleField.InHole => "Kíp trong lỗ",
        _ => f.ToString()
    };

    /// <summary>Bỏ dấu, đổi đ, gộp khoảng trắng — để nhận ra "Tên lỗ" lẫn "ten  lo (db)".</summary>
    public static string Plain(string s)
    {
        var sb = new System.Text.StringBuilder();
        // Lower-casing before replacing đ also catches Đ. This step is needed because đ has no
        // decomposition and would survive FormD, while FormD splits letters such as ế into a base
        // letter plus marks that the loop drops.
        var d = s.Trim().ToLowerInvariant().Replace('đ', 'd').Normalize(System.Text.NormalizationForm.FormD);
        foreach (var ch in d)
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch)
                != System.Globalization.UnicodeCategory.NonSpacingMark)
                sb.Append(ch);
        // Recomposes what remains and collapses runs of ordinary spaces, so "Tên  lỗ (ĐB)" becomes
        // "ten lo (db)".
        return string.Join(" ", sb.ToString().Normalize(System.Text.NormalizationForm.FormC)
            .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
    }
}

/// <summary>Một lỗ khoan đọc từ bảng.</summary>
public sealed class BlastHoleRec
{
    /// <summary>Tên lỗ.</summary>
    public string Name { get; set; } = "";

    /// <summary>Tọa độ Đông.</summary>
    public double X { get; set; }

    /// <summary>Tọa độ Bắc.</summary>
    public double Y { get; set; }

    /// <summary>Cao miệng (m).</summary>
    public double? Z { get; set; }

    /// <summary>Đường kính (mm).</summary>
    public double? D { get; set; }

    /// <summary>Chiều dài thiết kế (m).</summary>
    public double? DepthDesign { get; set; }

    /// <summary>Chiều dài thực tế (m).</summary>
    public double? DepthActual { get; set; }

    /// <summary>Chiều cao tầng (m).</summary>
    public double? H { get; set; }

    /// <summary>Đường cản (m).</summary>
    public double? W { get; set; }

    /// <summary>Khoảng cách hàng a (m).</summary>
    public double? A { get; set; }

    /// <summary>Khoảng cách giữa hai lỗ trên hàng b (m).</summary>
    public double? B { get; set; }

    /// <summary>Độ cứng đá f.</summary>
    public double? F { get; set; }

    /// <summary>Nước đến cao nào (m).</summary>
    public double? Water { get; set; }

    /// <summary>Ghi chú.</summary>
    public string Note { get; set; } = "";

    /// <summary>Kíp trong lỗ, tên ghi trên bảng (cột Kíp trong lỗ).</summary>
    public string InHole { get; set; } = "";

    /// <summary>Hàng của lỗ (cột Hàng) — 0 là chưa ghi.</summary>
    public int Row { get; set; }

    /// <summary>Lỗ thêm ngoài lưới — bãi có chiều dài thiết kế mà lỗ này không có.</summary>
    public bool Extra { get; set; }
}
