/*
 * Carries a vertex edit's chosen action, its point list and label flag.
 */
using System.Collections.Generic;

namespace DraneVik.Plugin.Features.OpenPit.UI;

public sealed record VertexEditResult(VertexEditAction Action, List<Logic.SZ> Points, bool Labels);
