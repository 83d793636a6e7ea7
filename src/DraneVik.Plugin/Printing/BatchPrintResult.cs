/*
 * Per-file outcomes and the batch summary of the print service; the summary's Printed and Sheets
 * totals are recomputed from Items on each read.
 */
using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Features.Printing;

/// <summary>Результат на елемент (вихід сервісу).</summary>
public sealed record BatchItemResult(
   string Path,
   BatchItemState State,
   int Sheets,
   string? Note,
   IReadOnlyList<string> Files);

/// <summary>Підсумок друку пачки (вихід сервісу).</summary>
public sealed record BatchPrintResult(
   IReadOnlyList<BatchItemResult> Items,
   string? OutputFolder,
   string? MergedFile,
   int MergedPages,
   bool Cancelled,
   IReadOnlyList<string> MergeNotes)
{
   /// <summary>
   /// Counts only items whose State is Printed.
   /// </summary>
   public int Printed => this.Items.Count(i => i.State == BatchItemState.Printed);
   /// <summary>
   /// Adds Sheets from every item, whatever its State.
   /// </summary>
   public int Sheets => this.Items.Sum(i => i.Sheets);
}
