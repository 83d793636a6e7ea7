/*
 * Holds a text string together with X, Y and Height values.
 */
namespace DraneVik.Plugin.Features.Survey.Logic;

public sealed record PlainText(string Text, double X, double Y, double Height);
