/*
 * Loads and saves three settings objects through SettingsStore, each under its own fixed key, so a
 * Save and its matching load must use the same key string. House settings are normalized on every
 * load. An empty MIF style table falls back to MifStyleMap.Default. CartoState carries the drawing
 * state with its starting values.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Cartography.Logic;

namespace DraneVik.Plugin.Features.Cartography
{
    /// <summary>Đọc/lưu cấu hình bản đồ: bản đồ nhà, bảng đối mã MIF (rỗng thì dùng bảng mặc định)
    /// và trạng thái biên vẽ.</summary>
    public static class CartographySettings
    {
        public static HouseSettings Houses()
        {
            // Normalize runs on each load rather than on save, so callers always get normalized
            // settings whatever was stored.
            return SettingsStore.Load<HouseSettings>("nha").Normalize();
        }

        public static void Save(HouseSettings s)
        {
            SettingsStore.Save<HouseSettings>("nha", s);
        }

        public static MifStyleMap MifMap()
        {
            var map = SettingsStore.Load<MifStyleMap>("mif-doi-ma");
            // Both collections must be empty to fall back, so a map with only pens or only brushes
            // is returned as stored. The default is not written back, so saving an empty map makes
            // every later load return the default again.
            return map.Pens.Count == 0 && map.Brushes.Count == 0 ? MifStyleMap.Default() : map;
        }

        public static void Save(MifStyleMap m)
        {
            SettingsStore.Save<MifStyleMap>("mif-doi-ma", m);
        }

        public static CartoState State()
        {
            return SettingsStore.Load<CartoState>("bien-ve");
        }

        public static void Save(CartoState s)
        {
            SettingsStore.Save<CartoState>("bien-ve", s);
        }
    }

    /// <summary>Trạng thái vẽ/xuất bản đồ biên vẽ (tỷ lệ, lật hướng, mẫu nét, mẫu vùng, kích thước chữ,
    /// tô hatch, viền, tùy chọn MIF).</summary>
    public sealed class CartoState
    {
        public string LineStyle { get; set; } = "tuong_xay";
        public string AreaStyle { get; set; } = "ruong_lua";
        public int Scale { get; set; }
        public bool Flip { get; set; }
        public bool Keep { get; set; }
        public bool Cross { get; set; }
        public double Size { get; set; } = 1.0;
        public string AreaFill { get; set; } = "";
        public double HatchMm { get; set; } = 2;
        public double HatchAngle { get; set; } = 45;
        public string Border { get; set; } = "*";
        public string MifPrefix { get; set; } = "MIF-";
        public bool MifAscii { get; set; } = true;
        public bool MifHatch { get; set; } = true;
        public bool MifReplace { get; set; } = true;
        public string MifFolder { get; set; } = "";
    }
}
