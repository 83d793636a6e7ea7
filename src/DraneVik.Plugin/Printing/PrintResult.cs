namespace DraneVik.Plugin.Features.Printing;

/// <summary>Outcome of a batch print run.</summary>
public sealed record PrintResult(bool Completed, int SheetCount, System.Collections.Generic.List<string> Files, System.Collections.Generic.List<string> Warnings, string Folder, System.Collections.Generic.IReadOnlyList<string> NotWritten = null);
