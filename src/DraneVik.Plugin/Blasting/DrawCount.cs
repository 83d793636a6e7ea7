/*
 * What one drawing routine of BlastDrawer put into the drawing, for the command-line summary.
 */
namespace DraneVik.Plugin.Features.Blasting;

/// <summary>Số lỗ, chữ, đoạn nối, kích thước và đường (hoặc dấu) đã vẽ.</summary>
public sealed record DrawCount(int Holes, int Texts, int Links, int Dims, int Lines);
