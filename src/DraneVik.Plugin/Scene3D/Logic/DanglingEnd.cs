/*
 * Immutable record struct holding node, X/Y, DX/DY and source index.
 */
namespace DraneVik.Plugin.Features.Scene3D.Logic
{
    readonly record struct DanglingEnd(int Node, double X, double Y, double DX, double DY, int Src);
}
