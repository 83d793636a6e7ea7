/*
 * Two sealed positional records hold rows only as strings, so any number formatting must happen
 * before a row is built.
 */
using System.Windows;
using System.Windows.Controls;
using Autodesk.AutoCAD.ApplicationServices;

namespace DraneVik.Plugin.Features.Survey.UI;

public sealed record OrientRow(string Station, string Omega, string Source);

/// <summary>
/// Records compare by value, so two rows with the same strings in every field count as equal.
/// </summary>
public sealed record DetailRow(string Name, string Station, string X, string Y, string H, string Code, string Diff);
