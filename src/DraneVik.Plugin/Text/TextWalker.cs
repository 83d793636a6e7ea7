/*
 * Collects the drawing's texts for the Unicode conversion and for find-and-replace: TEXT, MTEXT,
 * attributes and attribute definitions, either in the picked objects or in every layout, plus the
 * texts inside block definitions (each definition once). Texts inside blocks are handed out only
 * when blocks are included, and a text holding a field never is, since rewriting it would drop the
 * field; such texts are counted and, when asked, kept in Skipped. Dimensions give only their text
 * style.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace DraneVik.Plugin.Features.Text
{
    /// <summary>Quét chữ trong bản vẽ (hoặc trong phạm vi chọn) thành các <see cref="TextItem"/>.</summary>
    public sealed class TextWalker
    {
        private readonly Transaction _tr;
        private readonly bool _blocks, _keepSkipped;
        private readonly List<TextItem> _items = new();
        private readonly HashSet<ObjectId> _seenBlocks = new();

        private TextWalker(Transaction tr, bool includeBlocks, bool keepSkipped)
        {
            _tr = tr;
            _blocks = includeBlocks;
            _keepSkipped = keepSkipped;
        }

        /// <summary>Every text visited, handed out or not.</summary>
        public int Scanned { get; private set; }
        public int SkippedFields { get; private set; }
        /// <summary>Text styles of the dimensions met.</summary>
        public HashSet<ObjectId> DimStyles { get; } = new();
        /// <summary>Texts left out (in blocks while blocks are excluded, or holding a field); filled only when asked.</summary>
        public List<TextItem> Skipped { get; } = new();

        /// <summary>Null selection = every layout and every named block definition.</summary>
        public static (List<TextItem> Items, TextWalker Walker) Walk(Database db, Transaction tr,
            IReadOnlyCollection<ObjectId>? selection, bool includeBlocks, bool keepSkipped)
        {
            var w = new TextWalker(tr, includeBlocks, keepSkipped);
            if (selection is not null)
            {
                foreach (var id in selection) w.Visit(id, false);
                return (w._items, w);
            }
            var table = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            foreach (ObjectId btrId in table)
            {
                var btr = (BlockTableRecord)tr.GetObject(btrId, OpenMode.ForRead);
                if (btr.IsLayout) foreach (ObjectId id in btr) w.Visit(id, false);
                else if (!btr.IsAnonymous) w.Block(btrId);
            }
            return (w._items, w);
        }

        private void Visit(ObjectId id, bool inBlock)
        {
            if (!id.IsValid || id.IsErased) return;
            switch (_tr.GetObject(id, OpenMode.ForRead))
            {
                case BlockReference br:
                    foreach (ObjectId a in br.AttributeCollection) Visit(a, true);
                    Block(br.BlockTableRecord);
                    break;
                case Dimension dim:
                    DimStyles.Add(dim.TextStyleId);
                    break;
                case MText m:
                    Add(m, inBlock, new TextItem
                    {
                        Id = id, Kind = "MText", Layer = m.Layer, IsMText = true, StyleId = m.TextStyleId, Raw = m.Contents,
                        Write = (o, s, style) => { var t = (MText)o; t.Contents = s; if (!style.IsNull) t.TextStyleId = style; }
                    });
                    break;
                case DBText t:
                    Add(t, inBlock, new TextItem
                    {
                        Id = id, Layer = t.Layer, StyleId = t.TextStyleId, Raw = t.TextString,
                        Kind = t is AttributeReference ? "Thuộc tính" : t is AttributeDefinition ? "Định nghĩa thuộc tính" : "Text",
                        Write = (o, s, style) => { var x = (DBText)o; x.TextString = s; if (!style.IsNull) x.TextStyleId = style; }
                    });
                    break;
            }
        }

        /// <summary>Chữ trong định nghĩa block — mỗi định nghĩa một lần, bỏ block tham chiếu ngoài.</summary>
        private void Block(ObjectId btrId)
        {
            if (!_seenBlocks.Add(btrId)) return;
            var btr = (BlockTableRecord)_tr.GetObject(btrId, OpenMode.ForRead);
            if (btr.IsLayout || btr.IsFromExternalReference || btr.IsDependent) return;
            foreach (ObjectId id in btr) Visit(id, true);
        }

        private void Add(DBObject obj, bool inBlock, TextItem item)
        {
            Scanned++;
            if (obj.HasFields) SkippedFields++;
            if (obj.HasFields || (inBlock && !_blocks))
            {
                if (_keepSkipped) Skipped.Add(item);
                return;
            }
            _items.Add(item);
        }
    }
}
