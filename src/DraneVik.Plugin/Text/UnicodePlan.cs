/*
 * What a Unicode scan found and what applying it did. UnicodeService.Scan fills a UnicodePlan
 * without touching the drawing: the texts to rewrite (TextChange, each with its writer), the text
 * styles to change (StyleChange) and the counts the dialog and the report show. Apply writes the
 * plan and returns its counts as an ApplyResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace DraneVik.Plugin.Features.Text
{
    /// <summary>Kế hoạch đổi mã chữ: chữ sẽ đổi, kiểu chữ sẽ đổi font và các số đếm.</summary>
    public sealed class UnicodePlan
    {
        /// <summary>The scan covered only the picked objects, so legacy styles are copied, not edited.</summary>
        public bool SelectionOnly { get; init; }
        public TextDirection Direction { get; init; }
        public int Scanned { get; set; }
        public int SkippedFields { get; set; }
        /// <summary>Accented capitals written with TCVN3's lower-case codes.</summary>
        public int Lowered { get; set; }
        public int KeptStyles { get; set; }
        public int KeptTexts { get; set; }
        public List<TextChange> Texts { get; } = new();
        public List<StyleChange> Styles { get; } = new();

        /// <summary>Số chữ sẽ đổi theo từng loại, theo thứ tự gặp.</summary>
        public IEnumerable<(string Kind, int Count)> ByKind() => Texts.GroupBy(t => t.Kind).Select(g => (g.Key, g.Count()));
    }

    /// <summary>Một chữ sẽ đổi: dòng trong bảng và cách ghi lại.</summary>
    public sealed class TextChange
    {
        public ObjectId Id { get; init; }
        public string Kind { get; init; } = "";
        public string Layer { get; init; } = "";
        public ObjectId StyleId { get; init; }
        public string Before { get; init; } = "";
        public string After { get; init; } = "";
        /// <summary>Writes the new text into the opened object; the map gives each copied style's new id.</summary>
        internal Action<DBObject, IReadOnlyDictionary<ObjectId, ObjectId>> Write { get; init; } = (_, _) => { };
    }

    /// <summary>Một kiểu chữ sẽ đổi font (sửa tại chỗ, hoặc chép ra kiểu mới khi <see cref="Keep"/>).</summary>
    public sealed class StyleChange
    {
        public ObjectId Id { get; init; }
        public string Name { get; init; } = "";
        public string OldFont { get; init; } = "";
        public string NewFont { get; init; } = "";
        public string Reason { get; init; } = "";
        /// <summary>The change follows the text encoding, not a missing font.</summary>
        public bool Encoding { get; init; }
        /// <summary>Text left unconverted still uses the style, so it stays and a copy takes the new font.</summary>
        public bool Keep { get; init; }
        public bool ClearBigFont { get; init; }
    }

    /// <summary>Số đã ghi khi áp dụng kế hoạch.</summary>
    public sealed class ApplyResult
    {
        public int Texts { get; set; }
        public int Styles { get; set; }
        public int NewStyles { get; set; }
        public int Failed { get; set; }
    }
}
