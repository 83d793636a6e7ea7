/*
 * Window that lets the user color, hide or clear overrides on pipes reachable or unreachable from
 * a chosen source element. Each button handler packs an operation, a Revit color looked up from
 * the chosen color name, and a halftone flag into a ReachablePipeData and passes it to
 * HACommands.showReachablePipe. HandleRequest maps a ReachablePipeData's Method onto the matching
 * call on the ReachablePipes instance built in the constructor. SetSource can retarget that
 * instance later. Choosing "Hide Pipes" as the reachable color changes button labels and hides two
 * buttons, because that name maps to a null color.
 */
using Autodesk.Revit.DB;
using ReachablePipes;
using RevitCmdNameSpace;
using System.Collections.Generic;
using System.Windows;
using ZenbeRel;

namespace vCalc.Dialogs
{
    /// <summary>
    /// Interaction logic for PromptForColorPipes.xaml
    /// </summary>
    public partial class PromptForColorPipes : Window
    {
        /// <summary>
        /// Created once in the constructor from the source element; every HandleRequest branch acts
        /// on it, and SetSource only swaps its src.
        /// </summary>
        private ReachablePipes.ReachablePipes rp;

        /// <summary>
        /// Starts as "Blue", which is the state localize uses when it first calls setReachableText.
        /// </summary>
        private string reachablePipeColor = "Blue";
        public string ReachablePipeColor
        {
            get => reachablePipeColor;
            // Besides storing the name, the setter relabels the reachable buttons, so picking
            // "Hide Pipes" switches the dialog into hide/show mode at once.
            set
            {
                reachablePipeColor = value;
                setReachableText();
            }
        }
        private string unreachablePipeColor = "Red";
        public string UnReachablePipeColor
        {
            get => unreachablePipeColor;
            set
            {
                unreachablePipeColor = value;
            }
        }
        /// <summary>
        /// A new dictionary is built on every read; each key equals its value. Unlike the
        /// unreachable list, it offers "Hide Pipes".
        /// </summary>
        public Dictionary<string, string> ReachableAvailableColors
        {
            get => new Dictionary<string, string> { { "Blue", "Blue" }, { "Red", "Red" }, { "Green", "Green" }, { "Hide Pipes", "Hide Pipes" } };
        }

        /// <summary>
        /// Omits "Hide Pipes", so a name chosen from this list always maps to a real color in
        /// cAvailableColors.
        /// </summary>
        public Dictionary<string, string> UnReachableAvailableColors
        {
            get => new Dictionary<string, string> { { "Blue", "Blue" }, { "Red", "Red" }, { "Green", "Green" } };
        }
        /// <summary>
        /// Maps each color name to a Revit Color. "Hide Pipes" maps to null, and HandleRequest
        /// treats a null color as hide or unhide rather than recolor. Looking up a name that is not
        /// a key throws KeyNotFoundException.
        /// </summary>
        public Dictionary<string, Color> cAvailableColors = new Dictionary<string, Color> { { "Blue", new Color(0, 0, 255) }, { "Red", new Color(255, 0, 0) }, { "Green", new Color(0, 255, 0) }, { "Hide Pipes", null } };

        public PromptForColorPipes(Element src)
        {
            InitializeComponent();
            Icon = ZenbeRel.res.imageSourceIcon("vCalc_icon");
            localize();
            // Bindings inside gridInput resolve against this window's color properties and lists.
            gridInput.DataContext = this;
            rp = new ReachablePipes.ReachablePipes(src);
            btnCancel.Click += BtnCancel_Click;
            btnReachable.Click += BtnReachable_Click;
            btnUnReachable.Click += BtnUnReachable_Click;
            btnRemoveAll.Click += BtnRemoveAll_Click;
            btnRemoveReachable.Click += BtnRemoveReachable_Click;
            btnColorFlowing.Click += BtnColorFlowing_Click;
            // Shares the remove-all handler with btnRemoveAll, which is why that handler clears
            // the Selected state of both buttons.
            btnRemove.Click += BtnRemoveAll_Click;
            btnColorStops.Click += BtnColorStops_Click;


        }

        private void BtnColorStops_Click(object sender, System.EventArgs e)
        {
            btnColorStops.Selected = false;
            // IsChecked.Value throws if the checkbox is ever in the indeterminate (null) state.
            ReachablePipeData data = new ReachablePipeData(
                ReachableTypeOperation.ColorStops, 
                cAvailableColors[UnReachablePipeColor],
                chkHalftone.IsChecked.Value
                );

            HACommands.showReachablePipe(data);
        }

        private void BtnColorFlowing_Click(object sender, System.EventArgs e)
        {
            btnColorFlowing.Selected = false;
            ReachablePipeData data = new ReachablePipeData(
                ReachableTypeOperation.ColorFlowing, 
                cAvailableColors[ReachablePipeColor],
                chkHalftone.IsChecked.Value
                );

            HACommands.showReachablePipe(data);
        }

        /// <summary>
        /// Example: ReachablePipeColor set to "Hide Pipes" makes btnReachable read "Hide Reachable
        /// Pipes" and hides btnColorFlowing and btnRemove. Any other name restores the coloring
        /// labels and shows both buttons.
        /// </summary>
        private void setReachableText()
        {
            if(reachablePipeColor == "Hide Pipes")
            {
                btnReachable.Text = ZenbeRel.res.Str("Hide Reachable Pipes");
                btnRemoveReachable.Text = ZenbeRel.res.Str("Show Reachable Pipes");
                btnColorFlowing.Visibility = btnRemove.Visibility = Visibility.Hidden;
            }
            else
            {
                btnReachable.Text = ZenbeRel.res.Str("Color Reachable Pipes");
                btnRemoveReachable.Text = ZenbeRel.res.Str("Remove Reachable Colors");
                btnColorFlowing.Visibility = btnRemove.Visibility = Visibility.Visible;
            }
        }

        private void BtnRemoveReachable_Click(object sender, System.EventArgs e)
        {
            btnRemoveReachable.Selected = false;
            // Sends the reachable color only so HandleRequest can tell modes apart. With "Hide
            // Pipes" the color is null and the request becomes UnHideReachable; otherwise colors
            // are removed. Halftone is fixed to true here.
            ReachablePipeData data = new ReachablePipeData(
                ReachableTypeOperation.RemoveReachable,
                cAvailableColors[ReachablePipeColor],
                true
                );

            HACommands.showReachablePipe(data);        
        }

        private void BtnRemoveAll_Click(object sender, System.EventArgs e)
        {
            btnRemoveAll.Selected = false;
            btnRemove.Selected = false;

            // Clearing all overrides needs no color, so null is passed.
            ReachablePipeData data = new ReachablePipeData(
                ReachableTypeOperation.RemoveAll,
                null,
                true
                );

            HACommands.showReachablePipe(data);
        }

        private void BtnUnReachable_Click(object sender, System.EventArgs e)
        {
            btnUnReachable.Selected = false;
            ReachablePipeData data = new ReachablePipeData(
                ReachableTypeOperation.ColorUnreachable, 
                cAvailableColors[UnReachablePipeColor],
                chkHalftone.IsChecked.Value
                );

            HACommands.showReachablePipe(data);
        }

        private void BtnReachable_Click(object sender, System.EventArgs e)
        {
            btnReachable.Selected = false;
            ReachablePipeData data = new ReachablePipeData(
                ReachableTypeOperation.ColorReachable, 
                cAvailableColors[ReachablePipeColor],
                chkHalftone.IsChecked.Value
                );

            HACommands.showReachablePipe(data);
        }

        private void BtnCancel_Click(object sender, System.EventArgs e)
        {
            Close();
        }

        private void localize()
        {
            Title = ZenbeRel.res.Str("Reachable Pipe Coloring Utility");
            lblReachablePipeColor.Text = ZenbeRel.res.Str("Reachable / Flowing Color");
            lblUnReachablePipeColor.Text = ZenbeRel.res.Str("Unreachable Pipe Color");
            btnCancel.Text = ZenbeRel.res.Str("Close");
            btnUnReachable.Text = ZenbeRel.res.Str("Color Unreachable Pipe");
            btnRemoveAll.Text = ZenbeRel.res.Str("Remove All Colors");
            btnColorFlowing.Text = ZenbeRel.res.Str("Color Flowing");
            btnRemove.Text = ZenbeRel.res.Str("Remove Color");
            btnColorStops.Text = ZenbeRel.res.Str("Color Stops");
            setReachableText();

            lblUseHalftone.Text = ZenbeRel.res.Str("Use Half Tone");

            textUtilityDisclaimer.Text = ZenbeRel.res.Str("This utility makes use of element specific graphic overrides for coloring and can overwrite existing element specific graphic overrides. " +
                "The coloring of unconnected pipes takes a very broad view of ALL pipes and equipment in the project that is not connected, and may color unexpected items in the model. " +
                "To revert the coloring to the prior override state please use Undo (CTRL+Z) if needed.");
        }

        /// <summary>
        /// Later requests act on the new element, because rp is reused rather than rebuilt.
        /// </summary>
        internal void SetSource(Element e)
        {
            rp.src = e;
        }

        internal void HandleRequest(ReachablePipeData data)
        {
            switch (data.Method)
            {
                case ReachableTypeOperation.RemoveAll:
                    rp.RemoveColorAll();
                    break;
                // A null color means the reachable color is "Hide Pipes", so the matching undo is
                // showing the hidden pipes again rather than removing colors.
                case ReachableTypeOperation.RemoveReachable:
                    if (data.Color == null) rp.UnHideReachable();
                    else rp.RemoveColorReachable();
                    break;
                case ReachableTypeOperation.ColorFlowing:
                    rp.ColorFlowing(data.Color, data.Halftone);
                    break;
                // Same null check as above: with "Hide Pipes" the reachable pipes are hidden
                // instead of colored.
                case ReachableTypeOperation.ColorReachable:
                    if (data.Color == null) rp.HideReachable();
                    else rp.ColorReachable(data.Color, data.Halftone);
                    break;
                case ReachableTypeOperation.ColorUnreachable:
                    rp.ColorUnreachable(data.Color, data.Halftone);
                    break;
                case ReachableTypeOperation.ColorStops:
                    rp.ColorStops(data.Color, data.Halftone);
                    break;
                // Any other operation value is ignored.
                default:
                    return;
            }


        }
    }


}
