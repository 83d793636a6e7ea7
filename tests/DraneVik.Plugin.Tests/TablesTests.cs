using DraneVik.Plugin.Features.Tables.Logic;
using Xunit;
using CellValue = DraneVik.Plugin.Features.Tables.Logic.TableFormula.CellValue;

namespace DraneVik.Plugin.Tests;

public class TablesTests
{
    [Fact]
    public void FormulasReadCellsAndOtherFormulas()
    {
        // A1 = 2, B1 = 3.5, A2 = 4, B2 = "x".
        CellValue Cell(int r, int c) => (r, c) switch
        {
            (0, 0) => CellValue.Of(2), (0, 1) => CellValue.Of(3.5), (1, 0) => CellValue.Of(4), (1, 1) => CellValue.Text,
            _ => CellValue.Empty,
        };
        var set = new TableFormulaSet();
        string[] formulas = ["=A1*B1", "=C1+A2^2", "=SUM(A1:A2)/COUNT(A1:B2)", "=A1+B2", "=C6", "=C5", "=1/0", "=A1*1000+617.25", "=A1/8"];
        for (int i = 0; i < formulas.Length; i++) set.Set(new TableFormulaEntry { Row = i, Col = 2, Formula = formulas[i] });
        set.At(8, 2)!.Format = "0.0%";

        var r = TableFormula.EvaluateAll(set, Cell);
        // 2·3.5; 7 + 4²; (2 + 4) / 3 numbers (the text cell is skipped).
        Assert.Equal([7d, 23d, 2d], r.Take(3).Select(x => x.Value!.Value));
        Assert.Equal("#VALUE!", r[3].Error);
        Assert.Equal(["#CYCLE!", "#CYCLE!", "#DIV/0!"], r.Skip(4).Take(3).Select(x => x.Text));
        // Default marks: decimal comma, dot grouping, two decimals.
        Assert.Equal("2.617,25", r[7].Text);
        // An Excel number format on the entry: 2/8 as a percentage with the table's comma.
        Assert.Equal("25,0%", r[8].Text);
    }

    [Fact]
    public void IfEvaluatesOnlyTheBranchItTakes()
    {
        // A1 = 4, B1 blank: the guarded division gives the guard's value; the branch taken still fails.
        CellValue Cell(int r, int c) => c == 0 ? CellValue.Of(4) : CellValue.Empty;
        Assert.Equal(0, TableFormula.Evaluate("=IF(B1=0,0,A1/B1)", Cell));
        Assert.Equal("#DIV/0!", Assert.Throws<TableFormula.FormulaException>(() => TableFormula.Evaluate("=IF(B1=0,A1/B1,0)", Cell)).Code);
    }

    [Fact]
    public void ShiftAndTypedNumbers()
    {
        // Block from B3, 10 rows × 4 columns: C5 → B3, $C$7 → B5; A5 lies outside.
        Assert.Equal("=SUM(B3:B5)", TableFormula.Shift("=SUM(C5:$C$7)", 3, 2, 10, 4));
        Assert.Null(TableFormula.Shift("=A5*2", 3, 2, 10, 4));
        Assert.Null(TableFormula.Shift("=FOO(C5)", 3, 2, 10, 4));

        Assert.True(TableFormula.ParseNumber("1.234,5", ',', out var v, out var d));
        Assert.Equal((1234.5, 1), (v, d));
        Assert.True(TableFormula.ParseNumber("1.234", ',', out v, out _));
        Assert.Equal(1234, v);
        Assert.False(TableFormula.ParseNumber("abc", ',', out _, out _));
    }
}
