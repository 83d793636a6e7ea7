/*
 * A data problem of a given kind at a point, with an optional list of related points.
 */
using System.Collections.Generic;

namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>Помилка даних: вид, точка та повідомлення; Members — пов'язані точки.</summary>
public sealed record DataIssue(IssueKind Kind, P3 Point, string Message)
{
    public IReadOnlyList<P3> Members { get; init; }
}
