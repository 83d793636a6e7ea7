/*
 * A window that collects sprinkler layout options and starts the layout. On construction it
 * initializes the shared Revit helpers, checks for usable sprinkler types and a plan view, and
 * fills spkOptions. On load it seeds the numeric fields and family pickers from
 * DrawManager.drawOptions. Any of the nine layout buttons writes the fields back into drawOptions,
 * sets the layout type from the button and the coverage type from the selected tab, then calls
 * RevitUT.layout and hides the window. Because the values are written back, the next opening
 * starts from the last used settings.
 */
using Autodesk.Revit.DB;

using ControlLib;

using Newtonsoft.Json;

using RevitCmdNameSpace;

using RevitNameSpaceUT;

using RevitUtilsNameSpace;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using utilsNameSpace;

using BelsaVia;

using ZenbeRel;

using FenmeRia;

namespace xUtiltiesLibrary.Forms
{
    public partial class xLayout : Window
    {
        /// <summary>
        /// Shared with each summary window opened from this form.
        /// </summary>
        public Summary summary { get; }

        RevitInfo rt;
        /// <summary>
        /// Maps the display text "FamilyName - TypeName" to the sprinkler type. It is filled by
        /// startUpChecks and bound to both family combo boxes.
        /// </summary>
        Dictionary<string, FamilySymbol> spkOptions = new Dictionary<string, FamilySymbol>();
        /// <summary>
        /// Builds the controls only and initializes no Revit state.
        /// </summary>
        public xLayout()
        {
            InitializeComponent();
            localize();
        }

        public xLayout(RevitInfo rt)
        {
            this.rt = rt;
            RevitNameSpaceUT.RevitUT.init(this, rt);
            RevitUtilsNameSpace.revit.init(rt);
            // A nonzero check result returns before DrawManager.init, InitializeComponent and the
            // summary are set up, so summary stays null on that path.
            if (startUpChecks() != 0) return;
            DrawManager.init(rt.uidoc, rt.doc);
            InitializeComponent();
            this.summary = new Summary();
            FrameUtils.setVideoFrame(frameHelpVideo, config.title, 500);
            localize();
        }

        private void localize()
        {
            // The coverage field gets strFeet2 and the other length fields get strFeet.
            num_AC_MaxCoverage.Units = convertMetricImperial.strFeet2;
            num_AC_MaxSpacing.Units = convertMetricImperial.strFeet;
            num_AC_DeflectorHeight.Units = convertMetricImperial.strFeet;
            num_FC_CoverageLength.Units = convertMetricImperial.strFeet;
            num_FC_overagewidth.Units = convertMetricImperial.strFeet;
            num_FC_DeflectorHeight.Units = convertMetricImperial.strFeet;
        }


        /// <summary>
        /// Returns 0 when usable, 1 when no qualifying sprinkler type exists, and 2 when the active
        /// view is not a floor or ceiling plan. The type check runs first, so a document failing
        /// both shows only the first message.
        /// </summary>
        private int startUpChecks()
        {

            foreach (FamilySymbol sym in new FilteredElementCollector(rt.doc).WhereElementIsElementType().OfCategory(BuiltInCategory.OST_Sprinklers).Cast<Element>().ToList())
            {
                // Only types whose family has FAMILY_LEVEL_PARAM equal to 0 are offered.
                if (sym.Family.get_Parameter(BuiltInParameter.FAMILY_LEVEL_PARAM).AsInteger() == 0)
                {
                    // Dictionary.Add throws if two types produce the same family-and-type text.
                    spkOptions.Add(sym.FamilyName + " - " + sym.Name, (FamilySymbol)sym);
                }
            }

            if (spkOptions.Count == 0)
            {
                new msgBox("Unable to find a valid sprinkler family, please load one and retry!", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);

                return 1;
            }

            if (rt.doc.ActiveView.ViewType != ViewType.FloorPlan && rt.doc.ActiveView.ViewType != ViewType.CeilingPlan)
            {
                new msgBox("The current selected view is: " + rt.doc.ActiveView.ViewType.ToString() + ".\nPlease switch to, or click into, a ceiling or floor plan view.", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return 2;
            }

            return 0;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Icon = res.imageSourceIcon("viking1");
            // All nine layout buttons share one handler, which tells them apart by control name in
            // setLayoutType.
            btnAngle.Click += layoutButton_Click;
            btnCorner.Click += layoutButton_Click;
            btnRectangle.Click += layoutButton_Click;
            btnRooms.Click += layoutButton_Click;
            btnSpaces.Click += layoutButton_Click;
            btnPickedRooms.Click += layoutButton_Click;
            btnPickedSpaces.Click += layoutButton_Click;
            btnPickedRoomsLinked.Click += layoutButton_Click;
            btnPickedSpacesLinked.Click += layoutButton_Click;

            btnShowSummary.Click += btnShowSummary_Click;
            btnClose.Click += btnClose_Click;

            num_AC_MaxCoverage.Value = DrawManager.drawOptions.max_aoc_raw;
            num_AC_MaxSpacing.Value = DrawManager.drawOptions.max_aoc_spacing_raw;
            num_AC_DeflectorHeight.Value = DrawManager.drawOptions.max_aoc_height_raw;
            // Both pickers bind to the same dictionary. Key supplies the shown text and Value
            // supplies the FamilySymbol read back in layoutButton_Click. Index 0 exists because
            // startUpChecks returned 1 on an empty dictionary.
            cbx_AC_SprinklerFamily.ItemsSource = spkOptions;
            cbx_AC_SprinklerFamily.DisplayMemberPath = "Key";
            cbx_AC_SprinklerFamily.SelectedValuePath = "Value";
            cbx_AC_SprinklerFamily.SelectedIndex = 0;

            num_FC_CoverageLength.Value = DrawManager.drawOptions.fixed_coverage_length_raw;
            num_FC_overagewidth.Value = DrawManager.drawOptions.fixed_coverage_width_raw;
            num_FC_DeflectorHeight.Value = DrawManager.drawOptions.fixed_coverage_height_raw;
            cbx_FC_SprinklerFamily.ItemsSource = spkOptions;
            cbx_FC_SprinklerFamily.DisplayMemberPath = "Key";
            cbx_FC_SprinklerFamily.SelectedValuePath = "Value";
            cbx_FC_SprinklerFamily.SelectedIndex = 0;

        }

        private void btnShowSummary_Click(object sender, EventArgs e)
        {
            (sender as ActionButton).Selected = false;
            // Show opens the summary non-modally, so this window stays usable.
            xLayoutSummary x = new xLayoutSummary(summary);
            x.Show();
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            Close();
        }

        void setCoverageType()
        {
            // If neither tab is selected, coverageType keeps its previous value.
            if (tabAreaCoverage.IsSelected)
                DrawManager.drawOptions.coverageType = DrawOptions.eType.MaxAreaCoverage;
            else if (tabFixedCoverage.IsSelected)
                DrawManager.drawOptions.coverageType = DrawOptions.eType.FixedCoverage;
        }

        void setLayoutType(object sender)
        {
            ActionButton btnSelected = sender as ActionButton;
            // Any unrecognized button name falls back to the Rectangle layout.
            switch (btnSelected.Name)
            {
                case "btnPickedRooms":
                    DrawManager.drawOptions.layoutType = DrawOptions.eLayoutType.PickedRooms;
                    break;
                case "btnPickedSpaces":
                    DrawManager.drawOptions.layoutType = DrawOptions.eLayoutType.PickedSpaces;
                    break;
                case "btnPickedRoomsLinked":
                    DrawManager.drawOptions.layoutType = DrawOptions.eLayoutType.PickedRoomsLinked;
                    break;
                case "btnPickedSpacesLinked":
                    DrawManager.drawOptions.layoutType = DrawOptions.eLayoutType.PickedSpacesLinked;
                    break;
                case "btnRooms":
                    DrawManager.drawOptions.layoutType = DrawOptions.eLayoutType.AllRooms;
                    break;
                case "btnSpaces":
                    DrawManager.drawOptions.layoutType = DrawOptions.eLayoutType.AllSpaces;
                    break;
                case "btnRectangle":
                    DrawManager.drawOptions.layoutType = DrawOptions.eLayoutType.Rectangle;
                    break;
                case "btnCorner":
                    DrawManager.drawOptions.layoutType = DrawOptions.eLayoutType.Corner;
                    break;
                case "btnAngle":
                    DrawManager.drawOptions.layoutType = DrawOptions.eLayoutType.Angle;
                    break;
                default:
                    DrawManager.drawOptions.layoutType = DrawOptions.eLayoutType.Rectangle;
                    break;
            }

            // Clears the button's selected state so it does not stay highlighted after the click.
            btnSelected.Selected = false;
        }

        void layoutButton_Click(object sender, EventArgs e)
        {
            // Every option is written before RevitUT.layout runs, including values from the tab
            // that is not selected.
            setLayoutType(sender);
            setCoverageType();
            DrawManager.drawOptions.fixed_coverage_height_raw = num_FC_DeflectorHeight.Value;
            DrawManager.drawOptions.fixed_coverage_width_raw = num_FC_overagewidth.Value;
            DrawManager.drawOptions.fixed_coverage_length_raw = num_FC_CoverageLength.Value;
            DrawManager.drawOptions.fixed_coverage_spk = (FamilySymbol)cbx_FC_SprinklerFamily.SelectedValue;
            DrawManager.drawOptions.max_aoc_height_raw = num_AC_DeflectorHeight.Value;
            DrawManager.drawOptions.max_aoc_spacing_raw = num_AC_MaxSpacing.Value;
            DrawManager.drawOptions.max_aoc_raw = num_AC_MaxCoverage.Value;
            DrawManager.drawOptions.max_aoc_spk = (FamilySymbol)cbx_AC_SprinklerFamily.SelectedValue;
            RevitUT.layout();
            // The window is hidden rather than closed, so the same instance keeps its state for
            // the next showing.
            Hide();
        }
        public void addSprinklers(List<SummaryRow> addedSprinklers)
        {
            foreach (SummaryRow symbolRow in addedSprinklers)
            {
            }
        }
    }
}
