/*
 * Defines the column catalogs for five table kinds as static, pre-built FieldCatalog instances:
 * volume by section, volume by level, the data band under each section, the mine-road profile
 * table and the text under road cross-sections. Each catalog pairs a short kind code with a
 * display name, a description listing the drawing commands that use it, its full list of FieldDef
 * columns, and a DefaultRow. The DefaultRow names which of those columns appear by default and in
 * what order. All gathers the five catalogs and Get looks one up by its kind code, so callers
 * reach a catalog either through its static field or through a stored code.
 */

namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>
/// Danh mục trường dữ liệu cho 5 loại bảng:
/// - Khối lượng theo mặt cắt
/// - Khối lượng theo mức
/// - Bảng dưới mặt cắt ZALDELIA_LT_MATCAT
/// - Bảng trắc dọc đường mỏ
/// - Chữ dưới trắc ngang đường mỏ
/// </summary>
public static class FieldCatalogs
{
    public const string DefaultName = "Mặc định ZALDELIA";

    /// <summary>
    /// Kind codes stored in each catalog's Kind. Get matches them ignoring case, so "KLMC" and
    /// "klmc" both resolve to SectionVolumeTable. They must stay distinct even after case folding,
    /// since Get returns the first match in All.
    /// </summary>
    public const string SectionVolume = "klmc";
    public const string LevelVolume = "klmuc";
    public const string SectionBand = "bangmc";
    /// <summary>Bảng khối lượng trắc dọc tuyến đường mỏ.</summary>
    public const string RoadProfile = "dmdoc";
    /// <summary>Bảng chữ dưới hình trắc ngang đường mỏ.</summary>
    public const string RoadCross = "dmngang";

    /// <summary>
    /// Short alias so text columns fit on one line, while numeric columns spell out
    /// FieldValueKind.Number.
    /// </summary>
    private const FieldValueKind T = FieldValueKind.Text;

    /// <summary>
    /// Columns for the volume between consecutive sections. Keys are unique within a catalog but
    /// reused across catalogs (V_DAO, V_DAP, V_THUCBOC, KHOANG_CACH), and each catalog gives its
    /// own header, description and number format. Per its description, V_THUCBOC is cut minus fill
    /// divided by K: V_DAO 1000, V_DAP 200 and K 1.25 give 1000 − 160 = 840. Headers holding {} are
    /// exactly the fields flagged IsDynamic, yet this catalog is IsDynamic: false, so the catalog
    /// flag does not follow from its fields. The DefaultRow puts V_THUCBOC after V_LOP and TAN_LOP,
    /// although it precedes them in Fields.
    /// </summary>
    public static readonly FieldCatalog SectionVolumeTable = new(
        Kind: SectionVolume,
        DisplayName: "Khối lượng theo mặt cắt",
        Description: "Bảng khối lượng theo mặt cắt: ZALDELIA_LT_MATCAT, ZALDELIA_LT_KHOILUONG (đối chiếu mặt cắt), ZALDELIA_LT_KLMCVE, ZALDELIA_LT_CAPNHATBANG",
        IsDynamic: false,
        Fields: new List<FieldDef>
        {
            new("TU_MC", "Từ MC", "Tên mặt cắt đầu khoảng (\"Ven rìa\" ở khối đầu)", T),
            new("DEN_MC", "Đến MC", "Tên mặt cắt cuối khoảng", T),
            new("TEN_MC", "Mặt cắt", "Khoảng mặt cắt dạng \"1 → 2\"", T),
            new("KHOANG_CACH", "Khoảng cách / h' (m)", "Khoảng cách giữa 2 mặt cắt; dòng ven rìa là h'", FieldValueKind.Number),
            new("KC_CONGDON", "Khoảng cách cộng dồn (m)", "Cộng dồn khoảng cách giữa các mặt cắt", FieldValueKind.Number),
            new("S_DAO1", "Diện tích đào MC đầu (m²)", "Diện tích đào mặt cắt đầu khoảng", FieldValueKind.Number),
            new("S_DAO2", "Diện tích đào MC cuối (m²)", "Diện tích đào mặt cắt cuối khoảng", FieldValueKind.Number),
            new("S_DAO_TB", "Diện tích đào trung bình (m²)", "Trung bình cộng diện tích đào 2 mặt cắt", FieldValueKind.Number),
            new("V_DAO", "Khối lượng đào (m³)", "Thể tích đào giữa 2 mặt cắt (theo công thức đã chọn)", FieldValueKind.Number, Decimals: 0),
            new("V_DAO_LK", "Khối lượng đào lũy kế (m³)", "Cộng dồn thể tích đào", FieldValueKind.Number, Decimals: 0),
            new("S_DAP1", "Diện tích đắp MC đầu (m²)", "Diện tích đắp (bồi) mặt cắt đầu khoảng", FieldValueKind.Number),
            new("S_DAP2", "Diện tích đắp MC cuối (m²)", "Diện tích đắp (bồi) mặt cắt cuối khoảng", FieldValueKind.Number),
            new("V_DAP", "Khối lượng đắp (m³)", "Thể tích đắp giữa 2 mặt cắt", FieldValueKind.Number, Decimals: 0),
            new("V_THUCBOC", "Khối lượng thực bóc (m³)", "V đào − V đắp / K (khối lượng TIN: khi nhập hệ số K đắp; mặt cắt vẽ sẵn: luôn có, chưa nhập K thì K = 1)", FieldValueKind.Number, Decimals: 0),
            new("S_THAN1", "Diện tích than MC đầu (m²)", "Diện tích than (khoáng sản) mặt cắt đầu — khi khai vách / trụ vỉa", FieldValueKind.Number),
            new("S_THAN2", "Diện tích than MC cuối (m²)", "Diện tích than mặt cắt cuối", FieldValueKind.Number),
            new("V_THAN", "Khối lượng than (m³)", "Thể tích than (chia theo tỷ lệ diện tích than trong phần đào)", FieldValueKind.Number, Decimals: 0),
            new("V_DATDA", "Khối lượng đất đá (m³)", "V đào − V than", FieldValueKind.Number, Decimals: 0),
            new("V_LOP", "Khối lượng {} (m³)", "Thể tích từng lớp hatch (mặt cắt vẽ sẵn)", FieldValueKind.Number, Decimals: 0, Expand: true),
            new("TAN_LOP", "Tấn {} (t)", "Tấn = V lớp × tỷ trọng (lớp có nhập tỷ trọng)", FieldValueKind.Number, Decimals: 0, Expand: true),
            new("CONG_THUC", "Công thức", "Công thức đã dùng cho dòng (chóp cụt, TBC, ven rìa, tự nhập…)", T),
        },
        DefaultRow: new List<FieldItem>
        {
            FieldItem.Of("TU_MC", ""),
            FieldItem.Of("DEN_MC", ""),
            FieldItem.Of("KHOANG_CACH", ""),
            FieldItem.Of("S_DAO1", ""),
            FieldItem.Of("S_DAO2", ""),
            FieldItem.Of("V_DAO", ""),
            FieldItem.Of("S_DAP1", ""),
            FieldItem.Of("S_DAP2", ""),
            FieldItem.Of("V_DAP", ""),
            FieldItem.Of("V_LOP", ""),
            FieldItem.Of("TAN_LOP", ""),
            FieldItem.Of("V_THUCBOC", ""),
        });

    /// <summary>
    /// Columns for volumes split into elevation bands. MUC is the band text such as "+60 ÷ +70",
    /// and MUC_DUOI 60 and MUC_TREN 70 are its numeric limits. V_VL is the only dynamic, {}-headed
    /// field, holding one volume per material according to its description. TY_LE is the band's
    /// share of total cut, so a band cutting 250 m³ out of 1000 m³ shows 25. TY_LE uses number
    /// format index 1, while the volume columns use 0. The DefaultRow leaves out MUC_DUOI, MUC_TREN
    /// and TY_LE.
    /// </summary>
    public static readonly FieldCatalog LevelVolumeTable = new(
        Kind: LevelVolume,
        DisplayName: "Khối lượng theo mức",
        Description: "Bảng theo mức: ZALDELIA_LT_KHOILUONG (bảng tổng khối theo mức), ZALDELIA_LT_KLMUCMC, ZALDELIA_LT_KLMCVE, ZALDELIA_LT_CAPNHATBANG",
        IsDynamic: false,
        Fields: new List<FieldDef>
        {
            new("MUC", "Mức", "Dải mức \"+60 ÷ +70\"", T),
            new("MUC_DUOI", "Mức dưới (m)", "Cao độ dưới của dải", FieldValueKind.Number),
            new("MUC_TREN", "Mức trên (m)", "Cao độ trên của dải", FieldValueKind.Number),
            new("V_VL", "{} (m³)", "Thể tích đào từng vật liệu (khối lượng TIN)", FieldValueKind.Number, Decimals: 0, Expand: true),
            new("V_DAO", "Khối lượng đào (m³)", "Tổng đào của dải", FieldValueKind.Number, Decimals: 0),
            new("V_THAN", "Khối lượng than (m³)", "Than trong phần đào (khi khai vỉa)", FieldValueKind.Number, Decimals: 0),
            new("V_DATDA", "Khối lượng đất đá (m³)", "Đào − than", FieldValueKind.Number, Decimals: 0),
            new("TAN", "Khối lượng (tấn)", "Tấn theo tỷ trọng / công thức than từng vật liệu (khối lượng TIN)", FieldValueKind.Number, Decimals: 0),
            new("V_DAP", "Khối lượng đắp (m³)", "Đắp (bồi) của dải", FieldValueKind.Number, Decimals: 0),
            new("V_THUCBOC", "Khối lượng thực bóc (m³)", "Đào − đắp / K (khi nhập hệ số nở rời K của hệ tuyến / bảng; K = 0 thì cột tự ẩn)", FieldValueKind.Number, Decimals: 0),
            new("TY_LE", "Tỷ lệ đào (%)", "Phần trăm đào của dải trong tổng đào", FieldValueKind.Number, Decimals: 1),
        },
        DefaultRow: new List<FieldItem>
        {
            FieldItem.Of("MUC", ""),
            FieldItem.Of("V_VL", ""),
            FieldItem.Of("V_DAO", ""),
            FieldItem.Of("V_THAN", ""),
            FieldItem.Of("V_DATDA", ""),
            FieldItem.Of("TAN", ""),
            FieldItem.Of("V_DAP", ""),
            FieldItem.Of("V_THUCBOC", ""),
        });

    /// <summary>
    /// Rows of figures under each section. Here the catalog itself is IsDynamic: true, and CAO_BM
    /// with its {} header is the dynamic field, giving one elevation row per drawn surface. CHENH
    /// is start-of-period minus end-of-period elevation: 102.5 before and 100.0 after gives +2.5
    /// (cut), and 99.0 before and 100.0 after gives −1.0 (fill). The distance columns use number
    /// format index 1, while the elevation columns leave it unset. The DefaultRow shows only the
    /// surface elevations, the planned elevation and the cumulative distance.
    /// </summary>
    public static readonly FieldCatalog SectionBandTable = new(
        Kind: SectionBand,
        DisplayName: "Bảng dưới mặt cắt",
        Description: "Dải số liệu dưới mỗi mặt cắt ZALDELIA_LT_MATCAT (hộp Mặt cắt → thẻ Bảng dưới mặt cắt)",
        IsDynamic: true,
        Fields: new List<FieldDef>
        {
            new("CAO_BM", "Cao độ {}", "Cao độ từng bề mặt đang vẽ, ghi theo bước \"Ghi số mỗi\"", FieldValueKind.Number, Expand: true),
            new("CAO_DAU", "Cao độ đầu kỳ", "Cao độ bề mặt TRƯỚC (đầu kỳ) theo bước", FieldValueKind.Number),
            new("CAO_CUOI", "Cao độ cuối kỳ", "Cao độ bề mặt SAU (cuối kỳ, gồm kế hoạch vẽ trên mặt cắt) theo bước", FieldValueKind.Number),
            new("CAO_KH", "Cao độ kế hoạch", "Cao độ đường kế hoạch vẽ trên mặt cắt: theo bước + tại các đỉnh", FieldValueKind.Number),
            new("CHENH", "Chênh cao (m)", "Đầu kỳ − cuối kỳ (+ đào, − đắp) theo bước", FieldValueKind.Number),
            new("KHOANG_CACH", "Khoảng cách (m)", "Khoảng cách cộng dồn từ đầu trái mặt cắt", FieldValueKind.Number, Decimals: 1),
            new("KC_LE", "Khoảng cách lẻ (m)", "Khoảng cách giữa 2 vị trí ghi liền nhau (ghi ở giữa)", FieldValueKind.Number, Decimals: 1),
            new("DINH_DAU", "Cao độ đỉnh đầu kỳ", "Cao độ tại các đỉnh (điểm gãy) của đường đầu kỳ (bỏ đỉnh quá sát nhau)", FieldValueKind.Number),
            new("DINH_CUOI", "Cao độ đỉnh cuối kỳ", "Cao độ tại các đỉnh của đường cuối kỳ", FieldValueKind.Number),
            new("KC_DINH_DAU", "Khoảng cách đỉnh đầu kỳ", "Khoảng cách tại các đỉnh của đường đầu kỳ", FieldValueKind.Number, Decimals: 1),
            new("KC_DINH_CUOI", "Khoảng cách đỉnh cuối kỳ", "Khoảng cách tại các đỉnh của đường cuối kỳ", FieldValueKind.Number, Decimals: 1),
        },
        DefaultRow: new List<FieldItem>
        {
            FieldItem.Of("CAO_BM", ""),
            FieldItem.Of("CAO_KH", ""),
            FieldItem.Of("KHOANG_CACH", ""),
        });

    /// <summary>
    /// Rows under the longitudinal profile of a mine road, one value per stake. DAO_DAP is natural
    /// minus design, so natural 152.3 over design 150.0 gives +2.3 (cut). KC_CONGDON runs from the
    /// route start, so stakes 20 m and then 15 m apart put the third stake at 35. No field here
    /// sets DefaultNumberFormatIndex or IsDynamic. The DefaultRow follows Fields order and omits
    /// only the cross-section areas F_DAO and F_DAP.
    /// </summary>
    public static readonly FieldCatalog RoadProfileTable = new(
        Kind: RoadProfile,
        DisplayName: "Bảng trắc dọc đường mỏ",
        Description: "Bảng dưới trắc dọc tuyến đường mỏ: ZALDELIA_DM_TRACDOC, ZALDELIA_DM_TUYEN, ZALDELIA_DM_CAPNHAT",
        IsDynamic: true,
        Fields: new List<FieldDef>
        {
            new("CAO_TK", "Cao độ thiết kế (m)", "Cao độ đường đỏ tại cọc", FieldValueKind.Number),
            new("CAO_TN", "Cao độ tự nhiên (m)", "Cao độ địa hình tại cọc", FieldValueKind.Number),
            new("DAO_DAP", "Đào (+) / đắp (−) tại tim (m)", "Tự nhiên − thiết kế tại cọc", FieldValueKind.Number),
            new("DOC", "Độ dốc (%) / chiều dài (m)", "Độ dốc + chiều dài từng đoạn đường đỏ", FieldValueKind.Number),
            new("KC_LE", "Khoảng cách lẻ (m)", "Khoảng cách giữa 2 cọc liền nhau", FieldValueKind.Number),
            new("KC_CONGDON", "Khoảng cách cộng dồn (m)", "Từ đầu tuyến tới cọc", FieldValueKind.Number),
            new("TEN_COC", "Tên cọc", "Tên cọc", T),
            new("LY_TRINH", "Lý trình", "Lý trình Km + m", T),
            new("BINH_DO", "Bình đồ", "Bình đồ duỗi thẳng: cong trái / phải, tên đỉnh, R", T),
            new("F_DAO", "Diện tích đào (m²)", "Diện tích đào nền tại cọc (trắc ngang)", FieldValueKind.Number),
            new("F_DAP", "Diện tích đắp (m²)", "Diện tích đắp nền tại cọc (trắc ngang)", FieldValueKind.Number),
        },
        DefaultRow: new List<FieldItem>
        {
            FieldItem.Of("CAO_TK", ""),
            FieldItem.Of("CAO_TN", ""),
            FieldItem.Of("DAO_DAP", ""),
            FieldItem.Of("DOC", ""),
            FieldItem.Of("KC_LE", ""),
            FieldItem.Of("KC_CONGDON", ""),
            FieldItem.Of("TEN_COC", ""),
            FieldItem.Of("LY_TRINH", ""),
            FieldItem.Of("BINH_DO", ""),
        });

    /// <summary>
    /// Text lines under each road cross-section. TEN_LT, CAO and DIEN_TICH are combined lines:
    /// stake plus chainage, "TK … TN …", and "F đào … F đắp …" with ditch and berm areas when
    /// present. The remaining fields carry the same values one per row, and the DefaultRow uses
    /// only the three combined lines.
    /// </summary>
    public static readonly FieldCatalog RoadCrossTable = new(
        Kind: RoadCross,
        DisplayName: "Chữ dưới trắc ngang đường mỏ",
        Description: "Các dòng chữ dưới mỗi trắc ngang: ZALDELIA_DM_TRACNGANG, ZALDELIA_DM_TUYEN, ZALDELIA_DM_CAPNHAT",
        IsDynamic: true,
        Fields: new List<FieldDef>
        {
            new("TEN_LT", "Cọc + lý trình", "Tên cọc và lý trình (dòng đầu, chữ to)", T),
            new("CAO", "Cao độ TK / TN", "\"TK … TN …\" tại tim", FieldValueKind.Number),
            new("DIEN_TICH", "Diện tích", "\"F đào … F đắp …\" (+ F rãnh, F bờ khi có)", FieldValueKind.Number),
            new("TEN_COC", "Tên cọc", "Tên cọc", T),
            new("LY_TRINH", "Lý trình", "Lý trình", T),
            new("CAO_TK", "TK", "Cao độ thiết kế tại tim", FieldValueKind.Number),
            new("CAO_TN", "TN", "Cao độ tự nhiên tại tim", FieldValueKind.Number),
            new("F_DAO", "F đào", "Diện tích đào (m²)", FieldValueKind.Number),
            new("F_DAP", "F đắp", "Diện tích đắp (m²)", FieldValueKind.Number),
            new("F_RANH", "F rãnh", "Diện tích đào rãnh (m²)", FieldValueKind.Number),
            new("F_BO", "F bờ", "Diện tích bờ an toàn (m²)", FieldValueKind.Number),
        },
        DefaultRow: new List<FieldItem>
        {
            FieldItem.Of("TEN_LT", ""),
            FieldItem.Of("CAO", ""),
            FieldItem.Of("DIEN_TICH", ""),
        });

    /// <summary>
    /// This property must stay below the five catalog fields, because static initializers run in
    /// textual order and referencing fields declared later would put nulls into All. The list order
    /// is also the order Get searches.
    /// </summary>
    public static IReadOnlyList<FieldCatalog> All { get; } = new List<FieldCatalog>
    {
        SectionVolumeTable,
        LevelVolumeTable,
        SectionBandTable,
        RoadProfileTable,
        RoadCrossTable,
    };

    /// <summary>
    /// Performs a linear, case-insensitive search on Kind that returns the first match. An unknown
    /// or null kind matches nothing and throws ArgumentException naming the requested kind, so
    /// callers never receive null.
    /// </summary>
    public static FieldCatalog Get(string kind) =>
        All.FirstOrDefault(c => string.Equals(c.Kind, kind, StringComparison.OrdinalIgnoreCase))
        ?? throw new ArgumentException($"Không có loại bảng \"{kind}\".");
}
