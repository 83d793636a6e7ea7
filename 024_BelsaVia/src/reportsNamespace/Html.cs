using System.Text;

namespace reportsNamespace.Html
{
    /// <summary>
    /// Writes an HTML table into a StringBuilder: the table element opens here and closes when the
    /// writer is disposed; head, body and foot sections open and close on request, and each row
    /// closes when the next one starts or its section ends. Cell text is written as given, so it
    /// may hold markup such as &lt;br&gt;.
    /// </summary>
    public class Table : IDisposable
    {
        readonly StringBuilder sb;
        Row open;
        bool inHead;

        public Table(StringBuilder sb, string id, string cls = "")
        {
            this.sb = sb;
            sb.Append("<table id=\"" + id + "\"");
            if (!string.IsNullOrEmpty(cls))
                sb.Append(" class=\"" + cls + "\"");
            sb.AppendLine(">");
        }

        public void StartHead() { sb.AppendLine("<thead>"); inHead = true; }
        public void EndHead() { closeRow(); sb.AppendLine("</thead>"); inHead = false; }
        public void StartBody() => sb.AppendLine("<tbody>");
        public void EndBody() { closeRow(); sb.AppendLine("</tbody>"); }
        public void StartFoot() => sb.AppendLine("<tfoot>");
        public void EndFoot() { closeRow(); sb.AppendLine("</tfoot>"); }

        public Row AddRow()
        {
            closeRow();
            sb.Append("<tr>");
            open = new Row(sb, inHead ? "th" : "td");
            return open;
        }

        /// <summary>A row of a label and its value.</summary>
        public void addRow2column(string label, string value)
        {
            Row row = AddRow();
            row.AddCell(label);
            row.AddCell(value);
        }

        void closeRow()
        {
            if (open == null)
                return;
            sb.AppendLine("</tr>");
            open = null;
        }

        public void Dispose()
        {
            closeRow();
            sb.AppendLine("</table>");
        }
    }

    public class Row
    {
        readonly StringBuilder sb;
        readonly string tag;

        internal Row(StringBuilder sb, string tag)
        {
            this.sb = sb;
            this.tag = tag;
        }

        public void AddCell(string text) => sb.Append("<" + tag + ">" + text + "</" + tag + ">");
    }
}
