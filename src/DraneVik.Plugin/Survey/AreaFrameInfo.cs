/*
 * Holds one drawing frame's settings in an immutable record, compared by value rather than by
 * reference.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace DraneVik.Plugin.Features.Survey;

using Logic;

public sealed record AreaFrameInfo(string Name,
    ObjectId Frame,
    int Scale,
    (double X, double Y, double Width, double Height) Area,
    FrameStyle Style,
    string Paper,
    bool HasLayout);
