/*
 * Holds plain records for forecast logging: a period carries a name, dates, basis, note and a list
 * of items. Each item holds planned, actual and year-plan values with tolerance bounds and source
 * texts. String properties start as empty text, or m³ for Unit, rather than null.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace DraneVik.Plugin.Features.OpenPit.Logic
{
    /// <summary>Một hạng mục dự báo: giá trị dự báo, dung sai và giá trị thực hiện.</summary>
    public sealed class ForecastItem
    {
        public string Name { get; set; } = "";
        public string Unit { get; set; } = "m³";

        /// <summary>Giá trị dự báo.</summary>
        public double Planned { get; set; }
        /// <summary>
        /// Mode changes how HasTolerance reads Low and High: Low = -5 with High = 0 counts as a
        /// tolerance in Range mode but in no other mode.
        /// </summary>
        public ForecastTolerance Mode { get; set; }
        public double Low { get; set; }
        public double High { get; set; }

        /// <summary>Văn bản nguồn của giá trị dự báo.</summary>
        public string PlannedSource { get; set; } = "";

        /// <summary>Giá trị thực hiện — null khi chưa có.</summary>
        public double? Actual { get; set; }

        public string ActualSource { get; set; } = "";
        public string Note { get; set; } = "";

        /// <summary>Kế hoạch cả năm.</summary>
        public double YearPlan { get; set; }

        /// <summary>Có dung sai: chế độ Range xét |Low|, |High| khác 0; chế độ khác xét Low, High dương.</summary>
        public bool HasTolerance => Mode == ForecastTolerance.Range
            ? Math.Abs(Low) > 1e-12 || Math.Abs(High) > 1e-12
            : Low > 0 || High > 0;

        public string Key => ForecastMath.Key(Name, Unit);
    }

    /// <summary>Một kỳ được ghi nhận.</summary>
    public sealed class ForecastPeriod
    {
        public string Name { get; set; } = "";
        /// <summary>
        /// Set to the current date, without time, when the object is created; Saved keeps
        /// DateTime's default until assigned.
        /// </summary>
        public DateTime Date { get; set; } = DateTime.Today;
        public DateTime Saved { get; set; }
        public List<ForecastItem> Items { get; set; } = new List<ForecastItem>();
        public string Basis { get; set; } = "";
        public string Note { get; set; } = "";
    }
}
