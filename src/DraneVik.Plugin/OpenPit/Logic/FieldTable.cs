/*
 * Turns a user-chosen table layout and the filled table data into header strings, cell strings and
 * column widths. A FieldCatalog lists the fields one kind of table offers, checks a
 * FieldTemplate's items against that list and hands out a fresh default template; templates are
 * saved to and loaded from JSON. The table builder fills a FieldData by switching on the codes it
 * has, listing the items of each EXPAND field, setting labels and adding rows keyed by column key.
 * FieldTable.Columns walks the template items in order and drops unknown or unavailable fields. It
 * also spreads each EXPAND field into one column per item, keyed "code:item", and Build then
 * formats every row through those keys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace DraneVik.Plugin.Features.OpenPit.Logic
{
    // ===========================================================================
    // MẪU BẢNG do người dùng tự định nghĩa — các bảng xuất ra CAD.
    //
    // (A) DANH MỤC — FieldCatalog: mỗi loại bảng là một danh mục trường (FieldDef:
    //     mã, nhãn, mô tả, kiểu, số lẻ mặc định; cờ EXPAND = lặp theo từng mảng,
    //     ví dụ X1..X52).
    //
    // (B) MẪU — FieldTemplate: người dùng CHỌN [FieldItem] ({mã trường + rộng + số
    //     lẻ}) sắp xếp theo thứ tự — một dãy là hàng dọc hoặc là các cột ngang.
    //     Có mẫu mặc định ZALDELIA; mẫu lưu/đọc dạng JSON.
    //
    // (C) BẢNG — FieldData: nguồn dữ liệu THỐNG NHẤT do người lập bảng điền. Bộ
    //     vẽ chỉ đi theo mẫu: cột hợp lệ khi mã trường yêu cầu có trong Available.
    //     Giá trị có kèm text gốc (0% / n/a …) dùng khi không áp số lẻ mẫu.
    // ===========================================================================

    /// <summary>Trường mẫu: mã, nhãn mặc định, mô tả, kiểu giá trị, số lẻ mặc
    /// định. <see cref="Expand"/> = trường lặp theo từng phần tử của một MẢNG
    /// (mỗi phần tử một cột riêng).</summary>
    public sealed record FieldDef(string Code, string Label, string Description,
        FieldValueKind Kind = FieldValueKind.Number, int Decimals = 2, bool Expand = false);

    /// <summary>Một mục của mẫu: mã trường + nhãn MẪU (rỗng = dùng nhãn
    /// <see cref="FieldData.Labels"/> / nhãn mặc định) + rộng cột + số lẻ riêng
    /// (−1 = theo mặc định, 0…6 = ghi đè).
    /// <para>Rộng CỘT là bội số của CAO CHỮ (0 = tự động). Cao chữ và cao hàng
    /// tính bằng mm (0 = mặc định). Màu ACI 1..255 (0 = theo layer).</para></summary>
    public sealed class FieldItem
    {
        /// <summary>
        /// A multiple of the text height: Build multiplies it by textHeight, so 8 at a text height
        /// of 2.5 gives 20. 0 gives width 0, which means the width follows the content; Validate
        /// accepts 0 to 200.
        /// </summary>
        public double Width { get; set; }
        /// <summary>
        /// Validate accepts 0 to 50 for text height and 0 to 200 for row height; both are part of
        /// Signature, so changing them changes a template's signature.
        /// </summary>
        public double TextMm { get; set; }
        public double RowMm { get; set; }
        /// <summary>
        /// An ACI colour; Validate accepts 0 to 255, where 0 means by layer.
        /// </summary>
        public short Color { get; set; }

        /// <summary>
        /// A shallow copy is enough here because every member is a string or a value type, so
        /// editing the copy never changes the original.
        /// </summary>
        public FieldItem Clone() => (FieldItem)MemberwiseClone();

        /// <summary>
        /// Leaves Width at 0 (automatic) and Decimals at −1, so the new item formats values in the
        /// default way.
        /// </summary>
        public static FieldItem Of(string code, string label = "") => new()
        {
            Code = code,
            Label = label,
        };

        public string Label { get; set; } = "";
        public string Code { get; set; } = "";
        /// <summary>
        /// Format only reformats the number when this is 0 or more; at −1 a cell shows its own
        /// text, or the number with two decimals when it has no text.
        /// </summary>
        public int Decimals { get; set; } = -1;
    }

    /// <summary>MẪU BẢNG do người dùng tự định nghĩa (lưu dạng JSON).</summary>
    public sealed class FieldTemplate
    {
        /// <summary>
        /// Clones each item as well, so editing the copy's list or items leaves this template
        /// untouched; ToJson uses this to serialize copies.
        /// </summary>
        public FieldTemplate Clone() => new()
        {
            Name = Name,
            Kind = Kind,
            Items = Items.Select(i => i.Clone()).ToList(),
        };

        /// <summary>Bản rút gọn để nhận biết mẫu hiện tại: kind + các mục (mã,
        /// nhãn, rộng, số lẻ, cao chữ, cao hàng, màu).</summary>
        public string Signature()
            => Kind + ":" + string.Join(";", Items.Select(i =>
                FormattableString.Invariant($"{i.Code}|{i.Label}|{i.Width:0.###}|{i.Decimals}|{i.TextMm:0.###}|{i.RowMm:0.###}|{i.Color}")));

        // ----- file JSON --------------------------------
        public static string ToJson(IEnumerable<FieldTemplate> list)
            => JsonSerializer.Serialize(new FileModel { Templates = list.Select(t => t.Clone()).ToList() }, Json);

        /// <summary>
        /// Callers only see a FormatException for malformed JSON. A root that deserializes to null,
        /// such as the literal null, gives an empty list, and properties missing from the JSON keep
        /// their initial values, for example an empty Items list.
        /// </summary>
        public static List<FieldTemplate> FromJson(string json)
        {
            try
            {
                // The document is parsed only to look at the root's shape; the chosen branch then
                // deserializes the whole string again.
                using var doc = JsonDocument.Parse(json);
                // Chấp ba dạng: {App,Version,Templates:[…]} (file này),
                // mảng [ … ], hoặc một mẫu { Name, Kind, Items:[…] }.
                if ((doc.RootElement.ValueKind == JsonValueKind.Object
                        && doc.RootElement.TryGetProperty("Templates", out _)))
                    return JsonSerializer.Deserialize<FileModel>(json, Json)?.Templates ?? new List<FieldTemplate>();
                if (doc.RootElement.ValueKind == JsonValueKind.Array)
                    return JsonSerializer.Deserialize<List<FieldTemplate>>(json, Json) ?? new List<FieldTemplate>();
                // Any other root, including an object without a "Templates" property
                // (TryGetProperty matches the name exactly), is read as one template.
                return JsonSerializer.Deserialize<FieldTemplate>(json, Json) is { } one
                    ? new List<FieldTemplate> { one } : new List<FieldTemplate>();
            }
            catch (JsonException ex)
            {
                throw new FormatException("Tệp mẫu bảng không đúng định dạng JSON của ZALDELIA CAD: " + ex.Message);
            }
        }

        public string Name { get; set; } = "";
        public string Kind { get; set; } = "";
        public List<FieldItem> Items { get; set; } = new();

        private static readonly JsonSerializerOptions Json = new()
        {
            WriteIndented = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };

        /// <summary>File mẫu bảng <see cref="FileModel"/>.</summary>
        public sealed class FileModel
        {
            /// <summary>
            /// Written into every saved file; FromJson reads it but never checks it.
            /// </summary>
            public string App { get; set; } = "ZALDELIA CAD — mẫu bảng";
            /// <summary>Phiên bản định dạng file.</summary>
            public int Version { get; set; } = 1;
            public List<FieldTemplate> Templates { get; set; } = new();
        }
    }

    /// <summary>Danh mục trường mẫu của một loại bảng + các mục của mẫu mặc
    /// định.</summary>
    public sealed class FieldCatalog
    {
        /// <summary>
        /// Kept by reference and only ever cloned in Default, so a template made from it never
        /// shares items with the catalog.
        /// </summary>
        private readonly IReadOnlyList<FieldItem> defaults;

        public FieldCatalog(string Kind, string DisplayName, string Description, bool IsDynamic,
            IReadOnlyList<FieldDef> Fields, IReadOnlyList<FieldItem> DefaultRow)
        {
            this.defaults = DefaultRow;
            this.Kind = Kind;
            Title = DisplayName;
            Usage = Description;
            Rows = IsDynamic;
            this.Fields = Fields;
        }

        /// <summary>Mã chuẩn của loại bảng.</summary>
        public string Kind { get; }
        /// <summary>Tên loại bảng.</summary>
        public string Title { get; }
        /// <summary>Dòng trạng thái nơi dùng.</summary>
        public string Usage { get; }
        /// <summary>true: mỗi dãy = một hàng dọc; false: mỗi dãy = một cột ngang.</summary>
        public bool Rows { get; }
        public IReadOnlyList<FieldDef> Fields { get; }

        /// <summary>
        /// Matches the code ignoring case and returns the first match, or null when no field has
        /// that code.
        /// </summary>
        public FieldDef Find(string code)
            => Fields.FirstOrDefault(f => string.Equals(f.Code, code, StringComparison.OrdinalIgnoreCase));

        /// <summary>Mẫu MẶC ĐỊNH của loại bảng.</summary>
        public FieldTemplate Default() => new()
        {
            Name = "Mặc định ZALDELIA",
            Kind = Kind,
            Items = defaults.Select(i => i.Clone()).ToList(),
        };

        /// <summary>null = hợp lệ; ngược lại là lý do từ chối.</summary>
        public string? Validate(FieldTemplate t)
        {
            if (t.Name.Trim().Length == 0) return "Mẫu chưa có tên.";
            // The wording follows Rows: a row-based catalog speaks of rows, a column-based one of
            // columns.
            if (t.Items.Count == 0) return "Mẫu \"" + t.Name + "\" chưa có " + (Rows ? "hàng" : "cột") + " nào.";
            // Stops at the first bad item and names it by its 1-based position, for example "Cột
            // 3" for the third item of a column-based table.
            for (int i = 0; i < t.Items.Count; i++)
            {
                var it = t.Items[i];
                string where = $"{(Rows ? "Hàng" : "Cột")} {i + 1}";
                if (Find(it.Code) is null) return where + ": mã trường \"" + it.Code + "\" không thuộc bảng " + Title + ".";
                if (it.Width < 0 || it.Width > 200) return where + ": rộng cột 0 – 200 (× cao chữ; 0 = tự động).";
                if (it.Decimals < -1 || it.Decimals > 6) return where + ": số lẻ −1 (mặc định) hoặc 0 – 6.";
                if (it.TextMm < 0 || it.TextMm > 50 || it.RowMm < 0 || it.RowMm > 200) return where + ": cao chữ 0 – 50 mm, cao hàng 0 – 200 mm (0 = mặc định).";
                if (it.Color < 0 || it.Color > 255) return where + ": màu ACI 0 – 255 (0 = theo layer).";
            }
            return null;
        }
    }

    /// <summary>Giá trị đã định dạng của một ô: <see cref="Number"/> là số thô
    /// (để áp SỐ LẺ MẪU), <see cref="Text"/> là chữ gốc cố định (0%, n/a…); cả
    /// null ⇒ ô trống.</summary>
    public readonly record struct FieldValue(double? Number, string? Text)
    {
        /// <summary>
        /// With no number, template decimals can never apply; the text is shown as given.
        /// </summary>
        public static FieldValue Of(string? text) => new(null, text);
        /// <summary>
        /// With decimals of 0 or more the number is reformatted; with −1 the given text is shown,
        /// for example "1299".
        /// </summary>
        public static FieldValue Of(double v, string text) => new(v, text);
    }

    /// <summary>BẢNG do người lập bảng điền — nguồn dữ liệu thống nhất. Bộ vẽ
    /// đổ dữ liệu vào mẫu: cột hợp lệ khi mã trường đòi hỏi có trong
    /// <see cref="Available"/>.</summary>
    public sealed class FieldData
    {
        /// <summary>Bật các mã cột có dữ liệu.
        /// Trả về chính bảng để chuỗi lệnh liền mạch.</summary>
        public FieldData Has(params string[] codes)
        {
            // A HashSet that ignores case, so repeated or differently cased codes are stored once.
            foreach (var c in codes) Available.Add(c);
            return this;
        }

        /// <summary>Nhãn trường do nguồn dữ liệu đặt (ví dụ tên mảng "Simple" ở
        /// trường EXPAND); rỗng ⇒ nhãn mặc định của <see cref="FieldDef.Label"/>.</summary>
        public FieldData Label(string key, string label)
        {
            // The key is a plain code or a Key(code, item) result; a second call for the same key
            // replaces the first label.
            Labels[key] = label;
            return this;
        }

        /// <summary>Một hàng mới — người lập giữ tham chiếu và thêm trường qua
        /// <c>row["C"] = FieldValue.Of(1299, "1299")</c>.</summary>
        public Dictionary<string, FieldValue> NewRow()
        {
            // Ignores case, so a value stored under "c:3" still matches the column key "C:3".
            var r = new Dictionary<string, FieldValue>(StringComparer.OrdinalIgnoreCase);
            Rows.Add(r);
            return r;
        }

        /// <summary>
        /// Key("C", "3") gives "C:3", the form Columns uses as the column key of an EXPAND item.
        /// </summary>
        public static string Key(string code, string sub) => code + ":" + sub;

        /// <summary>Mã cột có dữ liệu.</summary>
        public HashSet<string> Available { get; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Trường EXPAND: mã → danh sách mục theo THỨ TỰ. Cột vẽ ra mang
        /// khóa <see cref="Key(string,string)"/>.</summary>
        public Dictionary<string, List<string>> Expand { get; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Nhãn trường do nguồn dữ liệu đặt theo NGỮ CẢNH — ví dụ tên mảng
        /// ("Simple","Finer","Base") ở trường mảng khối; rỗng ⇒ <see cref="FieldDef.Label"/>.</summary>
        public Dictionary<string, string> Labels { get; } =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Các hàng DỌC, mỗi hàng ánh xạ khóa cột → giá trị. Cột EXPAND
        /// mang khóa riêng <see cref="Key(string,string)"/>.</summary>
        public List<Dictionary<string, FieldValue>> Rows { get; } = new();
    }

    /// <summary>Một cột KẾT QUẢ đã mở rộng: mục mẫu (rộng, số lẻ), định nghĩa
    /// trường, khóa tra trong ô dữ liệu ("SCREEN" hoặc "C:3"), tiêu đề.
    /// </summary>
    public sealed record FieldColumn(FieldItem Item, FieldDef Def, string Key, string Header, string? Sub);

    /// <summary>
    /// Cơ chế chung: MẪU (<see cref="FieldTemplate"/>) × BẢNG DỮ LIỆU
    /// (<see cref="FieldData"/>) → tiêu đề, ô chữ và độ rộng cột.
    /// </summary>
    public static class FieldTable
    {
        /// <summary>Định dạng số: dấu cách ngăn nhóm hàng nghìn và dấu chấm thập
        /// phân cố định để ổn định giữa các máy.</summary>
        public static readonly NumberFormatInfo Num = new()
        {
            NumberGroupSeparator = " ",
            NumberDecimalSeparator = ".",
            NumberGroupSizes = new[] { 3 },
        };

        /// <summary>Cột vẽ ra của mẫu (bỏ qua trường không thuộc danh mục, trường
        /// EXPAND không có mảng, và cột không có trong nguồn dữ liệu).</summary>
        public static List<FieldColumn> Columns(FieldTemplate t, FieldCatalog c, FieldData d)
        {
            var cols = new List<FieldColumn>();
            foreach (var it in t.Items)
            {
                var def = c.Find(it.Code);
                // The lookup uses the catalog's spelling of the code, but Available ignores case
                // anyway; a field missing from either place yields no column.
                if (def is null || !d.Available.Contains(def.Code)) continue;
                if (def.Expand)
                {
                    // An EXPAND field also needs an item list; its order is the column order, and
                    // an empty list yields no columns.
                    if (!d.Expand.TryGetValue(def.Code, out var subs)) continue;
                    foreach (var s in subs)
                    {
                        var key = FieldData.Key(def.Code, s);
                        // Nhãn gõ tay trong mẫu ("{}" thay bằng mục) được ưu tiên;
                        // sau đó là nhãn của nguồn dữ liệu, cuối cùng là nhãn mặc định.
                        string header = it.Label.Trim().Length > 0
                            ? it.Label.Replace("{}", s)
                            : d.Labels.TryGetValue(key, out var lb) ? lb : def.Label.Replace("{}", s);
                        // Example: item label "X{}" with items "1" and "2" of field "C" gives
                        // headers "X1" and "X2" with keys "C:1" and "C:2".
                        cols.Add(new FieldColumn(it, def, key, header, s));
                    }
                }
                else
                {
                    // Data labels are looked up by the plain code here, and no "{}" replacement is
                    // made.
                    string header = it.Label.Trim().Length > 0
                        ? it.Label
                        : d.Labels.TryGetValue(def.Code, out var lb) ? lb : def.Label;
                    cols.Add(new FieldColumn(it, def, def.Code, header, null));
                }
            }
            return cols;
        }

        /// <summary>
        /// Traces: (1299, "1299") at 2 decimals gives "1 299.00"; the same value at −1 gives
        /// "1299"; (0.5, null) at −1 gives "0.50"; (null, null) gives an empty string.
        /// </summary>
        public static string Format(FieldValue v, int decimals)
        {
            if (decimals >= 0 && v.Number is { } n) return Number(n, decimals);
            return v.Text ?? (v.Number is { } raw ? Number(raw, 2) : "");
        }

        /// <summary>Định dạng số theo số chữ số lẻ, luôn viết đủ số lẻ (kể cả
        /// chữ số 0 cuối). Số nhỏ hơn nửa đơn vị của chữ số lẻ cuối cùng được
        /// coi là 0.
        /// </summary>
        public static string Number(double v, int decimals)
        {
            // At 2 decimals eps is 0.005, so −0.004 becomes 0 and prints "0.00".
            double eps = 0.5 * Math.Pow(10, -decimals);
            if (Math.Abs(v) < eps) v = 0;
            // Groups of three are separated by a space and the decimal point is always a dot:
            // 1234567.891 at 2 decimals gives "1 234 567.89", and at 0 decimals gives "1 234 568".
            return v.ToString(decimals > 0 ? "#,##0." + new string('0', decimals) : "#,##0", Num);
        }

        /// <summary>Kết quả dựng: tiêu đề, dòng chữ (mỗi hàng dữ liệu = một dòng),
        /// độ rộng cột (rộng mẫu × cao chữ — 0 nếu tự động theo nội dung).</summary>
        public static (string[] Headers, List<string[]> Rows, double[] WidthsM) Build(FieldTemplate t,
            FieldCatalog c, FieldData d, double textHeight)
        {
            // Columns are built once, so the headers, every row and the widths share the same
            // order and length.
            var cols = Columns(t, c, d);
            var headers = cols.Select(x => x.Header).ToArray();
            // A row without a value for a column key gets an empty string, so every row array
            // still lines up with the headers.
            var rows = d.Rows.Select(r => cols.Select(x =>
                    r.TryGetValue(x.Key, out var v) ? Format(v, x.Item.Decimals) : "")
                .ToArray()).ToList();
            // Example: Width 8 at text height 2.5 gives 20; Width 0 gives 0, which means automatic
            // width.
            var widths = cols.Select(x => x.Item.Width > 0 ? x.Item.Width * textHeight : 0d).ToArray();
            return (headers, rows, widths);
        }
    }
}
