using System.Collections.Generic;

namespace DraneVik.Plugin.Features.Utilities.Logic;

/// <summary>Một block trong bản vẽ: tên + thuộc tính.</summary>
public sealed record BlockItem(
    string Name,
    IReadOnlyDictionary<string, string> Attributes);
