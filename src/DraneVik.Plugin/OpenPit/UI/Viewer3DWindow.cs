/*
 * Shows stacked terrain surfaces and optional named line tubes in a modeless WPF 3D window inside
 * AutoCAD, with orbit, pan, zoom, layer toggles, height stretch and two display modes. Open first
 * tries the DirectX viewer and falls back to this window, and only one WPF instance exists at a
 * time through a static field. The constructor builds the shown surfaces, takes the plan centre
 * and height range from them, and moves every mesh so that centre sits at the origin. Meshes are
 * built once: display changes swap materials, texture coordinates and lights in ApplyStyle, and
 * the slider only edits shared scale transforms. Hidden layers are built the first time they are
 * ticked, using the centre and height range fixed at startup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using Autodesk.AutoCAD.ApplicationServices;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.UI;
using Polyfills;

namespace DraneVik.Plugin.Features.OpenPit.UI;

/// <summary>
/// Cửa sổ 3D chạy trong AutoCAD (cùng luồng). Nhiều bề mặt chồng lên nhau; bật/tắt
/// bề mặt đã dựng và kéo thanh phóng đại cao độ không vẽ lại lưới.
/// </summary>
public sealed class Viewer3DWindow : Window
{
    /// <summary>
    /// The single open WPF viewer; OpenWpf replaces it and the Closed handler clears it, so a later
    /// open never closes a window that is already gone.
    /// </summary>
    private static Viewer3DWindow? _open;
    private readonly ResourceDictionary _theme;
    private readonly Viewport3D _viewport = new();
    private readonly PerspectiveCamera _camera = new() { FieldOfView = 45, UpDirection = new Vector3D(0, 0, 1) };
    private readonly List<SurfaceLayer> _layers = new();
    private readonly List<int> _modelLayer = new(); // _surfaceModels[i] -> layer index
    /// <summary>
    /// Plan centre of everything shown at startup; it is subtracted from every X and Y so the scene
    /// sits around the origin, where the camera target starts.
    /// </summary>
    private readonly double _cx;
    private readonly double _cy;

    // Lớp vẽ (đường lò, cột khoan, ngách...).
    private readonly Viewer3DExtras? _extras;
    private readonly List<(string Name, ModelVisual3D Visual, ScaleTransform3D Scale)> _extraLayers = new();
    /// <summary>
    /// Maps each tube model to its line name so a hit-test result can be turned into a hover label;
    /// only extra lines are entered here, never surfaces.
    /// </summary>
    private readonly Dictionary<GeometryModel3D, string> _names = new();
    private readonly TextBlock _hover = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0), FontWeight = FontWeights.SemiBold };
    /// <summary>
    /// Height range of the startup content, with _zMax kept at least 0.001 above _zMin so texture
    /// spans and target heights never divide by or collapse to zero.
    /// </summary>
    private readonly double _zMin;
    private readonly double _zMax;
    /// <summary>
    /// Largest plan extent, at least 10 units; the default camera distance is this times FitFactor.
    /// </summary>
    private readonly double _size;
    /// <summary>
    /// Camera angles in degrees: yaw turns about the vertical axis and pitch is height above the
    /// horizontal plane, kept between 2 and 89 by dragging.
    /// </summary>
    private double _yaw = -135;
    private double _pitch = 35;
    private double _distance;
    /// <summary>
    /// Vertical stretch shared by every surface and line layer through their ScaleTransform3D
    /// objects; starts at 2 and the slider sets it between 1 and 5.
    /// </summary>
    private double _exaggeration = 2;
    private Point3D _target;
    private Point _lastMouse;

    // Kiểu xem 3D: giữ lưới gốc và lưới có độ tối hốc của từng bề mặt, chỉ đổi vật liệu.
    private readonly List<GeometryModel3D> _surfaceModels = new();
    /// <summary>
    /// Plain meshes, same order as _surfaceModels, whose texture U is normalised true elevation;
    /// used in height-coloured mode and as the source for the cached solid meshes.
    /// </summary>
    private readonly List<MeshGeometry3D> _smooth = new();
    /// <summary>
    /// Solid-mode meshes keyed by model index, created lazily by SolidMesh on first use.
    /// </summary>
    private readonly Dictionary<int, MeshGeometry3D> _solidMeshes = new();
    /// <summary>
    /// Surface visuals that the hover hit test skips, so a surface in front of a line cannot hide
    /// its name.
    /// </summary>
    private readonly HashSet<System.Windows.Media.Media3D.Visual3D> _surfaceVisuals = new();
    private readonly List<Border> _surfaceSwatches = new();
    /// <summary>
    /// 1 with no extras, 0.35 with extras so the lines stay visible through the surfaces.
    /// </summary>
    private readonly double _surfaceOpacity;
    private Material _gradient;
    /// <summary>
    /// One material per surface model, rebuilt in full by every ApplyStyle call.
    /// </summary>
    private Material[] _materials = Array.Empty<Material>();
    private Viewer3DMode _mode;
    /// <summary>
    /// Index into the solid colour palette, always passed through Viewer3DStyle.Clamp before being
    /// stored by SetStyle.
    /// </summary>
    private int _color;

    // Ánh sáng đổi theo kiểu xem (Solid / Tô màu).
    private readonly AmbientLight _ambient = new();
    private readonly DirectionalLight _key = new() { Direction = new Vector3D(-1, -0.6, -1.5) };
    private readonly DirectionalLight _fill = new() { Direction = new Vector3D(1, 1, -0.5) };
    private Button? _solidButton;
    private Button? _gradientButton;
    private readonly List<Border> _colorButtons = new();
    private UIElement? _gradientLegend;
    private UIElement? _gradientSection;
    private TextBlock? _solidRange;

    /// <summary>Số mảnh tối đa mỗi bề mặt khi có tăng tốc đồ họa; lưới lớn hơn được gộp thô.</summary>
    internal const int DetailMax = 40_000;

    /// <summary>Máy không có tăng tốc đồ họa: giữ lưới thô hơn để vẫn xoay mượt bằng CPU.</summary>
    internal const int SoftwareMax = 25_000;

    internal static bool ForceWpf; // luôn dùng cửa sổ WPF thay vì DirectX
    private const double FitFactor = 2.0;

    /// <summary>
    /// The top 16 bits of RenderCapability.Tier hold the rendering tier; below 2 means WPF is not
    /// fully hardware accelerated, which lowers the triangle cap and skips the DirectX attempt.
    /// </summary>
    private static bool SoftwareRendering => RenderCapability.Tier >> 16 < 2;

    /// <summary>
    /// Shading settings for Solid mode, read by ApplyStyle each time; being a mutable static, a new
    /// value applies to all windows at the next style change.
    /// </summary>
    internal static SolidLook Look = new("Nhẹ", 0.92, 0.9, 72, new Vector3D(1, -1, -1.1), 224, 88);
    /// <summary>
    /// DiffuseK scales base brightness, Cavity scales how far shading moves from mid-tone, Ambient,
    /// Key and Fill are light intensities from 0 to 255, and KeyDirection aims the key light.
    /// </summary>
    internal sealed record SolidLook(string Name, double DiffuseK, double Cavity, byte Ambient, Vector3D KeyDirection, byte Key, byte Fill);

    /// <summary>
    /// One entry per source surface, built or not; the scale transform exists from the start so
    /// slider changes reach layers that are built later.
    /// </summary>
    private sealed class SurfaceLayer
    {
        public SurfaceLayer(string name, Func<BuiltSurface> build, ScaleTransform3D scale)
        {
            Name = name;
            Build = build;
            Scale = scale;
        }

        public string Name { get; }
        public Func<BuiltSurface> Build { get; }
        public ScaleTransform3D Scale { get; }
        public ModelVisual3D? Visual { get; set; } // null: chưa dựng
    }

    /// <summary>
    /// The order matters: shown surfaces are built first because their bounds fix the centre and
    /// height range that every later mesh, texture coordinate and camera value depends on.
    /// </summary>
    private Viewer3DWindow(IReadOnlyList<Viewer3DSource> sources, ISet<int> shown, Viewer3DExtras? extras)
    {
        _extras = extras;
        _theme = new ResourceDictionary { Source = new Uri("/DraneVik.Plugin;component/UI/Theme.xaml", UriKind.Relative) };
        Resources.MergedDictionaries.Add(_theme);
        Title = extras is null ? "ZALDELIA CAD - Xem 3D bề mặt" : $"ZALDELIA CAD - Xem 3D {extras.Title}";
        Width = 1100;
        Height = 720;
        FontFamily = new FontFamily("Segoe UI");
        Background = (Brush)_theme["Zaldelia.Bg"];
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ShowInTaskbar = false;

        // Dựng những bề mặt đang hiện TRƯỚC; bề mặt ẩn được dựng khi người dùng bấm hiện.
        var built = shown
            .Where(i => i >= 0 && i < sources.Count)
            .OrderBy(i => i)
            .ToDictionary(i => i, i => sources[i].Build());
        // Only surfaces built now and extra line points feed the bounds; hidden layers do not, so
        // their meshes later reuse this centre and height range.
        var surfaces = built.Values.ToList();
        var extraPts = extras?.Lines.SelectMany(l => l.Points).ToList() ?? new();
        var allX = surfaces.SelectMany(s => new[] { s.Tin.MinX, s.Tin.MaxX }).Concat(extraPts.Select(p => p.X)).ToList();
        var allY = surfaces.SelectMany(s => new[] { s.Tin.MinY, s.Tin.MaxY }).Concat(extraPts.Select(p => p.Y)).ToList();
        var allZ = surfaces.SelectMany(s => new[] { s.Tin.MinZ, s.Tin.MaxZ }).Concat(extraPts.Select(p => p.Z)).ToList();
        // Thrown as a user-facing error when there are no shown surfaces and no line points; Open
        // lets this exception type through instead of falling back.
        if (allX.Count == 0) throw new UserException("Không có gì để xem 3D.");
        var minX = allX.Min();
        var maxX = allX.Max();
        var minY = allY.Min();
        var maxY = allY.Max();
        _zMin = allZ.Min();
        // A flat scene such as one horizontal surface at z 100 gives _zMin 100 and _zMax 100.001.
        _zMax = Math.Max(allZ.Max(), _zMin + 1e-3);
        var cx = (minX + maxX) / 2;
        var cy = (minY + maxY) / 2;
        (_cx, _cy) = (cx, cy);
        _size = Math.Max(Math.Max(maxX - minX, maxY - minY), 10);
        _distance = _size * FitFactor;
        // Lines may sit underneath or inside a pit surface, so surfaces become translucent
        // whenever extras are present.
        _surfaceOpacity = extras is null ? 1 : 0.35;
        _gradient = GradientMaterial(_surfaceOpacity);

        var look = Viewer3DStyle.Load();

        (_mode, _color) = look;
        for (var i = 0; i < sources.Count; i++)
        {
            // The transform scales Z about _zMin, so z' = _zMin + (z - _zMin) × exaggeration; the
            // lowest point stays in place and everything above stretches.
            var layer = new SurfaceLayer(sources[i].Name, sources[i].Build, new ScaleTransform3D(1, 1, _exaggeration, 0, 0, _zMin));
            _layers.Add(layer);
            // Only layers built above get a model now; the rest keep a null Visual until ShowLayer
            // builds them.
            if (built.TryGetValue(i, out var s)) AddSurface(i, s);
        }

        if (extras is not null)
            foreach (var g in extras.Lines.GroupBy(l => l.Group))
            {
                // Một nhóm = một công tắc Hiện/Ẩn.
                var lines = new Model3DGroup();
                foreach (var l in g)
                {
                    // A line needs at least two points to make a segment; shorter ones get no tube
                    // and no hover name.
                    if (l.Points.Count < 2) continue;
                    var diffuse = new DiffuseMaterial(new SolidColorBrush(Color.FromRgb(l.R, l.G, l.B)));
                    // The back face gets the same material so a tube viewed from inside or through
                    // a translucent surface is never drawn black.
                    var geometry = new GeometryModel3D(Tube(l.Points, l.Radius, cx, cy), diffuse) { BackMaterial = diffuse };
                    lines.Children.Add(geometry);
                    _names[geometry] = l.Name;
                }

                var scale = new ScaleTransform3D(1, 1, _exaggeration, 0, 0, _zMin);
                var vis = new ModelVisual3D { Content = lines, Transform = scale };
                _viewport.Children.Insert(0, vis);
                // Each group keeps its own visual and scale transform so its checkbox can add or
                // remove it and the slider can stretch it.
                _extraLayers.Add((g.Key, vis, scale));
            }

        var ambient = new Model3DGroup();
        ambient.Children.Add(_ambient);
        ambient.Children.Add(_key);
        ambient.Children.Add(_fill);
        _viewport.Children.Add(new ModelVisual3D { Content = ambient });
        _viewport.Camera = _camera;

        // The camera starts centred on the origin in plan and halfway up the stretched height
        // range; with _zMin 100, _zMax 200 and exaggeration 2 the target Z is 200.
        _target = new Point3D(0, 0, _zMin + ((_zMax - _zMin) * _exaggeration) / 2);
        UpdateCamera();

        // Nền 3D graphite đậm để khối lò lộ rõ.
        var backdrop = new LinearGradientBrush(Color.FromRgb(74, 83, 98), Color.FromRgb(22, 25, 30), 90);
        // Freezing lets WPF skip change tracking on a brush that is never edited.
        backdrop.Freeze();

        // Chuột trái xoay, chuột phải dời tâm, lăn chuột phóng to/thu nhỏ.
        var host = new Border { Background = backdrop, Child = _viewport, Cursor = Cursors.SizeAll };
        // Capturing the mouse keeps the drag going when the cursor leaves the view, and storing
        // the press point stops the first move from jumping by the distance travelled since the
        // last drag.
        host.MouseDown += (_, e) => { _lastMouse = e.GetPosition(host); host.CaptureMouse(); };
        host.MouseUp += (_, _) => host.ReleaseMouseCapture();
        host.MouseMove += (_, e) =>
        {
            // Hover lookups happen only while no button is held and only when there are named
            // lines, which keeps plain surface views free of hit testing.
            if (e.LeftButton == MouseButtonState.Pressed || e.RightButton == MouseButtonState.Pressed || e.MiddleButton == MouseButtonState.Pressed)
                OnDrag(e, host);
            else if (_names.Count > 0) Hover(e.GetPosition(_viewport));
        };
        // Each notch in multiplies the distance by 0.85 and each notch out by 1.18; since 0.85 ×
        // 1.18 is about 1.003, in and out cancel almost exactly.
        host.MouseWheel += (_, e) => { _distance *= e.Delta > 0 ? 0.85 : 1.18; UpdateCamera(); };

        var shell = new Grid();
        shell.ColumnDefinitions.Add(new ColumnDefinition());
        shell.ColumnDefinitions.Add(new ColumnDefinition { Width = new(250) });
        // SidePanel must run before ApplyStyle because it creates the mode buttons, colour chips,
        // swatches and legend that ApplyStyle styles and shows or hides.
        var side = SidePanel();
        // Surface models are created with no material, so this first call is what makes them
        // visible.
        ApplyStyle();
        Grid.SetColumn(side, 1);
        shell.Children.Add(host);
        shell.Children.Add(side);
        Content = shell;
        Closed += (_, _) => _open = null;
        ZaldeliaPalette.ReturnFocusOnLeave(this);
    }

    /// <summary>
    /// Wraps surfaces that are already built as sources returning the same object, with every index
    /// shown, so nothing is rebuilt lazily.
    /// </summary>
    public static void Open(IReadOnlyList<BuiltSurface> surfaces, Viewer3DExtras? extras = null) =>
        Open(surfaces.Select(s => new Viewer3DSource(s.Definition.Name, () => s)).ToList(), Enumerable.Range(0, surfaces.Count), extras);

    /// <summary><paramref name="shown"/> là những lớp được dựng ngay lúc mở cửa sổ;
    /// lớp khác được dựng khi người dùng bật.</summary>
    public static void Open(IReadOnlyList<Viewer3DSource> sources, IEnumerable<int> shown, Viewer3DExtras? extras = null)
    {
        // The set removes duplicate indices; out-of-range ones are filtered later by the
        // constructor.
        var shownSet = new HashSet<int>(shown);
        CloseIfOpen();

        // Không có tăng tốc phần cứng (máy ảo, RDP, card rất cũ) hoặc DirectX lỗi
        // giữa chừng thì quay về WPF.
        if (!SoftwareRendering && !ForceWpf)
            try
            {
                // The callback reopens the same content in WPF if the DirectX window later asks
                // for it, with the same sources and shown set.
                Viewer3DDxWindow.Open(sources, shownSet, extras, _ => OpenWpf(sources, shownSet, extras));
                return;
            }
            catch (Exception ex) when (ex is not UserException)
            {
                Log.Error("Xem 3D DirectX không mở được — dùng cửa sổ WPF", ex);
                Viewer3DDxWindow.CloseIfOpen();
            }
        OpenWpf(sources, shownSet, extras);
    }

    private static void OpenWpf(IReadOnlyList<Viewer3DSource> sources, ISet<int> shown, Viewer3DExtras? extras)
    {
        _open?.Close();
        _open = new Viewer3DWindow(sources, shown, extras);
        // Shown modeless through AutoCAD so the drawing stays usable while the viewer is open.
        Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModelessWindow(_open);
    }

    /// <summary>
    /// Builds one surface model, adds it to the parallel lists at the same position and wires it to
    /// the layer's shared transform; the model has no material until ApplyStyle runs.
    /// </summary>
    private void AddSurface(int index, BuiltSurface s)
    {
        var layer = _layers[index];
        // Each mesh holds coordinates relative to its own offset, so adding the offset and
        // subtracting the scene centre places it around the origin.
        var shiftX = s.Tin.OffsetX - _cx;
        var shiftY = s.Tin.OffsetY - _cy;

        // Nhiều bề mặt chồng lên nhau mà cùng cao độ sẽ đánh nhau điểm ảnh (z-fighting).
        var lift = 0.15 * index;
        var cap = SoftwareRendering ? SoftwareMax : DetailMax;
        MeshGeometry3D smoothMesh;
        // Above the cap, MeshDecimator.Cluster reduces the mesh to about cap triangles; smaller
        // meshes keep every triangle.
        if (s.Tin.TriangleCount > cap)
        {
            var coarse = MeshDecimator.Cluster(s.Tin, cap);
            smoothMesh = BuildMesh(coarse.X, coarse.Y, coarse.Z, coarse.Triangles, shiftX, shiftY, lift);
        }
        else
        {
            smoothMesh = BuildMesh(s.Tin.X, s.Tin.Y, s.Tin.Z, AllTriangles(s.Tin), shiftX, shiftY, lift);
        }
        var model = new GeometryModel3D(smoothMesh, null);
        _surfaceModels.Add(model);
        _smooth.Add(smoothMesh);
        // Records which layer this model belongs to, since layers may be built in any order and
        // model index then differs from layer index.
        _modelLayer.Add(index);
        var vis = new ModelVisual3D { Content = model, Transform = layer.Scale };
        // Surfaces are added at the end of the child list, after the line layers, so translucent
        // surfaces are drawn last.
        _viewport.Children.Add(vis);
        _surfaceVisuals.Add(vis);
        layer.Visual = vis;
    }

    private void ShowLayer(int index)
    {
        var layer = _layers[index];
        // An already built layer is only re-attached, so ticking again costs nothing and keeps its
        // mesh and material.
        if (layer.Visual is not null)
        {
            if (!_viewport.Children.Contains(layer.Visual)) _viewport.Children.Add(layer.Visual);
            return;
        }

        var cursor = Cursor;
        Cursor = Cursors.Wait;
        try
        {
            AddSurface(index, layer.Build());
            // ApplyStyle gives the new model its material and, in Solid mode, its cavity mesh;
            // without it the new surface would stay invisible.
            ApplyStyle();
        }
        finally
        {
            Cursor = cursor;
        }
    }

    /// <summary>Đóng cửa sổ 3D (WPF hoặc DirectX) nếu đang mở.</summary>
    internal static bool CloseIfOpen()
    {
        // Both viewer kinds are closed; the result is true if either one was open.
        var wasDx = Viewer3DDxWindow.CloseIfOpen();
        if (_open is null) return wasDx;
        _open.Close();
        return true;
    }

    #region Bảng điều khiển bên phải

    /// <summary>
    /// Builds the right-hand controls; several created elements are kept in fields so ApplyStyle
    /// can restyle them later.
    /// </summary>
    private UIElement SidePanel()
    {
        var panel = new StackPanel { Margin = new Thickness(14) };
        panel.Children.Add(new TextBlock
        {
            Text = "XEM 3D",
            Foreground = (Brush)_theme["Zaldelia.Text"],
            FontSize = 16,
            FontWeight = FontWeights.SemiBold
        });
        panel.Children.Add(Hint("Chuột trái: xoay · chuột phải: dời · lăn chuột: phóng to / thu nhỏ"));
        if (SoftwareRendering)
            panel.Children.Add(Hint("Máy đang vẽ 3D bằng CPU (không có tăng tốc đồ họa — máy ảo, điều khiển từ xa hoặc card cũ): hiện lưới thô cho nhẹ."));
        // The display-mode block only appears when there are surfaces to style.
        if (_layers.Count > 0) panel.Children.Add(StylePanel());

        if (_extras is not null)
        {
            panel.Children.Add(Section(_extras.Title.ToUpperInvariant()));
            foreach (var layer in _extraLayers)
            {
                var visual = layer.Visual;
                var box = new CheckBox { Content = layer.Name, IsChecked = true };
                // Re-adding goes to the front of the child list, so line layers always precede the
                // surfaces.
                box.Checked += (_, _) => { if (!_viewport.Children.Contains(visual)) _viewport.Children.Insert(0, visual); };
                box.Unchecked += (_, _) => _viewport.Children.Remove(visual);
                panel.Children.Add(box);
            }

            foreach (var (name, r, g, b) in _extras.Legend)
            {
                var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 3, 0, 0) };
                row.Children.Add(new Border
                {
                    Width = 14,
                    Height = 14,
                    CornerRadius = new CornerRadius(2),
                    Background = new SolidColorBrush(Color.FromRgb(r, g, b)),
                    Margin = new Thickness(0, 0, 6, 0)
                });
                row.Children.Add(new TextBlock { Text = name, Foreground = (Brush)_theme["Zaldelia.Text"], TextWrapping = TextWrapping.Wrap, MaxWidth = 175 });
                panel.Children.Add(row);
            }

            _hover.Foreground = (Brush)_theme["Zaldelia.Text"];
            _hover.Text = "Rê chuột lên lỗ khoan / đường để xem tên.";
            panel.Children.Add(_hover);
        }

        if (_layers.Count > 0) panel.Children.Add(Section("BỀ MẶT"));
        for (var i = 0; i < _layers.Count; i++)
        {
            var layer = _layers[i];
            var index = i;
            // The tick starts on exactly for layers built at startup.
            var check = new CheckBox { Content = layer.Name, IsChecked = layer.Visual is not null, VerticalAlignment = VerticalAlignment.Center };

            // Ticking may build the mesh, which can be slow or fail, so it runs through
            // UiGuard.Run with a label naming the surface.
            check.Checked += (_, _) => UiGuard.Run($"Hiện bề mặt {layer.Name}", () => ShowLayer(index));
            // Unticking only detaches the visual; the built mesh stays so ticking again is
            // instant.
            check.Unchecked += (_, _) => { if (layer.Visual is not null) _viewport.Children.Remove(layer.Visual); };

            var swatch = new Border
            {
                Width = 12,
                Height = 12,
                CornerRadius = new CornerRadius(2),
                Margin = new Thickness(0, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            // Swatches are kept in layer order, and ApplyStyle colours swatch i with the same
            // palette choice as models of layer i.
            _surfaceSwatches.Add(swatch);
            var surfaceRow = new StackPanel { Orientation = Orientation.Horizontal };
            surfaceRow.Children.Add(swatch);
            surfaceRow.Children.Add(check);
            panel.Children.Add(surfaceRow);
        }

        panel.Children.Add(Section("PHÓNG ĐẠI CHIỀU CAO"));
        var label = new TextBlock { Text = $"× {_exaggeration:0.0}", Foreground = (Brush)_theme["Zaldelia.Text"] };
        // Snapping to 0.5 steps limits the stretch to nine values from ×1 to ×5.
        var slider = new Slider { Minimum = 1, Maximum = 5, Value = _exaggeration, TickFrequency = 0.5, IsSnapToTickEnabled = true };
        slider.ValueChanged += (_, e) =>
        {
            _exaggeration = e.NewValue;
            label.Text = $"× {_exaggeration:0.0}";
            // Every layer's transform is updated, including unbuilt layers, so a surface built
            // later appears with the current stretch.
            foreach (var l in _layers) l.Scale.ScaleZ = _exaggeration;
            foreach (var extra in _extraLayers) extra.Scale.ScaleZ = _exaggeration;
            // Keeps the target at mid-height of the stretched range so the view stays centred
            // vertically as heights change.
            _target.Z = _zMin + ((_zMax - _zMin) * _exaggeration) / 2;
            UpdateCamera();
        };
        panel.Children.Add(label);
        panel.Children.Add(slider);

        panel.Children.Add(Section("GÓC NHÌN"));
        var views = new WrapPanel();
        views.Children.Add(ViewButton("Tây nam", -135, 35));
        views.Children.Add(ViewButton("Đông bắc", 45, 35));
        // Pitch 89 exceeds 88, so UpdateCamera switches the up vector to +Y for this top view.
        views.Children.Add(ViewButton("Từ trên", -90, 89));
        // Pitch 3 looks almost horizontally from yaw 0, along the X axis, giving a near side-on
        // view.
        views.Children.Add(ViewButton("Mặt cắt N-S", 0, 3));
        panel.Children.Add(views);

        _gradientSection = Section("CAO ĐỘ");
        _gradientLegend = Legend();
        // In Solid mode only this plain height range is shown; the colour legend belongs to the
        // height-coloured mode.
        _solidRange = Hint($"Cao độ: {_zMin:0.#} – {_zMax:0.#} m");
        _solidRange.Margin = new Thickness(0, 14, 0, 0);
        panel.Children.Add(_gradientSection);
        panel.Children.Add(_gradientLegend);
        panel.Children.Add(_solidRange);

        var scroller = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        return new Border { Background = (Brush)_theme["Zaldelia.Surface"], Child = scroller };
    }

    #endregion

    #region Kiểu xem 3D

    /// <summary>Một màu + "Solid" (mép tầng sáng, chân tầng tối) hay "Tô màu" (dải
    /// màu theo cao độ).</summary>
    private UIElement StylePanel()
    {
        var panel = new StackPanel();
        panel.Children.Add(Section("KIỂU XEM"));

        var grid = new UniformGrid { Columns = 2 };
        _solidButton = new Button { Content = "Solid", ToolTip = "Một màu có đổ bóng — mép tầng sáng, chân tầng tối, nhìn rõ khối moong" };
        _gradientButton = new Button { Content = "Tô màu", ToolTip = "Tô màu theo cao độ (xanh lam thấp → đỏ cao)" };
        // The mode buttons keep the current colour; only the colour chips pick a new one.
        _solidButton.Click += (_, _) => SetStyle(Viewer3DMode.Solid, _color);
        _gradientButton.Click += (_, _) => SetStyle(Viewer3DMode.ToMau, _color);
        grid.Children.Add(_solidButton);
        grid.Children.Add(_gradientButton);
        panel.Children.Add(grid);

        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        for (var i = 0; i < Viewer3DStyle.Colors.Count; i++)
        {
            var c = Viewer3DStyle.Colors[i];
            var index = i;
            var chip = new Border
            {
                Width = 34,
                Height = 24,
                CornerRadius = new CornerRadius(3),
                Margin = new Thickness(0, 0, 8, 0),
                BorderThickness = new Thickness(2),
                Background = new SolidColorBrush(Color.FromRgb(c.R, c.G, c.B)),
                Cursor = Cursors.Hand,
                ToolTip = c.Name
            };
            // Picking a colour also switches to Solid, since colours only apply in that mode.
            chip.MouseLeftButtonUp += (_, _) => SetStyle(Viewer3DMode.Solid, index);
            _colorButtons.Add(chip);
            row.Children.Add(chip);
        }
        panel.Children.Add(row);
        return panel;
    }

    /// <summary>Áp dụng ngay và ghi lại để lần xem sau giữ đúng kiểu.</summary>
    private void SetStyle(Viewer3DMode mode, int color) => UiGuard.Run("Đổi kiểu xem 3D", () =>
    {
        _mode = mode;
        // The index is clamped before use so an out-of-range value cannot index past the palette.
        _color = Viewer3DStyle.Clamp(color);
        ApplyStyle();
        // Saved after applying, so Load returns this mode and colour when the next viewer opens.
        Viewer3DStyle.Save(_mode, _color);
    });

    /// <summary>Đổi vật liệu và ánh sáng, không dựng lại lưới.</summary>
    private void ApplyStyle()
    {
        var solid = _mode == Viewer3DMode.Solid;
        var look = Look;
        // Rebuilt for every model each time, so surfaces built since the last call also get a
        // material.
        _materials = new Material[_surfaceModels.Count];
        for (var i = 0; i < _materials.Length; i++)
            _materials[i] = solid
                ? SolidMaterial(Viewer3DStyle.Colors[Viewer3DStyle.ColorFor(_color, _modelLayer[i])], _surfaceOpacity, look)
                : _gradient;
        for (var i = 0; i < _surfaceModels.Count; i++)
        {
            // Solid mode swaps in the cavity mesh, whose texture U is a shading value;
            // height-coloured mode uses the smooth mesh whose U is elevation. Positions and
            // triangles are shared, so only the texture lookup changes.
            _surfaceModels[i].Geometry = solid ? SolidMesh(i) : _smooth[i];
            _surfaceModels[i].Material = _materials[i];
        }

        _ambient.Color = solid ? Gray(look.Ambient) : Color.FromRgb(112, 112, 112);
        // The key light is tinted slightly warm: with Key 224 it becomes RGB 224, 217, 201.
        _key.Color = solid ? Color.FromRgb(look.Key, (byte)(look.Key * 0.97), (byte)(look.Key * 0.90)) : Color.FromRgb(208, 208, 208);
        _key.Direction = solid ? look.KeyDirection : new(-1, -0.6, -1.5);
        // The fill light is tinted slightly cool: with Fill 88 it becomes RGB 70, 79, 88.
        _fill.Color = solid ? Color.FromRgb((byte)(look.Fill * 0.8), (byte)(look.Fill * 0.9), look.Fill) : Color.FromRgb(64, 64, 72);
        _fill.Direction = solid ? new(-1, 1, -0.8) : new(1, 1, -0.5);

        if (_solidButton is not null && _gradientButton is not null)
        {
            _solidButton.Style = (Style)_theme[solid ? "Zaldelia.Primary" : "Zaldelia.Button"];
            _gradientButton.Style = (Style)_theme[solid ? "Zaldelia.Button" : "Zaldelia.Primary"];
        }

        for (var i = 0; i < _colorButtons.Count; i++)
        {
            _colorButtons[i].BorderBrush = solid && i == _color ? Brushes.White : Brushes.Transparent;
            _colorButtons[i].Opacity = solid ? 1 : 0.45;
        }

        for (var i = 0; i < _surfaceSwatches.Count; i++)
        {
            var c = Viewer3DStyle.Colors[Viewer3DStyle.ColorFor(_color, i)];
            _surfaceSwatches[i].Background = new SolidColorBrush(Color.FromRgb(c.R, c.G, c.B));
            _surfaceSwatches[i].Visibility = solid ? Visibility.Visible : Visibility.Collapsed;
        }

        var visibility = solid ? Visibility.Collapsed : Visibility.Visible; // thang màu là của kiểu Tô màu
        if (_gradientSection is not null) _gradientSection.Visibility = visibility;
        if (_gradientLegend is not null) _gradientLegend.Visibility = visibility;
        if (_solidRange is not null) _solidRange.Visibility = solid ? Visibility.Visible : Visibility.Collapsed;
    }

    private static Color Gray(byte v) => Color.FromRgb(v, v, v);

    /// <summary>Một màu + bóng: phần lồi sáng dần về trắng, phần hốc tối dần.</summary>
    internal static Color RampColor(SolidColor c, double u, SolidLook look)
    {
        // Maps u in 0..1 to a shading amount between -Cavity and +Cavity, darkening one side and
        // brightening plus whitening the other. With DiffuseK 0.92, Cavity 0.9 and a channel of
        // 100: u 0 gives 100 × 0.4232 = 42; u 0.5 gives 92; u 1 gives factor 1.127 and white
        // 0.405, so 100 × 1.127 × 0.595 + 255 × 0.405 = 170.
        var shade = (u - 0.5) * 2 * look.Cavity;
        var factor = look.DiffuseK * (1 + (shade < 0 ? 0.6 * shade : 0.25 * shade));
        var white = shade > 0 ? 0.45 * shade : 0;
        // The result is clamped to 0..255 before the byte cast, so strong lighting saturates
        // instead of wrapping.
        byte Ch(byte v) => (byte)Polyfill.Clamp((v * factor * (1 - white)) + (255 * white), 0, 255);
        return Color.FromRgb(Ch(c.R), Ch(c.G), Ch(c.B));
    }

    /// <summary>Dải 256 sắc độ của một màu trong ảnh cao 1 px; tọa độ U của đỉnh chọn sắc độ.</summary>
    private static Material SolidMaterial(SolidColor c, double opacity, SolidLook look)
    {
        // Builds a 256-pixel strip of shades; a vertex's U coordinate from 0 to 1 picks the shade
        // across its width.
        var bitmap = new WriteableBitmap(256, 1, 96, 96, PixelFormats.Bgr32, null);
        var px = new int[256];
        for (var i = 0; i < 256; i++)
        {
            var rgb = RampColor(c, i / 255d, look);
            // For Bgr32 the pixel is packed as 0x00RRGGBB, which in memory gives the blue, green,
            // red byte order the format expects.
            px[i] = (rgb.R << 16) | (rgb.G << 8) | rgb.B;
        }

        // The stride is 256 pixels × 4 bytes.
        bitmap.WritePixels(new(0, 0, 256, 1), px, 256 * 4, 0);
        var diffuse = new DiffuseMaterial(new ImageBrush(bitmap)
        {
            ViewportUnits = BrushMappingMode.Absolute,
            Viewport = new(0, 0, 1, 1),
            Opacity = opacity
        });
        diffuse.Freeze();
        return diffuse;
    }

    /// <summary>
    /// Flattens the model's triangles into one index array of three entries per triangle, in the
    /// same form as the reduced mesh's triangle list.
    /// </summary>
    private static int[] AllTriangles(TinModel tin)
    {
        var result = new int[tin.TriangleCount * 3];
        for (var k = 0; k < tin.TriangleCount; k++)
        {
            var (a, b, c) = tin.Triangle(k);
            result[3 * k] = a;
            result[3 * k + 1] = b;
            result[3 * k + 2] = c;
        }

        return result;
    }

    private MeshGeometry3D BuildMesh(double[] x, double[] y, double[] z, int[] tris, double dx, double dy, double lift = 0)
    {
        // The array is copied because winding is fixed in place below, and the caller's array,
        // such as the reduced mesh's, must stay unchanged.
        tris = (int[])tris.Clone();

        // Xếp mọi mảnh cùng chiều ngược kim đồng hồ (nhìn từ trên) để mặt trước luôn
        // hướng lên — nếu không, xoay sẽ lộ đáy tối thay vì tầng sáng.
        for (var i = 0; i + 2 < tris.Length; i += 3)
        {
            var (a, b, c) = (tris[i], tris[i + 1], tris[i + 2]);
            // The Z part of the cross product of AB and AC is negative when the triangle runs
            // clockwise in plan view; swapping two corners makes it counter-clockwise, which WPF
            // treats as the front face. Zero-area triangles keep their order.
            if ((x[b] - x[a]) * (y[c] - y[a]) - (y[b] - y[a]) * (x[c] - x[a]) < 0)
                (tris[i + 1], tris[i + 2]) = (c, b);
        }

        var mesh = new MeshGeometry3D();
        var positions = new Point3DCollection(x.Length);
        // U = (z - _zMin) / span with true heights, before lift and stretch; with _zMin 100 and
        // _zMax 200, z 150 gives U 0.5.
        var uv = new PointCollection(x.Length); // cao độ THẬT, không bị phóng đại
        var span = Math.Max(_zMax - _zMin, 1e-6);
        for (var i = 0; i < x.Length; i++)
        {
            // Only position gets the plan shift and the layer lift; Z stays in real units because
            // stretching happens in the visual's transform.
            positions.Add(new(x[i] + dx, y[i] + dy, z[i] + lift));
            uv.Add(new((z[i] - _zMin) / span, 0.5));
        }

        var indices = new Int32Collection(tris);
        mesh.Positions = positions;
        mesh.TextureCoordinates = uv;
        mesh.TriangleIndices = indices;
        mesh.Freeze();
        return mesh;
    }

    /// <summary>
    /// Builds the Solid-mode mesh for a model on first use and reuses it after, so switching modes
    /// back and forth does no repeat work.
    /// </summary>
    private MeshGeometry3D SolidMesh(int i)
    {
        if (_solidMeshes.TryGetValue(i, out var m)) return m;
        _solidMeshes[i] = m = WithCavity(_smooth[i]);
        return m;
    }

    private static MeshGeometry3D WithCavity(MeshGeometry3D src)
    {
        // Viewer3DStyle.Cavity returns one value per vertex from heights and triangles, used as
        // texture U for the shade strip.
        var cavity = Viewer3DStyle.Cavity(src.Positions.Select(p => p.Z).ToArray(), src.TriangleIndices.ToArray());
        var solid = new MeshGeometry3D
        {
            Positions = src.Positions,
            TriangleIndices = src.TriangleIndices,
            TextureCoordinates = new PointCollection(cavity.Select(u => new Point(u, 0.5)))
        };
        solid.Freeze();
        return solid;
    }

    /// <summary>
    /// Preset views reset angle, distance and plan target but keep target Z, which follows the
    /// current stretch.
    /// </summary>
    private Button ViewButton(string text, double yaw, double pitch)
    {
        var button = new Button { Content = text, Style = (Style)_theme["Zaldelia.Button"] };
        button.Click += (_, _) =>
        {
            _yaw = yaw;
            _pitch = pitch;
            _distance = _size * FitFactor;
            _target.X = 0;
            _target.Y = 0;
            UpdateCamera();
        };
        return button;
    }

    private UIElement Legend()
    {
        var stops = new GradientStopCollection();
        for (var i = 0; i <= 10; i++)
        {
            var (r, g, b) = ColorRamp.At(i / 10.0);
            // The stop offset is 1 - t, so the top of the ramp sits at the top of the bar,
            // matching the _zMax label placed above.
            stops.Add(new GradientStop(Color.FromRgb(r, g, b), 1 - (i / 10.0)));
        }

        var bar = new Border
        {
            Width = 22,
            Height = 160,
            CornerRadius = new CornerRadius(3),
            Background = new LinearGradientBrush(stops, new Point(0, 0), new Point(0, 1))
        };

        var labels = new DockPanel { Height = 160, Margin = new Thickness(8, 0, 0, 0) };
        var top = new TextBlock { Text = $"{_zMax:0.#} m", Foreground = (Brush)_theme["Zaldelia.Text"] };
        var bottom = new TextBlock { Text = $"{_zMin:0.#} m", Foreground = (Brush)_theme["Zaldelia.Text"], VerticalAlignment = VerticalAlignment.Bottom };
        DockPanel.SetDock(top, Dock.Top);
        labels.Children.Add(top);
        labels.Children.Add(bottom);

        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children = { bar, labels }
        };
    }

    private TextBlock Section(string text) => new()
    {
        Text = text,
        Foreground = (Brush)_theme["Zaldelia.SubText"],
        FontSize = 11,
        FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(0, 14, 0, 4)
    };

    private TextBlock Hint(string text) => new()
    {
        Text = text,
        Foreground = (Brush)_theme["Zaldelia.SubText"],
        FontSize = 11.5,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 4, 0, 0)
    };

    #endregion

    #region Dựng hình / Geometry

    /// <summary>
    /// Turns a polyline into eight-sided tubes, one per segment, shifted by the scene centre in
    /// plan with Z left raw so the layer's scale transform stretches it like the surfaces.
    /// </summary>
    private static MeshGeometry3D Tube(IReadOnlyList<(double X, double Y, double Z)> pts, double radius, double cx, double cy)
    {
        const int sides = 8;
        var mesh = new MeshGeometry3D();
        var positions = new Point3DCollection();
        var indices = new Int32Collection();

        // Mỗi đoạn một ống tám cạnh; hai đoạn liền nhau không dùng chung đỉnh —
        // đủ để xem vị trí.
        for (var seg = 0; seg + 1 < pts.Count; seg++)
        {
            var a = new Point3D(pts[seg].X - cx, pts[seg].Y - cy, pts[seg].Z);
            var b = new Point3D(pts[seg + 1].X - cx, pts[seg + 1].Y - cy, pts[seg + 1].Z);
            var axis = b - a;
            // Zero-length segments are skipped because their direction cannot be normalised.
            if (axis.Length < 1e-9) continue;
            axis.Normalize();
            // A side vector comes from crossing the axis with vertical, or with X when the axis is
            // within about 25 degrees of vertical, so the two vectors are never near parallel and
            // the cross product never collapses.
            var u = Vector3D.CrossProduct(axis, Math.Abs(axis.Z) > 0.9 ? new Vector3D(1, 0, 0) : new Vector3D(0, 0, 1));
            u.Normalize();
            var v = Vector3D.CrossProduct(axis, u);

            // Vertices for this segment start here; ring point i goes in at even index first + 2i
            // at end a and odd index first + 2i + 1 at end b.
            var first = positions.Count;
            for (var i = 0; i < sides; i++)
            {
                var angle = 2 * Math.PI * i / sides;
                var offset = (u * Math.Cos(angle) + v * Math.Sin(angle)) * radius;
                positions.Add(a + offset);
                positions.Add(b + offset);
            }

            for (var i = 0; i < sides; i++)
            {
                // Joins side i to the next side, wrapping 7 back to 0, with two triangles per
                // side; the tube has open ends.
                var next = (i + 1) % sides;
                var a0 = first + (2 * i);
                var b0 = a0 + 1;
                var a1 = first + (2 * next);
                var b1 = a1 + 1;
                indices.Add(a0); indices.Add(a1); indices.Add(b1);
                indices.Add(a0); indices.Add(b1); indices.Add(b0);
            }
        }

        mesh.Positions = positions;
        mesh.TriangleIndices = indices;
        mesh.Freeze();
        return mesh;
    }

    #endregion

    private void Hover(Point at)
    {
        string? name = null;

        // Bỏ qua bề mặt — nếu không, bề mặt nằm trước tuyến khoan sẽ chặn tia.
        VisualTreeHelper.HitTest(_viewport,
            d => d is System.Windows.Media.Media3D.Visual3D v && _surfaceVisuals.Contains(v) ? HitTestFilterBehavior.ContinueSkipSelfAndChildren : HitTestFilterBehavior.Continue,
            result =>
            {
                if (result is RayMeshGeometry3DHitTestResult hit &&
                    hit.ModelHit is GeometryModel3D model &&
                    _names.TryGetValue(model, out var hitName))
                {
                    name = hitName;
                    // The first named tube hit ends the test, so the nearest line's name is shown.
                    return HitTestResultBehavior.Stop;
                }

                return HitTestResultBehavior.Continue;
            }, new PointHitTestParameters(at));

        // When nothing named is hit the label keeps the last name shown.
        if (name is not null) _hover.Text = name;
    }

    /// <summary>
    /// Same 256-pixel strip technique as SolidMaterial, filled from the shared height colour ramp;
    /// U = 0 is the lowest height colour and U = 1 the highest.
    /// </summary>
    private static Material GradientMaterial(double opacity = 1)
    {
        // Thang màu theo cao độ trong ảnh cao 1 px; tọa độ U của đỉnh là cao độ chuẩn hóa.
        var bitmap = new WriteableBitmap(256, 1, 96, 96, PixelFormats.Bgr32, null);
        var pixels = new int[256];
        for (var i = 0; i < 256; i++)
        {
            var (r, g, b) = ColorRamp.At(i / 255.0);
            pixels[i] = (r << 16) | (g << 8) | b;
        }

        bitmap.WritePixels(new(0, 0, 256, 1), pixels, 256 * 4, 0);
        var material = new DiffuseMaterial(new ImageBrush(bitmap)
        {
            ViewportUnits = BrushMappingMode.Absolute,
            Viewport = new(0, 0, 1, 1),
            Opacity = opacity
        });
        material.Freeze();
        return material;
    }

    private void OnDrag(MouseEventArgs e, IInputElement host)
    {
        var position = e.GetPosition(host);
        // The change is taken from the last recorded point, which is then updated so each move
        // applies only its own change.
        var delta = position - _lastMouse;
        _lastMouse = position;
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            // Left drag turns 0.4 degrees of yaw and 0.3 degrees of pitch per pixel, with pitch
            // kept between 2 and 89 so the camera never goes below the horizon or past straight
            // down.
            _yaw -= delta.X * 0.4;
            _pitch = Polyfill.Clamp(_pitch + delta.Y * 0.3, 2, 89);
            UpdateCamera();
        }
        else if (e.RightButton == MouseButtonState.Pressed || e.MiddleButton == MouseButtonState.Pressed)
        {
            // Dời tâm trên mặt phẳng ngang: trái — phải vuông góc với hướng nhìn,
            // trên — dưới dọc theo hướng nhìn chiếu xuống mặt ngang.
            var yaw = _yaw * Math.PI / 180;
            // right is at 90 degrees to the horizontal view direction and up runs along it, both
            // flat, so panning never changes target height.
            var right = new Vector3D(-Math.Sin(yaw), Math.Cos(yaw), 0);
            var up = new Vector3D(-Math.Cos(yaw), -Math.Sin(yaw), 0);
            // Pan speed grows with camera distance: at distance 1000 one pixel moves the target
            // 1.5 units.
            var scale = _distance * 0.0015;
            _target -= right * delta.X * scale;
            _target += up * delta.Y * scale;
            UpdateCamera();
        }
    }

    private void UpdateCamera()
    {
        var yaw = _yaw * Math.PI / 180;
        var pitch = _pitch * Math.PI / 180;
        // A unit vector from the target toward the camera from yaw and pitch; at pitch 90 it
        // points straight up.
        var offset = new Vector3D(
            Math.Cos(pitch) * Math.Cos(yaw),
            Math.Cos(pitch) * Math.Sin(yaw),
            Math.Sin(pitch));
        var position = _target + offset * _distance;
        _camera.Position = position;
        _camera.LookDirection = _target - position;
        // Near straight down the look direction almost matches +Z, which would make a +Z up vector
        // degenerate, so +Y is used above 88 degrees.
        _camera.UpDirection = _pitch > 88 ? new Vector3D(0, 1, 0) : new Vector3D(0, 0, 1);
        // The near plane scales with distance, at least 0.1, and the far plane is 50 times the
        // distance; at distance 1000 they are 1 and 50000, which keeps depth precision in
        // proportion to the view.
        _camera.NearPlaneDistance = Math.Max(_distance / 1000, 0.1);
        _camera.FarPlaneDistance = _distance * 50;
    }
}
