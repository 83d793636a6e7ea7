using System;
using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>Eine dokumentierte Ortsbrust-Messung mit Soll-Ist-Vergleich.</summary>
public sealed record FaceDeviation(
    DateTime Date, double S, double Offset,
    double? H, double? DesignH, double? DH,
    double? Grade, double? DesignGrade,
    List<DirectionCheck> Checks)
{
    /// <summary>Ein nicht bestandener Prüfwert → false; sonst mindestens ein bestandener → true; kein Prüfwert → null.</summary>
    public bool? Pass => Checks.Any(c => c.Pass == false) ? false
                       : Checks.Any(c => c.Pass == true) ? true : null;
}
