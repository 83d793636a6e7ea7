/*
 * Holds one design cross-section and its assembly flags, with defaults for steel size, embed
 * depth, overlap and clamp count. Title and BlockKey are derived and excluded from JSON. SafeName
 * turns arbitrary text into a name that uses only ASCII letters, digits, '-' and '_'.
 */
using System.Globalization;
using System.Linq;

namespace DraneVik.Plugin.Features.Passport.Logic
{
    public sealed class SupportProfile
    {
        public string Code { get; set; } = "";
        /// <summary>Diện tích danh định Sđ, m².</summary>
        public double NominalArea { get; set; }
        public string Steel { get; set; } = "CBII-22";
        public double SteelHeight { get; set; } = 110;      // h — chiều cao tiết diện thép
        public double SteelWidth { get; set; } = 130;       // bề rộng tiết diện thép
        public double Embed { get; set; } = 250;            // độ chôn chống
        public double Overlap { get; set; } = 350;          // ole — chiều dài đoạn chồng mối nối
        public ProfileKind Kind { get; set; }
        public bool Verified { get; set; }
        public double Width { get; set; }                   // B
        public double Height { get; set; }                  // H
        public double CrownRadius { get; set; }
        public double ShoulderRadius { get; set; }
        public double TopWidth { get; set; }
        public double Excavation { get; set; }
        public double CrownAngle { get; set; }
        public string Note { get; set; } = "";
        public int JointGongs { get; set; } = 3;
        public bool CrownGong { get; set; } = true;         // vòng đệm ở đỉnh
        public bool ColumnGong { get; set; } = true;        // hai vòng đệm thân cột
        public bool Vang { get; set; } = true;              // vàng gỗ
        public bool Giang { get; set; } = true;             // giằng thép
        public string Group { get; set; } = "";             // nhóm hiển thị
        /// <summary>Mã, kèm diện tích Sđ nếu mã chưa chứa nó.</summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public string Title => NominalArea > 0 && !Code.Contains(NominalArea.ToString("0.0", CultureInfo.InvariantCulture))
            && !Code.Contains(NominalArea.ToString("0.0", Vi))
            ? Code + " · Sđ " + NominalArea.ToString("0.0", Vi) + " m²"
            : Code;
        /// <summary>Khóa block nội bộ.</summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public string BlockKey => BlockNames.Key(Code);

        /// <summary>Tên an toàn: chữ/số ASCII và '-' giữ nguyên, ký tự khác thành '_'; rỗng thì "VI".</summary>
        public static string SafeName(string s)
        {
            // The text is trimmed, uppercased, stripped of any character that is not an ASCII
            // letter, digit or '-', and freed of leading and trailing '_'. Example: " a b " gives
            // "A_B", and "đ1" gives "1".
            string r = new string(s.Trim().ToUpperInvariant().Select(c => (char.IsLetterOrDigit(c) && c < 128) || c == '-' ? c : '_').ToArray()).Trim('_');
            return r.Length == 0 ? "VI" : r;
        }

        public override string ToString() => Title;

        /// <summary>
        /// Title prints the area with this culture's comma decimal, and checks Code for both that
        /// and the invariant form. Example: area 12.3 is left off for Code "X-12.3" and for
        /// "X-12,3".
        /// </summary>
        static readonly CultureInfo Vi = CultureInfo.GetCultureInfo("vi-VN");
    }
}
