/*
 * Parses each surveyed point's code into a letter base, a digit id and suffixes, looks the base up
 * in the code table, and sends the point to one of three places: the symbols, the unknowns, or a
 * line being built under the key base+id. Lines stay open in a dictionary until a .M suffix
 * restarts the same key, a .K closes it, or the input ends. Finish then moves a line to Lines, or
 * moves its lone point to Unknown with a warning. Unknown bases are gathered in sorted order and
 * reported as the first warning.
 */
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>Mã thô tách ra: Base=nhóm chữ ("VT"/"TD"/"D"/"T"), Id=chữ số nối thêm ("1"), Close = có sau-lệnh ".K", NewLine = có sau-lệnh ".M".</summary>
public sealed record ParsedCode(string Base, string Id, bool Close, bool NewLine)
{
    /// <summary>Khóa gom nhóm trong file (hai điểm cùng mã VT1 = cùng một đường).</summary>
    public string LineKey => Base + Id;
}

/// <summary>Một tọa độ đã đọc từ file (mã/id chưa dịch sang nghĩa).</summary>
public sealed record CodedInput(string Name, double N, double E, double? H, string Code);

public sealed record CodedLine(PointCode Code, string Id, List<CodedInput> Points, bool Closed);

public sealed class CodedResult
{
    /// <summary>Symbol (điểm vẽ bằng hình khối tại tọa độ đo; TASK-008).</summary>
    public List<(CodedInput Pt, PointCode Code)> Symbols { get; } = new();
    public List<CodedLine> Lines { get; } = new();
    public List<CodedInput> Unknown { get; } = new();
    public List<string> Warnings { get; } = new();
}

/// <summary>
/// Phân tích file tọa độ mã mỏ (SPEC-010 §F-008) — không có AutoCAD.
/// Mã: chữ + số + sau-lệnh. Sau-lệnh: .K = đóng vòng, .M = bắt đầu đường mới (hết dở).
/// VD: VT1 VT1 VT1 VT1.K  →  đường VT1 kín 4 điểm; VT1 sau đó bắt đầu một đường mới.
/// </summary>
public static class CodeParser
{
    /// <summary>"VT1.K" → (Base "VT", Id "1", Close true); "D" → (D, "", false).</summary>
    public static ParsedCode? Parse(string code)
    {
        // A null code becomes empty, and upper-casing lets "vt1.k" match the "K" suffix.
        var up = (code ?? "").Trim().ToUpperInvariant();
        if (up.Length == 0) return null;
        // The first part is the code itself and the remaining parts are suffixes, so "VT1.K" gives
        // ["VT1", "K"].
        var parts = up.Split(new[] { '.', ' ', '/' }, StringSplitOptions.RemoveEmptyEntries); // "V1.M"
        if (parts.Length == 0) return null;
        var head = parts[0];
        int i = 0;
        while (i < head.Length && char.IsLetter(head[i])) i++;
        // Only the leading letters form Base; everything after them, digits or not, becomes Id, so
        // "VT1A" gives Base "VT" and Id "1A".
        if (i == 0) return null;                                // toàn số → không phải mã tài nguyên
        var b = head[..i];
        var num = head[i..];
        // Suffix order does not matter: "VT1.M.K" sets both NewLine and Close.
        bool close = parts.Skip(1).Any(p => p == "K");
        bool nl = parts.Skip(1).Any(p => p == "M");
        return new ParsedCode(b, num, close, nl);
    }

    public static CodedResult Build(IReadOnlyList<CodedInput> pts, CodeTable table)
    {
        var r = new CodedResult();
        var open = new Dictionary<string, CodedLine>();          // line đang gom, theo base+id

        // Removing the key means the next point with the same code starts a fresh line rather than
        // extending this one.
        void Finish(string key)
        {
            if (!open.Remove(key, out var ln)) return;
            if (ln.Points.Count >= 2)
                r.Lines.Add(ln);
            else
            {
                // Points[0] always exists, because a line enters the dictionary only when its
                // first point is added.
                r.Warnings.Add($"Đường {ln.Code.Code}{ln.Id} chỉ có 1 điểm ({ln.Points[0].Name}) — vẽ thành điểm.");
                r.Unknown.Add(ln.Points[0]);
            }
        }

        var unknownCodes = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in pts)
        {
            var pc = Parse(p.Code);
            var pcode = pc is null ? null : table.Find(pc.Base);
            // A blank or all-digit code adds the point to Unknown without listing any base in the
            // warning.
            if (pc is null || pcode is null) { r.Unknown.Add(p); if (pc is not null) unknownCodes.Add(pc.Base); continue; }
            if (pcode.Kind == CodeKind.Point) { r.Symbols.Add((p, pcode)); continue; }
            var key = pc.LineKey;
            // The previous line is finished before this point is added, so this point becomes the
            // first of the new line.
            if (pc.NewLine) Finish(key);                          // "V1.M" — hết dở, bắt đầu khúc mới (TASK-026)
            if (!open.TryGetValue(key, out var ln))
            {
                // A code of kind Closed starts out closed even without a .K suffix.
                ln = new CodedLine(pcode, pc.Id, new List<CodedInput>(), pcode.Kind == CodeKind.Closed);
                open[key] = ln;
            }
            ln.Points.Add(p);
            // The with-copy shares the same Points list and must be stored in open before Finish,
            // because Finish reads the line back from the dictionary.
            if (pc.Close) { open[key] = ln with { Closed = true }; Finish(key); }   // ".K" đóng vòng + rê dở luôn
        }
        // Keys are copied to a list because Finish removes entries during the loop.
        foreach (var key in open.Keys.ToList()) Finish(key);      // dở không có .K → đường hở ở cuối

        // Inserting at index 0 puts the unknown-code summary ahead of the one-point-line warnings.
        if (unknownCodes.Count > 0)
            r.Warnings.Insert(0, $"Mã chưa có trong bảng mã: {string.Join(", ", unknownCodes)} — vẽ thành điểm trên layer TD-MA_KHAC.");

        return r;
    }

    // ---- bảng mã ⇄ chữ hiển thị (dùng khi thợ mở bảng mã trên Excel) ----
    public static string KindText(CodeKind k) => k switch
    {
        CodeKind.Line => "đường",
        CodeKind.Closed => "đường kín",
        _ => "điểm",
    };

    /// <summary>
    /// Any text not listed here, including an empty one, becomes Point.
    /// </summary>
    public static CodeKind ParseKind(string s) => s.Trim().ToLowerInvariant() switch
    {
        "đường" or "duong" or "line" or "l" => CodeKind.Line,
        "đường kín" or "duong kin" or "kín" or "kin" or "closed" or "k" => CodeKind.Closed,
        _ => CodeKind.Point,
    };
}
