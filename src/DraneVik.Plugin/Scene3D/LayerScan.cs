/*
 * Collects per-layer tallies of objects by kind and counts of block names; Counts copies them into
 * a LayerCounts for the Layer tab.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DraneVik.Plugin.Features.Scene3D.Logic;

namespace DraneVik.Plugin.Features.Scene3D;

/// <summary>1 phần xuất 3D: quét layer của bản vẽ (#1243 thẻ Layer).</summary>
public sealed class LayerScan
{
    public string Layer { get; set; } = "";
    /// <summary>
    /// Total adds only the main kinds and leaves out ElevationBlocks, ElevationTexts and
    /// ShortLines.
    /// </summary>
    public int Points, OpenLines, ClosedLines, Lines3d, Blocks, ElevationBlocks, Texts, ElevationTexts, Hatches, ShortLines;

    /// <summary>Tên khối đếm được trên layer (xếp giảm dần khi lưu ra Counts).</summary>
    public Dictionary<string, int> BlockNames { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Tổng số đối tượng trên layer.</summary>
    public int Total => Points + OpenLines + ClosedLines + Lines3d + Blocks + Texts + Hatches;

    /// <summary>
    /// Only the five most frequent block names are passed on, highest count first.
    /// </summary>
    public LayerCounts Counts() => new(Points, OpenLines, ClosedLines, Lines3d, Blocks, ElevationBlocks,
        Texts, ElevationTexts, Hatches, BlockNames.OrderByDescending(kv => kv.Value).Take(5).Select(kv => kv.Key).ToList(), ShortLines);
}
