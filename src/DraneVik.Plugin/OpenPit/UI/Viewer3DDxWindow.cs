/*
 * Shows TIN surfaces and optional grouped drill-hole lines as DirectX meshes in one modeless
 * window, and a static field keeps at most one such window alive. Open closes any earlier window.
 * The constructor builds the surfaces listed in shown right away and keeps the rest as deferred
 * layers that are built the first time their box is checked. Every mesh is shifted in XY by the
 * shared centre _cx, _cy and scaled in Z around _zMin by one exaggeration factor, so surfaces and
 * hole tubes stay aligned while the slider moves. ApplyStyle recomputes per-vertex colours and
 * lights for solid or elevation mode. A render exception closes the window and passes the error to
 * the caller's callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.UI;
using HelixToolkit;
using HelixToolkit.Geometry;
using HelixToolkit.SharpDX;
using HelixToolkit.Wpf.SharpDX;
using HelixToolkit.Wpf.SharpDX.Controls.WinformHostExtend;
using Color4 = HelixToolkit.Maths.Color4;
using CullMode = SharpDX.Direct3D11.CullMode;
using Point3D = System.Windows.Media.Media3D.Point3D;
using ScaleTransform3D = System.Windows.Media.Media3D.ScaleTransform3D;
using Vector3D = System.Windows.Media.Media3D.Vector3D;

namespace DraneVik.Plugin.Features.OpenPit.UI;

/// <summary>
/// <para>Xem 3D bằng <b>HelixToolkit.SharpDX (DirectX 11)</b>: các bề mặt (mỗi bề mặt một mesh,
/// phóng Z quanh cao độ thấp nhất) cùng lỗ khoan / đường tuỳ chọn.</para>
/// <para>Chuột trái xoay, chuột phải/giữa dời.</para>
/// </summary>
internal sealed class Viewer3DDxWindow : Window
{
    /// <summary>
    /// The one live window. Open and CloseIfOpen use it to keep a single instance, the Closed
    /// handler clears it, and the render-failure handler compares against it to skip a window that
    /// has already closed.
    /// </summary>
    private static Viewer3DDxWindow? _open;

    /// <summary>Ngưỡng số tam giác mỗi bề mặt — vượt thì mesh được gom đỉnh xuống.</summary>
    internal const int GpuMax = 1_000_000;

    /// <summary>
    /// Merged into the window resources; side-panel brushes and button styles are read from it by
    /// key.
    /// </summary>
    private readonly ResourceDictionary _theme;
    private readonly Viewport3DX _vp;
    private readonly PerspectiveCamera _camera = new() { FieldOfView = 45, UpDirection = new Vector3D(0, 0, 1) };
    /// <summary>
    /// Holds one entry per source, in source order, so a source index is also the layer index used
    /// by ShowLayer, AddSurface and the surface checkboxes. Layers not yet built keep Model and
    /// Mesh null.
    /// </summary>
    private readonly List<Layer> _layers = [];
    /// <summary>Layer phụ (vd. lỗ khoan): (tên, group, transform). Hiện/ẩn, đổi phóng đúng theo surface.</summary>
    private readonly List<(string Name, GroupModel3D Model, ScaleTransform3D Scale)> _extraLayers = [];
    /// <summary>
    /// Maps each hole tube model to its display name. Hover looks up hit models here, and when the
    /// map is empty no mouse-move handler is attached.
    /// </summary>
    private readonly Dictionary<object, string> _names = [];
    /// <summary>
    /// One swatch per layer, in layer order; ApplyStyle colours them by the same index as the
    /// meshes.
    /// </summary>
    private readonly List<Border> _surfaceSwatches = [];
    /// <summary>
    /// One swatch per palette entry, so a swatch's position equals the colour index it selects.
    /// </summary>
    private readonly List<Border> _colorButtons = [];
    /// <summary>
    /// ApplyStyle resets the colour and direction of all four lights on every style change.
    /// </summary>
    private readonly DirectionalLight3D _key = new();
    private readonly DirectionalLight3D _fill = new();
    private readonly DirectionalLight3D _top = new();
    private readonly AmbientLight3D _ambient = new();
    private readonly Viewer3DExtras? _extras;       // lỗ khoan (null ⇒ không có)
    private readonly TextBlock _hover = new()
    { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0), FontWeight = FontWeights.SemiBold };
    /// <summary>
    /// Bounds over the surfaces built in the constructor plus every hole point. They are fixed at
    /// construction, so a layer built later through ShowLayer does not widen them. _size is the
    /// larger XY extent and is used as the camera's distance unit.
    /// </summary>
    private readonly double _zMin, _zMax, _size, _cx, _cy;
    /// <summary>
    /// Vertex and diffuse alpha: 1 with no holes, 0.35 when holes are shown.
    /// </summary>
    private readonly float _opacity;
    private Viewer3DMode _mode;
    /// <summary>
    /// Palette index; SetStyle passes it through Viewer3DStyle.Clamp before storing it.
    /// </summary>
    private int _color;
    private Button? _solidButton, _gradientButton;
    private UIElement? _gradientLegend, _gradientSection;
    private TextBlock? _solidRange;
    /// <summary>
    /// Z scale shared by every layer transform and hole-group transform; the slider keeps it
    /// between 1 and 5 in steps of 0.5.
    /// </summary>
    private double _exaggeration = 2;

    /// <summary>
    /// Throws UserException when there is nothing to draw. Otherwise it builds the chosen surfaces,
    /// derives the shared bounds, and then sets up the viewport, lights, layers, hole tubes, camera
    /// and side panel in that order, because SetView and ApplyStyle both need the bounds.
    /// </summary>
    private Viewer3DDxWindow(IReadOnlyList<Viewer3DSource> sources, ISet<int> shown, Viewer3DExtras? extras)
    {
        _extras = extras;
        _theme = new ResourceDictionary { Source = new Uri("/DraneVik.Plugin;component/UI/Theme.xaml", UriKind.Relative) };
        Resources.MergedDictionaries.Add(_theme);
        Title = extras is not null ? $"ZALDELIA CAD - Xem 3D {extras.Title}" : "ZALDELIA CAD - Xem 3D bề mặt";
        Width = 1100;
        Height = 720;
        FontFamily = new FontFamily("Segoe UI");
        Background = (Brush)_theme["Zaldelia.Bg"];
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ShowInTaskbar = false;

        // Drops negative or out-of-range indices and builds the rest in ascending order; each
        // Build runs once here, and AddSurface below reuses the result.
        Dictionary<int, BuiltSurface> built = shown.Where(i => i >= 0 && i < sources.Count).OrderBy(i => i)
            .ToDictionary(i => i, i => sources[i].Build());
        List<BuiltSurface> builtList = [.. built.Values];
        // Hole points count toward the bounds, so tubes that reach past the surfaces are still
        // centred and framed.
        List<(double X, double Y, double Z)> extraPts = extras?.Lines.SelectMany(l => l.Points).ToList() ?? [];
        List<double> xs = [.. builtList.SelectMany(s => new[] { s.Tin.MinX, s.Tin.MaxX }), .. extraPts.Select(p => p.X)];
        List<double> ys = [.. builtList.SelectMany(s => new[] { s.Tin.MinY, s.Tin.MaxY }), .. extraPts.Select(p => p.Y)];
        List<double> zs = [.. builtList.SelectMany(s => new[] { s.Tin.MinZ, s.Tin.MaxZ }), .. extraPts.Select(p => p.Z)];
        // Empty only when no valid shown index exists and no hole line has points; the constructor
        // stops before any viewport is created.
        if (xs.Count == 0)
        {
            throw new UserException("Không có gì để xem 3D.");
        }
        _zMin = zs.Min();
        // Keeps the span above zero for the colour ramp and legend. A single flat surface at 120
        // gives the range 120 to 120.001.
        _zMax = Math.Max(zs.Max(), _zMin + 0.001);
        // Dời XY của bề mặt lẫn lỗ khoan về gốc dựng; Z giữ nguyên.
        _cx = (xs.Min() + xs.Max()) / 2;
        _cy = (ys.Min() + ys.Max()) / 2;
        // The floor of 10 covers tiny or single-point scenes. One hole point alone gives _size 10,
        // so SetView places the camera 20 units away.
        _size = Math.Max(Math.Max(xs.Max() - xs.Min(), ys.Max() - ys.Min()), 10);
        _opacity = extras is null ? 1f : 0.35f;   // có lỗ khoan → bề mặt trong suốt để thấy lỗ khoan

        // Kiểu xem đã lưu lần trước.
        (Viewer3DMode mode, int color) style = Viewer3DStyle.Load();
        _mode = style.mode;
        _color = style.color;

        // The model and camera both use Z as up, so turntable rotation spins around the vertical
        // axis.
        _vp = new Viewport3DX
        {
            EffectsManager = new DefaultEffectsManager(),
            Camera = _camera,
            EnableSwapChainRendering = true,
            BackgroundColor = Color.FromRgb(43, 49, 59),
            ModelUpDirection = new Vector3D(0, 0, 1),
            CameraRotationMode = CameraRotationMode.Turntable,
            ShowViewCube = true,
            ShowCoordinateSystem = false,
            IsInertiaEnabled = true,
            CameraInertiaFactor = 0.6,
            // Tắt gesture mặc định — gán tay bên dưới.
            UseDefaultGestures = false,
            Cursor = Cursors.SizeAll
        };
        // Chuột trái xoay, chuột phải/giữa dời.
        _vp.InputBindings.Add(new MouseBinding(ViewportCommands.Rotate,
            new MouseGesture(MouseAction.LeftClick)));
        _vp.InputBindings.Add(new MouseBinding(ViewportCommands.Pan,
            new MouseGesture(MouseAction.RightClick)));
        _vp.InputBindings.Add(new MouseBinding(ViewportCommands.Pan,
            new MouseGesture(MouseAction.MiddleClick)));

        // Lights go in first. AddSurface later inserts surface models at index 0, ahead of the
        // lights, while hole groups are appended after them.
        _vp.Items.Add(_ambient);
        _vp.Items.Add(_key);
        _vp.Items.Add(_fill);
        _vp.Items.Add(_top);

        // Mỗi nguồn một layer; chỉ dựng ngay những bề mặt được chọn hiện.
        for (int n = 0; n < sources.Count; n++)
        {
            // Each layer owns a transform centred at (0, 0, _zMin), so z maps to _zMin + (z −
            // _zMin) × factor. With _zMin 100, z 130 and factor 2, the vertex is drawn at 160. The
            // Build delegate is kept so a hidden layer can be built on demand.
            _layers.Add(new Layer(
                sources[n].Name,
                sources[n].Build,
                new ScaleTransform3D(1, 1, _exaggeration, 0, 0, _zMin)));

            // Uses the snapshot built above instead of calling Build a second time.
            if (built.TryGetValue(n, out BuiltSurface? snap))
            {
                AddSurface(n, snap);
            }
        }

        if (extras is not null)
        {
            // Lỗ khoan: cùng phóng Z với surface (cùng _zMin). Nhóm theo Group để bật/tắt từng nhóm.
            foreach (IGrouping<string, Viewer3DLine> layer in extras.Lines.GroupBy(l => l.Group))
            {
                // A separate transform per group, with the same centre and factor as the surface
                // layers, so the slider moves tubes and surfaces together.
                ScaleTransform3D transform = new(1, 1, _exaggeration, 0, 0, _zMin);
                GroupModel3D group = new() { Transform = transform };
                foreach (Viewer3DLine hole in layer)
                {
                    // A line with fewer than two points cannot form a tube and is skipped,
                    // although its points still counted toward the bounds.
                    if (hole.Points.Count < 2)
                    {
                        continue;
                    }
                    MeshBuilder mb = new();
                    // Ống có nắp cả hai đầu.
                    mb.AddTube([.. hole.Points.Select(p => new System.Numerics.Vector3((float)(p.X - _cx), (float)(p.Y - _cy), (float)p.Z))],
                               (float)(2 * hole.Radius), 8, false, true, true);
                    MeshGeometry3D holeMesh = HelixToolkit.SharpDX.Converter.ToMeshGeometry3D(mb);
                    // Mỗi ống vẽ bằng màu riêng của nó.
                    MeshGeometryModel3D model = new()
                    {
                        Geometry = holeMesh,
                        Material = new PhongMaterial
                        {
                            DiffuseColor = new Color4(hole.R / 255f, hole.G / 255f, hole.B / 255f, 1f),
                            // Tự phát sáng một phần để ống vẫn thấy được trong vùng tối.
                            EmissiveColor = new Color4(hole.R / 255f * 0.45f, hole.G / 255f * 0.45f, hole.B / 255f * 0.45f, 1f),
                            SpecularColor = new Color4(0.2f, 0.2f, 0.2f, 1f),
                            SpecularShininess = 30f,
                        },
                        CullMode = CullMode.None,
                    };
                    group.Children.Add(model);
                    // Registers the tube under the hole name that Hover shows.
                    _names[model] = hole.Name;
                }
                // Added as one group, so the per-group checkbox hides or shows all of its tubes at
                // once.
                _vp.Items.Add(group);
                _extraLayers.Add((layer.Key, group, transform));
            }
        }

        // Placed after the bounds and _exaggeration are set, because SetView derives distance and
        // target from them.
        SetView(-135, 35);                                   // Tây nam
        if (_names.Count > 0)
        {
            // FormMouseMove reports pixel coordinates in the hosted control, and these are passed
            // directly to the hit test.
            _vp.FormMouseMove += (_, e) => Hover(new Point(e.X, e.Y));
        }

        Grid grid = new();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(250) });
        // SidePanel creates the buttons, swatches and legend fields that ApplyStyle updates.
        // ApplyStyle also assigns the first vertex colours and materials to the surfaces built
        // above; until it runs they have neither.
        UIElement panel = SidePanel();
        // Tô màu sau khi SidePanel() tạo xong các control.
        ApplyStyle();
        Grid.SetColumn(panel, 1);
        grid.Children.Add(_vp);
        grid.Children.Add(panel);
        Content = grid;

        // Clearing _open lets Open, CloseIfOpen and any queued render-failure callback treat this
        // window as gone; the viewport and its effects manager are disposed along with it.
        Closed += (_, _) =>
        {
            _open = null;
            object? effects = _vp.EffectsManager;
            _vp.Dispose();
            (effects as IDisposable)?.Dispose();
        };
        ZaldeliaPalette.ReturnFocusOnLeave(this);
    }

    /// <summary>
    /// Closes any earlier window first, so if construction throws, no viewer remains open. The
    /// render-failure hook is attached before the window is registered and shown modeless through
    /// AutoCAD.
    /// </summary>
    internal static Viewer3DDxWindow Open(IReadOnlyList<Viewer3DSource> sources, ISet<int> shown,
        Viewer3DExtras? extras, Action<Exception> onRenderFailed)
    {
        _open?.Close();
        Viewer3DDxWindow w = new(sources, shown, extras);
        // Lỗi khi vẽ DirectX: đóng cửa sổ này và chuyển sang cửa sổ WPF.
        w._vp.RenderExceptionOccurred += (_, e) =>
            UiGuard.Run("Xem 3D DirectX lỗi khi vẽ", () =>
            {
                // The close is queued with BeginInvoke, so it runs on a later dispatcher turn
                // instead of inside the render-exception event.
                Log.Error("Xem 3D DirectX lỗi khi vẽ — chuyển sang cửa sổ WPF", e.Exception);
                w.Dispatcher.BeginInvoke(new Action(() =>
                    UiGuard.Run("mở Xem 3D (WPF)", () =>
                    {
                        // After the first close, Closed sets _open to null, so a second queued
                        // failure also returns here and onRenderFailed runs at most once per
                        // window. A newer window in _open is left alone as well.
                        if (!ReferenceEquals(_open, w))
                        {
                            return;           // người dùng đã đóng trong lúc chờ
                        }
                        // Closing first clears _open before the callback opens its replacement
                        // viewer.
                        w.Close();
                        onRenderFailed(e.Exception);
                    })));
            });
        _open = w;
        Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModelessWindow(w);
        return w;
    }

    /// <summary>
    /// Returns true only when a window was open and has been closed.
    /// </summary>
    internal static bool CloseIfOpen()
    {
        if (_open is null)
        {
            return false;
        }
        _open.Close();
        return true;
    }

    internal static Viewer3DDxWindow? Current => _open;
    internal Viewer3DMode Mode => _mode;
    internal int ColorIndex => _color;
    internal Viewport3DX Viewport => _vp;
    /// <summary>
    /// Yields only built layers, in source order.
    /// </summary>
    internal IEnumerable<MeshGeometryModel3D> SurfaceModels =>
        _layers.Where(l => l.Model is not null).Select(l => l.Model!);
    internal UIElement? GradientLegend => _gradientLegend;
    /// <summary>Số layer đã dựng (Model != null).</summary>
    internal int BuiltCount => _layers.Count(l => l.Model is not null);
    internal IReadOnlyList<Border> SurfaceSwatches => _surfaceSwatches;

    /// <summary>
    /// Converts a built TIN into a GPU mesh: it decimates above GpuMax, flattens the indices,
    /// shifts the vertices, turns every face upward, accumulates normals, caches heights and cavity
    /// for ApplyStyle, and inserts the model at the front of the viewport. It sets no material, so
    /// ApplyStyle must run afterwards.
    /// </summary>
    private void AddSurface(int index, BuiltSurface s)
    {
        Layer l = _layers[index];
        TinModel sample = s.Tin;
        double[] srcX = sample.X, srcY = sample.Y, srcZ = sample.Z;
        int[] srcTriangles;
        // With GpuMax at 1,000,000, a TIN of 1,200,000 triangles goes through
        // MeshDecimator.Cluster, while one of exactly 1,000,000 is copied as is.
        if (sample.TriangleCount > GpuMax)
        {
            // Quá ngưỡng → gom đỉnh xuống trước khi đưa lên GPU.
            CoarseMesh coarse = MeshDecimator.Cluster(sample, GpuMax);
            srcX = coarse.X;
            srcY = coarse.Y;
            srcZ = coarse.Z;
            srcTriangles = coarse.Triangles;
        }
        else
        {
            // Flattens triangle t into slots 3t, 3t+1 and 3t+2.
            srcTriangles = new int[sample.TriangleCount * 3];
            for (int t = 0; t < sample.TriangleCount; t++)
            {
                (int a, int b, int c) = sample.Triangle(t);
                srcTriangles[3 * t] = a;
                srcTriangles[3 * t + 1] = b;
                srcTriangles[3 * t + 2] = c;
            }
        }

        // The TIN's X and Y are added to its offset, and the scene centre is subtracted, which
        // keeps float coordinates small. With OffsetX 500000 and _cx 500200, dx is −200, so a
        // local x of 150 becomes −50.
        double dx = sample.OffsetX - _cx;
        double dy = sample.OffsetY - _cy;
        // Raises surface n by 0.15 × n (surface 2 by 0.3), so surfaces with identical heights do
        // not sit in the same plane. The raise is not stored in l.Z, so colouring uses the
        // unraised heights.
        double offset = 0.15 * index;
        int n = srcX.Length;
        Vector3Collection verts = new(n);
        for (int i = 0; i < n; i++)
        {
            verts.Add(new System.Numerics.Vector3(
                (float)(srcX[i] + dx),
                (float)(srcY[i] + dy),
                (float)(srcZ[i] + offset)));
        }

        // Tam giác quay mặt lên trên; pháp tuyến đỉnh = tổng pháp tuyến các tam giác kề.
        System.Numerics.Vector3[] normals = new System.Numerics.Vector3[n];
        IntCollection triIdx = new(srcTriangles.Length);
        // The t + 2 bound ignores a trailing partial triplet.
        for (int t = 0; t + 2 < srcTriangles.Length; t += 3)
        {
            int ia = srcTriangles[t], ib = srcTriangles[t + 1], ic = srcTriangles[t + 2];
            System.Numerics.Vector3 fn = System.Numerics.Vector3.Cross(
                verts[ib] - verts[ia], verts[ic] - verts[ia]);
            // A negative Z in the edge cross product means the triangle runs clockwise when seen
            // from above. Swapping b and c reverses it and flips the normal. A face with Z exactly
            // 0 (vertical) is kept as given.
            if (fn.Z < 0)
            {
                (ic, ib) = (ib, ic);
                fn = -fn;
            }
            triIdx.Add(ia);
            triIdx.Add(ib);
            triIdx.Add(ic);
            // Normals are added before normalising. The cross product's length is twice the
            // triangle's area, so larger faces weigh more in the vertex normal.
            normals[ia] += fn;
            normals[ib] += fn;
            normals[ic] += fn;
        }

        Vector3Collection normalCol = new(n);
        foreach (System.Numerics.Vector3 fn in normals)
        {
            // A vertex used by no triangle, or whose sums cancel out, gets straight up as its
            // normal.
            normalCol.Add(fn.LengthSquared() > 0 ? System.Numerics.Vector3.Normalize(fn) : System.Numerics.Vector3.UnitZ);
        }

        MeshGeometry3D mesh = new()
        {
            Positions = verts,
            TriangleIndices = triIdx,
            Normals = normalCol
        };
        l.Mesh = mesh;
        // Cavity values and float heights are indexed like the vertices, so ApplyStyle can
        // recolour without the TIN.
        l.Cavity = Viewer3DStyle.Cavity(srcZ, srcTriangles);
        l.Z = [.. srcZ.Select(v => (float)v)];
        // Shares l.Scale, so the slider changes this model without rebuilding it.
        l.Model = new MeshGeometryModel3D
        {
            Geometry = mesh,
            Transform = l.Scale,
            CullMode = CullMode.None
        };
        // Marks the model transparent whenever the vertex alpha is below 1.
        l.Model.IsTransparent = _opacity < 1f;      // có lỗ khoan: bề mặt trong suốt
        // Index 0 puts the surface ahead of the lights and the hole groups in Items.
        _vp.Items.Insert(0, l.Model);
    }

    /// <summary>
    /// Immutable name, builder and transform, plus mutable mesh state that stays empty until
    /// AddSurface fills it.
    /// </summary>
    private sealed record Layer(string Name, Func<BuiltSurface> Build, ScaleTransform3D Scale)
    {
        public MeshGeometryModel3D? Model { get; set; }
        public MeshGeometry3D? Mesh { get; set; }
        public double[] Cavity { get; set; } = [];
        public float[] Z { get; set; } = [];
    }

    /// <summary>Hiện bề mặt; lần đầu thì dựng mesh rồi tô màu.</summary>
    internal void ShowLayer(int index)
    {
        // An already built layer is only made visible again. Otherwise the layer is built, and
        // ApplyStyle then recolours every layer. The wait cursor is restored even if Build throws,
        // in which case Model stays null and the next check retries.
        Layer l = _layers[index];
        if (l.Model is not null)
        {
            l.Model.Visibility = Visibility.Visible;
            return;
        }

        Cursor before = Cursor;
        Cursor = Cursors.Wait;
        try
        {
            AddSurface(index, l.Build());
            ApplyStyle();
        }
        finally
        {
            Cursor = before;
        }
    }

    /// <summary>
    /// Builds the right-hand column top to bottom: style, hole groups and legend, surfaces,
    /// exaggeration, views, then the elevation legend. It also fills the fields that ApplyStyle
    /// later toggles.
    /// </summary>
    private UIElement SidePanel()
    {
        StackPanel panel = new() { Margin = new Thickness(14) };
        panel.Children.Add(new TextBlock
        {
            Text = "XEM 3D",
            Foreground = (Brush)_theme["Zaldelia.Text"],
            FontSize = 16,
            FontWeight = FontWeights.SemiBold
        });
        panel.Children.Add(Hint("Chuột trái: xoay · chuột phải: dời · lăn chuột: phóng to / thu nhỏ · bấm khối góc phải để nhìn thẳng"));

        // Kiểu xem lên đầu, trước danh sách bề mặt.
        if (_layers.Count > 0)
        {
            // With no layers there is nothing to recolour, so the style buttons are omitted.
            panel.Children.Add(StylePanel());
        }

        if (_extras is not null)
        {
            panel.Children.Add(Section(_extras.Title.ToUpperInvariant()));

            // Bật/tắt từng nhóm.
            foreach ((string Name, GroupModel3D Model, ScaleTransform3D _) in _extraLayers)
            {
                // Starts checked, because every hole group was added to the viewport visible.
                CheckBox box = new() { Content = Name, IsChecked = true };
                box.Checked += (_, _) => Model.Visibility = Visibility.Visible;
                box.Unchecked += (_, _) => Model.Visibility = Visibility.Collapsed;
                panel.Children.Add(box);
            }

            // Legend rows come from extras independently of the groups; they are not linked to any
            // checkbox.
            foreach ((string Name, byte R, byte G, byte B) in _extras.Legend)
            {
                StackPanel row = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 3, 0, 0) };
                row.Children.Add(new Border
                {
                    Width = 14, Height = 14, CornerRadius = new CornerRadius(2),
                    Background = new SolidColorBrush(Color.FromRgb(R, G, B)),
                    Margin = new Thickness(0, 0, 6, 0)
                });
                row.Children.Add(new TextBlock
                {
                    Text = Name,
                    Foreground = (Brush)_theme["Zaldelia.Text"],
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 175,
                });
                panel.Children.Add(row);
            }

            // The hover line appears only when extras exist; Hover updates it on mouse move.
            _hover.Foreground = (Brush)_theme["Zaldelia.Text"];
            _hover.Text = "Rê chuột lên lỗ khoan / đường để xem tên.";
            panel.Children.Add(_hover);
        }

        if (_layers.Count > 0)
        {
            panel.Children.Add(Section("BỀ MẶT"));
        }

        for (int i = 0; i < _layers.Count; i++)
        {
            Layer layer = _layers[i];
            // A per-iteration copy, so each handler shows its own layer.
            int capture = i;
            CheckBox box = new()
            {
                Content = layer.Name,
                IsChecked = layer.Model is not null,
                VerticalAlignment = VerticalAlignment.Center
            };
            box.Checked += (_, _) => UiGuard.Run("Hiện bề mặt " + layer.Name, () => ShowLayer(capture));
            // Unchecking only hides the model; the mesh stays built, so checking again is
            // immediate.
            box.Unchecked += (_, _) =>
            {
                if (layer.Model is not null)
                {
                    layer.Model.Visibility = Visibility.Collapsed;
                }
            };
            Border swatch = new()
            {
                Width = 12, Height = 12, CornerRadius = new CornerRadius(2),
                Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center
            };
            _surfaceSwatches.Add(swatch);

            StackPanel block = new() { Orientation = Orientation.Horizontal };
            block.Children.Add(swatch);
            block.Children.Add(box);
            panel.Children.Add(block);
        }

        panel.Children.Add(Section("PHÓNG ĐẠI CHIỀU CAO"));
        TextBlock label = new() { Text = $"× {_exaggeration:0.0}", Foreground = (Brush)_theme["Zaldelia.Text"] };
        Slider slider = new() { Minimum = 1, Maximum = 5, Value = _exaggeration, TickFrequency = 0.5, IsSnapToTickEnabled = true };
        // Unbuilt layers are updated too, so a layer built later starts at the current factor. The
        // camera is not moved; the next preset view uses the new factor for its target.
        slider.ValueChanged += (_, e) =>
        {
            _exaggeration = e.NewValue;
            label.Text = $"× {_exaggeration:0.0}";
            foreach (Layer layer in _layers)
            {
                layer.Scale.ScaleZ = _exaggeration;
            }
            foreach ((string _, GroupModel3D _, ScaleTransform3D s) in _extraLayers)
            {
                s.ScaleZ = _exaggeration;             // lỗ khoan đổi phóng theo surface (cùng tâm _zMin)
            }
        };
        panel.Children.Add(label);
        panel.Children.Add(slider);

        panel.Children.Add(Section("GÓC NHÌN"));
        WrapPanel views = new();
        // Each preset passes yaw and pitch in degrees to SetView; pitch 89 gives a top view and
        // pitch 3 an almost horizontal one.
        views.Children.Add(ViewButton("Tây nam", -135, 35));
        views.Children.Add(ViewButton("Đông bắc", 45, 35));
        views.Children.Add(ViewButton("Từ trên", -90, 89));
        views.Children.Add(ViewButton("Mặt cắt N-S", 0, 3));
        panel.Children.Add(views);

        // Thang cao độ (chỉ hiện ở kiểu Tô màu); dải cao độ dạng chữ ở kiểu Solid.
        _gradientSection = Section("CAO ĐỘ");
        _gradientLegend = Legend();
        _solidRange = Hint($"Cao độ: {_zMin:0.#} – {_zMax:0.#} m");
        _solidRange.Margin = new Thickness(0, 14, 0, 0);
        panel.Children.Add(_gradientSection);
        panel.Children.Add(_gradientLegend);
        panel.Children.Add(_solidRange);

        return new Border
        {
            Background = (Brush)_theme["Zaldelia.Surface"],
            Child = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }
        };
    }

    /// <summary>
    /// Creates the mode buttons and palette swatches whose look ApplyStyle keeps in sync with _mode
    /// and _color.
    /// </summary>
    private UIElement StylePanel()
    {
        StackPanel panel = new();
        panel.Children.Add(Section("KIỂU XEM"));

        UniformGrid modeRow = new() { Columns = 2 };
        _solidButton = new Button { Content = "Solid", ToolTip = "Một màu có đổ bóng — mép tầng sáng, chân tầng tối, nhìn rõ khối moong" };
        _gradientButton = new Button { Content = "Tô màu", ToolTip = "Tô màu theo cao độ (xanh lam thấp → đỏ cao)" };
        // The mode buttons keep the current colour, while a swatch click always switches to Solid
        // with that colour.
        _solidButton.Click += (_, _) => SetStyle(Viewer3DMode.Solid, _color);
        _gradientButton.Click += (_, _) => SetStyle(Viewer3DMode.ToMau, _color);
        modeRow.Children.Add(_solidButton);
        modeRow.Children.Add(_gradientButton);
        panel.Children.Add(modeRow);

        StackPanel colorRow = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        for (int i = 0; i < Viewer3DStyle.Colors.Count; i++)
        {
            SolidColor c = Viewer3DStyle.Colors[i];
            int index = i;                           // bấm màu ⇒ chuyển sang Solid
            Border swatch = new()
            {
                Width = 34, Height = 24,
                CornerRadius = new CornerRadius(3),
                Margin = new Thickness(0, 0, 8, 0),
                BorderThickness = new Thickness(2),
                Background = new SolidColorBrush(Color.FromRgb(c.R, c.G, c.B)),
                Cursor = Cursors.Hand,
                ToolTip = c.Name
            };
            swatch.MouseLeftButtonUp += (_, _) => SetStyle(Viewer3DMode.Solid, index);
            _colorButtons.Add(swatch);
            colorRow.Children.Add(swatch);
        }
        panel.Children.Add(colorRow);
        return panel;
    }

    /// <summary>Đổi kiểu + nhớ cho lần sau.</summary>
    internal void SetStyle(Viewer3DMode mode, int color)
    {
        // Stores the clamped colour, recolours, and only then saves, so the saved values are the
        // ones actually applied.
        UiGuard.Run("Đổi kiểu xem 3D", () =>
        {
            _mode = mode;
            _color = Viewer3DStyle.Clamp(color);
            ApplyStyle();
            Viewer3DStyle.Save(_mode, _color);
        });
    }

    private void ApplyStyle()
    {
        // Recomputes vertex colours and materials for every built layer, then sets the lights,
        // button styles, swatches and legend visibility for the current mode. It is safe to call
        // before the side panel exists, because each control is null-checked.
        bool solid = _mode == Viewer3DMode.Solid;
        Viewer3DWindow.SolidLook look = Viewer3DWindow.Look;
        // Normalises heights for the ramp: with _zMin 100 and _zMax 150, a vertex at 115 maps to
        // 0.3.
        double zSpan = Math.Max(_zMax - _zMin, 1e-6);

        for (int i = 0; i < _layers.Count; i++)
        {
            Layer l = _layers[i];
            if (l.Model is null || l.Mesh is null)
            {
                continue;
            }

            // The palette entry comes from the selected colour and the layer index, so each
            // surface gets its own colour.
            SolidColor c = Viewer3DStyle.Colors[Viewer3DStyle.ColorFor(_color, i)];
            Color4Collection colors = new(l.Z.Length);
            // One colour per vertex; l.Z and l.Cavity both have the vertex count as their length.
            for (int p = 0; p < l.Z.Length; p++)
            {
                byte r, g, b;
                if (solid)
                {
                    // Một màu, đậm nhạt theo độ hốc (Cavity).
                    Color shaded = Viewer3DWindow.RampColor(c, l.Cavity[p], look);
                    r = shaded.R;
                    g = shaded.G;
                    b = shaded.B;
                }
                else
                {
                    // Tô theo cao độ.
                    (r, g, b) = ColorRamp.At((l.Z[p] - _zMin) / zSpan);
                }
                // Alpha is _opacity, so surfaces turn see-through when holes are shown.
                colors.Add(new Color4(r / 255f, g / 255f, b / 255f, _opacity));
            }

            l.Mesh.Colors = colors;
            // A new material on every call; with a white diffuse and a blending factor of 1, the
            // vertex colours decide the hue.
            l.Model.Material = new PhongMaterial
            {
                // Diffuse 'trắng' – màu thật nằm trên từng đỉnh
                DiffuseColor = new Color4(1f, 1f, 1f, _opacity),
                VertexColorBlendingFactor = 1,
                AmbientColor = new Color4(0.1f, 0.1f, 0.11f, 1),
                SpecularColor = solid
                    ? new Color4(0.28f, 0.27f, 0.25f, 1)  // viền sáng nhẹ
                    : new Color4(0.05f, 0.05f, 0.05f, 1), // Tô màu: gần như không bóng
                SpecularShininess = solid ? 24 : 10
            };
        }

        // Ambient and top light stay the same in both modes, while key and fill follow the current
        // look.
        _ambient.Color = Color.FromRgb(48, 48, 48);
        _key.Color = solid
            ? Color.FromRgb(look.Key, (byte)(look.Key * 0.97), (byte)(look.Key * 0.9))  // nắng ấm
            : Color.FromRgb(208, 208, 208);
        // Elevation mode uses a fixed key light from above and to one side.
        _key.Direction = solid ? look.KeyDirection : new Vector3D(-1.0, -0.6, -1.5);
        _fill.Color = Color.FromRgb((byte)(look.Fill * 0.8), (byte)(look.Fill * 0.9), look.Fill); // ánh lạnh
        _fill.Direction = new Vector3D(-1.0, 1.0, -0.8);

        _top.Color = Color.FromRgb(56, 56, 56);
        _top.Direction = new Vector3D(0, 0, -1);
        if (_solidButton is not null && _gradientButton is not null)
        {
            _solidButton.Style = (Style)_theme[solid ? "Zaldelia.Primary" : "Zaldelia.Button"];
            _gradientButton.Style = (Style)_theme[solid ? "Zaldelia.Button" : "Zaldelia.Primary"];
        }

        // Only the chosen swatch is outlined, and only in Solid mode; in elevation mode every
        // swatch is dimmed to 45%.
        for (int i = 0; i < _colorButtons.Count; i++)
        {
            _colorButtons[i].BorderBrush = solid && i == _color ? Brushes.White : Brushes.Transparent;
            _colorButtons[i].Opacity = solid ? 1 : 0.45;
        }

        // Mỗi bề mặt một màu riêng.
        for (int i = 0; i < _surfaceSwatches.Count; i++)
        {
            // Uses the same palette pick as the mesh colours, so each swatch matches its surface;
            // swatches are hidden in elevation mode.
            SolidColor c = Viewer3DStyle.Colors[Viewer3DStyle.ColorFor(_color, i)];
            _surfaceSwatches[i].Background = new SolidColorBrush(Color.FromRgb(c.R, c.G, c.B));
            _surfaceSwatches[i].Visibility = solid ? Visibility.Visible : Visibility.Collapsed;
        }

        // The elevation section and legend show only in elevation mode; the range text shows only
        // in Solid mode.
        Visibility gradientOnly = solid ? Visibility.Collapsed : Visibility.Visible;
        if (_gradientSection is not null)
        {
            _gradientSection.Visibility = gradientOnly;
        }

        if (_gradientLegend is not null)
        {
            _gradientLegend.Visibility = gradientOnly;
        }

        if (_solidRange is not null)
        {
            _solidRange.Visibility = solid ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Places the camera on a sphere of radius 2 × _size around a target at the middle of the
    /// scaled height. With _zMin 100, _zMax 150 and factor 2, the target z is 150. Yaw −135 and
    /// pitch 35 give a direction of about (−0.58, −0.58, 0.57), which is south-west and above.
    /// </summary>
    private void SetView(double yawDeg, double pitchDeg)
    {
        double yaw = yawDeg * Math.PI / 180, pitch = pitchDeg * Math.PI / 180;
        double distance = _size * 2;
        Point3D target = new(0, 0, _zMin + (_zMax - _zMin) * _exaggeration / 2);
        Vector3D dir = new(Math.Cos(pitch) * Math.Cos(yaw), Math.Cos(pitch) * Math.Sin(yaw), Math.Sin(pitch));

        _camera.Position = target + dir * distance;
        _camera.LookDirection = target - _camera.Position;
        // Above 88°, the view direction is almost parallel to Z, so +Y becomes the up vector.
        _camera.UpDirection = pitchDeg > 88 ? new Vector3D(0, 1, 0) : new Vector3D(0, 0, 1);
        // With _size 1000, distance 2000 gives a near plane of 2 and a far plane of 100000; the
        // near plane never goes below 0.1.
        _camera.NearPlaneDistance = Math.Max(distance / 1000, 0.1);
        _camera.FarPlaneDistance = distance * 50;
    }

    private Button ViewButton(string text, double yaw, double pitch)
    {
        Button button = new() { Content = text, Style = (Style)_theme["Zaldelia.Button"] };
        // Clicking re-aims the camera at the current exaggeration; any rotation made so far is
        // replaced.
        button.Click += (_, _) => SetView(yaw, pitch);
        return button;
    }

    private void Hover(Point at)
    {
        // The first hit that is a named tube sets the text. If no named tube is under the cursor,
        // the last name stays.
        foreach (HelixToolkit.SharpDX.HitTestResult hit in _vp.FindHits(at))
        {
            if (hit.ModelHit is not null && _names.TryGetValue(hit.ModelHit, out string? name))
            {
                _hover.Text = name;
                return;
            }
        }
    }

    /// <summary>Thang màu theo cao độ: xanh lam thấp → đỏ cao.</summary>
    private UIElement Legend()
    {
        // Eleven stops, with ramp value t placed at offset 1 − t, so high values sit at the top of
        // the bar; t 0 lands at offset 1, the bottom.
        GradientStopCollection stops = [];
        for (int i = 0; i <= 10; i++)
        {
            (byte r, byte g, byte b) = ColorRamp.At(i / 10.0);
            stops.Add(new GradientStop(Color.FromRgb(r, g, b), 1 - i / 10.0));
        }

        Border bar = new()
        {
            Width = 22,
            Height = 160,
            CornerRadius = new CornerRadius(3),
            Background = new LinearGradientBrush(stops, new Point(0, 0), new Point(0, 1))
        };

        DockPanel labels = new() { Height = 160, Margin = new Thickness(8, 0, 0, 0) };
        // The labels show _zMax at the top and _zMin at the bottom, matching the ends of the bar.
        TextBlock top = new() { Text = $"{_zMax:0.#} m", Foreground = (Brush)_theme["Zaldelia.Text"] };
        TextBlock bottom = new()
        {
            Text = $"{_zMin:0.#} m",
            Foreground = (Brush)_theme["Zaldelia.Text"],
            VerticalAlignment = VerticalAlignment.Bottom
        };
        DockPanel.SetDock(top, Dock.Top);
        labels.Children.Add(top);
        labels.Children.Add(bottom);

        return new StackPanel { Orientation = Orientation.Horizontal, Children = { bar, labels } };
    }

    /// <summary>
    /// Small heading in the sub-text colour that starts each side-panel block.
    /// </summary>
    private TextBlock Section(string text) => new()
    {
        Text = text,
        Foreground = (Brush)_theme["Zaldelia.SubText"],
        FontSize = 11,
        FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(0, 14, 0, 4)
    };

    /// <summary>
    /// Wrapped note text in the sub-text colour, also used for the elevation range line.
    /// </summary>
    private TextBlock Hint(string text) => new()
    {
        Text = text,
        Foreground = (Brush)_theme["Zaldelia.SubText"],
        FontSize = 11.5,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 4, 0, 0)
    };
}
