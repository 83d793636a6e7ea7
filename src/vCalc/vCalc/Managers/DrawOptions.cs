/*
 * Holds every display setting for the 3D network view as static state, together with lazily built,
 * cached materials. Each property setter returns early when the value is unchanged. Otherwise it
 * stores the value and asks the DrawManager in dm to redraw only what that setting affects: the
 * full drawing, pipe labels, node labels, all labels, pipe colours or one geometry category. A few
 * getters return a default until the user has set the value and while the simplePipes table is
 * empty. Because setters, and the LabelNodes getter, use dm, dm must be assigned before they run.
 * Colour setters clear the matching cached material so the next read rebuilds it.
 */
using HelixToolkit.Wpf;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using BelsaVia;

namespace vCalc.Managers
{
    public static class DrawOptions
    {
        /// <summary>
        /// Every setter dereferences this field, so assigning a value while it is null throws a
        /// NullReferenceException.
        /// </summary>
        public static DrawManager dm;

        /// <summary>
        /// A null field means the material has not been built yet, or that its colour changed. The
        /// matching property creates the material on first read.
        /// </summary>
        private static System.Windows.Media.Media3D.Material pipe_material = null;
        private static System.Windows.Media.Media3D.Material no_flow_pipe_material = null;
        private static System.Windows.Media.Media3D.Material pipe_threshold_material = null;
        private static System.Windows.Media.Media3D.Material invalid_pipe_material = null;

        private static System.Windows.Media.Media3D.Material node_material = null;
        private static System.Windows.Media.Media3D.Material source_node_material = null;
        private static System.Windows.Media.Media3D.Material sprinkler_node_material = null;

        /// <summary>
        /// A static event whose sender is typeof(DrawOptions), because there is no instance. Only
        /// PipeThreshold changes are raised through it.
        /// </summary>
        public static event PropertyChangedEventHandler PropertyChanged;

        public static System.Windows.Media.Media3D.Material PipeMaterial
        {
            get
            {
                if(pipe_material == null)
                {
                    pipe_material = MaterialHelper.CreateMaterial(pipe_color);
                }
                return pipe_material;
            }
        }

        public static System.Windows.Media.Media3D.Material NoFlowPipeMaterial
        {
            get
            {
                if (no_flow_pipe_material == null)
                {
                    no_flow_pipe_material = MaterialHelper.CreateMaterial(no_flow_pipe_color);
                }
                return no_flow_pipe_material;
            }
        }
        public static System.Windows.Media.Media3D.Material PipeThresholdMaterial
        {
            get
            {
                if (pipe_threshold_material == null)
                {
                    pipe_threshold_material = MaterialHelper.CreateMaterial(pipe_threshold_color);
                }
                return pipe_threshold_material;
            }
        }

        public static System.Windows.Media.Media3D.Material InvalidPipeMaterial
        {
            get
            {
                if (invalid_pipe_material == null)
                {
                    // The invalid-pipe colour is fixed; no setter resets this cache.
                    invalid_pipe_material = MaterialHelper.CreateMaterial(System.Windows.Media.Colors.Red);
                }
                return invalid_pipe_material;
            }
        }

        public static System.Windows.Media.Media3D.Material NodeMaterial
        {
            get
            {
                if (node_material == null)
                {
                    // The three node materials have no colour setting and are never cleared, so
                    // each is built once for the process lifetime.
                    node_material = MaterialHelper.CreateMaterial(System.Windows.Media.Brushes.Orange, 100, 10, true);
                }
                return node_material;
            }
        }

        public static System.Windows.Media.Media3D.Material SourceNodeMaterial
        {
            get
            {
                if (source_node_material == null)
                {
                    source_node_material = MaterialHelper.CreateMaterial(System.Windows.Media.Brushes.Blue, 100, 10, true);
                }
                return source_node_material;
            }
        }
        public static System.Windows.Media.Media3D.Material SprinklerNodeMaterial
        {
            get
            {
                if (sprinkler_node_material == null)
                {
                    sprinkler_node_material = MaterialHelper.CreateMaterial(System.Windows.Media.Brushes.Red, 100, 10, true);
                }
                return sprinkler_node_material;
            }
        }
        /// <summary>
        /// Builds a new dictionary on every call, so callers can change it without affecting
        /// others.
        /// </summary>
        public static Dictionary<string, bool> getYesNo()
        {
            Dictionary<string, bool> yesNo = new Dictionary<string, bool>();
            yesNo.Add("Yes", true);
            yesNo.Add("No", false);
            return yesNo;
        }

        #region Nodes

        public enum NodeLabel
        {
            SIGNIFICANT,
            ALL,
            NONE
        }


        /// <summary>
        /// Maps display text to NodeLabel values; LabelNodes stores the enum value.
        /// </summary>
        public static Dictionary<string, NodeLabel> dNodeLabels = new Dictionary<string, NodeLabel>()
        {
            { "Significant", NodeLabel.SIGNIFICANT },
            { "All", NodeLabel.ALL },
            { "None", NodeLabel.NONE }
        };

        /// <summary>
        /// Offered font sizes in points. FontSize itself does not check that a value is in this
        /// list.
        /// </summary>
        public static List<int> dFontSize = new List<int>()
        {
            6, 8, 10, 12, 14, 16, 18, 20, 22, 24, 26, 32, 40, 48
        };
        #endregion

        #region Pipes

        private static bool hide_no_flow = true;
        /// <summary>
        /// These flags record whether the user has explicitly set the matching option. Until then
        /// the getter may return a default.
        /// </summary>
        private static bool HasSetPipeNoFlow = false;
        private static bool show_velocity = true;
        private static bool show_flow = true;
        private static bool show_pipe_labels = true;
        private static bool show_pipe_length = false;
        private static bool show_pipe_diameter = false;

        public static bool HasSetNoFlow = false;
        private static bool show_no_flow = false;
        private static bool show_pressure = true;
        private static bool HasSetLabel = false;
        /// <summary>
        /// SIGNIFICANT is the stored default, but LabelNodes returns ALL while unset, dm.init is
        /// true and the table is empty.
        /// </summary>
        private static NodeLabel label_nodes = NodeLabel.SIGNIFICANT;
        private static int font_size = 12;
        private static double label_offset = 0.5;
        /// <summary>
        /// A float literal widened to double, equal to 1.0.
        /// </summary>
        private static double label_offset_z = 1F;

        /// <summary>
        /// Read by DrawNode and pipe drawing to decide whether elements that are not flowing are
        /// removed from the scene.
        /// </summary>
        public static bool PipeHideNoFlow
        {
            get
            {
                // default to not hide it
                if(HasSetPipeNoFlow == false && vCalcData.table.simplePipes.Count == 0)
                {
                    // Before an explicit choice and while no pipes are loaded, this returns false.
                    // Once pipes exist it returns hide_no_flow, which defaults to true.
                    return false; // default to showing any pipes with no flow
                }
                return hide_no_flow;
            }
            set
            {
                // The first assignment always proceeds, even with an unchanged value, so that
                // HasSetPipeNoFlow is latched. Later identical values are ignored.
                if (hide_no_flow == value && HasSetPipeNoFlow)
                {
                    return;
                }
                hide_no_flow = value;
                HasSetPipeNoFlow = true;
                // Hiding changes which models are attached, so the full drawing is redone rather
                // than just the labels.
                dm.draw();
            }
        }

        public static bool ShowVelocity
        {
            get { return show_velocity; }
            set
            {
                if (show_velocity == value)
                {
                    return;
                }
                show_velocity = value;
                // Only pipe labels depend on this flag, so only they are refreshed; the same
                // applies to the next four pipe-label options.
                dm.updatePipeLabels();
            }
        }
        public static bool ShowFlow
        {
            get { return show_flow; }
            set
            {
                if (show_flow == value)
                {
                    return;
                }
                show_flow = value;
                dm.updatePipeLabels();
            }
        }

        public static bool ShowPipeLabels
        {
            get
            {
                return show_pipe_labels;
            }
            set
            {
                if (show_pipe_labels == value)
                {
                    return;
                }
                show_pipe_labels = value;
                dm.updatePipeLabels();
            }
        }
        
        public static bool ShowPipeLength
        {
            get
            {
                return show_pipe_length;
            }
            set
            {
                if (show_pipe_length == value)
                {
                    return;
                }
                show_pipe_length = value;
                dm.updatePipeLabels();
            }
        }
        public static bool ShowPipeDiameter
        {
            get
            {
                return show_pipe_diameter;
            }
            set
            {
                if (show_pipe_diameter == value)
                {
                    return;
                }
                show_pipe_diameter = value;
                dm.updatePipeLabels();
            }
        }

        /// <summary>
        /// Consulted by DrawNode.GetLabelCandidate; a node that is not flowing keeps its label only
        /// when this is true.
        /// </summary>
        public static bool ShowNoFlow
        {
            get
            {
                // default to show it
                if (HasSetNoFlow == false && vCalcData.table.simplePipes.Count == 0)
                {
                    return true; 
                }
                return show_no_flow;
            }
            set
            {
                if (show_no_flow == value && HasSetNoFlow)
                {
                    return;
                }
                // The flag is latched before the refresh, so updateLabels already sees the
                // explicit value rather than the default.
                HasSetNoFlow = true;
                show_no_flow = value;
                // This setting affects both node and pipe labels, so all labels are refreshed.
                dm.updateLabels();
            }
        }

        public static bool ShowPressure
        {
            get
            {
                return show_pressure;
            }
            set
            {
                if (show_pressure == value)
                {
                    return;
                }
                show_pressure = value;
                // Only node labels show pressure, so only node labels are refreshed.
                dm.updateNodeLabels();
            }
        }

        public static NodeLabel LabelNodes
        {
            get
            {
                // default to show all
                if (HasSetLabel == false && dm.init && vCalcData.table.simplePipes.Count == 0)
                {
                    return NodeLabel.ALL;
                }
                return label_nodes;
            }
            set
            {
                if (label_nodes == value && HasSetLabel)
                {
                    return;
                }
                HasSetLabel = true;
                label_nodes = value;
                // Node labels and pipe labels are both refreshed after the change.
                dm.updateNodeLabels();
                dm.updatePipeLabels();
            }
        }
        public static int FontSize
        {
            get
            {
                return font_size;
            }
            set
            {
                if (font_size == value)
                {
                    return;
                }
                font_size = value;
                // Font size and the two label offsets feed every label, so all labels are rebuilt.
                // DrawNode reads the offsets again on each GetLabelCandidate call.
                dm.updateLabels();
            }
        }

        public static double LabelOffset
        {
            get
            {
                return label_offset;
            }
            set
            {
                // Exact double equality, so any tiny difference in the value still triggers a
                // refresh.
                if (label_offset == value)
                {
                    return;
                }
                label_offset = value;
                dm.updateLabels();

            }
        }

        public static double LabelOffsetZ
        {
            get
            {
                return label_offset_z;
            }
            set
            {
                if (label_offset_z == value)
                {
                    return;
                }
                label_offset_z = value;
                dm.updateLabels();
            }
        }


        #endregion

        #region Geometry

        private static bool show_geometry = true;
        private static bool show_walls = true;
        private static bool show_ceilings = true;
        private static bool show_floors = true;
        private static bool show_roofs = true;
        private static bool show_windows = true;

        private static System.Windows.Media.Color wall_color = System.Windows.Media.Colors.Red;
        private static System.Windows.Media.Color roof_color = System.Windows.Media.Colors.Purple;
        private static System.Windows.Media.Color ceiling_color = System.Windows.Media.Colors.Green;
        private static System.Windows.Media.Color window_color = System.Windows.Media.Colors.Blue;
        private static System.Windows.Media.Color floor_color = System.Windows.Media.Colors.Yellow;

        public static bool ShowGeometry
        {
            get
            {
                return show_geometry;
            }
            set
            {
                if (show_geometry == value)
                {
                    return;
                }
                show_geometry = value;
                // The true argument is passed through to DrawManager. Each geometry toggle and
                // colour setter below rebuilds only its own category.
                dm.drawGeometry(true);
            }
        }
        public static bool ShowWalls
        {
            get
            {
                return show_walls;
            }
            set
            {
                if (show_walls == value)
                {
                    return;
                }
                show_walls = value;
                dm.buildWalls(true);
            }
        }
        public static bool ShowCeilings
        {
            get
            {
                return show_ceilings;
            }
            set
            {
                if (show_ceilings == value)
                {
                    return;
                }
                show_ceilings = value;
                dm.buildCeilings(true);
            }
        }
        public static bool ShowFloors
        {
            get
            {
                return show_floors;
            }
            set
            {
                if (show_floors == value)
                {
                    return;
                }
                show_floors = value;
                dm.buildFloors(true);
            }
        }
        public static bool ShowRoofs
        {
            get
            {
                return show_roofs;
            }
            set
            {
                if (show_roofs == value)
                {
                    return;
                }
                show_roofs = value;
                dm.buildRoofs(true);
            }
        }
        public static bool ShowWindows
        {
            get
            {
                return show_windows;
            }
            set
            {
                if (show_windows == value)
                {
                    return;
                }
                show_windows = value;
                dm.buildWindows(true);
            }
        }

        /// <summary>
        /// Unlike the pipe colours, geometry colours have no cached material here. The matching
        /// build method receives the new colour directly.
        /// </summary>
        public static System.Windows.Media.Color WallColor
        {
            get
            {
                return wall_color;
            }
            set
            {
                if (wall_color == value)
                {
                    return;
                }
                wall_color = value;
                dm.buildWalls(true);
            }
        }
        public static System.Windows.Media.Color RoofColor
        {
            get
            {
                return roof_color;
            }
            set
            {
                if (roof_color == value)
                {
                    return;
                }
                roof_color = value;
                dm.buildRoofs(true);
            }
        }
        public static System.Windows.Media.Color CeilingColor
        {
            get
            {
                return ceiling_color;
            }
            set
            {
                if (ceiling_color == value)
                {
                    return;
                }
                ceiling_color = value;
                dm.buildCeilings(true);
            }
        }

        public static System.Windows.Media.Color WindowColor
        {
            get
            {
                return window_color;
            }
            set
            {
                if (window_color == value)
                {
                    return;
                }
                window_color = value;
                dm.buildWindows(true);
            }
        }
        public static System.Windows.Media.Color FloorColor
        {
            get
            {
                return floor_color;
            }
            set
            {
                if (floor_color == value)
                {
                    return;
                }
                floor_color = value;
                dm.buildFloors(true);
            }
        }

        #endregion

        #region Pipe Coloring
        /// <summary>
        /// DEFAULT starts with threshold 20 and the threshold box disabled until a FLOW or VELOCITY
        /// method is chosen.
        /// </summary>
        private static PipeColorMethods pipe_color_method = PipeColorMethods.DEFAULT;
        private static double pipe_threshold = 20;
        private static System.Windows.Media.Color pipe_color = System.Windows.Media.Colors.Green;
        private static System.Windows.Media.Color no_flow_pipe_color = System.Windows.Media.Colors.Black;
        private static System.Windows.Media.Color pipe_threshold_color = System.Windows.Media.Colors.Red;

        public enum PipeColorMethods
        {
            DEFAULT,
            FLOW,
            VELOCITY
        }

        public static Dictionary<string, PipeColorMethods> dPipeColorMethod = new Dictionary<string, PipeColorMethods>()
        {
            { "Default", PipeColorMethods.DEFAULT },
            { "Flow", PipeColorMethods.FLOW },
            { "Velocity", PipeColorMethods.VELOCITY },
        };
        public static PipeColorMethods PipeColorMethod
        {
            get
            {
                return pipe_color_method;
            }
            set
            {
                if(pipe_color_method == value)
                {
                    return;
                }
                pipe_color_method = value;
                // Switching to FLOW or VELOCITY overwrites any threshold the user entered with
                // that method's default. The threshold unit shown in the label follows the method.
                switch (value)
                {
                    case PipeColorMethods.DEFAULT:
                        // DEFAULT leaves pipe_threshold unchanged and only disables the input,
                        // with no unit in the label.
                        dm.form.lblPipeThreshold.Text = ZenbeRel.res.Str("Threshold");
                        dm.form.pipeThreshold.IsEnabled = false;
                        break;
                    case PipeColorMethods.FLOW:
                        // The field is written directly, not through PipeThreshold, so
                        // updatePipeColors runs once at the end instead of twice. That is also why
                        // PropertyChanged is raised by hand on the next line.
                        pipe_threshold = ConvertMetricImperial.gpmToLpm(500, true);
                        // The name is passed explicitly, because CallerMemberName would supply
                        // "PipeColorMethod" here.
                        OnPropertyChanged("PipeThreshold");
                        dm.form.lblPipeThreshold.Text = ZenbeRel.res.Str("Threshold") + " (" + ConvertMetricImperial.strGpm + ")";
                        dm.form.pipeThreshold.IsEnabled = true;
                        break;
                    case PipeColorMethods.VELOCITY:
                        pipe_threshold = ConvertMetricImperial.fpsToMps(20);
                        OnPropertyChanged("PipeThreshold");
                        dm.form.lblPipeThreshold.Text = ZenbeRel.res.Str("Threshold") + " (" + ConvertMetricImperial.strFPS + ")";
                        dm.form.pipeThreshold.IsEnabled = true;
                        break;
                }
                // Recolouring runs after the threshold and form controls have been updated.
                dm.updatePipeColors();
            }
        }
        public static double PipeThreshold
        {
            get
            {
                return pipe_threshold;
            }
            set
            {
                if(pipe_threshold == value)
                {
                    return;
                }
                pipe_threshold = value;
                // Raised before recolouring so any bound control reflects the new value.
                OnPropertyChanged("PipeThreshold");
                dm.updatePipeColors();
            }
        }
        public static System.Windows.Media.Color PipeColor
        {
            get
            {
                return pipe_color;
            }
            set
            {
                if (pipe_color == value)
                {
                    return;
                }
                pipe_color = value;
                // Clearing the cache before updatePipeColors makes the next read of PipeMaterial,
                // including any read made during that update, build a material from the new
                // colour.
                pipe_material = null;
                dm.updatePipeColors();
            }
        }
        public static System.Windows.Media.Color NoFlowPipeColor
        {
            get
            {
                return no_flow_pipe_color;
            }
            set
            {
                if (no_flow_pipe_color == value)
                {
                    return;
                }
                no_flow_pipe_color = value;
                // Same order as for PipeColor: the cache is invalidated first, then the pipes are
                // recoloured.
                no_flow_pipe_material = null;
                dm.updatePipeColors();
            }
        }
        public static System.Windows.Media.Color PipeThresholdColor
        {
            get
            {
                return  pipe_threshold_color;
            }
            set
            {
                if (pipe_threshold_color == value)
                {
                    return;
                }
                pipe_threshold_color = value;
                pipe_threshold_material = null;
                dm.updatePipeColors();
            }
        }

        #endregion
        /// <summary>
        /// Returns a new dictionary each call. Every default colour used in this class appears
        /// among its eight entries.
        /// </summary>
        public static Dictionary<string, System.Windows.Media.Color> getColors()
        {
            Dictionary<string, System.Windows.Media.Color> colors = new Dictionary<string, System.Windows.Media.Color>();
            
            colors.Add("Red", System.Windows.Media.Colors.Red);
            colors.Add("Blue", System.Windows.Media.Colors.Blue);
            colors.Add("Green", System.Windows.Media.Colors.Green);
            colors.Add("Orange", System.Windows.Media.Colors.Orange);
            colors.Add("Purple", System.Windows.Media.Colors.Purple);
            colors.Add("Yellow", System.Windows.Media.Colors.Yellow);
            colors.Add("Brown", System.Windows.Media.Colors.Brown);
            colors.Add("Black", System.Windows.Media.Colors.Black);
            
            return colors;
        }

    /// <summary>
    /// With no subscribers the null-conditional call does nothing. The name falls back to the
    /// calling member only when none is passed.
    /// </summary>
    public static void OnPropertyChanged([CallerMemberName] string name = null)
    {
            PropertyChanged?.Invoke(typeof(DrawOptions), new PropertyChangedEventArgs(name));
        }
}
}
