/*
 * Keeps reusable section-set and drawing presets, plus drawing styles, and stores them through
 * SettingsStore under a single key. Built-in presets are rebuilt in code on every call and are
 * never written. User presets, styles and the last used style name live in one SectionPresetFile,
 * which each public method loads, changes and saves whole. Names are the only identity: IsBuiltin
 * reserves the built-in names, and Put and Import replace any user entry with the same name. The
 * All methods return built-ins first and user entries after.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using DraneVik.Plugin.Core;

namespace DraneVik.Plugin.Features.OpenPit.Logic
{
    /// <summary>Mẫu thông số bộ mặt cắt: khoảng cách, nửa rộng trái/phải, tỷ lệ và cách đặt tên.</summary>
    public sealed class SectionSetPreset
    {
        public string Name { get; set; } = "";
        public double Spacing { get; set; } = 20;
        public double Left { get; set; } = 150;
        public double Right { get; set; } = 150;
        public bool IncludeEnd { get; set; } = true;
        public bool AtVertices { get; set; }
        public double Scale { get; set; } = 1000;
        /// <summary>
        /// Naming is a nested object, so From and ApplyTo pass it through Clone instead of
        /// assigning the reference.
        /// </summary>
        public SectionNaming Naming { get; set; } = new();

        /// <summary>
        /// Captures only the set's layout parameters; drawing options belong to SectionDrawPreset.
        /// </summary>
        public static SectionSetPreset From(string name, SectionSet s) => new()
        {
            Name = name, Spacing = s.Spacing, Left = s.LeftWidth, Right = s.RightWidth,
            IncludeEnd = s.IncludeEnd, AtVertices = s.AtVertices, Scale = s.Scale, Naming = s.Naming.Clone(),
        };

        /// <summary>
        /// Overwrites exactly the fields From captured and leaves the rest of the set unchanged.
        /// </summary>
        public void ApplyTo(SectionSet s)
        {
            s.Spacing = Spacing; s.LeftWidth = Left; s.RightWidth = Right;
            s.IncludeEnd = IncludeEnd; s.AtVertices = AtVertices; s.Scale = Scale; s.Naming = Naming.Clone();
        }
    }

    /// <summary>
    /// Drawing preset for a section set; its Sheet never holds the per-line values that Clean
    /// strips.
    /// </summary>
    public sealed class SectionDrawPreset
    {
        public string Name { get; set; } = "";
        public double Scale { get; set; } = 1000;
        public double VerticalExaggeration { get; set; } = 1;
        public double GridZ { get; set; } = 20;
        public double BandStep { get; set; } = 20;
        public int Columns { get; set; } = 4;
        /// <summary>
        /// The third built-in draw preset sets no Method, so it ends up with this Frustum default.
        /// </summary>
        public SectionVolumeMethod Method { get; set; } = SectionVolumeMethod.Frustum;
        public bool EdgeBlocks { get; set; } = true;
        public double LevelFrom { get; set; } = -150;
        public double LevelTo { get; set; } = 300;
        public double LevelStep { get; set; }
        public double StrataBase { get; set; }
        public double StrataStep { get; set; } = 15;
        public SectionSheetOptions Sheet { get; set; } = new();
        /// <summary>
        /// Null means the preset carries no style, and ApplyTo then keeps the set's current style.
        /// </summary>
        public SectionStyle? Style { get; set; }

        /// <summary>
        /// Sheet goes through Clean, so the preset never stores the per-line numbers of the set it
        /// came from.
        /// </summary>
        public static SectionDrawPreset From(string name, SectionSet s) => new()
        {
            Name = name, Scale = s.Scale, VerticalExaggeration = s.VerticalExaggeration, GridZ = s.GridZ,
            BandStep = s.BandStep, Columns = s.Columns, Method = s.Method, EdgeBlocks = s.EdgeBlocks,
            LevelFrom = s.LevelFrom, LevelTo = s.LevelTo, LevelStep = s.LevelStep,
            StrataBase = s.StrataBase, StrataStep = s.StrataStep,
            Sheet = Clean(s.Sheet), Style = s.Style?.Clone(),
        };

        public void ApplyTo(SectionSet s)
        {
            s.Scale = Scale; s.VerticalExaggeration = VerticalExaggeration; s.GridZ = GridZ;
            // Method passes through SectionVolumeMethods.Normalize before it reaches the set; the
            // other numbers are copied as stored.
            s.BandStep = BandStep; s.Columns = Columns; s.Method = SectionVolumeMethods.Normalize(Method); s.EdgeBlocks = EdgeBlocks;
            s.LevelFrom = LevelFrom; s.LevelTo = LevelTo; s.LevelStep = LevelStep; s.StrataBase = StrataBase; s.StrataStep = StrataStep;
            if (Style != null) s.Style = Style.Clone();
            // The old sheet must be captured before s.Sheet is replaced; reading it afterwards
            // would copy back the nulls and zero that Clean just set.
            var current = s.Sheet;
            s.Sheet = Clean(Sheet);
            // Số liệu theo tuyến là của bộ đang mở, giữ nguyên.
            s.Sheet.DetailAt = current.DetailAt; s.Sheet.LevelAt = current.LevelAt; s.Sheet.SheetCount = current.SheetCount;
        }

        /// <summary>Mẫu không nhớ số liệu theo tuyến của bộ.</summary>
        static SectionSheetOptions Clean(SectionSheetOptions o)
        {
            // The clone is changed, not the options passed in, so the caller keeps its per-line
            // values.
            var c = o.Clone();
            c.DetailAt = null; c.LevelAt = null; c.SheetCount = 0;
            return c;
        }
    }

    /// <summary>
    /// Root of the stored JSON; with System.Text.Json, a property missing from the file keeps the
    /// empty default set here.
    /// </summary>
    public sealed class SectionPresetFile
    {
        public List<SectionSetPreset> Sets { get; set; } = [];
        public List<SectionDrawPreset> Draws { get; set; } = [];
        public List<SectionStyle> Styles { get; set; } = [];
        /// <summary>Kiểu vẽ dùng sau cùng, làm mặc định lần sau.</summary>
        public string LastStyle { get; set; } = "";
    }

    public static class SectionPresets
    {
        private const string FileName = "mau-matcat";
        private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        /// <summary>
        /// Returns a fresh list each call, so AllSets can append user presets without changing the
        /// built-ins.
        /// </summary>
        public static List<SectionSetPreset> BuiltinSets() =>
        [
            new() { Name = "Nghiệm thu TT 34 — 1:1000 (cách 20 m)", Spacing = 20, Left = 150, Right = 150, Scale = 1000 },
            new() { Name = "Nghiệm thu TT 34 — 1:500 (cách 10 m)", Spacing = 10, Left = 100, Right = 100, Scale = 500 },
            new() { Name = "Mặt cắt thăm dò — 1:2000 (cách 50 m)", Spacing = 50, Left = 300, Right = 300, Scale = 2000 },
        ];

        /// <summary>
        /// The last preset has no Method or Sheet set, so it keeps the class defaults.
        /// </summary>
        public static List<SectionDrawPreset> BuiltinDraws() =>
        [
            new() { Name = "Nghiệm thu TT 34 — 1:1000, tờ A1 như mẫu T9", Scale = 1000, GridZ = 20, BandStep = 20, Columns = 5, Method = SectionVolumeMethod.Auto,
                Sheet = new() { Enabled = true, Paper = "A1", Portrait = true, TableStyle = SheetTableStyle.Pairs } },
            new() { Name = "Nghiệm thu TT 34 — 1:500, tờ A1", Scale = 500, GridZ = 20, BandStep = 10, Columns = 3, Method = SectionVolumeMethod.Auto,
                Sheet = new() { Enabled = true, Paper = "A1", Portrait = true, TableStyle = SheetTableStyle.Pairs } },
            new() { Name = "Mặt cắt rời (không xếp tờ) — như bản trước", Scale = 1000, GridZ = 10, BandStep = 20, Columns = 4 },
        ];

        /// <summary>
        /// Also reserves "Như bản trước 2.9", which Remember skips as well. String == is exact and
        /// case-sensitive, so a name that differs only in case is not reserved. Each call rebuilds
        /// the built-in lists.
        /// </summary>
        public static bool IsBuiltin(string name) =>
            BuiltinSets().Any(p => p.Name == name) || BuiltinDraws().Any(p => p.Name == name)
            || SectionStyle.Builtin(name) != null || name == "Như bản trước 2.9";

        /// <summary>Kiểu dựng sẵn trước, kiểu người dùng lưu sau.</summary>
        public static List<SectionStyle> AllStyles()
        {
            // Reads the store on every call; nothing is cached.
            var extra = Load().Styles;
            var all = new List<SectionStyle>(extra.Count + 1);
            all.AddRange(SectionStyle.Builtins());
            all.AddRange(extra);
            return all;
        }

        /// <summary>
        /// Built-ins come first in AllStyles, so a built-in name always wins; returns null when no
        /// name matches.
        /// </summary>
        public static SectionStyle Style(string name) =>
            AllStyles().FirstOrDefault(s => s.Name == name)?.Clone();

        /// <summary>Kiểu dùng lần trước, không có thì kiểu dựng sẵn đầu tiên.</summary>
        public static SectionStyle DefaultStyle() =>
            Style(Load().LastStyle) ?? SectionStyle.Builtins()[0];

        /// <summary>Ghi kiểu đang dùng làm mặc định lần sau; chỉ ghi khi đổi kiểu.</summary>
        public static void Remember(SectionStyle s)
        {
            // Only a style that AllStyles can find by name, and not the reserved legacy name, is
            // ever written as LastStyle.
            if (s.Name == "Như bản trước 2.9" || AllStyles().All(x => x.Name != s.Name)) return;
            var f = Load();
            // Skips the write when nothing changed, so using the same style again does not rewrite
            // the file.
            if (f.LastStyle == s.Name) return;
            f.LastStyle = s.Name;
            Save(f);
        }

        public static void Put(SectionStyle s)
        {
            // Built-in names are refused, so a user style can never shadow a built-in.
            if (IsBuiltin(s.Name)) throw new ArgumentException("Trùng tên kiểu có sẵn — đặt tên khác.");
            var f = Load();
            // Replacement is remove-then-append, so an updated style moves to the end of the list.
            f.Styles.RemoveAll(x => x.Name == s.Name);
            f.Styles.Add(s.Clone());
            Save(f);
        }

        public static SectionPresetFile Load() => SettingsStore.Load<SectionPresetFile>(FileName);
        public static void Save(SectionPresetFile f) => SettingsStore.Save(FileName, f);

        /// <summary>Mẫu đang có: dựng sẵn trước, mẫu người dùng sau.</summary>
        public static List<SectionSetPreset> AllSets()
        {
            // BuiltinSets returns a new list, so this AddRange does not affect later calls.
            var all = BuiltinSets();
            all.AddRange(Load().Sets);
            return all;
        }

        public static List<SectionDrawPreset> AllDraws()
        {
            var all = BuiltinDraws();
            all.AddRange(Load().Draws);
            return all;
        }

        public static void Put(SectionSetPreset p)
        {
            // Same reserved-name rule as for styles; the preset object itself is stored, not a
            // clone.
            if (IsBuiltin(p.Name)) throw new ArgumentException("Trùng tên mẫu có sẵn — đặt tên khác.");
            var f = Load();
            f.Sets.RemoveAll(x => x.Name == p.Name);
            f.Sets.Add(p);
            Save(f);
        }

        public static void Put(SectionDrawPreset p)
        {
            if (IsBuiltin(p.Name)) throw new ArgumentException("Trùng tên mẫu có sẵn — đặt tên khác.");
            var f = Load();
            // Any draw preset with the same name is dropped before appending, which keeps names
            // unique in the file.
            f.Draws.RemoveAll(x => x.Name == p.Name);
            f.Draws.Add(p);
            Save(f);
        }

        public static bool Remove(string name)
        {
            var f = Load();
            // The name is removed from all three lists at once, so a set preset and a style that
            // share it go together. Built-ins are never in the file and cannot be removed.
            var n = f.Sets.RemoveAll(x => x.Name == name) + f.Draws.RemoveAll(x => x.Name == name) + f.Styles.RemoveAll(x => x.Name == name);
            // The file is written only when something was removed.
            if (n > 0) Save(f);
            return n > 0;
        }

        /// <summary>
        /// Writes the whole stored file, LastStyle included, as UTF-8 without a byte-order mark.
        /// </summary>
        public static void Export(string path)
            => File.WriteAllText(path, JsonSerializer.Serialize(Load(), Json), new System.Text.UTF8Encoding(false));

        /// <summary>Chỉ xuất kiểu vẽ người dùng đã lưu; trả số kiểu đã xuất.</summary>
        public static int ExportStyles(string path)
        {
            // Sets and Draws stay empty and LastStyle stays blank, so importing this file adds
            // styles only.
            var f = new SectionPresetFile { Styles = Load().Styles };
            File.WriteAllText(path, JsonSerializer.Serialize(f, Json), new System.Text.UTF8Encoding(false));
            return f.Styles.Count;
        }

        /// <summary>Nhập gộp, tên trùng thì ghi đè. Trả số mẫu đã nhập.</summary>
        public static int Import(string path)
        {
            // A file holding the JSON literal null deserializes to null and is reported as empty;
            // malformed JSON throws from Deserialize.
            var inFile = JsonSerializer.Deserialize<SectionPresetFile>(File.ReadAllText(path), Json)
                ?? throw new ArgumentException("Tệp mẫu rỗng.");
            var f = Load();
            int n = 0;
            // Entries with blank or whitespace-only names, or with built-in names, are skipped
            // without notice.
            foreach (var p in inFile.Sets.Where(p => p.Name.Trim().Length > 0 && !IsBuiltin(p.Name)))
            {
                f.Sets.RemoveAll(x => x.Name == p.Name);
                // n counts replacements too; two entries with the same name in one file count
                // twice, but only the later one remains.
                f.Sets.Add(p); n++;
            }
            foreach (var p in inFile.Draws.Where(p => p.Name.Trim().Length > 0 && !IsBuiltin(p.Name)))
            {
                f.Draws.RemoveAll(x => x.Name == p.Name);
                f.Draws.Add(p); n++;
            }
            foreach (var p in inFile.Styles.Where(p => p.Name.Trim().Length > 0 && !IsBuiltin(p.Name)))
            {
                f.Styles.RemoveAll(x => x.Name == p.Name);
                f.Styles.Add(p); n++;
            }
            // The file is saved even when nothing was imported.
            Save(f);
            return n;
        }
    }
}
