using System;
using System.Collections.Generic;
using System.Globalization;
using DraneVik.Plugin.Features.Passport.Logic;

namespace DraneVik.Plugin.Features.Passport.UI;

/// <summary>Một dòng bảng tiết diện / biên đào hộ chiếu: mọi ô nhập tay dạng chuỗi;
/// <see cref="From"/> điền từ profile, <see cref="To"/> kiểm tra từng ô (rỗng / sai)
/// và dựng lại profile; <see cref="Verified"/> đóng-dấu đã kiểm tra.</summary>
public sealed class ProfileRow
{
    public const string Vom = "Vòm", Thang = "Hình thang";

    public string Code { get; set; } = "";               // SVP-2-1
    public string Sd { get; set; } = "";                 // Sd (m²)
    public string Kind { get; set; } = Vom;              // Hình dạng (combo)
    public string B { get; set; } = "";
    public string H { get; set; } = "";
    public string Rn { get; set; } = "";                 // Bán kính vòm
    /// <summary>Bán kính vai (Rv) — riêng cho tiết diện vòm. Trống = Rn.</summary>
    public string Rv { get; set; } = "";                 // Bán kính vai (vòm)
    public string Bt { get; set; } = "";                 // Chiều rộng đỉnh (hình thang)
    public string Steel { get; set; } = "CBII-22";        // Kiểu thép (combo)
    public string Hs { get; set; } = "";                 // Chiều cao thép Hs
    public string Ws { get; set; } = "";                 // Bề rộng cánh thép Ws
    public string T { get; set; } = "";                  // T (1 sườn)
    public string Embed { get; set; } = "250";            // M chôn sâu đáy hông
    public string Overlap { get; set; } = "350";          // N giao chân thép
    public string CrownAngle { get; set; } = "";          // Phóng đỉnh vòm
    public bool Verified { get; set; }                   // đóng-dấu sửa lại số tra
    /// <summary>Nhóm vẽ.</summary>
    public string Group { get; set; } = "";
    /// <summary>Số gông mỗi mối nối (trống = 3).</summary>
    public string JointGongs { get; set; } = "3";
    public bool CrownGong { get; set; } = true;
    public bool ColumnGong { get; set; } = true;
    // Nguồn dựng hình — lưu vào bộ hộ chiếu.
    public bool Vang { get; set; } = true;
    public bool Giang { get; set; } = true;
    public string Note { get; set; } = "";

    /// <summary>Sd từ hình học (m²).</summary>
    public string SdCalc { get; set; } = "";
    /// <summary>Diện tích sử dụng từ hình học (m²).</summary>
    public string Ssd { get; set; } = "";
    /// <summary>T tính từ hình học.</summary>
    public string TUsed { get; set; } = "";

    static string S(double v) => v == 0 ? "" : v.ToString("0.###", CultureInfo.InvariantCulture);
    public static ProfileRow From(SupportProfile p) => new ProfileRow()
    {
        Code = p.Code, Sd = S(p.NominalArea), Kind = p.Kind == ProfileKind.Vom ? Vom : Thang,
        B = S(p.Width), H = S(p.Height), Rn = S(p.CrownRadius), Rv = S(p.ShoulderRadius), Bt = S(p.TopWidth),
        Steel = p.Steel, Hs = S(p.SteelHeight), Ws = S(p.SteelWidth), T = S(p.Excavation),
        Embed = p.Embed.ToString("0.###", CultureInfo.InvariantCulture),
        Overlap = S(p.Overlap), CrownAngle = S(p.CrownAngle), Verified = p.Verified, Note = p.Note,
        Group = p.Group,
        JointGongs = p.JointGongs.ToString(CultureInfo.InvariantCulture),
        CrownGong = p.CrownGong, ColumnGong = p.ColumnGong, Vang = p.Vang, Giang = p.Giang
    }.Also(x => x.Compute(p));

    /// <summary>Tính các ô xem trước từ hình học profile ("—" khi profile không hợp lệ).</summary>
    public void Compute(SupportProfile p)
    {
        if (ProfileGeometry.Validate(p) is not null) { SdCalc = Ssd = TUsed = "—"; return; }
        SdCalc = ProfileGeometry.ExcavatedArea(p).ToString("0.00", CultureInfo.InvariantCulture);
        Ssd = ProfileGeometry.UsableArea(p).ToString("0.00", CultureInfo.InvariantCulture);
        TUsed = ProfileGeometry.ExcavationOffset(p).ToString("0", CultureInfo.InvariantCulture);
    }

    /// <summary>Từ dạng hiển thị sang profile + báo từng lỗi kiểm tra (rỗng/sai) vào <paramref name="err"/>.</summary>
    public SupportProfile To(List<string> err)
    {
        string who = Code.Trim().Length > 0 ? Code.Trim() : "(chưa đặt mã)";
        double D(string s, string what, bool required)
        {
            if (s.Trim().Length == 0) { if (required) err.Add($"{who}: thiếu {what}"); return 0; }
            if (Survey.UI.CoordSystemDialog.Num(s, out double v) && v >= 0) return v;
            err.Add($"{who}: {what} \"{s}\" không hợp lệ");
            return 0;
        }
        // Số gông mỗi mối nối: trống → 3; sai → báo lỗi và dùng 3.
        int Gongs()
        {
            if (JointGongs.Trim().Length == 0) return 3;
            if (int.TryParse(JointGongs.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int g) && g is >= 0 and <= 6)
                return g;
            err.Add($"{who}: số gông mỗi mối nối \"{JointGongs}\" phải là số nguyên 0 – 6");
            return 3;
        }

        bool vom = Kind != ProfileRow.Thang;
        string steel = Steel.Trim();
        ProfileCatalog.Steels.TryGetValue(steel.ToUpperInvariant(), out var sect);   // mặc định CBII-22 / tự nhập mm
        var p = new SupportProfile
        {
            Code = Code.Trim(), NominalArea = D(Sd, "Sd", false),        // Sd TÙY CHỌN (hình học bù)
            Kind = vom ? ProfileKind.Vom : ProfileKind.HinhThang,
            Width = D(B, "chiều rộng", true), Height = D(H, "chiều cao", true),
            CrownRadius = vom ? D(Rn, "bán kính vòm", true) : 0,
            ShoulderRadius = vom ? (Rv.Trim().Length == 0 ? D(Rn, "", false) : D(Rv, "bán kính vai", true)) : 0,
            TopWidth = vom ? 0 : D(Bt, "rộng đỉnh", true),
            Steel = steel,
            SteelHeight = Hs.Trim().Length == 0 && sect.H > 0 ? sect.H : D(Hs, "chiều cao thép", true),
            SteelWidth = Ws.Trim().Length == 0 && sect.B > 0 ? sect.B : D(Ws, "bề rộng cánh thép", true),
            Excavation = D(T, "T", false),                                // T TÙY CHỌN
            Embed = D(Embed, "M chôn sâu", false), Overlap = D(Overlap, "N giao thép", false),
            CrownAngle = D(CrownAngle, "phóng đỉnh", false),
            Verified = Verified, Note = Note.Trim(),
            Group = Group.Trim(),
            JointGongs = Gongs(), CrownGong = CrownGong, ColumnGong = ColumnGong,
            Vang = Vang, Giang = Giang
        };
        if (ProfileGeometry.Validate(p) is { } e) err.Add(e);
        return p;
    }
}
