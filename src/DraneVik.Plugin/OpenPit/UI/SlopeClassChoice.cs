/*
 * Carries the chosen surface, slope-class settings and clear flag back to callers.
 */
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.OpenPit.UI;

public sealed record SlopeClassChoice(string Surface, SlopeClassSettings Settings, bool Clear);
