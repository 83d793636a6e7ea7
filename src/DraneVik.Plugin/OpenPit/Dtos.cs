/*
 * Two immutable records carry data into and out of the trench build, and they compare by value.
 * Their List fields, though, compare by reference and can still be changed.
 */
namespace DraneVik.Plugin.Features.OpenPit;

using System.Collections.Generic;
using DraneVik.Plugin.Features.OpenPit.Logic;

internal sealed record TrenchInput(string Handle, List<P3> Pts, int Side);

internal sealed record TrenchReport(string Surface, string Base, int Daylight, int Ticks, int Toes, double Cut, double TotalCut, double Length, double StartZ, double EndZ, double Grade, List<string> Warnings, string Message);
