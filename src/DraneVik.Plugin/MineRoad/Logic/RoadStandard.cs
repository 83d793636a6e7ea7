/*
 * Returns road design limits as RoadLimit values, each carrying its clause citation and sometimes
 * a note. Lookups keyed by speed snap V up to a fixed column through Column and Index, then read
 * parallel readonly arrays. Lookups keyed by class and terrain switch on the enum, and MinePit and
 * any unlisted class fall to the default branch. Lookups keyed by radius or grade walk ordered
 * bands. All tables are readonly statics with no shared mutable state, so calls can come in any
 * order; DesignSpeed returns a km/h value of the kind the speed lookups take.
 */
using System;

namespace DraneVik.Plugin.Features.MineRoad.Logic
{
    /// <summary>
    /// Dữ liệu tiêu chuẩn cho đường mỏ — bảng "gợi ý quy định, giá trị mặc định". Chỉ là bảng số liệu, không có
    /// logic dựng hình. Mỗi dòng đều ghi nguồn điều.
    ///
    /// QUY ƯỚC VẬN DỤNG: TCVN 4054:2005 là tiêu chuẩn cho đường ô tô; đường mỏ trong khai trường vận dụng theo
    /// QCVN 04:2009/BCT. Trị số ghi "chờ đối chiếu bản in" hay "chờ phòng xác nhận" là cách ZALDELIA hiểu — phòng kỹ
    /// thuật xác nhận trước khi dùng.</summary>
    public static class RoadStandard
    {
        /// <summary>
        /// Tcvn and Qcvn are interpolated into the citations built by the speed-indexed lookups,
        /// while the class-, terrain- and radius-keyed methods write the same text as literals, so
        /// changing these constants does not reach those citations.
        /// </summary>
        public const string Tcvn = "TCVN 4054:2005";
        public const string Qcvn = "QCVN 04:2009/BCT";
        public const string TcvnFull =
            "TCVN 4054:2005 Đường ô tô — Yêu cầu thiết kế (vận dụng: " +
            "mục 1.1 xếp đường công nghiệp vào tiêu chuẩn ngành)";
        public const string QcvnFull =
            "QCVN 04:2009/BCT Quy chuẩn kỹ thuật quốc gia về an toàn trong khai thác mỏ lộ thiên " +
            "(ban hành kèm Thông tư 20/2009/TT-BCT)";

        /// Phụ chú dùng chung cho các trị số lấy từ bản điện tử, chưa đối chiếu bản in.
        public const string PrintCheck = "trị số từ bản điện tử, chờ đối chiếu bản in";

        /// <summary>
        /// Every superelevation percent in the Super table lies between MinSuper and MaxSuper, 2 to
        /// 8.
        /// </summary>
        public const double MaxSuper = 8;
        public const double MinSuper = 2;
        public const string CrossSlopeCite = "TCVN 4054:2005, điều 4.9, Bảng 9";
        public const double CutStabilityHeight = 12;
        public const double FillSoilMaxHeight = 16;
        public const double FillRockMaxHeight = 20;
        public const string DitchCite = "TCVN 4054:2005, điều 9.3.2 – 9.3.4";

        // =================================================================================================
        // PHẦN 1 — TCVN 4054:2005 cho ô tô (vận dụng), tra theo tốc độ thiết kế V (km/h)
        // =================================================================================================
        private static readonly int[] Speeds = { 20, 30, 40, 60, 80, 100, 120 };

        /// <summary>
        /// Snaps a speed up to the smallest column not below it, and the 1e-9 tolerance keeps a
        /// value like 40.0000000001 in the 40 column; e.g. 50 → 60, 0 or a negative speed → 20, and
        /// anything above 120 → 120, so every input maps to a real column.
        /// </summary>
        public static int Column(double v)
        {
            foreach (var c in Speeds)
                if (v <= c + 1e-9) return c;
            return 120;
        }

        /// <summary>
        /// Column only ever returns members of Speeds, so IndexOf never yields -1 here and callers
        /// can index the seven-entry tables directly.
        /// </summary>
        private static int Index(double v) => Array.IndexOf(Speeds, Column(v));

        /// <summary>Bán kính đường cong nằm tối thiểu: giới hạn / thông thường / không cần siêu cao.</summary>
        private static readonly double[] RLimit = { 15, 30, 60, 125, 250, 400, 650 };
        /// <summary>
        /// RLimit, RNormal and RNoSuper run parallel to Speeds: entry i belongs to column
        /// Speeds[i], so each must keep exactly seven values in the same order, or MinRadius reads
        /// the wrong speed or throws.
        /// </summary>
        private static readonly double[] RNormal = { 50, 60, 125, 250, 400, 700, 1000 };
        private static readonly double[] RNoSuper = { 250, 350, 600, 1500, 2500, 4000, 5500 };

        /// <summary>(R min, R max, độ dốc siêu cao %, chiều dài đoạn nối m) — bảng siêu cao, mỗi cột tốc độ
        /// một dải bán kính; biên trên loại trừ.</summary>
        private static readonly (double Rmin, double Rmax, double InMax, double OutMax)[][] Super =
        {
            new [] { (15.0, 32.5, 6.0, 20.0), (32.5, 50, 5.0, 15.0), (50.0, 75, 4.0, 10.0), (75.0, 150, 3.0, 7.0), (150.0, 250, 2.0, 7.0) },
            new [] { (30.0, 40.0, 6.0, 33.0),   (40, 50, 5.0, 27.0),   (50, 62.5, 4.0, 22.0), (62.5, 75, 3.0, 17.0), (75, 350, 2.0, 11.0) },
            new [] { (60.0, 67.5, 6.0, 35.0), (67.5, 75, 5.0, 30.0), (75, 87.5, 4.0, 25.0),  (87.5, 100, 3.0, 20.0), (100, 600, 2.0, 12.0) },
            new [] { (125.0, 150.0, 7.0, 70.0), (150, 175, 6.0, 60.0), (175, 200, 5.0, 55.0),  (200, 250, 4.0, 50.0), (250, 300, 3.0, 50.0), (300, 1500, 2.0, 50.0) },
            new [] { (250.0, 275.0, 8.0, 110.0),(275, 300, 7.0, 100.0),(300, 350, 6.0, 85.0),  (350, 425, 5.0, 70.0), (425, 500, 4.0, 70.0), (500, 650, 3.0, 70.0), (650, 2500, 2.0, 70.0) },
            new [] { (400.0, 450.0, 8.0, 120.0),(450, 500, 7.0, 105.0),(500, 550, 6.0, 90.0),  (550, 650, 5.0, 85.0), (650, 800, 4.0, 85.0),(800, 1000, 3.0, 85.0),(1000, 4000, 2.0, 85.0) },
            new [] { (650.0, 800.0, 8.0, 125.0),(800, 1000, 7.0, 110.0),(1000, 1500, 6.0, 95.0),(1500, 2000, 5.0, 85.0),(2000, 2500, 4.0, 85.0),(2500, 3500, 3.0, 85.0),(3500, 5500, 2.0, 85.0) },
        };

        /// <summary>Độ mở rộng theo bán kính 200 / 150 / 100 / 70 / 50 / 30 / 25 / 15 m (TCVN 4054:2005 điều
        /// 5.4.1, Bảng 12), chưa kể hệ số làn. Trị số khi R &gt; 250 m là 0 (không cần mở rộng), kiểm riêng ở
        /// Widening.</summary>
        private static readonly double?[] Wide_Car =
            { 0.4, 0.6, 0.8, 1.0, 1.2, 1.4, 1.8, 2.2 };
        // Đoàn mooc: bảng không ghi trị số cho R 30 / 25 / 15 m.
        private static readonly double?[] Wide_Trailer =
            { 0.8, 1.0, 1.5, 2.0, 2.5, null, null, null };
        // Các loại xe còn lại: bảng không ghi trị số cho R 25 / 15 m.
        private static readonly double?[] Wide_NarrowLane =
            { 0.6, 0.7, 0.9, 1.2, 1.5, 2.0, null, null };

        /// <summary>
        /// For classes other than MinePit the enum member's name is appended, so RoadClass.IV gives
        /// "Cấp IV".
        /// </summary>
        public static string ClassName(RoadClass c) =>
            c == RoadClass.MinePit ? "Đường mỏ trong khai trường" : "Cấp " + c;

        /// <summary>
        /// Every terrain other than Plain reads as mountainous, matching the Plain-or-not tests the
        /// lookups use.
        /// </summary>
        public static string TerrainName(RoadTerrain t) => t == RoadTerrain.Plain ? "đồng bằng, đồi" : "núi";

        // -------------------------------------------------------------------------------------------------
        // Tốc độ thiết kế V (km/h)
        // -------------------------------------------------------------------------------------------------
        public static RoadLimit DesignSpeed(RoadClass c, RoadTerrain t)
        {
            // Only Plain is tested, so every other terrain takes the lower speed; MinePit and any
            // unlisted class fall to default, which ignores terrain and returns 20 km/h with a
            // note.
            switch (c)
            {
                case RoadClass.III:
                    return new RoadLimit(t == RoadTerrain.Plain ? 80 : 60, "TCVN 4054:2005, điều 3.5.2, Bảng 4");
                case RoadClass.IV:
                    return new RoadLimit(t == RoadTerrain.Plain ? 60 : 40, "TCVN 4054:2005, điều 3.5.2, Bảng 4");
                case RoadClass.V:
                    return new RoadLimit(t == RoadTerrain.Plain ? 40 : 30, "TCVN 4054:2005, điều 3.5.2, Bảng 4");
                case RoadClass.VI:
                    return new RoadLimit(t == RoadTerrain.Plain ? 30 : 20, "TCVN 4054:2005, điều 3.5.2, Bảng 4");
                default:
                    // Đường mỏ: bảng tham khảo ghi 20 / 25 / 30 km/h, mặc định lấy 20 km/h trong khai trường
                    return new RoadLimit(20, "QCVN 04:2009/BCT, Điều 8 khoản 3.4, Bảng 2-02 (tham khảo: V = 20 / 25 / 30 km/h)",
                        "ZALDELIA chọn mặc định 20 km/h trong khai trường");
            }
        }

        // -------------------------------------------------------------------------------------------------
        // Mặt cắt ngang theo cấp và địa hình (TCVN 4054:2005, Bảng 6 / Bảng 7); đường mỏ lấy bề rộng lòng
        // đường theo xe (QCVN 04:2009/BCT, Điều 45 khoản 3)
        // -------------------------------------------------------------------------------------------------
        public static (int Lanes, double LaneWidth, double VergeWidth, double ShoulderWidth, string Cite)
            CrossSection(RoadClass c, RoadTerrain t)
        {
            // The citation's table depends on terrain alone, so it is built once before the switch
            // and shared by all the public-road cases; the default case passes its own citation
            // instead.
            string cite = "TCVN 4054:2005, điều 4.1.2, " + (t == RoadTerrain.Plain ? "Bảng 6" : "Bảng 7");
            switch (c)
            {
                case RoadClass.III when t == RoadTerrain.Plain: return (2, 3.5, 2.5, 2.0, cite);
                case RoadClass.III:                              return (2, 3.0, 1.5, 1.0, cite);
                case RoadClass.IV when t == RoadTerrain.Plain: return (2, 3.5, 1.0, 0.5, cite);
                case RoadClass.IV:                              return (2, 2.75, 1.0, 0.5, cite);
                case RoadClass.V   when t == RoadTerrain.Plain: return (2, 2.75, 1.0, 0.5, cite);
                case RoadClass.V:                               return (1, 3.5, 1.5, 1.0, cite);
                case RoadClass.VI  when t == RoadTerrain.Plain: return (1, 3.5, 1.5, 0.0, cite);
                case RoadClass.VI:                              return (1, 3.5, 1.25, 0.0, cite);
                // The mine-road case returns a lane width of 0 because its width depends on the
                // vehicle; RoadwayWidth computes it from the vehicle width.
                default:                                        return (2, 0.0, 1.0, 0.0,
                        "QCVN 04:2009/BCT, Điều 45 khoản 3 (bề rộng lòng đường theo xe)");
            }
        }

        // -------------------------------------------------------------------------------------------------
        // Bán kính đường cong nằm tối thiểu — ba mốc của Bảng 11: giới hạn, thông thường, không cần siêu cao
        // -------------------------------------------------------------------------------------------------
        public static (RoadLimit Limit, RoadLimit Normal, RoadLimit NoSuperelevation) MinRadius(double v)
        {
            // Speed is snapped up through Index, so V = 50 reads the 60 km/h column (125, 250 and
            // 1500 m), and the citation names the column used rather than the input speed.
            int i = Index(v);
            string cite = $"{Tcvn}, điều 5.3.1, Bảng 11 (V = {Speeds[i]} km/h)";
            return (new RoadLimit(RLimit[i], cite), new RoadLimit(RNormal[i], cite),
                new RoadLimit(RNoSuper[i], cite));
        }

        /// <summary>Đường trong khai trường theo QCVN 04:2009/BCT, Bảng 2-02 (tham khảo, V = 20 / 25 / 30 km/h);
        /// null khi V &gt; 30 km/h.</summary>
        public static (RoadLimit, RoadLimit, RoadLimit, RoadLimit, RoadLimit)? MinePitCurve(double v)
        {
            // Speeds above 30 km/h get null, though the tolerance keeps 30.0000000001 inside; zero
            // or negative speeds fall into the 20 km/h column.
            if (v > 30 + 1e-9) return null;
            // Picks the smallest of 20, 25 and 30 not below V; e.g. V = 22 gives i = 1 and returns
            // 20, 6, 25, 3.5 and 3.5. The column array and the inline value arrays share this
            // index, so each must keep three aligned entries.
            int i = v <= 20 + 1e-9 ? 0 : v <= 25 + 1e-9 ? 1 : 2;
            int col = new[] { 20, 25, 30 }[i];
            string cite = $"{Qcvn}, Điều 8 khoản 3.4, Bảng 2-02 (tham khảo, V = {col} km/h)";
            return (new RoadLimit(new double[] { 15, 20, 30 }[i], cite),
                    new RoadLimit(6, cite),
                    new RoadLimit(new double[] { 20, 25, 30 }[i], cite),
                    new RoadLimit(new double[] { 3, 3.5, 4 }[i], cite),
                    new RoadLimit(new double[] { 4, 3.5, 4 }[i], cite,
                        "dòng \"dốc dọc lớn nhất trong đường cong\" 4 / 3,5 / 4 % nghi lỗi in — chờ đối chiếu bản in"));
        }

        /// <summary>Độ mở rộng trên đường cong theo bán kính và loại xe; nhiều hơn 2 làn thì cộng nửa trị số
        /// mỗi làn thêm, 1 làn lấy nửa trị số. Null khi bảng không có trị số.</summary>
        public static RoadLimit Widening(double r, VehicleKind kind, int lanes = 2)
        {
            // Radii above 250 m return 0 for every vehicle kind and lane count, before the table
            // is consulted, so this path never yields null.
            if (r > 250 + 1e-9)
                return new RoadLimit(0, "TCVN 4054:2005, điều 5.4.1 (R > 250 m không mở rộng)");
            // These descending radii align with the eight entries of each Wide_ table.
            double[] radii = { 200, 150, 100, 70, 50, 30, 25, 15 };
            // Any kind other than Car and Trailer uses Wide_NarrowLane.
            double?[] table = kind == VehicleKind.Car ? Wide_Car
                : kind == VehicleKind.Trailer ? Wide_Trailer
                : Wide_NarrowLane;
            // Walks down the descending radii until one is not above r, so r takes the value of
            // the nearest listed radius at or below it: r = 120 stops at 100 (i = 2), and Car
            // gives 0.8. A radius from 200 to 250 uses the 200 entry, and one under 15 stops at
            // the last entry.
            int i = 0;
            while (i < radii.Length - 1 && r < radii[i] - 1e-9) i++;
            // A blank cell returns null rather than 0; e.g. Trailer at r = 28 stops at the 25 m
            // entry, which is null.
            if (table[i] is not double w) return null;
            // Scales the two-lane value: three lanes gives ×1.5 and four gives ×2, while zero or
            // negative lane counts leave it unchanged; Car at r = 120 with 3 lanes gives 0.8 × 1.5
            // = 1.2.
            if (lanes > 2) w *= 1 + 0.5 * (lanes - 2);
            if (lanes == 1) w *= 0.5;
            return new RoadLimit(Math.Round(w, 2), "TCVN 4054:2005, điều 5.4.1 – 5.4.2, Bảng 12",
                lanes == 1 ? "đường 1 làn: ZALDELIA lấy ½ trị số bảng 2 làn — chờ phòng xác nhận" : "");
        }

        /// <summary>Dốc dọc tối thiểu trong nền đào (TCVN 4054:2005, điều 5.7.4).</summary>
        public static RoadLimit MinCutGrade => new RoadLimit(0.5,
            "TCVN 4054:2005, điều 5.7.4", "khó khăn 0,3 % trên đoạn ≤ 50 m");

        public static RoadLimit RoadwayWidth(double vehicleWidth, int lanes, bool pedestrianWay)
        {
            // Any lane count below 2, including 0, uses the single-lane formula; e.g. b = 3.5 on
            // two lanes with no pedestrian way gives 7 + 0.4 + 1.2 + 1.5 = 10.1. The note text
            // repeats these formulas and must change with them.
            double w = lanes >= 2 ? 2 * vehicleWidth + 0.4 + 1.2 : vehicleWidth + 1.2;
            if (!pedestrianWay) w += 1.5;
            return new RoadLimit(Math.Round(w, 2), "QCVN 04:2009/BCT, Điều 45 khoản 3",
                (lanes >= 2 ? "B = 2·b + 0,4 + 2·0,6" : "B = b + 2·0,6") +
                (pedestrianWay ? "" : " + 1,5 (không có lối người đi riêng)") +
                " — cách ZALDELIA hiểu, chờ phòng xác nhận");
        }

        /// <summary>
        /// Scales the tire diameter linearly by 0.7 / 1.05, so a 2.1 m tire gives 1.4 m, rounded to
        /// two decimals.
        /// </summary>
        public static RoadLimit BermHeight(double tireDiameter) => new RoadLimit(Math.Round(0.7 / 1.05 * tireDiameter, 2),
            "QCVN 04:2009/BCT, Điều 45 khoản 4", "tường chắn kiên cố ≥ 0,70 m");

        /// <summary>
        /// Multiplies the vehicle's turning radius by 1.7, so 10 m gives 17 m, rounded to two
        /// decimals.
        /// </summary>
        public static RoadLimit TurnRadius(double vehicleTurnRadius) => new RoadLimit(
            Math.Round(1.7 * vehicleTurnRadius, 2), "QCVN 04:2009/BCT, Điều 45 khoản 7");

        // -------------------------------------------------------------------------------------------------
        // Siêu cao — theo tốc độ (không ngoại suy ngược trái bảng: bán kính lớn hơn bậc trên cùng thì không
        // cần siêu cao, đúng nghĩa chứ không phải "chưa tra được bậc nào khớp")
        // -------------------------------------------------------------------------------------------------
        public static (RoadLimit Inner, RoadLimit Outer) Superelevation(double r, double v)
        {
            // Index snaps V up, so V = 50 reads the 60 km/h rows and the citation names 60.
            int i = Index(v);
            var rows = Super[i];
            // Only the three lowest speed columns, 20 to 40 km/h, get this note; the others get an
            // empty one.
            string cite = $"{Tcvn}, điều 5.5.1, 5.5.4, Bảng 13, Bảng 14 (V = {Speeds[i]} km/h)",
                note = i <= 2 ? "V ≤ 40 km/h: ô gộp 2 trị số siêu cao trong bảng, ZALDELIA chia đôi khoảng bán kính — " + PrintCheck : "";
            // At 20 km/h a radius of 150 m or more replaces the note. For 150 ≤ r < 250 this
            // matches the last 20 km/h row; r ≥ 250 takes the zero branch below, which carries its
            // own note.
            if (i == 0 && r >= 150 - 1e-9)
                note = "V = 20 km/h, isc 2 %: bảng không ghi chiều dài nối, ZALDELIA lấy bằng dòng 3 % — " + PrintCheck;
            // At or beyond the top row's exclusive upper bound both values are 0, and only Inner
            // carries the note; e.g. 60 km/h with r = 1500 returns zeros.
            if (r >= rows[rows.Length - 1].Rmax - 1e-9)
                return (new RoadLimit(0, cite, "R ≥ bán kính không làm siêu cao"),
                        new RoadLimit(0, cite));
            // Takes the first row whose exclusive upper bound exceeds r and returns its percent as
            // Inner and its transition length as Outer. Rmin is never read, so a radius below the
            // smallest bound still gets the first, steepest row. Example: V = 60 and r = 180 skip
            // the rows ending at 150 and 175 and stop at 175–200, giving 5 % and 55 m.
            foreach (var row in rows)
                if (r < row.Rmax - 1e-9)
                    return (new RoadLimit(row.InMax, cite, note), new RoadLimit(row.OutMax, cite, note));
            // Reachable only when r is NaN, since any other radius below the top bound matches
            // some row.
            return (new RoadLimit(0, cite), new RoadLimit(0, cite));
        }

        // -------------------------------------------------------------------------------------------------
        // Dọc: dốc tối đa
        // -------------------------------------------------------------------------------------------------
        public static RoadLimit MaxGrade(RoadClass c, RoadTerrain t)
        {
            // As in DesignSpeed, only Plain is tested; the mine-road default returns 8 whatever
            // the terrain.
            switch (c)
            {
                case RoadClass.III: return new RoadLimit(t == RoadTerrain.Plain ? 5 : 7, "TCVN 4054:2005, điều 5.7.1, Bảng 15");
                case RoadClass.IV:  return new RoadLimit(t == RoadTerrain.Plain ? 6 : 8, "TCVN 4054:2005, điều 5.7.1, Bảng 15");
                case RoadClass.V:   return new RoadLimit(t == RoadTerrain.Plain ? 7 : 10, "TCVN 4054:2005, điều 5.7.1, Bảng 15");
                case RoadClass.VI:  return new RoadLimit(t == RoadTerrain.Plain ? 9 : 11, "TCVN 4054:2005, điều 5.7.1, Bảng 15");
                default:            return new RoadLimit(8,
                    "QCVN 04:2009/BCT, Điều 8 khoản 3.3, Bảng 2-01 (tham khảo: ô tô dốc lên 6,0 – 8,0 %, dốc xuống 8,0 – 12,0 %)",
                    "ZALDELIA lấy 8 % (cận trên chiều dốc lên) — sửa theo thiết kế mỏ");
            }
        }

        // -------------------------------------------------------------------------------------------------
        // Dọc: chiều dài dốc dài — [i][v], cho dốc > 4 % (theo ceil); ngoài dải hoặc ô gạch là ngoài phạm vi bảng
        // -------------------------------------------------------------------------------------------------
        private static readonly double?[][] GradeLengthTable =
        {
            // 20   30  40   60  80  100 (km/h)
            new double?[] { 1200, 1100, 1100, 1000, 900,  800 },  // 4 %
            new double?[] { 1000, 900,  900,  800,  700,  (double?)null },  // 5 %
            new double?[] { 800,  700,  700,  600,  (double?)null, (double?)null },  // 6 %
            new double?[] { 700,  600,  600,  500,  (double?)null, (double?)null },  // 7 %
            new double?[] { 600,  500,  500,  (double?)null, (double?)null, (double?)null },  // 8 %
            new double?[] { 400,  400,  (double?)null, (double?)null, (double?)null, (double?)null },  // 9 %
            new double?[] { 300,  (double?)null, (double?)null, (double?)null, (double?)null, (double?)null },  // 10 %
        };

        public static RoadLimit GradeLength(double gradePercent, double v)
        {
            // The sign of the grade is dropped, so uphill and downhill grades give the same
            // length.
            double mag = Math.Abs(gradePercent);
            // Grades under 4 % return null rather than a RoadLimit.
            if (mag < 4 - 1e-9) return null;
            int col = Column(v);
            // This table has no 120 km/h column, so speeds that snap to 120 (anything above 100)
            // return null.
            int vIdx = Array.IndexOf(new[] { 20, 30, 40, 60, 80, 100 }, col);
            if (vIdx < 0) return null;
            // Rounds the grade up to a whole percent and clamps it to the 4 % to 10 % rows: 5.3 %
            // reads the 6 % row, exactly 4 % stays on row 0 because of the tolerance, and 12 %
            // clamps to the 10 % row.
            int rowIdx = (int)Math.Max(0, Math.Min(6, Math.Ceiling(mag - 1e-9) - 4));
            string cite = $"{Tcvn}, điều 5.7.5, Bảng 16 (V = {col} km/h)";
            // A blank cell returns a RoadLimit of 0 with a note, unlike the null returned outside
            // the row and column range; e.g. 8 % at V = 60 hits a blank.
            if (GradeLengthTable[rowIdx][vIdx] is not double l)
                return new RoadLimit(0, cite, "bảng không có trị số cho dốc này ở tốc độ này");
            return new RoadLimit(l, cite, "vượt thì chêm đoạn dốc ≤ 2,5 % đủ dài bố trí cong đứng");
        }

        public static RoadLimit MinGradeLength(double v)
        {
            int i = Index(v);
            // lx runs parallel to Speeds; e.g. V = 70 snaps to the 80 column and gives 200.
            double[] lx = { 60, 100, 120, 150, 200, 250, 300 };
            return new RoadLimit(lx[i], $"{Tcvn}, điều 5.7.6, Bảng 17 (V = {Speeds[i]} km/h)");
        }

        /// <summary>Độ giảm dốc dọc trong đường cong bán kính nhỏ (TCVN 4054:2005 điều 5.7.7, Bảng 18); R &lt;
        /// 15 m ngoài bảng lấy như 15 – 25 m.</summary>
        public static RoadLimit GradeReduction(double r) => new RoadLimit(r < 15 ? 2.5 : r < 25 ? 2.5 : r < 30 ? 2.0 : r < 35 ? 1.5 : r <= 50 ? 1 : 0,
            $"{Tcvn}, điều 5.7.7, Bảng 18", r < 15 ? "R < 15 m ngoài bảng — ZALDELIA lấy như 15 – 25 m" : "");

        /// <summary>
        /// The raw V is compared here, not a snapped column, with the same 1e-9 tolerance: 60 and
        /// above returns 1, and anything below returns 2.
        /// </summary>
        public static RoadLimit VerticalCurveNeeded(double v) =>
            new RoadLimit(v >= 60 - 1e-9 ? 1 : 2, "TCVN 4054:2005, điều 5.8.1");

        /// <summary>Bán kính đường cong đứng theo tốc độ (TCVN 4054:2005, điều 5.8.2, Bảng 19).</summary>
        private static readonly double[] VcLom = { 200, 400, 700, 2500, 4000, 6000, 11000 };
        /// <summary>
        /// VcLom through VcLoiMin run parallel to Speeds with seven entries each, and
        /// VerticalRadius reads all five at one index.
        /// </summary>
        private static readonly double[] VcLoi = { 200, 600, 1000, 4000, 5000, 10000, 17000 };
        private static readonly double[] VcLomLim = { 100, 250, 450, 1000, 2000, 3000, 4000 };
        private static readonly double[] VcLoiLim = { 200, 400, 700, 1500, 3000, 5000, 6000 };
        private static readonly double[] VcLoiMin = { 20, 25, 35, 50, 70, 85, 100 };

        public static (RoadLimit Lom, RoadLimit Loi, RoadLimit LomLim, RoadLimit LoiLim, RoadLimit LoiMin) VerticalRadius(double v)
        {
            // V is snapped up, so V = 70 reads the 80 km/h column: 4000, 5000, 2000, 3000 and 70.
            int i = Index(v);
            string cite = $"{Tcvn}, điều 5.8.2, Bảng 19 (V = {Speeds[i]} km/h)";
            return (new RoadLimit(VcLom[i], cite), new RoadLimit(VcLoi[i], cite),
                    new RoadLimit(VcLomLim[i], cite), new RoadLimit(VcLoiLim[i], cite),
                    new RoadLimit(VcLoiMin[i], cite));
        }

        /// <summary>Tầm nhìn theo tốc độ (TCVN 4054:2005, điều 5.1.1, Bảng 10) — hai cột của bảng; 0 là ô bảng
        /// không ghi trị số.</summary>
        private static readonly double[] Visibility = { 20, 30, 40, 75, 100, 150, 210 };
        /// <summary>
        /// Aligned with Speeds like Visibility; Sight passes its 0 entries through unchanged, so
        /// callers receive a Minimum of 0 as a number.
        /// </summary>
        private static readonly double[] VisibilityMin = { 40, 60, 80, 150, 200, 0, 0 };

        public static (RoadLimit Required, RoadLimit Minimum) Sight(double v)
        {
            // Uses the same snapped index for both values; e.g. V = 45 reads the 60 km/h column
            // and returns 75 and 150.
            int i = Index(v);
            string cite = $"{Tcvn}, điều 5.1.1, Bảng 10 (V = {Speeds[i]} km/h)";
            return (new RoadLimit(Visibility[i], cite), new RoadLimit(VisibilityMin[i], cite));
        }

        // -------------------------------------------------------------------------------------------------
        // Mái dốc nền đào và nền đắp theo loại đất đá
        // -------------------------------------------------------------------------------------------------
        public static readonly (string Soil, double MaiThai, double MaiGiant)[] CutSlopes =
        {
            ("Đất dính chặt vừa đến chặt", 1.00, 1.25),
            ("Đất rời", 1.50, 1.75),
            ("Đá cứng phong hoá nhẹ", 0.30, 0.50),
            ("Đá cứng phong hoá nặng", 1.00, 1.25),
            ("Đá mềm phong hoá nhẹ", 0.75, 1.00),
            ("Đá mềm phong hoá nặng", 1.00, 1.25),
        };

        /// <summary>
        /// Like CutSlopes, each entry pairs a soil description with two slope values, and in every
        /// row MaiGiant is at least MaiThai; no method here reads either array.
        /// </summary>
        public static readonly (string Soil, double MaiThai, double MaiGiant)[] FillSlopes =
        {
            ("Đá phong hoá nhẹ", 1.30, 1.50),
            ("Đá cỡ > 25 cm xếp khan", 0.75, 1.00),
            ("Đá dăm, sỏi sạn", 1.30, 1.50),
            ("Cát to, cát vừa, sét, cát pha", 1.50, 1.75),
            ("Đất bụi, cát nhỏ", 2.00, 2.00),
        };
    }
}
