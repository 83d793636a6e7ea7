using System;
using System.Linq;
using System.Numerics;
using System.Windows.Data;
using System.Windows.Media.Media3D;
using PerspectiveCamera = HelixToolkit.Wpf.SharpDX.PerspectiveCamera;
using ProjectionCamera = HelixToolkit.Wpf.SharpDX.ProjectionCamera;
using CleanAgentAssistant.Managers;
using HelixToolkit.SharpDX;
using HelixToolkit.Wpf.SharpDX;
using vList.Managers;

namespace vCalc.CleanAgentAssistant2.managers.Design3d {
    /// <summary>
    /// View model of the 3D pipe view: draws the network of the pipe table into the window's
    /// viewport, keeps the selection, and redraws when the table, the nozzles or the draw options
    /// change.
    /// </summary>
    class DrawModel : BaseViewModel, IDisposable {
        public Viewport3DX mainView { get; private set; }
        public PipeNetwork PipeNetwork { get; private set; }
        public ModelSelectionHandler ModelSelection { get; private set; }

        Design3D parent;
        Point3D camPos = new Point3D(20, 20, 20);

        public DrawModel(Design3D parent) {
            this.parent = parent;
            mainView = parent.mainView;
            EffectsManager = new DefaultEffectsManager();
            Camera = new PerspectiveCamera { Position = camPos, LookDirection = new Vector3D(-20, -20, -20), UpDirection = new Vector3D(0, 0, 1) };
            // Camera moves come back through CamPos, where the nodes shrink as the camera nears them.
            BindingOperations.SetBinding(Camera, ProjectionCamera.PositionProperty, new Binding("CamPos") { Source = this, Mode = BindingMode.TwoWay });

            PipeNetwork = new PipeNetwork(this);
            ModelSelection = new ModelSelectionHandler(this);
            parent.grid.Geometry = LineBuilder.GenerateGrid(new Vector3(0, 0, 1), -10, 10);
            mainView.Items.Add(PipeNetwork.Labels);
            redraw();
        }

        public Point3D CamPos {
            get { return camPos; }
            set {
                camPos = value;
                PipeNetwork?.CheckNodeResize(value, DateTime.Now.Ticks);
            }
        }

        void redraw() {
            PipeNetwork.BuildModel();
            parent.pipeElements.ItemsSource = PipeNetwork.Pipes?.Values.ToList();
            parent.nodeElements.ItemsSource = PipeNetwork.Nodes?.Values.ToList();
            ModelSelection.RedrawReselect();
        }

        public void ProcessPipeInsert() { redraw(); }
        public void ProcessPipeCreate() { redraw(); }
        public void ProcessPipeUpdate() { redraw(); }
        public void ProcessPipeDelete() { redraw(); }

        public void UpdateNozzles() {
            PipeNetwork.UpdateNozzles();
        }

        /// <summary>
        /// A pipe or node picked in the view is selected, or unselected when it already is.
        /// </summary>
        public void OnMouseDown3DHandler(object sender, MouseDown3DEventArgs e) {
            if (e.HitTestResult?.ModelHit is MeshGeometryModel3D selection) {
                ModelSelection.SelectObject(selection);
            }
        }

        /// <summary>
        /// The selected pipe is not zoomed to again, so the pipe tab's answer to a pick in this view
        /// ends here.
        /// </summary>
        public void ZoomToPipe(string uniqueId) {
            if (!ModelSelection.SelectedPipe.IsValidZoom(uniqueId) || !PipeNetwork.Pipes.ContainsKey(uniqueId)) {
                return;
            }
            mainView.LookAt(PipeNetwork.GetPipeZoomPoint(uniqueId), 300);
            ModelSelection.SelectObject(PipeNetwork.Pipes[uniqueId]);
        }

        public void UpdateDrawOptions(string propertyName) {
            if (propertyName == nameof(DrawOptions.NodeSize)) {
                PipeNetwork.UpdateNodeSize();
            } else {
                PipeNetwork.UpdateLabels(propertyName == nameof(DrawOptions.OffsetXY) || propertyName == nameof(DrawOptions.OffsetZ));
            }
        }

        public void Dispose() {
            mainView.Dispose();
        }
    }
}
