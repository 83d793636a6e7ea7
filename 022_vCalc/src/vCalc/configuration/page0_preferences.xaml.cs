/*
 * Backs a preferences page that edits the default sprinkler and node prefixes and two trace
 * options, all held in configNameSpace.configHA. Page_Loaded runs localize, which sets the label
 * text, hooks the two toggle Click handlers and shows the stored toggle state. It then makes the
 * page its own DataContext so the XAML bindings reach the prefix properties. A prefix setter
 * refuses a blank value or one equal to the other prefix, shows a message and leaves the stored
 * value unchanged.
 */
using Microsoft.Win32;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using BelsaVia;

namespace vCalc.configuration {
    /// <summary>
    /// Interaction logic for page0_preferences.xaml
    /// </summary>
    public partial class Page0_Preferences :Page {

        public Page0_Preferences() {
            InitializeComponent();
        }

        /// <summary>
        /// Reads come straight from configHA, but writes go through writeSprinklerPrefix, so a
        /// refused value is never stored.
        /// </summary>
        public string sprinklerPrefix { get => configNameSpace.configHA.sprinklerPrefix;  set => writeSprinklerPrefix(value); }
        public string nodePrefix { get => configNameSpace.configHA.nodePrefix; set => writeNodePrefix(value); }

        private void writeSprinklerPrefix(string value) {
            // A string made only of whitespace, such as "   ", trims to "" and is refused.
            if (value.Trim() == "") {
                MsgBox.Show(ZenbeRel.res.Str("The sprinkler prefix can not be spaces or blank."),MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The comparison is exact and case-sensitive, so "SP" is accepted while the node
            // prefix is "sp".
            if (nodePrefix == value) {
                MsgBox.Show(ZenbeRel.res.Str("The sprinkler prefix can not match the node prefix."), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            configNameSpace.configHA.sprinklerPrefix = value;
        }

        private void writeNodePrefix(string value) {
            if (value?.Trim() == "") {
                MsgBox.Show(ZenbeRel.res.Str("The node prefix can not be spaces or blank."), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // This mirrors the check in writeSprinklerPrefix, so the two prefixes can never be
            // stored equal from this page.
            if (sprinklerPrefix == value) {
                MsgBox.Show(ZenbeRel.res.Str("The node prefix can not match the sprinkler prefix."), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            configNameSpace.configHA.nodePrefix = value;
        }

        private void Page_Loaded(object sender, RoutedEventArgs e) {
            localize();
            // DataContext is set after localize, so the bindings to sprinklerPrefix and nodePrefix
            // resolve against this page.
            DataContext = this;
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e) {
        }

        public void localize(){

            lblSprinklerPrefix.Text = ZenbeRel.res.Str("Default sprinkler prefix");
            lblNodePrefix.Text = ZenbeRel.res.Str("Default node prefix");
            lblAddEndItems.Text = ZenbeRel.res.Str("Include 1 connector end elements in Trace");
            lblAddThroughTees.Text = ZenbeRel.res.Str("Include through tees/crosses in Trace");

            btnAddEndItems.Click += BtnAddEndItems_Click;
            // Selected is true only when the stored value is exactly 1, so any other number shows
            // as off.
            btnAddEndItems.Selected = configNameSpace.configHA.AddEndItemsToTrace == 1;

            btnAddThroughTees.Click += BtnAddThroughTees_Click;
            btnAddThroughTees.Selected = configNameSpace.configHA.AddThroughTeesToTrace == 1;

        }

        /// <summary>
        /// Stores the toggle's Selected state as 1 or 0, the same encoding that the == 1 tests in
        /// localize read back.
        /// </summary>
        private void BtnAddEndItems_Click(object sender, EventArgs e) { configNameSpace.configHA.AddEndItemsToTrace = btnAddEndItems.Selected ? 1 : 0; }
        private void BtnAddThroughTees_Click(object sender, EventArgs e) { configNameSpace.configHA.AddThroughTeesToTrace = btnAddThroughTees.Selected ? 1 : 0; }
    }
}
