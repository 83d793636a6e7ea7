// Stand-in for HelixToolkit.Wpf.SharpDX: the DirectX viewport and the scene it holds (camera,
// lights, models, materials). The viewport needs a DirectX renderer, which is not rebuilt: making
// one throws NotSupportedException, which the add-in's 3D viewer catches to use its WPF view.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using HelixToolkit.Geometry;
using HelixToolkit.Maths;
using HelixToolkit.SharpDX;
using HelixToolkit.Wpf.SharpDX.Controls.WinformHostExtend;

namespace HelixToolkit.Wpf.SharpDX
{
    public abstract class Element3D
    {
        public Visibility Visibility { get; set; } = Visibility.Visible;
        public Transform3D Transform { get; set; }
    }

    public class GroupModel3D : Element3D
    {
        public List<Element3D> Children { get; } = new List<Element3D>();
    }

    public class MeshGeometry3D
    {
        public Vector3Collection Positions { get; set; }
        public IntCollection TriangleIndices { get; set; }
        public Vector3Collection Normals { get; set; }
        public Color4Collection Colors { get; set; }
    }

    public class PhongMaterial
    {
        public Color4 DiffuseColor { get; set; }
        public Color4 AmbientColor { get; set; }
        public Color4 EmissiveColor { get; set; }
        public Color4 SpecularColor { get; set; }
        public float SpecularShininess { get; set; }
        public float VertexColorBlendingFactor { get; set; }
    }

    public class MeshGeometryModel3D : Element3D
    {
        public MeshGeometry3D Geometry { get; set; }
        public PhongMaterial Material { get; set; }
        public global::SharpDX.Direct3D11.CullMode CullMode { get; set; }
        public bool IsTransparent { get; set; }
    }

    public class AmbientLight3D : Element3D
    {
        public Color Color { get; set; }
    }

    public class DirectionalLight3D : Element3D
    {
        public Color Color { get; set; }
        public Vector3D Direction { get; set; }
    }

    public class PerspectiveCamera
    {
        public double FieldOfView { get; set; } = 45;
        public Point3D Position { get; set; }
        public Vector3D LookDirection { get; set; }
        public Vector3D UpDirection { get; set; } = new Vector3D(0, 1, 0);
        public double NearPlaneDistance { get; set; }
        public double FarPlaneDistance { get; set; }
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

    public class Viewport3DX : Control, IDisposable
    {
        public Viewport3DX() =>
            throw new NotSupportedException("HelixToolkit (DirectX 3D) is not available here: no DirectX viewport can be made.");

        public DefaultEffectsManager EffectsManager { get; set; }
        public PerspectiveCamera Camera { get; set; }
        public bool EnableSwapChainRendering { get; set; }
        public Color BackgroundColor { get; set; }
        public Vector3D ModelUpDirection { get; set; }
        public CameraRotationMode CameraRotationMode { get; set; }
        public bool ShowViewCube { get; set; }
        public bool ShowCoordinateSystem { get; set; }
        public bool IsInertiaEnabled { get; set; }
        public double CameraInertiaFactor { get; set; }
        public bool UseDefaultGestures { get; set; }
        public List<Element3D> Items { get; } = new List<Element3D>();

        public event EventHandler<FormMouseEventArgs> FormMouseMove;
        public event EventHandler<RelayExceptionEventArgs> RenderExceptionOccurred;

        public IList<HelixToolkit.SharpDX.HitTestResult> FindHits(Point position) => new List<HelixToolkit.SharpDX.HitTestResult>();

        public void Dispose()
        {
            FormMouseMove = null;
            RenderExceptionOccurred = null;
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
