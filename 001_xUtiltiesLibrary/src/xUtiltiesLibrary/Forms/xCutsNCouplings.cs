/*
 * Hosts the pipe cut, join, break, delete and coupling tools: eight buttons each pick a
 * CouplingCommandType and send one options object to RevitUT.cutsNCouplingTool. Three numeric
 * fields hold the maximum pipe length, the minimum distance from a fitting and the minimum pipe
 * length. localize sets their units, ranges and starting values from utilsNameSpace.config,
 * choosing the metric or imperial set by convertMetricImperial.isMetric. getOptions writes the
 * current values back to those same config fields and converts them for the tool, so localize
 * starts from the last values used.
 */
namespace xUtiltiesLibrary.Forms
{
    using ControlLib;
    using RevitCmdNameSpace;
    using RevitNameSpaceUT;
    using System;
    using System.ComponentModel;
    using System.CodeDom.Compiler;
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Markup;
    using BelsaVia;
    using ZaldeTia.UtilitiesLibrary.CutsNCouplings;
    using ZenbeRel;

    public class xCutsNCouplings : Window, IComponentConnector
    {
        internal TextBlock lblPipeLength;
        internal NumericUpDown numPipeLength;
        internal TextBlock lblFittingDistance;
        internal NumericUpDown numFittingDistance;
        internal TextBlock lblMinPipeLength;
        internal NumericUpDown numMinLength;
        internal TextBlock lblHelpText;
        internal ActionButton btnCutPipe;
        internal ActionButton btnJoinPipe;
        internal ActionButton btnCutManyPipe;
        internal ActionButton btnJoinManyPipe;
        internal ActionButton btnBreakPipe;
        internal ActionButton btnDeletePipe;
        internal ActionButton btnAddCouplings;
        internal ActionButton btnAddTypeCouplings;
        internal Frame frameHelpVideo;
        private bool _contentLoaded;

        /// <summary>
        /// Only loads the XAML; unlike the other constructor, it does not call RevitUT.init or set
        /// up the help video frame.
        /// </summary>
        public xCutsNCouplings()
        {
            this.InitializeComponent();
        }

        public xCutsNCouplings(RevitInfo rt)
        {
            this.InitializeComponent();
            RevitUT.init(this, rt);
            // The frame is set up after InitializeComponent, since frameHelpVideo is assigned by
            // Connect during the XAML load.
            FrameUtils.setVideoFrame(frameHelpVideo, utilsNameSpace.config.title, 1200L);
        }

        /// <summary>
        /// Runs on Loaded through connection id 1: sets the icon, wires all eight buttons and then
        /// calls localize to configure the numeric fields.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            base.Icon = res.imageSourceIcon("viking1");
            btnCutPipe.Click += new EventHandler(btnCutPipe_Click);
            btnJoinPipe.Click += new EventHandler(btnJoinPipe_Click);
            btnCutManyPipe.Click += new EventHandler(btnCutManyPipe_Click);
            btnJoinManyPipe.Click += new EventHandler(btnJoinManyPipe_Click);
            btnBreakPipe.Click += new EventHandler(btnBreakPipe_Click);
            btnDeletePipe.Click += new EventHandler(btnDeletePipe_Click);
            btnAddCouplings.Click += new EventHandler(btnAddCouplings_Click);
            btnAddTypeCouplings.Click += new EventHandler(btnAddTypeCouplings_Click);
            localize();
        }

        /// <summary>
        /// Each field gets units, limits, step and decimal places for metric or imperial. Metric:
        /// pipe length 1 to 20 in steps of 0.5, minimum length 100 to 1000 in steps of 50, fitting
        /// distance 100 to 1000 in steps of 50. Imperial: pipe length 4 to 50 in steps of 0.5,
        /// minimum length 0.5 to 4 in steps of 0.5, fitting distance 3 to 24 in steps of 1.
        /// </summary>
        private void localize()
        {
            numPipeLength.Units = utilsNameSpace.convertMetricImperial.strFeet;
            numPipeLength.MinValue = (utilsNameSpace.convertMetricImperial.isMetric ? 1 : 4);
            numPipeLength.MaxValue = (utilsNameSpace.convertMetricImperial.isMetric ? 20 : 50);
            // The metric and imperial starting values live in separate config fields, so a value
            // typed in one unit system is never reused as a number in the other.
            numPipeLength.Value = (utilsNameSpace.convertMetricImperial.isMetric ? utilsNameSpace.config.PipeLengthM : utilsNameSpace.config.PipeLengthI);
            // Both branches give a step of 0.5 and one decimal place, so pipe length has the same
            // step and precision in either unit system.
            numPipeLength.Increment = (utilsNameSpace.convertMetricImperial.isMetric ? 0.5 : 0.5);
            numPipeLength.DecimalPlaces = (utilsNameSpace.convertMetricImperial.isMetric ? 1 : 1);
            numMinLength.Units = utilsNameSpace.convertMetricImperial.strFeetMM;
            numMinLength.MinValue = (utilsNameSpace.convertMetricImperial.isMetric ? 100.0 : 0.5);
            numMinLength.MaxValue = (utilsNameSpace.convertMetricImperial.isMetric ? 1000 : 4);
            numMinLength.Value = (utilsNameSpace.convertMetricImperial.isMetric ? utilsNameSpace.config.MinLengthM : utilsNameSpace.config.MinLengthI);
            numMinLength.Increment = (utilsNameSpace.convertMetricImperial.isMetric ? 50 : 0.5);
            numMinLength.DecimalPlaces = (utilsNameSpace.convertMetricImperial.isMetric ? 0 : 1);
            numFittingDistance.Units = utilsNameSpace.convertMetricImperial.strInch;
            numFittingDistance.MinValue = (utilsNameSpace.convertMetricImperial.isMetric ? 100 : 3);
            // 0x18 is 24, the imperial upper limit.
            numFittingDistance.MaxValue = (utilsNameSpace.convertMetricImperial.isMetric ? 1000 : 0x18);
            numFittingDistance.Value = (utilsNameSpace.convertMetricImperial.isMetric ? utilsNameSpace.config.FittingDistanceM : utilsNameSpace.config.FittingDistanceI);
            numFittingDistance.Increment = ((double)(utilsNameSpace.convertMetricImperial.isMetric ? 50 : 1));
            numFittingDistance.DecimalPlaces = (utilsNameSpace.convertMetricImperial.isMetric ? 0 : 0);
        }

        /// <summary>
        /// Every button handler follows the same order. It builds the options first, which also
        /// saves the field values to config, then hides the window so it stays alive with its
        /// values. It runs the tool, and finally clears the pressed button's Selected state once
        /// the tool call returns.
        /// </summary>
        private void btnBreakPipe_Click(object sender, EventArgs e)
        {
            ActionButton btn = sender as ActionButton;
            CutsNCouplings.CutsNCouplingsOptions options = this.getOptions(CutsNCouplings.CouplingCommandType.BREAKPIPE);
            base.Hide();
            RevitUT.cutsNCouplingTool(options);
            btn.Selected = false;
        }

        private void btnAddTypeCouplings_Click(object sender, EventArgs e)
        {
            ActionButton btn = sender as ActionButton;
            CutsNCouplings.CutsNCouplingsOptions options = this.getOptions(CutsNCouplings.CouplingCommandType.CREATETYPECOUPLINGS);
            base.Hide();
            RevitUT.cutsNCouplingTool(options);
            btn.Selected = false;
        }

        private void btnAddCouplings_Click(object sender, EventArgs e)
        {
            ActionButton btn = sender as ActionButton;
            CutsNCouplings.CutsNCouplingsOptions options = this.getOptions(CutsNCouplings.CouplingCommandType.CREATECOUPLINGS);
            base.Hide();
            RevitUT.cutsNCouplingTool(options);
            btn.Selected = false;
        }

        private void btnDeletePipe_Click(object sender, EventArgs e)
        {
            ActionButton btn = sender as ActionButton;
            CutsNCouplings.CutsNCouplingsOptions options = this.getOptions(CutsNCouplings.CouplingCommandType.DELETEPIPE);
            base.Hide();
            RevitUT.cutsNCouplingTool(options);
            btn.Selected = false;
        }

        private void btnCutPipe_Click(object sender, EventArgs e)
        {
            ActionButton btn = sender as ActionButton;
            CutsNCouplings.CutsNCouplingsOptions options = this.getOptions(CutsNCouplings.CouplingCommandType.CUT);
            base.Hide();
            RevitUT.cutsNCouplingTool(options);
            btn.Selected = false;
        }

        private void btnJoinPipe_Click(object sender, EventArgs e)
        {
            ActionButton btn = sender as ActionButton;
            CutsNCouplings.CutsNCouplingsOptions options = this.getOptions(CutsNCouplings.CouplingCommandType.JOIN);
            base.Hide();
            RevitUT.cutsNCouplingTool(options);
            btn.Selected = false;
        }

        private void btnCutManyPipe_Click(object sender, EventArgs e)
        {
            ActionButton btn = sender as ActionButton;
            CutsNCouplings.CutsNCouplingsOptions options = this.getOptions(CutsNCouplings.CouplingCommandType.CUTMANY);
            base.Hide();
            RevitUT.cutsNCouplingTool(options);
            btn.Selected = false;
        }

        private void btnJoinManyPipe_Click(object sender, EventArgs e)
        {
            ActionButton btn = sender as ActionButton;
            CutsNCouplings.CutsNCouplingsOptions options = this.getOptions(CutsNCouplings.CouplingCommandType.JOINMANY);
            base.Hide();
            RevitUT.cutsNCouplingTool(options);
            btn.Selected = false;
        }

        /// <summary>
        /// Builds the options for one command. The three values are first saved to the metric or
        /// imperial config fields, matching the unit system localize used, so they are kept even if
        /// the tool call that follows fails.
        /// </summary>
        private CutsNCouplings.CutsNCouplingsOptions getOptions(CutsNCouplings.CouplingCommandType command)
        {
            if (utilsNameSpace.convertMetricImperial.isMetric)
            {
                utilsNameSpace.config.PipeLengthM = numPipeLength.Value;
            }
            else
            {
                utilsNameSpace.config.PipeLengthI = numPipeLength.Value;
            }
            if (utilsNameSpace.convertMetricImperial.isMetric)
            {
                utilsNameSpace.config.FittingDistanceM = numFittingDistance.Value;
            }
            else
            {
                utilsNameSpace.config.FittingDistanceI = numFittingDistance.Value;
            }
            if (utilsNameSpace.convertMetricImperial.isMetric)
            {
                utilsNameSpace.config.MinLengthM = numMinLength.Value;
            }
            else
            {
                utilsNameSpace.config.MinLengthI = numMinLength.Value;
            }
            // The fields are converted before they go to the tool. The fitting distance goes
            // through MmToInch and is then divided by 12.0 to turn inches into feet; for example,
            // a result of 18 inches becomes 1.5. The maximum and minimum pipe lengths go through
            // MtoF and MmToFeet.
            return new CutsNCouplings.CutsNCouplingsOptions
            {
                cut_type = command,
                max_pipe_length = utilsNameSpace.convertMetricImperial.MtoF(numPipeLength.Value, false),
                min_dist_from_fitting = utilsNameSpace.convertMetricImperial.MmToInch(numFittingDistance.Value, false) / 12.0,
                min_pipe_length = utilsNameSpace.convertMetricImperial.MmToFeet(numMinLength.Value, false)
            };
        }

        /// <summary>
        /// Repeat calls do nothing once _contentLoaded is set; the load calls Connect for each
        /// named element.
        /// </summary>
        [DebuggerNonUserCode, GeneratedCode("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent()
        {
            if (!_contentLoaded)
            {
                _contentLoaded = true;
                Uri resourceLocator = new Uri("/vDesign;component/utilitieslibrary/xcutsncouplings/xcutsncouplings.xaml", UriKind.Relative);
                Application.LoadComponent(this, resourceLocator);
            }
        }

        [DebuggerNonUserCode, GeneratedCode("PresentationBuildTasks", "4.0.0.0"), EditorBrowsable(EditorBrowsableState.Never)]
        void IComponentConnector.Connect(int connectionId, object target)
        {
            // Ids 2 to 8 are the labels and numeric fields, 9 to 16 (0x10) are the eight tool
            // buttons in the order they are wired, and 17 (0x11) is the help video frame. Id 1
            // attaches Window_Loaded, and any other id only marks the content loaded.
            switch (connectionId)
            {
                case 1:
                    ((xCutsNCouplings)target).Loaded += new RoutedEventHandler(this.Window_Loaded);
                    break;

                case 2:
                    lblPipeLength = (TextBlock)target;
                    break;

                case 3:
                    numPipeLength = (NumericUpDown)target;
                    break;

                case 4:
                    lblFittingDistance = (TextBlock)target;
                    break;

                case 5:
                    numFittingDistance = (NumericUpDown)target;
                    break;

                case 6:
                    lblMinPipeLength = (TextBlock)target;
                    break;

                case 7:
                    numMinLength = (NumericUpDown)target;
                    break;

                case 8:
                    lblHelpText = (TextBlock)target;
                    break;

                case 9:
                    btnCutPipe = (ActionButton)target;
                    break;

                case 10:
                    btnJoinPipe = (ActionButton)target;
                    break;

                case 11:
                    btnCutManyPipe = (ActionButton)target;
                    break;

                case 12:
                    btnJoinManyPipe = (ActionButton)target;
                    break;

                case 13:
                    btnBreakPipe = (ActionButton)target;
                    break;

                case 14:
                    btnDeletePipe = (ActionButton)target;
                    break;

                case 15:
                    btnAddCouplings = (ActionButton)target;
                    break;

                case 0x10:
                    btnAddTypeCouplings = (ActionButton)target;
                    break;

                case 0x11:
                    frameHelpVideo = (Frame)target;
                    break;

                default:
                    _contentLoaded = true;
                    break;
            }
        }
    }
}
