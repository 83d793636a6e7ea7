/*
 * Offers controls that color, hide or clear pipes by reachability from a Revit element, using
 * element graphic overrides. Each button handler resets its button, then builds a request from an
 * operation, a Revit color looked up by name in cAvailableColors and a halftone flag, and passes
 * it to HACommands.showReachablePipe instead of touching the model itself. HandleRequest acts on
 * such data, switching on the operation and calling the matching method on the ReachablePipes
 * instance built from the source element. A null color stands for hiding: "Hide Pipes" maps to
 * null, which turns color and remove requests into hide and unhide.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using ControlLib;
using System.Windows.Media;
using ReachablePipes;

namespace vCalc {
    /// <summary>
    /// Interaction logic for promptForColorPipes.xaml
    /// </summary>
    public partial class PromptForColorPipes : Window {

        /// <summary>
        /// Built once from the constructor's element; SetSource swaps its src so later requests
        /// work from another element without rebuilding it.
        /// </summary>
        private ReachablePipes.ReachablePipes rp;

        /// <summary>
        /// selected color for reachable pipes
        /// </summary>
        public string ReachablePipeColor {
            get => reachablePipeColor;
            // Setting the reachable color also relabels the buttons, since choosing "Hide Pipes"
            // changes what they do.
            set {
                reachablePipeColor = value;
                setReachableText();
            }
        }

        /// <summary>
        /// Any string can be set here, but the handlers look it up in cAvailableColors, so it must
        /// be one of that dictionary's keys or the lookup throws KeyNotFoundException.
        /// </summary>
        public string UnReachablePipeColor {
            get => unreachablePipeColor;
            set {
                unreachablePipeColor = value;
            }
        }

        /// <summary>
        /// Available colors for reachable pipes
        /// </summary>
        public Dictionary<string, string> ReachableAvailableColors {
            // A new dictionary is built on every read; keys and values are the same names, and
            // each name is a key of cAvailableColors.
            get {
                return new Dictionary<string, string>() {
                    {"Blue","Blue" },
                    {"Red","Red" },
                    {"Green","Green" },
                    {"Hide Pipes", "Hide Pipes" }
                };
            }
        }
        /// <summary>
        /// Has no "Hide Pipes" entry, so a choice from this list never yields a null unreachable
        /// color.
        /// </summary>
        public Dictionary<string, string> UnReachableAvailableColors {
            get {
                return new Dictionary<string, string>() {
                    {"Blue","Blue" },
                    {"Red","Red" },
                    {"Green","Green" }
                };
            }
        }

        private string reachablePipeColor = "Blue";
        private string unreachablePipeColor = "Red";
        /// <summary>
        /// "Hide Pipes" maps to null, which HandleRequest reads as hide or unhide rather than as a
        /// color.
        /// </summary>
        public Dictionary<string, Autodesk.Revit.DB.Color> cAvailableColors = new() {
            { "Blue", new Autodesk.Revit.DB.Color(0,0,255)},
            { "Red", new Autodesk.Revit.DB.Color(255,0,0)},
            { "Green", new Autodesk.Revit.DB.Color(0,255,0)},
            { "Hide Pipes", null}
        };


        public PromptForColorPipes(Autodesk.Revit.DB.Element src) {
            InitializeComponent();
            Icon = ZenbeRel.res.imageSourceIcon("vCalc_icon");
            // localize calls setReachableText while the color is still the default "Blue", so the
            // buttons start with their coloring wording.
            localize();
            // Makes this window the binding source for the input grid, so bindings there can reach
            // the color properties.
            gridInput.DataContext = this;
            rp = new ReachablePipes.ReachablePipes(src);
            btnCancel.Click += BtnCancel_Click;
            btnReachable.Click += BtnReachable_Click;
            btnUnReachable.Click += BtnUnReachable_Click;
            btnRemoveAll.Click += BtnRemoveAll_Click;
            btnRemoveReachable.Click += BtnRemoveReachable_Click;
            btnColorFlowing.Click += BtnColorFlowing_Click;
            // btnRemove shares BtnRemoveAll_Click, so it sends the same RemoveAll request as
            // btnRemoveAll.
            btnRemove.Click += BtnRemoveAll_Click;
            btnColorStops.Click += BtnColorStops_Click;
        }

        private void BtnColorStops_Click(object sender, EventArgs e) {
            btnColorStops.Selected = false;
            // Stops use the unreachable color choice, not the reachable one.
            RevitCmdNameSpace.HACommands.showReachablePipe(new(
                ReachablePipes.ReachableTypeOperation.ColorStops,
                cAvailableColors[UnReachablePipeColor],
                chkHalftone.IsChecked.Value));
        }

        private void BtnColorFlowing_Click(object sender, EventArgs e) {
            btnColorFlowing.Selected = false;
            RevitCmdNameSpace.HACommands.showReachablePipe(new(
                ReachablePipes.ReachableTypeOperation.ColorFlowing,
                cAvailableColors[ReachablePipeColor],
                chkHalftone.IsChecked.Value));
        }

        private void setReachableText() {
            // In hide mode the reachable buttons read as hide and show, and the flowing-color and
            // remove buttons are hidden.
            if (reachablePipeColor == "Hide Pipes") {
                btnReachable.Text = ZenbeRel.res.Str("Hide Reachable Pipes");
                btnRemoveReachable.Text = ZenbeRel.res.Str("Show Reachable Pipes");
                btnColorFlowing.Visibility = btnRemove.Visibility = Visibility.Hidden;
            } else {
                btnReachable.Text = ZenbeRel.res.Str("Color Reachable Pipes");
                btnRemoveReachable.Text = ZenbeRel.res.Str("Remove Reachable Colors");
                btnColorFlowing.Visibility = btnRemove.Visibility = Visibility.Visible;
            }
        }
        private void BtnRemoveReachable_Click(object sender, EventArgs e) {
            btnRemoveReachable.Selected = false;
            // Halftone is always sent as true here. Example: with "Hide Pipes" chosen the lookup
            // gives null, and HandleRequest then unhides the reachable pipes instead of removing
            // their colors.
            RevitCmdNameSpace.HACommands.showReachablePipe(new(
                ReachablePipes.ReachableTypeOperation.RemoveReachable,
                cAvailableColors[ReachablePipeColor],
                true));
        }

        private void BtnRemoveAll_Click(object sender, EventArgs e) {
            btnRemoveAll.Selected = false;
            btnRemove.Selected = false;
            // No color is needed to clear overrides, so null is sent; HandleRequest does not read
            // Color for RemoveAll.
            RevitCmdNameSpace.HACommands.showReachablePipe(new(
                ReachablePipes.ReachableTypeOperation.RemoveAll,
                null,
                true));
        }

        private void BtnUnReachable_Click(object sender, EventArgs e) {
            btnUnReachable.Selected = false;
            RevitCmdNameSpace.HACommands.showReachablePipe(new(
                ReachablePipes.ReachableTypeOperation.ColorUnreachable,
                cAvailableColors[UnReachablePipeColor],
                chkHalftone.IsChecked.Value));
        }

        private void BtnReachable_Click(object sender, EventArgs e) {
            btnReachable.Selected = false;
            RevitCmdNameSpace.HACommands.showReachablePipe(new(
                ReachablePipes.ReachableTypeOperation.ColorReachable,
                cAvailableColors[ReachablePipeColor],
                chkHalftone.IsChecked.Value));
        }

        private void BtnCancel_Click(object sender, EventArgs e) {
            Close();
        }

        private void localize() {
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
            textUtilityDisclaimer.Text = ZenbeRel.res.Str("This utility makes use of element specific graphic overrides for coloring and " +
                "can overwrite existing element specific graphic overrides. The coloring of unconnected pipes takes a very broad view of ALL pipes and equipment " +
                "in the project that is not connected, and may color unexpected items in the model. To revert the coloring to the prior override state please use Undo (CTRL+Z) if needed.");
        }

        /// <summary>
        /// Only changes the element later requests start from; it makes no model change itself.
        /// </summary>
        internal void SetSource(Autodesk.Revit.DB.Element e) {
            rp.src = e;
        }

        internal void HandleRequest(ReachablePipeData data) {
            switch (data.Method) {
                case ReachableTypeOperation.RemoveAll:
                    rp.RemoveColorAll();
                    break;
                case ReachableTypeOperation.RemoveReachable:
                    // A null color here comes from "Hide Pipes", so removing means showing the
                    // hidden pipes again.
                    if(data.Color == null) {
                        rp.UnHideReachable();
                    }
                    else
                        rp.RemoveColorReachable();
                    break;
                case ReachableTypeOperation.ColorFlowing:
                    rp.ColorFlowing(data.Color, data.Halftone);
                    break;
                case ReachableTypeOperation.ColorReachable:
                    // A null color hides the reachable pipes instead of coloring them.
                    if (data.Color == null)
                        rp.HideReachable();
                    else
                        rp.ColorReachable(data.Color, data.Halftone);
                    break;
                case ReachableTypeOperation.ColorUnreachable:
                    rp.ColorUnreachable(data.Color, data.Halftone);
                    break;
                case ReachableTypeOperation.ColorStops:
                    rp.ColorStops(data.Color, data.Halftone);
                    break;
            }
        }
    }
}
