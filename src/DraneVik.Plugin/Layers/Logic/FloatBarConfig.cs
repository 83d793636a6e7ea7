/*
 * Holds the floating button bar's data: each button runs one AutoCAD command, and FloatBarState
 * keeps the bar's open flag, position and button list. FloatBarConfig supplies a catalog of
 * commands to pick from and a default set. Normalize cleans the button list read from a file: it
 * drops invalid or duplicate commands, fills in labels and caps the count. Label helpers build
 * short captions from a command or a tip. ToSend turns a stored command into the string sent to
 * AutoCAD. LayerGroup holds a named list of semicolon-separated layer name patterns.
 */
using System.Text.Json.Serialization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DraneVik.Plugin.Features.Layers.Logic;

/// <summary>Một nút tùy chỉnh trên thanh nổi: gọi 1 lệnh AutoCAD khi bấm.</summary>
public sealed class FloatButton
{
    /// <summary>Tên lệnh (vd "LAYISO", "ZALDELIA_PLOT"). Bỏ tiền tố "_" nếu có.</summary>
    public string Command { get; set; } = "";
    /// <summary>Nhãn chữ hiển thị trên nút (ngắn, ≤18 ký tự).</summary>
    public string Label { get; set; } = "";
    /// <summary>Chú thích hiển thị khi rê chuột vào nút.</summary>
    public string Tip { get; set; } = "";
    /// <summary>Tên biểu tượng (xem IconRegistry: "layer","pdf","cloud"…). Rỗng = chữ viết tắt.</summary>
    public string Icon { get; set; } = "";
}

public sealed class FloatBarState
{
    public bool Open { get; set; }
    public double? Left { get; set; }
    public double? Top { get; set; }
    /// <summary>
    /// Defaults builds a new list on each call, so every state object gets its own button list that
    /// can be changed without touching the others.
    /// </summary>
    public List<FloatButton> Buttons { get; set; } = FloatBarConfig.Defaults();
}

/// <summary>Danh mục lệnh AutoCAD có sẵn + bộ nút mặc định của thanh nổi.</summary>
public static class FloatBarConfig
{
    /// <summary>Số nút tối đa trên thanh.</summary>
    public const int MaxButtons = 30;

    /// <summary>
    /// \z anchors at the true end of the string, so a command with a trailing newline fails, unlike
    /// with $. Names of 1–64 letters, digits, '_', '.' or '-' pass.
    /// </summary>
    private static readonly Regex CommandRx = new(@"^[A-Za-z0-9_.\-]{1,64}\z", RegexOptions.CultureInvariant);

    /// <summary>Tên lệnh có thể đưa vào kho nút và gửi vào AutoCAD.</summary>
    public static bool IsValidCommand(string? command) =>
        command is not null && CommandRx.IsMatch(command.Trim());

    /// <summary>Các lệnh AutoCAD/ZALDELIA gợi ý cho người dùng tùy chỉnh (sửa bằng tay được).</summary>
    public static IReadOnlyList<FloatButton> AcadCatalog { get; } = new[]
    {
        B("LAYER",   "Bảng layer",     "Bảng quản lý layer của AutoCAD.", "layer"),
        B("LAYOFF",  "Tắt layer",      "Tắt layer của đối tượng chọn.", "lay_off"),
        B("LAYISO",  "Chỉ hiện",       "Chỉ hiện layer của đối tượng chọn.", "lay_iso"),
        B("LAYUNISO","Bỏ chỉ hiện",    "Trả lại các layer trước lệnh LAYISO.", "lay_uniso"),
        B("LAYON",   "Bật hết",        "Bật mọi layer.", "lay_on"),
        B("LAYFRZ",  "Đóng băng",      "Đóng băng layer của đối tượng chọn.", "lay_freeze"),
        B("LAYTHW",  "Tan băng hết",   "Tan băng mọi layer.", "lay_thaw"),
        B("LAYLCK",  "Khóa layer",     "Khóa layer của đối tượng chọn.", "lay_lock"),
        B("LAYULK",  "Mở khóa",        "Mở khóa layer của đối tượng chọn.", "lay_unlock"),
        B("LAYMCUR", "Layer hiện hành","Đặt layer của đối tượng chọn làm hiện hành.", "lay_mcur"),
        B("LAYERP",  "Trạng thái trước","Trả trạng thái layer trước đó.", "lay_prev"),
        B("LAYMRG",  "Gộp layer",      "Gộp layer: chuyển đối tượng sang layer đích rồi xóa layer cũ."),
        B("LAYWALK", "Duyệt layer",    "Xem lần lượt từng layer."),
        B("ISOLATEOBJECTS", "Cô lập", "Chỉ hiện các đối tượng chọn (tạm)."),
        B("HIDEOBJECTS",    "Ẩn",     "Ẩn tạm các đối tượng chọn.", "hide"),
        B("UNISOLATEOBJECTS","Hiện lại","Hiện lại các đối tượng đã ẩn / cô lập tạm.", "unhide"),
        B("MEASUREGEOM", "Đo", "Đo nhanh khoảng cách, góc, diện tích.", "measure"),
        B("DIST",  "Khoảng cách", "Đo khoảng cách hai điểm."),
        B("AREA",  "Diện tích AC", "Diện tích / chu vi của AutoCAD."),
        B("LIST",  "Thông tin", "Liệt kê thông tin đối tượng."),
        B("ID",    "Tọa độ điểm", "Hiện tọa độ một điểm."),
        B("MATCHPROP", "Chép thuộc tính", "Chép layer, màu, nét từ đối tượng mẫu."),
        B("SELECTSIMILAR", "Chọn tương tự", "Chọn đối tượng tương tự (cùng loại, cùng layer)."),
        B("QSELECT", "Chọn nhanh", "Chọn theo điều kiện."),
        B("DRAWORDER", "Thứ tự vẽ", "Đưa đối tượng lên trên / xuống dưới."),
        B("TEXTTOFRONT", "Chữ lên trên", "Đưa chữ, kích thước lên trên cùng."),
        B("OVERKILL", "Xóa trùng", "Xóa đối tượng trùng, gộp đoạn chồng."),
        B("PURGE", "Dọn bản vẽ", "Xóa layer, block, kiểu… không dùng."),
        B("AUDIT", "Kiểm lỗi", "Kiểm và sửa lỗi bản vẽ."),
        B("JOIN", "Nối", "Nối đường thành polyline."),
        B("PEDIT", "Sửa polyline", "Sửa polyline."),
        B("REGEN", "Vẽ lại", "Tạo lại hình (REGEN).", "refresh"),
    };

    public static List<FloatButton> Defaults() =>
        // Thư viện hàng ngày: mọi lệnh ở đây là lệnh AutoCAD thuần/ZALDELIA sẵn có.
        new()
        {
            B("ZALDELIA_LAYER_CHONCUNG", "Cùng layer", "Chọn mọi đối tượng cùng layer với đối tượng chọn (trong không gian đang vẽ).", "lay_select"),
            B("HIDEOBJECTS", "Ẩn", "Ẩn tạm các đối tượng chọn (không đổi layer). Hiện lại: nút bên cạnh.", "hide"),
            B("UNISOLATEOBJECTS", "Hiện lại", "Hiện lại các đối tượng đã ẩn / cô lập tạm.", "unhide"),
            B("MEASUREGEOM", "Đo", "Đo nhanh khoảng cách, góc, diện tích của AutoCAD.", "measure"),
            B("ZALDELIA_CC_DIENTICH", "Diện tích", "Bảng diện tích nhiều vùng, nhãn diện tích.", "area"),
            B("ZALDELIA_TD_GHITOADO", "Tọa độ", "Ghi tọa độ điểm.", "coord"),
            B("ZALDELIA_CHU_THAY", "Thay chữ", "Tìm & thay chữ hàng loạt.", "replace"),
            B("ZALDELIA_PLOT", "In PDF", "In nhanh ra PDF.", "pdf"),
        };

    /// <summary>Chuẩn hóa dữ liệu đọc từ file: bỏ lệnh rỗng/trùng, đảm bảo có nhãn.</summary>
    public static List<FloatButton> Normalize(IEnumerable<FloatButton>? buttons)
    {
        // Duplicates are checked case-insensitively and after upper-casing, so "layiso" and
        // "LAYISO" keep only the first one seen.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<FloatButton>();
        // A null input yields an empty list rather than an exception.
        foreach (var raw in buttons ?? [])
        {
            var cmd = (raw.Command ?? "").Trim().ToUpperInvariant();
            // Invalid and duplicate commands are skipped silently; the order of the buttons that
            // remain is kept.
            if (!IsValidCommand(cmd) || !seen.Add(cmd)) continue;
            var label = (raw.Label ?? "").Trim();
            result.Add(new FloatButton
            {
                Command = cmd,
                Label = label.Length > 0 ? Cut(label, 18) : ShortLabel(cmd),
                Tip = (raw.Tip ?? "").Trim(),
                Icon = (raw.Icon ?? "").Trim(),
            });
            // Input past MaxButtons valid entries is dropped, so a loaded bar never holds more
            // than 30 buttons.
            if (result.Count == MaxButtons) break;
        }
        return result;
    }

    /// <summary>Nhãn viết tắt từ tên lệnh (bỏ tiền tố ZALDELIA_ nếu có).</summary>
    public static string ShortLabel(string command)
    {
        // Leading '_' and '.' prefixes are removed before the label is cut to 14 characters.
        var c = command.Trim().TrimStart('_', '.').ToUpperInvariant();
        if (c.StartsWith("ZALDELIA_", StringComparison.Ordinal)) c = c[4..];
        return Cut(c, 14);
    }

    /// <summary>Nhãn ngắn từ tip: lấy từ đầu đến dấu ":", "(", ",", ";", "—", "." hoặc "→"; dài quá 18 ký tự thì lấy tối đa 3 từ đầu.</summary>
    public static string LabelFromTip(string? tip, string command)
    {
        var t = (tip ?? "").Trim();
        if (t.Length == 0) return ShortLabel(command);
        // Only a delimiter after the first character cuts the tip. A tip that starts with a
        // delimiter is kept whole at this step.
        var cut = t.IndexOfAny([':', '(', ',', ';', '—', '.', '→']);
        var head = (cut > 0 ? t[..cut] : t).Trim();
        if (head.Length > 0 && head.Length <= 18) return head;
        // For example, "Tìm & thay chữ hàng loạt." is cut at '.' and is still 24 characters long.
        // Of its words, "&" has no letter and is dropped, so the label becomes "Tìm thay chữ".
        var words = head.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Where(w => w.Any(char.IsLetterOrDigit)).Take(3);
        return Cut(string.Join(" ", words), 18);
    }

    /// <summary>Chuỗi gửi vào AutoCAD: lệnh bắt đầu bằng ZALDELIA, "_" hoặc "." giữ nguyên, còn lại thêm tiền tố "_".</summary>
    public static string ToSend(string command)
    {
        // For example, "LAYISO" is sent as "_LAYISO", while "_LINE", ".LINE" and commands with the
        // plug-in's own prefix go through unchanged.
        var c = command.Trim();
        if (c.StartsWith("ZALDELIA", StringComparison.OrdinalIgnoreCase) ||
            c.StartsWith("_", StringComparison.Ordinal) ||
            c.StartsWith(".", StringComparison.Ordinal)) return c;
        return "_" + c;
    }

    /// <summary>
    /// The result never exceeds max characters: a longer string keeps max-1 characters and adds one
    /// "…".
    /// </summary>
    private static string Cut(string s, int max) => s.Length <= max ? s : s[..(max - 1)] + "…";
    /// <summary>
    /// Icon defaults to empty, so catalog buttons without an icon show their text label.
    /// </summary>
    private static FloatButton B(string cmd, string label, string tip, string icon = "") =>
        new() { Command = cmd, Label = label, Tip = tip, Icon = icon };
}

/// <summary>Nhóm layer: các mẫu tên phân cách bằng ";" (mẫu đuôi * hoặc chứa *).</summary>
public sealed class LayerGroup
{
    public string Name { get; set; } = "";
    /// <summary>vd "NC-*;ME-*;EL-*"</summary>
    public string Patterns { get; set; } = "";
    /// <summary>Chú thích nhỏ (vd nhóm: "NC").</summary>
    public string Note { get; set; } = "";
}
