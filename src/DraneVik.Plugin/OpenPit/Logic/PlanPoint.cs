namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>A point along a section: its index, station S and X/Y/Z coordinates.</summary>
public sealed record PlanPoint(string Section, int Index, double S, double X, double Y, double Z);
