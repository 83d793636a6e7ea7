/*
 * Exposes the static DrawOptions settings as instance properties with the same names and types.
 * Each getter reads, and each setter writes, the matching DrawOptions property, and the class
 * keeps no state of its own. Every instance therefore shares one set of values, and setting a
 * property here has the same effects as setting it on DrawOptions, including the redraw calls
 * through DrawOptions.dm.
 */
using System.Windows.Media;

namespace vCalc.Managers
{
    /// <summary>
    /// No change notification is raised from this instance. PipeThreshold changes are announced
    /// only by the static DrawOptions.PropertyChanged event, with DrawOptions as sender.
    /// </summary>
    public class ProxyOptions
    {
        public bool PipeHideNoFlow
        {
            // Returns the default from DrawOptions until the user has set the value, so a read
            // here can differ from a later read of the same property.
            get { return DrawOptions.PipeHideNoFlow; }
            // Goes through DrawOptions, so a first assignment triggers a full redraw even if the
            // value is unchanged.
            set { DrawOptions.PipeHideNoFlow = value; }
        }

        public bool ShowVelocity
        {
            get { return DrawOptions.ShowVelocity; }
            set { DrawOptions.ShowVelocity = value; }
        }

        public bool ShowFlow
        {
            get { return DrawOptions.ShowFlow; }
            set { DrawOptions.ShowFlow = value; }
        }

        public bool ShowPipeLabels
        {
            get { return DrawOptions.ShowPipeLabels; }
            set { DrawOptions.ShowPipeLabels = value; }
        }

        public bool ShowPipeLength
        {
            get { return DrawOptions.ShowPipeLength; }
            set { DrawOptions.ShowPipeLength = value; }
        }

        public bool ShowPipeDiameter
        {
            get { return DrawOptions.ShowPipeDiameter; }
            set { DrawOptions.ShowPipeDiameter = value; }
        }

        public bool ShowNoFlow
        {
            // Returns true while unset and no pipes are loaded, as DrawOptions does.
            get { return DrawOptions.ShowNoFlow; }
            set { DrawOptions.ShowNoFlow = value; }
        }

        public bool ShowPressure
        {
            get { return DrawOptions.ShowPressure; }
            set { DrawOptions.ShowPressure = value; }
        }

        public DrawOptions.NodeLabel LabelNodes
        {
            // Reading this also dereferences DrawOptions.dm while the option is unset, so dm must
            // already be assigned.
            get { return DrawOptions.LabelNodes; }
            set { DrawOptions.LabelNodes = value; }
        }

        public int FontSize
        {
            get { return DrawOptions.FontSize; }
            set { DrawOptions.FontSize = value; }
        }

        public double LabelOffset
        {
            get { return DrawOptions.LabelOffset; }
            set { DrawOptions.LabelOffset = value; }
        }

        public double LabelOffsetZ
        {
            get { return DrawOptions.LabelOffsetZ; }
            set { DrawOptions.LabelOffsetZ = value; }
        }

        public bool ShowGeometry
        {
            get { return DrawOptions.ShowGeometry; }
            set { DrawOptions.ShowGeometry = value; }
        }

        public bool ShowWalls
        {
            get { return DrawOptions.ShowWalls; }
            set { DrawOptions.ShowWalls = value; }
        }

        public bool ShowCeilings
        {
            get { return DrawOptions.ShowCeilings; }
            set { DrawOptions.ShowCeilings = value; }
        }

        public bool ShowFloors
        {
            get { return DrawOptions.ShowFloors; }
            set { DrawOptions.ShowFloors = value; }
        }

        public bool ShowRoofs
        {
            get { return DrawOptions.ShowRoofs; }
            set { DrawOptions.ShowRoofs = value; }
        }
        public bool ShowWindows
        {
            get { return DrawOptions.ShowWindows; }
            set { DrawOptions.ShowWindows = value; }
        }

        public System.Windows.Media.Color WallColor
        {
            get { return DrawOptions.WallColor; }
            set { DrawOptions.WallColor = value; }
        }

        public System.Windows.Media.Color RoofColor
        {
            get { return DrawOptions.RoofColor; }
            set { DrawOptions.RoofColor = value; }
        }

        public System.Windows.Media.Color CeilingColor
        {
            get { return DrawOptions.CeilingColor; }
            set { DrawOptions.CeilingColor = value; }
        }
        public System.Windows.Media.Color WindowColor
        {
            get { return DrawOptions.WindowColor; }
            set { DrawOptions.WindowColor = value; }
        }
        public System.Windows.Media.Color FloorColor
        {
            get { return DrawOptions.FloorColor; }
            set { DrawOptions.FloorColor = value; }
        }


        public DrawOptions.PipeColorMethods PipeColorMethod
        {
            get { return DrawOptions.PipeColorMethod; }
            // Setting a new method also updates the threshold label and input on dm.form, and it
            // replaces PipeThreshold with that method's default.
            set { DrawOptions.PipeColorMethod = value; }
        }

        public double PipeThreshold
        {
            get { return DrawOptions.PipeThreshold; }
            // This changes the threshold without changing the method. The value is kept until the
            // method is switched again.
            set { DrawOptions.PipeThreshold = value; }
        }

        public System.Windows.Media.Color PipeColor
        {
            get { return DrawOptions.PipeColor; }
            // The cached pipe material is cleared before recolouring, so the next read uses the
            // new colour.
            set { DrawOptions.PipeColor = value; }
        }
        public System.Windows.Media.Color NoFlowPipeColor
        {
            get { return DrawOptions.NoFlowPipeColor; }
            set { DrawOptions.NoFlowPipeColor = value; }

        }
        public System.Windows.Media.Color PipeThresholdColor
        {
            get { return DrawOptions.PipeThresholdColor; }
            set { DrawOptions.PipeThresholdColor = value; }
        }
    }
}
