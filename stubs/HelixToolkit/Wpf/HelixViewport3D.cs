// Stand-in for HelixToolkit.Wpf: the viewport control, its helper visuals, materials, bounds,
// selection and bitmap export as vCalc's 3D windows call them. The viewport holds WPF's own
// Viewport3D, which draws the models put in it; there is no camera controller (the camera moves only
// when the code moves it), and the helper visuals (grid lines, bounding boxes, billboard text,
// lights) hold what is set on them and draw nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    public class HelixViewport3D : ContentControl
    {
        public HelixViewport3D()
        {
            Viewport = new Viewport3D { Camera = new PerspectiveCamera(new Point3D(0, 0, 10), new Vector3D(0, 0, -10), new Vector3D(0, 1, 0), 45) };
            Viewport.Camera.Changed += (sender, e) => CameraChanged?.Invoke(this, new RoutedEventArgs());
            Content = Viewport;
        }

        public Viewport3D Viewport { get; }
        public Visual3DCollection Children => Viewport.Children;
        public ProjectionCamera Camera => (ProjectionCamera)Viewport.Camera;

        public event RoutedEventHandler CameraChanged;

        /// <summary>Points the camera at the target from the given distance, keeping its look direction. Nothing is animated.</summary>
        public void LookAt(Point3D target, double distance, double animationTime)
        {
            var look = Camera.LookDirection;
            look.Normalize();
            Camera.LookDirection = look * distance;
            Camera.Position = target - Camera.LookDirection;
        }
    }

    public class BillboardTextVisual3D : ModelVisual3D
    {
        public string Text { get; set; }
        public Point3D Position { get; set; }
        public double FontSize { get; set; }
        public FontWeight FontWeight { get; set; }
    }

    public class BoundingBoxVisual3D : ModelVisual3D
    {
        public Rect3D BoundingBox { get; set; }
    }

    public class GridLinesVisual3D : ModelVisual3D
    {
        public Point3D Center { get; set; }
        public double Length { get; set; }
        public double Width { get; set; }
        public double MajorDistance { get; set; }
        public double MinorDistance { get; set; }
        public double Thickness { get; set; }
    }

    public class SunLight : ModelVisual3D { }

    public class DefaultLights : ModelVisual3D { }

    public static class MaterialHelper
    {
        public static Material CreateMaterial(Color color) => CreateMaterial(new SolidColorBrush(color));

        /// <summary>A diffuse material of the brush, with a white highlight of the given power.</summary>
        public static Material CreateMaterial(Brush brush, double specularPower = 100, byte ambient = 255, bool freeze = true)
        {
            var material = new MaterialGroup();
            material.Children.Add(new DiffuseMaterial(brush) { AmbientColor = Color.FromRgb(ambient, ambient, ambient) });
            if (specularPower > 0) material.Children.Add(new SpecularMaterial(Brushes.White, specularPower));
            if (freeze) material.Freeze();
            return material;
        }

        /// <summary>A material of the diffuse brush at the given opacity, glowing with the emissive brush and shining with the specular one where given.</summary>
        public static Material CreateMaterial(Brush diffuse, Brush emissive, Brush specular, double opacity, double specularPower, bool freeze)
        {
            var material = new MaterialGroup();
            var brush = diffuse.Clone();
            brush.Opacity = opacity;
            material.Children.Add(new DiffuseMaterial(brush));
            if (emissive != null) material.Children.Add(new EmissiveMaterial(emissive));
            if (specular != null) material.Children.Add(new SpecularMaterial(specular, specularPower));
            if (freeze) material.Freeze();
            return material;
        }
    }

    public static class Visual3DHelper
    {
        /// <summary>The box around the visual's models and its children's, through the visual's own transform and the given one.</summary>
        public static Rect3D FindBounds(Visual3D visual, Transform3D transform)
        {
            var bounds = VisualTreeHelper.GetDescendantBounds(visual);
            if (visual is ModelVisual3D model && model.Transform != null) bounds = model.Transform.TransformBounds(bounds);
            return transform.TransformBounds(bounds);
        }
    }

    public static class BitmapExporter
    {
        public enum OutputFormat { Png }
    }

    public static class Viewport3DHelper
    {
        /// <summary>Writes the viewport as WPF renders it to a PNG file, at overSamplingMultiplier times its size, over the background where given.</summary>
        public static void SaveBitmap(Viewport3D view, string fileName, Brush background, int overSamplingMultiplier, BitmapExporter.OutputFormat format)
        {
            int m = Math.Max(1, overSamplingMultiplier);
            var bitmap = new RenderTargetBitmap(Math.Max(1, (int)view.ActualWidth * m), Math.Max(1, (int)view.ActualHeight * m), 96 * m, 96 * m, PixelFormats.Pbgra32);
            if (background != null)
            {
                var fill = new DrawingVisual();
                using (var context = fill.RenderOpen()) context.DrawRectangle(background, null, new Rect(0, 0, view.ActualWidth, view.ActualHeight));
                bitmap.Render(fill);
            }
            bitmap.Render(view);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (var stream = File.Create(fileName)) encoder.Save(stream);
        }
    }

    public enum SelectionHitMode { Inside, Touch }

    public class ModelsSelectedEventArgs : EventArgs { }

    public class VisualsSelectedEventArgs : EventArgs
    {
        public VisualsSelectedEventArgs(IList<Visual3D> selectedVisuals) { SelectedVisuals = selectedVisuals; }

        public IList<Visual3D> SelectedVisuals { get; }
    }

    /// <summary>
    /// Selects the visuals under the mouse in the viewport (WPF's hit test, nearest first) and
    /// reports them. No selection rectangle is dragged: the rectangle command also takes what is
    /// under the mouse.
    /// </summary>
    public abstract class SelectionCommand : ICommand
    {
        private readonly Viewport3D viewport;
        private readonly EventHandler<ModelsSelectedEventArgs> modelsSelected;
        private readonly EventHandler<VisualsSelectedEventArgs> visualsSelected;

        protected SelectionCommand(Viewport3D viewport, EventHandler<ModelsSelectedEventArgs> modelsSelected, EventHandler<VisualsSelectedEventArgs> visualsSelected)
        {
            this.viewport = viewport;
            this.modelsSelected = modelsSelected;
            this.visualsSelected = visualsSelected;
        }

        public SelectionHitMode SelectionHitMode { get; set; }

        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter)
        {
            var hits = new List<Visual3D>();
            VisualTreeHelper.HitTest(viewport, null, result =>
            {
                if (result.VisualHit is Visual3D visual && !hits.Contains(visual)) hits.Add(visual);
                return HitTestResultBehavior.Continue;
            }, new PointHitTestParameters(Mouse.GetPosition(viewport)));
            modelsSelected?.Invoke(this, new ModelsSelectedEventArgs());
            visualsSelected?.Invoke(this, new VisualsSelectedEventArgs(hits));
        }
    }

    public class RectangleSelectionCommand : SelectionCommand
    {
        public RectangleSelectionCommand(Viewport3D viewport, EventHandler<ModelsSelectedEventArgs> modelsSelected, EventHandler<VisualsSelectedEventArgs> visualsSelected)
            : base(viewport, modelsSelected, visualsSelected) { }
    }

    public class PointSelectionCommand : SelectionCommand
    {
        public PointSelectionCommand(Viewport3D viewport, EventHandler<ModelsSelectedEventArgs> modelsSelected, EventHandler<VisualsSelectedEventArgs> visualsSelected)
            : base(viewport, modelsSelected, visualsSelected) { }
    }

    public static class MeshGeometryExtensions
    {
        /// <summary>The builder's mesh as a WPF mesh: the same points and triangles.</summary>
        public static MeshGeometry3D ToWndMeshGeometry3D(this global::HelixToolkit.Wpf.SharpDX.MeshGeometry3D mesh, bool freeze = false)
        {
            var result = new MeshGeometry3D
            {
                Positions = new Point3DCollection(mesh.Positions.Select(p => new Point3D(p.X, p.Y, p.Z))),
                TriangleIndices = new Int32Collection(mesh.TriangleIndices)
            };
            if (freeze) result.Freeze();
            return result;
        }
    }
}
