/*
 * Holds the fixed values the sample drawing is built from: a data version, a seed, two measurement
 * periods with dates and names, the axis grid spacing, the point file name and the coordinate
 * origin. Every value is a constant or a static readonly field, so each build reads the same
 * numbers.
 */
using System;
using DraneVik.Plugin.Core;

namespace DraneVik.Plugin.Features.Learning
{
    // Hằng số của hồ sơ mẫu: phiên bản dữ liệu, hai kỳ đo, lưới trục, file điểm đo
    // và gốc tọa độ.
    public static class DemoSite
    {
        // Phiên bản dữ liệu của hồ sơ mẫu.
        public const int DataVersion = 2;
        // Cố định để hồ sơ mẫu dựng lại ra cùng số liệu.
        public const int Seed = 2026;

        public static readonly DateTime Period1Date = new DateTime(2026, 8, 31);
        public static readonly DateTime Period2Date = new DateTime(2026, 9, 30);

        // Khoảng cách lưới trục.
        public const double AxisSpacing = 20.0;

        public const string Period1Name = "T8-2026";
        public const string Period2Name = "T9-2026";

        // File điểm đo của kỳ 2 và gốc tọa độ.
        public const string PointFileName = "Diem do " + Period2Name + ".txt";
        public const double OriginEast  = 432000;
        public const double OriginNorth = 2315000;

        public const string ResourceName = "ZALDELIA.QuavavelDemo.v2";
    }
}
