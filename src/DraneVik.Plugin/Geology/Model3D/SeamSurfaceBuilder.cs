/*
 * Holds the options for building a seam's roof and floor surfaces, plus the record that reports
 * one build's counts, elevation range and warnings; SideList turns the numeric side choice into
 * the sides to build.
 */
using System.Collections.Generic;
using DraneVik.Plugin.Features.Geology.Logic;

namespace DraneVik.Plugin.Features.Geology.Model3D;

/// <summary>Output do build de uma superfície.</summary>
public sealed record SeamSurfaceResult(
    string Name, string PointLayer, int Holes, int SectionPoints,
    int Triangles, int Contours, bool Mesh, double MinZ, double MaxZ,
    int FaultCut, List<string> Warnings);

/// <summary>
/// Opções do build de superfícies de uma camada (teto, piso ou ambos).
/// </summary>
public sealed class SeamSurfaceStyle {
    public string Seam { get; set; } = "";
    public int Sides { get; set; } = 2;       // 0 roof, 1 floor, 2 ambos
    public bool Mesh { get; set; } = true;
    public bool Contours { get; set; } = true;
    public double Interval { get; set; } = 10;
    public double TextHeight { get; set; } = 2;
    public bool SectionPoints { get; set; }
    public bool PickBoundary { get; set; }
    public bool PickFaults { get; set; }
    public double MaxEdge { get; set; }

    public IEnumerable<SeamSide> SideList() {
        switch (Sides) {
            case 0: return new[] { SeamSide.Roof };
            case 1: return new[] { SeamSide.Floor };
            // Any Sides value other than 0 or 1, such as a negative number or 3, lands here and
            // yields Roof before Floor, so both sides are built.
            default: return new[] { SeamSide.Roof, SeamSide.Floor };
        }
    }
}
