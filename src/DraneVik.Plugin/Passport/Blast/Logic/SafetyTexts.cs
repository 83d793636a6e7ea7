/*
 * Supplies the fixed safety-technique wording for a blasting passport, chosen by face rock type.
 * Two seven-item arrays share their first six strings and differ only in the last. Items picks one
 * array, and NumberedItems prefixes each text with its 1-based position through NumberFormat.
 * Callers therefore get the same items in the same order, either raw or numbered.
 */
namespace DraneVik.Plugin.Features.Passport.Blast.Logic;

/// <summary>The 7 standard safety-technique items. Item 7 differs by rock mass — guard distance
/// > 150 m / > 50 m in coal, > 200 m / > 80 m in rock; everything else is shared.</summary>
public static class SafetyTexts
{
    public const string Title = "BIỆN PHÁP KỸ THUẬT AN TOÀN ĐỐI VỚI CÔNG TÁC KHOAN NỔ MÌN";

    /// <summary>
    /// Composite format applied with the invariant culture, where index 0 is the item's 1-based
    /// position: the first item gets "1/ " and the seventh gets "7/ ".
    /// </summary>
    public const string NumberFormat = "{0}/ ";

    public const string KipNote = "* Ghi chú: Trong trường hợp không có đúng 3 loại kíp trên theo hộ chiếu, phân xưởng có thể lĩnh 3 loại kíp thay thế sao cho phải đảm bảo 3 loại kíp lĩnh với số tương tự từ nhỏ đến cao: VD(2,3,4; 5,6,7...)";

    private const string Item1 = "Chỉ cho phép tiến hành khoan nổ khi đảm bảo các điều kiện về thông gió, đo  khí nồng độ khí CH4 , CO2  và các khí độc khác đảm bảo quy định (CH4 <1%).";
    private const string Item2 = "Hàng ca nếu tình hình địa chất thay đổi, Quản đốc, phó quản đốc phân xưởng lập hộ chiếu khoan nổ mìn cho phù hợp không đựơc lập với lượng vật liệu nổ quá hộ chiếu quy định) và nguời chỉ huy phải chỉ đạo trực tiếp công việc nổ mìn tại hiện trường. Khi nổ mìn phải có tín hiệu còi.";
    private const string Item3 = "Củng cố lò đảm bảo kỹ thuật cơ bản, cắt điện, bố trí canh gác chặt chẽ theo quy định.";
    private const string Item4 = "Trước và sau mỗi lần nổ mìn việc thông gió đo kiểm tra hàm lượng khí mỏ phải thực hiện đầy đủ và theo quy chuẩn quy định. Mọi người phải tuân thủ theo sự chỉ huy của người chỉ huy nổ mìn, người chỉ huy nổ mìn phải thực hiện công tác nổ mìn theo đúng quy chuẩn.";
    private const string Item5 = "Kiểm tra nếu thấy có mìn câm nguời chỉ huy nổ mìn phải trực tiếp chỉ đạo thợ mìn xử lý theo đúng quy chuẩn quy định.";
    private const string Item6 = "Chỉ dùng nguồn điện của máy bắn mìn phòng nổ đã kiểm định và đảm bảo tuyệt đối an toàn về nguồn nổ để làm nguồn điện khởi nổ.";
    private const string Item7Than = "Trước khi thực hiện nạp nổ mìn người chỉ huy nổ mìn phải đuổi hết người ra vị trí an toàn, bố trí người canh gác cách vị trí nổ mìn > 150m theo đường thẳng và > 50 m khi có cúp (xem sơ đồ gác mìn).";
    private const string Item7Da = "Trước khi thực hiện nạp nổ mìn người chỉ huy nổ mìn phải đuổi hết người ra vị trí an toàn, bố trí người canh gác cách vị trí nổ mìn > 200m theo đường thẳng và > 80 m khi có cúp (xem sơ đồ gác mìn).";

    /// <summary>
    /// Array position is the printed order, and NumberedItems numbers by position, so reordering
    /// entries here renumbers them on the sheet.
    /// </summary>
    private static readonly string[] ThanItems =
    { Item1, Item2, Item3, Item4, Item5, Item6, Item7Than };

    private static readonly string[] DaItems =
    { Item1, Item2, Item3, Item4, Item5, Item6, Item7Da };

    /// <summary>
    /// Only Da selects the rock list; Than and any other enum value fall through to the coal list.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<string> Items(FaceRock rock)
        => rock == FaceRock.Da ? DaItems : ThanItems;

    public static System.Collections.Generic.IReadOnlyList<string> NumberedItems(FaceRock rock)
    {
        var items = Items(rock);
        // Built fresh on each call, so the shared item arrays are never changed and always stay
        // unnumbered.
        var numbered = new string[items.Count];
        // Count is 7 for either rock, matching both array initialisers.
        for (int i = 0; i < items.Count; i++)
            numbered[i] = string.Format(System.Globalization.CultureInfo.InvariantCulture, NumberFormat, i + 1) + items[i];
        return numbered;
    }
}
