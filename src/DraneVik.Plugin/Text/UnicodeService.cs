/*
 * Converts drawing text between Unicode and the legacy Vietnamese encodings in two phases. Scan
 * reads the text styles and text items inside one transaction and builds a UnicodePlan without
 * changing the drawing. Apply later writes that plan under a document lock in a single
 * transaction. ReadStyles records each style's font, its detected encoding and whether its font or
 * big font can be found. Scan uses that to decide, for each text item, whether it converts, and
 * for each style, whether to edit it in place, copy it, or repair a missing font. Apply handles
 * styles before texts, so copied styles already exist when the text writers look them up.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Text;
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.GraphicsInterface;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Text.Logic;

namespace DraneVik.Plugin.Features.Text
{
    /// <summary>
    /// Chuyển chữ hai chiều giữa Unicode và mã cũ (VNI/TCVN3). MText được dịch theo từng khúc
    /// để giữ nguyên định dạng.
    /// </summary>
    public static class UnicodeService
    {
        /// <summary>
        /// Per-style facts gathered once by ReadStyles and read by every later pass in Scan. Enc is
        /// forced to None for shape and dependent styles, so those styles never trigger conversion
        /// or encoding-based style changes.
        /// </summary>
        private sealed class StyleInfo
        {
            public string Name = "", Font = "";
            public VnLegacy Enc;
            public bool Missing, BigFontMissing;
        }

        /// <summary>
        /// Cache theo phiên — danh sách font cài trên máy chỉ cần load 1 lần.
        /// </summary>
        private static HashSet<string>? _installed;
        /// <summary>
        /// Builds the case-insensitive set of installed font family names once per session. If
        /// enumeration throws, the error is logged and whatever was collected, possibly nothing, is
        /// cached, so later TypeFace lookups use that set.
        /// </summary>
        private static HashSet<string> Installed()
        {
            if (_installed is not null) return _installed;
            var families = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using var fonts = new InstalledFontCollection();
                foreach (var f in fonts.Families) families.Add(f.Name);
            }
            catch (Exception ex) { Log.Error("Không đọc được danh sách font", ex); }
            return _installed = families;
        }

        /// <summary>
        /// Prefers the TrueType TypeFace and falls back to FileName, or to "" when FileName is
        /// null, so the result is never null.
        /// </summary>
        private static string StyleFont(TextStyleTableRecord ts)
            => string.IsNullOrEmpty(ts.Font.TypeFace) ? (ts.FileName ?? "") : ts.Font.TypeFace;

        /// <summary>Có tìm được tệp không; tên rỗng coi như có. Tệp shape không kèm đuôi
        /// thì thêm ".shx" trước khi tìm.</summary>
        private static bool FileFound(Database db, string? file, FindFileHint hint)
        {
            // A blank name counts as found, so a style with no file name is not reported as
            // missing through this check.
            if (string.IsNullOrWhiteSpace(file)) return true;
            var name = file.Trim();
            // With the shape hint, "txt" becomes "txt.shx" while "romans.shx" stays as it is; the
            // TrueType hint never gets an extension added.
            if (hint == FindFileHint.CompiledShapeFile && Path.GetExtension(name).Length == 0) name += ".shx";
            try
            {
                // An empty path and an exception from FindFile both mean "not found".
                return !string.IsNullOrEmpty(HostApplicationServices.Current.FindFile(name, db, hint));
            }
            catch
            {
                return false;
            }
        }

        private static Dictionary<ObjectId, StyleInfo> ReadStyles(Database db, Transaction tr)
        {
            var styles = new Dictionary<ObjectId, StyleInfo>();
            var table = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
            foreach (ObjectId id in table)
            {
                var ts = (TextStyleTableRecord)tr.GetObject(id, OpenMode.ForRead);
                var font = StyleFont(ts);           // TypeFace, hoặc tên tệp trong FileName
                var style = new StyleInfo
                {
                    Name = ts.Name, Font = font,
                    Enc = VnText.FontEncoding(font)
                };
                // Shape and dependent styles keep their Font text, but Missing stays false and Enc
                // becomes None.
                if (ts.IsShapeFile || ts.IsDependent)   // kiểu shape hoặc kiểu phụ thuộc: không dò mã, không dò font thiếu
                {
                    style.Enc = VnLegacy.None;
                    styles[id] = style;
                    continue;
                }
                if (!string.IsNullOrEmpty(ts.Font.TypeFace))
                    style.Missing = !Installed().Contains(ts.Font.TypeFace);
                else   // không có TypeFace: tìm tệp dạng shape rồi dạng TrueType
                {
                    // The file counts as missing only when it is found neither as a shape file nor
                    // as a TrueType file.
                    style.Missing = !FileFound(db, ts.FileName, FindFileHint.CompiledShapeFile)
                                 && !FileFound(db, ts.FileName, FindFileHint.TrueTypeFontFile);
                }
                style.BigFontMissing = !string.IsNullOrWhiteSpace(ts.BigFontFileName)
                    && !FileFound(db, ts.BigFontFileName, FindFileHint.CompiledShapeFile);
                styles[id] = style;
            }
            return styles;
        }

        public static UnicodePlan Scan(Database db, IReadOnlyCollection<ObjectId>? selection, UnicodeSettings s, TextDirection dir)
        {
            // SelectionOnly records whether the scan covered the whole drawing; Apply later uses
            // it to choose between editing a style in place and copying it.
            var plan = new UnicodePlan { SelectionOnly = selection is not null, Direction = dir };

            using var tr = db.TransactionManager.StartTransaction();
            var styles = ReadStyles(db, tr);
            // Style ids used by text that will change, plus the walker's DimStyles.
            // Selection-limited style changes only consider styles in this set.
            var mark = new HashSet<ObjectId>();

            var (all, walker) = TextWalker.Walk(db, tr, selection, s.IncludeBlocks,
                selection is null);
            plan.Scanned = walker.Scanned;
            plan.SkippedFields = walker.SkippedFields;
            mark.UnionWith(walker.DimStyles);

            // A null ObjectId or an unknown style gives null, which the callers treat as encoding
            // None.
            StyleInfo? StyleOf(ObjectId id)
                => id.IsValid && styles.TryGetValue(id, out var info) ? info : null;

            // Returns the converted string, or null when nothing should change; both loops below
            // rely on null to skip an item.
            string? FixText(string text, ObjectId styleId)
            {
                if (string.IsNullOrEmpty(text)) return null;
                string result;
                if (dir == TextDirection.ToTcvn3)
                {
                    // When converting to TCVN3, text whose style already uses a legacy font is
                    // left untouched.
                    if (StyleOf(styleId)?.Enc is VnLegacy styleEnc && styleEnc != VnLegacy.None) return null;
                    var converted = Tcvn3Text.Convert(text, out int count);
                    if (converted == null) return null;
                    plan.Lowered += count;
                    result = converted;
                }
                else
                {
                    var enc = StyleOf(styleId)?.Enc ?? VnLegacy.None;
                    // Guessing from content happens only when the style gives no encoding and the
                    // Guess setting is on.
                    if (enc == VnLegacy.None && s.Guess) enc = Guess(text);
                    if (enc == VnLegacy.None) return null;
                    // Text that already looks converted is skipped so it is not converted twice.
                    // VNI uses HasVietUnicode and TCVN3 uses SurelyUnicode.
                    if (enc == VnLegacy.Vni ? VnText.HasVietUnicode(text, false) : VnText.SurelyUnicode(text)) return null;
                    result = VnText.ToUnicode(text, enc);
                }
                return result == text ? null : result;
            }

            string? FixMText(string contents, ObjectId styleId)
            {
                if (string.IsNullOrEmpty(contents)) return null;
                var styleFont = StyleOf(styleId)?.Font ?? "";
                string result;
                if (dir == TextDirection.ToTcvn3)
                {
                    var converted = Tcvn3Text.ConvertMText(contents, styleFont, out int count);
                    if (converted == null) return null;
                    plan.Lowered += count;
                    result = converted;
                }
                else
                {
                    // Each formatted run is converted by its own font. The second callback
                    // supplies a replacement font name only for runs whose font is legacy;
                    // otherwise it returns null.
                    result = MTextCodec.Convert(contents, styleFont,
                        (run, runFont) =>
                        {
                            var enc = VnText.FontEncoding(runFont);
                            if (enc == VnLegacy.None && s.Guess) enc = Guess(run);
                            if (enc == VnLegacy.None) return run;
                            var already = enc == VnLegacy.Vni ? VnText.HasVietUnicode(run, false) : VnText.SurelyUnicode(run);
                            return already ? run : VnText.ToUnicode(run, enc);
                        },
                        runFont => VnText.FontEncoding(runFont) == VnLegacy.None ? null : FontRules.Target(runFont, s.Rules));
                }
                return result == contents ? null : result;
            }

            // FixText and FixMText add to plan.Lowered during the skipped pass as well, so the
            // count is saved here and restored after that pass.
            int lowered = plan.Lowered;
            var skipCounts = new Dictionary<ObjectId, int>();
            // chữ bị bỏ qua chỉ được đếm theo kiểu, không tính vào số chữ đã hạ
            foreach (var it in walker.Skipped)
            {
                // Skipped items that would change are only counted per style. For example, three
                // such items on style A give skipCounts[A] = 3. Items with a null style id are not
                // counted.
                var after = it.IsMText ? FixMText(it.Raw, it.StyleId) : FixText(it.Raw, it.StyleId);
                if (after is null) continue;
                if (!it.StyleId.IsNull)
                    skipCounts[it.StyleId] = skipCounts.TryGetValue(it.StyleId, out var c) ? c + 1 : 1;
            }
            plan.Lowered = lowered;

            foreach (var item in all)
            {
                var after = item.IsMText ? FixMText(item.Raw, item.StyleId) : FixText(item.Raw, item.StyleId);
                if (after is null) continue;
                mark.Add(item.StyleId);
                plan.Texts.Add(new TextChange
                {
                    Id = item.Id, Kind = item.Kind, Layer = item.Layer, StyleId = item.StyleId,
                    Before = item.IsMText ? MTextCodec.PlainText(item.Raw) : item.Raw,
                    After  = item.IsMText ? MTextCodec.PlainText(after) : after,
                    Write = (obj, map) =>
                    {
                        // At apply time the style id is looked up in the clone map. If the style
                        // was copied, the text is moved to the copy; otherwise ObjectId.Null is
                        // passed along.
                        var raw = item.StyleId;
                        item.Write(obj, after, map.TryGetValue(raw, out var newId) ? newId : ObjectId.Null);
                    }
                });
            }

            foreach (var pair in styles)
            {
                var id = pair.Key;
                var info = pair.Value;
                // Styles with no font name are ignored unless they were flagged as missing.
                if (info.Font.Length == 0 && !info.Missing) continue;

                if (dir == TextDirection.ToUnicode)
                {
                    var named = mark.Contains(id);
                    // A legacy style that still has unconverted text is kept, and a copy is
                    // planned. The copy is only planned if changed text uses the style, but the
                    // kept counters increase either way.
                    if (info.Enc != VnLegacy.None && skipCounts.TryGetValue(id, out int remain))
                    {
                        // còn chữ chưa đổi dùng kiểu này — giữ kiểu cũ, tạo kiểu mới
                        plan.KeptStyles++; plan.KeptTexts += remain;
                        if (named)
                            plan.Styles.Add(new StyleChange { Id = id, Name = info.Name, OldFont = info.Font,
                                NewFont = FontRules.Target(info.Font, s.Rules),
                                Reason = $"{(info.Enc == VnLegacy.Vni ? "Font VNI" : "Font TCVN3")} — giữ kiểu cũ (còn {remain} chữ chưa đổi), tạo kiểu \"{info.Name}-Unicode\"",
                                Encoding = true, Keep = true, ClearBigFont = info.BigFontMissing });
                    }
                    else if (info.Enc != VnLegacy.None && (selection is null || named))
                    {
                        // A whole-drawing scan changes every legacy style; a selection scan
                        // changes only the styles its changed text uses.
                        plan.Styles.Add(new StyleChange { Id = id, Name = info.Name, OldFont = info.Font,
                            NewFont = FontRules.Target(info.Font, s.Rules),
                            Reason = info.Enc == VnLegacy.Vni ? "Font VNI" : "Font TCVN3",
                            Encoding = true, ClearBigFont = info.BigFontMissing });
                    }
                    else if (s.FixMissing && selection is null && (info.Missing || info.BigFontMissing))
                    {
                        // Missing-font repair runs only for whole-drawing scans with FixMissing
                        // set. It swaps in MissingFallback when the main font is missing, or only
                        // clears the big font.
                        plan.Styles.Add(new StyleChange { Id = id, Name = info.Name, OldFont = info.Font,
                            NewFont = info.Missing ? s.MissingFallback : info.Font, Reason = info.Missing ? "Máy không có font" : "Máy không có big font",
                            ClearBigFont = info.BigFontMissing });
                    }
                }
                else if (mark.Contains(id) && info.Enc == VnLegacy.None)
                {
                    // When converting to TCVN3, only marked styles with a non-legacy font change.
                    // Keep is set when skipped text still uses the style, which makes Apply copy
                    // the style to "-TCVN3".
                    bool has = skipCounts.TryGetValue(id, out int remain);
                    if (has) { plan.KeptStyles++; plan.KeptTexts += remain; }
                    plan.Styles.Add(new StyleChange { Id = id, Name = info.Name, OldFont = info.Font,
                        NewFont = FontRules.LegacyTarget(info.Font),
                        Reason = has ? $"Đổi về TCVN3 — giữ kiểu cũ (còn {remain} chữ chưa đổi), tạo kiểu \"{info.Name}-TCVN3\"" : "Đổi về TCVN3",
                        Encoding = true, Keep = has });
                }
            }

            tr.Commit();
            return plan;
        }

        /// <summary>
        /// VNI is tested before TCVN3, so text matching both patterns counts as VNI.
        /// </summary>
        private static VnLegacy Guess(string text)
            => VnText.LooksVni(text) ? VnLegacy.Vni : VnText.LooksTcvn3(text) ? VnLegacy.Tcvn3 : VnLegacy.None;

        public static ApplyResult Apply(Autodesk.AutoCAD.ApplicationServices.Document doc, UnicodePlan plan)
        {
            var r = new ApplyResult();
            var db = doc.Database;
            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // Maps each original style id to its copy; every TextChange.Write reads this map.
                var clones = new Dictionary<ObjectId, ObjectId>();

                foreach (var sc in plan.Styles)
                {
                    var ts = (TextStyleTableRecord)tr.GetObject(sc.Id, OpenMode.ForRead);
                    // đổi cả bản vẽ và không cần giữ kiểu cũ: sửa font ngay trên kiểu
                    if (!plan.SelectionOnly && !sc.Keep)
                    {
                        ts.UpgradeOpen();
                        SetFont(ts, sc);
                        r.Styles++;
                        continue;
                    }
                    // đổi mã chữ nhưng phải giữ kiểu cũ: tạo kiểu mới để gán cho chữ đã đổi
                    if (sc.Encoding) { clones[sc.Id] = CloneStyle(db, tr, ts, sc, plan.Direction); r.NewStyles++; continue; }
                    ts.UpgradeOpen();
                    SetFont(ts, sc);
                    r.Styles++;
                }

                foreach (var t in plan.Texts)
                {
                    try
                    {
                        // Erased objects are opened too. A failure on one text is logged and
                        // counted in Failed, and the remaining texts are still written.
                        var obj = tr.GetObject(t.Id, OpenMode.ForWrite, false, true);
                        t.Write(obj, clones);
                        r.Texts++;
                    }
                    catch (Exception ex) { r.Failed++; Log.Error($"Không đổi được chữ {t.Id.Handle} ({t.Kind})", ex); }
                }

                tr.Commit();
            }
            return r;
        }

        private static void SetFont(TextStyleTableRecord ts, StyleChange sc)
        {
            // The big font is cleared first, so this happens even when the main font name is
            // unchanged.
            if (sc.ClearBigFont) ts.BigFontFileName = "";
            if (string.Equals(sc.NewFont, sc.OldFont, StringComparison.OrdinalIgnoreCase)) return;
            // For a .shx target, the TrueType descriptor is emptied so the style uses FileName as
            // its shape font.
            if (sc.NewFont.EndsWith(".shx", StringComparison.OrdinalIgnoreCase))
            {
                ts.Font = new FontDescriptor("", false, false, 0, 0);
                ts.FileName = sc.NewFont;
                return;
            }
            var old = ts.Font;
            // A TrueType target drops any big font and keeps the old bold and italic flags.
            // FileName changes only when TtfFile returns a file for the name.
            ts.BigFontFileName = "";                             // bỏ big font của kiểu cũ
            var ttf = FontRules.TtfFile(sc.NewFont);
            if (ttf is not null) ts.FileName = ttf;
            ts.Font = new FontDescriptor(sc.NewFont, old.Bold, old.Italic, 0, 0);
        }

        private static ObjectId CloneStyle(Database db, Transaction tr, TextStyleTableRecord src, StyleChange sc, TextDirection dir)
        {
            // Examples: "Arial" becomes "Arial-Unicode" when converting to Unicode, and an unnamed
            // style becomes "Standard-TCVN3" when converting to TCVN3.
            var name = (src.Name.Length > 0 ? src.Name : "Standard") + (dir == TextDirection.ToTcvn3 ? "-TCVN3" : "-Unicode");
            var table = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
            // If a style with that name already exists, it is reused as it is, and SetFont is not
            // applied to it.
            if (table.Has(name)) return table[name];

            // The copy starts with every font and size property of the source; SetFont then
            // changes only the font fields named by the plan.
            var ts = new TextStyleTableRecord
            {
                Name = name,
                FileName = src.FileName, BigFontFileName = src.BigFontFileName,
                TextSize = src.TextSize, XScale = src.XScale,
                ObliquingAngle = src.ObliquingAngle, FlagBits = src.FlagBits,
                Font = src.Font, Annotative = src.Annotative
            };
            if (!table.IsWriteEnabled) table.UpgradeOpen();
            var id = table.Add(ts);
            tr.AddNewlyCreatedDBObject(ts, true);
            SetFont(ts, sc);
            return id;
        }
    }
}
