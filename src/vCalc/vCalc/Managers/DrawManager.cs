/*
 * Draws a pipe network as a 3D scene in a Helix viewport, using the rows of the vCalcData pipe,
 * supply, sprinkler and building-geometry tables. draw() rebuilds everything. It clears the scene,
 * finds a starting node, then walks the pipes breadth-first and places each newly reached node by
 * stepping from an already placed neighbour along the pipe's direction vector. One DrawNode and
 * one DrawPipe are added per reached node and pipe. Later calls (updateLabels, refreshResults,
 * updatePipeColors, the build* methods) refresh pressures, labels, colours and building shells in
 * place, and rely on the nodes and pipes dictionaries that draw() filled.
 */
using HelixToolkit.Geometry;
using HelixToolkit.Wpf;
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Vector3 = System.Numerics.Vector3;

namespace vCalc.Managers
{
    public class DrawManager
    {
        /// <summary>
        /// Drawn nodes keyed by node id. Filled only by draw() and addPipe(), emptied by empty(),
        /// and looked up by id when pressures, sprinklers and selections are refreshed.
        /// </summary>
        public Dictionary<long, DrawNode> nodes;
        /// <summary>
        /// Drawn pipes keyed by the pipe row's Id. Each pipe appears once, because draw() filters
        /// duplicates through seenPipes.
        /// </summary>
        public Dictionary<long, DrawPipe> pipes;
        public ProxyOptions proxy_options = new ProxyOptions();
        /// <summary>
        /// Takes its schema from the pipes table in draw(). addPipe() imports every drawn row into
        /// it, so each new DrawPipe starts out holding a row that belongs to this table.
        /// </summary>
        private DataTable dtClone = new DataTable();
        private SunLight sun = new SunLight();
        private ModelVisual3D lights = new ModelVisual3D();
        private ModelVisual3D spotlight = new ModelVisual3D();
        private DefaultLights dl = new DefaultLights();
        private GridLinesVisual3D grid = new GridLinesVisual3D();
        /// <summary>
        /// Position and direction start at zero. The CamPos and CamLookDir setters move the light
        /// with the camera. The 180 and 0 are the WPF outer and inner cone angles in degrees.
        /// </summary>
        private SpotLight spot = new SpotLight(Colors.White, new Point3D(0, 0, 0), new Vector3D(0, 0, 0), 180, 0);

        /// <summary>
        /// Bound two-way to the camera's LookDirection by setupSpotlight(). Camera turns write into
        /// this setter, which copies the direction into the spotlight.
        /// </summary>
        public Vector3D CamLookDir
        {
            get => camLookDir;
            set
            {
                // The equality check skips the spotlight update when the binding writes back an
                // unchanged vector.
                if (camLookDir != value)
                {
                    camLookDir = value;
                    spot.Direction = value;
                }
            }
        }

        /// <summary>
        /// Bound two-way to the camera's Position by setupSpotlight(). Each new camera position is
        /// copied into the spotlight, so the light stays at the viewer.
        /// </summary>
        public Point3D CamPos
        {
            get => camPos;
            set
            {
                if (camPos != value)
                {
                    camPos = value;
                    spot.Position = value;
                }
            }
        }

        /// <summary>
        /// These values remain until setupSpotlight() binds them. When a WPF binding attaches, it
        /// first pushes the source value into the camera, so the camera starts at (-10,-10,-10)
        /// looking along (-10,-10,-10).
        /// </summary>
        private Vector3D camLookDir = new Vector3D(-10, -10, -10);
        private Point3D camPos = new Point3D(-10, -10, -10);

        /// <summary>
        /// Each Model3DGroup below is the Content of the ModelVisual3D that follows it. The build*
        /// methods refill the group and add the visual to the viewport when needed.
        /// </summary>
        public Model3DGroup walls;
        public ModelVisual3D walls3d;
        public Model3DGroup floors;
        public ModelVisual3D floors3d;
        public Model3DGroup ceilings;
        public ModelVisual3D ceilings3d;
        public Model3DGroup windows;
        public ModelVisual3D windows3d;
        public Model3DGroup roofs;
        public ModelVisual3D roofs3d;
        public Render3D form;
        public System.Windows.Media.Media3D.Model3D Model { get; set; }
        public HelixViewport3D mainView;
        public SelectedModelObject selection;
        public BulkModelSelection bms;
        public BulkModelNodeSelection bmns;
        public LabelManager labelManager;

        public bool init;

        /// <summary>
        /// parent must already have its mainView, because the label manager and the selection
        /// helpers are created against it. Assigning DrawOptions.dm makes this instance the one
        /// that DrawOptions reaches.
        /// </summary>
        public DrawManager(Render3D parent)
        {
            form = parent;
            mainView = parent.mainView;
            nodes = new Dictionary<long, DrawNode>();
            pipes = new Dictionary<long, DrawPipe>();

            walls = new Model3DGroup();
            walls3d = new ModelVisual3D();
            walls3d.Content = walls;

            floors = new Model3DGroup();
            floors3d = new ModelVisual3D();
            floors3d.Content = floors;

            ceilings = new Model3DGroup();
            ceilings3d = new ModelVisual3D();
            ceilings3d.Content = ceilings;

            windows = new Model3DGroup();
            windows3d = new ModelVisual3D();
            windows3d.Content = windows;

            roofs = new Model3DGroup();
            roofs3d = new ModelVisual3D();
            roofs3d.Content = roofs;

            selection = new SelectedModelObject(this);
            bms = new BulkModelSelection(this);
            bmns = new BulkModelNodeSelection(this);
            labelManager = new LabelManager(mainView);
            // The label manager pulls its candidates from getLabelCandidates() when it refreshes,
            // so it always reads the current nodes and pipes.
            labelManager.SetCandidateProvider(getLabelCandidates);

            DrawOptions.dm = this;
            setupAmbientLights();
            setupGrid();
        }

        /// <summary>
        /// Starting size of 100 by 100 with one-unit line spacing. refreshGrid() resizes and
        /// recentres the grid after each draw().
        /// </summary>
        private void setupGrid()
        {
            grid.Width = 100;
            grid.Length = 100;
            grid.MajorDistance = 1;
            grid.MinorDistance = 1;
            grid.Thickness = 0.01;
        }

        /// <summary>
        /// Must run once mainView.Camera is a PerspectiveCamera, because the bindings target
        /// PerspectiveCamera properties. The spotlight visual is put into the viewport by
        /// empty(true), not here.
        /// </summary>
        public void setupSpotlight()
        {
            var sm = new Model3DGroup();
            sm.Children.Add(spot);
            var b = new Binding("CamPos");
            b.Source = this;
            b.Mode = BindingMode.TwoWay;
            BindingOperations.SetBinding(mainView.Camera, PerspectiveCamera.PositionProperty, b);
            var b2 = new Binding("CamLookDir");
            b2.Source = this;
            b2.Mode = BindingMode.TwoWay;
            BindingOperations.SetBinding(mainView.Camera, PerspectiveCamera.LookDirectionProperty, b2);
            spotlight.Content = sm;
        }

        private void setupAmbientLights()
        {
            AmbientLight al = new AmbientLight(Colors.White);
            var sm = new Model3DGroup();
            sm.Children.Add(al);
            lights.Content = sm;
        }

        /// <summary>
        /// Drops all drawn data, building meshes, labels and imported rows. With reAdd, the
        /// viewport is reset to the selection box, default lights, spotlight and grid. Node, pipe
        /// and building visuals are removed, so the build* methods must be called with update=false
        /// to add them back. With reAdd false, the viewport children are left as they are.
        /// </summary>
        public void empty(bool reAdd = true)
        {
            nodes.Clear();
            pipes.Clear();
            walls.Children.Clear();
            floors.Children.Clear();
            ceilings.Children.Clear();
            windows.Children.Clear();
            roofs.Children.Clear();
            labelManager.Clear();
            dtClone.Clear();

            if (reAdd)
            {
                mainView.Children.Clear();
                mainView.Children.Add(selection.b3d);
                mainView.Children.Add(dl);
                mainView.Children.Add(spotlight);
                mainView.Children.Add(grid);
            }
        }

        /// <summary>
        /// Reloads the pipes and simplePipes tables, but only while tab2 and tab7 respectively are
        /// not loaded. When a tab is loaded, its table is left as it is.
        /// </summary>
        private void readDB()
        {
            if (!DalsaVia.appInfo.mainWindow.tab2.IsLoaded)
            {
                vCalcData.table.pipes.read();
            }

            if (!DalsaVia.appInfo.mainWindow.tab7.IsLoaded)
            {
                vCalcData.table.simplePipes.read();
            }
        }

        /// <summary>
        /// Full rebuild. The order matters: tables are read before the maps are built, and nodes
        /// must exist before sprinklers, the selection box, the grid and the labels are refreshed.
        /// </summary>
        public void draw()
        {
            empty(true);
            readDB();
            form.controlGrid.DataContext = null;
            // Setting null first forces the control grid to rebind, even though proxy_options is
            // the same object as before.
            form.controlGrid.DataContext = proxy_options;
            init = true;
            // DataTable.Clone copies only the columns, so dtClone starts empty with the same
            // schema as the pipes table.
            dtClone = vCalcData.table.pipes.dt.Clone();
            bms.clearSelection();

            // startMap lists the pipes leaving each node and endMap the pipes arriving at it.
            // Every row creates a key for its start and end ids. Only rows with positive start id,
            // end id and diameter are added to the lists, so invalid pipes leave empty lists and
            // are never drawn.
            Dictionary<long, List<DataRow>> startMap = new Dictionary<long, List<DataRow>>();
            Dictionary<long, List<DataRow>> endMap = new Dictionary<long, List<DataRow>>();

            foreach (DataRow r in vCalcData.table.pipes.dt.Rows)
            {
                vCalcData.table.pipes.setRow(r);

                if (!startMap.ContainsKey(vCalcData.table.pipes.StartId))
                {
                    startMap[vCalcData.table.pipes.StartId] = new List<DataRow>();
                }

                if (vCalcData.table.pipes.StartId > 0 && vCalcData.table.pipes.EndId > 0 && vCalcData.table.pipes.Diameter > 0)
                {
                    startMap[vCalcData.table.pipes.StartId].Add(vCalcData.table.pipes.getRow());
                }

                if (!endMap.ContainsKey(vCalcData.table.pipes.EndId))
                {
                    endMap[vCalcData.table.pipes.EndId] = new List<DataRow>();
                }

                if (vCalcData.table.pipes.StartId > 0 && vCalcData.table.pipes.EndId > 0 && vCalcData.table.pipes.Diameter > 0)
                {
                    endMap[vCalcData.table.pipes.EndId].Add(vCalcData.table.pipes.getRow());
                }
            }

            // Every row creates keys, so both maps are empty only when the pipes table has no rows
            // at all.
            if (endMap.Count == 0 && startMap.Count == 0)
            {
                return;
            }

            // q holds nodes waiting to be expanded, vIds records each node id already queued so it
            // is enqueued once, and seenPipes keeps a pipe that sits in both maps from being drawn
            // twice.
            Queue<long> q = new Queue<long>();
            HashSet<long> vIds = new HashSet<long>();
            HashSet<long> seenPipes = new HashSet<long>();

            // starting point
            foreach (DataRow r in vCalcData.table.supply.dt.Rows)
            {
                vCalcData.table.supply.setRow(r);

                // Only the first supply row with a NodeId other than -1 is used, because of the
                // break below. That node is placed at the supply's X and Y, at the elevation from
                // the pipes table passed through MtoF.
                if (vCalcData.table.supply.NodeId != -1)
                {
                    q.Enqueue(vCalcData.table.supply.NodeId);
                    vIds.Add(vCalcData.table.supply.NodeId);
                    nodes[vCalcData.table.supply.NodeId] = new DrawNode(vCalcData.table.supply.NodeId, vCalcData.table.supply.NodeName, new Vector3((float)vCalcData.table.supply.X, (float)vCalcData.table.supply.Y, (float)BelsaVia.ConvertMetricImperial.MtoF(vCalcData.table.pipes.getElevationOfNode(vCalcData.table.supply.NodeId), true)));

                    // The node's pressure comes from the first valid pipe that starts at it, or
                    // else from the first one that ends at it. A DBNull pressure marks the node as
                    // having none.
                    if (startMap.ContainsKey(vCalcData.table.supply.NodeId) && startMap[vCalcData.table.supply.NodeId].Count > 0)
                    {
                        if (startMap[vCalcData.table.supply.NodeId][0]["start_pressure"].GetType() == typeof(DBNull))
                        {
                            nodes[vCalcData.table.supply.NodeId].setNoPressure();
                        }
                        else
                        {
                            nodes[vCalcData.table.supply.NodeId].setPressure((double)startMap[vCalcData.table.supply.NodeId][0]["start_pressure"], true);
                        }
                    }
                    else if (endMap.ContainsKey(vCalcData.table.supply.NodeId) && endMap[vCalcData.table.supply.NodeId].Count > 0)
                    {
                        if (endMap[vCalcData.table.supply.NodeId][0]["end_pressure"].GetType() == typeof(DBNull))
                        {
                            nodes[vCalcData.table.supply.NodeId].setNoPressure();
                        }
                        else
                        {
                            nodes[vCalcData.table.supply.NodeId].setPressure((double)endMap[vCalcData.table.supply.NodeId][0]["end_pressure"], true);
                        }
                    }

                    nodes[vCalcData.table.supply.NodeId].setNodeType(DrawNode.NodeType.SOURCE);
                    mainView.Children.Add(nodes[vCalcData.table.supply.NodeId]);

                    break;
                }
            }

            // Fallback when no supply node was found. The walk starts at the start node of the
            // first pipe row, placed at X=0, Y=0, and that node is not marked as a SOURCE.
            if (q.Count == 0)
            {
                long n = (long)vCalcData.table.pipes.dt.Rows[0]["start"];
                q.Enqueue(n);
                vIds.Add(n);
                nodes[n] = new DrawNode(n, (string)vCalcData.table.pipes.dt.Rows[0]["startNodeName"], new Vector3(0.0f, 0.0f, (float)BelsaVia.ConvertMetricImperial.MtoF(vCalcData.table.pipes.getElevationOfNode(n), true)));

                if (startMap.ContainsKey(n) && startMap[n].Count > 0)
                {
                    if (startMap[n][0]["start_pressure"].GetType() == typeof(DBNull))
                    {
                        nodes[n].setNoPressure();
                    }
                    else
                    {
                        nodes[n].setPressure((double)startMap[n][0]["start_pressure"], true);
                    }
                }
                else if (endMap.ContainsKey(n) && endMap[n].Count > 0)
                {
                    if (endMap[n][0]["end_pressure"].GetType() == typeof(DBNull))
                    {
                        nodes[n].setNoPressure();
                    }
                    else
                    {
                        nodes[n].setPressure((double)endMap[n][0]["end_pressure"], true);
                    }
                }

                mainView.Children.Add(nodes[n]);
            }

            // Breadth-first walk. Each queued node id is already in nodes, because addPipe()
            // creates any missing end of every pipe it draws. Example: from source A, pipe P1 A→B
            // is in startMap[A], so addPipe(false) places B and B is queued. When B is expanded,
            // P1 is also found in endMap[B] but is skipped through seenPipes. Pipes not connected
            // to the start node are never drawn.
            while (q.Count > 0)
            {
                long nodeId = q.Dequeue();

                if (startMap.ContainsKey(nodeId))
                {
                    foreach (DataRow r in startMap[nodeId])
                    {
                        // addPipe() reads the current pipe through vCalcData.table.pipes, so it is
                        // called right after setRow(r) for the same row.
                        vCalcData.table.pipes.setRow(r);

                        if (!seenPipes.Contains(vCalcData.table.pipes.Id))
                        {
                            seenPipes.Add(vCalcData.table.pipes.Id);
                            // reverse=false: the start node is the known one, and addPipe places
                            // the end node from it if needed.
                            addPipe(false);

                            if (vIds.Add(vCalcData.table.pipes.StartId))
                            {
                                q.Enqueue(vCalcData.table.pipes.StartId);
                            }

                            if (vIds.Add(vCalcData.table.pipes.EndId))
                            {
                                q.Enqueue(vCalcData.table.pipes.EndId);
                            }
                        }
                    }
                }

                if (endMap.ContainsKey(nodeId))
                {
                    foreach (DataRow r in endMap[nodeId])
                    {
                        vCalcData.table.pipes.setRow(r);

                        if (!seenPipes.Contains(vCalcData.table.pipes.Id))
                        {
                            seenPipes.Add(vCalcData.table.pipes.Id);
                            // reverse=true: the pipe arrives at nodeId, so addPipe places its
                            // start node by stepping backwards from the end node.
                            addPipe(true);

                            if (vIds.Add(vCalcData.table.pipes.StartId))
                            {
                                q.Enqueue(vCalcData.table.pipes.StartId);
                            }

                            if (vIds.Add(vCalcData.table.pipes.EndId))
                            {
                                q.Enqueue(vCalcData.table.pipes.EndId);
                            }
                        }
                    }
                }
            }

            updateSprinklerNodes();
            // update=false because empty(true) has already removed the building visuals from the
            // viewport, so each shell that gets built must be added again.
            drawGeometry(false);
            refreshBoundingBox();
            refreshGrid();
            refreshLabels();
        }

        /// <summary>
        /// With update=true, a building visual is added only if the viewport lacks it. With
        /// ShowGeometry off, the meshes are emptied but their visuals stay in the viewport. The
        /// geometry table is read again on each call, and GeometryGrid is shown only when that
        /// table has rows.
        /// </summary>
        public void drawGeometry(bool update = true)
        {
            if (!DrawOptions.ShowGeometry)
            {
                walls.Children.Clear();
                floors.Children.Clear();
                ceilings.Children.Clear();
                roofs.Children.Clear();
                windows.Children.Clear();
                return;
            }

            vCalcData.table.vikingRevitGeometry.read();

            if (vCalcData.table.vikingRevitGeometry.dt.Rows.Count > 0)
            {
                buildWalls(update);
                buildCeilings(update);
                buildFloors(update);
                buildRoofs(update);
                buildWindows(update);
                form.GeometryGrid.Visibility = Visibility.Visible;
            }
            else
            {
                form.GeometryGrid.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// All ROOF triangles are merged into one mesh and drawn with the same brush at 0.05
        /// opacity on both faces, so the shell stays see-through from inside and outside. When
        /// ShowRoofs is off or there are no roof triangles, the group is just emptied.
        /// </summary>
        public void buildRoofs(bool update = true)
        {
            roofs.Children.Clear();

            if (DrawOptions.ShowRoofs && vCalcData.table.vikingRevitGeometry.extractedGeometries.ContainsKey(ExtractGeometry.ExtractedGeometryType.ROOF) && vCalcData.table.vikingRevitGeometry.extractedGeometries[ExtractGeometry.ExtractedGeometryType.ROOF].Count > 0)
            {
                MeshBuilder mb = new MeshBuilder(false, false, false);

                foreach (var t in vCalcData.table.vikingRevitGeometry.extractedGeometries[ExtractGeometry.ExtractedGeometryType.ROOF])
                {
                    // Each extracted geometry contributes its first three points as one triangle.
                    mb.AddTriangle(t.points[0], t.points[1], t.points[2]);
                }

                var mesh = mb.ToMesh();
                var b = new SolidColorBrush() { Color = DrawOptions.RoofColor, Opacity = 0.05 };
                var mat = MaterialHelper.CreateMaterial(b, b, null, 0.05, 0, true);
                GeometryModel3D gm3d = new GeometryModel3D { Geometry = mesh.ToWndMeshGeometry3D(false), Material = mat, BackMaterial = mat };

                roofs.Children.Add(gm3d);

                // update=false adds the visual without checking, which assumes empty(true) removed
                // it first. update=true checks first so the visual is not added twice.
                if (!update || !mainView.Children.Contains(roofs3d))
                {
                    mainView.Children.Add(roofs3d);
                }
            }
        }

        /// <summary>
        /// Same steps as buildRoofs() for WALL triangles in DrawOptions.WallColor.
        /// </summary>
        public void buildWalls(bool update = true)
        {
            walls.Children.Clear();

            if (DrawOptions.ShowWalls && vCalcData.table.vikingRevitGeometry.extractedGeometries.ContainsKey(ExtractGeometry.ExtractedGeometryType.WALL) && vCalcData.table.vikingRevitGeometry.extractedGeometries[ExtractGeometry.ExtractedGeometryType.WALL].Count > 0)
            {
                MeshBuilder mb = new MeshBuilder(false, false, false);

                foreach (var t in vCalcData.table.vikingRevitGeometry.extractedGeometries[ExtractGeometry.ExtractedGeometryType.WALL])
                {
                    mb.AddTriangle(t.points[0], t.points[1], t.points[2]);
                }

                var mesh = mb.ToMesh();
                var b = new SolidColorBrush() { Color = DrawOptions.WallColor, Opacity = 0.05 };
                var mat = MaterialHelper.CreateMaterial(b, b, null, 0.05, 0, true);
                GeometryModel3D gm3d = new GeometryModel3D { Geometry = mesh.ToWndMeshGeometry3D(false), Material = mat, BackMaterial = mat };

                walls.Children.Add(gm3d);

                if (!update || !mainView.Children.Contains(walls3d))
                {
                    mainView.Children.Add(walls3d);
                }
            }
        }

        /// <summary>
        /// Same steps as buildRoofs() for CEILING triangles in DrawOptions.CeilingColor.
        /// </summary>
        public void buildCeilings(bool update = true)
        {
            ceilings.Children.Clear();

            if (DrawOptions.ShowCeilings && vCalcData.table.vikingRevitGeometry.extractedGeometries.ContainsKey(ExtractGeometry.ExtractedGeometryType.CEILING) && vCalcData.table.vikingRevitGeometry.extractedGeometries[ExtractGeometry.ExtractedGeometryType.CEILING].Count > 0)
            {
                MeshBuilder mb = new MeshBuilder(false, false, false);

                foreach (var t in vCalcData.table.vikingRevitGeometry.extractedGeometries[ExtractGeometry.ExtractedGeometryType.CEILING])
                {
                    mb.AddTriangle(t.points[0], t.points[1], t.points[2]);
                }

                var mesh = mb.ToMesh();
                var b = new SolidColorBrush() { Color = DrawOptions.CeilingColor, Opacity = 0.05 };
                var mat = MaterialHelper.CreateMaterial(b, b, null, 0.05, 0, true);
                GeometryModel3D gm3d = new GeometryModel3D { Geometry = mesh.ToWndMeshGeometry3D(false), Material = mat, BackMaterial = mat };

                ceilings.Children.Add(gm3d);

                if (!update || !mainView.Children.Contains(ceilings3d))
                {
                    mainView.Children.Add(ceilings3d);
                }
            }
        }

        /// <summary>
        /// Same steps as buildRoofs() for FLOOR triangles in DrawOptions.FloorColor.
        /// </summary>
        public void buildFloors(bool update = true)
        {
            floors.Children.Clear();

            if (DrawOptions.ShowFloors && vCalcData.table.vikingRevitGeometry.extractedGeometries.ContainsKey(ExtractGeometry.ExtractedGeometryType.FLOOR) && vCalcData.table.vikingRevitGeometry.extractedGeometries[ExtractGeometry.ExtractedGeometryType.FLOOR].Count > 0)
            {
                MeshBuilder mb = new MeshBuilder(false, false, false);

                foreach (var t in vCalcData.table.vikingRevitGeometry.extractedGeometries[ExtractGeometry.ExtractedGeometryType.FLOOR])
                {
                    mb.AddTriangle(t.points[0], t.points[1], t.points[2]);
                }

                var mesh = mb.ToMesh();
                var b = new SolidColorBrush() { Color = DrawOptions.FloorColor, Opacity = 0.05 };
                var mat = MaterialHelper.CreateMaterial(b, b, null, 0.05, 0, true);
                GeometryModel3D gm3d = new GeometryModel3D { Geometry = mesh.ToWndMeshGeometry3D(false), Material = mat, BackMaterial = mat };

                floors.Children.Add(gm3d);

                if (!update || !mainView.Children.Contains(floors3d))
                {
                    mainView.Children.Add(floors3d);
                }
            }
        }

        /// <summary>
        /// Same steps as buildRoofs() for WINDOW triangles in DrawOptions.WindowColor.
        /// </summary>
        public void buildWindows(bool update = true)
        {
            windows.Children.Clear();

            if (DrawOptions.ShowWindows && vCalcData.table.vikingRevitGeometry.extractedGeometries.ContainsKey(ExtractGeometry.ExtractedGeometryType.WINDOW) && vCalcData.table.vikingRevitGeometry.extractedGeometries[ExtractGeometry.ExtractedGeometryType.WINDOW].Count > 0)
            {
                MeshBuilder mb = new MeshBuilder(false, false, false);

                foreach (var t in vCalcData.table.vikingRevitGeometry.extractedGeometries[ExtractGeometry.ExtractedGeometryType.WINDOW])
                {
                    mb.AddTriangle(t.points[0], t.points[1], t.points[2]);
                }

                var mesh = mb.ToMesh();
                var b = new SolidColorBrush() { Color = DrawOptions.WindowColor, Opacity = 0.05 };
                var mat = MaterialHelper.CreateMaterial(b, b, null, 0.05, 0, true);
                GeometryModel3D gm3d = new GeometryModel3D { Geometry = mesh.ToWndMeshGeometry3D(false), Material = mat, BackMaterial = mat };

                windows.Children.Add(gm3d);

                if (!update || !mainView.Children.Contains(windows3d))
                {
                    mainView.Children.Add(windows3d);
                }
            }
        }

        /// <summary>
        /// First turns every current sprinkler back into a plain NODE with flow -1, then marks
        /// again each node listed in the sprinklers table. This way a sprinkler removed from the
        /// table loses its marking. Sprinkler rows whose node was not drawn are skipped.
        /// </summary>
        private void updateSprinklerNodes()
        {
            foreach (var n in nodes)
            {
                if (n.Value.nt == DrawNode.NodeType.SPRINKLER)
                {
                    n.Value.setNodeType(DrawNode.NodeType.NODE);
                    n.Value.setSprinklerFlow(-1);
                }
            }

            vCalcData.table.sprinklers.read();

            foreach (DataRow r in vCalcData.table.sprinklers.dt.Rows)
            {
                vCalcData.table.sprinklers.setRow(r);

                if (nodes.ContainsKey(vCalcData.table.sprinklers.NodeId))
                {
                    nodes[vCalcData.table.sprinklers.NodeId].setNodeType(DrawNode.NodeType.SPRINKLER);
                    nodes[vCalcData.table.sprinklers.NodeId].setSprinklerFlow(vCalcData.table.sprinklers.RealFlow);
                }
            }
        }

        /// <summary>
        /// All four extents start at 0, so the origin is always inside the range. Despite the
        /// names, low_y collects the largest Y and high_y the smallest.
        /// </summary>
        private void refreshGrid()
        {
            double high_x = 0;
            double low_x = 0;
            double high_y = 0;
            double low_y = 0;

            foreach (KeyValuePair<long, DrawNode> n in nodes)
            {
                if (n.Value.position.X > high_x)
                {
                    high_x = n.Value.position.X;
                }

                if (n.Value.position.X < low_x)
                {
                    low_x = n.Value.position.X;
                }

                if (n.Value.position.Y > low_y)
                {
                    low_y = n.Value.position.Y;
                }

                if (n.Value.position.Y < high_y)
                {
                    high_y = n.Value.position.Y;
                }
            }

            // low_x is never above 0, so both branches give high_x - low_x. The same holds for the
            // Y branches, which give max Y - min Y.
            if (low_x < 0)
            {
                grid.Length = ((high_x - low_x));
            }
            else
            {
                grid.Length = high_x + low_x;
            }

            if (high_y < 0)
            {
                grid.Width = (low_y - high_y);
            }
            else
            {
                grid.Width = low_y + high_y;
            }

            // Example: node X values in [-4, 6] and Y values in [-2, 8] give Length 10 and Width
            // 10. The center is at X = (6 + -4)/2 = 1 and Y = Width/2 = 5.
            grid.Center = new Point3D((high_x + low_x) / 2, grid.Width / 2, 0);
        }

        /// <summary>
        /// draw() replaces every DrawNode and DrawPipe object, so the current selection is
        /// re-pointed at the new object with the same id. If that id is gone, the selection is
        /// cleared.
        /// </summary>
        public void refreshBoundingBox()
        {
            if (selection.selected_type == SelectedModelObject.SelectedObjectType.PIPE)
            {
                if (pipes.ContainsKey(selection.getSelectedPipeId()))
                {
                    selection.selectPipe(pipes[selection.getSelectedPipeId()]);
                }
                else
                {
                    selection.clearSelection();
                }
            }
            else if (selection.selected_type == SelectedModelObject.SelectedObjectType.NODE)
            {
                if (nodes.ContainsKey(selection.getSelectedNodeId()))
                {
                    selection.selectNode(nodes[selection.getSelectedNodeId()]);
                }
                else
                {
                    selection.clearSelection();
                }
            }
        }

        /// <summary>
        /// Draws the pipe in the current pipes row and creates whichever end node is still missing.
        /// The node on the known side must already be in nodes, and the one on the far side is
        /// placed only if absent. An existing far node is never moved, so loops just connect to it.
        /// </summary>
        private void addPipe(bool reverse)
        {
            long sId = vCalcData.table.pipes.StartId;
            long eId = vCalcData.table.pipes.EndId;
            double length = BelsaVia.ConvertMetricImperial.MtoF(vCalcData.table.pipes.PipeLength, true);

            // Any non-empty FlexGidLen replaces the drawn length with a fixed 1.5.
            if (vCalcData.table.pipes.FlexGidLen != "")
            {
                length = 1.5;
            }

            double sElevation = BelsaVia.ConvertMetricImperial.MtoF(vCalcData.table.pipes.StartElevation, true);
            double eElevation = BelsaVia.ConvertMetricImperial.MtoF(vCalcData.table.pipes.EndElevation, true);
            double dElevation = eElevation - sElevation;
            DataRow r = vCalcData.table.pipes.getRow();
            bool absFlow = false;

            // absFlow is passed to setPressure for a newly created node. It is true when
            // |real_flow| is at least 0.005, and false for DBNull.
            if (r["real_flow"].GetType() != typeof(DBNull) && Math.Abs((double)r["real_flow"]) >= 0.005)
            {
                absFlow = true;
            }

            // The row's X, Y and Z are used as a direction vector, which is later scaled by the
            // drawn length. Elevations, not this Z, set the height of the nodes.
            Point3D endpoint = new Point3D(vCalcData.table.pipes.X, vCalcData.table.pipes.Y, vCalcData.table.pipes.Z);
            Point3D rpoint = new Point3D(vCalcData.table.pipes.X, vCalcData.table.pipes.Y, vCalcData.table.pipes.Z);

            // When the ends differ in height by more than 0.01 and the direction has no Z part,
            // length becomes the horizontal run. For example, length 5 and a drop of 3 give
            // sqrt(25 - 9) = 4. If the drop exceeds the length, the length is just reduced to 95%
            // so the square root never gets a negative argument.
            if (Math.Abs(dElevation) > 0.01 && endpoint.Z == 0) // Down vertical pipe?
            {
                if (Math.Abs(dElevation) > length) // Check if weird geometry
                {
                    length *= 0.95;
                }
                else
                {
                    length = Math.Sqrt(length * length - dElevation * dElevation); // Normal downward vertical pipe
                }
            }

            if (reverse)
            {
                if (!nodes.ContainsKey(sId))
                {
                    // The start node is placed backwards from the end node, at end position minus
                    // direction times length, and at the start elevation.
                    endpoint = endpoint.Multiply(length * -1);
                    Vector3 pf = nodes[eId].position;
                    pf.X += (float)endpoint.X;
                    pf.Y += (float)endpoint.Y;
                    pf.Z = (float)sElevation;
                    nodes[sId] = new DrawNode(sId, vCalcData.table.pipes.StartNodeName, pf);

                    if (r["start_pressure"].GetType() == typeof(DBNull))
                    {
                        nodes[sId].setNoPressure();
                    }
                    else
                    {
                        nodes[sId].setPressure((double)r["start_pressure"], absFlow);
                    }

                    mainView.Children.Add(nodes[sId]);
                }
            }
            else
            {
                if (!nodes.ContainsKey(eId))
                {
                    // The end node is placed at start position plus direction times length, at the
                    // end elevation.
                    endpoint = endpoint.Multiply(length);
                    Vector3 pf = nodes[sId].position;
                    pf.X += (float)endpoint.X;
                    pf.Y += (float)endpoint.Y;
                    pf.Z = (float)eElevation;
                    nodes[eId] = new DrawNode(eId, vCalcData.table.pipes.EndNodeName, pf);

                    if (r["end_pressure"].GetType() == typeof(DBNull))
                    {
                        nodes[eId].setNoPressure();
                    }
                    else
                    {
                        nodes[eId].setPressure((double)r["end_pressure"], absFlow);
                    }

                    mainView.Children.Add(nodes[eId]);
                }
            }

            // The pipe's anchor point is half the length along the direction from the start node,
            // at the mean of the two elevations.
            Point3D position = new Point3D(nodes[sId].position.X, nodes[sId].position.Y, nodes[sId].position.Z);
            rpoint = rpoint.Multiply(length / 2);
            position.X += rpoint.X;
            position.Y += rpoint.Y;
            position.Z = sElevation + dElevation / 2;

            // ImportRow adds a copy of the row to dtClone, so the new DrawPipe holds the last row
            // of dtClone, not the row in the pipes table. syncPipeRows() later replaces it with
            // the live row.
            dtClone.ImportRow(vCalcData.table.pipes.getRow());
            pipes[vCalcData.table.pipes.Id] = new DrawPipe(nodes[sId], nodes[eId], dtClone.Rows[dtClone.Rows.Count - 1], position);

            mainView.Children.Add(pipes[vCalcData.table.pipes.Id]);
        }

        /// <summary>
        /// Points each drawn pipe at the row with the same id in the current pipes table. Later
        /// reads of pipe.r then see that table's values rather than the copy made in addPipe().
        /// </summary>
        private void syncPipeRows()
        {
            foreach (DataRow d in vCalcData.table.pipes.dt.Rows)
            {
                long id = (long)d["id"];

                if (pipes.ContainsKey(id))
                {
                    pipes[id].r = d;
                }
            }
        }

        /// <summary>
        /// Updates results without rebuilding the scene. Labels are refreshed with readTables=false
        /// so readDB() does not reload the pipes, then every pipe is recoloured.
        /// </summary>
        public void refreshResults()
        {
            if (vCalcData.table.pipes.dt == null)
            {
                vCalcData.table.pipes.read();
            }

            vCalcData.table.pipes.readResults();
            updateLabels(false);
            updatePipeColors();
        }

        /// <summary>
        /// Candidates are invalidated first so that Refresh() asks getLabelCandidates() again
        /// instead of reusing an earlier list.
        /// </summary>
        public void refreshLabels()
        {
            labelManager.InvalidateCandidates();
            labelManager.Refresh();
        }

        /// <summary>
        /// Lazily yields one candidate per drawn node and then per pipe, with a priority. The first
        /// matching rule wins. Nodes rank as selected 1000, source 950, significant 900, flowing
        /// 800, sprinkler 700 and otherwise 100. Pipes rank as selected 1000, significant 600,
        /// flowing 400 and otherwise 50. A null candidate from GetLabelCandidate is skipped.
        /// </summary>
        private IEnumerable<LabelCandidate> getLabelCandidates()
        {
            foreach (var nodePair in nodes)
            {
                DrawNode node = nodePair.Value;
                int priority = 100;

                if (selection.selected_type == SelectedModelObject.SelectedObjectType.NODE && selection.getSelectedNodeId() == node.node_id)
                {
                    priority = 1000;
                }
                else if (node.nt == DrawNode.NodeType.SOURCE)
                {
                    priority = 950;
                }
                else if (isSignificantNode(node))
                {
                    priority = 900;
                }
                else if (node.IsFlowing)
                {
                    priority = 800;
                }
                else if (node.nt == DrawNode.NodeType.SPRINKLER)
                {
                    priority = 700;
                }

                var candidate = node.GetLabelCandidate(priority);

                if (candidate != null)
                {
                    yield return candidate;
                }
            }

            foreach (var pipePair in pipes)
            {
                DrawPipe pipe = pipePair.Value;
                int priority = 50;

                if (selection.selected_type == SelectedModelObject.SelectedObjectType.PIPE && selection.getSelectedPipeId() == pipe.pipe_id)
                {
                    priority = 1000;
                }
                else if (isSignificantPipe(pipe))
                {
                    priority = 600;
                }
                else if (vCalcData.table.simplePipes.Count > 0 && pipe.r["real_flow"].GetType() != typeof(DBNull) && Math.Abs((double)pipe.r["real_flow"]) > 0.005)
                {
                    priority = 400;
                }

                var candidate = pipe.GetLabelCandidate(priority);

                if (candidate != null)
                {
                    yield return candidate;
                }
            }
        }

        private bool isSignificantNode(DrawNode node)
        {
            return vCalcData.table.simplePipes.Count > 0 && vCalcData.table.simplePipes.significantNodes.ContainsKey(node.node_id);
        }

        /// <summary>
        /// A pipe is significant when either of its end nodes is in simplePipes.significantNodes.
        /// Nothing is significant while simplePipes is empty.
        /// </summary>
        private bool isSignificantPipe(DrawPipe pipe)
        {
            if (vCalcData.table.simplePipes.Count <= 0)
            {
                return false;
            }

            return vCalcData.table.simplePipes.significantNodes.ContainsKey(pipe.start.node_id) || vCalcData.table.simplePipes.significantNodes.ContainsKey(pipe.end.node_id);
        }

        public void updateLabels()
        {
            updateLabels(true);
        }

        /// <summary>
        /// Re-applies pressures from the pipes table to the existing nodes without moving anything.
        /// Rows whose id is not in pipes are skipped. The nodes of a drawn pipe are indexed
        /// directly, since addPipe() created both ends.
        /// </summary>
        public void updateLabels(bool readTables)
        {
            if (readTables)
            {
                readDB();
            }

            syncPipeRows();
            Dictionary<long, bool> seenNodes = new Dictionary<long, bool>();

            foreach (DataRow r in vCalcData.table.pipes.dt.Rows)
            {
                bool absFlow = false;
                long pId = (long)r["id"];
                
                if (pipes.ContainsKey(pId))
                {
                    // Here a pipe counts as flowing at |real_flow| above 0.001, a lower threshold
                    // than the 0.005 used in addPipe().
                    if (r["real_flow"].GetType() != typeof(DBNull) && Math.Abs((double)r["real_flow"]) > 0.001)
                    {
                        absFlow = true;
                    }

                    long sId = (long)r["start"];

                    // A node takes its pressure from the first row that touches it, but any
                    // flowing row overwrites it. So when a node sits between a still pipe and a
                    // flowing one, the flowing pipe's value is the one kept. The non-short-circuit
                    // | still gives the intended OR.
                    if (!seenNodes.ContainsKey(sId) | absFlow)
                    {
                        seenNodes[sId] = true;

                        if (r["start_pressure"].GetType() == typeof(DBNull))
                        {
                            nodes[sId].setNoPressure();
                        }
                        else
                        {
                            nodes[sId].setPressure((double)r["start_pressure"], absFlow);
                        }
                    }

                    long eId = (long)r["end"];

                    if (!seenNodes.ContainsKey(eId) | absFlow)
                    {
                        seenNodes[eId] = true;

                        if (r["end_pressure"].GetType() == typeof(DBNull))
                        {
                            nodes[eId].setNoPressure();
                        }
                        else
                        {
                            nodes[eId].setPressure((double)r["end_pressure"], absFlow);
                        }
                    }
                }
            }

            updateSprinklerNodes();

            refreshLabels();
        }

        /// <summary>
        /// Both per-kind methods refresh every label, nodes and pipes alike.
        /// </summary>
        public void updateNodeLabels()
        {
            refreshLabels();
        }

        public void updatePipeLabels()
        {
            refreshLabels();
        }

        /// <summary>
        /// Each pipe works out its own colour. This is called after results change, for example
        /// from refreshResults().
        /// </summary>
        public void updatePipeColors()
        {
            foreach (KeyValuePair<long, DrawPipe> p in pipes)
            {
                p.Value.updateColor();
            }
        }

        /// <summary>
        /// Aims the camera at the midpoint between the pipe's two nodes, from distance 15, with an
        /// animation time of 0.
        /// </summary>
        internal void LookAtPipe(DrawPipe pipe)
        {
            Point3D tp = new Point3D((pipe.start.position.X + pipe.end.position.X) / 2, (pipe.start.position.Y + pipe.end.position.Y) / 2, (pipe.start.position.Z + pipe.end.position.Z) / 2);
            mainView.LookAt(tp, 15, 0);
        }

        internal void LookAtNode(DrawNode node)
        {
            mainView.LookAt(new Point3D(node.position.X, node.position.Y, node.position.Z), 15, 0);
        }

        /// <summary>
        /// Only the label manager is released. The scene objects stay in the viewport.
        /// </summary>
        public void Dispose()
        {
            labelManager.Dispose();
        }
    }
}
