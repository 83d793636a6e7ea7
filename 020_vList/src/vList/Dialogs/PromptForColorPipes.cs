/*
 * Offers a window for colouring, hiding or restoring pipes, split into listed (reachable) and
 * unlisted (unreachable) ones. The two colour names are data-bound through gridInput's
 * DataContext, and each setter refreshes the button captions for its group. Every action button
 * builds a ReachablePipeData from an operation, a Revit Color looked up in cAvailableColors and a
 * halftone flag, then passes it to vListCommands.showListedPipe. The names in the two option
 * dictionaries must match the keys of cAvailableColors, or the lookup throws KeyNotFoundException.
 */
using System;
using System.Collections.Generic;
using System.Windows;

using vListReports;
using ReachablePipes;

namespace vList.Dialogs
{
    public partial class PromptForColorPipes : Window
    {
        /// <summary>
        /// The default "Blue" is set straight on the field, skipping the setter, so localize
        /// refreshes the captions itself.
        /// </summary>
        private string reachablePipeColor = "Blue";

        private string unreachablePipeColor = "Red";

        /// <summary>
        /// Each set also rewrites the listed-pipe captions, so the buttons always describe the
        /// colour picked now.
        /// </summary>
        public string ReachablePipeColor
        {
            get { return reachablePipeColor; }
            set
            {
                reachablePipeColor = value;
                setReachableText();
            }
        }


        public string UnReachablePipeColor
        {
            get { return unreachablePipeColor; }
            set
            {
                unreachablePipeColor = value;
                setUnReachableText();
            }
        }

        /// <summary>
        /// Key and value are the same string, so the bound selection is the name used to index
        /// cAvailableColors; each read returns a new dictionary.
        /// </summary>
        public Dictionary<string, string> ReachableAvailableColors
        {
            get
            {
                return new Dictionary<string, string>
         {
            {"Blue" ,"Blue"},
            {"Red" ,"Red"},
            {"Green" ,"Green"},
            { "Hide Pipes", "Hide Pipes" }

            };
            }
        }

        public Dictionary<string, string> UnReachableAvailableColors
        {
            get
            {
                return new Dictionary<string, string>
         {
            {"Blue" ,"Blue"},
            {"Red" ,"Red"},
            {"Green" ,"Green"},
            { "Hide Pipes", "Hide Pipes" }

            };
            }
        }

        /// <summary>
        /// "Hide Pipes" maps to a null Color, so hiding is requested by passing no colour with the
        /// operation.
        /// </summary>
        public Dictionary<string, Autodesk.Revit.DB.Color> cAvailableColors =
            new Dictionary<string, Autodesk.Revit.DB.Color>
            {
            {"Blue" , new Autodesk.Revit.DB.Color(0,0,255)},
            {"Red" , new Autodesk.Revit.DB.Color(255,0,0)},
            {"Green" , new Autodesk.Revit.DB.Color(0, 255, 0)},
            { "Hide Pipes", null }

            };

        public PromptForColorPipes() {
            InitializeComponent();
            Icon = ZenbeRel.res.imageSourceIcon("vCalc_icon");
            localize();
            // Binding the grid to the window itself is what lets the dropdowns read and write
            // ReachablePipeColor and UnReachablePipeColor.
            this.gridInput.DataContext = this;

            this.btnCancel.Click += BtnCancel_Click;
            this.btnReachable.Click += BtnReachable_Click;
            this.btnUnReachable.Click += BtnUnReachable_Click;
            this.btnRemoveAll.Click += BtnRemoveAll_Click;
            this.btnRemoveReachable.Click += BtnRemoveReachable_Click;
            // btnRemove shares the remove-all handler with btnRemoveAll.
            this.btnRemove.Click += BtnRemoveAll_Click;

        }

        private void setReachableText() {
            // In hide mode the buttons read as hide and show, and btnRemove is hidden but still
            // takes up its layout space.
            if(reachablePipeColor == "Hide Pipes") {
                btnReachable.Text = ZenbeRel.res.Str("Hide Listed Pipes");
                btnRemoveReachable.Text = ZenbeRel.res.Str("Show Listed Pipes");
                btnRemove.Visibility = Visibility.Hidden;
            } else {
                btnReachable.Text = ZenbeRel.res.Str("Color Listed Pipes");
                btnRemoveReachable.Text = ZenbeRel.res.Str("Remove Listed Colors");
                btnRemove.Visibility = Visibility.Visible;
            }
        }
        private void setUnReachableText() {
            if(unreachablePipeColor == "Hide Pipes") {
                btnUnReachable.Text = ZenbeRel.res.Str("Hide Unlisted Pipes");
                btnRemoveAll.Text = ZenbeRel.res.Str("Show Unlisted Pipes"); 
            } else {
                btnUnReachable.Text = ZenbeRel.res.Str("Color Unlisted Pipes");
                btnRemoveAll.Text = ZenbeRel.res.Str("Remove All Colors");
            }
        }

        /// <summary>
        /// Uses the current listed colour, which is null in hide mode, and always sends true for
        /// halftone, ignoring the checkbox.
        /// </summary>
        private void BtnRemoveReachable_Click(object sender, EventArgs e) {
            btnRemoveReachable.Selected = false;
            var data = new ReachablePipeData(ReachableTypeOperation.RemoveReachable,
              cAvailableColors[ReachablePipeColor], true);
            RevitCmdNameSpace.vListCommands.showListedPipe(data);
        }
        /// <summary>
        /// Clears the Selected state on both buttons wired here, since either one may have fired.
        /// </summary>
        private void BtnRemoveAll_Click(object sender, EventArgs e) {
            btnRemoveAll.Selected = false;
            btnRemove.Selected = false;
            var data = new ReachablePipeData(ReachableTypeOperation.RemoveAll,  null, true);
            RevitCmdNameSpace.vListCommands.showListedPipe(data);
        }

        private void BtnUnReachable_Click(object sender, EventArgs e) {
            btnUnReachable.Selected = false;
            // chkHalftone.IsChecked.Value reads the checkbox's nullable state.
            var data = new ReachablePipeData(ReachableTypeOperation.ColorUnreachable,
              cAvailableColors[UnReachablePipeColor], chkHalftone.IsChecked.Value);
            RevitCmdNameSpace.vListCommands.showListedPipe(data);
        }

        private void BtnReachable_Click(object sender, EventArgs e) {
            btnReachable.Selected = false;
            var data = new ReachablePipeData(ReachableTypeOperation.ColorReachable,
                cAvailableColors[ReachablePipeColor], chkHalftone.IsChecked.Value);
            RevitCmdNameSpace.vListCommands.showListedPipe(data);
        }

        private void BtnCancel_Click(object sender, EventArgs e) {
            this.Close();
        }

        private void localize() {
            this.Title = ZenbeRel.res.Str("Listed Pipe Coloring Utility");
            this.lblReachablePipeColor.Text = ZenbeRel.res.Str("Listed / Flowing Color");
            this.lblUnReachablePipeColor.Text = ZenbeRel.res.Str("Unlisted Pipe Color");
            this.btnCancel.Text = ZenbeRel.res.Str("Close");
            this.btnUnReachable.Text = ZenbeRel.res.Str("Color Unreachable Pipe");
            this.btnRemoveAll.Text = ZenbeRel.res.Str("Remove All Colors");
            this.btnRemove.Text = ZenbeRel.res.Str("Remove Color");
            // These calls come after the fixed captions, so the buttons they set follow the
            // current colour choices.
            setReachableText();
            setUnReachableText();
            this.lblUseHalftone.Text = ZenbeRel.res.Str("Use Half Tone");
            this.textUtilityDisclaimer.Text = ZenbeRel.res.Str(
            "This utility makes use of element specific graphic overrides for coloring and can overwrite " +
            "existing element specific graphic overrides. The coloring of unconnected pipes takes a very broad view " +
            "of ALL pipes and equipment in the project that is not connected, and may color unexpected items in the " +
            "model. To revert the coloring to the prior override state please use Undo (CTRL+Z) if needed.");
        }
    }
}
