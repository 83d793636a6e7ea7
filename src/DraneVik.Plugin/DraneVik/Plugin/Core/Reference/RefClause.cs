/*
 * The reference catalogue's records: a clause (one cited rule of a standard, a practice or a law,
 * with its text, formulas, table and note), a topic (one feature's steps, the clauses it rests on
 * and its commands), and a published set of live results (one row per checked item with its value,
 * limit and whether it passes).
 */
using System;
using System.Collections.Generic;

namespace DraneVik.Plugin.Core.Reference;

/// <summary>Loại căn cứ: tiêu chuẩn (TCVN), thông lệ nghề, văn bản pháp luật.</summary>
public enum RefSource
{
    Tcvn,
    Practice,
    Law
}

/// <summary>Một điều khoản / căn cứ được viện dẫn.</summary>
public sealed class RefClause
{
    public string Id { get; init; } = "";
    public RefSource Source { get; init; }
    public string Cite { get; init; } = "";
    public string Title { get; init; } = "";
    public string Text { get; init; } = "";
    public IReadOnlyList<RefFormula> Formulas { get; init; } = Array.Empty<RefFormula>();
    public IReadOnlyList<string[]> Table { get; init; } = Array.Empty<string[]>();
    public string Note { get; init; } = "";
}

/// <summary>Chỉ dẫn của một tính năng: các bước, căn cứ, lệnh.</summary>
public sealed class RefTopic
{
    public string Key { get; init; } = "";
    public string Domain { get; init; } = "";
    public string Title { get; init; } = "";
    public string Summary { get; init; } = "";
    public IReadOnlyList<string> Steps { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Clauses { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Commands { get; init; } = Array.Empty<string>();
}

/// <summary>Một dòng số liệu bài đang tính: giá trị, giới hạn, đạt / không đạt (null = chỉ thông tin), căn cứ (tex).</summary>
public sealed class RefLive
{
    public RefLive(string item, string value, string limit, bool? ok = null, string tex = "")
    {
        Item = item;
        Value = value;
        Limit = limit;
        Ok = ok;
        Cite = tex ?? "";
    }

    public string Item { get; }
    public string Value { get; }
    public string Limit { get; }
    public bool? Ok { get; }
    public string Cite { get; }
    public string Verdict => Ok switch { true => "Đạt", false => "Không đạt", _ => "" };
}

/// <summary>Bộ số liệu mới nhất của một chỉ dẫn.</summary>
public sealed record RefLiveSet(string TopicKey, string Title, DateTime At, IReadOnlyList<RefLive> Rows, IReadOnlyList<string> Lines);
