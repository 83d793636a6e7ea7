/*
 * Holds one blast site: its holes, site-wide default values, catalogues of delays and explosives,
 * and the links and start points that join holes. Per-hole values are nullable, and the DOf to FOf
 * helpers fall back to the site defaults. Delays, explosives and holes are looked up by name with
 * case ignored. Links and Starts refer to holes only by name string, so Rename and PruneLinks keep
 * them in step when holes are renamed or removed.
 */
namespace DraneVik.Plugin.Features.Blasting.Logic;

/// <summary>Quan hệ nối giữa hai lỗ. From-To = "nổ trước, nổ sau".</summary>
public sealed class BlastLink
{
    /// <summary>
    /// These hold hole names that Rename and PruneLinks compare with case ignored; PruneLinks
    /// removes a link whose ends name no current hole or the same hole twice.
    /// </summary>
    public string From { get; set; } = "";
    public string To { get; set; } = "";
    public string Delay { get; set; } = "";
}

/// <summary>Một giây trì hoãn được phép dùng. Ms là con số để TÍNH; Name là chữ để in.</summary>
public sealed class DelayItem
{
    public string Name { get; set; } = "";
    public double Ms { get; set; }
    public string Note { get; set; } = "";
}

/// <summary>Một loại thuốc nổ.</summary>
public sealed class ExplosiveItem
{
    public string Name { get; set; } = "";
    public double Density { get; set; }

    /// <summary>Khối lượng thuốc trên một mét dài (kg/m). Null là không khai.</summary>
    public double? KgPerM { get; set; }
    public bool WaterResistant { get; set; }
    public string Note { get; set; } = "";
}

/// <summary>
/// Bãi nổ — tập lỗ khoan của MỘT bãi nổ cùng các quan hệ nối giữa chúng.
/// </summary>
public sealed class BlastSite
{
    /// <summary>Tên bãi nổ — "Bãi nổ 1".</summary>
    public string Name { get; set; } = "Bãi nổ 1";

    // ---- Khởi tạo từ bảng khoan ------------------------------------------

    /// <summary>Tên file bảng khoan đã nạp — hiện ra để biết số lỗ này nạp từ ca khoan nào.</summary>
    public string Source { get; set; } = "";

    /// <summary>Các lỗ khoan của bãi.</summary>
    public List<BlastHoleRec> Holes { get; set; } = new();

    /// <summary>
    /// These are the site-wide fallbacks that DOf, HOf, WOf, AOf and BOf use when a hole's own
    /// value is null.
    /// </summary>
    public double D { get; set; } = 105;
    public double H { get; set; } = 10;
    public double W { get; set; } = 4;
    public double A { get; set; } = 5;
    public double B { get; set; } = 5;

    /// <summary>Độ cứng đá f mặc định cho cả bãi.</summary>
    public double F { get; set; }

    /// <summary>Góc mặt tự do (độ). Null là chưa khai.</summary>
    public double? FreeFaceAngle { get; set; }

    public bool FaceGuessed { get; set; }

    /// <summary>
    /// A hole with no D value gets 105 from the site default, while one with D 89 keeps 89; FOf
    /// falls back to F, which starts at 0.
    /// </summary>
    public double DOf(BlastHoleRec h) => h.D ?? D;
    public double HOf(BlastHoleRec h) => h.H ?? H;
    public double WOf(BlastHoleRec h) => h.W ?? W;
    public double AOf(BlastHoleRec h) => h.A ?? A;
    public double BOf(BlastHoleRec h) => h.B ?? B;
    public double FOf(BlastHoleRec h) => h.F ?? F;

    /// <summary>Vị trí mỗi lỗ theo tên.</summary>
    public Dictionary<string, double[]> Places { get; set; } = new();

    // ---- Giây trì hoãn ----------------------------------------------------

    /// <summary>Danh mục giây được phép dùng.</summary>
    public List<DelayItem> Delays { get; set; } = DefaultDelays();

    /// <summary>Kíp trong lỗ mặc định.</summary>
    public string DefaultInHole { get; set; } = "400 ms";

    /// <summary>Kíp trong lỗ của từng lỗ — tên ghi trên bảng khoan (cột Kíp trong lỗ),
    /// rỗng là dùng mặc định bên trên.</summary>
    public string InHoleOf(BlastHoleRec h) => h.InHole.Trim().Length > 0 ? h.InHole.Trim() : DefaultInHole;

    /// <summary>Tìm giây đúng tên — so không phân biệt hoa thường, bỏ khoảng trắng hai đầu.</summary>
    public DelayItem? FindDelay(string name) => Delays.FirstOrDefault(
        d => string.Equals(d.Name.Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Both names are trimmed, case is ignored and the first match wins, the same as FindDelay.
    /// </summary>
    public ExplosiveItem? FindExplosive(string name) => Explosives.FirstOrDefault(
        d => string.Equals(d.Name.Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Only the query is trimmed and the stored name is compared as it is; case is ignored, so "l1"
    /// finds L1 and NextName never hands out a name that differs only in case.
    /// </summary>
    public BlastHoleRec? FindHole(string name) => Holes.FirstOrDefault(
        h => string.Equals(h.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));

    public List<BlastLink> Links { get; set; } = new();
    /// <summary>
    /// These are hole names, and PruneLinks drops any that no longer name a hole.
    /// </summary>
    public List<string> Starts { get; set; } = new();
    /// <summary>
    /// These default names match entries of DefaultDelays, as DefaultInHole does with "400 ms".
    /// </summary>
    public string AutoInRow { get; set; } = "25 ms";
    public string AutoBetween { get; set; } = "42 ms";
    public double NearDistance { get; set; } = 8;
    public double MinGapMs { get; set; } = 8;
    public double Q { get; set; } = 0.4;
    public double StemMin { get; set; } = 3;

    /// <summary>Thuốc nổ được phép dùng.</summary>
    public List<ExplosiveItem> Explosives { get; set; } = DefaultExplosives();

    /// <summary>Loại dùng cho toàn bãi.</summary>
    public string Explosive { get; set; } = "ANFO";

    /// <summary>Loại dùng khi nước trong lỗ cao quá <see cref="PumpLimit"/>.</summary>
    public string WaterExplosive { get; set; } = "Nhũ tương chịu nước";

    /// <summary>
    /// This is the threshold for NeedsWaterExplosive. With the default 1.0, Water 1.0 needs no
    /// water-resistant charge but Water 1.01 does, and a hole with no Water value never does. The
    /// 1e-9 margin keeps a value equal to the limit from counting as above it through rounding.
    /// </summary>
    public double PumpLimit { get; set; } = 1.0;

    /// <summary>Lỗ có nước cao quá <see cref="PumpLimit"/> thì phải nạp thuốc chịu nước.</summary>
    public bool NeedsWaterExplosive(BlastHoleRec h) => h.Water.HasValue && h.Water.Value > PumpLimit + 1e-9;

    public int DetPerHole { get; set; } = 1;

    /// <summary>Tính nạp theo chiều dài thực khoan.</summary>
    public bool ChargeOnActual { get; set; } = true;

    public double DepthTolerance { get; set; } = 0.5;

    public int Scale { get; set; } = 500;
    public string Title { get; set; } = "";

    public string Basis { get; set; } = "";
    public DateTime Saved { get; set; }

    /// <summary>Các giây mặc định nếu chưa khai.</summary>
    public static List<DelayItem> DefaultDelays() => new()
    {
        new DelayItem { Name = "0 ms", Ms = 0, Note = "nối tức thời" },
        new DelayItem { Name = "17 ms", Ms = 17 },
        new DelayItem { Name = "25 ms", Ms = 25 },
        new DelayItem { Name = "42 ms", Ms = 42 },
        new DelayItem { Name = "65 ms", Ms = 65 },
        new DelayItem { Name = "100 ms", Ms = 100 },
        new DelayItem { Name = "400 ms", Ms = 400, Note = "kíp trong lỗ" },
    };

    /// <summary>
    /// Returns a fresh list on every call, with KgPerM left null on every item; the names match the
    /// defaults of Explosive and WaterExplosive.
    /// </summary>
    public static List<ExplosiveItem> DefaultExplosives() => new()
    {
        new ExplosiveItem
        {
            Name = "ANFO", Density = 0.85, WaterResistant = false,
            Note = "thuốc nổ rời, không chịu nước",
        },
        new ExplosiveItem
        {
            Name = "Nhũ tương chịu nước", Density = 1.15, WaterResistant = true,
        },
        new ExplosiveItem
        {
            Name = "Thuốc nổ thỏi chịu nước", Density = 1.0, WaterResistant = true,
        },
    };

    public FrontRowMode FrontMode { get; set; }

    public AutoLinkMode AutoMode { get; set; }

    /// <summary>
    /// Changes only link ends and start entries equal to oldName, ignoring case. It does not touch
    /// Holes or Places, so the hole's own Name must also be changed for the links to keep
    /// resolving.
    /// </summary>
    public void Rename(string oldName, string newName)
    {
        foreach (var l in Links)
        {
            if (string.Equals(l.From, oldName, StringComparison.OrdinalIgnoreCase)) l.From = newName;
            if (string.Equals(l.To, oldName, StringComparison.OrdinalIgnoreCase)) l.To = newName;
        }
        for (var i = 0; i < Starts.Count; i++)
            if (string.Equals(Starts[i], oldName, StringComparison.OrdinalIgnoreCase)) Starts[i] = newName;
    }

    /// <summary>
    /// Bỏ quan hệ nói về lỗ không còn trong bãi, quan hệ nối một lỗ vào chính nó, và điểm
    /// bắt đầu không còn lỗ. Trả về số quan hệ đã bỏ.
    /// </summary>
    public int PruneLinks()
    {
        // The name set ignores case, matching how links are compared. With holes L1 and L2, the
        // links L1→L2, L2→l2 and L1→L3 leave only L1→L2, and the method returns 2.
        var names = new HashSet<string>(Holes.Select(h => h.Name), StringComparer.OrdinalIgnoreCase);
        var n = Links.RemoveAll(l => !names.Contains(l.From) || !names.Contains(l.To)
                                        || string.Equals(l.From, l.To, StringComparison.OrdinalIgnoreCase));
        Starts.RemoveAll(s => !names.Contains(s));
        return n;
    }
}
