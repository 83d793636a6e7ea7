/*
 * Window that collects automatic sprinkler layout settings and hands them to the shared layout
 * command. The rt constructor initializes RevitUT and revit, and initializes DrawManager only
 * after startUpChecks passes; startUpChecks also fills spkOptions with the eligible sprinkler
 * types. Window_Loaded wires every layout button to one handler and fills the inputs from
 * DrawManager.drawOptions. layoutButton_Click writes the chosen layout type, coverage type,
 * numbers and sprinkler types back into drawOptions, then calls RevitUT.layout and hides the
 * window.
 */
using Autodesk.Revit.DB;
using ControlLib;
using RevitCmdNameSpace;
using RevitNameSpaceUT;
using RevitUtilsNameSpace;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using utilsNameSpace;
using BelsaVia;
using ZenbeRel;

namespace xUtiltiesLibrary.Forms
{
    /// <summary>
    /// Interaction logic for xLayout.xaml
    /// </summary>
    public partial class xLayout : Window
    {
        private RevitInfo rt;
        /// <summary>
        /// Created in the working constructor and handed to xLayoutSummary when the summary button
        /// is clicked.
        /// </summary>
        public Summary summary { get; }

        /// <summary>
        /// Maps a "FamilyName - TypeName" label to its sprinkler type; filled by startUpChecks and
        /// used as the item source of both sprinkler combo boxes.
        /// </summary>
        Dictionary<string, Autodesk.Revit.DB.FamilySymbol>  spkOptions = new Dictionary<string, FamilySymbol>();
        public xLayout()
        {
            //
            // ONLY For Design XAML
            //
            InitializeComponent();
            localize();
        }
        /// <summary>
        /// If startUpChecks reports a problem, the constructor returns before InitializeComponent,
        /// DrawManager.init and the creation of summary.
        /// </summary>
        public xLayout(RevitInfo rt)
        {
            this.rt = rt;
            RevitUT.init(this, rt);
            revit.init(rt);

            if (startUpChecks() != 0)
            {
                return;
            }

            DrawManager.init(rt.uidoc, rt.doc);
            InitializeComponent();
            summary = new Summary();
            FrameUtils.setVideoFrame(frameHelpVideo, config.title, 500);
            localize();

        }
        /// <summary>
        /// sets the units shown on the numeric inputs for the current unit system
        /// </summary>
        private void localize()
        {

            // The coverage area gets the squared-feet label; spacing, lengths and heights get the
            // linear one.
            num_AC_MaxCoverage.Units = convertMetricImperial.strFeet2;
            num_AC_MaxSpacing.Units = convertMetricImperial.strFeet;
            num_AC_DeflectorHeight.Units = convertMetricImperial.strFeet;

            num_FC_CoverageLength.Units = convertMetricImperial.strFeet;
            num_FC_overagewidth.Units = convertMetricImperial.strFeet;
            num_FC_DeflectorHeight.Units = convertMetricImperial.strFeet;

        }
        /// <summary>
        /// Returns 0 when the window can be used, 1 when no eligible sprinkler type is loaded, and
        /// 2 when the active view is not a floor or ceiling plan. The type check runs first, and
        /// the constructor only tests for non-zero.
        /// </summary>
        private int startUpChecks()
        {
            List<FamilySymbol> t = new FilteredElementCollector(rt.doc)
                .WhereElementIsElementType()
                .OfCategory(BuiltInCategory.OST_Sprinklers)
                .ToElements()
                .Cast<FamilySymbol>()
                .ToList();

            foreach (FamilySymbol spk in t )
            {
                // Only types whose family has FAMILY_CONTENT_PART_TYPE equal to 0 are offered.
                if (spk.Family.get_Parameter(BuiltInParameter.FAMILY_CONTENT_PART_TYPE).AsInteger() == 0)
                {
                    spkOptions.Add($"{spk.FamilyName} - {spk.Name}", spk);
                }
            }

            if(spkOptions.Count == 0)
            {
                msgBox mb = new msgBox(
                    res.Str("Unable to find a valid sprinkler family, please load one and retry!")
                    , System.Windows.Forms.MessageBoxButtons.OK
                    , System.Windows.Forms.MessageBoxIcon.Warning);
                return 1;
            }

            // Same plan-view rule as the angled-symbol tools; the message includes the current
            // view type.
            if ((!(rt.doc.ActiveView.ViewType == ViewType.FloorPlan)) && (!(rt.doc.ActiveView.ViewType == ViewType.CeilingPlan)))
            {
                msgBox mb = new msgBox(
                    string.Format(res.Str("The current selected view is: {0}.\nPlease switch to, or click into, a ceiling or floor plan view."), rt.doc.ActiveView.ViewType.ToString())
                    , System.Windows.Forms.MessageBoxButtons.OK
                    , System.Windows.Forms.MessageBoxIcon.Warning);
                return 2;
            }

            return 0;
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Icon = res.imageSourceIcon("viking1");

            // All nine layout buttons share layoutButton_Click, and setLayoutType tells them apart
            // by control Name.
            btnAngle.Click += layoutButton_Click;
            btnCorner.Click += layoutButton_Click;
            btnRectangle.Click += layoutButton_Click;

            btnRooms.Click += layoutButton_Click;
            btnSpaces.Click += layoutButton_Click;
            btnPickedRooms.Click += layoutButton_Click;
            btnPickedSpaces.Click += layoutButton_Click;
            btnPickedRoomsLinked.Click += layoutButton_Click;
            btnPickedSpacesLinked.Click += layoutButton_Click;

            btnShowSummary.Click +=  btnShowSummary_Click;
            btnClose.Click += btnClose_Click;

            // Each input starts from the value currently in DrawManager.drawOptions, the same
            // fields layoutButton_Click writes back.
            num_AC_MaxCoverage.Value = DrawManager.drawOptions.max_aoc_raw;
            num_AC_MaxSpacing.Value = DrawManager.drawOptions.max_aoc_spacing_raw;
            num_AC_DeflectorHeight.Value = DrawManager.drawOptions.max_aoc_height_raw;
            // The combo shows each dictionary Key, and its SelectedValue is the FamilySymbol.
            // Index 0 selects the first entry, which exists because startUpChecks returns non-zero
            // on an empty dictionary.
            cbx_AC_SprinklerFamily.ItemsSource = spkOptions ;
            cbx_AC_SprinklerFamily.DisplayMemberPath = "Key" ;
            cbx_AC_SprinklerFamily.SelectedValuePath = "Value";
            cbx_AC_SprinklerFamily.SelectedIndex = 0;

            num_FC_CoverageLength.Value = DrawManager.drawOptions.fixed_coverage_length_raw;
            num_FC_overagewidth.Value = DrawManager.drawOptions.fixed_coverage_width_raw;
            num_FC_DeflectorHeight.Value =  DrawManager.drawOptions.fixed_coverage_height_raw;
            cbx_FC_SprinklerFamily.ItemsSource = spkOptions;
            cbx_FC_SprinklerFamily.DisplayMemberPath = "Key";
            cbx_FC_SprinklerFamily.SelectedValuePath = "Value";
            cbx_FC_SprinklerFamily.SelectedIndex = 0;
       }

        private void btnShowSummary_Click(object sender, EventArgs e)
        {
            (sender as ActionButton).Selected = false;
            // Opened with Show, so the summary is non-modal and shares this window's Summary
            // instance.
            xLayoutSummary xLayoutSummary = new xLayoutSummary(this.summary);
            xLayoutSummary.Show();
        }
        private void btnClose_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// If neither tab is selected, the previous coverageType is left unchanged.
        /// </summary>
        private void setCoverageType()
        {
            if (tabAreaCoverage.IsSelected)
            {
                DrawManager.drawOptions.coverageType = DrawOptions.eCoverageType.AreaOfCoverageOptions;
            }
            else if (tabFixedCoverage.IsSelected)
            {
                DrawManager.drawOptions.coverageType = DrawOptions.eCoverageType.FixedCoverage;
            }
        }

        /// <summary>
        /// The case strings must match the button names from the XAML; an unmatched name falls back
        /// to Rectangle. The button is deselected afterwards.
        /// </summary>
        private void setLayoutType(Object sender)
        {
            ActionButton thisButton = (sender as ActionButton);

            switch (thisButton.Name)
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
            thisButton.Selected = false;
        }
        private void layoutButton_Click(object sender, EventArgs e)
        {

            // Every option is written into DrawManager.drawOptions before RevitUT.layout is
            // called. Values from both tabs are copied whichever tab is active, while coverageType
            // records which one applies.
            setLayoutType(sender);
            setCoverageType();

            DrawManager.drawOptions.fixed_coverage_height_raw = num_FC_DeflectorHeight.Value;
            DrawManager.drawOptions.fixed_coverage_width_raw = num_FC_overagewidth.Value;
            DrawManager.drawOptions.fixed_coverage_length_raw = num_FC_CoverageLength.Value;
            // SelectedValue is read with as, so an empty selection gives a null
            // fixed_coverage_spk.
            DrawManager.drawOptions.fixed_coverage_spk = cbx_FC_SprinklerFamily.SelectedValue as Autodesk.Revit.DB.FamilySymbol;

            DrawManager.drawOptions.max_aoc_height_raw = num_AC_DeflectorHeight.Value;
            DrawManager.drawOptions.max_aoc_spacing_raw = num_AC_MaxSpacing.Value;
            DrawManager.drawOptions.max_aoc_raw = num_AC_MaxCoverage.Value;
            DrawManager.drawOptions.max_aoc_spk = cbx_AC_SprinklerFamily.SelectedValue as Autodesk.Revit.DB.FamilySymbol;

            RevitUT.layout();
            // The window is hidden rather than closed, so it and its summary object remain after
            // the layout call.
            this.Hide();
         }

        public void addSprinklers(List<SummaryRow> addedSprinklers)
        {
            foreach (SummaryRow summaryRow in addedSprinklers) {
            }
        }
    }
}
