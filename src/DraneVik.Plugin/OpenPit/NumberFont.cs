/*
 * Resolves the text style for numeric labels such as elevations. The font comes from an argument,
 * else from the settings saved under SettingsName, else Default, and each font gets its own record
 * in the drawing's text style table. Style may upgrade the table or record to write, so it needs a
 * transaction that allows writes.
 */
#nullable enable
using System;
using System.IO;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.GraphicsInterface;
using DraneVik.Plugin.Core;

namespace DraneVik.Plugin.Features.OpenPit;

/// <summary>
/// Kiểu chữ dùng cho chữ số liệu (cao độ, nhãn điểm). Font lưu trong cài đặt
/// "font-so-lieu"; mỗi font có một TextStyle riêng tên ZALDELIA_SO_*.
/// </summary>
public static class NumberFont
{
    public const string Default = "isocp.shx";
    public const string SettingsName = "font-so-lieu";

    public static NumberFontSettings Load() => SettingsStore.Load<NumberFontSettings>(SettingsName);

    public static void Save(NumberFontSettings s) => SettingsStore.Save<NumberFontSettings>(SettingsName, s);

    /// <summary>Lấy (hoặc tạo) TextStyle cho font; sửa lại font nếu style đã có nhưng khác font.</summary>
    public static ObjectId Style(Database db, Transaction tr, string? font = null)
    {
        font = string.IsNullOrWhiteSpace(font) ? Load().Font : font!.Trim();
        if (string.IsNullOrWhiteSpace(font))
            font = Default;
        string face = font!;

        // For example, isocp.shx gives ZALDELIA_SO_ISOCP and the typeface Times New Roman gives
        // ZALDELIA_SO_TIMES_NEW_ROMAN. Fonts that differ only in extension or punctuation share one
        // name, and the record is switched to whichever font was asked for last.
        string name = "ZALDELIA_SO_" + Regex.Replace(Path.GetFileNameWithoutExtension(face), "[^A-Za-z0-9]+", "_").ToUpperInvariant();
        var table = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
        bool shx = face.EndsWith(".shx", StringComparison.OrdinalIgnoreCase);

        if (table.Has(name))
        {
            var existing = (TextStyleTableRecord)tr.GetObject(table[name], OpenMode.ForRead);
            // An SHX style matches when its file name agrees, ignoring extension and case, and no
            // TrueType typeface is set. A TrueType style matches on its typeface alone.
            bool matches = shx
                ? string.Equals(Path.GetFileNameWithoutExtension(existing.FileName ?? ""), Path.GetFileNameWithoutExtension(face), StringComparison.OrdinalIgnoreCase)
                  && (existing.Font.TypeFace ?? "").Length == 0
                : string.Equals(existing.Font.TypeFace ?? "", face, StringComparison.OrdinalIgnoreCase);
            if (!matches)
            {
                existing.UpgradeOpen();
                SetFont(existing, face, shx);
            }
            return table[name];
        }

        table.UpgradeOpen();
        var created = new TextStyleTableRecord { Name = name };
        SetFont(created, face, shx);
        ObjectId id = table.Add(created);
        tr.AddNewlyCreatedDBObject(created, true);
        return id;
    }

    private static void SetFont(TextStyleTableRecord rec, string font, bool shx)
    {
        if (shx)
        {
            // The typeface is cleared first because the match check in Style treats any typeface
            // as a mismatch for an SHX font.
            if ((rec.Font.TypeFace ?? "").Length > 0)
                rec.Font = new FontDescriptor("", false, false, 0, 0);
            rec.FileName = font;
            return;
        }
        rec.Font = new FontDescriptor(font, false, false, 0, 0);
    }

    public static void Apply(DBText t, Database db, ObjectId style, double width)
    {
        t.TextStyleId = style;
        // Only widths strictly between 0.1 and 5 are kept: 0.8 stays, while 0, 5 or a negative
        // value become 1.
        t.WidthFactor = width > 0.1 && width < 5d ? width : 1d;
        // With a non-default alignment, AdjustAlignment is needed so the position is recomputed
        // for the new style and width.
        if (t.HorizontalMode != TextHorizontalMode.TextLeft || t.VerticalMode != TextVerticalMode.TextBase)
            t.AdjustAlignment(db);
    }

    public static void Apply(DBText t, Database db, Transaction tr)
    {
        NumberFontSettings s = Load();
        Apply(t, db, Style(db, tr, s.Font), s.Width);
    }
}
