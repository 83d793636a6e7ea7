/*
 * Holds the frozen inputs and stored results of one volume-acceptance period, along with its rock
 * layers, haul equipment rows and signature board. Derived properties turn Year, Period and
 * Quarterly into the period-end date and the measurement's day offset, and sum the equipment
 * statistics. AcceptanceCalc reads a record to compute its results, and it compares stored
 * PeriodRock and PeriodCoal across records of the same site. Clone gives a copy whose lists and
 * rows can be edited without touching the source record.
 */
using System.Collections.Generic;

namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>
/// Một hàng bội lớp VẬT LIỆU (vd "Đất đá" 2,6 / "Than" 1,3): lũy kế đo và KLR riêng
/// (TT 34 Điều 9.2).
/// </summary>
public sealed class AcceptanceRock
{
    public string Name { get; set; } = "";

    /// <summary>Tích lũy từ đầu năm đến cuối kỳ (đã đổi m³) — Vdk theo TT 34.</summary>
    public double Cumulative { get; set; }

    /// <summary>KLR bội lớp (tấn/m³).</summary>
    public double Density { get; set; }
}

/// <summary>Một mô hình xe / bãi bóc / đoạn vận tải của kỳ NT.</summary>
public sealed class AcceptanceEquipment
{
    public string Name { get; set; } = "";
    public string Bench { get; set; } = "";
    public bool Separate { get; set; }       // TRUE = có TK riêng (Điều 10.1.a), FALSE = 10.1.b
    public double Measured { get; set; }     // khối lượng đo
    public double Statistic { get; set; }    // khối lượng thống kê trong kỳ
    public double HaulKm { get; set; }
    public string ZoneHandle { get; set; } = "";
}

/// <summary>Một ô chữ ký trong bảng ký xác nhận. Hàng mẫu nằm ở <see cref="SignSlot.BoardDefaults"/>.</summary>
public sealed class SignSlot
{
    public string Title { get; set; } = "";
    public string Name { get; set; } = "";

    /// <summary>
    /// Hàng mẫu của bảng ký xác nhận: Đại diện công trường, ba phòng và Giám đốc.
    /// Mỗi lần gọi trả một danh sách mới — mỗi kỳ NT có danh sách độc lập.
    /// </summary>
    public static List<SignSlot> BoardDefaults() => new()
    {
        new SignSlot { Title = "ĐẠI DIỆN CÔNG TRƯỜNG" },
        new SignSlot { Title = "PHÒNG TRẮC ĐỊA - ĐỊA CHẤT" },
        new SignSlot { Title = "PHÒNG KỸ THUẬT" },
        new SignSlot { Title = "PHÒNG KẾ HOẠCH" },
        new SignSlot { Title = "GIÁM ĐỐC" },
    };
}

/// <summary>
/// Một kỳ nghiệm thu khối lượng. Đóng băng toàn bộ đầu vào để NT quý phải dùng đúng số đo của
/// các tháng và "Đã nghiệm thu các kỳ trước" không trôi khi sửa/thêm ca.
/// </summary>
public sealed class AcceptanceRecord
{
    public string Name { get; set; } = "";
    public string Site { get; set; } = "";
    /// <summary>TRUE = nghiệm thu quý (Điều 6.1), FALSE = tháng.</summary>
    public bool Quarterly { get; set; }
    public bool Classified { get; set; }
    public int Year { get; set; } = System.DateTime.Today.Year;
    public int Period { get; set; } = System.DateTime.Today.Month;
    public System.DateTime MeasureDate { get; set; } = System.DateTime.Today;

    public string BaseSurface { get; set; } = "";
    public string EndSurface { get; set; } = "";
    /// <summary>Kkt — mặt đo kỳ trước; rỗng khi kỳ này là kỳ lập mặt cơ sở đầu tiên.</summary>
    public string StartSurface { get; set; } = "";

    /// <summary>Bội lớp — mỗi dòng có KLR trung bình riêng (Điều 9.2).</summary>
    public List<AcceptanceRock> Rocks { get; set; } = new();
    /// <summary>Mô hình xe của kỳ — TK riêng (Điều 10.1.a) hoặc TK chung (Điều 10.1.b).</summary>
    public List<AcceptanceEquipment> Equipment { get; set; } = new();
    public VolumeSigners Signers { get; set; } = new();
    /// <summary>
    /// Each new record starts from a fresh list returned by BoardDefaults, so editing one record's
    /// board never changes another record's board.
    /// </summary>
    public List<SignSlot> Board { get; set; } = SignSlot.BoardDefaults();
    /// <summary>Lũy kế đo đất đá (m³) tới cuối kỳ này.</summary>
    public double RockCumulative { get; set; }
    /// <summary>Đất đá đã nghiệm thu các kỳ trước.</summary>
    public double RockBefore { get; set; }
    /// <summary>Lũy kế đo than tới cuối kỳ này — không quy đổi theo ngày đo lệch.</summary>
    public double CoalCumulative { get; set; }
    public double CoalBefore { get; set; }
    /// <summary>Tổng khối lượng thống kê giữa ngày cuối kỳ và ngày đo — nhập khi đo lệch (Điều 11.2).</summary>
    public double ShiftStatistic { get; set; }
    /// <summary>Tỷ lệ đo ÷ thống kê của kỳ trước; 0 = kỳ đầu, không quy đổi được chênh thống kê.</summary>
    public double RatioPrev { get; set; }
    public string Note { get; set; } = "";
    public bool Locked { get; set; }
    public System.DateTime Saved { get; set; }

    /// <summary>Khối lượng đất đá kỳ này.</summary>
    public double PeriodRock { get; set; }
    /// <summary>
    /// PeriodRock and PeriodCoal are stored figures. AcceptanceCalc.AcceptedBefore sums them over
    /// earlier records and PreviousRatio reads PeriodRock, but Compute only returns its values and
    /// never writes them here.
    /// </summary>
    public double PeriodCoal { get; set; }

    /// <summary>
    /// AcceptanceCalc.DefaultName builds the default record name from this label, which is the
    /// quarter or month number followed by the year.
    /// </summary>
    public string PeriodName => Quarterly ? $"Quý {Period}/{Year}" : $"Tháng {Period}/{Year}";

    /// <summary>Ngày cuối kỳ — mốc so với ngày đo để áp Điều 11.</summary>
    public System.DateTime PeriodEnd
    {
        get
        {
            // Period is kept within 1..4 for quarters or 1..12 for months, so an out-of-range
            // value still gives a valid date. A quarter maps to its last month: quarter 2 gives
            // month 6, and DaysInMonth then picks that month's last day, the 30th.
            int p = Polyfills.Polyfill.Clamp(Period, 1, Quarterly ? 4 : 12);
            int month = Quarterly ? p * 3 : p;
            return new System.DateTime(Year, month, System.DateTime.DaysInMonth(Year, month));
        }
    }

    /// <summary>
    /// The value is positive when the measurement was taken after the period end and negative when
    /// before; measuring three days after the end gives 3. Only calendar dates count, because times
    /// of day are dropped.
    /// </summary>
    public int ShiftDays => (MeasureDate.Date - PeriodEnd.Date).Days;

    public double StatisticTotal
    {
        get
        {
            double t = 0;
            // Negative statistic entries count as zero, so a bad row cannot lower the total. An
            // empty equipment list gives 0, which PreviousRatio treats as having no ratio.
            foreach (var e in Equipment) t += System.Math.Max(e.Statistic, 0);
            return t;
        }
    }

    public AcceptanceRecord Clone()
    {
        // MemberwiseClone copies the scalar and string properties but leaves the lists shared, so
        // each list below is replaced with new rows that hold the same values.
        var c = (AcceptanceRecord)MemberwiseClone();
        c.Rocks = new List<AcceptanceRock>();
        foreach (var r in Rocks)
            c.Rocks.Add(new AcceptanceRock { Name = r.Name, Cumulative = r.Cumulative, Density = r.Density });
        c.Equipment = new List<AcceptanceEquipment>();
        foreach (var e in Equipment)
            c.Equipment.Add(new AcceptanceEquipment
            {
                Name = e.Name, Bench = e.Bench, Separate = e.Separate, Measured = e.Measured, Statistic = e.Statistic,
                HaulKm = e.HaulKm, ZoneHandle = e.ZoneHandle,
            });
        c.Board = new List<SignSlot>();
        foreach (var b in Board) c.Board.Add(new SignSlot { Title = b.Title, Name = b.Name });
        // The with-expression gives the clone its own Signers instance rather than sharing the
        // source's.
        c.Signers = Signers with { };
        return c;
    }
}
