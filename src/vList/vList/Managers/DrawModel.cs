/*
 * Builds and maintains a HelixToolkit SharpDX 3D scene from the geometry tables held in vListData:
 * meshes for unique and duplicated elements, optional direction cones on ordered pipe lines, and
 * billboard text labels. draw() rebuilds everything in a fixed order: it clears the collections,
 * reads the geometry, creates meshes and the lines dictionary, clones the duplicates, then
 * rebuilds arrows and labels. The display toggles are static, so every instance shares them, and
 * each setter rebuilds only the part it affects. GeoIndex maps element ids to positions in
 * StaticElements so that zooming can find and highlight a mesh.
 */
using HelixToolkit;
using HelixToolkit.Geometry;
using HelixToolkit.SharpDX;
using HelixToolkit.Wpf.SharpDX;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using System.Xml.Serialization;
using BelsaVia;

namespace vList.Managers
{
    /// <summary>
    /// View model behind the 3D design view. It exposes the element collections, camera, grid and
    /// display options that the view binds to.
    /// </summary>
    class DrawModel : BaseViewModel
    {
        // Remembers the design labels the user most recently toggled on or off.
        private static class DisplaySettings
        {
            /// <summary>
            /// Because these fields are static, a new DrawModel starts with whatever the previous
            /// instance left set, and not with these initial values.
            /// </summary>
            internal static bool ShowArrows = false;
            internal static double ArrowScale = 1;
            internal static Color ArrowColor = Colors.Red;

            internal static bool ShowLabels = true;
            internal static int LabelSize = 12;
            internal static bool ShowPieceNames = true;
            internal static bool ShowPieceLengths = false;
            internal static bool ShowPipeDiameters = false;
            internal static bool ShowOutletTypes = false;
            internal static bool ShowOutletRunLengths = false;
            internal static bool ShowOutletCenterLengths = false;
        }

        public bool ShowArrows
        {
            get { return DisplaySettings.ShowArrows; }
            set
            {
                if (DisplaySettings.ShowArrows == value)
                    return;

                DisplaySettings.ShowArrows = value;
                OnPropertyChanged(nameof(ShowArrows));

                // Clears ArrowElements and, when turned on, rebuilds the cones from the current
                // lines.
                rebuildArrows();
            }
        }

        public double ArrowScale
        {
            get { return DisplaySettings.ArrowScale; }
            set
            {
                // Clamps to the range 0.5 to 3 before comparing, so a request of 5 stores 3 and a
                // request of 0.1 stores 0.5.
                var newScale = Math.Max(0.5, Math.Min(3, value));
                // Uses a tolerance rather than exact equality, so changes below 0.001 are ignored
                // and trigger no rebuild.
                if (Math.Abs(DisplaySettings.ArrowScale - newScale) < 0.001)
                    return;

                DisplaySettings.ArrowScale = newScale;
                OnPropertyChanged(nameof(ArrowScale));
                rebuildArrows();
            }
        }

        /// <summary>
        /// Mesh that realZoom last highlighted. lastMaterial holds the material it had before it
        /// was turned green, so the next zoom can put it back.
        /// </summary>
        private HelixToolkit.Wpf.SharpDX.MeshGeometryModel3D lastGeom;
        private HelixToolkit.Wpf.SharpDX.Material lastMaterial;
        /// <summary>
        /// Name-to-colour choices offered for ArrowColor. The ArrowColor setter accepts any Color,
        /// not only these.
        /// </summary>
        public Dictionary<string, System.Windows.Media.Color> ArrowColors { get; } = new Dictionary<string, System.Windows.Media.Color>
        {
            { "Red", Colors.Red },
            { "Blue", Colors.Blue },
            { "Green", Colors.Green },
            { "Orange", Colors.Orange },
            { "Purple", Colors.Purple },
            { "Yellow", Colors.Yellow },
            { "Brown", Colors.Brown },
            { "Black", Colors.Black },
        };

        public Color ArrowColor
        {
            get { return DisplaySettings.ArrowColor; }
            set
            {
                if (DisplaySettings.ArrowColor == value)
                    return;

                DisplaySettings.ArrowColor = value;
                OnPropertyChanged(nameof(ArrowColor));
                // Only the materials change, so the cones are recoloured in place and their
                // geometry is left as it is.
                updateArrowMaterials();
            }
        }

        public bool ShowLabels
        {
            get { return DisplaySettings.ShowLabels; }
            set
            {
                if (DisplaySettings.ShowLabels == value)
                    return;

                DisplaySettings.ShowLabels = value;

                // Explicitly reflect the setting in the render element instead of
                // assuming a binding has propagated from the attached property.
                Labels.IsRendering = value;
                OnPropertyChanged(nameof(ShowLabels));
            }
        }

        /// <summary>
        /// Allowed label font sizes in ascending order. The LabelSize setter snaps any requested
        /// value to one of these.
        /// </summary>
        public List<int> LabelSizes { get; } = new List<int> { 6, 8, 10, 12, 14, 16, 18, 20, 22, 24, 26, 32, 40, 48 };

        public int LabelSize
        {
            get { return DisplaySettings.LabelSize; }
            set
            {
                // Snaps to the nearest allowed size. For example, 35 becomes 32, a distance of 3
                // against 5 for 40. OrderBy is stable, so a tie such as 11 resolves to the earlier
                // and smaller entry, 10.
                var newSize = LabelSizes.OrderBy(candidate => Math.Abs(candidate - value)).First();
                if (DisplaySettings.LabelSize == newSize)
                    return;

                DisplaySettings.LabelSize = newSize;
                OnPropertyChanged(nameof(LabelSize));
                rebuildLabels();
            }
        }

        public bool ShowPieceNames
        {
            get { return DisplaySettings.ShowPieceNames; }
            set { setLabelOption(ref DisplaySettings.ShowPieceNames, value, nameof(ShowPieceNames)); }
        }

        public bool ShowPieceLengths
        {
            get { return DisplaySettings.ShowPieceLengths; }
            set { setLabelOption(ref DisplaySettings.ShowPieceLengths, value, nameof(ShowPieceLengths)); }
        }

        public bool ShowPipeDiameters
        {
            get { return DisplaySettings.ShowPipeDiameters; }
            set { setLabelOption(ref DisplaySettings.ShowPipeDiameters, value, nameof(ShowPipeDiameters)); }
        }

        public bool ShowOutletTypes
        {
            get { return DisplaySettings.ShowOutletTypes; }
            set { setLabelOption(ref DisplaySettings.ShowOutletTypes, value, nameof(ShowOutletTypes)); }
        }

        public bool ShowOutletRunLengths
        {
            get { return DisplaySettings.ShowOutletRunLengths; }
            set { setLabelOption(ref DisplaySettings.ShowOutletRunLengths, value, nameof(ShowOutletRunLengths)); }
        }

        public bool ShowOutletCenterLengths
        {
            get { return DisplaySettings.ShowOutletCenterLengths; }
            set { setLabelOption(ref DisplaySettings.ShowOutletCenterLengths, value, nameof(ShowOutletCenterLengths)); }
        }

        /// <summary>
        /// Shared setter for the label content toggles. The static field is passed by ref so it can
        /// be written directly, and the labels are rebuilt only when the value actually changes.
        /// </summary>
        private void setLabelOption(ref bool setting, bool value, string propertyName)
        {
            if (setting == value)
                return;

            setting = value;
            OnPropertyChanged(propertyName);
            rebuildLabels();
        }

        public Viewport3DX mainView { get; private set; }

        /// <summary>
        /// Holds the spotlight and the Labels group, then one mesh per unique and duplicated
        /// element. GeoIndex stores positions into this collection, so its order matters.
        /// </summary>
        public ObservableElement3DCollection StaticElements { get; private set; } = new ObservableElement3DCollection();
        /// <summary>
        /// Direction cones built by rebuildArrows. They are kept apart from StaticElements so they
        /// can be cleared and recoloured without shifting the GeoIndex positions.
        /// </summary>
        public ObservableElement3DCollection ArrowElements { get; private set; } = new ObservableElement3DCollection();
        public ObservableElement3DCollection MeshData { get; private set; } = new ObservableElement3DCollection();

        public LineGeometry3D Grid { get; private set; }
        public Transform3D GridTransform { get; set; }

        /// <summary>
        /// Initial camera state: it sits at (24, 24, 24) and looks back along (-1, -1, -1) toward
        /// the origin. The spotlight starts from the same values.
        /// </summary>
        private Vector3D camLookDir = new Vector3D(-1, -1, -1);
        private Point3D camPos = new Point3D(24, 24, 24);

        private HelixToolkit.Wpf.SharpDX.SpotLight3D spotlight = new HelixToolkit.Wpf.SharpDX.SpotLight3D();

        /// <summary>
        /// Two-way bound to the camera's LookDirection in setupSpotlight. Each camera change moves
        /// the spotlight direction with it, so the light follows the view.
        /// </summary>
        public Vector3D CamLookDir
        {
            get => camLookDir;
            set
            {
                if (camLookDir != value)
                {
                    camLookDir = value;
                    spotlight.Direction = value;
                }
            }
        }

        /// <summary>
        /// Two-way bound to the camera's Position. The setter keeps the spotlight at the camera's
        /// location.
        /// </summary>
        public Point3D CamPos
        {
            get => camPos;
            set
            {
                if (camPos != value)
                {
                    camPos = value;
                    spotlight.Position = value;
                }
            }
        }

        /// <summary>
        /// Maps an element id from the geometry tables to its index in StaticElements. It is filled
        /// by drawUnique and drawDupes and read by realZoom and drawDupes.
        /// </summary>
        private Dictionary<long, int> GeoIndex = new Dictionary<long, int>();

        public List<TextInfoExt> LabelsText { get; private set; } = new List<TextInfoExt>();
        /// <summary>
        /// Parent group for every billboard text model. ShowLabels turns its rendering on or off
        /// without rebuilding the text.
        /// </summary>
        public GroupModel3D Labels = new GroupModel3D();

        /// <summary>
        /// setupCamera must run before setupSpotlight, because the spotlight bindings attach to
        /// Camera.
        /// </summary>
        public DrawModel(Design3D parent)
        {
            EffectsManager = new DefaultEffectsManager();
            mainView = parent.mainView;

            setupCamera();
            setupSpotlight();
            setupGroupModels();
            setupGrid();
        }

        /// <summary>
        /// Prefers the first ordered line and falls back to the first raw geometry. highlight is
        /// false, so nothing turns green when a design first loads.
        /// </summary>
        internal void firstZoom()
        {
            if (vListData.table.geometry.order.Count > 0)
            {
                realZoom(vListData.table.geometry.order.Keys.First(), false);
                return;
            }

            if (vListData.table.geometry.geometries.Count > 0)
            {
                realZoom(vListData.table.geometry.geometries.Keys.First(), false);
            }
        }

        private void setupCamera()
        {
            var cam = new HelixToolkit.Wpf.SharpDX.OrthographicCamera();
            // The negative near plane, paired with the large far plane, keeps geometry behind the
            // camera position in view, which suits an orthographic camera that is moved around
            // freely.
            cam.FarPlaneDistance = 100000;
            cam.NearPlaneDistance = -100000;
            cam.Width = 1;
            // Z is the up axis, matching the grid generated in the XY plane.
            cam.UpDirection = new Vector3D(0, 0, 1);
            Camera = cam;
        }

        private void setupGrid()
        {
            // Grid in the plane with normal Z, with lines from 0 to 10. The transform shifts it by
            // -5 on X and Y so it is centred on the origin.
            Grid = LineBuilder.GenerateGrid(new System.Numerics.Vector3(0, 0, 1), 0, 10);
            GridTransform = new TranslateTransform3D(-5, -5, -0);
        }

        private void setupGroupModels()
        {
            // Called from the constructor and again from draw after StaticElements is cleared. The
            // spotlight and Labels therefore always occupy the first two slots, ahead of the
            // element meshes.
            Labels.IsRendering = ShowLabels;

            StaticElements.Add(spotlight);
            StaticElements.Add(Labels);
        }

        internal void zoom(long eid)
        {
            realZoom(eid);
        }

        /// <summary>
        /// When highlight is false, the previous highlight is still restored, but lastGeom is left
        /// unchanged, so a later zoom restores the same mesh again.
        /// </summary>
        internal void realZoom(long eid, bool highlight = true)
        {
            //If data hasnt been loaded then return.
            if (!GeoIndex.ContainsKey(eid))
                return;

            // Restores the previously highlighted mesh first, so at most one element is green at a
            // time.
            if (lastGeom != null && lastMaterial != null)
            {
                lastGeom.Material = lastMaterial;
            }

            // Duplicates share the original's geometry, so a duplicate's bounding sphere centre
            // comes from the untransformed geometry and not from where its transform places it.
            HelixToolkit.Wpf.SharpDX.MeshGeometryModel3D geom = StaticElements[GeoIndex[eid]] as HelixToolkit.Wpf.SharpDX.MeshGeometryModel3D;

            // zoom is called with highlight = false when first doing the initial zoom on loading the design from save.
            // in that case we don't want the effect of highlighting the selected element since everything is red
            // following the set up at the end of drawUnique
            if (highlight)
            {
                lastGeom = geom;
                lastMaterial = lastGeom.Material;

                lastGeom.Material = (HelixToolkit.Wpf.SharpDX.Material)DiffuseMaterials.Green;
            }

            Vector3 eventCenter = geom.Geometry.BoundingSphere.Center;
            Point3D center = new Point3D(eventCenter.X, eventCenter.Y, eventCenter.Z);
            // LookAt aims the view at the centre. ZoomExtents then fits a 25-unit box that starts
            // 10 units below the centre on each axis. With a centre at (0, 0, 0), the box spans
            // -10 to 15, and a duration of 0 makes the move instant.
            mainView.LookAt(center, 20);

            var wid = 10.0;
            Rect3D bounds = new Rect3D(center.X - wid, center.Y - wid, center.Z - wid, 25, 25, 25);

            double duration = 0.0;
            mainView.ZoomExtents(bounds, duration);
        }

        /// <summary>
        /// Each duplicate gets a new model that shares the original's Geometry and Material and
        /// adds its own transform. Only duplicates whose original is a unique geometry already
        /// placed by drawUnique are drawn, so drawUnique must run first.
        /// </summary>
        private void drawDupes()
        {
            foreach (KeyValuePair<long, DuplicatedGeometry> pair in vListData.table.geometry.dupes)
            {
                if (GeoIndex.ContainsKey(pair.Value.DuplicateOf) && vListData.table.geometry.geometries.ContainsKey(pair.Value.DuplicateOf))
                {
                    HelixToolkit.Wpf.SharpDX.MeshGeometryModel3D og = StaticElements[GeoIndex[pair.Value.DuplicateOf]] as HelixToolkit.Wpf.SharpDX.MeshGeometryModel3D;
                    HelixToolkit.Wpf.SharpDX.MeshGeometryModel3D child = new HelixToolkit.Wpf.SharpDX.MeshGeometryModel3D();
                    child.Material = og.Material;
                    child.Geometry = og.Geometry;

                    // AxisAngleRotation3D takes degrees, while the stored angles are radians. An
                    // Angle of π/2 becomes 90.
                    double degrees = pair.Value.Angle * 180 / Math.PI;

                    TranslateTransform3D T = new TranslateTransform3D(pair.Value.Offset);

                    Transform3DGroup tg = new Transform3DGroup();

                    // Transform3DGroup applies its children in order. The original's rotation is
                    // undone about its own origin, then the offset is applied, then the
                    // duplicate's rotation about RotateOrigin. Without rotation, only the offset
                    // is applied.
                    if (pair.Value.NeedsRotate)
                    {
                        RotateTransform3D Rori = new RotateTransform3D(new AxisAngleRotation3D(pair.Value.RotateOriginalAxis, -1 * pair.Value.OriginalAngle * 180 / Math.PI), pair.Value.RotateOriginalOrigin);

                        RotateTransform3D R = new RotateTransform3D(new AxisAngleRotation3D(pair.Value.RotateAxis, degrees), pair.Value.RotateOrigin);

                        tg.Children.Add(Rori);
                        tg.Children.Add(T);
                        tg.Children.Add(R);
                    }
                    else
                    {
                        tg.Children.Add(T);
                    }

                    child.Transform = tg;

                    // Records the index before Add so the duplicate's id can be zoomed and
                    // highlighted like any unique element.
                    GeoIndex[pair.Key] = StaticElements.Count;
                    StaticElements.Add(child);
                }
            }
        }

        /// <summary>
        /// The order of steps matters. read() fills the tables, drawUnique builds the lines and
        /// GeoIndex that drawDupes needs, and arrows and labels both need lines.
        /// </summary>
        public void draw()
        {
            StaticElements.Clear();
            MeshData.Clear();
            ArrowElements.Clear();
            LabelsText.Clear();
            GeoIndex.Clear();

            setupGroupModels();

            vListData.table.geometry.read();

            drawUnique();
            drawDupes();
            rebuildArrows();
            rebuildLabels();
        }

        /// <summary>
        /// Decides which end of a line counts as its start. It returns false when the element has
        /// no order entry, no BasicLine, or no usable neighbour. A single line keeps fromStart
        /// true. A line with no Before compares itself with After, and fromStart is true only for
        /// CS_NS or CS_NE. Otherwise it compares with Before, and the test is inverted.
        /// </summary>
        private bool tryGetLinePlacement(long elementId, out BasicLine current, out bool fromStart)
        {
            current = null;
            fromStart = true;

            if (!vListData.table.geometry.order.TryGetValue(elementId, out var order) ||
                !lines.TryGetValue(elementId, out current))
            {
                return false;
            }

            if (order.Single)
            {
                return true;
            }

            if (order.Before < 0)
            {
                if (order.After < 0 || !lines.TryGetValue(order.After, out BasicLine after))
                    return false;

                var distData = current.GetDistData(after);
                fromStart = distData == BasicLine.DISTDATA.CS_NS || distData == BasicLine.DISTDATA.CS_NE;
                return true;
            }

            if (!lines.TryGetValue(order.Before, out BasicLine before))
                return false;

            var wrapDistData = current.GetDistData(before);
            fromStart = wrapDistData != BasicLine.DISTDATA.CS_NS && wrapDistData != BasicLine.DISTDATA.CS_NE;
            return true;
        }

        private void rebuildArrows()
        {
            ArrowElements.Clear();

            // lines is null until the first draw, so toggling arrows before any design is loaded
            // clears the collection and stops there.
            if (!ShowArrows || lines == null || vListData.table.geometry.order == null)
                return;

            foreach (long elementId in vListData.table.geometry.order.Keys)
            {
                if (!tryGetLinePlacement(elementId, out BasicLine current, out bool fromStart))
                    continue;

                addArrow(current, fromStart);
            }
        }

        /// <summary>
        /// Builds every label into LabelsText first, then renders the whole list as billboards.
        /// Lines without a placement are skipped, and so are lines whose enabled options produce
        /// empty text.
        /// </summary>
        private void rebuildLabels()
        {
            LabelsText.Clear();
            // Labels are static after generation, so rebuild them as one batch.
            Labels.Children.Clear();

            if (lines == null || vListData.table.geometry.lineDetails == null)
                return;

            foreach (KeyValuePair<long, vListData.Design3DLineDetail> pair in vListData.table.geometry.lineDetails)
            {
                if (!tryGetLinePlacement(pair.Key, out BasicLine current, out bool fromStart))
                    continue;

                var lineDetail = pair.Value;
                var pieceLabel = buildPieceLabel(lineDetail);
                if (pieceLabel.Length > 0)
                {
                    LabelsText.Add(new TextInfoExt
                    {
                        Text = pieceLabel,
                        Origin = current.OffsetPointAt(0.5f, fromStart, 1f),
                        Size = LabelSize,
                    });
                }

                // A missing or non-positive length would make the division below meaningless or a
                // division by zero, so outlets are skipped for such lines while the piece label is
                // kept.
                if (!lineDetail.Length.HasValue || lineDetail.Length.Value <= 0)
                    continue;

                foreach (var outlet in lineDetail.Outlets)
                {
                    if (!outlet.RunLength.HasValue)
                        continue;

                    // Converts the outlet's run length into a fraction of the line. A run of 3 on
                    // a line of length 12 gives 0.25. Values outside 0 to 1 are dropped because
                    // they fall off the line.
                    var normalizedLocation = outlet.RunLength.Value / lineDetail.Length.Value;
                    if (normalizedLocation < 0 || normalizedLocation > 1)
                        continue;

                    var outletLabel = buildOutletLabel(outlet);
                    if (outletLabel.Length == 0)
                        continue;

                    LabelsText.Add(new TextInfoExt
                    {
                        Text = outletLabel,
                        Origin = current.OffsetPointAt((float)normalizedLocation, fromStart, 2f),
                        Size = LabelSize,
                    });
                }
            }

            // HelixToolkit also has hard bitmap dimension limits.  Split a very
            // large design label set instead of silently losing every label.
            addLabelBatch(LabelsText);

            Labels.IsRendering = ShowLabels;
        }

        /// <summary>
        /// Tries to render the whole list into one 2048 by 2048 billboard image. If that returns
        /// null, the list is split in half recursively. For example, 5 labels split into 2 and 3,
        /// then 1 and 1, and 1 and 2. A lone label falls back to a single-text billboard in black,
        /// so each call either adds models or returns on an empty list.
        /// </summary>
        private void addLabelBatch(List<TextInfoExt> text)
        {
            if (text.Count == 0)
                return;

            var billboard = text.ToBillboardImage3D(EffectsManager, 2048, 2048);
            if (billboard != null)
            {
                Labels.Children.Add(new BillboardTextModel3D
                {
                    Geometry = billboard,
                });
                return;
            }

            if (text.Count == 1)
            {
                var info = text[0];
                Labels.Children.Add(new BillboardTextModel3D
                {
                    Geometry = new BillboardSingleText3D
                    {
                        TextInfo = info,
                        FontSize = info.Size,
                        FontFamily = info.FontFamily,
                        FontWeight = info.FontWeight,
                        FontStyle = info.FontStyle,
                        FontColor = new HelixToolkit.Maths.Color4(0, 0, 0, 1),
                    },
                });
                return;
            }

            // A very long label set may exceed GDI's bitmap dimension ceiling.
            // Halve recursively until the rendered text fits in one texture.
            var midpoint = text.Count / 2;
            addLabelBatch(text.GetRange(0, midpoint));
            addLabelBatch(text.GetRange(midpoint, text.Count - midpoint));
        }

        internal void refreshLabels()
        {
            rebuildLabels();
        }

        /// <summary>
        /// Joins the enabled parts with new lines. With every option off or every field blank, the
        /// result is empty and rebuildLabels adds no label.
        /// </summary>
        private string buildPieceLabel(vListData.Design3DLineDetail detail)
        {
            var lines = new List<string>();

            if (ShowPieceNames && !string.IsNullOrWhiteSpace(detail.Name))
                lines.Add(detail.Name);

            if (ShowPieceLengths && detail.Length.HasValue)
                lines.Add($"Length: {vListUtils.convert.DoubleToFeetString(detail.Length.Value, false)}");

            if (ShowPipeDiameters && !string.IsNullOrWhiteSpace(detail.Diameter))
                lines.Add($"Diameter: {formatDiameter(detail.Diameter)}");

            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// Returns empty only when all three outlet options are off. Otherwise the localized title
        /// with the outlet id is always the first line.
        /// </summary>
        private string buildOutletLabel(vListData.Design3DOutletDetail outlet)
        {
            if (!ShowOutletTypes && !ShowOutletRunLengths && !ShowOutletCenterLengths)
                return "";

            var lines = new List<string>();
            var outletTitle = $"{ZenbeRel.res.Str("Outlet")} {outlet.OutletId}";

            if (ShowOutletTypes)
            {
                // Description and size are joined with a space, and blank values are skipped. If
                // both are blank, the title has no colon suffix.
                var outletDetails = string.Join(" ", new[]
                {
                    outlet.Description,
                    outlet.Size,
                }.Where(value => !string.IsNullOrWhiteSpace(value)));
                if (outletDetails.Length > 0)
                    outletTitle += $": {outletDetails}";
            }
            lines.Add(outletTitle);

            if (ShowOutletRunLengths && outlet.RunLength.HasValue)
                lines.Add($"Run: {vListUtils.convert.DoubleToFeetString(outlet.RunLength.Value, false)}");

            if (ShowOutletCenterLengths && outlet.CenterLength.HasValue)
                lines.Add($"Center: {vListUtils.convert.DoubleToFeetString(outlet.CenterLength.Value, false)}");

            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// Adds the unit only when it is absent. In metric, "25" becomes "25 mm" and "25MM" stays
        /// unchanged. Otherwise "2" becomes 2 followed by an inch mark.
        /// </summary>
        private static string formatDiameter(string diameter)
        {
            if (ConvertMetricImperial.isMetric)
                return diameter.EndsWith("mm", StringComparison.OrdinalIgnoreCase)
                    ? diameter
                    : $"{diameter} mm";

            return diameter.EndsWith("\"") ? diameter : $"{diameter}\"";
        }

        /// <summary>
        /// Places one cone in StaticElements, with a fixed label of size 22, at the midpoint of
        /// each ordered line. It uses the same neighbour tests as tryGetLinePlacement, but when the
        /// start end is not chosen it measures from the far end at 1 - 0.5 instead of flipping the
        /// direction.
        /// </summary>
        private void setLabels()
        {
            foreach (KeyValuePair<long, vListData.LineOrder> pair in vListData.table.geometry.order)
            {
                // Important to calculate the start of the line always.
                if (pair.Value.Before >= 0 || pair.Value.After >= 0 || pair.Value.Single)
                {
                    if (lines.ContainsKey(pair.Key))
                    {
                        BasicLine target = lines[pair.Key];

                        float lnw = 0.5f;

                        // The 0.05 is added to the line diameter so the cone is slightly wider
                        // than the pipe it sits on.
                        double d = target.Diameter + 0.05;
                        Vector3 origin;
                        Vector3 start;
                        Vector3 end;
                        if (pair.Value.Single)
                        {
                            origin = target.OffsetPointAt(lnw, true, 1);
                            start = target.PointAt(lnw, true);
                            end = target.EndPointAt(lnw, true);
                        } else if (pair.Value.Before < 0)
                        {
                            var after = lines[pair.Value.After];
                            BasicLine.DISTDATA dd = target.GetDistData(after);
                            if (dd == BasicLine.DISTDATA.CS_NS || dd == BasicLine.DISTDATA.CS_NE)
                            {
                                origin = target.OffsetPointAt(lnw, true, 1);
                                start = target.PointAt(lnw, true);
                                end = target.EndPointAt(lnw, true);
                            }
                            else
                            {
                                origin = target.OffsetPointAt(1.0f - lnw, false, 1);
                                start = target.PointAt(1.0f - lnw, false);
                                end = target.EndPointAt(1.0f - lnw, false);
                            }
                        } else
                        {
                            var before = lines[pair.Value.Before];
                            BasicLine.DISTDATA dd = target.GetDistData(before);
                            if (dd == BasicLine.DISTDATA.CS_NS || dd == BasicLine.DISTDATA.CS_NE)
                            {
                                origin = target.OffsetPointAt(1.0f - lnw, false, 1);
                                start = target.PointAt(1.0f - lnw, false);
                                end = target.EndPointAt(1.0f - lnw, false);
                            }
                            else
                            {
                                origin = target.OffsetPointAt(lnw, true, 1);
                                start = target.PointAt(lnw, true);
                                end = target.EndPointAt(lnw, true);
                            }
                        }

                        addArrow(start, end, target, d);
                        LabelsText.Add(new TextInfoExt
                        {
                            Text = vListData.table.geometry.labels[pair.Key],
                            Origin = origin,
                            Size = 22,
                        });
                    }
                }
            }
        }

        private void setLabelsOld()
        {
        }

        /// <summary>
        /// Cylindrical lines keyed by element id, created by drawUnique only for ids that have a
        /// label. It stays null until the first draw.
        /// </summary>
        Dictionary<long, BasicLine> lines;
        private void drawUnique()
        {
            lines = new Dictionary<long, BasicLine>();
            foreach (KeyValuePair<long, ExtractedGeometry> pair in vListData.table.geometry.geometries)
            {
                var builder = new MeshBuilder();
                // For this family type, a lone triangle encodes a cylinder rather than a face: the
                // first two points are the axis ends, and the X of the third point is passed as
                // the diameter.
                if (pair.Value.FamilyType == -2008044 && pair.Value.MeshTriangles.Count == 1)
                {
                    Triangle tri = pair.Value.MeshTriangles[0];
                    builder.AddCylinder(tri.points[0], tri.points[1], tri.points[2].X, 32);
                    if (vListData.table.geometry.labels.ContainsKey(pair.Value.Id))
                    {
                        lines[pair.Value.Id] = new BasicLine(tri.points[0], tri.points[1], tri.points[2].X);
                    }
                }
                else
                {
                    foreach (Triangle tri in pair.Value.MeshTriangles)
                    {
                        builder.AddTriangle(tri.points[0], tri.points[1], tri.points[2]);
                    }
                }

                HelixToolkit.Wpf.SharpDX.MeshGeometryModel3D item = new HelixToolkit.Wpf.SharpDX.MeshGeometryModel3D();
                item.Geometry = Converter.ToMeshGeometry3D(builder);

                // The material is chosen by family type: one value gets black plastic, another
                // gets polished silver, and everything else is red.
                if (pair.Value.FamilyType == -2008044)
                {
                    item.Material = (HelixToolkit.Wpf.SharpDX.Material)DiffuseMaterials.BlackPlastic;
                }
                else if (pair.Value.FamilyType == -2008049)
                {
                    item.Material = (HelixToolkit.Wpf.SharpDX.Material)DiffuseMaterials.PolishedSilver;
                }
                else
                {
                    item.Material = (HelixToolkit.Wpf.SharpDX.Material)DiffuseMaterials.Red;
                }

                GeoIndex[pair.Key] = StaticElements.Count;
                StaticElements.Add(item);

            }
        }

        /// <summary>
        /// Older cone builder used by setLabels. The cone height depends only on whether the line
        /// is longer than 1, and the material is always red. The cone is added to StaticElements,
        /// so it is cleared only by draw.
        /// </summary>
        private void addArrow(Vector3 start, Vector3 end, BasicLine line, double diameter = 0.5)
        {
            var builder = new MeshBuilder();

            HelixToolkit.Wpf.SharpDX.MeshGeometryModel3D child = new HelixToolkit.Wpf.SharpDX.MeshGeometryModel3D();

            double cone_height = ((line.Length > 1) ? 0.5 : 0.1);
            builder.AddCone(start, line.Direction, (float)(diameter * 0.75), (float)(diameter * 0.3), (float)cone_height, true, true, 32);

            child.Geometry = Converter.ToMeshGeometry3D(builder);
            child.Material = (HelixToolkit.Wpf.SharpDX.Material)DiffuseMaterials.Red;

            StaticElements.Add(child);
        }

        /// <summary>
        /// Builds one cone at the middle of the line, pointing along or against it according to
        /// fromStart. Lines of zero length produce nothing.
        /// </summary>
        private void addArrow(BasicLine line, bool fromStart)
        {
            if (line.Length <= 0)
                return;

            var diameter = line.Diameter + 0.05;
            // Scales the base height and then caps it at 40% of the length. For example, length 10
            // at scale 2 gives 1.0, under the cap of 4. Length 1.2 at scale 3 gives 1.5, which is
            // capped to 0.48.
            var coneHeight = (line.Length > 1 ? 0.5 : 0.1) * ArrowScale;

            // Keep the cone proportionate for very short segments.
            coneHeight = Math.Min(coneHeight, line.Length * 0.4);
            if (coneHeight <= 0)
                return;

            var origin = line.PointAt(0.5f, fromStart);
            var direction = fromStart ? line.Direction : line.ReverseDirection;

            var builder = new MeshBuilder();
            builder.AddCone(
                origin,
                direction,
                (float)(diameter * 0.75 * ArrowScale),
                (float)(diameter * 0.3 * ArrowScale),
                (float)coneHeight, true, true, 32);

            ArrowElements.Add(new HelixToolkit.Wpf.SharpDX.MeshGeometryModel3D
            {
                Geometry = Converter.ToMeshGeometry3D(builder),
                Material = createArrowMaterial(),
            });
        }

        /// <summary>
        /// One new material instance is shared by every arrow. Models of other types in the
        /// collection are left untouched.
        /// </summary>
        private void updateArrowMaterials()
        {
            var material = createArrowMaterial();
            foreach (var item in ArrowElements)
            {
                if (item is HelixToolkit.Wpf.SharpDX.MeshGeometryModel3D arrow)
                    arrow.Material = material;
            }
        }

        private HelixToolkit.Wpf.SharpDX.Material createArrowMaterial()
        {
            var selectedColor = ArrowColor;
            // Converts byte channels to the 0 to 1 range that Color4 expects. Orange (255, 165, 0)
            // becomes about (1, 0.647, 0).
            var materialColor = new HelixToolkit.Maths.Color4(selectedColor.R / 255f, selectedColor.G / 255f, selectedColor.B / 255f, selectedColor.A / 255f);
            return new HelixToolkit.Wpf.SharpDX.PhongMaterial
            {
                DiffuseColor = materialColor,
                AmbientColor = materialColor,
            };
        }


        /// <summary>
        /// TwoWay bindings push camera movement into CamPos and CamLookDir, whose setters move the
        /// spotlight. The light therefore acts as a headlight at the camera. An outer angle of 180
        /// gives it a wide cone.
        /// </summary>
        public void setupSpotlight()
        {
            var camPosBinding = new System.Windows.Data.Binding("CamPos");
            camPosBinding.Source = this;
            camPosBinding.Mode = System.Windows.Data.BindingMode.TwoWay;
            System.Windows.Data.BindingOperations.SetBinding(Camera, HelixToolkit.Wpf.SharpDX.ProjectionCamera.PositionProperty, camPosBinding);

            var camLookDirBinding = new System.Windows.Data.Binding("CamLookDir");
            camLookDirBinding.Source = this;
            camLookDirBinding.Mode = System.Windows.Data.BindingMode.TwoWay;
            System.Windows.Data.BindingOperations.SetBinding(Camera, HelixToolkit.Wpf.SharpDX.ProjectionCamera.LookDirectionProperty, camLookDirBinding);

            spotlight.Color = Colors.White;
            spotlight.Position = camPos;
            spotlight.Direction = camLookDir;
            spotlight.OuterAngle = 180;
            spotlight.InnerAngle = 0;
            spotlight.Range = 1000;
        }
    }
}
