/*
 * Holds one drawing's settings for labelling spot heights and stores them as JSON inside that
 * drawing through DwgJsonStore, under a fixed dictionary name and key. Load takes the first stored
 * record, or falls back to defaults when there is none or reading fails, so callers always get an
 * object. Save writes the current instance back under the same names.
 */
using System.Text.Json;
using Autodesk.AutoCAD.DatabaseServices;
using DraneVik.Plugin.Core;

namespace DraneVik.Plugin.Features.OpenPit;

// Thiết lập điểm Cos — MỖI BẢN VẼ một bộ, để mỗi công trình giữ riêng.
// Lưu trong bản vẽ qua DwgJsonStore.

public sealed class CosSettings
{
    /// <summary>
    /// Load and Save find stored settings in existing drawings only by these two names, so changing
    /// either one loses access to records already saved.
    /// </summary>
    private const string Dict = "ZALDELIA_DIEMCOS";
    private const string Key = "settings";

    /// <summary>Tỷ lệ 1:X gõ vào. Lưu con số, không lưu đúp chiều cao.</summary>
    public int MapScale { get; set; }

    /// <summary>Chiều cao chữ = tỷ lệ × 2/1000.</summary>
    public static double HeightForScale(int scale) => scale * 2.0 / 1000.0;

    public bool ShowStt { get; set; }

    public bool ShowCode { get; set; }

    public bool Auto { get; set; } = true;

    /// <summary>Sai số coi hai đỉnh là một (m, tọa độ ground).</summary>
    public double LineTolerance { get; set; } = 0.001;

    /// <summary>Tên layer nguồn; để trống thì lấy mọi layer đang bật.</summary>
    public List<string> SourceLayers { get; set; } = [];

    /// <summary>Chiều cao chữ để ghi.</summary>
    public double TextHeight { get; set; } = 1.0;

    /// <summary>Tỷ lệ bản đồ thường gặp, cho danh mục gợi ý trong hộp nhập.</summary>
    public static readonly int[] CommonScales = [500, 1000, 2000, 5000];

    public int Decimals { get; set; } = 2;

    public static CosSettings Load(Database db)
    {
        // A missing record gives defaults; a failed read or deserialisation is logged and also
        // gives defaults instead of throwing.
        try { return DwgJsonStore.List<CosSettings>(db, Dict).FirstOrDefault() ?? new(); }
        catch (System.Exception e) { Log.Error("Không đọc được thiết lập điểm cos", e); return new(); }
    }

    public void Save(Database db) => DwgJsonStore.Save(db, Dict, Key, this);
}
