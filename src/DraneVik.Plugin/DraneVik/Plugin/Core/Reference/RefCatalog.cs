/*
 * Holds the add-in's reference catalogue in static state shared by every caller: clauses keyed by
 * id, topics in registration order, and the latest published result set for each topic key.
 * Clauses and topics are registered first, so that lookups, Validate and PlainText can resolve the
 * clause ids that a topic lists. Publish stores a new result set and then notifies LiveChanged
 * subscribers. PlainText combines a topic, an optional result set and the topic's clauses into one
 * text block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DraneVik.Plugin.Core.Reference;

public static class RefCatalog
{
	/// <summary>
	/// Keys are compared case-insensitively, so "A1" and "a1" name the same clause.
	/// </summary>
	private static readonly Dictionary<string, RefClause> ClauseMap = new Dictionary<string, RefClause>(StringComparer.OrdinalIgnoreCase);

	private static readonly List<RefTopic> TopicList = new List<RefTopic>();

	/// <summary>
	/// Holds only the most recent set per topic key, and Publish overwrites it.
	/// </summary>
	private static readonly Dictionary<string, RefLiveSet> LiveMap = new Dictionary<string, RefLiveSet>(StringComparer.OrdinalIgnoreCase);

	public static IReadOnlyCollection<RefClause> Clauses => ClauseMap.Values;

	public static IReadOnlyList<RefTopic> Topics => TopicList;

	public static event Action<RefLiveSet> LiveChanged;

	/// <summary>
	/// A clause whose id is already present replaces the earlier one, so the last registration
	/// wins.
	/// </summary>
	public static void Register(IEnumerable<RefClause> clauses)
	{
		foreach (RefClause clause in clauses)
		{
			ClauseMap[clause.Id] = clause;
		}
	}

	public static void Register(IEnumerable<RefTopic> topics)
	{
		foreach (RefTopic topic in topics)
		{
			// Removing the old entry before adding keeps topic keys unique, and it moves a
			// re-registered topic to the end of the list.
			TopicList.RemoveAll((RefTopic x) => x.Key.Equals(topic.Key, StringComparison.OrdinalIgnoreCase));
			TopicList.Add(topic);
		}
	}

	public static RefClause Clause(string id)
	{
		// Returns null for an id that has not been registered.
		return Polyfills.Polyfill.GetValueOrDefault(ClauseMap, id);
	}

	public static RefTopic Topic(string key)
	{
		return TopicList.FirstOrDefault((RefTopic t) => t.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
	}

	public static RefTopic ForCommand(string command)
	{
		// When several topics list the same command, the one that comes first in the list wins.
		return TopicList.FirstOrDefault((RefTopic t) => t.Commands.Any((string c) => c.Equals(command, StringComparison.OrdinalIgnoreCase)));
	}

	public static RefLiveSet Live(string key)
	{
		return Polyfills.Polyfill.GetValueOrDefault(LiveMap, key);
	}

	/// <summary>
	/// Null lines become an empty list, and the set is stamped with local time. It is stored before
	/// the event is raised, so a handler that calls Live gets the new set.
	/// </summary>
	public static void Publish(string topicKey, string title, IEnumerable<RefLive> rows, IEnumerable<string> lines = null)
	{
		RefLiveSet refLiveSet = new RefLiveSet(topicKey, title, DateTime.Now, rows.ToList(), (lines ?? Array.Empty<string>()).ToList());
		LiveMap[topicKey] = refLiveSet;
		RefCatalog.LiveChanged?.Invoke(refLiveSet);
	}

	/// <summary>
	/// Returns one message per problem, and an empty list means the catalogue is consistent. Topics
	/// are checked for dangling clause ids first, then each clause is checked on its own.
	/// </summary>
	public static List<string> Validate()
	{
		List<string> list = new List<string>();
		foreach (RefTopic topic in TopicList)
		{
			foreach (string item in topic.Clauses.Where((string id) => !ClauseMap.ContainsKey(id)))
			{
				list.Add(topic.Key + ": thiếu điều khoản " + item);
			}
		}
		foreach (RefClause value in ClauseMap.Values)
		{
			if (value.Source == RefSource.Tcvn && !value.Cite.StartsWith("TCVN ", StringComparison.Ordinal))
			{
				list.Add(value.Id + ": căn cứ TCVN phải ghi số hiệu tiêu chuẩn");
			}
			if (value.Source == RefSource.Practice && value.Cite.Length == 0)
			{
				list.Add(value.Id + ": căn cứ thông lệ phải ghi tài liệu");
			}
			if (value.Source == RefSource.Law && value.Cite.Length == 0)
			{
				list.Add(value.Id + ": căn cứ pháp luật phải ghi số hiệu văn bản");
			}
			// Every row after the first is compared with the first row's width. A 3-column header
			// with a 2-column row gives a single message for that clause, however many rows are
			// off.
			if (value.Table.Count > 0 && value.Table.Skip(1).Any((string[] r) => r.Length != value.Table[0].Length))
			{
				list.Add(value.Id + ": bảng lệch số cột");
			}
		}
		return list;
	}

	/// <summary>
	/// The results block appears only when it has rows or lines, with its lines before its rows.
	/// Clause ids that cannot be resolved are skipped without any output.
	/// </summary>
	public static string PlainText(RefTopic t, RefLiveSet live = null)
	{
		StringBuilder stringBuilder = new StringBuilder();
		stringBuilder.AppendLine(t.Title.ToUpperInvariant());
		if (live != null && ((live.Rows != null && live.Rows.Count > 0) || (live.Lines != null && live.Lines.Count > 0)))
		{
			stringBuilder.AppendLine().AppendLine($"Số liệu: {live.Title} ({live.At:dd/MM/yyyy HH:mm})");
			foreach (string line in live.Lines)
			{
				stringBuilder.AppendLine("  " + line);
			}
			foreach (RefLive row in live.Rows)
			{
				// For example: "  Span: 6 m | 5 m | fail — " followed by the row's cite, where the
				// dash part is left out when the cite is empty.
				stringBuilder.AppendLine("  " + row.Item + ": " + row.Value + " | " + row.Limit + " | " + row.Verdict + ((row.Cite.Length > 0) ? " — " + row.Cite : ""));
			}
		}
		foreach (string clauseId in t.Clauses)
		{
			RefClause refClause = Clause(clauseId);
			if (refClause != null)
			{
				// Any source other than Tcvn or Law is labelled as practice.
				stringBuilder.AppendLine().AppendLine("[" + (refClause.Source switch
				{
					RefSource.Tcvn => "TCVN", 
					RefSource.Law => "Pháp luật", 
					_ => "Thông lệ", 
				}) + "] " + refClause.Cite + " — " + refClause.Title);
				if (refClause.Text.Length > 0)
				{
					stringBuilder.AppendLine("  " + refClause.Text);
				}
				foreach (RefFormula formula in refClause.Formulas)
				{
					// TrimEnd drops the two trailing spaces left when a formula has no number.
					stringBuilder.AppendLine(("  " + formula.Expr + "  " + formula.Number).TrimEnd());
					foreach (RefSymbol item in (IEnumerable<RefSymbol>)(formula.Symbols ?? Array.Empty<RefSymbol>()))
					{
						stringBuilder.AppendLine("    " + item.Symbol + ": " + item.Meaning);
					}
				}
				foreach (string[] item2 in refClause.Table)
				{
					stringBuilder.AppendLine("  " + string.Join(" | ", item2));
				}
				if (refClause.Note.Length > 0)
				{
					stringBuilder.AppendLine("  Ghi chú: " + refClause.Note);
				}
			}
		}
		return stringBuilder.ToString();
	}
}
