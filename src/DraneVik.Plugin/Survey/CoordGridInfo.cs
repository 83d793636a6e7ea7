/*
 * Pairs a grid spec with its mark count as an immutable value.
 */
using Autodesk.AutoCAD.DatabaseServices;
using DraneVik.Plugin.Features.Cartography.Logic;

namespace DraneVik.Plugin.Features.Survey;

public sealed record CoordGridInfo(GridSpec Spec,
    int Marks);
