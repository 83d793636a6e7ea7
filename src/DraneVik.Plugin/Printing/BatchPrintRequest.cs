using System.Collections.Generic;
using DraneVik.Plugin.Features.Printing.Logic;

namespace DraneVik.Plugin.Features.Printing;

/// <summary>Запит друку пачки (вхід сервісу) — ось що друкуємо.</summary>
public sealed record BatchPrintRequest(
   IReadOnlyList<string> Files,
   string OutputFolder,
   PrintProfile Profile,
   string? Device,
   BatchFrameMode Mode,
   bool MergeAll,
   string? MergedName,
   bool KeepEach);
