/*
 * Encodes and decodes the tag stored on a drawn bench line as semicolon-separated key=value pairs
 * holding source, role, geometry signature and piece count. ToString writes the form that Parse
 * reads back. Tick tags carry only src and role, so they parse back with an empty signature and a
 * zero count.
 */
namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>
/// Vai trò + nguồn + chữ ký của một path do máy vẽ tầng (BenchDrawer) dựng ra.
/// <para>Chuỗi tự mô tả <c>src=..;role=..;sig=..;n=..</c>; Source được phép
/// chứa dấu chấm là tên tầng.</para>
/// </summary>
/// <param name="Source">Nguồn đường: status ("Actual"/"Last") hoặc tên tầng lấy từ XData.</param>
/// <param name="Role">Mép trên / chân / tia chỉ đào.</param>
/// <param name="Sig">Chữ ký hình học tại thời điểm vẽ (lưới khử nhiễu).</param>
/// <param name="Count">Số mảnh của đường giao tại thời điểm vẽ.</param>
public readonly record struct BenchOutputInfo(string Source, BenchOutputRole Role, string Sig, int Count)
{
    /// <summary>
    /// Đọc dạng <c>src=..;role=..;sig=..;n=..</c>; chuỗi không bắt đầu bằng
    /// <c>src=</c> → null. role có mà KHÔNG nhận rõ → null (không bỏ
    /// sót im lặng). n hỏng → 0 (buộc lệch count).
    /// </summary>
    public static BenchOutputInfo? Parse(string s)
    {
        // Any text that does not start with the src= key is rejected before splitting.
        if (string.IsNullOrEmpty(s) || !s.StartsWith("src=", StringComparison.Ordinal)) return null;
        var src = ""; var sig = ""; BenchOutputRole? role = null; var count = 0;
        foreach (var kv in s.Split(';'))
        {
            var eq = kv.IndexOf('=');
            // Skips fragments with no '=' or an empty key, such as the empty piece after a
            // trailing ';'.
            if (eq <= 0) continue;
            // Splits at the first '=', so a value runs to the next ';'; a key that repeats keeps
            // its last value.
            var key = kv[..eq]; var val = kv[(eq + 1)..];
            switch (key)
            {
                case "src": src = val; break;
                case "sig": sig = val; break;
                // If parsing fails, count is set to 0, so a damaged n cannot match a real piece
                // count.
                case "n": int.TryParse(val, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out count); break;
                case "role":
                    // An unknown role code resets role to null, which makes the whole Parse return
                    // null.
                    role = val == "C" ? BenchOutputRole.Crest
                        : val == "T" ? BenchOutputRole.Toe
                        : val == "K" ? BenchOutputRole.Tick
                        : (BenchOutputRole?)null; break;
            }
        }
        // A tag is valid only with a non-empty src and a recognised role; a missing sig stays "".
        return src.Length > 0 && role is { } r
            ? new BenchOutputInfo(src, r, sig, count) : null;
    }

    public override string ToString()
    {
        // Any role other than Crest or Toe is written as "K".
        var roleCode = Role == BenchOutputRole.Crest ? "C" : Role == BenchOutputRole.Toe ? "T" : "K";
        return Role == BenchOutputRole.Tick
            ? "src=" + Source + ";role=" + roleCode
            : System.FormattableString.Invariant(
                $"src={Source};role={roleCode};sig={Sig};n={Count}");
    }
}
