using System.Text;

namespace reportsNamespace.Html
{
    /// <summary>
    /// Writes the inside of an HTML table into a StringBuilder: head, body and foot sections, their
    /// rows and cells. The callers write the table element around it. A row is closed by the next
    /// row, by the end of its section or when the table is disposed; a cell added to a row that is
    /// closed opens that row again. Cells of the head are th, the others td; text goes in as given
    /// (callers pass markup such as b).
    /// </summary>
    public class Table : IDisposable
    {
        readonly StringBuilder sb;
        Row openRow;
        bool inHead;

        // The id and class name the table for its callers; the table element is theirs to write.
        public Table(StringBuilder sb, string id = "", string cssClass = "")
        {
            this.sb = sb;
        }

        public void StartHead(string cssClass = "", string id = "") => Start("thead", cssClass, id, head: true);
        public void EndHead() => End("thead");
        public void StartBody(string cssClass = "", string id = "") => Start("tbody", cssClass, id, head: false);
        public void EndBody() => End("tbody");
        public void StartFoot(string cssClass = "", string id = "") => Start("tfoot", cssClass, id, head: false);
        public void EndFoot() => End("tfoot");

        public Row AddRow(string cssClass = "", string id = "")
        {
            var row = new Row(this, cssClass, id);
            Open(row);
            return row;
        }

        public void Dispose() => CloseRow();

        void Start(string tag, string cssClass, string id, bool head)
        {
            CloseRow();
            inHead = head;
            sb.AppendLine("<" + tag + Attribute("class", cssClass) + Attribute("id", id) + ">");
        }

        void End(string tag)
        {
            CloseRow();
            inHead = false;
            sb.AppendLine("</" + tag + ">");
        }

        internal void Open(Row row)
        {
            if (openRow == row) return;
            CloseRow();
            sb.Append("<tr" + Attribute("class", row.CssClass) + Attribute("id", row.Id) + ">");
            openRow = row;
        }

        void CloseRow()
        {
            if (openRow == null) return;
            sb.AppendLine("</tr>");
            openRow = null;
        }

        internal void Cell(string innerText, string cssClass, string colSpan, string rowSpan)
        {
            string tag = inHead ? "th" : "td";
            sb.Append("<" + tag + Attribute("class", cssClass) + Attribute("colspan", colSpan) + Attribute("rowspan", rowSpan) + ">" + innerText + "</" + tag + ">");
        }

        static string Attribute(string name, string value) => string.IsNullOrEmpty(value) ? "" : " " + name + "=\"" + value + "\"";
    }

    public class Row
    {
        readonly Table table;

        internal Row(Table table, string cssClass, string id)
        {
            this.table = table;
            CssClass = cssClass;
            Id = id;
        }

        internal string CssClass { get; }
        internal string Id { get; }

        public void AddCell(string innerText, string cssClass = "", string colSpan = "", string rowSpan = "")
        {
            table.Open(this);
            table.Cell(innerText, cssClass, colSpan, rowSpan);
        }
    }
}
