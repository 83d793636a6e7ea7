using System.Windows;
using System.Windows.Media.Media3D;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.Features.Survey.UI;
using HelixToolkit.Wpf.SharpDX;
using SysColor = System.Windows.Media.Color;
using TColor = System.Windows.Media.Color;
using TFill = System.Windows.Media.Brush;

namespace DraneVik.Plugin.Features.OpenPit.UI;

/// <summary>Kết quả cửa sổ — bề mặt chọn ở panel bên (để vẽ mũi tên) và cấu hình đã sửa (hoặc Clear).</summary>
public sealed record SlopeArrowChoice(string Surface, SlopeArrowSettings Settings, bool Clear);
