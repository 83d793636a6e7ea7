/*
 * Generates a schematic sprinkler pipe network from the generator options in pgo, shows it as
 * nodes and pipes in a Helix 3D viewport, and writes the result into the calculation tables. Init
 * must run before anything else. Each call to draw then rebuilds everything: empty clears the view
 * and collections, the source and riser nodes are placed, drawTree, drawGrid or drawLoop adds
 * mains, branches and sprinklers through addPipe, updateSprinklers marks the design-area
 * sprinklers, and the labels are refreshed. The shared state is the nodes dictionary, keyed by
 * generated names such as BL3R or RN1L, plus the pipes list; later steps find nodes by rebuilding
 * those same name strings. createPipeTable only persists what the last draw left in nodes, pipes
 * and design_areas, so it must come after draw.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using HelixToolkit.Wpf;
using BelsaVia;
using ZenbeRel;
using vCalc;
using vCalc.Calculations;
using vCalcData;

namespace vCalc.Managers
{
    /// <summary>
    /// Holds one generated network at a time. mainView and HasInit are public fields that no method
    /// here assigns, so the owner must set them. draw returns at once while HasInit is false, and
    /// empty, EnsureLabelManager and setupSpotlight all work on mainView. The calls this code
    /// depends on come in the order constructor, Init, then draw, with createPipeTable only after a
    /// draw.
    /// </summary>
    public class PipeManager
    {
        public PipeGenerator3D form;
        /// <summary>
        /// Backing store for PipeSizes. setPipeSizes refills this same instance rather than
        /// replacing it, so a holder of the collection receives Clear and Add change notifications
        /// instead of a new object.
        /// </summary>
        public ObservableCollection<KeyValuePair<string, long>> pipesizes;
        public ProxyPGO pgo;
        public HelixViewport3D mainView;
        /// <summary>
        /// Passed unchanged to every SimpleDrawNode that the draw methods create.
        /// </summary>
        public SimpleDrawOptions draw_options;

        /// <summary>
        /// Every generated node, keyed by its name. The draw methods write with the indexer, so
        /// building the same name twice replaces the earlier node without error. Labels,
        /// updateSprinklers and createPipeTable all find nodes by rebuilding the same name strings.
        /// </summary>
        private Dictionary<string, SimpleDrawNode> nodes = new Dictionary<string, SimpleDrawNode>();
        /// <summary>
        /// Maps a design-area name to the names of the sprinkler nodes it contains.
        /// updateSprinklers fills it, and createPipeTable turns each entry into a design-area row
        /// with its sprinklers.
        /// </summary>
        private Dictionary<string, List<string>> design_areas = new Dictionary<string, List<string>>();
        /// <summary>
        /// Pipes in creation order. Only addPipe appends to this list, and createPipeTable writes
        /// it in bulk.
        /// </summary>
        private List<SimpleDrawPipe> pipes = new List<SimpleDrawPipe>();

        /// <summary>
        /// Reset to 1 at the start of each draw and post-incremented for every node, so node ids
        /// run 1, 2, 3 and so on in creation order: SRC always gets 1, and UG or BOR gets 2.
        /// </summary>
        private long next_node_id = 1;
        private SunLight sun = new SunLight();
        private ModelVisual3D lights = new ModelVisual3D();
        private ModelVisual3D spotlight = new ModelVisual3D();
        private DefaultLights dl = new DefaultLights();
        private GridLinesVisual3D grid = new GridLinesVisual3D();

        /// <summary>
        /// White spotlight whose Position and Direction are moved by the CamPos and CamLookDir
        /// setters. It starts at the origin with a zero direction until the camera bindings from
        /// setupSpotlight write real values.
        /// </summary>
        private SpotLight spot = new SpotLight(
            Colors.White,
            new Point3D(0, 0, 0),
            new Vector3D(0, 0, 0),
            180,
            0
        );

        // =================================================================
        // MAIN CAMERA
        private Vector3D camLookDir = new Vector3D(-10, -10, -10);
        private Point3D camPos = new Point3D(-10, -10, -10);

        /// <summary>
        /// Target of the two-way binding on the camera's LookDirection. A changed value is copied
        /// into the spotlight direction; an equal value leaves the spotlight untouched.
        /// </summary>
        public Vector3D CamLookDir
        {
            get => camLookDir;
            set
            {
                if (camLookDir != value)
                {
                    camLookDir = value;
                    spot.Direction = value;
                }
            }
        }

        /// <summary>
        /// Same pattern as CamLookDir, for the camera Position. Each change moves the spotlight to
        /// the camera, so together with CamLookDir the light shines from the viewpoint along the
        /// view direction.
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
        /// Gate checked at the top of draw. Nothing in this class sets it, so drawing stays
        /// disabled until the owner sets it to true.
        /// </summary>
        public bool HasInit;

        /// <summary>
        /// Exposes the collection that setPipeSizes fills.
        /// </summary>
        public ObservableCollection<KeyValuePair<string, long>> PipeSizes
        {
            get => pipesizes;
            set { }
        }

        public Model3D Model { get; set; }

        /// <summary>
        /// Stores only the parent form and an empty size list. pgo and draw_options stay null until
        /// Init, so setPipeSizes and draw depend on Init having run first.
        /// </summary>
        public PipeManager(PipeGenerator3D parent)
        {
            form = parent;
            pipesizes = new ObservableCollection<KeyValuePair<string, long>>();
        }

        /// <summary>
        /// pgo is assigned before setPipeSizes because that call reads pgo.BranchSchGID. The light
        /// and grid setup only touch fields initialised at construction.
        /// </summary>
        public void Init(SimpleDrawOptions sdo, ProxyPGO pgo)
        {
            draw_options = sdo;
            this.pgo = pgo;

            setPipeSizes();
            setupAmbientLights();
            setupGrid();
        }

        /// <summary>
        /// Creates the label manager lazily and at most once. It does nothing while mainView is
        /// null, so the first call after mainView is assigned builds it. getLabelCandidates is
        /// handed over as a delegate, so the candidates come from the nodes dictionary as it is
        /// when the delegate runs, not from a copy taken here.
        /// </summary>
        public void EnsureLabelManager()
        {
            if (labelManager != null || mainView == null)
                return;

            labelManager = new LabelManager(mainView);
            labelManager.SetCandidateProvider(getLabelCandidates);
        }

        // ==============================================================================
        // MANAGE LIGHTS AND VISUALS
        // ==============================================================================
        public void setPipeSizes()
        {
            // Cleared first, so a later call with a different pgo.BranchSchGID replaces the list
            // instead of appending to it.
            pipesizes.Clear();
            // ToList takes a snapshot of what form.getPipeSizes returns before the items are added
            // one by one.
            List<KeyValuePair<string, long>> tsizes = form.getPipeSizes(pgo.BranchSchGID).ToList();
            foreach (KeyValuePair<string, long> sz in tsizes)
            {
                pipesizes.Add(sz);
            }
        }

        /// <summary>
        /// Default 100 by 100 grid with one-unit line spacing. empty overwrites Length, Width and
        /// Center from the options on every redraw.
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
        /// Needs mainView and its Camera to exist. The spotlight is wrapped in a Model3DGroup
        /// inside the spotlight visual, which empty re-adds to the viewport on each draw.
        /// </summary>
        public void setupSpotlight()
        {
            Model3DGroup group = new Model3DGroup();
            group.Children.Add(spot);
            // TwoWay bindings with this object as source. When the camera's Position or
            // LookDirection changes, WPF writes the new value into CamPos or CamLookDir, and those
            // setters move the spotlight so the light follows the camera.
            Binding binding1 = new Binding("CamPos");
            binding1.Source = this;
            binding1.Mode = BindingMode.TwoWay;
            BindingOperations.SetBinding(mainView.Camera, ProjectionCamera.PositionProperty, binding1);
            Binding binding2 = new Binding("CamLookDir");
            binding2.Source = this;
            binding2.Mode = BindingMode.TwoWay;
            BindingOperations.SetBinding(mainView.Camera, ProjectionCamera.LookDirectionProperty, binding2);

            spotlight.Content = group;
        }

        /// <summary>
        /// Builds a single white ambient light inside the lights visual.
        /// </summary>
        private void setupAmbientLights()
        {
            AmbientLight ambient_light = new AmbientLight(Color.FromRgb(255, 255, 255));
            Model3DGroup grp = new Model3DGroup();
            grp.Children.Add(ambient_light);
            lights.Content = grp;
        }

        // ==============================================================================
        // MANAGE LABELS
        // ==============================================================================
        public LabelManager labelManager;

        /// <summary>
        /// Public entry point that does the same as refreshLabels.
        /// </summary>
        public void updateLabels()
        {
            refreshLabels();
        }

        public void updateNodeLabels()
        {
        }

        /// <summary>
        /// Clears the label manager, the generated nodes and pipes, and every child of the
        /// viewport. design_areas is left alone here; updateSprinklers clears it. With reAdd false
        /// the viewport stays empty. Otherwise dl, the spotlight and a grid resized from pgo go
        /// back in, so pgo must be set.
        /// </summary>
        public void empty(bool reAdd = true)
        {
            if (labelManager != null)
                labelManager.Clear();

            nodes.Clear();
            pipes.Clear();
            this.mainView.Children.Clear();

            if (!reAdd)
                return;

            this.mainView.Children.Add(dl);
            this.mainView.Children.Add(spotlight);
            // Size the grid to fit the pipe system footprint
            grid.Length = Math.Ceiling(pgo.SprinklerQty * pgo.SprinklerSpacingI);
            // Example: 8 sprinklers at spacing 10 give a Length of 80, and 3 branches at spacing
            // 10 give a Width of 30. Math.Ceiling rounds fractional spans up, so 7.5 becomes 8.
            grid.Width = Math.Ceiling(pgo.BranchQty * pgo.BranchSpacingI);
            // Center the grid on the middle of the branches
            grid.Center = new Point3D(0, (pgo.BranchQty * pgo.BranchSpacingI) / 2.0, 0);
            // Branches start at Y = BranchSpacingI / 2 and step by BranchSpacingI. With 3 branches
            // at spacing 10 they sit at Y = 5, 15 and 25, and the grid centre set above is Y = 15,
            // the middle of that 30-unit span.
            this.mainView.Children.Add(grid);
        }

        /// <summary>
        /// Releases only the label manager; the viewport children and the collections are left as
        /// they are.
        /// </summary>
        public void Dispose()
        {
            if (labelManager != null)
                labelManager.Dispose();
        }

        /// <summary>
        /// Rebuilds the whole drawing from pgo. empty clears the previous nodes, pipes and visuals;
        /// then the source and riser nodes are placed, one layout method adds the mains, branches
        /// and sprinklers, design-area sprinklers are marked, and labels are refreshed.
        /// </summary>
        public void draw()
        {
            if (!HasInit)
                return;

            empty();
            // Replaces ocSizing with a copy sorted by ascending NumSprinklers. The telescope
            // searches in drawGrid, drawLoop and drawTree walk this list forward and stop at the
            // first entry with enough sprinklers. Only this order makes that entry the smallest
            // size that fits.
            pgo.ocSizing = new ObservableCollection<SizeOption>(pgo.ocSizing.OrderBy(s => s.NumSprinklers).ToList());

            // X offset shared by SRC, UG, BOR and the top node, so the riser stands over the main
            // the layout attaches to it. It stays 0 for TREE, whose main runs along X = 0, and for
            // centred GRID, whose mains sit symmetrically at plus and minus min_depth.
            double min_depth = 0;
            string top_node_name = "TOR";

            if (pgo.LayoutMethod == PipeGeneratorOptions.LayoutType.LOOP && pgo.MainLocation == PipeGeneratorOptions.MainLocationType.CENTERED)
            {
                // Loop example: with 7 sprinklers at spacing 10, 7 / 2 is 3 by integer division,
                // which is odd, and 7 is odd, so the riser moves to X = 5. drawLoop then puts MNL
                // at -10 and MNR at 20, whose midpoint is 5. With 6 or 8 sprinklers the offset is
                // 0 and the mains are symmetric.
                min_depth = (pgo.SprinklerQty / 2) % 2 != 0 && (pgo.SprinklerQty % 2 != 0) ? pgo.SprinklerSpacingI / 2 : 0;
            }
            else if (pgo.LayoutMethod == PipeGeneratorOptions.LayoutType.GRID && pgo.MainLocation == PipeGeneratorOptions.MainLocationType.SIDE)
            {
                // Side-main grid: puts the riser over the +min_depth main, using the same formula
                // drawGrid uses for its mains. Example with spacing 10 and 8 sprinklers: 10 × 7 /
                // 2 = 35; with 2 outriggers this becomes 35 - 10 - 5 = 20, and with none 35 + 1 =
                // 36.
                min_depth = pgo.SprinklerSpacingI * (pgo.SprinklerQty - 1);
                min_depth /= 2;

                // Subtract the remainder of main offset after having each outrigger offset by 1 from the previous
                if (pgo.OutriggerQty > 0)
                {
                    min_depth -= (pgo.OutriggerQty - 1) * pgo.SprinklerSpacingI;
                    min_depth -= pgo.SprinklerSpacingI / 2; // Remainder of adding offsets
                }
                else
                    min_depth++; // No Outriggers, have to add 1ft manually
            }

            // Start Nodes
            next_node_id = 1;
            // The source sits UndergroundLengthI back along negative Y from the riser line at Y =
            // 0, at underground elevation.
            nodes["SRC"] = new SimpleDrawNode(next_node_id++, "SRC", new Point3D(min_depth, pgo.UndergroundLengthI * -1, pgo.UndergroundElevationI), draw_options);
            nodes["SRC"].setNodeType(SimpleDrawNode.NodeType.SOURCE);

            // Check whether it's underground or not
            bool below_ground = Math.Abs(pgo.RiserElevationI - pgo.UndergroundElevationI) < 0.01;

            // below_ground is true when the riser and underground elevations match within 0.01.
            // Then one underground pipe runs from SRC to BOR. Otherwise a UG node at underground
            // elevation under the riser splits it into a level run from SRC to UG and a vertical
            // one from UG to BOR.
            if (below_ground)
                nodes["BOR"] = new SimpleDrawNode(next_node_id++, "BOR", new Point3D(min_depth, 0, pgo.UndergroundElevationI), draw_options);
            else
            {
                nodes["UG"] = new SimpleDrawNode(next_node_id++, "UG", new Point3D(min_depth, 0, pgo.UndergroundElevationI), draw_options);
                nodes["BOR"] = new SimpleDrawNode(next_node_id++, "BOR", new Point3D(min_depth, 0, pgo.RiserElevationI), draw_options);
            }

            // Set TOR label back a tad for grid, so the two main lines are next to each other
            if (pgo.LayoutMethod == PipeGeneratorOptions.LayoutType.GRID && pgo.MainLocation == PipeGeneratorOptions.MainLocationType.SIDE)
                top_node_name = "MNC";

            // Top of the riser, at main elevation. drawTree, drawLoop and centred drawGrid attach
            // to it as TOR, while side-main drawGrid picks it up as MNC, its first right-side main
            // node. The name chosen here must match the one those methods look up.
            nodes[top_node_name] = new SimpleDrawNode(next_node_id++, top_node_name, new Point3D(min_depth, 0, pgo.MainElevationI), draw_options);

            // End Nodes

            // Start Pipes
            if (below_ground)
                addPipe(nodes["SRC"], nodes["BOR"], SimpleDrawPipe.PipeType.UNDERGROUND);
            else
            {
                addPipe(nodes["SRC"], nodes["UG"], SimpleDrawPipe.PipeType.UNDERGROUND);
                addPipe(nodes["UG"], nodes["BOR"], SimpleDrawPipe.PipeType.UNDERGROUND);
            }

            // Riser from BOR to the top node; every layout continues from that top node.
            addPipe(nodes["BOR"], nodes[top_node_name], SimpleDrawPipe.PipeType.RISER);
            // End Pipes


            // Determine if it's Tree, Grid or Loop, and draw the pipe nodes up accordingly
            if (pgo.LayoutMethod == PipeGeneratorOptions.LayoutType.TREE)
                drawTree();
            else if (pgo.LayoutMethod == PipeGeneratorOptions.LayoutType.GRID)
                drawGrid();
            else if (pgo.LayoutMethod == PipeGeneratorOptions.LayoutType.LOOP)
                drawLoop();

            // Runs after the layout because it looks up sprinklers by the names the layout built.
            // It runs before refreshLabels, so sprinklers it marks as FLOWINGSPRINKLER get that
            // label priority in the same refresh.
            updateSprinklers(); // Generate design area node names before creating the pipe table
            refreshLabels();
        }

        // ==============================================================================
        // LABEL MANAGEMENT
        // ==============================================================================
        // All nodes are registered as label candidates.

        public void refreshLabels()
        {
            // Creates the manager on first use; while mainView is still null, nothing is
            // refreshed.
            EnsureLabelManager();
            if (labelManager == null)
                return;

            labelManager.InvalidateCandidates();
            labelManager.Refresh();
        }

        /// <summary>
        /// Yields the candidate of each node whose GetLabelCandidate returns non-null, in
        /// dictionary order. The sequence is lazy, so nodes are read each time it is enumerated.
        /// </summary>
        private IEnumerable<LabelCandidate> getLabelCandidates()
        {
            foreach (KeyValuePair<string, SimpleDrawNode> kv in nodes)
            {
                SimpleDrawNode node = kv.Value;
                // The first matching test sets the priority. A SOURCE node gets 950 even if it is
                // significant, a flowing sprinkler 925, any other significant node 900, a plain
                // NODE 300 and everything else 100.
                int priority = 100;
                if (node.nt == SimpleDrawNode.NodeType.SOURCE)
                    priority = 950;
                else if (node.nt == SimpleDrawNode.NodeType.FLOWINGSPRINKLER)
                    priority = 925;
                else if (node.IsSignificant)
                    priority = 900;
                else if (node.nt == SimpleDrawNode.NodeType.NODE)
                    priority = 300;

                LabelCandidate candidate = node.GetLabelCandidate(priority);
                if (candidate != null)
                    yield return candidate;
            }
        }

        // ==============================================================================
        // DRAWING FUNCTIONS BY LAYOUT
        // ==============================================================================
        // DRAW GRID
        private void drawGrid()
        {
            // Builds the gridded layout. Mains sit at plus and minus min_depth. Each branch has
            // outrigger sprinklers running outward past each main, plus free sprinklers between
            // the mains that are fed from both ends. L_offset adds a riser nipple between main and
            // branch elevation. T_offset true joins sprinklers straight onto the branch; false
            // hangs each one on a drop from a node at branch elevation.
            bool L_offset = true;
            bool T_offset = true;

            // If main and branch elevations are equal, don't create an offset.
            if (Math.Abs(pgo.MainElevationI - pgo.BranchElevationI) <= 0.02)
            {
                L_offset = false;
            }

            // If sprinkler and branch elevations differ, connect the sprinklers through drops.
            if (Math.Abs(pgo.SprinklerElevationI - pgo.BranchElevationI) > 0.02)
            {
                T_offset = false;
            }

            // In case of a second main, these variables are the main node names and the side suffixes.
            string main_peak_node = "MNL";
            // A centred main uses these names and suffixes as they are; the SIDE case below
            // renames them to MNF/MNC and F/C. main_peak_node and second_peak_node then advance
            // branch by branch to the last node on each main.
            string second_peak_node = "MNR";
            string main_side_n = "L";
            string second_side_n = "R";

            // Set an offset depending on sprinkler spacing
            double elbow_tee_offset = pgo.SprinklerSpacingI / 2;

            // Set main elevations
            double main_r_z = pgo.MainElevationI;
            // Main elevations for the two sides. With slope, main_r_z switches to pgo.gFMELI, and
            // both are recomputed on each branch from their own rates.
            double main_l_z = pgo.MainElevationI;

            // Reset offset
            double min_depth = pgo.SprinklerSpacingI * (pgo.SprinklerQty - 1);
            // Same min_depth as draw computes for a side-main grid, so the riser lines up with the
            // +min_depth main. Example with spacing 10 and 8 sprinklers: 35, then 20 with 2
            // outriggers. That puts outrigger sprinklers at ±25 and ±35 and free ones at 15, 5, -5
            // and -15.
            min_depth /= 2;

            // Subtract the remainder of main offset after having each outrigger offset by 1 from the previous
            if (pgo.OutriggerQty > 0)
            {
                min_depth -= (pgo.OutriggerQty - 1) * pgo.SprinklerSpacingI;
                min_depth -= elbow_tee_offset; // Remainder of adding offsets
            }
            else
            {
                min_depth++; // No Outriggers, have to add 1ft manually
                // With no outriggers min_depth is 36 in that example, and the first free sprinkler
                // sits 1 unit in, at 35. The rest follow at 25 down to -35, the same symmetric
                // positions as in the outrigger case.
                elbow_tee_offset = 1;
            }

            // These are in case of slope
            double adder = 0;
            // adder and second_adder are the slope rises over the one-unit extension past branch 1
            // used by the onramp nodes, and they stay 0 without slope. l_z and r_z are the branch
            // elevations, recomputed on each branch when sloped.
            double second_adder = 0;
            double l_z = pgo.BranchElevationI;
            double r_z = pgo.BranchElevationI;

            if (pgo.Slope) // If there is a slope, add to the initial z values
            {
                // With slope, the nipple flags are also tested against pgo.RNLI and pgo.SPKD. A
                // near-zero pgo.RNLI removes the nipples and a non-zero pgo.SPKD forces drops;
                // these tests can only turn flags off.
                main_r_z = pgo.gFMELI;

                // Convert in to ft
                adder = 1 * (pgo.gCMSLI / 12);

                // Set initial slope offset
                second_adder = 1 * (pgo.gFMSLI / 12);

                // Set nipple_run to false if Nipple_Run_Length is 0, and the pipe will turn
                if (Math.Abs(pgo.RNLI) <= .02)
                    L_offset = false;

                // Set nipple_drop to false if Sprinkler_Drop is not 0
                if (Math.Abs(pgo.SPKD) > .02)
                    T_offset = false;
            }

            // Depending on the selected MainLocation, either add just one, or the right and left mains
            if (pgo.MainLocation == PipeGeneratorOptions.MainLocationType.CENTERED)
            {
                // Centred main: MNR goes at +min_depth and MNL at -min_depth, each fed from TOR
                // with a TEEELBOW. The z values are paired across sides: MNR takes main_l_z and
                // MNL takes main_r_z.
                nodes[second_peak_node] = new SimpleDrawNode(next_node_id++, second_peak_node, new Point3D(min_depth, 0, main_l_z), draw_options);
                nodes[main_peak_node] = new SimpleDrawNode(next_node_id++, main_peak_node, new Point3D(min_depth * -1, 0, main_r_z), draw_options);

                addPipe(nodes["TOR"], nodes[main_peak_node], SimpleDrawPipe.PipeType.MAIN, SimpleDrawPipe.FittingType.TEEELBOW);
                addPipe(nodes["TOR"], nodes[second_peak_node], SimpleDrawPipe.PipeType.MAIN, SimpleDrawPipe.FittingType.TEEELBOW);
            }
            else
            {
                // Side main: MNC, the riser top from draw, already stands at +min_depth and starts
                // the right-hand chain. Only MNF is created, at -min_depth.
                main_peak_node = "MNF";
                second_peak_node = "MNC";
                main_side_n = "F";
                second_side_n = "C";

                nodes[main_peak_node] = new SimpleDrawNode(next_node_id++, main_peak_node, new Point3D(min_depth * -1, 0, main_r_z), draw_options);
            }

            // Set Z for Total Outrigger Loop
            long total_sprinklers_numbering = pgo.SprinklerQty * pgo.BranchQty + 1;

            // Set initial offset for each branch
            double b_offset = pgo.BranchSpacingI / 2;

            // Start the loop at the top end of the grid's branches
            SimpleDrawPipe.FittingType last_riser_fitting = SimpleDrawPipe.FittingType.TEE; // Normal tee unless onramped

            // Branches are built from BranchQty down to 1. The first sits at Y = BranchSpacingI /
            // 2 nearest the riser and each next one steps outward, so branch 1 is the farthest.
            // After the decrement inside the loop, total_sprinklers_numbering is (BranchNum - 1) ×
            // SprinklerQty + 1, the first number on the current branch. With 8 sprinklers on 3
            // branches, branch 3 numbers 17 to 24 and branch 1 numbers 1 to 8.
            for (int BranchNum = pgo.BranchQty; BranchNum > 0; BranchNum--)
            {
                // Create individual pipe names for the R/L of each branch
                string l_pipenumber = "BL" + BranchNum + main_side_n;
                // Branch node names are BL + branch number + side suffix, for example BL3L and
                // BL3R for a centred main or BL3F and BL3C for a side main.
                string r_pipenumber = "BL" + BranchNum + second_side_n;

                // See if the pipe is a slope: apply variables after first run of r-l loop
                if (pgo.Slope)
                {
                    // Each side's main rises linearly with Y: main elevation plus b_offset × (rate
                    // / 12), and the branch elevation is that value plus pgo.RNLI. Example:
                    // b_offset 5 and pgo.gCMSLI 1.2 add 0.5 to main_l_z.
                    main_l_z = pgo.MainElevationI + b_offset * (pgo.gCMSLI / 12);
                    main_r_z = pgo.gFMELI + b_offset * (pgo.gFMSLI / 12);

                    l_z = main_l_z + pgo.RNLI;
                    r_z = main_r_z + pgo.RNLI;
                }

                // APPLY NODE LOCATIONS
                nodes[r_pipenumber] = new SimpleDrawNode(next_node_id++, r_pipenumber, new Point3D(min_depth, b_offset, l_z), draw_options);
                // The right-named node goes at +min_depth with l_z and the left-named one at
                // -min_depth with r_z. This matches the side pairing used for MNR and MNL, so each
                // branch node lines up with its main.
                nodes[l_pipenumber] = new SimpleDrawNode(next_node_id++, l_pipenumber, new Point3D(min_depth * -1, b_offset, r_z), draw_options);

                // Branch 1 is the last pass, and LastRNType decides how the mains end there. TEE
                // keeps tees on the riser nipples and extends each main one unit past the branch
                // to BL0 or RN0 nodes. Any other type puts elbows on branch 1's riser nipples.
                if (BranchNum == 1)
                {
                    if (pgo.LastRNType == PipeGeneratorOptions.LastRiserNippleType.TEE)
                    {
                        last_riser_fitting = SimpleDrawPipe.FittingType.TEE;

                        if (!L_offset)
                        {
                            string tl_peak_node = "BL0C";
                            string tr_peak_node = "BL0F";

                            // If mainlocation is side, then it's oriented differently for some reason
                            if (pgo.MainLocation == PipeGeneratorOptions.MainLocationType.CENTERED)
                            {
                                tl_peak_node = "BL0R";
                                tr_peak_node = "BL0L";
                            }

                            // The onramp nodes sit one unit farther out in Y and rise by adder or
                            // second_adder.
                            nodes[tl_peak_node] = new SimpleDrawNode(next_node_id++, tl_peak_node, new Point3D(min_depth, b_offset + 1, main_l_z + adder), draw_options);
                            nodes[tr_peak_node] = new SimpleDrawNode(next_node_id++, tr_peak_node, new Point3D(min_depth * -1, b_offset + 1, main_r_z + second_adder), draw_options);

                            addPipe(nodes[r_pipenumber], nodes[tl_peak_node], SimpleDrawPipe.PipeType.MAIN, SimpleDrawPipe.FittingType.NONE);
                            addPipe(nodes[l_pipenumber], nodes[tr_peak_node], SimpleDrawPipe.PipeType.MAIN, SimpleDrawPipe.FittingType.NONE);
                        }
                    }
                    else
                        last_riser_fitting = SimpleDrawPipe.FittingType.ELBOW;
                }

                // APPLY PIPE CONNECTIONS
                if (L_offset) // If they want a offset of main riser node to branch
                {
                    // Get Nipple Nodenames
                    string l_nipple = "RN" + BranchNum + main_side_n;
                    // Riser nipple nodes, named RN + branch + suffix, sit at main elevation in
                    // line with the branch nodes. The main chain runs through them, and a
                    // RISERNIPPLE pipe joins each one to its branch node.
                    string r_nipple = "RN" + BranchNum + second_side_n;

                    // Create nipple nodes at main elevation
                    nodes[r_nipple] = new SimpleDrawNode(next_node_id++, r_nipple, new Point3D(min_depth, b_offset, main_l_z), draw_options);
                    nodes[l_nipple] = new SimpleDrawNode(next_node_id++, l_nipple, new Point3D(min_depth * -1, b_offset, main_r_z), draw_options);

                    // Create nipples that connect the main and the offset
                    addPipe(nodes[l_nipple], nodes[l_pipenumber], SimpleDrawPipe.PipeType.RISERNIPPLE, last_riser_fitting);
                    // On a side main, the first branch built (BranchNum == BranchQty) is where the
                    // pipe from MNC, the riser top, turns into the main, so that segment gets an
                    // elbow; later segments carry no fitting.
                    if (pgo.MainLocation == PipeGeneratorOptions.MainLocationType.SIDE && BranchNum == pgo.BranchQty)
                        addPipe(nodes[second_peak_node], nodes[r_nipple], SimpleDrawPipe.PipeType.MAIN, SimpleDrawPipe.FittingType.ELBOW);
                    else
                        addPipe(nodes[second_peak_node], nodes[r_nipple], SimpleDrawPipe.PipeType.MAIN, SimpleDrawPipe.FittingType.NONE);
                    addPipe(nodes[r_nipple], nodes[r_pipenumber], SimpleDrawPipe.PipeType.RISERNIPPLE, last_riser_fitting);

                    // FRONT 
                    addPipe(nodes[main_peak_node], nodes[l_nipple], SimpleDrawPipe.PipeType.MAIN, SimpleDrawPipe.FittingType.NONE);

                    // Finally set the new positions of the left and right center
                    main_peak_node = l_nipple;
                    // The main chains now end at this branch's nipples, so the next branch's main
                    // segments start here.
                    second_peak_node = r_nipple;

                    // Create Special onramped configuration
                    if (BranchNum == 1 && pgo.LastRNType == PipeGeneratorOptions.LastRiserNippleType.TEE)
                    {
                        // Same onramp as the BL0 nodes, built from the nipples when they exist:
                        // RN0 nodes one unit past branch 1.
                        string tl_peak_node = "RN0C";
                        string tr_peak_node = "RN0F";

                        // If mainlocation is side, then it's oriented differently for some reason
                        if (pgo.MainLocation == PipeGeneratorOptions.MainLocationType.CENTERED)
                        {
                            tl_peak_node = "RN0R";
                            tr_peak_node = "RN0L";
                        }

                        nodes[tl_peak_node] = new SimpleDrawNode(next_node_id++, tl_peak_node, new Point3D(min_depth, b_offset + 1, main_l_z + adder), draw_options);
                        nodes[tr_peak_node] = new SimpleDrawNode(next_node_id++, tr_peak_node, new Point3D(min_depth * -1, b_offset + 1, main_r_z + second_adder), draw_options);

                        addPipe(nodes[r_nipple], nodes[tl_peak_node], SimpleDrawPipe.PipeType.MAIN, SimpleDrawPipe.FittingType.NONE);
                        addPipe(nodes[l_nipple], nodes[tr_peak_node], SimpleDrawPipe.PipeType.MAIN, SimpleDrawPipe.FittingType.NONE);
                    }
                }
                else
                {
                    // Main side pipes if there is no offset
                    if (pgo.MainLocation == PipeGeneratorOptions.MainLocationType.SIDE && BranchNum == pgo.BranchQty)
                        addPipe(nodes[second_peak_node], nodes[r_pipenumber], SimpleDrawPipe.PipeType.MAIN, SimpleDrawPipe.FittingType.ELBOW);
                    else
                        addPipe(nodes[second_peak_node], nodes[r_pipenumber], SimpleDrawPipe.PipeType.MAIN, SimpleDrawPipe.FittingType.NONE);
                    // Without nipples the main runs through the branch nodes themselves.
                    addPipe(nodes[main_peak_node], nodes[l_pipenumber], SimpleDrawPipe.PipeType.MAIN, SimpleDrawPipe.FittingType.NONE);

                    // Finally set the new positions of the left and right center
                    main_peak_node = l_pipenumber;
                    second_peak_node = r_pipenumber;
                }

                // Moves the numbering base to this branch's first sprinkler before any sprinkler
                // on it is named.
                total_sprinklers_numbering -= pgo.SprinklerQty;

                string r_outrigger = r_pipenumber;
                string l_outrigger = l_pipenumber;
                // Chain heads: each outrigger chain and the free-sprinkler chain start at a branch
                // node and advance to the last node added. Each new pipe therefore continues from
                // where the previous one ended.
                string r_center = r_pipenumber;

                // Creates a dictionary that contains the outrigger index as a key and the correct telescope value as the value
                Dictionary<int, int> rside_telescope = new Dictionary<int, int>();

                // Telescope sizing. The pipe at outrigger index i carries OutriggerQty - i
                // sprinklers, counting its own and those beyond it. rside_telescope[i] gets the
                // first ocSizing index whose NumSprinklers is at least that count. Example with
                // NumSprinklers 1, 2, 3 and 3 outriggers: i = 2 gives 0, i = 1 gives 1 and i = 0
                // gives 2. The search index only moves forward because the needed count rises as i
                // falls.
                int telescope_highest_num = pgo.ocSizing.Count - 1;
                int telescope_main_value = 0;


                if (telescope_highest_num >= 0)
                {
                    if (pgo.BranchSizingMethod == PipeGeneratorOptions.SizeMethod.TELESCOPE)
                    {
                        for (int i = pgo.OutriggerQty - 1; i >= 0; i--)
                        {
                            int sides_per_o = pgo.OutriggerQty - i;

                            // The break leaves the index on the last entry when even the largest
                            // NumSprinklers is too small, so the lookup never goes past the end of
                            // ocSizing.
                            while (pgo.ocSizing[telescope_main_value].NumSprinklers < sides_per_o)
                            {
                                if (telescope_main_value == telescope_highest_num)
                                    break;

                                telescope_main_value++;
                            }
                            rside_telescope[i] = telescope_main_value;
                        }
                    }
                }

                // Telescoped sizes are passed to addPipe only when ocSizing has entries and the
                // sizing method is TELESCOPE; otherwise pso stays null.
                bool use_telescope = telescope_highest_num >= 0 && pgo.BranchSizingMethod == PipeGeneratorOptions.SizeMethod.TELESCOPE;

                // APPLY OUTTRIGGER NIPPLES AND PIPES 
                for (int OutriggerCount = 0; OutriggerCount < pgo.OutriggerQty; OutriggerCount++)
                {
                    // Only the first outrigger pipe on each side carries a fitting at the branch
                    // node. It is TEE when the branch node hangs off a riser nipple and CROSS when
                    // it sits on the main itself, where on inner branches main in, main out, the
                    // outrigger and the free-sprinkler run all meet.
                    SimpleDrawPipe.FittingType main_fitting = SimpleDrawPipe.FittingType.NONE;
                    if (OutriggerCount == 0)
                    {
                        if (L_offset) // quick ref
                            main_fitting = SimpleDrawPipe.FittingType.TEE;
                        else
                            main_fitting = SimpleDrawPipe.FittingType.CROSS;
                    }

                    // Set numbering for left and right sprinkler according to the gridding diagram
                    long l_numbering = total_sprinklers_numbering + pgo.OutriggerQty - 1 - OutriggerCount;
                    // With base n, l_numbering counts down from n + OutriggerQty - 1 and
                    // r_numbering counts up from n + SprinklerQty - OutriggerQty. With 8
                    // sprinklers, 2 outriggers and n = 1, l gives 2 then 1 at X = 25 and 35, and r
                    // gives 7 then 8 at X = -25 and -35. The free sprinklers take 3 to 6, so
                    // numbers rise from +X to -X across the branch.
                    long r_numbering = total_sprinklers_numbering + pgo.SprinklerQty - pgo.OutriggerQty + OutriggerCount;

                    // Names are the configured sprinkler prefix plus the number; updateSprinklers
                    // and the drop-node names rebuild these same strings.
                    string l_sp = configNameSpace.configHA.sprinklerPrefix + l_numbering;
                    string r_sp = configNameSpace.configHA.sprinklerPrefix + r_numbering;

                    double l_z_sp = pgo.SprinklerElevationI;
                    double r_z_sp = pgo.SprinklerElevationI;

                    // Set z positions using slope
                    double l_cc_y_location = l_z;
                    double r_cc_y_location = r_z;

                    // Set default sprinkler offset
                    double sprinkler_offset = elbow_tee_offset + (pgo.SprinklerSpacingI * OutriggerCount);

                    // With slope, elevation rises from the branch height by sprinkler_offset ×
                    // (rate / 12), using pgo.gOBSLI on the +X side and pgo.gONBSLI on the -X side.
                    // Without drops the sprinkler itself takes that height. With drops the drop
                    // node takes it, and the sprinkler sits pgo.SPKD from the drop node.
                    if (pgo.Slope)
                    {
                        if (T_offset)
                        {
                            l_z_sp = l_cc_y_location + sprinkler_offset * (pgo.gOBSLI / 12);
                            r_z_sp = r_cc_y_location + sprinkler_offset * (pgo.gONBSLI / 12);
                        }
                        else
                        {
                            r_cc_y_location += sprinkler_offset * (pgo.gONBSLI / 12);
                            l_cc_y_location += sprinkler_offset * (pgo.gOBSLI / 12);

                            l_z_sp = l_cc_y_location + pgo.SPKD;
                            r_z_sp = r_cc_y_location + pgo.SPKD;
                        }
                    }

                    // l_sp goes outward on the +X side and r_sp on the -X side, each
                    // sprinkler_offset beyond its main. With min_depth 20 and offsets 5 and 15,
                    // that is ±25 and ±35.
                    nodes[l_sp] = new SimpleDrawNode(next_node_id++, l_sp, new Point3D(min_depth + sprinkler_offset, b_offset, l_z_sp), draw_options);
                    nodes[r_sp] = new SimpleDrawNode(next_node_id++, r_sp, new Point3D((min_depth + sprinkler_offset) * -1, b_offset, r_z_sp), draw_options);

                    nodes[l_sp].setNodeType(SimpleDrawNode.NodeType.SPRINKLER);
                    nodes[r_sp].setNodeType(SimpleDrawNode.NodeType.SPRINKLER);

                    // Without drops, each pipe runs from the chain head straight into the
                    // sprinkler, and the sprinkler becomes the next head. l_outrigger, which
                    // starts at the -X branch node, feeds r_sp, and r_outrigger feeds l_sp.
                    if (T_offset)
                    {
                        if (use_telescope)
                        {
                            // Both outrigger chains use rside_telescope with the same index,
                            // because they have the same length.
                            addPipe(nodes[l_outrigger], nodes[r_sp], SimpleDrawPipe.PipeType.BRANCH, main_fitting, pgo.ocSizing[rside_telescope[OutriggerCount]]);
                            addPipe(nodes[r_outrigger], nodes[l_sp], SimpleDrawPipe.PipeType.BRANCH, main_fitting, pgo.ocSizing[rside_telescope[OutriggerCount]]);
                        }
                        else
                        {
                            addPipe(nodes[l_outrigger], nodes[r_sp], SimpleDrawPipe.PipeType.BRANCH, main_fitting);
                            addPipe(nodes[r_outrigger], nodes[l_sp], SimpleDrawPipe.PipeType.BRANCH, main_fitting);
                        }

                        l_outrigger = r_sp;
                        r_outrigger = l_sp;
                    }
                    else
                    {
                        // Drop nodes take the node prefix and the number of the sprinkler they sit
                        // under. l_nip at -X carries r_numbering like r_sp, and r_nip at +X
                        // carries l_numbering like l_sp, which lets updateSprinklers find the drop
                        // for a sprinkler number.
                        string l_nip = configNameSpace.configHA.nodePrefix + r_numbering;
                        string r_nip = configNameSpace.configHA.nodePrefix + l_numbering;

                        // The outermost drop on each chain has only the incoming pipe and its
                        // drop, so it gets an elbow. Inner drop nodes also pass the branch on, so
                        // they get tees.
                        SimpleDrawPipe.FittingType l_connector = OutriggerCount == pgo.OutriggerQty - 1 ? SimpleDrawPipe.FittingType.ELBOW : SimpleDrawPipe.FittingType.TEE;

                        nodes[l_nip] = new SimpleDrawNode(next_node_id++, l_nip, new Point3D((min_depth + sprinkler_offset) * -1, b_offset, r_cc_y_location), draw_options);
                        nodes[r_nip] = new SimpleDrawNode(next_node_id++, r_nip, new Point3D((min_depth + sprinkler_offset), b_offset, l_cc_y_location), draw_options);

                        if (use_telescope)
                        {
                            addPipe(nodes[l_outrigger], nodes[l_nip], SimpleDrawPipe.PipeType.BRANCH, main_fitting, pgo.ocSizing[rside_telescope[OutriggerCount]]);
                            addPipe(nodes[r_outrigger], nodes[r_nip], SimpleDrawPipe.PipeType.BRANCH, main_fitting, pgo.ocSizing[rside_telescope[OutriggerCount]]);
                        }
                        else
                        {
                            addPipe(nodes[l_outrigger], nodes[l_nip], SimpleDrawPipe.PipeType.BRANCH, main_fitting); // Connects main to node
                            addPipe(nodes[r_outrigger], nodes[r_nip], SimpleDrawPipe.PipeType.BRANCH, main_fitting); // Connects main to node
                        }

                        addPipe(nodes[l_nip], nodes[r_sp], SimpleDrawPipe.PipeType.SPRIGDROP, l_connector); // Connects node to heads
                        addPipe(nodes[r_nip], nodes[l_sp], SimpleDrawPipe.PipeType.SPRIGDROP, l_connector); // Connects node to heads

                        l_outrigger = l_nip;
                        r_outrigger = r_nip;
                    }
                }

                // END OUTTRIGGER LOOP AND START SPRINKLERS CONNECTED FREELY
                for (int SprinklerCount = 0; SprinklerCount < pgo.SprinklerQty - (pgo.OutriggerQty * 2); SprinklerCount++)
                {
                    // Free sprinklers run from +min_depth toward -min_depth at X = min_depth -
                    // sprinkler_offset. That gives 15, 5, -5, -15 with min_depth 20, or 35 down to
                    // -35 with min_depth 36 and the one-unit first offset. The loop runs
                    // SprinklerQty - 2 × OutriggerQty times, so when that is 0 or less no free
                    // sprinklers are placed.
                    double sprinkler_offset = elbow_tee_offset + (pgo.SprinklerSpacingI * SprinklerCount);

                    double l_pipe_elevation = pgo.SprinklerElevationI;
                    double l_cc_y_location = l_z;

                    if (pgo.Slope)
                    {
                        // With slope, the free run interpolates linearly between the two
                        // branch-node heights across the 2 × min_depth between the mains. Example:
                        // l_z 10, r_z 10.4 and min_depth 20 give a ratio of 0.01, so a sprinkler 5
                        // units in rises 0.05.
                        double run = r_z - l_z; // Elevation difference between both sides
                        double length = min_depth * 2; // The distance from one side to the other
                        double ratio = run / length; // How much it should adjust depending on the length

                        if (T_offset)
                        {
                            l_pipe_elevation = l_cc_y_location + sprinkler_offset * ratio;
                        }
                        else
                        {
                            l_cc_y_location += sprinkler_offset * ratio;
                            l_pipe_elevation = l_cc_y_location + pgo.SPKD;
                        }
                    }

                    // The first pipe leaving the +X branch node carries that node's fitting, which
                    // follows how many pipes meet there. With nipples and no outriggers only the
                    // nipple and this pipe meet, giving ELBOW. Without nipples on an inner branch
                    // with outriggers, main in, main out, the outrigger and this pipe meet, giving
                    // CROSS.
                    SimpleDrawPipe.FittingType connector = SimpleDrawPipe.FittingType.NONE;
                    if (SprinklerCount == 0)
                    {
                        if (L_offset)
                        {
                            if (pgo.OutriggerQty == 0)
                                connector = SimpleDrawPipe.FittingType.ELBOW;
                            else
                                connector = SimpleDrawPipe.FittingType.TEE;
                        }
                        else
                        {

                            if (pgo.OutriggerQty == 0)
                            {
                                if (BranchNum == 1 && pgo.LastRNType == PipeGeneratorOptions.LastRiserNippleType.TEE)
                                    connector = SimpleDrawPipe.FittingType.TEE;
                                else if (BranchNum == 1)
                                    connector = SimpleDrawPipe.FittingType.ELBOW;
                                else
                                    connector = SimpleDrawPipe.FittingType.TEE;
                            }
                            else
                                connector = SimpleDrawPipe.FittingType.CROSS;
                        }
                    }

                    // Free-sprinkler numbers run upward from n + OutriggerQty as X decreases,
                    // filling the gap between the +X and -X outrigger numbers.
                    long numbering = total_sprinklers_numbering + pgo.OutriggerQty + SprinklerCount;
                    string dmn_name = configNameSpace.configHA.sprinklerPrefix + numbering;

                    nodes[dmn_name] = new SimpleDrawNode(next_node_id++, dmn_name, new Point3D(min_depth - sprinkler_offset, b_offset, l_pipe_elevation), draw_options);
                    nodes[dmn_name].setNodeType(SimpleDrawNode.NodeType.SPRINKLER);

                    if (T_offset)
                    {
                        addPipe(nodes[r_center], nodes[dmn_name], SimpleDrawPipe.PipeType.BRANCH, connector);
                        r_center = dmn_name;
                    }
                    else
                    {
                        // The drop node carries the node prefix and the same number, at branch
                        // height under the sprinkler. These drops always use a TEE, unlike the
                        // outrigger drops, whose outermost one is an elbow.
                        string elevation_name = configNameSpace.configHA.nodePrefix + numbering;
                        nodes[elevation_name] = new SimpleDrawNode(next_node_id++, elevation_name, new Point3D(min_depth - sprinkler_offset, b_offset, l_cc_y_location), draw_options);

                        addPipe(nodes[r_center], nodes[elevation_name], SimpleDrawPipe.PipeType.BRANCH, connector);
                        addPipe(nodes[elevation_name], nodes[dmn_name], SimpleDrawPipe.PipeType.SPRIGDROP, SimpleDrawPipe.FittingType.TEE);
                        r_center = elevation_name;
                    }
                }

                // Get last end elbow, tee or other fitting
                SimpleDrawPipe.FittingType last_main_fitting = SimpleDrawPipe.FittingType.NONE;
                // Fitting for the -X branch node where the closing pipe arrives, chosen by the
                // same table as the first free-sprinkler connector.
                if (L_offset)
                {
                    if (pgo.OutriggerQty == 0)
                        last_main_fitting = SimpleDrawPipe.FittingType.ELBOW;
                    else
                        last_main_fitting = SimpleDrawPipe.FittingType.TEE;
                }
                else
                {

                    if (pgo.OutriggerQty == 0)
                    {
                        if (BranchNum == 1 && pgo.LastRNType == PipeGeneratorOptions.LastRiserNippleType.TEE)
                            last_main_fitting = SimpleDrawPipe.FittingType.TEE;
                        else if (BranchNum == 1)
                            last_main_fitting = SimpleDrawPipe.FittingType.ELBOW;
                        else
                            last_main_fitting = SimpleDrawPipe.FittingType.TEE;
                    }
                    else
                        last_main_fitting = SimpleDrawPipe.FittingType.CROSS;
                }

                // Closes the branch by joining the -X branch node to the last free sprinkler or
                // drop node, so the free run is fed from both mains. With no free sprinklers,
                // r_center is still the +X branch node, and the two branch nodes are joined
                // directly.
                addPipe(nodes[l_pipenumber], nodes[r_center], SimpleDrawPipe.PipeType.BRANCH, last_main_fitting);

                // The next branch is one spacing farther from the riser.
                b_offset += pgo.BranchSpacingI;
            }
        }

        // DRAW LOOP
        private void drawLoop()
        {
            // Builds the looped layout: two mains, at -min_depth and at min_depth + half_sprig,
            // run out from TOR along every branch and are joined past branch 1 by a cross main.
            // Each branch node feeds an outward and an inward sprinkler chain. Unlike drawGrid,
            // with slope the flags come only from pgo.RNLI and pgo.SPKD, and without slope only
            // from the elevation comparisons.
            bool L_offset = true;
            bool T_offset = true;

            if (pgo.Slope)
            {
                if (Math.Abs(pgo.RNLI) <= .02)
                    L_offset = false;

                // Set nipple_drop to false if Sprinkler_Drop is not 0
                if (Math.Abs(pgo.SPKD) > .02)
                    T_offset = false;
            }
            else
            {

                // If main and branch elevations are equal, don't create an offset.
                if (Math.Abs(pgo.MainElevationI - pgo.BranchElevationI) <= .02)
                {
                    L_offset = false;
                }

                // If sprinkler and branch elevations differ, connect the sprinklers through drops.
                if (Math.Abs(pgo.SprinklerElevationI - pgo.BranchElevationI) > .02)
                {
                    T_offset = false;
                }
            }

            // MAIN NODES //
            string main_peak_node = "MNL";
            string second_peak_node = "MNR";

            // Main 0
            double elbow_tee_offset = pgo.SprinklerSpacingI / 2;

            long half_qty = pgo.SprinklerQty / 2;
            // min_depth and half_sprig place the mains so the sprinklers land on a regular
            // spacing. With spacing 10, 8 sprinklers give half_qty 4, min_depth 20 and half_sprig
            // 0, so the mains are at ±20. 7 sprinklers give half_qty 3, min_depth (3 - 1) / 2 × 10
            // = 10 and half_sprig 10, so the mains are at -10 and 20.
            double min_depth = (half_qty - half_qty % 2) / 2 * pgo.SprinklerSpacingI;
            double half_sprig = half_qty % 2 != 0 && pgo.SprinklerQty % 2 != 0 ? pgo.SprinklerSpacingI : 0;

            // MNR, the start of the right main, is shifted by half_sprig; both mains are fed from
            // TOR with TEEELBOW fittings.
            nodes[second_peak_node] = new SimpleDrawNode(next_node_id++, second_peak_node, new Point3D(min_depth + half_sprig, 0, pgo.MainElevationI), draw_options);
            nodes[main_peak_node] = new SimpleDrawNode(next_node_id++, main_peak_node, new Point3D(min_depth * -1, 0, pgo.MainElevationI), draw_options);

            addPipe(nodes["TOR"], nodes[main_peak_node], SimpleDrawPipe.PipeType.MAIN, SimpleDrawPipe.FittingType.TEEELBOW);
            addPipe(nodes["TOR"], nodes[second_peak_node], SimpleDrawPipe.PipeType.MAIN, SimpleDrawPipe.FittingType.TEEELBOW);

            // END MAIN NODES //

            // STARTING BRANCH NODES //
            // Set Z location for Loop
            long total_sprinklers_numbering = pgo.SprinklerQty * pgo.BranchQty + 1;

            // Set initial offset for each branch
            double b_offset = pgo.BranchSpacingI / 2;

            SimpleDrawPipe.FittingType main_fitting = SimpleDrawPipe.FittingType.TEE;

            // The right main takes first_half sprinklers, split into its outward chain
            // (first_half_right) and inward chain (first_half_left). The left main takes
            // second_half, split into second_half_right outward and second_half_left inward. 8
            // sprinklers give 4 and 4, each split 2 and 2; 7 give 4 split 2/2 and 3 split 2
            // outward and 1 inward. last_half is the larger outward chain and bounds the telescope
            // loop.
            int first_half = Convert.ToInt32(Math.Ceiling(pgo.SprinklerQty / 2.0));
            int second_half = Convert.ToInt32(Math.Floor(pgo.SprinklerQty / 2.0));
            int first_half_right = Convert.ToInt32(Math.Ceiling(first_half / 2.0));
            int first_half_left = Convert.ToInt32(Math.Floor(first_half / 2.0));
            int second_half_right = Convert.ToInt32(Math.Ceiling(second_half / 2.0));
            int second_half_left = Convert.ToInt32(Math.Floor(second_half / 2.0));
            int last_half = first_half_right > second_half_right ? first_half_right : second_half_right;

            Dictionary<int, int> rside_telescope = new Dictionary<int, int>();
            Dictionary<int, int> rside_telescope_nr = new Dictionary<int, int>();
            Dictionary<int, int> lside_telescope = new Dictionary<int, int>();
            Dictionary<int, int> lside_telescope_nr = new Dictionary<int, int>();

            int telescope_highest_num = pgo.ocSizing.Count - 1;
            int telescope_main_value = 0;
            int telescope_main_value_2 = 0;
            int telescope_main_value_3 = 0;
            int telescope_main_value_4 = 0;

            // Four telescope maps, one per chain, built as in drawGrid: entry i is the first
            // ocSizing index whose NumSprinklers covers the chain length minus i. rside_telescope
            // and rside_telescope_nr serve the right main's outward and inward chains.
            // lside_telescope and lside_telescope_nr serve the left main's inward and outward
            // chains. Each map has its own forward-only search index.
            if (telescope_highest_num >= 0)
            {
                if (pgo.BranchSizingMethod == PipeGeneratorOptions.SizeMethod.TELESCOPE)
                {
                    for (int i = last_half - 1; i >= 0; i--)
                    {
                        if (i < first_half)
                        {
                            if (i < first_half_right)
                            {
                                while (pgo.ocSizing[telescope_main_value].NumSprinklers < first_half_right - i)
                                {
                                    if (telescope_main_value == telescope_highest_num)
                                        break;

                                    telescope_main_value++;
                                }
                                rside_telescope[i] = telescope_main_value;
                            }
                            if (i < first_half_left)
                            {
                                while (pgo.ocSizing[telescope_main_value_2].NumSprinklers < first_half_left - i)
                                {
                                    if (telescope_main_value_2 == telescope_highest_num)
                                        break;

                                    telescope_main_value_2++;
                                }
                                rside_telescope_nr[i] = telescope_main_value_2;
                            }
                        }
                        if (i < second_half)
                        {
                            if (i < second_half_left)
                            {
                                while (pgo.ocSizing[telescope_main_value_3].NumSprinklers < second_half_left - i)
                                {
                                    if (telescope_main_value_3 == telescope_highest_num)
                                        break;

                                    telescope_main_value_3++;
                                }
                                lside_telescope[i] = telescope_main_value_3;
                            }

                            if (i < second_half_right)
                            {
                                while (pgo.ocSizing[telescope_main_value_4].NumSprinklers < second_half_right - i)
                                {
                                    if (telescope_main_value_4 == telescope_highest_num)
                                        break;

                                    telescope_main_value_4++;
                                }
                                lside_telescope_nr[i] = telescope_main_value_4;
                            }
                        }
                    }
                }
            }

            bool use_telescope = telescope_highest_num >= 0 && pgo.BranchSizingMethod == PipeGeneratorOptions.SizeMethod.TELESCOPE;

            // Main and branch heights for the current branch. They stay at the plain elevations
            // unless slope recomputes them on each branch from pgo.lRMSLI and pgo.lLMSLI.
            double l_rsp_offset = pgo.MainElevationI;
            double l_lsp_offset = pgo.MainElevationI;

            double l_rn_elev = pgo.BranchElevationI;
            double l_ln_elev = pgo.BranchElevationI;

            for (int BranchNum = pgo.BranchQty; BranchNum > 0; BranchNum--)
            {
                // Create individual pipe names for the R/L of each branch
                string l_pipenumber = "BL" + BranchNum + "L";
                string r_pipenumber = "BL" + BranchNum + "R";

                // If slope, apply slope to main
                if (pgo.Slope)
                {
                    l_rsp_offset = pgo.MainElevationI + b_offset * (pgo.lRMSLI / 12);
                    l_lsp_offset = pgo.MainElevationI + b_offset * (pgo.lLMSLI / 12);

                    l_rn_elev = l_rsp_offset + pgo.RNLI;
                    l_ln_elev = l_lsp_offset + pgo.RNLI;
                }

                // Create the branch nodes
                nodes[r_pipenumber] = new SimpleDrawNode(next_node_id++, r_pipenumber, new Point3D(min_depth + half_sprig, b_offset, l_rn_elev), draw_options);
                // Branch nodes sit at the mains' X positions: the R node at min_depth + half_sprig
                // and the L node at -min_depth.
                nodes[l_pipenumber] = new SimpleDrawNode(next_node_id++, l_pipenumber, new Point3D(min_depth * -1, b_offset, l_ln_elev), draw_options);

                // main_fitting is never reassigned in this method, so with nipples every riser
                // nipple carries a TEE and the mains run through the nipples. Without nipples the
                // mains run through the branch nodes.
                if (L_offset)
                {
                    string l_nipple = "RN" + BranchNum + "L";
                    string r_nipple = "RN" + BranchNum + "R";

                    nodes[r_nipple] = new SimpleDrawNode(next_node_id++, r_nipple, new Point3D(min_depth + half_sprig, b_offset, l_rsp_offset), draw_options);
                    nodes[l_nipple] = new SimpleDrawNode(next_node_id++, l_nipple, new Point3D(min_depth * -1, b_offset, l_lsp_offset), draw_options);

                    addPipe(nodes[l_nipple], nodes[l_pipenumber], SimpleDrawPipe.PipeType.RISERNIPPLE, main_fitting);
                    addPipe(nodes[main_peak_node], nodes[l_nipple], SimpleDrawPipe.PipeType.MAIN, SimpleDrawPipe.FittingType.NONE);
                    addPipe(nodes[r_nipple], nodes[r_pipenumber], SimpleDrawPipe.PipeType.RISERNIPPLE, main_fitting);
                    addPipe(nodes[second_peak_node], nodes[r_nipple], SimpleDrawPipe.PipeType.MAIN, SimpleDrawPipe.FittingType.NONE);

                    main_peak_node = l_nipple;
                    second_peak_node = r_nipple;
                }
                else
                {
                    addPipe(nodes[main_peak_node], nodes[l_pipenumber], SimpleDrawPipe.PipeType.MAIN, SimpleDrawPipe.FittingType.NONE);
                    addPipe(nodes[second_peak_node], nodes[r_pipenumber], SimpleDrawPipe.PipeType.MAIN, SimpleDrawPipe.FittingType.NONE);

                    main_peak_node = l_pipenumber;
                    second_peak_node = r_pipenumber;
                }

                total_sprinklers_numbering -= pgo.SprinklerQty;

                // Four chain heads. r_center and r_right_outrigger start at the right branch node,
                // and l_left_outrigger and lr_right_outrigger at the left one; each advances to
                // the last sprinkler or drop node on its chain.
                string r_center = r_pipenumber;
                string r_right_outrigger = r_pipenumber;
                string l_left_outrigger = l_pipenumber;
                string lr_right_outrigger = l_pipenumber;

                // Right side (top + bottom), starts with first half's left side
                for (int SprinklerCount = 0; SprinklerCount < first_half_right; SprinklerCount++)
                {
                    SimpleDrawPipe.FittingType connector = SimpleDrawPipe.FittingType.NONE;
                    // Only the first pipe on each of the four chains gets a fitting at the branch
                    // node: TEE under a riser nipple, CROSS when the branch node sits on the main.
                    if (SprinklerCount == 0)
                    {
                        if (L_offset)
                            connector = SimpleDrawPipe.FittingType.TEE;
                        else
                            connector = SimpleDrawPipe.FittingType.CROSS;
                    }

                    // Sprinkler numbering
                    long numbering = total_sprinklers_numbering + first_half_right - 1 - SprinklerCount;
                    // Outward right chain: numbers count down from n + first_half_right - 1, so
                    // the outermost sprinkler gets n. With 8 sprinklers and spacing 10, X = 25 and
                    // 35 carry n + 1 and n.
                    string n_name = configNameSpace.configHA.sprinklerPrefix + numbering;

                    // On every chain, the sprinkler at index k sits half a spacing plus k spacings
                    // from its branch node, for example 5 and 15 at spacing 10.
                    double sprinkler_offset = elbow_tee_offset + (pgo.SprinklerSpacingI * SprinklerCount);
                    double current_elevation = pgo.SprinklerElevationI;
                    double l_elev_check = l_rn_elev;
                    // With slope, each chain rises from its branch height at its own rate. This
                    // chain uses pgo.lRBSLI, and the other three use pgo.lNRBSLI, pgo.lLBSLI and
                    // pgo.lNLBSLI. With drops the sloped height goes on the drop node, and the
                    // sprinkler sits pgo.SPKD from it.
                    if (pgo.Slope)
                    {
                        if (T_offset)
                        {
                            current_elevation = l_rn_elev + sprinkler_offset * (pgo.lRBSLI / 12);
                        }
                        else
                        {
                            l_elev_check += sprinkler_offset * (pgo.lRBSLI / 12);
                            current_elevation = l_elev_check + pgo.SPKD;
                        }
                    }

                    nodes[n_name] = new SimpleDrawNode(next_node_id++, n_name, new Point3D(min_depth + half_sprig + sprinkler_offset, b_offset, current_elevation), draw_options);
                    nodes[n_name].setNodeType(SimpleDrawNode.NodeType.SPRINKLER);

                    if (T_offset)
                    {
                        // The chain's pipe at index k uses map entry k, so the pipe nearest the
                        // main gets the largest size the search found.
                        if (use_telescope)
                            addPipe(nodes[r_center], nodes[n_name], SimpleDrawPipe.PipeType.BRANCH, connector, pgo.ocSizing[rside_telescope[SprinklerCount]]);
                        else
                            addPipe(nodes[r_center], nodes[n_name], SimpleDrawPipe.PipeType.BRANCH, connector);

                        r_center = n_name;
                    }
                    else
                    {
                        // The outermost drop on a chain is an elbow because no pipe continues past
                        // it; inner drops are tees.
                        SimpleDrawPipe.FittingType second_connector = SprinklerCount == first_half_right - 1 ? SimpleDrawPipe.FittingType.ELBOW : SimpleDrawPipe.FittingType.TEE;

                        string sd_name = configNameSpace.configHA.nodePrefix + numbering;
                        nodes[sd_name] = new SimpleDrawNode(next_node_id++, sd_name, new Point3D(min_depth + half_sprig + sprinkler_offset, b_offset, l_elev_check), draw_options);

                        if (use_telescope)
                            addPipe(nodes[r_center], nodes[sd_name], SimpleDrawPipe.PipeType.BRANCH, connector, pgo.ocSizing[rside_telescope[SprinklerCount]]);
                        else
                            addPipe(nodes[r_center], nodes[sd_name], SimpleDrawPipe.PipeType.BRANCH, connector);

                        addPipe(nodes[sd_name], nodes[n_name], SimpleDrawPipe.PipeType.SPRIGDROP, second_connector);

                        r_center = sd_name;
                    }

                    // Right side (top)
                    if (SprinklerCount < first_half_left)
                    {
                        // pipe count increase
                        numbering = total_sprinklers_numbering + first_half_right + SprinklerCount;
                        // Inward right chain: numbers continue upward from n + first_half_right as
                        // X falls toward the centre, for example n + 2 at X = 15 and n + 3 at X =
                        // 5 with 8 sprinklers.
                        n_name = configNameSpace.configHA.sprinklerPrefix + numbering;
                        current_elevation = pgo.SprinklerElevationI;
                        l_elev_check = l_rn_elev;

                        if (pgo.Slope)
                        {
                            if (T_offset)
                            {
                                current_elevation = l_rn_elev + sprinkler_offset * (pgo.lNRBSLI / 12);
                            }
                            else
                            {
                                l_elev_check += sprinkler_offset * (pgo.lNRBSLI / 12);
                                current_elevation = l_elev_check + pgo.SPKD;
                            }
                        }

                        nodes[n_name] = new SimpleDrawNode(next_node_id++, n_name, new Point3D(min_depth + half_sprig - sprinkler_offset, b_offset, current_elevation), draw_options);
                        nodes[n_name].setNodeType(SimpleDrawNode.NodeType.SPRINKLER);

                        if (T_offset)
                        {
                            if (use_telescope)
                                addPipe(nodes[r_right_outrigger], nodes[n_name], SimpleDrawPipe.PipeType.BRANCH, connector, pgo.ocSizing[rside_telescope_nr[SprinklerCount]]);
                            else
                                addPipe(nodes[r_right_outrigger], nodes[n_name], SimpleDrawPipe.PipeType.BRANCH, connector);

                            r_right_outrigger = n_name;
                        }
                        else
                        {
                            SimpleDrawPipe.FittingType second_connector = SprinklerCount == first_half_left - 1 ? SimpleDrawPipe.FittingType.ELBOW : SimpleDrawPipe.FittingType.TEE;

                            string sd_name = configNameSpace.configHA.nodePrefix + numbering;
                            nodes[sd_name] = new SimpleDrawNode(next_node_id++, sd_name, new Point3D(min_depth + half_sprig - sprinkler_offset, b_offset, l_elev_check), draw_options);

                            if (use_telescope)
                                addPipe(nodes[r_right_outrigger], nodes[sd_name], SimpleDrawPipe.PipeType.BRANCH, connector, pgo.ocSizing[rside_telescope_nr[SprinklerCount]]);
                            else
                                addPipe(nodes[r_right_outrigger], nodes[sd_name], SimpleDrawPipe.PipeType.BRANCH, connector);

                            addPipe(nodes[sd_name], nodes[n_name], SimpleDrawPipe.PipeType.SPRIGDROP, second_connector);
                            r_right_outrigger = sd_name;
                        }
                    }
                    if (SprinklerCount < second_half_left)
                    {
                        // pipe count increase and then add the first_half   
                        numbering = total_sprinklers_numbering + first_half_right + first_half_left + second_half_left - 1 - SprinklerCount;
                        // Inward left chain: numbers count down so that its innermost sprinkler
                        // follows the right inward chain. With 8 sprinklers this gives n + 5 at X
                        // = -15 and n + 4 at X = -5.
                        n_name = configNameSpace.configHA.sprinklerPrefix + numbering;
                        current_elevation = pgo.SprinklerElevationI;
                        l_elev_check = l_ln_elev;

                        if (pgo.Slope)
                        {
                            if (T_offset)
                            {
                                current_elevation = l_ln_elev + sprinkler_offset * (pgo.lLBSLI / 12);
                            }
                            else
                            {
                                l_elev_check += sprinkler_offset * (pgo.lLBSLI / 12);
                                current_elevation = l_elev_check + pgo.SPKD;
                            }
                        }
                        // -(min_depth - sprinkler_offset) moves inward from the left main toward X
                        // = 0.
                        nodes[n_name] = new SimpleDrawNode(next_node_id++, n_name, new Point3D(-(min_depth - sprinkler_offset), b_offset, current_elevation), draw_options);
                        nodes[n_name].setNodeType(SimpleDrawNode.NodeType.SPRINKLER);

                        if (T_offset)
                        {
                            if (use_telescope)
                                addPipe(nodes[l_left_outrigger], nodes[n_name], SimpleDrawPipe.PipeType.BRANCH, connector, pgo.ocSizing[lside_telescope[SprinklerCount]]);
                            else
                                addPipe(nodes[l_left_outrigger], nodes[n_name], SimpleDrawPipe.PipeType.BRANCH, connector);

                            l_left_outrigger = n_name;
                        }
                        else
                        {
                            SimpleDrawPipe.FittingType second_connector = SprinklerCount == second_half_left - 1 ? SimpleDrawPipe.FittingType.ELBOW : SimpleDrawPipe.FittingType.TEE;

                            string sd_name = configNameSpace.configHA.nodePrefix + numbering;
                            nodes[sd_name] = new SimpleDrawNode(next_node_id++, sd_name, new Point3D(-(min_depth - sprinkler_offset), b_offset, l_elev_check), draw_options);

                            if (use_telescope)
                                addPipe(nodes[l_left_outrigger], nodes[sd_name], SimpleDrawPipe.PipeType.BRANCH, connector, pgo.ocSizing[lside_telescope[SprinklerCount]]);
                            else
                                addPipe(nodes[l_left_outrigger], nodes[sd_name], SimpleDrawPipe.PipeType.BRANCH, connector);

                            addPipe(nodes[sd_name], nodes[n_name], SimpleDrawPipe.PipeType.SPRIGDROP, second_connector);
                            l_left_outrigger = sd_name;
                        }
                    }
                    if (SprinklerCount < second_half_right)
                    {
                        // pipe count increase and then add the topmost half
                        numbering = total_sprinklers_numbering + first_half_right + first_half_left + second_half_left + SprinklerCount;
                        // Outward left chain: numbers rise from n + first_half_right +
                        // first_half_left + second_half_left, ending the branch at its most
                        // negative X. With 8 sprinklers this gives n + 6 at X = -25 and n + 7 at X
                        // = -35.
                        n_name = configNameSpace.configHA.sprinklerPrefix + numbering;
                        current_elevation = pgo.SprinklerElevationI;
                        l_elev_check = l_ln_elev;
                        if (pgo.Slope)
                        {
                            if (T_offset)
                            {
                                current_elevation = l_ln_elev + sprinkler_offset * (pgo.lNLBSLI / 12);
                            }
                            else
                            {
                                l_elev_check += sprinkler_offset * (pgo.lNLBSLI / 12);
                                current_elevation = l_elev_check + pgo.SPKD;
                            }
                        }
                        nodes[n_name] = new SimpleDrawNode(next_node_id++, n_name, new Point3D(-(min_depth + sprinkler_offset), b_offset, current_elevation), draw_options);
                        nodes[n_name].setNodeType(SimpleDrawNode.NodeType.SPRINKLER);

                        if (T_offset)
                        {
                            if (use_telescope)
                                addPipe(nodes[lr_right_outrigger], nodes[n_name], SimpleDrawPipe.PipeType.BRANCH, connector, pgo.ocSizing[lside_telescope_nr[SprinklerCount]]);
                            else
                                addPipe(nodes[lr_right_outrigger], nodes[n_name], SimpleDrawPipe.PipeType.BRANCH, connector);

                            lr_right_outrigger = n_name;
                        }
                        else
                        {
                            SimpleDrawPipe.FittingType second_connector = SprinklerCount == second_half_right - 1 ? SimpleDrawPipe.FittingType.ELBOW : SimpleDrawPipe.FittingType.TEE;

                            string sd_name = configNameSpace.configHA.nodePrefix + numbering;
                            nodes[sd_name] = new SimpleDrawNode(next_node_id++, sd_name, new Point3D(-(min_depth + sprinkler_offset), b_offset, l_elev_check), draw_options);

                            if (use_telescope)
                                addPipe(nodes[lr_right_outrigger], nodes[sd_name], SimpleDrawPipe.PipeType.BRANCH, connector, pgo.ocSizing[lside_telescope_nr[SprinklerCount]]);
                            else
                                addPipe(nodes[lr_right_outrigger], nodes[sd_name], SimpleDrawPipe.PipeType.BRANCH, connector);

                            addPipe(nodes[sd_name], nodes[n_name], SimpleDrawPipe.PipeType.SPRIGDROP, second_connector);
                            lr_right_outrigger = sd_name;
                        }
                    }
                } // END RIGHT SIDE

                b_offset += pgo.BranchSpacingI;
            }

            // After the last pass, branch 1's main nodes are extended one unit outward in Y to
            // MNFR and MNFL, each with an elbow. These are the nipples with L_offset and otherwise
            // the branch nodes. A main between MNFR and MNFL then closes the loop. These lookups
            // need branch 1 to exist, so BranchQty must be at least 1.
            string right_node_name = L_offset ? "RN1R" : "BL1R";
            string left_node_name = L_offset ? "RN1L" : "BL1L";

            double l_rsp_off = pgo.MainElevationI;
            double l_lsp_off = pgo.MainElevationI;

            if (pgo.Slope)
            {
                // b_offset has already stepped past branch 1, so b_offset - BranchSpacingI is
                // branch 1's Y, and the +1 matches the one-unit extension. Each main keeps rising
                // at its own rate up to that point.
                l_rsp_off += ((b_offset - pgo.BranchSpacingI) + 1) * (pgo.lRMSLI / 12);
                l_lsp_off += ((b_offset - pgo.BranchSpacingI) + 1) * (pgo.lLMSLI / 12);
            }

            // MNFR and MNFL keep the X of their own main and take the Y of branch 1's main node
            // plus one.
            nodes["MNFR"] = new SimpleDrawNode(next_node_id++, "MNFR", new Point3D(min_depth + half_sprig, nodes[right_node_name].position.Y + 1, l_rsp_off), draw_options);
            nodes["MNFL"] = new SimpleDrawNode(next_node_id++, "MNFL", new Point3D(min_depth * -1, nodes[left_node_name].position.Y + 1, l_lsp_off), draw_options);


            addPipe(nodes[left_node_name], nodes["MNFL"], SimpleDrawPipe.PipeType.MAIN, SimpleDrawPipe.FittingType.ELBOW);
            addPipe(nodes[right_node_name], nodes["MNFR"], SimpleDrawPipe.PipeType.MAIN, SimpleDrawPipe.FittingType.ELBOW);
            addPipe(nodes["MNFR"], nodes["MNFL"], SimpleDrawPipe.PipeType.MAIN, SimpleDrawPipe.FittingType.NONE);
        }

        // DRAW TREE
        private void drawTree()
        {
            // Builds the tree layout: one main along X = 0 runs from TOR through every branch
            // node, with sprinklers hung off each branch node on both sides. L_offset and T_offset
            // are chosen as in drawLoop.
            bool L_offset = true;
            bool T_offset = true;

            // Set initial offset for each branch
            double b_offset = pgo.BranchSpacingI / 2;

            if (pgo.Slope)
            {
                if (Math.Abs(pgo.RNLI) <= .02)
                    L_offset = false;

                // Set nipple_drop to false if Sprinkler_Drop is not 0
                if (Math.Abs(pgo.SPKD) > .02)
                    T_offset = false;
            }
            else
            {

                // If main and branch elevations are equal, don't create an offset.
                if (Math.Abs(pgo.MainElevationI - pgo.BranchElevationI) <= .02)
                {
                    L_offset = false;
                }

                // If sprinkler and branch elevations differ, connect the sprinklers through drops.
                if (Math.Abs(pgo.SprinklerElevationI - pgo.BranchElevationI) > .02)
                {
                    T_offset = false;
                }
            }


            // MAIN NODES //
            string main_peak_node = "TOR";

            // END MAIN NODES //

            // STARTING BRANCH NODES //
            // Set Z location for Tree
            long total_sprinklers_numbering = pgo.SprinklerQty * pgo.BranchQty + 1;
            // Same branch order and numbering base as the other layouts: branch BranchQty is
            // nearest the riser, and branch 1 is farthest, carrying numbers 1 to SprinklerQty.
            for (int BranchNum = pgo.BranchQty; BranchNum > 0; BranchNum--)
            {
                // Create individual pipe names for each branch
                string pipenumber = "BL" + BranchNum;

                // If slope, apply slope to main
                double main_r_z = pgo.MainElevationI;
                // Main and branch heights are reset on each pass. With slope, the main rises by
                // b_offset × (pgo.tMSLI / 12), and the branch sits pgo.RNLI from it.
                double main_bpipe_elevation = pgo.BranchElevationI;

                if (pgo.Slope)
                {
                    main_r_z += b_offset * (pgo.tMSLI / 12);
                    main_bpipe_elevation = main_r_z + pgo.RNLI;
                }

                // Create the branch nodes
                nodes[pipenumber] = new SimpleDrawNode(next_node_id++, pipenumber, new Point3D(0, b_offset, main_bpipe_elevation), draw_options);

                // The riser nipple's fitting is TEE except on branch 1 when LastRNType is ELBOW.
                SimpleDrawPipe.FittingType connector = SimpleDrawPipe.FittingType.TEE;
                if (L_offset)
                {
                    // Nipple node RN + branch number at main elevation in line with the branch
                    // node; the main chain runs through these nipples.
                    string rn_center = "RN" + BranchNum;
                    nodes[rn_center] = new SimpleDrawNode(next_node_id++, rn_center, new Point3D(0, b_offset, main_r_z), draw_options);

                    if (BranchNum == 1)
                    {
                        if (pgo.LastRNType == PipeGeneratorOptions.LastRiserNippleType.ELBOW)
                            connector = SimpleDrawPipe.FittingType.ELBOW;
                        else
                        {
                            // For a TEE ending, the main continues one unit past branch 1 to RN0,
                            // rising at pgo.tMSLI, so the last nipple still sits on a tee.
                            nodes["RN0"] = new SimpleDrawNode(next_node_id++, "RN0", new Point3D(0, b_offset + 1, main_r_z + 1 * (pgo.tMSLI / 12)), draw_options);
                            addPipe(nodes[rn_center], nodes["RN0"], SimpleDrawPipe.PipeType.MAIN, SimpleDrawPipe.FittingType.NONE);
                        }
                    }

                    addPipe(nodes[rn_center], nodes[pipenumber], SimpleDrawPipe.PipeType.RISERNIPPLE, connector);

                    // The segment from TOR to the first branch built turns from riser to main, so
                    // it carries the elbow.
                    if (BranchNum == pgo.BranchQty)
                        addPipe(nodes[main_peak_node], nodes[rn_center], SimpleDrawPipe.PipeType.MAIN, SimpleDrawPipe.FittingType.ELBOW);
                    else
                        addPipe(nodes[main_peak_node], nodes[rn_center], SimpleDrawPipe.PipeType.MAIN, SimpleDrawPipe.FittingType.NONE);
                    main_peak_node = rn_center;
                }
                else
                {
                    if (BranchNum == 1)
                    {
                        // Without nipples, BL0 is added past branch 1 whatever LastRNType is.
                        nodes["BL0"] = new SimpleDrawNode(next_node_id++, "BL0", new Point3D(0, b_offset + 1, main_r_z + 1 * (pgo.tMSLI / 12)), draw_options);
                        addPipe(nodes[pipenumber], nodes["BL0"], SimpleDrawPipe.PipeType.MAIN, SimpleDrawPipe.FittingType.NONE);
                    }

                    if (BranchNum == pgo.BranchQty)
                        addPipe(nodes[main_peak_node], nodes[pipenumber], SimpleDrawPipe.PipeType.MAIN, SimpleDrawPipe.FittingType.ELBOW);
                    else
                        addPipe(nodes[main_peak_node], nodes[pipenumber], SimpleDrawPipe.PipeType.MAIN, SimpleDrawPipe.FittingType.NONE);
                    main_peak_node = pipenumber;
                }

                double half_sprinkler_offset = pgo.SprinklerSpacingI / 2;
                // With a centred main, the right side gets the extra sprinkler when the count is
                // odd: 5 sprinklers give 3 on the right and 2 on the left.
                double all_sprigs = pgo.SprinklerQty / 2.0;
                int sprigs_on_right = Convert.ToInt32(Math.Ceiling(all_sprigs));
                int sprigs_on_left = Convert.ToInt32(Math.Floor(all_sprigs));

                // With a side main, OutriggerQty sprinklers go to -X and the rest to +X.
                if (pgo.MainLocation == PipeGeneratorOptions.MainLocationType.SIDE)
                {
                    sprigs_on_right = pgo.SprinklerQty - pgo.OutriggerQty;
                    sprigs_on_left = pgo.OutriggerQty;
                }

                string r_peak_node = pipenumber;
                string l_peak_node = pipenumber;
                // first_half is the longer side and bounds both the telescope loop and the
                // sprinkler loop. The shorter side is skipped once its own count is reached.
                int first_half = sprigs_on_right > sprigs_on_left ? sprigs_on_right : sprigs_on_left;

                Dictionary<int, int> rside_telescope = new Dictionary<int, int>();
                Dictionary<int, int> lside_telescope = new Dictionary<int, int>();

                int telescope_highest_num = pgo.ocSizing.Count - 1;
                int telescope_main_value = 0;
                int telescope_main_value_2 = 0;

                if (telescope_highest_num >= 0)
                {
                    if (pgo.BranchSizingMethod == PipeGeneratorOptions.SizeMethod.TELESCOPE)
                    {
                        // Telescope maps per side, built as in drawGrid: index i gets the first
                        // ocSizing entry whose NumSprinklers is at least that side's count minus
                        // i.
                        for (int i = first_half - 1; i >= 0; i--)
                        {
                            int c2 = sprigs_on_right - i;
                            if (i < sprigs_on_right)
                            {
                                while (pgo.ocSizing[telescope_main_value].NumSprinklers < c2)
                                {
                                    if (telescope_main_value == telescope_highest_num)
                                        break;

                                    telescope_main_value++;
                                }
                                rside_telescope[i] = telescope_main_value;
                            }

                            c2 = sprigs_on_left - i;
                            if (i < sprigs_on_left)
                            {
                                while (pgo.ocSizing[telescope_main_value_2].NumSprinklers < c2)
                                {
                                    if (telescope_main_value_2 == telescope_highest_num)
                                        break;

                                    telescope_main_value_2++;
                                }
                                lside_telescope[i] = telescope_main_value_2;
                            }
                        }
                    }
                }

                bool use_telescope = telescope_highest_num >= 0 && pgo.BranchSizingMethod == PipeGeneratorOptions.SizeMethod.TELESCOPE;

                total_sprinklers_numbering -= pgo.SprinklerQty;
                connector = SimpleDrawPipe.FittingType.TEE;
                for (int SprinklerCount = 0; SprinklerCount < first_half; SprinklerCount++)
                {
                    // APPLY PIPE CONNECTIONS
                    SimpleDrawPipe.FittingType main_fitting = SimpleDrawPipe.FittingType.NONE;
                    if (SprinklerCount == 0)
                    {
                        // Fitting where each side's first pipe leaves the branch node. A side main
                        // with no outriggers gets ELBOW, since no sprinklers go to -X. Otherwise
                        // it is CROSS when the branch node is on the main, and TEE under a riser
                        // nipple.
                        if (pgo.MainLocation == PipeGeneratorOptions.MainLocationType.SIDE && pgo.OutriggerQty == 0)
                            main_fitting = SimpleDrawPipe.FittingType.ELBOW;
                        else if (!L_offset)
                            main_fitting = SimpleDrawPipe.FittingType.CROSS;
                        else
                            main_fitting = SimpleDrawPipe.FittingType.TEE;
                    }

                    if (SprinklerCount < sprigs_on_right)
                    {
                        connector = SimpleDrawPipe.FittingType.TEE;
                        // Right-side numbers count down as X grows, so the farthest right
                        // sprinkler gets n. With 5 sprinklers centred at spacing 10, X = 5, 15 and
                        // 25 carry n + 2, n + 1 and n. The left side continues with n + 3 at -5
                        // and n + 4 at -15.
                        long numbering = total_sprinklers_numbering + sprigs_on_right - 1 - SprinklerCount;
                        string dmn_name = configNameSpace.configHA.sprinklerPrefix + numbering;

                        double sprinkler_offset = half_sprinkler_offset + (SprinklerCount * pgo.SprinklerSpacingI);
                        double current_elevation = pgo.SprinklerElevationI;
                        double elev_check = main_bpipe_elevation;
                        if (pgo.Slope)
                        {
                            if (T_offset)
                            {
                                current_elevation = main_bpipe_elevation + sprinkler_offset * (pgo.tBSLI / 12);
                            }
                            else
                            {
                                elev_check += sprinkler_offset * (pgo.tBSLI / 12);
                                current_elevation = elev_check + pgo.SPKD;
                            }
                        }

                        nodes[dmn_name] = new SimpleDrawNode(next_node_id++, dmn_name, new Point3D(sprinkler_offset, b_offset, current_elevation), draw_options);
                        nodes[dmn_name].setNodeType(SimpleDrawNode.NodeType.SPRINKLER);

                        if (T_offset)
                        {
                            if (use_telescope)
                                addPipe(nodes[r_peak_node], nodes[dmn_name], SimpleDrawPipe.PipeType.BRANCH, main_fitting, pgo.ocSizing[rside_telescope[SprinklerCount]]);
                            else
                                addPipe(nodes[r_peak_node], nodes[dmn_name], SimpleDrawPipe.PipeType.BRANCH, main_fitting);

                            r_peak_node = dmn_name;
                        }
                        else
                        {
                            // The last drop on a side ends the run, so it becomes an elbow.
                            // connector is reset to TEE at the start of each side's block, so only
                            // that drop changes.
                            if (SprinklerCount == sprigs_on_right - 1)
                                connector = SimpleDrawPipe.FittingType.ELBOW;

                            string elevation_name = configNameSpace.configHA.nodePrefix + numbering;
                            nodes[elevation_name] = new SimpleDrawNode(next_node_id++, elevation_name, new Point3D(sprinkler_offset, b_offset, elev_check), draw_options);

                            if (use_telescope)
                                addPipe(nodes[r_peak_node], nodes[elevation_name], SimpleDrawPipe.PipeType.BRANCH, main_fitting, pgo.ocSizing[rside_telescope[SprinklerCount]]);
                            else
                                addPipe(nodes[r_peak_node], nodes[elevation_name], SimpleDrawPipe.PipeType.BRANCH, main_fitting);

                            addPipe(nodes[elevation_name], nodes[dmn_name], SimpleDrawPipe.PipeType.SPRIGDROP, connector);

                            r_peak_node = elevation_name;
                        }
                    }

                    if (SprinklerCount < sprigs_on_left)
                    {
                        connector = SimpleDrawPipe.FittingType.TEE;

                        // Sprinkler numbering
                        long numbering = total_sprinklers_numbering + sprigs_on_right + SprinklerCount;
                        string dmn_name = configNameSpace.configHA.sprinklerPrefix + numbering;

                        double sprinkler_offset = half_sprinkler_offset + (SprinklerCount * pgo.SprinklerSpacingI);
                        double current_elevation = pgo.SprinklerElevationI;
                        double elev_check = main_bpipe_elevation;
                        // Left-side positions are negated. Math.Abs below turns them back into a
                        // positive run, so the slope rises with distance on both sides.
                        sprinkler_offset = sprinkler_offset * -1;
                        if (pgo.Slope)
                        {
                            if (T_offset)
                            {
                                current_elevation = main_bpipe_elevation + (Math.Abs(sprinkler_offset) * (pgo.tNBSLI / 12));
                            }
                            else
                            {
                                elev_check += Math.Abs(sprinkler_offset) * (pgo.tNBSLI / 12);
                                current_elevation = elev_check + pgo.SPKD;
                            }
                        }

                        nodes[dmn_name] = new SimpleDrawNode(next_node_id++, dmn_name, new Point3D(sprinkler_offset, b_offset, current_elevation), draw_options);
                        nodes[dmn_name].setNodeType(SimpleDrawNode.NodeType.SPRINKLER);

                        if (T_offset)
                        {
                            if (use_telescope)
                                addPipe(nodes[l_peak_node], nodes[dmn_name], SimpleDrawPipe.PipeType.BRANCH, main_fitting, pgo.ocSizing[lside_telescope[SprinklerCount]]);
                            else
                                addPipe(nodes[l_peak_node], nodes[dmn_name], SimpleDrawPipe.PipeType.BRANCH, main_fitting);

                            l_peak_node = dmn_name;
                        }
                        else
                        {
                            if (SprinklerCount == sprigs_on_left - 1)
                                connector = SimpleDrawPipe.FittingType.ELBOW;

                            string elevation_name = configNameSpace.configHA.nodePrefix + numbering;
                            nodes[elevation_name] = new SimpleDrawNode(next_node_id++, elevation_name, new Point3D(sprinkler_offset, b_offset, elev_check), draw_options);

                            if (use_telescope)
                                addPipe(nodes[l_peak_node], nodes[elevation_name], SimpleDrawPipe.PipeType.BRANCH, main_fitting, pgo.ocSizing[lside_telescope[SprinklerCount]]);
                            else
                                addPipe(nodes[l_peak_node], nodes[elevation_name], SimpleDrawPipe.PipeType.BRANCH, main_fitting);

                            addPipe(nodes[elevation_name], nodes[dmn_name], SimpleDrawPipe.PipeType.SPRIGDROP, connector);
                            l_peak_node = elevation_name;
                        }
                    }
                }

                b_offset += pgo.BranchSpacingI;
            }
        }

        // ==============================================================================
        // UPDATING FUNCTIONS
        // ==============================================================================
        public void updateSprinklers()
        {

            // Marks the design-area sprinklers as FLOWINGSPRINKLER and records their names in
            // design_areas, starting from branch 1, where numbering begins at 1. Tree and loop
            // layouts get one block, DA1. Grid layouts get DA1 around the middle of the free
            // sprinklers, plus DA_OutC and DA_OutF at the two outer ends when there are
            // outriggers.
            design_areas.Clear();

            // Change all sprinkler to plain Sprinkler Node Types
            foreach (KeyValuePair<string, SimpleDrawNode> kv in nodes)
            {
                // Resets sprinklers marked by an earlier call, so calling this again on the same
                // nodes leaves only the new area marked.
                if (kv.Value.nt == SimpleDrawNode.NodeType.FLOWINGSPRINKLER)
                    kv.Value.setNodeType(SimpleDrawNode.NodeType.SPRINKLER);
            }

            // Calculate DA size
            int area_per_branch = Convert.ToInt32(Math.Ceiling(pgo.DesignAreaI / (pgo.SprinklerSpacingI * pgo.BranchSpacingI)));
            // NFPA FORMULA: A = 1.2 x SQRT(DA) V = SQRT(DA) / S(SPKSP) a = 1.2 x V
            int total_sprig_on_same_branch = Convert.ToInt32(Math.Ceiling(pgo.DesignAreaFactor * Math.Sqrt(pgo.DesignAreaI) / pgo.SprinklerSpacingI));

            // If The value of DA is higher than the total amount of sprinklers,
            // or the total_sprig_on_same_branch is greater than the sprinkler qty,
            // return nothing as it's impossible to get a design area.
            if (area_per_branch > pgo.SprinklerQty * pgo.BranchQty || total_sprig_on_same_branch > pgo.SprinklerQty)
                return;

            // Define remainders
            int more_branch = area_per_branch % total_sprig_on_same_branch;

            // Define amount of larger branch areas
            int m_branch_a = Convert.ToInt32(Math.Floor(Math.Ceiling(pgo.DesignAreaI / (pgo.SprinklerSpacingI * pgo.BranchSpacingI)) / total_sprig_on_same_branch));
            // Worked example: DesignAreaI 1500, spacings 12 and 10, factor 1.2. area_per_branch =
            // ceil(1500 / 120) = 13 sprinklers in total, and total_sprig_on_same_branch = ceil(1.2
            // × 38.73 / 12) = 4 per branch. That gives m_branch_a = floor(13 / 4) = 3 full
            // branches and more_branch = 13 % 4 = 1 extra. If 13 exceeded all sprinklers or 4
            // exceeded SprinklerQty, the method would already have returned with nothing marked.
            long sprinkler_start = 1;
            // Tree and loop: numbers 1 to SprinklerQty lie on branch 1, starting at the +X end.
            // The block is therefore the first total_sprig_on_same_branch numbers on each of
            // m_branch_a branches; with 8 sprinklers per branch the example marks 1, 9, 17, 2, 10,
            // 18, 3, 11, 19, 4, 12 and 20.
            if (pgo.LayoutMethod == PipeGeneratorOptions.LayoutType.TREE || pgo.LayoutMethod == PipeGeneratorOptions.LayoutType.LOOP)
            {
                design_areas["DA1"] = new List<string>();

                for (int i = 0; i < total_sprig_on_same_branch; i++)
                {
                    for (int j = 0; j < m_branch_a; j++)
                    {
                        string node = configNameSpace.configHA.sprinklerPrefix + (sprinkler_start + (pgo.SprinklerQty * j));
                        string node_nr = configNameSpace.configHA.nodePrefix + (sprinkler_start + (pgo.SprinklerQty * j));

                        nodes[node].setNodeType(SimpleDrawNode.NodeType.FLOWINGSPRINKLER);

                        // Drop nodes share the sprinkler's number under the node prefix; when one
                        // exists, addLabel is called on it as well.
                        if (nodes.ContainsKey(node_nr))
                            nodes[node_nr].addLabel();

                        design_areas["DA1"].Add(node);
                    }
                    sprinkler_start++;
                }

                // Extra sprinklers go on the next branch, counting down from its
                // total_sprig_on_same_branch-th number. In the example that is 3 × 8 + 4 = 28, so
                // 28 is added.
                sprinkler_start = (m_branch_a * pgo.SprinklerQty) + total_sprig_on_same_branch;
                for (int i = more_branch; i > 0; i--)
                {
                    string node = configNameSpace.configHA.sprinklerPrefix + sprinkler_start;
                    string node_nr = configNameSpace.configHA.nodePrefix + sprinkler_start;

                    nodes[node].setNodeType(SimpleDrawNode.NodeType.FLOWINGSPRINKLER);

                    if (nodes.ContainsKey(node_nr))
                        nodes[node_nr].addLabel();

                    design_areas["DA1"].Add(node);
                    sprinkler_start--;
                }
            }
            else if (pgo.LayoutMethod == PipeGeneratorOptions.LayoutType.GRID)
            {
                // Grid with outriggers: DA_OutC takes the first numbers on each branch, at the +X
                // outrigger end. DA_OutF takes the last ones, at the -X end, using the same branch
                // pattern.
                if (pgo.OutriggerQty > 0)
                {
                    design_areas["DA_OutC"] = new List<string>();

                    // Twice as much outriggers since for every 1 outrigger, there are 2 sprinklers
                    for (int i = 0; i < total_sprig_on_same_branch; i++)
                    {
                        for (int j = 0; j < m_branch_a; j++)
                        {
                            string node = configNameSpace.configHA.sprinklerPrefix + (sprinkler_start + (pgo.SprinklerQty * j));
                            string node_nr = configNameSpace.configHA.nodePrefix + (sprinkler_start + (pgo.SprinklerQty * j));

                            nodes[node].setNodeType(SimpleDrawNode.NodeType.FLOWINGSPRINKLER);

                            if (nodes.ContainsKey(node_nr))
                                nodes[node_nr].addLabel();

                            design_areas["DA_OutC"].Add(node);
                        }
                        sprinkler_start++;
                    }

                    design_areas["DA_OutF"] = new List<string>();

                    // Counts down from SprinklerQty; with 8 per branch the example gives 8, 16,
                    // 24, 7, 15, 23 and so on.
                    sprinkler_start = pgo.SprinklerQty;

                    for (int i = 0; i < total_sprig_on_same_branch; i++)
                    {
                        for (int j = 0; j < m_branch_a; j++)
                        {
                            string node = configNameSpace.configHA.sprinklerPrefix + (sprinkler_start + (pgo.SprinklerQty * j));
                            string node_nr = configNameSpace.configHA.nodePrefix + (sprinkler_start + (pgo.SprinklerQty * j));

                            nodes[node].setNodeType(SimpleDrawNode.NodeType.FLOWINGSPRINKLER);

                            if (nodes.ContainsKey(node_nr))
                                nodes[node_nr].addLabel();

                            design_areas["DA_OutF"].Add(node);
                        }
                        sprinkler_start--;
                    }

                    // Extras for each outer area go on the next branch, counting down: 3 × 8 + 4 =
                    // 28 for DA_OutC here, and 3 × 8 + 8 = 32 for DA_OutF below.
                    sprinkler_start = (m_branch_a * pgo.SprinklerQty) + total_sprig_on_same_branch;
                    for (int i = more_branch; i > 0; i--)
                    {
                        string node = configNameSpace.configHA.sprinklerPrefix + sprinkler_start;
                        string node_nr = configNameSpace.configHA.nodePrefix + sprinkler_start;

                        nodes[node].setNodeType(SimpleDrawNode.NodeType.FLOWINGSPRINKLER);

                        if (nodes.ContainsKey(node_nr))
                            nodes[node_nr].addLabel();

                        design_areas["DA_OutC"].Add(node);
                        sprinkler_start--;
                    }

                    sprinkler_start = (m_branch_a * pgo.SprinklerQty) + pgo.SprinklerQty;
                    for (int i = more_branch; i > 0; i--)
                    {
                        string node = configNameSpace.configHA.sprinklerPrefix + sprinkler_start;
                        string node_nr = configNameSpace.configHA.nodePrefix + sprinkler_start;

                        nodes[node].setNodeType(SimpleDrawNode.NodeType.FLOWINGSPRINKLER);

                        if (nodes.ContainsKey(node_nr))
                            nodes[node_nr].addLabel();

                        design_areas["DA_OutF"].Add(node);
                        sprinkler_start--;
                    }
                }

                design_areas["DA1"] = new List<string>();

                // Grid DA1 is centred on the free sprinklers, and right_area_per_branch is half of
                // them, rounded up. With 8 sprinklers and 2 outriggers, (8 - 4) / 2 = 2, so the
                // first column is number 2 + 2 = 4 on each branch: 4, 12 and 20 with 3 branches.
                int right_area_per_branch = Convert.ToInt32(Math.Ceiling(Convert.ToDouble(pgo.SprinklerQty - (pgo.OutriggerQty * 2)) / 2));

                for (int i = 0; i < m_branch_a; i++)
                {
                    string node = configNameSpace.configHA.sprinklerPrefix + (pgo.OutriggerQty + right_area_per_branch + (pgo.SprinklerQty * i));
                    string node_nr = configNameSpace.configHA.nodePrefix + (pgo.OutriggerQty + right_area_per_branch + (pgo.SprinklerQty * i));

                    nodes[node].setNodeType(SimpleDrawNode.NodeType.FLOWINGSPRINKLER);

                    if (nodes.ContainsKey(node_nr))
                        nodes[node_nr].addLabel();

                    design_areas["DA1"].Add(node);
                }

                // y counts the columns already taken on the first branch, z is the distance from
                // the first column, and ne keeps the last number added on the first branch so the
                // extras can continue from it.
                long y = 1, z = 1, ne = 1;

                // Each pass adds the column z places toward -X, which has higher numbers, and when
                // total_sprig_on_same_branch is odd also the column z places toward +X. With 4 per
                // branch this gives columns 4, 5, 6, 7 and ne = 7; with 3 it gives 4, then 5 and
                // 3. y only grows inside the inner loop, so m_branch_a must be above 0 for the
                // loop to end.
                while (y < total_sprig_on_same_branch && m_branch_a > 0)
                {
                    for (int i = 0; i < m_branch_a; i++)
                    {
                        long nb = pgo.OutriggerQty + z + right_area_per_branch + (pgo.SprinklerQty * i);
                        string node = configNameSpace.configHA.sprinklerPrefix + nb;
                        string node_nr = configNameSpace.configHA.nodePrefix + nb;

                        nodes[node].setNodeType(SimpleDrawNode.NodeType.FLOWINGSPRINKLER);

                        if (nodes.ContainsKey(node_nr))
                            nodes[node_nr].addLabel();

                        design_areas["DA1"].Add(node);

                        if (i == 0)
                        {
                            y++;
                            ne = nb;
                        }

                        if (total_sprig_on_same_branch % 2 == 1)
                        {
                            nb = pgo.OutriggerQty - z + right_area_per_branch + (pgo.SprinklerQty * i);
                            node = configNameSpace.configHA.sprinklerPrefix + nb;
                            node_nr = configNameSpace.configHA.nodePrefix + nb;

                            nodes[node].setNodeType(SimpleDrawNode.NodeType.FLOWINGSPRINKLER);

                            if (nodes.ContainsKey(node_nr))
                                nodes[node_nr].addLabel();

                            design_areas["DA1"].Add(node);

                            if (i == 0)
                                y++;
                        }
                    }
                    z++;
                }

                // Extras on the next branch count down from the last column added: 3 × 8 + 7 = 31
                // in the 4-per-branch example.
                sprinkler_start = (m_branch_a * pgo.SprinklerQty) + ne;
                for (int i = more_branch; i > 0; i--)
                {
                    string node = configNameSpace.configHA.sprinklerPrefix + sprinkler_start;
                    string node_nr = configNameSpace.configHA.nodePrefix + sprinkler_start;

                    nodes[node].setNodeType(SimpleDrawNode.NodeType.FLOWINGSPRINKLER);

                    if (nodes.ContainsKey(node_nr))
                        nodes[node_nr].addLabel();

                    design_areas["DA1"].Add(node);
                    sprinkler_start--;
                }
            }
        }

        /// <summary>
        /// Every generated pipe goes through here. pso is the telescoped size when given and null
        /// otherwise, and the argument before pso is always 0 here.
        /// </summary>
        private void addPipe(SimpleDrawNode p1, SimpleDrawNode p2, SimpleDrawPipe.PipeType pipe_type, SimpleDrawPipe.FittingType fitting_type = SimpleDrawPipe.FittingType.NONE, SizeOption pso = null)
        {
            pipes.Add(new SimpleDrawPipe(p1, p2, pipe_type, fitting_type, 0, pso));
        }

        /// <summary>
        /// Persists the last drawing: clears the design areas, bulk-inserts the nodes, writes each
        /// design area with its sprinklers, sets supply values on SRC and bulk-inserts the pipes.
        /// Each table step has its own try/catch that logs the message and moves on, so one failing
        /// step does not stop the next.
        /// </summary>
        public void createPipeTable()
        {
            // Invoke marshals the assignment to the form's dispatcher and waits for it to run at
            // ContextIdle priority; the maximum is the number of pipes plus the number of nodes.
            form.Dispatcher.Invoke(() =>
            {
                form.progressBar.Maximum = this.pipes.Count + this.nodes.Count;
            }, DispatcherPriority.ContextIdle);

            // The previous flag is restored at the end rather than forced back to false, so a
            // caller that had already disabled calculations keeps them disabled.
            bool previous_state = hydraulicCalculation.disableCalcs;
            if (!previous_state)
                hydraulicCalculation.disableCalcs = true;

            double sp, rp, fp, afp;

            try
            {
                table.designAreas.deleteAll();
            }
            catch (Exception e)
            {
                log.info(log.eApp.vCalc, "Pipe generator design area delete all ex: " + e.Message);
            }

            try
            {
                // Runs before the sprinkler rows below, which refer to nodes[n].node_id.
                table.nodeNames.insertBulkGenerated(nodes);
            }
            catch (Exception e)
            {
                log.info(log.eApp.vCalc, "Pipe generator bulk node insert ex: " + e.Message);
            }

            try
            {
                foreach (KeyValuePair<string, List<string>> kv in design_areas)
                {
                    // One design-area row per design_areas entry; its returned id ties the
                    // sprinkler rows to it.
                    long deid = table.designAreas.insert(kv.Key, 0);

                    foreach (string n in kv.Value)
                    {
                        // Each sprinkler gets pgo.KFactor, pgo.Density, the product
                        // SprinklerSpacing × BranchSpacing and pgo.MinSpkPressure. These use the
                        // plain spacing properties, not the ...I ones used for drawing.
                        table.sprinklers.insertBulkSprinkler(deid, nodes[n].node_id, pgo.KFactor, pgo.Density, (pgo.SprinklerSpacing * pgo.BranchSpacing), pgo.MinSpkPressure);
                    }
                }

                table.sprinklers.read();
            }
            catch (Exception e)
            {
                log.info(log.eApp.vCalc, "Pipe generator design area create ex: " + e.Message);
            }

            // Stored supply values are kept when positive. Otherwise defaults apply: a hose
            // allowance of 0, static 60 psi and residual 50 psi converted with psiToBar, and 1000
            // gpm converted with gpmToLpm.
            if (table.supply.HoseAllowance > 0)
                fp = table.supply.HoseAllowance;
            else
                fp = 0;

            if (table.supply.StaticPressure > 0)
                sp = table.supply.StaticPressure;
            else
                sp = ConvertMetricImperial.psiToBar(60);

            if (table.supply.ResidualPressure > 0)
                rp = table.supply.ResidualPressure;
            else
                rp = ConvertMetricImperial.psiToBar(50);

            if (table.supply.ResidualFlow > 0)
                afp = table.supply.ResidualFlow;
            else
                afp = ConvertMetricImperial.gpmToLpm(1000, true);

            try
            {
                // Supply row 1 is bound to the SRC node, which draw always creates.
                table.supply.update(1, "SRC", sp, rp, afp, fp);
                table.supply.read();
            }
            catch (Exception e)
            {
                log.info(log.eApp.vCalc, "Pipe generator supply set ex: " + e.Message);
            }

            try
            {
                // Create pipes from generated pipe and node data
                table.pipes.insertBulkGenerated(pipes, pgo);
            }
            catch (Exception e)
            {
                log.info(log.eApp.vCalc, "Pipe generator insert pipes ex: " + e.Message);
            }

            // Restores the flag saved before the table steps.
            hydraulicCalculation.disableCalcs = previous_state;
        }
    }
}
