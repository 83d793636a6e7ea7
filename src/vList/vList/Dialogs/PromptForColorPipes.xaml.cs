/*
 * Lets the user pick one colour for listed pipes and one for unlisted pipes, then sends colour,
 * hide, show or remove requests to vListCommands.showListedPipe. The two colour names are bound
 * through gridInput's DataContext. Each setter refreshes the button captions, since choosing "Hide
 * Pipes" turns the colour actions into hide and show actions. Each action button clears its own
 * Selected state, then builds a ReachablePipes.ReachablePipeData from an operation, a Revit Color
 * looked up by name in cAvailableColors, and a halftone flag.
 */
using System.Windows;
using RevitCmdNameSpace;
using System.Collections.Generic;
using System;
using Autodesk.Revit.DB;
using System.Windows.Controls;

namespace vList.Dialogs
{
    /// <summary>
    /// Interaction logic for PromptForColorPipes.xaml
    /// </summary>
    public partial class PromptForColorPipes : Window
    {
        /// <summary>
        /// Maps each selectable name to a Revit Color; "Hide Pipes" maps to null, and that null is
        /// what the handlers pass on when hiding is chosen. The handlers index this dictionary
        /// directly, so a chosen name that is not a key throws KeyNotFoundException.
        /// </summary>
        public Dictionary<string, Color> cAvailableColors = new Dictionary<string, Color>()
        {
            {"Blue", new Color(0,0,255)},
            {"Red", new Color(255, 0, 0)},
            {"Green", new Color(0, 255, 0)},
            { "Hide Pipes", null }
        }; 
        private string reachablePipeColor = "Blue";
        private string unreachablePipeColor = "Red";

        /// <summary>
        /// The setter refreshes captions at once, so it touches the buttons. The constructor sets
        /// DataContext only after InitializeComponent, so binding-driven sets find the buttons
        /// already created.
        /// </summary>
        public string ReachablePipeColor
        {
            get { return reachablePipeColor; }
            set { reachablePipeColor = value; setReachableText(); }
        }
        public string UnReachablePipeColor
        {
            get { return unreachablePipeColor; }
            set { unreachablePipeColor = value; setUnReachableText(); }
        }
        /// <summary>
        /// Builds a fresh dictionary on each read whose keys and display values are the same four
        /// names as cAvailableColors, so a selected value can go straight into the colour lookup.
        /// </summary>
        public Dictionary<string, string> ReachableAvailableColors
        {
            get { return new Dictionary<string, string>() { { "Blue", "Blue" }, { "Red", "Red" }, { "Green", "Green" }, {"Hide Pipes", "Hide Pipes" } }; }
        }

        public Dictionary<string, string> UnReachableAvailableColors
        {
            get { return new Dictionary<string, string>() { { "Blue", "Blue" }, { "Red", "Red" }, { "Green", "Green" }, { "Hide Pipes", "Hide Pipes" } }; }
        }
        
        public PromptForColorPipes()
        {
            InitializeComponent();
            Icon = ZenbeRel.res.imageSourceIcon("vCalc_icon");
            // localize runs before DataContext is set, so the captions start from the default Blue
            // and Red choices and are updated later through the property setters.
            localize();
            gridInput.DataContext = this;
            btnCancel.Click += BtnCancel_Click;
            btnReachable.Click += BtnReachable_Click;
            btnUnReachable.Click += BtnUnReachable_Click;
            btnRemoveAll.Click += BtnRemoveAll_Click;
            btnRemoveReachable.Click += BtnRemoveReachable_Click;
            // btnRemove and btnRemoveAll share one handler, so both buttons issue the same
            // remove-all request.
            btnRemove.Click += BtnRemoveAll_Click;

        }
        private void setReachableText()
        {
            // With "Hide Pipes" chosen, the listed-pipe buttons become hide and show. btnRemove is
            // set to Hidden, which keeps its layout space instead of collapsing it.
            if (reachablePipeColor == "Hide Pipes")
            {
                btnReachable.Text = ZenbeRel.res.Str("Hide Listed Pipes");
                btnRemoveReachable.Text = ZenbeRel.res.Str("Show Listed Pipes");
                btnRemove.Visibility = Visibility.Hidden;
            }
            else
            {
                btnReachable.Text = ZenbeRel.res.Str("Color Listed Pipes");
                btnRemoveReachable.Text = ZenbeRel.res.Str("Remove Listed Colors");
                btnRemove.Visibility= Visibility.Visible;
            }
        }
        private void setUnReachableText()
        {
            if (unreachablePipeColor == "Hide Pipes")
            {
                btnUnReachable.Text = ZenbeRel.res.Str("Hide Unlisted Pipes");
                btnRemoveAll.Text = ZenbeRel.res.Str("Show Unlisted Pipes");
                return;
            }
            btnUnReachable.Text = ZenbeRel.res.Str("Color Unlisted Pipes");
            btnRemoveAll.Text = ZenbeRel.res.Str("Remove All Colors");
        }
        private void BtnRemoveReachable_Click(object sender, EventArgs e)
        {
            btnRemoveReachable.Selected = false;
            // When the listed colour is "Hide Pipes" the lookup yields null. Halftone is always
            // passed as true here, whatever the checkbox says.
            vListCommands.showListedPipe(new ReachablePipes.ReachablePipeData(ReachablePipes.ReachableTypeOperation.RemoveReachable, cAvailableColors[ReachablePipeColor], true));
        }

        private void BtnRemoveAll_Click(object sender, EventArgs e)
        {
            btnRemoveAll.Selected = false;
            btnRemove.Selected = false;
            // Remove-all carries no colour, so null is passed with halftone true.
            vListCommands.showListedPipe(new ReachablePipes.ReachablePipeData(ReachablePipes.ReachableTypeOperation.RemoveAll, null, true));
        }

        private void BtnUnReachable_Click(object sender, EventArgs e)
        {
            btnUnReachable.Selected = false;
            // Unlike the remove actions, the two colouring actions take halftone from chkHalftone.
            vListCommands.showListedPipe(new ReachablePipes.ReachablePipeData(ReachablePipes.ReachableTypeOperation.ColorUnreachable, cAvailableColors[UnReachablePipeColor], chkHalftone.IsChecked.Value));
        }

        private void BtnReachable_Click(object sender, EventArgs e)
        {
            btnReachable.Selected = false;
            vListCommands.showListedPipe(new ReachablePipes.ReachablePipeData(ReachablePipes.ReachableTypeOperation.ColorReachable, cAvailableColors[ReachablePipeColor], chkHalftone.IsChecked.Value));
        }

        private void BtnCancel_Click(object sender, EventArgs e) 
        {            
            Close();
        }

        private void localize()
        {
            Title = ZenbeRel.res.Str("Listed Pipe Coloring Utility");
            lblReachablePipeColor.Text = ZenbeRel.res.Str("Listed / Flowing Color");
            lblUnReachablePipeColor.Text= ZenbeRel.res.Str("Unlisted Pipe Color");
            btnCancel.Text = ZenbeRel.res.Str("Close");
            btnUnReachable.Text = ZenbeRel.res.Str("Color Unreachable Pipe");
            btnRemoveAll.Text = ZenbeRel.res.Str("Remove All Colors");
            btnRemove.Text = ZenbeRel.res.Str("Remove Color");
            // These two calls run after the fixed captions above, so the colour-dependent captions
            // for btnUnReachable and btnRemoveAll replace the ones just set.
            setReachableText();
            setUnReachableText();
            lblUseHalftone.Text = ZenbeRel.res.Str("Use Half Tone");
            textUtilityDisclaimer.Text = ZenbeRel.res.Str("This utility makes use of element specific graphic overrides for coloring and can overwrite existing element specific graphic overrides. The coloring of unconnected pipes takes a very broad view of ALL pipes and equipment in the project that is not connected, and may color unexpected items in the model. To revert the coloring to the prior override state please use Undo (CTRL+Z) if needed.");
        }
    }
}
