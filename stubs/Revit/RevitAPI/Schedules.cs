// Stand-in for Revit's schedule tables and filters: a schedule's filters, and its table, whose
// sections are grids of cells (text, a style, merged ranges, column widths) that the add-in fills.
// Nothing is drawn.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum SectionType { None = -1, Header = 0, Body = 1, Summary = 2, Footer = 3 }

    public enum HorizontalAlignmentStyle { Left = 1, Center = 2, Right = 4 }

    public enum ScheduleFilterType { Equal = 0, NotEqual = 1, GreaterThan = 2, GreaterThanOrEqual = 3, LessThan = 4, LessThanOrEqual = 5, Contains = 6 }

    public partial class ViewSchedule
    {
        private readonly TableData table = new TableData();

        public static ViewSchedule CreateSchedule(Document document, ElementId categoryId) =>
            CreateSchedule(document, categoryId, ElementId.InvalidElementId);

        public TableData GetTableData() => table;
    }

    public partial class ScheduleField
    {
        public double SheetColumnWidth { get; set; } = 0.1;
        public string ColumnHeading { get; set; } = "";
    }

    public class ScheduleFilter
    {
        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, string value)
        {
            FieldId = fieldId;
            FilterType = filterType;
            Value = value;
        }

        public ScheduleFieldId FieldId { get; }
        public ScheduleFilterType FilterType { get; }
        public string Value { get; }
    }

    public partial class ScheduleDefinition
    {
        private readonly List<ScheduleFilter> filters = new List<ScheduleFilter>();

        public void AddFilter(ScheduleFilter filter)
        {
            if (fields.All(f => f.FieldId.Index != filter.FieldId.Index)) throw new Exceptions.ArgumentException("The filter's field is not in the schedule.");
            filters.Add(filter);
        }

        public IList<ScheduleFilter> GetFilters() => filters.ToList();
    }

    public class TableData
    {
        private readonly Dictionary<SectionType, TableSectionData> sections = new Dictionary<SectionType, TableSectionData>();

        internal TableData()
        {
            // A new schedule has a title row in its header and nothing in its body.
            sections[SectionType.Header] = new TableSectionData(1, 1);
            sections[SectionType.Body] = new TableSectionData(0, 1);
        }

        public TableSectionData GetSectionData(SectionType sectionType) =>
            sections.TryGetValue(sectionType, out TableSectionData section) ? section : null;
    }

    public class TableMergedCell
    {
        public TableMergedCell(int top, int left, int bottom, int right)
        {
            Top = top;
            Left = left;
            Bottom = bottom;
            Right = right;
        }

        public int Top { get; set; }
        public int Left { get; set; }
        public int Bottom { get; set; }
        public int Right { get; set; }
    }

    public class TableCellStyleOverrideOptions
    {
        public bool HorizontalAlignment { get; set; }
        public bool VerticalAlignment { get; set; }
        public bool Bold { get; set; }
        public bool Italics { get; set; }
        public bool FontSize { get; set; }
        public bool Font { get; set; }
        public bool BackgroundColor { get; set; }
        public bool FontColor { get; set; }
    }

    public class TableCellStyle
    {
        private TableCellStyleOverrideOptions options = new TableCellStyleOverrideOptions();

        public HorizontalAlignmentStyle FontHorizontalAlignment { get; set; } = HorizontalAlignmentStyle.Left;
        public bool IsFontBold { get; set; }
        public bool IsFontItalic { get; set; }
        public double TextSize { get; set; } = 8;
        public string FontName { get; set; } = "Arial";
        public Color BackgroundColor { get; set; }
        public Color TextColor { get; set; }

        public void SetCellStyleOverrideOptions(TableCellStyleOverrideOptions helper) => options = helper;
        public TableCellStyleOverrideOptions GetCellStyleOverrideOptions() => options;
    }

    /// <summary>A section of a schedule's table: rows of cells, each with its text and style.</summary>
    public class TableSectionData
    {
        private readonly List<List<(string text, TableCellStyle style)>> rows = new List<List<(string, TableCellStyle)>>();
        private readonly List<double> widths = new List<double>();
        private readonly List<TableMergedCell> merged = new List<TableMergedCell>();
        private TableCellStyle sectionStyle = new TableCellStyle();

        internal TableSectionData(int rowCount, int columnCount)
        {
            for (int c = 0; c < columnCount; c++) widths.Add(0.1);
            for (int r = 0; r < rowCount; r++) InsertRow(r);
        }

        public int NumberOfRows => rows.Count;
        public int NumberOfColumns => widths.Count;
        public int FirstRowNumber => 0;
        public int LastRowNumber => rows.Count - 1;
        public int FirstColumnNumber => 0;
        public int LastColumnNumber => widths.Count - 1;

        public void InsertRow(int index)
        {
            Check(index, rows.Count, "row");
            rows.Insert(index, Enumerable.Range(0, widths.Count).Select(_ => ("", (TableCellStyle)null)).ToList());
        }

        public void InsertColumn(int index)
        {
            Check(index, widths.Count, "column");
            widths.Insert(index, 0.1);
            foreach (var row in rows) row.Insert(index, ("", null));
        }

        public void RemoveRow(int index)
        {
            Check(index, rows.Count - 1, "row");
            rows.RemoveAt(index);
        }

        public void RemoveColumn(int index)
        {
            Check(index, widths.Count - 1, "column");
            widths.RemoveAt(index);
            foreach (var row in rows) row.RemoveAt(index);
        }

        public bool CanRemoveRow(int index) => index >= 0 && index < rows.Count;
        public bool CanRemoveColumn(int index) => index >= 0 && index < widths.Count && widths.Count > 1;

        public void SetCellText(int row, int column, string text)
        {
            Cell(row, column);
            rows[row][column] = (text, rows[row][column].style);
        }

        public string GetCellText(int row, int column)
        {
            Cell(row, column);
            return rows[row][column].text;
        }

        public void SetCellStyle(int row, int column, TableCellStyle style)
        {
            Cell(row, column);
            rows[row][column] = (rows[row][column].text, style);
        }

        public void SetCellStyle(TableCellStyle style) => sectionStyle = style;

        public TableCellStyle GetTableCellStyle(int row, int column)
        {
            Cell(row, column);
            return rows[row][column].style ?? sectionStyle;
        }

        public void SetColumnWidth(int column, double width)
        {
            Check(column, widths.Count - 1, "column");
            widths[column] = width;
        }

        public double GetColumnWidth(int column)
        {
            Check(column, widths.Count - 1, "column");
            return widths[column];
        }

        public void SetMergedCell(int row, int column, TableMergedCell mergedCell)
        {
            Cell(row, column);
            MergeCells(mergedCell);
        }

        public void MergeCells(TableMergedCell mergedCell)
        {
            Cell(mergedCell.Top, mergedCell.Left);
            Cell(mergedCell.Bottom, mergedCell.Right);
            merged.Add(mergedCell);
        }

        public TableMergedCell GetMergedCell(int row, int column) =>
            merged.LastOrDefault(m => m.Top <= row && row <= m.Bottom && m.Left <= column && column <= m.Right) ?? new TableMergedCell(row, column, row, column);

        private void Cell(int row, int column)
        {
            Check(row, rows.Count - 1, "row");
            Check(column, widths.Count - 1, "column");
        }

        private static void Check(int index, int max, string what)
        {
            if (index < 0 || index > max) throw new Exceptions.ArgumentException(what + " index " + index + " is out of range.");
        }
    }
}
