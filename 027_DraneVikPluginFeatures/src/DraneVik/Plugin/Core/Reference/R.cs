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
	public static RefClause Tcvn(string id, string clause, string title, string text = "", RefFormula[] f = null, string[][] table = null, string note = "")
	{
		return new RefClause
		{
			Id = id,
			Source = RefSource.Tcvn,
			Cite = "TCVN 10673:2015, " + clause,
			Title = title,
			Text = text,
			Formulas = (f ?? Array.Empty<RefFormula>()),
			Table = (table ?? Array.Empty<string[]>()),
			Note = note
		};
	}

	/// <summary>
	/// The source is also set to Tcvn, so Validate reports this clause unless the standard text
	/// begins with "TCVN ".
	/// </summary>
	public static RefClause Std(string id, string standard, string clause, string title, string text = "", RefFormula[] f = null, string[][] table = null, string note = "")
	{
		return new RefClause
		{
			Id = id,
			Source = RefSource.Tcvn,
			Cite = standard + ", " + clause,
			Title = title,
			Text = text,
			Formulas = (f ?? Array.Empty<RefFormula>()),
			Table = (table ?? Array.Empty<string[]>()),
			Note = note
		};
	}

	/// <summary>
	/// The source text is used unchanged as the citation, and Validate reports it if it is empty.
	/// </summary>
	public static RefClause Practice(string id, string source, string title, string text = "", RefFormula[] f = null, string[][] table = null, string note = "")
	{
		return new RefClause
		{
			Id = id,
			Source = RefSource.Practice,
			Cite = source,
			Title = title,
			Text = text,
			Formulas = (f ?? Array.Empty<RefFormula>()),
			Table = (table ?? Array.Empty<string[]>()),
			Note = note
		};
	}

	/// <summary>
	/// The cite text is stored unchanged, and Validate requires it to be non-empty.
	/// </summary>
	public static RefClause Law(string id, string cite, string title, string text = "", RefFormula[] f = null, string[][] table = null, string note = "")
	{
		return new RefClause
		{
			Id = id,
			Source = RefSource.Law,
			Cite = cite,
			Title = title,
			Text = text,
			Formulas = (f ?? Array.Empty<RefFormula>()),
			Table = (table ?? Array.Empty<string[]>()),
			Note = note
		};
	}

	/// <summary>
	/// Each (Symbol, Meaning) pair becomes a RefSymbol in the order it was given. With no symbols
	/// the list is empty, and PlainText then prints only the expression line.
	/// </summary>
	public static RefFormula F(string expr, string number = "", params (string Symbol, string Meaning)[] symbols)
	{
		return new RefFormula(expr, number, symbols.Select<(string, string), RefSymbol>(((string Symbol, string Meaning) s) => new RefSymbol(s.Item1, s.Item2)).ToList());
	}
}
