/*
 * Builds and maintains the survey tolerance table. Default() constructs every grade and the shared
 * limits. Merge() tops up a table loaded with a project by appending default grades and limits
 * whose keys are absent. Upgrade() swaps provisional grades for the default grade with the same
 * key, once per version step. Grades are matched only by Key, so Find, Merge and Upgrade all
 * depend on keys being unique and stable. Plan and height grades share one list and are told apart
 * only by the Height flag, while Merge and Upgrade both change this instance in place.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Serialization;

namespace DraneVik.Plugin.Features.Survey.Logic
{
    /// <summary>
    /// Bảng hạn sai tra TCVN 10673:2015.
    ///
    /// Hạng tra theo khoá (Key), không theo số hiệu điều khoản. Với các hạng
    /// TCVN không quy định sai số khép, f_β = 2·m_β·√n theo thông lệ.
    ///
    /// Mọi ngưỡng nên được đối chiếu đúng điều khoản của bản TCVN đang hiệu lực.
    /// </summary>
    public sealed class ToleranceTable
    {
        /// <summary>
        /// Tables whose Version is below this value are rewritten by Upgrade, and Default() stamps
        /// each new table with it.
        /// </summary>
        public const int CurrentVersion = 2;
        /// <summary>
        /// Defaults to 0 when absent, so a table deserialized without a Version counts as older
        /// than CurrentVersion and gets upgraded.
        /// </summary>
        public int Version { get; set; }

        /// <summary>Ngưỡng giếng đứng, tra từ Limits.</summary>
        [JsonIgnore]
        public ShaftLimits Shaft => new ShaftLimits(Limits);

        /// <summary>
        /// Nâng bảng cũ lên phiên bản hiện hành: các hạng tạm (Provisional) được
        /// thay bằng hạng mặc định cùng khoá. Trả tên các hạng vừa đổi; idempotent
        /// theo Version.
        /// </summary>
        public List<string> Upgrade()
        {
            // Collects the display names of the replaced grades for the caller; it is returned
            // empty when nothing changed or the table is already current.
            var up = new List<string>();
            // This guard makes repeated calls do nothing once the version is current, so
            // provisional rows edited after an upgrade are not reset again.
            if (Version >= CurrentVersion) return up;
            // ToDictionary throws on duplicate keys, so every Key in the default grade list must
            // stay unique or Upgrade fails for old tables.
            var defs = Default().Grades.ToDictionary(g => g.Key);
            // An indexed loop is used because rows are replaced in place, and a foreach over
            // Grades could not assign to its element.
            for (int i = 0; i < Grades.Count; i++)
            {
                // A provisional grade whose key has no default counterpart is left untouched and
                // stays provisional.
                if (Grades[i].Provisional && defs.TryGetValue(Grades[i].Key, out var d))
                {
                    // The whole row is swapped for the default object, so any edits made on the
                    // provisional grade are lost; its position in the list is kept.
                    Grades[i] = d;
                    // Records the default's Name, which may differ from the Name of the row it
                    // replaced.
                    up.Add(d.Name);
                }
            }
            // Version is set even when no grade matched, so the replacement pass runs at most once
            // per table.
            Version = CurrentVersion;
            return up;
        }
        /// <summary>
        /// Merge only appends to this list and Upgrade only replaces rows in place, so the existing
        /// order of a project's grades is preserved.
        /// </summary>
        public List<ToleranceGrade> Grades { get; set; } = new List<ToleranceGrade>();

        /// <summary>
        /// Ngưỡng dùng chung tra theo khoá. Bảng lưu kèm dự án thiếu khoá nào → Merge bù mặc định.
        /// </summary>
        public List<ToleranceLimit> Limits { get; set; } = new List<ToleranceLimit>();

        /// <summary>
        /// Returns the first grade with an exact, case-sensitive key match, or null; Merge uses
        /// that null to detect a missing key.
        /// </summary>
        public ToleranceGrade Find(string key) => Grades.FirstOrDefault(g => g.Key == key);
        /// <summary>
        /// This is a lazy filter, evaluated anew on each enumeration, so it reflects later changes
        /// to Grades.
        /// </summary>
        public IEnumerable<ToleranceGrade> Plan => Grades.Where(g => !g.Height);
        /// <summary>
        /// Height grades carry FhPerSqrtKm or FhTrigCmPerM thresholds, while plan grades carry
        /// angle and side or closure thresholds.
        /// </summary>
        public IEnumerable<ToleranceGrade> Heights => Grades.Where(g => g.Height);

        /// <summary>
        /// Bảng dự án có thể là bản cũ còn thiếu hạng hoặc ngưỡng mới: bổ sung mặc
        /// định cho khoá CHƯA CÓ, không đụng hàng đã hiệu chỉnh.
        /// </summary>
        public ToleranceTable Merge()
        {
            // A fresh default table is built, so the appended grades are new objects and are not
            // shared with any other table.
            var defs = Default();
            // Grades are compared by Key only; an existing row with that key is kept even if its
            // values differ from the default, and missing grades go to the end.
            foreach (var g in defs.Grades)
                if (Find(g.Key) == null) Grades.Add(g);
            // Limits are read from the same LimitKeys.Defaults() source that Default() uses, and
            // any limit whose key is missing is appended.
            foreach (var l in LimitKeys.Defaults())
                if (!Limits.Any(x => x.Key == l.Key)) Limits.Add(l);
            // Returns the same instance so calls can be chained; the table itself is modified, not
            // copied.
            return this;
        }

        /// <summary>
        /// Each call builds a new table with new grade objects, so callers may edit the result
        /// freely. Plan grades flagged FBetaPractice use the customary angular closure 2·m_β·√n.
        /// For example, hamlo1 with MBeta 15 over 4 angles gives 2·15·2 = 60 seconds. Height grades
        /// state f_h = FhPerSqrtKm·√L mm, so tc_hamlo2 with 30 over 4 km gives 60 mm. For
        /// tc_catdoc, its Note counts L in 100 m units, matching FhUnitKm 0.1.
        /// </summary>
        public static ToleranceTable Default() => new ToleranceTable
        {
            Version = CurrentVersion,
            Limits = LimitKeys.Defaults(),
            Grades = new List<ToleranceGrade>
            {
            // ——— Đường chuyền (sai số / hiệu chỉnh góc; 6.2.2, 4.2.1 bảng 5) ———
            new ToleranceGrade{Key="hamlo1", Name="Đường chuyền kinh vĩ hầm lò cấp I",
                MBeta=15, FBetaPractice=true, SideRelT=5000, PredictClosure=true, MinSide=45,
                Clause="TCVN 10673:2015 6.2.1.1a (10), (11); 6.2.2.1", Practice=PracticeRef,
                Note="TCVN: m_β ≤ 15\", m_l/l ≤ 1/5000, cạnh ≥ 45 m. TCVN không quy định sai số khép → f_β = 2·m_β·√n, f_S ≤ 2·M dự báo (thông lệ)."},
            new ToleranceGrade{Key="hamlo2", Name="Đường chuyền kinh vĩ hầm lò cấp II",
                MBeta=30, FBetaPractice=true, SideRelT=3000, PredictClosure=true, MinSide=30,
                Clause="TCVN 10673:2015 6.2.1.1b (12), (13); 6.2.2.1", Practice=PracticeRef,
                Note="TCVN: m_β ≤ 30\", m_l/l ≤ 1/3000, cạnh ≥ 30 m. TCVN không quy định sai số khép → f_β = 2·m_β·√n, f_S ≤ 2·M dự báo (thông lệ)."},

            // ——— Lưới đo vẽ hầm lò (6.4.3 bảng 9; khép 6.4.11) ———
            new ToleranceGrade{Key="dovehl1", Name="Lưới đo vẽ hầm lò loại 1",
                MBeta=45, FBetaPractice=true,
                RelClosureT=1000, RelClosureClosedT=1500, MaxLengthKm=2,
                Clause="TCVN 10673:2015 6.4.3 Bảng 9; 6.4.11", Practice=PracticeRef,
                Note="Bảng 9: m_β ±45\", dài ≤ 2 km, 2 lần đo dài lệch ≤ 1:1000. 6.4.11: khép kín 1/1500, phù hợp 1/1000. f_β = 2·m_β·√n (thông lệ)."},
            new ToleranceGrade{Key="dovehl2", Name="Lưới đo vẽ hầm lò loại 2",
                MBeta=180, FBetaPractice=true,
                RelClosureT=300, RelClosureClosedT=500, MaxLengthKm=0.5,
                Clause="TCVN 10673:2015 6.4.3 Bảng 9; 6.4.11", Practice=PracticeRef,
                Note="Bảng 9: m_β ±3', dài ≤ 0,5 km, 2 lần đo dài lệch ≤ 1:200. 6.4.11: khép kín 1/500, phù hợp 1/300. f_β = 2·m_β·√n (thông lệ)."},
            new ToleranceGrade{Key="khuvuc", Name="Đường chuyền lưới khu vực (mặt bằng mỏ)",
                MBeta=5, FBetaK=10, RelClosureT=15000, MinSide=200, MaxSide=1400, MaxSides=15, MaxLengthKm=8, MaxPointError=0.05, RelSideT=50000,
                Clause="TCVN 10673:2015 4.2.1 Bảng 4, Bảng 5",
                Note="Bảng 5 bản in ghi khép góc 10\"×n; phòng chốt dùng 10\"·√n (19/10/2026)."},
            new ToleranceGrade{Key="kinhvi_lt500", Name="Đường chuyền kinh vĩ lộ thiên (đo vẽ 1:500)",
                FBetaK=45, RelClosureT=2000, RelClosurePractice=true, MinSide=100, MaxSide=400, MaxLengthKm=2, MaxPointError=0.2,
                Clause="TCVN 10673:2015 5.1.2.5, 5.1.2.7, 5.1.2.9", Practice=PracticeRef,
                Note="TCVN: cạnh 100–400 m, dài ≤ 2 km, f_β ≤ 45\"√n, m_P ≤ 0,2 m. f_S/[S] 1/2000 theo thông lệ (TCVN không quy định)."},
            new ToleranceGrade{Key="kinhvi_lt", Name="Đường chuyền kinh vĩ lộ thiên (đo vẽ 1:1000)",
                FBetaK=45, RelClosureT=2000, RelClosurePractice=true, MinSide=100, MaxSide=400, MaxLengthKm=4, MaxPointError=0.2,
                Clause="TCVN 10673:2015 5.1.2.5, 5.1.2.7, 5.1.2.9", Practice=PracticeRef,
                Note="TCVN: cạnh 100–400 m, dài ≤ 4 km, f_β ≤ 45\"√n, m_P ≤ 0,2 m. f_S/[S] 1/2000 theo thông lệ (TCVN không quy định)."},
            new ToleranceGrade{Key="kinhvi_lt2000", Name="Đường chuyền kinh vĩ lộ thiên (đo vẽ 1:2000)",
                FBetaK=45, RelClosureT=2000, RelClosurePractice=true, MinSide=100, MaxSide=400, MaxLengthKm=6, MaxPointError=0.2,
                Clause="TCVN 10673:2015 5.1.2.5, 5.1.2.7, 5.1.2.9", Practice=PracticeRef,
                Note="TCVN: cạnh 100–400 m, dài ≤ 6 km, f_β ≤ 45\"√n, m_P ≤ 0,2 m. f_S/[S] 1/2000 theo thông lệ (TCVN không quy định)."},

            // ——— Thủy chuẩn hình học: hạn sai f_h = c·√L mm ———
            new ToleranceGrade{Key="tc_hamlo1", Name="Thủy chuẩn hầm lò cấp I", Height=true, FhPerSqrtKm=15,
                Clause="TCVN 10673:2015 6.3.1.8 (18)", Note="Kiểm trên trạm (2 chiều cao máy / 2 mặt mia) ≤ ±3 mm; đo đi – đo về ≤ ±15√L mm (L km)."},
            new ToleranceGrade{Key="tc_hamlo2", Name="Thủy chuẩn hầm lò cấp II", Height=true, FhPerSqrtKm=30,
                Clause="TCVN 10673:2015 6.3.1.8 (19)", Note="Kiểm trên trạm ≤ ±6 mm; đo đi – đo về ≤ ±30√L mm (L km)."},
            new ToleranceGrade{Key="tc_catdoc", Name="Thủy chuẩn cắt dọc lò vận tải (< 8°)", Height=true, FhPerSqrtKm=30, FhUnitKm=0.1,
                Clause="TCVN 10673:2015 8.4.2", Note="Điểm phân khoảng cách 10 m; khép ≤ 30√L mm, L tính theo đơn vị 100 m."},
            new ToleranceGrade{Key="tc_kythuat", Name="Thủy chuẩn kỹ thuật mặt bằng mỏ — đồng bằng", Height=true, FhPerSqrtKm=50, FhPerSqrtN=10, MaxLengthKm=10,
                Clause="TCVN 10673:2015 4.2.2.2, 4.2.2.6 (3), (5)", Note="±50√L mm; > 25 trạm / 1 km: ±10√n mm. Đường đơn ≤ 10 km."},
            new ToleranceGrade{Key="tc_kythuat_nui", Name="Thủy chuẩn kỹ thuật mặt bằng mỏ — rừng núi", Height=true, FhPerSqrtKm=60, FhPerSqrtN=10, MaxLengthKm=10,
                Clause="TCVN 10673:2015 4.2.2.2, 4.2.2.6 (4), (5)", Note="±60√L mm; > 25 trạm / 1 km: ±10√n mm. Đường đơn ≤ 10 km."},
            new ToleranceGrade{Key="tc_lothien", Name="Thủy chuẩn hình học lộ thiên", Height=true, FhPerSqrtKm=50, FhPerSqrtN=10,
                Clause="TCVN 10673:2015 5.1.3.6 (7)", Note="±50√L mm; > 25 trạm / 1 km: ±10√n mm. Tia ngắm ≤ 120 m; đường treo ≤ 0,5 km đo đi – về."},

            // ——— Độ cao lượng giác (5.1.3.8, 4.2.2.7) ———
            new ToleranceGrade{Key="lg_lothien", Name="Độ cao lượng giác lộ thiên", Height=true, FhTrigCmPerM=0.04,
                Clause="TCVN 10673:2015 5.1.3.8 (8)", Note="f_h ≤ 0,04·[l]/√n cm ([l] mét, n số cạnh); cạnh ≤ 1 500 m; chênh đi – về một cạnh ≤ 0,04·l cm."},
            new ToleranceGrade{Key="lg_matmo", Name="Độ cao lượng giác mặt bằng mỏ (theo đường chuyền)", Height=true, FhPerSqrtKm=75,
                Clause="TCVN 10673:2015 4.2.2.7 (6)", Note="f_h ≤ ±75√S mm (S km); chênh đo đi – về ≤ ±100√L mm; góc đứng các lần đo chênh < 15\"."},

            // ——— Thủy chuẩn hạng (4.1.2.7 bảng 3) ———
            new ToleranceGrade{Key="hang1", Name="Thủy chuẩn hạng I — bằng phẳng (< 15 trạm/km)", Height=true, FhPerSqrtKm=2,
                Clause="TCVN 10673:2015 4.1.2.7 Bảng 3"},
            new ToleranceGrade{Key="hang1_nui", Name="Thủy chuẩn hạng I — dốc núi (> 15 trạm/km)", Height=true, FhPerSqrtKm=3,
                Clause="TCVN 10673:2015 4.1.2.7 Bảng 3"},
            new ToleranceGrade{Key="hang2", Name="Thủy chuẩn hạng II — bằng phẳng", Height=true, FhPerSqrtKm=4,
                Clause="TCVN 10673:2015 4.1.2.7 Bảng 3"},
            new ToleranceGrade{Key="hang2_nui", Name="Thủy chuẩn hạng II — dốc núi", Height=true, FhPerSqrtKm=5,
                Clause="TCVN 10673:2015 4.1.2.7 Bảng 3"},
            new ToleranceGrade{Key="hang3", Name="Thủy chuẩn hạng III — bằng phẳng", Height=true, FhPerSqrtKm=10,
                Clause="TCVN 10673:2015 4.1.2.7 Bảng 3"},
            new ToleranceGrade{Key="hang3_nui", Name="Thủy chuẩn hạng III — dốc núi", Height=true, FhPerSqrtKm=12,
                Clause="TCVN 10673:2015 4.1.2.7 Bảng 3"},
            new ToleranceGrade{Key="hang4", Name="Thủy chuẩn hạng IV — bằng phẳng", Height=true, FhPerSqrtKm=20,
                Clause="TCVN 10673:2015 4.1.2.7 Bảng 3"},
            new ToleranceGrade{Key="hang4_nui", Name="Thủy chuẩn hạng IV — dốc núi", Height=true, FhPerSqrtKm=25,
                Clause="TCVN 10673:2015 4.1.2.7 Bảng 3"},
            }
        };

        /// <summary>Định dạng số theo InvariantCulture (dấu chấm thập phân) với số chữ số thập phân cho trước.</summary>
        public static string Fmt(double v, int dec = 1)
            => v.ToString("0." + new string('0', dec), CultureInfo.InvariantCulture);

        /// <summary>
        /// Holds the standard's designation text, which each Clause string above also begins with.
        /// </summary>
        private const string T = "TCVN 10673:2015";
        /// <summary>
        /// Attached as Practice to grades whose thresholds come from customary practice rather than
        /// the standard, which are marked by the FBetaPractice or RelClosurePractice flags.
        /// </summary>
        public const string PracticeRef = "Ghilani, Adjustment Computations; Инструкция по производству маркшейдерских работ";
    }
}
