/*
 * Lets the user tune an automatic sprinkler layout and then commit it or roll it back. The
 * constructor lists the document's sprinkler types and asks DrawManager for a protected location;
 * if either step fails, it closes and shows RevitUT.xWindow again. On load, the area coverage and
 * fixed coverage tabs are filled from DrawManager.drawOptions. Each redraw writes both tabs back
 * to those options before RevitUT.layoutDraw draws again. Accept commits through DrawManager and
 * adds the summary rows to the xLayout window, and Cancel rolls the layout back; every closing
 * path sets isClosed and shows RevitUT.xWindow.
 */
using Autodesk.Revit.DB;

using ControlLib;

using RevitCmdNameSpace;
using RevitNameSpaceUT;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using utilsNameSpace;

using ZenbeRel;

namespace xUtiltiesLibrary
{
    public partial class xLayoutAdjust : Window
    {
        private RevitInfo                               revitInfo;
        /// <summary>
        /// True while loadEvents attaches the handlers; btn_redraw_Click returns at once while it
        /// is set.
        /// </summary>
        public bool                                     eventsDisabled { get; private set; }
        /// <summary>
        /// Set to true by every path that closes this window, including both failed starts in the
        /// constructor.
        /// </summary>
        public bool                                     isClosed { get; internal set; } = false;
        public eLayoutAdjustResult                      result = eLayoutAdjustResult.reject;
        /// <summary>
        /// Sprinkler types keyed "FamilyName - Name" and shared by both combo boxes; the boxes
        /// display the key and return the FamilySymbol as their value.
        /// </summary>
        private Dictionary<string, FamilySymbol>        spkOptions = new Dictionary<string, FamilySymbol>();

        /// <summary>
        /// The sprinkler list is loaded before the location is asked for. If no sprinkler type was
        /// found, isClosed is already true and control returns to RevitUT.xWindow without asking.
        /// </summary>
        public xLayoutAdjust(RevitInfo rt)
        {
            revitInfo           = rt;
            InitializeComponent();
            localize();
            LoadSprinklers();
            if (isClosed)
            {
                RevitUT.xWindow.Show();
                return;
            }
            if (!DrawManager.specifyProtectedLocation())
            {
                Close();
                isClosed = true;
                RevitUT.xWindow.Show();
            }
        }

        /// <summary>
        /// Sets unit labels from convertMetricImperial: square feet for the maximum coverage area,
        /// and feet for spacing, lengths and heights.
        /// </summary>
        private void localize()
        {
            num_AC_MaxCoverage.Units        = convertMetricImperial.strFeet2;
            num_AC_MaxSpacing.Units         = convertMetricImperial.strFeet;
            num_AC_DeflectorHeight.Units    = convertMetricImperial.strFeet;
            num_FC_CoverageLength.Units     = convertMetricImperial.strFeet;
            num_FC_overagewidth.Units       = convertMetricImperial.strFeet;
            num_FC_DeflectorHeight.Units    = convertMetricImperial.strFeet;
        }

        #region Events

        private void Window_Loaded(object sender, EventArgs e)
        {
            Icon = res.imageSourceIcon("zenvizo1");
            // A coverageType of 1 selects the area coverage tab and -1 the fixed coverage tab; any
            // other value selects neither here.
            tabAreaCoverage.IsSelected                              = DrawManager.drawOptions.coverageType == 1;
            tabFixedCoverage.IsSelected                             = DrawManager.drawOptions.coverageType == -1;

            num_AC_MaxCoverage.Value                                = DrawManager.drawOptions.max_aoc_raw;
            num_AC_MaxSpacing.Value                                 = DrawManager.drawOptions.max_aoc_spacing_raw;
            num_AC_DeflectorHeight.Value                            = DrawManager.drawOptions.max_aoc_height_raw;
            cbx_AC_SprinklerFamily.ItemsSource                      = spkOptions;
            cbx_AC_SprinklerFamily.DisplayMemberPath                = "Key";
            cbx_AC_SprinklerFamily.SelectedValuePath                = "Value";
            cbx_AC_SprinklerFamily.SelectedIndex                    = getIndex(DrawManager.drawOptions.max_aoc_spk);

            num_FC_CoverageLength.Value                             = DrawManager.drawOptions.fixed_coverage_length_raw;
            num_FC_overagewidth.Value                               = DrawManager.drawOptions.fixed_coverage_width_raw;
            num_FC_DeflectorHeight.Value                            = DrawManager.drawOptions.fixed_coverage_height_raw;
            cbx_FC_SprinklerFamily.ItemsSource                      = spkOptions;
            cbx_FC_SprinklerFamily.DisplayMemberPath                = "Key";
            cbx_FC_SprinklerFamily.SelectedValuePath                = "Value";
            cbx_FC_SprinklerFamily.SelectedIndex                    = getIndex(DrawManager.drawOptions.fixed_coverage_spk);
            // Handlers are attached only after the controls hold their saved values, and the first
            // draw follows.
            loadEvents();
            draw();
        }

        /// <summary>
        /// Finds spk's position in spkOptions by its "FamilyName - Name" key, in the same
        /// dictionary order the combo boxes enumerate. A null spk, or a key that is not listed,
        /// gives 1, the second option.
        /// </summary>
        private int getIndex(FamilySymbol spk)
        {
            if (spk == null)
                return 1;

            string spkKey = $"{spk.FamilyName} - {spk.Name}";
            for (int i = 0; i < spkOptions.Count; i++)
                if (spkOptions.ElementAt(i).Key == spkKey)
                    return i;

            return 1;
        }

        private void loadEvents()
        {
            eventsDisabled          = true;
            btnAccept.Click        += btnAccept_Click;
            btnCancel.Click        += btnCancel_Click;
            btn_AC_redraw.Click    += btn_redraw_Click;
            btn_FC_redraw.Click    += btn_redraw_Click;
            eventsDisabled          = false;
        }

        /// <summary>
        /// Shared by both tabs' redraw buttons, it copies the values of both tabs, not only the
        /// visible one, into DrawManager.drawOptions and then redraws.
        /// </summary>
        private void btn_redraw_Click(object sender, EventArgs e)
        {
            if (eventsDisabled) 
                return;

            DrawManager.drawOptions.fixed_coverage_height_raw   = num_FC_DeflectorHeight.Value;
            DrawManager.drawOptions.fixed_coverage_width_raw    = num_FC_overagewidth.Value;
            DrawManager.drawOptions.fixed_coverage_length_raw   = num_FC_CoverageLength.Value;
            // SelectedValue is the FamilySymbol because SelectedValuePath is Value.
            DrawManager.drawOptions.fixed_coverage_spk          = (FamilySymbol)cbx_FC_SprinklerFamily.SelectedValue;

            DrawManager.drawOptions.max_aoc_height_raw          = num_AC_DeflectorHeight.Value;
            DrawManager.drawOptions.max_aoc_spacing_raw         = num_AC_MaxSpacing.Value;
            DrawManager.drawOptions.max_aoc_raw                 = num_AC_MaxCoverage.Value;
            DrawManager.drawOptions.max_aoc_spk                 = (FamilySymbol)cbx_AC_SprinklerFamily.SelectedValue;
            draw();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            // Undoes the drawn layout before returning to the main window.
            RevitUT.layoutRollback();
            Close();
            isClosed = true;
            RevitUT.xWindow.Show();
        }

        private void btnAccept_Click(object sender, EventArgs e)
        {
            // Rows returned by the commit are appended to the summary of RevitUT.xWindow, which is
            // cast to Forms.xLayout.
            List<SummaryRow> rows = DrawManager.commitChanges();
            foreach (SummaryRow r in rows)
                ((Forms.xLayout)RevitUT.xWindow).summary.addRow(r);

            Close();
            isClosed = true;
            RevitUT.xWindow.Show();
        }

        #endregion

        #region draw

        /// <summary>
        /// Stores the selected tab as coverageType, 1 for area and -1 for fixed; with neither tab
        /// selected, the stored value is kept.
        /// </summary>
        private void setCoverageType()
        {
            if (tabAreaCoverage.IsSelected)
            {
                DrawManager.drawOptions.coverageType = 1;
                return;
            }

            if (tabFixedCoverage.IsSelected)
                DrawManager.drawOptions.coverageType = -1;
        }

        /// <summary>
        /// Records the active tab first, so coverageType matches the visible tab when
        /// RevitUT.layoutDraw runs.
        /// </summary>
        private void draw()
        {
            setCoverageType();
            RevitUT.layoutDraw();
        }

        private void LoadSprinklers()
        {
            // Collects every element type in the document's sprinkler category; the foreach below
            // casts each one to FamilySymbol.
            IEnumerable<Element> coll = new FilteredElementCollector(revitInfo.doc).WhereElementIsElementType().OfCategory(BuiltInCategory.OST_Sprinklers).ToList();
            foreach (FamilySymbol fs in coll)
            {
                // Only types whose family's SYMBOL_FAMILY_NAME_PARAM reads 0 as an integer are
                // offered.
                if (fs.Family.get_Parameter(BuiltInParameter.SYMBOL_FAMILY_NAME_PARAM).AsInteger() == 0)
                    spkOptions.Add($"{fs.FamilyName} - {fs.Name}", fs);
            }

            // With no usable type, the user is warned and the window closes; the constructor then
            // sees isClosed and goes back to RevitUT.xWindow.
            if (spkOptions.Count == 0)
            {
                msgBox mb = new msgBox(res.Str("Unable to find a valid sprinkler family, please load one and retry!"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                Close();
                isClosed = true;
                return;
            }
        }

        #endregion

    }
}
