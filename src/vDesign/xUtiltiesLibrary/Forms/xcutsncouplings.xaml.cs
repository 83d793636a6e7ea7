/*
 * A tool palette for cutting, joining, breaking and deleting pipes and adding couplings in Revit.
 * Three numeric fields hold the maximum pipe length, the minimum pipe length and the minimum
 * distance from a fitting. localize sets their limits, step and stored value for whichever unit
 * system is active. Each of the eight buttons follows the same path. getOptions saves the three
 * values back to the config slots for the active unit system, then converts them into a
 * CutsNCouplingsOptions carrying the chosen command. The window then hides,
 * RevitUT.cutsNCouplingTool runs, and the button's selection is cleared.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using ControlLib;
using RevitCmdNameSpace;
using RevitNameSpaceUT;
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using BelsaVia;
using ZenbeRel;
using FenmeRia;

namespace xUtiltiesLibrary.Forms
{
    /// <summary>
    /// Interaction logic for xCutsNCouplings.xaml
    /// </summary>
    public partial class xCutsNCouplings : Window
    {
        /// <summary>
        /// This constructor only builds the controls; it skips RevitUT.init and the help video
        /// setup done by the RevitInfo overload.
        /// </summary>
        public xCutsNCouplings()
        {
            InitializeComponent();
        }

        public xCutsNCouplings(RevitInfo rt)
        {
            InitializeComponent();
            RevitUT.init(this, rt);
            FrameUtils.setVideoFrame(frameHelpVideo, utilsNameSpace.config.title, 1200);
        }

        /// <summary>
        /// Hooks the eight action buttons and applies unit-dependent limits. The field values
        /// therefore reflect the saved config only after the window has loaded.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Icon = res.imageSourceIcon("viking1");

            btnCutPipe.Click += btnCutPipe_Click;
            btnJoinPipe.Click += btnJoinPipe_Click;
            btnCutManyPipe.Click += btnCutManyPipe_Click;
            btnJoinManyPipe.Click += btnJoinManyPipe_Click;
            btnBreakPipe.Click += btnBreakPipe_Click;
            btnDeletePipe.Click += btnDeletePipe_Click;
            btnAddCouplings.Click += btnAddCouplings_Click;
            btnAddTypeCouplings.Click += btnAddTypeCouplings_Click;

            localize();
        }

        private void localize()
        {
            // Maximum pipe length: metric range 1–20, imperial 4–50, step 0.5 with one decimal in
            // both. The value restored depends on the unit system.
            numPipeLength.Units = utilsNameSpace.convertMetricImperial.strFeet;
            numPipeLength.MinValue = utilsNameSpace.convertMetricImperial.isMetric ? 1 : 4;
            numPipeLength.MaxValue = utilsNameSpace.convertMetricImperial.isMetric ? 20 : 50;
            numPipeLength.Value = utilsNameSpace.convertMetricImperial.isMetric ? utilsNameSpace.config.PipeLengthM : utilsNameSpace.config.PipeLengthI;
            numPipeLength.Increment = utilsNameSpace.convertMetricImperial.isMetric ? 0.5 : 0.5;
            numPipeLength.DecimalPlaces = utilsNameSpace.convertMetricImperial.isMetric ? 1 : 1;

            // Minimum pipe length: metric 100–1000 in steps of 50 with no decimals; imperial 0.5–4
            // in steps of 0.5 with one decimal.
            numMinLength.Units = utilsNameSpace.convertMetricImperial.strFeetMM;
            numMinLength.MinValue = utilsNameSpace.convertMetricImperial.isMetric ? 100 : 0.5;
            numMinLength.MaxValue = utilsNameSpace.convertMetricImperial.isMetric ? 1000 : 4;
            numMinLength.Value = utilsNameSpace.convertMetricImperial.isMetric ? utilsNameSpace.config.MinLengthM : utilsNameSpace.config.MinLengthI;
            numMinLength.Increment = utilsNameSpace.convertMetricImperial.isMetric ? 50 : 0.5;
            numMinLength.DecimalPlaces = utilsNameSpace.convertMetricImperial.isMetric ? 0 : 1;

            // Fitting distance: metric 100–1000 in steps of 50, imperial 3–24 in steps of 1,
            // always whole numbers.
            numFittingDistance.Units = utilsNameSpace.convertMetricImperial.strInch;
            numFittingDistance.MinValue = utilsNameSpace.convertMetricImperial.isMetric ? 100 : 3;
            numFittingDistance.MaxValue = utilsNameSpace.convertMetricImperial.isMetric ? 1000 : 24;
            numFittingDistance.Value = utilsNameSpace.convertMetricImperial.isMetric ? utilsNameSpace.config.FittingDistanceM : utilsNameSpace.config.FittingDistanceI;
            numFittingDistance.Increment = utilsNameSpace.convertMetricImperial.isMetric ? 50 : 1;
            numFittingDistance.DecimalPlaces = utilsNameSpace.convertMetricImperial.isMetric ? 0 : 0;
        }

        private void btnCutPipe_Click(object sender, EventArgs e)
        {
            // The handler expects sender to be an ActionButton, because its Selected flag is
            // cleared after the tool returns.
            ActionButton btn = sender as ActionButton;
            var opt = getOptions(ZaldeTia.UtilitiesLibrary.CutsNCouplings.CutsNCouplings.CouplingCommandType.CUT);

            // Hide keeps this window instance and its field values alive instead of closing it,
            // and takes it out of the way before the Revit tool runs.
            Hide();
            RevitUT.cutsNCouplingTool(opt);
            // Cleared only after cutsNCouplingTool returns, so the button shows as selected for
            // the length of the operation.
            btn.Selected = false;
        }

        private void btnAddTypeCouplings_Click(object sender, EventArgs e)
        {
            ActionButton btn = sender as ActionButton;
            var opt = getOptions(ZaldeTia.UtilitiesLibrary.CutsNCouplings.CutsNCouplings.CouplingCommandType.CREATETYPECOUPLINGS);

            Hide();
            RevitUT.cutsNCouplingTool(opt);
            btn.Selected = false;
        }

        private void btnBreakPipe_Click(object sender, EventArgs e)
        {
            ActionButton btn = sender as ActionButton;
            var opt = getOptions(ZaldeTia.UtilitiesLibrary.CutsNCouplings.CutsNCouplings.CouplingCommandType.BREAKPIPE);

            Hide();
            RevitUT.cutsNCouplingTool(opt);
            btn.Selected = false;
        }

        private void btnAddCouplings_Click(object sender, EventArgs e)
        {
            ActionButton btn = sender as ActionButton;
            var opt = getOptions(ZaldeTia.UtilitiesLibrary.CutsNCouplings.CutsNCouplings.CouplingCommandType.CREATECOUPLINGS);

            Hide();
            RevitUT.cutsNCouplingTool(opt);
            btn.Selected = false;
        }

        private void btnDeletePipe_Click(object sender, EventArgs e)
        {
            ActionButton btn = sender as ActionButton;
            var opt = getOptions(ZaldeTia.UtilitiesLibrary.CutsNCouplings.CutsNCouplings.CouplingCommandType.DELETEPIPE);

            Hide();
            RevitUT.cutsNCouplingTool(opt);
            btn.Selected = false;
        }

        private void btnJoinPipe_Click(object sender, EventArgs e)
        {
            ActionButton btn = sender as ActionButton;
            var opt = getOptions(ZaldeTia.UtilitiesLibrary.CutsNCouplings.CutsNCouplings.CouplingCommandType.JOIN);

            Hide();
            RevitUT.cutsNCouplingTool(opt);
            btn.Selected = false;
        }

        private void btnCutManyPipe_Click(object sender, EventArgs e)
        {
            ActionButton btn = sender as ActionButton;
            var opt = getOptions(ZaldeTia.UtilitiesLibrary.CutsNCouplings.CutsNCouplings.CouplingCommandType.CUTMANY);

            Hide();
            RevitUT.cutsNCouplingTool(opt);
            btn.Selected = false;
        }

        private void btnJoinManyPipe_Click(object sender, EventArgs e)
        {
            ActionButton btn = sender as ActionButton;
            var opt = getOptions(ZaldeTia.UtilitiesLibrary.CutsNCouplings.CutsNCouplings.CouplingCommandType.JOINMANY);

            Hide();
            RevitUT.cutsNCouplingTool(opt);
            btn.Selected = false;
        }

        private ZaldeTia.UtilitiesLibrary.CutsNCouplings.CutsNCouplings.CutsNCouplingsOptions getOptions(ZaldeTia.UtilitiesLibrary.CutsNCouplings.CutsNCouplings.CouplingCommandType command)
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


            ZaldeTia.UtilitiesLibrary.CutsNCouplings.CutsNCouplings.CutsNCouplingsOptions opt = new ZaldeTia.UtilitiesLibrary.CutsNCouplings.CutsNCouplings.CutsNCouplingsOptions();
            opt.cut_type = command;
            // All three lengths pass through convertMetricImperial helpers rather than being
            // copied raw.
            opt.max_pipe_length = utilsNameSpace.convertMetricImperial.MtoF(numPipeLength.Value);
            // Dividing by 12 turns the inch result of MmToInch into feet; for example, 6 becomes
            // 0.5.
            opt.min_dist_from_fitting = (utilsNameSpace.convertMetricImperial.MmToInch(numFittingDistance.Value)) / 12.0;
            opt.min_pipe_length = utilsNameSpace.convertMetricImperial.MmToFeet(numMinLength.Value);
            return opt;
        }
    }
}
