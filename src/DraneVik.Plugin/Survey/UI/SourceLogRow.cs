/*
 * Immutable log entry holding three strings: At, By and Text.
 */
#nullable enable

namespace DraneVik.Plugin.Features.Survey.UI;

public sealed record SourceLogRow(string At, string By, string Text);
