// Stand-in for Revit's text notes: a note is a plain element of its view that holds its text and
// where it stands; its type is the document's default text type.
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ElementTypeGroup { TextNoteType = 1 }

    public enum HorizontalTextAlignment { Left = 0, Center = 1, Right = 2 }

    public class TextNoteOptions
    {
        public TextNoteOptions(ElementId typeId) { TypeId = typeId; }

        public ElementId TypeId { get; set; }
        public HorizontalTextAlignment HorizontalAlignment { get; set; }
    }

    public class TextElement : Element
    {
        internal TextElement(Document document) : base(document, BuiltInCategory.OST_TextNotes) { }

        public string Text { get; set; } = "";
        public XYZ Coord { get; internal set; }

        public static double GetMinimumAllowedWidth(Document document, ElementId typeId) => 0.0026;
        public static double GetMaximumAllowedWidth(Document document, ElementId typeId) => 5;
    }

    public class TextNote : TextElement
    {
        internal TextNote(Document document) : base(document) { }

        public static TextNote Create(Document document, ElementId viewId, XYZ position, double width, string text, TextNoteOptions options)
        {
            var note = document.Add(new TextNote(document) { Text = text, Coord = position, OwnerViewId = viewId, TypeId = options.TypeId });
            note.Location = new LocationPoint(position);
            return note;
        }
    }

    public partial class Document
    {
        /// <summary>The first type of the group's kind in the document, made on first use.</summary>
        public ElementId GetDefaultElementTypeId(ElementTypeGroup group) =>
            (Elements.OfType<TextElementType>().FirstOrDefault() ?? Add(new TextElementType(this) { Name = "Text" })).Id;
    }
}
