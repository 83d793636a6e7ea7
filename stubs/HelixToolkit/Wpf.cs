// Stand-in for HelixToolkit.Wpf.SharpDX: the DirectX viewport and the scene it holds (camera,
// lights, models, materials, geometry). No DirectX renderer stands behind it: nothing is drawn, and
// the models only hold what the windows set on them. Under .NET Framework (the AutoCAD add-in)
// making the viewport throws NotSupportedException, which the add-in's 3D viewer catches to use its
// WPF view.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using HelixToolkit.Geometry;
using HelixToolkit.Maths;
using HelixToolkit.SharpDX;
using HitTestResult = HelixToolkit.SharpDX.HitTestResult;
using HelixToolkit.Wpf.SharpDX.Controls.WinformHostExtend;

namespace HelixToolkit.Wpf.SharpDX
{
    public abstract class Element3D : FrameworkElement
    {
        public Transform3D Transform { get; set; }
        public bool IsRendering { get; set; } = true;
    }

    public class ObservableElement3DCollection : ObservableCollection<Element3D> { }

    /// <summary>A group of scene elements: its own children and, when set, the elements of ItemsSource.</summary>
    [ContentProperty(nameof(Children))]
    public class GroupModel3D : Element3D
    {
        public ObservableElement3DCollection Children { get; } = new ObservableElement3DCollection();
        public IList<Element3D> ItemsSource { get; set; }
    }

    /// <summary>Elements taken from ItemsSource, such as a network's pipes.</summary>
    public class ItemsModel3D : Element3D
    {
        public System.Collections.IEnumerable ItemsSource { get; set; }
    }

    /// <summary>A group that holds scene nodes, such as the root of an imported scene.</summary>
    public class SceneNodeGroupModel3D : Element3D
    {
        private readonly List<SceneNode> nodes = new List<SceneNode>();

        public void AddNode(SceneNode node) => nodes.Add(node);
    }

    /// <summary>The points of a geometry and the indices that join them (triangles or line segments).</summary>
    public abstract class Geometry3D
    {
        public Vector3Collection Positions { get; set; }
        public IntCollection Indices { get; set; }

        /// <summary>The sphere around the points, centred on their bounding box.</summary>
        public BoundingSphere BoundingSphere =>
            Positions == null || Positions.Count == 0 ? new BoundingSphere()
            : new BoundingSphere { Center = (Positions.Aggregate(System.Numerics.Vector3.Min) + Positions.Aggregate(System.Numerics.Vector3.Max)) / 2 };
    }

    public class MeshGeometry3D : Geometry3D
    {
        public IntCollection TriangleIndices { get => Indices; set => Indices = value; }
        public Vector3Collection Normals { get; set; }
        public Color4Collection Colors { get; set; }
    }

    public class LineGeometry3D : Geometry3D { }

    public class TextInfo
    {
        public string Text { get; set; }
        public System.Numerics.Vector3 Origin { get; set; }
    }

    public class TextInfoExt : TextInfo
    {
        public float Size { get; set; } = 12;
        public FontFamily FontFamily { get; set; }
        public FontWeight FontWeight { get; set; } = FontWeights.Normal;
        public FontStyle FontStyle { get; set; } = FontStyles.Normal;
    }

    /// <summary>Labels that face the camera, drawn into one image. Without a renderer no image is made.</summary>
    public class BillboardImage3D : Geometry3D { }

    public class BillboardSingleText3D : Geometry3D
    {
        public TextInfo TextInfo { get; set; }
        public float FontSize { get; set; }
        public FontFamily FontFamily { get; set; }
        public FontWeight FontWeight { get; set; }
        public FontStyle FontStyle { get; set; }
        public Color4 FontColor { get; set; }
    }

    public static class BitmapExtensions
    {
        public static BillboardImage3D ToBillboardImage3D(this IEnumerable<TextInfoExt> texts, DefaultEffectsManager effectsManager, int width, int height, bool predefinedSize = false) =>
            new BillboardImage3D();
    }

    public abstract class Material { }

    public class PhongMaterial : Material
    {
        public Color4 DiffuseColor { get; set; }
        public Color4 AmbientColor { get; set; }
        public Color4 EmissiveColor { get; set; }
        public Color4 SpecularColor { get; set; }
        public float SpecularShininess { get; set; }
        public float VertexColorBlendingFactor { get; set; }
    }

    public class DiffuseMaterial : Material
    {
        public Color4 DiffuseColor { get; set; }
    }

    /// <summary>Named plain colours as diffuse materials.</summary>
    public static class DiffuseMaterials
    {
        public static DiffuseMaterial Black => Of(0, 0, 0);
        public static DiffuseMaterial Blue => Of(0, 0, 1);
        public static DiffuseMaterial Gray => Of(0.5f, 0.5f, 0.5f);
        public static DiffuseMaterial Green => Of(0, 0.5f, 0);
        public static DiffuseMaterial Red => Of(1, 0, 0);
        public static DiffuseMaterial Yellow => Of(1, 1, 0);
        public static DiffuseMaterial BlackPlastic => Of(0.01f, 0.01f, 0.01f);
        public static DiffuseMaterial PolishedSilver => Of(0.75f, 0.75f, 0.75f);

        private static DiffuseMaterial Of(float r, float g, float b) => new DiffuseMaterial { DiffuseColor = new Color4(r, g, b, 1) };
    }

    /// <summary>Named plain colours as phong materials.</summary>
    public static class PhongMaterials
    {
        public static PhongMaterial Blue => Of(0, 0, 1);
        public static PhongMaterial Red => Of(1, 0, 0);

        private static PhongMaterial Of(float r, float g, float b) => new PhongMaterial { DiffuseColor = new Color4(r, g, b, 1), AmbientColor = new Color4(r, g, b, 1) };
    }

    public abstract class GeometryModel3D : Element3D
    {
        public Geometry3D Geometry { get; set; }
        public string PostEffects { get; set; } = "";
    }

    public class MeshGeometryModel3D : GeometryModel3D
    {
        public Material Material { get; set; }
        public global::SharpDX.Direct3D11.CullMode CullMode { get; set; }
        public bool IsTransparent { get; set; }
    }

    public class LineGeometryModel3D : GeometryModel3D
    {
        public Color Color { get; set; }
        public double Thickness { get; set; } = 1;
    }

    public class BillboardTextModel3D : GeometryModel3D { }

    /// <summary>The post effect that draws a border around the meshes whose PostEffects name it.</summary>
    public class PostEffectMeshBorderHighlight : Element3D
    {
        public string EffectName { get; set; } = "borderHighlight";
    }

    public abstract class Light3D : Element3D
    {
        public Color Color { get; set; } = Colors.Gray;
    }

    public class AmbientLight3D : Light3D { }

    public class DirectionalLight3D : Light3D
    {
        public Vector3D Direction { get; set; }
    }

    public class SpotLight3D : Light3D
    {
        public Point3D Position { get; set; }
        public Vector3D Direction { get; set; }
        public double InnerAngle { get; set; }
        public double OuterAngle { get; set; }
        public double Range { get; set; }
    }

    /// <summary>A camera: where it stands, where it looks and which way is up.</summary>
    public abstract class Camera : DependencyObject
    {
        public static readonly DependencyProperty PositionProperty =
            DependencyProperty.Register(nameof(Position), typeof(Point3D), typeof(Camera), new PropertyMetadata(new Point3D(0, 0, 5)));
        public static readonly DependencyProperty LookDirectionProperty =
            DependencyProperty.Register(nameof(LookDirection), typeof(Vector3D), typeof(Camera), new PropertyMetadata(new Vector3D(0, 0, -5)));
        public static readonly DependencyProperty UpDirectionProperty =
            DependencyProperty.Register(nameof(UpDirection), typeof(Vector3D), typeof(Camera), new PropertyMetadata(new Vector3D(0, 1, 0)));

        public Point3D Position { get => (Point3D)GetValue(PositionProperty); set => SetValue(PositionProperty, value); }
        public Vector3D LookDirection { get => (Vector3D)GetValue(LookDirectionProperty); set => SetValue(LookDirectionProperty, value); }
        public Vector3D UpDirection { get => (Vector3D)GetValue(UpDirectionProperty); set => SetValue(UpDirectionProperty, value); }

        /// <summary>Points the camera at the target along the new look direction, from the target less that direction. Nothing is animated.</summary>
        public void LookAt(Point3D target, Vector3D newLookDirection, Vector3D newUpDirection, double animationTime)
        {
            LookDirection = newLookDirection;
            UpDirection = newUpDirection;
            Position = target - newLookDirection;
        }
    }

    public abstract class ProjectionCamera : Camera
    {
        public double NearPlaneDistance { get; set; } = 0.001;
        public double FarPlaneDistance { get; set; } = 1e6;
    }

    public class PerspectiveCamera : ProjectionCamera
    {
        public double FieldOfView { get; set; } = 45;
    }

    public class OrthographicCamera : ProjectionCamera
    {
        public double Width { get; set; } = 10;
    }

    public static class ViewportCommands
    {
        public static readonly RoutedCommand Rotate = new RoutedCommand("Rotate", typeof(Viewport3DX));
        public static readonly RoutedCommand Pan = new RoutedCommand("Pan", typeof(Viewport3DX));
    }

    public class RelayExceptionEventArgs : EventArgs
    {
        public RelayExceptionEventArgs(Exception exception) { Exception = exception; }

        public Exception Exception { get; }
    }

    /// <summary>A mouse press over the viewport, with the model under it.</summary>
    public class MouseDown3DEventArgs : RoutedEventArgs
    {
        public HitTestResult HitTestResult { get; set; }
        public MouseEventArgs OriginalInputEventArgs { get; set; }
    }

    [ContentProperty(nameof(Items))]
    public class Viewport3DX : Control, IDisposable
    {
        public static readonly DependencyProperty CameraProperty =
            DependencyProperty.Register(nameof(Camera), typeof(Camera), typeof(Viewport3DX));
        public static readonly DependencyProperty EffectsManagerProperty =
            DependencyProperty.Register(nameof(EffectsManager), typeof(DefaultEffectsManager), typeof(Viewport3DX));
        public static readonly RoutedEvent MouseDown3DEvent =
            EventManager.RegisterRoutedEvent(nameof(MouseDown3D), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(Viewport3DX));

#if NETFRAMEWORK
        public Viewport3DX() =>
            throw new NotSupportedException("HelixToolkit (DirectX 3D) is not available here: no DirectX viewport can be made.");
#endif

        public DefaultEffectsManager EffectsManager { get => (DefaultEffectsManager)GetValue(EffectsManagerProperty); set => SetValue(EffectsManagerProperty, value); }
        public Camera Camera { get => (Camera)GetValue(CameraProperty); set => SetValue(CameraProperty, value); }
        public bool EnableSwapChainRendering { get; set; }
        public Color BackgroundColor { get; set; }
        public Vector3D ModelUpDirection { get; set; }
        public CameraRotationMode CameraRotationMode { get; set; }
        public bool ShowViewCube { get; set; }
        public bool ShowCoordinateSystem { get; set; }
        public bool IsInertiaEnabled { get; set; }
        public double CameraInertiaFactor { get; set; }
        public bool UseDefaultGestures { get; set; }
        public ObservableElement3DCollection Items { get; } = new ObservableElement3DCollection();

        public event RoutedEventHandler MouseDown3D
        {
            add => AddHandler(MouseDown3DEvent, value);
            remove => RemoveHandler(MouseDown3DEvent, value);
        }

        public event EventHandler<FormMouseEventArgs> FormMouseMove;
        public event EventHandler<RelayExceptionEventArgs> RenderExceptionOccurred;

        public IList<HitTestResult> FindHits(Point position) => new List<HitTestResult>();

        /// <summary>Turns the camera to the target, keeping its look direction.</summary>
        public void LookAt(Point3D target, double animationTime) =>
            Camera?.LookAt(target, Camera.LookDirection, Camera.UpDirection, animationTime);

        /// <summary>Moves the camera back along its look direction until the box fills the view.</summary>
        public void ZoomExtents(Rect3D bounds, double animationTime)
        {
            if (Camera == null || bounds.IsEmpty) return;
            var center = new Point3D(bounds.X + bounds.SizeX / 2, bounds.Y + bounds.SizeY / 2, bounds.Z + bounds.SizeZ / 2);
            double diameter = new Vector3D(bounds.SizeX, bounds.SizeY, bounds.SizeZ).Length;
            var look = Camera.LookDirection;
            look.Normalize();
            if (Camera is OrthographicCamera orthographic) orthographic.Width = diameter;
            double distance = Camera is PerspectiveCamera perspective ? diameter / 2 / Math.Tan(perspective.FieldOfView * Math.PI / 360) : diameter;
            Camera.LookAt(center, look * distance, Camera.UpDirection, animationTime);
        }

        /// <summary>Zooms to the box around the points of every model in the scene.</summary>
        public void ZoomExtents(double animationTime)
        {
            var points = Models(Items).SelectMany(m => m.Geometry?.Positions ?? new Vector3Collection()).ToList();
            if (points.Count == 0) return;
            var min = points.Aggregate(System.Numerics.Vector3.Min);
            var max = points.Aggregate(System.Numerics.Vector3.Max);
            ZoomExtents(new Rect3D(min.X, min.Y, min.Z, max.X - min.X, max.Y - min.Y, max.Z - min.Z), animationTime);
        }

        private static IEnumerable<GeometryModel3D> Models(IEnumerable<Element3D> elements) =>
            elements.SelectMany(e => e is GroupModel3D group ? Models(group.Children.Concat(group.ItemsSource ?? new List<Element3D>()))
                : e is ItemsModel3D items ? Models(items.ItemsSource?.OfType<Element3D>() ?? Enumerable.Empty<Element3D>())
                : e is GeometryModel3D model ? new[] { model } : Enumerable.Empty<GeometryModel3D>());

        public void Dispose()
        {
            FormMouseMove = null;
            RenderExceptionOccurred = null;
        }
    }

    public static class ViewportExtensions
    {
        /// <summary>An image of the viewport as WPF shows it; no scene is drawn into it.</summary>
        public static BitmapSource RenderBitmap(this Viewport3DX viewport)
        {
            var bitmap = new RenderTargetBitmap(Math.Max(1, (int)viewport.ActualWidth), Math.Max(1, (int)viewport.ActualHeight), 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(viewport);
            return bitmap;
        }
    }
}

namespace HelixToolkit.Wpf.SharpDX.Controls.WinformHostExtend
{
    /// <summary>Mouse position over the hosted DirectX surface, in pixels.</summary>
    public class FormMouseEventArgs : EventArgs
    {
        public FormMouseEventArgs(int x, int y) { X = x; Y = y; }

        public int X { get; }
        public int Y { get; }
    }
}
