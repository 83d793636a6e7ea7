/*
 * Groups a section line, name-keyed profiles and cut-fill values into one record.
 */
using System.Collections.Generic;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.OpenPit;

/// <summary>
/// Record equality compares Profiles by reference, not by dictionary contents.
/// </summary>
public sealed record SectionResult(SectionLine Line, Dictionary<string, Profile> Profiles, CutFill CutFill);
