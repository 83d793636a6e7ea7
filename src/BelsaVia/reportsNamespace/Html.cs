using System.Text;

namespace reportsNamespace.Html
{
    /// <summary>
    /// Writes an HTML table into a StringBuilder: the table element opens here and closes when the
    /// writer is disposed; head, body and foot sections open and close on request, and each row
    /// closes when the next one starts or its section ends; a cell added to a row that is closed
    /// opens that row again. Cell text is written as given, so it may hold markup such as &lt;br&gt;.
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

        // The vCalc report pages name each section's and row's class and id.
        public void StartHead(string cls, string id) { sb.AppendLine("<thead" + attributes(cls, id) + ">"); inHead = true; }
        public void StartBody(string cls, string id) => sb.AppendLine("<tbody" + attributes(cls, id) + ">");

        public Row AddRow() => AddRow("", "");

        public Row AddRow(string cls, string id)
        {
            var row = new Row(this);
            openRow(row, attributes(cls, id));
            return row;
        }

        /// <summary>A row of a label and its value.</summary>
        public void addRow2column(string label, string value)
        {
            Row row = AddRow();
            row.AddCell(label);
            row.AddCell(value);
        }

        internal void write(Row row, string text, string cellAttributes)
        {
            if (open != row)
                openRow(row, "");
            string tag = inHead ? "th" : "td";
            sb.Append("<" + tag + cellAttributes + ">" + text + "</" + tag + ">");
        }

        void openRow(Row row, string rowAttributes)
        {
            closeRow();
            sb.Append("<tr" + rowAttributes + ">");
            open = row;
        }

        internal static string attribute(string name, string value) => string.IsNullOrEmpty(value) ? "" : " " + name + "=\"" + value + "\"";

        static string attributes(string cls, string id) => attribute("class", cls) + attribute("id", id);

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
        readonly Table table;

        internal Row(Table table)
        {
            this.table = table;
        }

        public void AddCell(string text) => table.write(this, text, "");

        public void AddCell(string text, string cls, string colSpan, string rowSpan) =>
            table.write(this, text, Table.attribute("class", cls) + Table.attribute("colspan", colSpan) + Table.attribute("rowspan", rowSpan));
    }
}
