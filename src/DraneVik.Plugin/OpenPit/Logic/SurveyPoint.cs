namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>One survey point: its name, coordinates and point code.</summary>
public sealed record SurveyPoint(string Name, double X, double Y, double Z, string Code);
