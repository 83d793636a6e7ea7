/*
 * Gathers the input for aligning a line between two shafts: the two shaft points A and B with
 * their MA and MB values, an ordered list of named traverse rows, the instrument kind, and the
 * settings MBeta, DistA and DistPpm, which fall back to their defaults when an initializer leaves
 * them unset.
 */
using System.Collections.Generic;

namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>
/// İki şaft arası hizalama. Referans:
///   &lt;Proses Sonuçları&gt;/&lt;kino&gt;/&lt;...&gt;_İki Şaft Arası Hizalama.txt
/// "KARA-..." biçimli projeler, BİR 1. ŞAFT + ARALIKLAR + İKİNCİ ŞAFT'tır.
/// </summary>
public sealed record ShaftTraverseRow
{
    public string Name { get; init; } = "";
    /// <summary>
    /// Angle and Dist are both nullable, so a row can carry a name with either value missing.
    /// </summary>
    public double? Angle { get; init; }
    public double? Dist { get; init; }
}

public sealed record TwoShaftInput
{
    /// <summary>Şaft A — doğrultuladığı kaynak (P9..) ve ölçtüğü hedef (P47..).</summary>
    public NE A { get; init; }
    /// <summary>Şaft B — ölçtüğü şaft hedef (P9..) ve ölçtüğü hedef (P58..).</summary>
    public NE B { get; init; }
    public double MA { get; init; } = 0.01;
    public double MB { get; init; } = 0.01;
    /// <summary>
    /// A with-expression copy of this record shares the same Rows list instance, so changes to the
    /// list through one copy show up in the other.
    /// </summary>
    public List<ShaftTraverseRow> Rows { get; init; } = new();
    /// <summary>Hangi araç: Leica NP (TS16) veya Trimble M5.</summary>
    public AngleKind Kind { get; init; } = AngleKind.Leica;
    public double MBeta { get; init; } = 15;
    public double DistA { get; init; } = 3;
    public double DistPpm { get; init; } = 2;
}
