/*
 * Fingerprints line geometry and decides, for each bench role, whether the drawn pieces are kept,
 * adopted as new geometry, or rebuilt. Signature hashes rounded coordinates so that tiny CAD noise
 * gives the same value. A piece's stored signature and count are compared with its current state
 * to detect hand edits. Decide then walks the crest and toe pieces and returns the geometry to
 * adopt, whether to drop the other role, and an optional warning.
 */
namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>
/// Một mảnh đường của một tầng do máy vẽ dựng ra.
/// </summary>
/// <param name="StoredSig">Chữ ký ghi trên máy vẽ ("" nếu không ghi được).</param>
/// <param name="StoredCount">Số mảnh tổng của tầng lúc vẽ (0 nếu không ghi được).</param>
/// <param name="CurrentSig">Chữ ký hình học hiện tại của chính mảnh này.</param>
/// <param name="Xy">Hình học mảnh (mực, đã đồng bộ z trước khi phân giải).</param>
public sealed record BenchPiece(
    string StoredSig, int StoredCount, string CurrentSig,
    List<(double X, double Y)> Xy, bool Closed)
{
    /// <summary>Mảnh bị ĐỔI tay (chữ ký hiện tại ≠ đã ghi). So exact-string.</summary>
    public bool Edited => StoredSig != CurrentSig;
}

/// <summary>
/// Quyết định đề xuất theo nguồn. <c>NewSelf</c>/<c>NewOther</c> null =
/// không ghép tầng đó; <c>DropOther</c> = bỏ tầng kia trước khi gắn.
/// </summary>
public sealed record BenchSourceDecision(
    (List<(double X, double Y)> Xy, bool Closed)? NewSelf,
    (List<(double X, double Y)> Xy, bool Closed)? NewOther,
    bool DropOther, string? Warning);

/// <summary>
/// Logic THUẦN của cơ chế neo + adoption: chữ ký hình học + quyết định
/// ghép theo nguồn. Không DB/COM/UI — test khoá ngữ nghĩa.
/// </summary>
public static class BenchUpdate
{
    /// <summary>FNV-1a của (closed + count + (x,y) làm tròn mm) — khử nhiễu CAD.</summary>
    public static string Signature(IReadOnlyList<(double X, double Y)> xy, bool closed)
    {
        // 64-bit FNV-1a offset basis; 1099511628211 below is the matching prime.
        ulong h = 14695981039346656037UL;
        // Mixes all 8 bytes of each value, lowest byte first.
        void Mix(long v) { for (var k = 0; k < 8; k++) { h ^= (byte)(v >> (8 * k)); h *= 1099511628211UL; } }
        // The closed flag and point count go in first, so the same points drawn open or closed
        // hash differently.
        Mix(closed ? 1 : 0); Mix(xy.Count);
        // Rounds to thousandths: x = 12.3456 and 12.34561 both become 12346, giving the same
        // signature.
        foreach (var (x, y) in xy) { Mix((long)Math.Round(x * 1000.0)); Mix((long)Math.Round(y * 1000.0)); }
        // Always 16 zero-padded lowercase hex digits.
        return h.ToString("x16", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Quyết định ghép theo nguồn cho mép và chân: tầng nguyên vẹn (đủ mảnh,
    /// không sửa) → giữ; tầng một mảnh bị sửa tay → ghép; tầng nhiều mảnh có
    /// thay đổi → cảnh báo, dựng lại theo đường nguồn. Tầng hoàn toàn vắng
    /// trong ctx → bỏ tầng kia nếu nó không được chọn và đã có.
    /// </summary>
    public static BenchSourceDecision Decide(
        BenchOutputRole picked,
        IReadOnlyList<BenchPiece> crest, IReadOnlyList<BenchPiece> toe,
        bool hadOther, string source)
    {
        var warn = new System.Text.StringBuilder();
        (List<(double X, double Y)>, bool)? newSelf = null, newOther = null;
        var dropOther = false;
        // Crest is handled before toe, so any crest warning comes first.
        foreach (var (pieces, role) in new[] { (crest, BenchOutputRole.Crest), (toe, BenchOutputRole.Toe) })
        {
            var won = role == picked;
            var roleNm = role == BenchOutputRole.Crest ? "mép" : "chân";
            // An empty list means that role is gone. If it is not the picked role and it existed,
            // the other role is dropped.
            if (pieces.Count == 0) // tầng hoàn toàn vắng trong ctx (bị dọn hết)
            {
                if (!won && hadOther) dropOther = true;
                continue;
            }
            // Tầng NGUYÊN VẸN = mọi mảnh đủ hẳn tổng + không đổi → giữ nguyên object.
            if (pieces.All(p => p.StoredCount == pieces.Count) && !pieces.Any(p => p.Edited)) continue;
            // Only a line drawn as one piece and still one piece is adopted. It goes to newSelf
            // when this role was picked, otherwise to newOther.
            if (pieces.Count == 1 && pieces[0].StoredCount == 1)
            {
                var mine = (pieces[0].Xy, pieces[0].Closed);
                if (won) newSelf = mine; else newOther = mine;
            }
            else
            {
                // Any other change adopts nothing, leaving that role's result null, and adds a
                // warning.
                warn.Append($"Đường {source}: đường {roleNm} tầng máy vẽ ra gồm nhiều mảnh " +
                    "(phần ngoài địa hình bị cắt) hoặc đã bị chia / xoá bớt mà có mảnh sửa tay — " +
                    "không ghép được, dựng lại theo đường nguồn; muốn sửa thì sửa chính đường nguồn. ");
            }
        }
        // Trims the trailing space from the last warning; with no warnings the result is null.
        return new BenchSourceDecision(newSelf, newOther, dropOther,
            warn.Length > 0 ? warn.ToString().TrimEnd() : null);
    }
}
