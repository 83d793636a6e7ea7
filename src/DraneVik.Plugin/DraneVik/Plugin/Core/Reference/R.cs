/*
 * Factory helpers that build RefClause objects for registration. Each helper sets the source kind
 * and citation format, and turns null formulas and tables into empty arrays so that Validate and
 * PlainText can iterate them without null checks.
 */
using System;
using System.Linq;

namespace DraneVik.Plugin.Core.Reference;

public static class R
{
	public const string Tc = "TCVN 10673:2015";

	/// <summary>
	/// The citation begins with the same text as Tc and ends with the clause reference, so it
	/// always passes Validate's prefix check.
	/// </summary>
	public static RefClause Tcvn(string id, string clause, string title, string text = "", RefFormula[] formulas = null, string[][] table = null, string note = "",
		string[][] tableRows = null, string notes = "", string sub = "", string sourceGap = "")
	{
		return new RefClause
		{
			Id = id,
			Source = RefSource.Tcvn,
			Cite = "TCVN 10673:2015, " + clause,
			Title = title,
			Text = text,
			Formulas = (formulas ?? Array.Empty<RefFormula>()),
			Table = (table ?? tableRows ?? Array.Empty<string[]>()),
			Note = Notes(note, notes, sub, sourceGap)
		};
	}

	/// <summary>
	/// The source is also set to Tcvn, so Validate reports this clause unless the standard text
	/// begins with "TCVN ".
	/// </summary>
	public static RefClause Std(string id, string standard, string clause, string title, string text = "", RefFormula[] formulas = null, string[][] table = null, string note = "",
		string[][] tableRows = null, string notes = "", string sub = "", string sourceGap = "")
	{
		return new RefClause
		{
			Id = id,
			Source = RefSource.Tcvn,
			Cite = standard + ", " + clause,
			Title = title,
			Text = text,
			Formulas = (formulas ?? Array.Empty<RefFormula>()),
			Table = (table ?? tableRows ?? Array.Empty<string[]>()),
			Note = Notes(note, notes, sub, sourceGap)
		};
	}

	/// <summary>
	/// The source text is used unchanged as the citation, and Validate reports it if it is empty.
	/// </summary>
	public static RefClause Practice(string id, string source, string title, string text = "", RefFormula[] formulas = null, string[][] table = null, string note = "",
		string[][] tableRows = null, string notes = "", string sub = "", string sourceGap = "")
	{
		return new RefClause
		{
			Id = id,
			Source = RefSource.Practice,
			Cite = source,
			Title = title,
			Text = text,
			Formulas = (formulas ?? Array.Empty<RefFormula>()),
			Table = (table ?? tableRows ?? Array.Empty<string[]>()),
			Note = Notes(note, notes, sub, sourceGap)
		};
	}

	/// <summary>
	/// The cite text is stored unchanged, and Validate requires it to be non-empty.
	/// </summary>
	public static RefClause Law(string id, string cite, string title, string text = "", RefFormula[] formulas = null, string[][] table = null, string note = "",
		string[][] tableRows = null, string notes = "", string sub = "", string sourceGap = "")
	{
		return new RefClause
		{
			Id = id,
			Source = RefSource.Law,
			Cite = cite,
			Title = title,
			Text = text,
			Formulas = (formulas ?? Array.Empty<RefFormula>()),
			Table = (table ?? tableRows ?? Array.Empty<string[]>()),
			Note = Notes(note, notes, sub, sourceGap)
		};
	}

	/// <summary>
	/// Each (Symbol, Meaning) pair becomes a RefSymbol in the order it was given. With no symbols
	/// the list is empty, and PlainText then prints only the expression line.
	/// </summary>
	public static RefFormula F(string expr, params (string Symbol, string Meaning)[] vars) => F(expr, "", vars);

	public static RefFormula F(string expr, string number = "", params (string Symbol, string Meaning)[] vars)
	{
		return new RefFormula(expr, number, vars.Select<(string, string), RefSymbol>(((string Symbol, string Meaning) s) => new RefSymbol(s.Item1, s.Item2)).ToList());
	}

	/// <summary>
	/// The note, a second note, a sub-note and a missing-source remark, in that order, one a line.
	/// </summary>
	private static string Notes(string note, string notes, string sub, string sourceGap) =>
		string.Join("\n", new[] { note, notes, sub, string.IsNullOrEmpty(sourceGap) ? "" : "Căn cứ chờ bổ sung: " + sourceGap }.Where(n => !string.IsNullOrEmpty(n)));
}
