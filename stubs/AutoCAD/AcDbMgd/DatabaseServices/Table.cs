// Stand-in for AutoCAD's Table: a grid of cells with text, row heights and column widths, merged
// ranges, laid out from its insertion point downwards.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum CellAlignment { TopLeft = 1, TopCenter, TopRight, MiddleLeft, MiddleCenter, MiddleRight, BottomLeft, BottomCenter, BottomRight }
    public enum TableBreakFlowDirection { Right, Vertical, Left }
    public enum CellType { Unknown, Text, Block, Multiple }

    public class Cell
    {
        internal Cell(Table table, int row, int column) { Table = table; Row = row; Column = column; }

        internal Table Table { get; }
        public int Row { get; }
        public int Column { get; }
        public string TextString { get; set; } = "";
        public object Value { get => TextString; set => TextString = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture); }
        public double? TextHeight { get; set; }
        public CellAlignment? Alignment { get; set; }
        public ObjectId? TextStyleId { get; set; }
        public Color ContentColor { get; set; }
        public Color BackgroundColor { get; set; }
        public bool IsMerged => Table.MergeRanges.Any(r => r.Contains(Row, Column));
        public bool IsBackgroundColorNone { get; set; } = true;
        public CellBorders Borders { get; } = new CellBorders();

        /// <summary>The merged range this cell is part of, or the cell alone.</summary>
        public CellRange GetMergeRange() =>
            Table.MergeRanges.FirstOrDefault(r => r.Contains(Row, Column)) ?? CellRange.Create(Table, Row, Column, Row, Column);
        public CellContentsCollection Contents { get; } = new CellContentsCollection();

        public string GetTextString(FormatOption option) => TextString;
        public void SetValue(object value, ParseOption option) => Value = value;
    }

    public enum FormatOption { kFormatOptionNone = 0, ForEditing = 1, ForExpression = 2, UseMaximumPrecision = 4, IgnoreMtextFormat = 8 }
    public enum ParseOption { kParseOptionNone = 0, SetDefaultFormat = 1 }

    public class CellContent
    {
        public string TextString { get; set; } = "";
        public double TextHeight { get; set; }
        public double Rotation { get; set; }
        public ObjectId TextStyleId { get; set; }
        public Color ContentColor { get; set; }
    }

    public class CellContentsCollection : List<CellContent>
    {
        public CellContentsCollection() { Add(new CellContent()); }
    }

    public class CellBorder
    {
        public double Margin { get; set; } = 1.5;
        public bool IsVisible { get; set; } = true;
        public Color Color { get; set; }
        public LineWeight LineWeight { get; set; } = LineWeight.ByBlock;
    }

    public class CellBorders
    {
        public CellBorder Left { get; } = new CellBorder();
        public CellBorder Right { get; } = new CellBorder();
        public CellBorder Top { get; } = new CellBorder();
        public CellBorder Bottom { get; } = new CellBorder();
        public CellBorder Horizontal { get; } = new CellBorder();
        public CellBorder Vertical { get; } = new CellBorder();
        public CellBorder Outline { get; } = new CellBorder();
    }

    public class Row
    {
        public double Height { get; set; } = 8;
        public string Style { get; set; } = "Data";
    }

    public class Column
    {
        public double Width { get; set; } = 40;
        public string Name { get; set; } = "";
    }

    public class RowsCollection : List<Row> { }
    public class ColumnsCollection : List<Column> { }

    public class CellRange
    {
        private CellRange(Table table, int topRow, int leftColumn, int bottomRow, int rightColumn)
        {
            TopRow = topRow; LeftColumn = leftColumn; BottomRow = bottomRow; RightColumn = rightColumn;
        }

        public int TopRow { get; }
        public int LeftColumn { get; }
        public int BottomRow { get; }
        public int RightColumn { get; }

        public static CellRange Create(Table table, int topRow, int leftColumn, int bottomRow, int rightColumn) =>
            new CellRange(table, Math.Min(topRow, bottomRow), Math.Min(leftColumn, rightColumn), Math.Max(topRow, bottomRow), Math.Max(leftColumn, rightColumn));

        public CellBorders Borders { get; } = new CellBorders();

        internal bool Contains(int r, int c) => r >= TopRow && r <= BottomRow && c >= LeftColumn && c <= RightColumn;
    }

    public class CellsAccessor
    {
        private readonly Table _table;

        internal CellsAccessor(Table table) { _table = table; }

        public Cell this[int row, int column]
        {
            get
            {
                if (row < 0 || row >= _table.Rows.Count || column < 0 || column >= _table.Columns.Count)
                    throw new Runtime.Exception(ErrorStatus.InvalidIndex, $"Cell {row},{column} outside {_table.Rows.Count}x{_table.Columns.Count}");
                return _table.CellAt(row, column);
            }
        }
    }

    public class Table : BlockReference
    {
        private Dictionary<(int, int), Cell> _cells = new Dictionary<(int, int), Cell>();
        internal List<CellRange> MergeRanges = new List<CellRange>();

        public Table() : base(Point3d.Origin, ObjectId.Null) { Cells = new CellsAccessor(this); }

        public RowsCollection Rows { get; private set; } = new RowsCollection();
        public ColumnsCollection Columns { get; private set; } = new ColumnsCollection();
        public CellsAccessor Cells { get; private set; }
        public ObjectId TableStyle { get; set; }
        public Vector3d Direction { get; set; } = Vector3d.XAxis;
        public FlowDirection FlowDirection { get; set; } = FlowDirection.TopToBottom;
        public bool IsTitleSuppressed { get; set; }
        public bool IsHeaderSuppressed { get; set; }
        public double HorizontalCellMargin { get; set; } = 1.5;
        public double VerticalCellMargin { get; set; } = 1.5;
        public double Width => Columns.Sum(c => c.Width);
        public double Height => Rows.Sum(r => r.Height);
        public int NumRows => Rows.Count;
        public int NumColumns => Columns.Count;

        internal Cell CellAt(int row, int column)
        {
            if (!_cells.TryGetValue((row, column), out var c)) _cells[(row, column)] = c = new Cell(this, row, column);
            return c;
        }

        public void SetSize(int rows, int columns)
        {
            while (Rows.Count < rows) Rows.Add(new Row());
            if (Rows.Count > rows) Rows.RemoveRange(rows, Rows.Count - rows);
            while (Columns.Count < columns) Columns.Add(new Column());
            if (Columns.Count > columns) Columns.RemoveRange(columns, Columns.Count - columns);
            foreach (var k in _cells.Keys.Where(k => k.Item1 >= rows || k.Item2 >= columns).ToList()) _cells.Remove(k);
        }

        public void InsertRows(int row, double height, int rows)
        {
            for (int i = 0; i < rows; i++) Rows.Insert(row, new Row { Height = height });
            _cells = _cells.ToDictionary(p => p.Key.Item1 >= row ? (p.Key.Item1 + rows, p.Key.Item2) : p.Key, p => p.Value);
        }

        public void DeleteRows(int row, int rows)
        {
            Rows.RemoveRange(row, rows);
            _cells = _cells.Where(p => p.Key.Item1 < row || p.Key.Item1 >= row + rows)
                           .ToDictionary(p => p.Key.Item1 >= row + rows ? (p.Key.Item1 - rows, p.Key.Item2) : p.Key, p => p.Value);
        }

        public void InsertColumns(int column, double width, int columns)
        {
            for (int i = 0; i < columns; i++) Columns.Insert(column, new Column { Width = width });
            _cells = _cells.ToDictionary(p => p.Key.Item2 >= column ? (p.Key.Item1, p.Key.Item2 + columns) : p.Key, p => p.Value);
        }

        public void DeleteColumns(int column, int columns)
        {
            Columns.RemoveRange(column, columns);
            _cells = _cells.Where(p => p.Key.Item2 < column || p.Key.Item2 >= column + columns)
                           .ToDictionary(p => p.Key.Item2 >= column + columns ? (p.Key.Item1, p.Key.Item2 - columns) : p.Key, p => p.Value);
        }

        public void MergeCells(CellRange range) => MergeRanges.Add(range);
        public void UnmergeCells(CellRange range) => MergeRanges.RemoveAll(r => r.TopRow == range.TopRow && r.LeftColumn == range.LeftColumn);

        public void SetRowHeight(double height) { foreach (var r in Rows) r.Height = height; }
        public void SetColumnWidth(double width) { foreach (var c in Columns) c.Width = width; }

        /// <summary>Lays the table out; the stand-in has the geometry at hand, so nothing is built.</summary>
        public void GenerateLayout() { }
        public void RecomputeTableBlock(bool forceUpdate) { }
        public void SuppressRegenerateTable(bool suppress) { }

        internal override IEnumerable<Point3d> ExtentPoints()
        {
            var x = Direction.GetNormal();
            var y = Vector3d.ZAxis.CrossProduct(x);
            yield return Position;
            yield return Position + x * Width;
            yield return Position + x * Width - y * Height;
            yield return Position - y * Height;
        }

        internal override void Transform(Matrix3d m)
        {
            var scale = Direction.TransformBy(m).Length / Math.Max(1e-12, Direction.Length);
            Position = Position.TransformBy(m);
            Direction = Direction.TransformBy(m).GetNormal();
            foreach (var r in Rows) r.Height *= scale;
            foreach (var c in Columns) c.Width *= scale;
        }

        /// <summary>Grid lines and cell texts as plain entities.</summary>
        public override void Explode(DBObjectCollection entitySet)
        {
            var x = Direction.GetNormal();
            var y = Vector3d.ZAxis.CrossProduct(x);
            double top = 0;
            for (int r = 0; r <= Rows.Count; r++)
            {
                entitySet.Add(new Line(Position - y * top, Position - y * top + x * Width));
                if (r < Rows.Count) top += Rows[r].Height;
            }
            double left = 0;
            for (int c = 0; c <= Columns.Count; c++)
            {
                entitySet.Add(new Line(Position + x * left, Position + x * left - y * Height));
                if (c < Columns.Count) left += Columns[c].Width;
            }
            foreach (var cell in _cells.Values.Where(c => c.TextString.Length > 0 && c.Row < Rows.Count && c.Column < Columns.Count))
            {
                var cx = Columns.Take(cell.Column).Sum(c => c.Width) + Columns[cell.Column].Width / 2;
                var cy = Rows.Take(cell.Row).Sum(r => r.Height) + Rows[cell.Row].Height / 2;
                entitySet.Add(new MText { Contents = cell.TextString, Location = Position + x * cx - y * cy, Attachment = AttachmentPoint.MiddleCenter, TextHeight = cell.TextHeight ?? 2.5 });
            }
        }

        protected override void DeepCopyFields()
        {
            base.DeepCopyFields();
            var old = _cells;
            _cells = new Dictionary<(int, int), Cell>();
            foreach (var p in old)
                _cells[p.Key] = new Cell(this, p.Key.Item1, p.Key.Item2) { TextString = p.Value.TextString, TextHeight = p.Value.TextHeight, Alignment = p.Value.Alignment, TextStyleId = p.Value.TextStyleId, ContentColor = p.Value.ContentColor, BackgroundColor = p.Value.BackgroundColor };
            var rows = new RowsCollection(); rows.AddRange(Rows.Select(r => new Row { Height = r.Height, Style = r.Style }));
            var cols = new ColumnsCollection(); cols.AddRange(Columns.Select(c => new Column { Width = c.Width, Name = c.Name }));
            Rows = rows; Columns = cols;
            MergeRanges = new List<CellRange>(MergeRanges);
            Cells = new CellsAccessor(this);
        }
    }
}
