/*
 * Carries a section set and its redraw, table and Excel flags.
 */
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.OpenPit.UI;

public sealed record StrataChoice(SectionSet Set, bool Redraw, bool Table, bool Excel = false);
