// Stand-in for Revit's schedule tables (TableData, TableSectionData) and filters: a schedule's
// header and body sections each hold a grid of cell texts and styles, changed row by row and
// column by column as in Revit.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum SectionType { None = -1, Header = 0, Body = 1, Summary = 2, Footer = 3 }

    public enum HorizontalAlignmentStyle { Left = 1, Center = 2, Right = 4 }

    public enum ScheduleFilterType { Equal = 0, NotEqual = 1, GreaterThan = 2, GreaterThanOrEqual = 3, LessThan = 4, LessThanOrEqual = 5, Contains = 6 }

    public partial class ViewSchedule
    {
        private readonly TableData tableData = new TableData();

        public static ViewSchedule CreateSchedule(Document document, ElementId categoryId) =>
            CreateSchedule(document, categoryId, ElementId.InvalidElementId);

        public TableData GetTableData() => tableData;
    }

    public partial class ScheduleDefinition
    {
        private readonly List<ScheduleFilter> filters = new List<ScheduleFilter>();

        public void AddFilter(ScheduleFilter filter)
        {
            if (!fields.Any(f => f.FieldId.Index == filter.FieldId.Index)) throw new Exceptions.ArgumentException("The filter names no field of the schedule.");
            filters.Add(filter);
        }

        public int GetFilterCount() => filters.Count;
    }

    public partial class ScheduleField
    {
        public string ColumnHeading { get; set; } = "";
        public double SheetColumnWidth { get; set; }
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

    public class TableData
    {
        private readonly Dictionary<SectionType, TableSectionData> sections = new Dictionary<SectionType, TableSectionData>
        {
            { SectionType.Header, new TableSectionData(1, 1) },
            { SectionType.Body, new TableSectionData(0, 1) },
        };

        public TableSectionData GetSectionData(SectionType sectionType) =>
            sections.TryGetValue(sectionType, out TableSectionData section) ? section : null;
    }

    /// <summary>A grid of cells: texts, styles, merged ranges and column widths.</summary>
    public class TableSectionData
    {
        private readonly List<List<string>> rows = new List<List<string>>();
        private readonly Dictionary<(int, int), TableCellStyle> styles = new Dictionary<(int, int), TableCellStyle>();
        private readonly Dictionary<(int, int), TableMergedCell> merged = new Dictionary<(int, int), TableMergedCell>();
        private readonly List<double> widths = new List<double>();
        private int columns;

        internal TableSectionData(int rowCount, int columnCount)
        {
            columns = columnCount;
            widths.AddRange(Enumerable.Repeat(0.0, columnCount));
            for (int i = 0; i < rowCount; i++) rows.Add(Enumerable.Repeat("", columnCount).ToList());
        }

        public int NumberOfRows => rows.Count;
        public int NumberOfColumns => columns;
        public int LastRowNumber => rows.Count - 1;
        public TableCellStyle DefaultStyle { get; private set; } = new TableCellStyle();

        public void InsertRow(int index)
        {
            if (index < 0 || index > rows.Count) throw new Exceptions.ArgumentException("The " + nameof(index) + " is out of range.");
            rows.Insert(index, Enumerable.Repeat("", columns).ToList());
        }

        public void RemoveRow(int index)
        {
            if (index < 0 || index >= rows.Count) throw new Exceptions.ArgumentException("The " + nameof(index) + " is out of range.");
            rows.RemoveAt(index);
        }

        public void InsertColumn(int index)
        {
            if (index < 0 || index > columns) throw new Exceptions.ArgumentException("The " + nameof(index) + " is out of range.");
            foreach (List<string> row in rows) row.Insert(index, "");
            widths.Insert(index, 0);
            columns++;
        }

        public void RemoveColumn(int index)
        {
            if (index < 0 || index >= columns) throw new Exceptions.ArgumentException("The " + nameof(index) + " is out of range.");
            foreach (List<string> row in rows) row.RemoveAt(index);
            widths.RemoveAt(index);
            columns--;
        }

        public void SetCellText(int row, int column, string text)
        {
            Check(row, column);
            rows[row][column] = text ?? "";
        }

        public string GetCellText(int row, int column)
        {
            Check(row, column);
            return rows[row][column];
        }

        public void SetColumnWidth(int column, double width)
        {
            if (column < 0 || column >= columns) throw new Exceptions.ArgumentException("The " + nameof(column) + " is out of range.");
            widths[column] = width;
        }

        public double GetColumnWidth(int column) => widths[column];

        public void SetCellStyle(TableCellStyle style) => DefaultStyle = style;

        public void SetCellStyle(int row, int column, TableCellStyle style)
        {
            Check(row, column);
            styles[(row, column)] = style;
        }

        public void SetMergedCell(int row, int column, TableMergedCell mergedCell)
        {
            Check(row, column);
            if (mergedCell.Right >= columns || mergedCell.Bottom >= rows.Count) throw new Exceptions.ArgumentException("The " + nameof(mergedCell) + " is out of range.");
            merged[(row, column)] = mergedCell;
        }

        private void Check(int row, int column)
        {
            if (row < 0 || row >= rows.Count || column < 0 || column >= columns) throw new Exceptions.ArgumentException("The cell is outside the section.");
        }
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

        public int Top { get; }
        public int Left { get; }
        public int Bottom { get; }
        public int Right { get; }
    }

    public class TableCellStyleOverrideOptions
    {
        public bool HorizontalAlignment { get; set; }
        public bool Bold { get; set; }
    }

    public class TableCellStyle
    {
        private TableCellStyleOverrideOptions overrides = new TableCellStyleOverrideOptions();

        public HorizontalAlignmentStyle FontHorizontalAlignment { get; set; } = HorizontalAlignmentStyle.Left;
        public bool IsFontBold { get; set; }

        public void SetCellStyleOverrideOptions(TableCellStyleOverrideOptions options) => overrides = options;
        public TableCellStyleOverrideOptions GetCellStyleOverrideOptions() => overrides;
    }
}
