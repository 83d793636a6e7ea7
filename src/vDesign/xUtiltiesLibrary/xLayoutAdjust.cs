/*
 * Lets the user tune a sprinkler layout in a dialog, redraw it, and then accept or cancel it. The
 * constructor fills spkOptions with sprinkler types from the Revit document and then calls
 * DrawManager.specifyProtectedLocation. Either step can close the dialog at once. Window_Loaded
 * copies DrawManager.drawOptions into the two tabs, hooks up the buttons and draws once. Each
 * redraw writes the controls back into drawOptions, records the selected tab as coverageType and
 * calls RevitUT.layoutDraw. Accept commits through DrawManager and cancel rolls back through
 * RevitUT; each close path sets isClosed and shows RevitUT.xWindow again.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ControlLib;
using RevitCmdNameSpace;
using RevitNameSpaceUT;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using ZenbeRel;
using System.Windows.Input;
using Autodesk.Revit.UI.Selection;
using Microsoft.Win32;

namespace xUtiltiesLibrary
{
    /// <summary>
    /// Interaction logic for xLayoutAdjust.xaml
    /// </summary>
    public partial class xLayoutAdjust : Window
    {
        private RevitInfo revitInfo;
        public bool eventsDisabled { get; private set; } = false;
        public bool isClosed { get; internal set; } = false;

        public eLayoutAdjustResult result = eLayoutAdjustResult.reject;
        /// <summary>
        /// Keyed by "FamilyName - TypeName". Both sprinkler combo boxes bind to this same
        /// dictionary, so one index from getIndex means the same entry in either box.
        /// </summary>
        private Dictionary<string, FamilySymbol> spkOptions = new Dictionary<string, FamilySymbol>();

        public xLayoutAdjust(RevitInfo rt)
        {
            revitInfo = rt;
            InitializeComponent();
            localize();
            // Sprinklers load before the location prompt; if none are found, LoadSprinklers
            // closes the window and the main layout window comes back without the prompt.
            LoadSprinklers();
            if (isClosed)
            {
                RevitUT.xWindow.Show();
                return;
            }
            // When this returns false, the dialog closes before it is ever shown and the main
            // window comes back.
            if (!DrawManager.specifyProtectedLocation())
            {
                this.Close();
                isClosed = true;
                RevitUT.xWindow.Show();
                return;
            }
            return;
        }

        private void localize()
        {
            // The maximum coverage field takes the area unit label (strFeet2); the spacing,
            // length, width and height fields take the length label (strFeet).
            num_AC_MaxCoverage.Units = utilsNameSpace.convertMetricImperial.strFeet2;
            num_AC_MaxSpacing.Units = utilsNameSpace.convertMetricImperial.strFeet;
            num_AC_DeflectorHeight.Units = utilsNameSpace.convertMetricImperial.strFeet;

            num_FC_CoverageLength.Units = utilsNameSpace.convertMetricImperial.strFeet;
            num_FC_overagewidth.Units = utilsNameSpace.convertMetricImperial.strFeet;
            num_FC_DeflectorHeight.Units = utilsNameSpace.convertMetricImperial.strFeet;
        }

        #region Events
        private void Window_Loaded(object sender, EventArgs e)
        {
            this.Icon = res.imageSourceIcon("viking1");
            // A coverageType of 1 selects the area coverage tab and -1 the fixed coverage tab, the
            // same codes that setCoverageType writes back.
            tabAreaCoverage.IsSelected = DrawManager.drawOptions.coverageType == 1;
            tabFixedCoverage.IsSelected = DrawManager.drawOptions.coverageType == -1;

            //Area Coverage
            num_AC_MaxCoverage.Value = DrawManager.drawOptions.max_aoc_raw;
            num_AC_MaxSpacing.Value = DrawManager.drawOptions.max_aoc_spacing_raw;
            num_AC_DeflectorHeight.Value = DrawManager.drawOptions.max_aoc_height_raw;
            cbx_AC_SprinklerFamily.ItemsSource = spkOptions;
            cbx_AC_SprinklerFamily.DisplayMemberPath = "Key";
            // SelectedValue therefore yields the FamilySymbol itself, which btn_redraw_Click casts
            // back into drawOptions.
            cbx_AC_SprinklerFamily.SelectedValuePath = "Value";
            cbx_AC_SprinklerFamily.SelectedIndex = getIndex(DrawManager.drawOptions.max_aoc_spk);

            //Fixed Coverage
            num_FC_CoverageLength.Value = DrawManager.drawOptions.fixed_coverage_length_raw;
            num_FC_overagewidth.Value = DrawManager.drawOptions.fixed_coverage_width_raw;
            num_FC_DeflectorHeight.Value = DrawManager.drawOptions.fixed_coverage_height_raw;
            cbx_FC_SprinklerFamily.ItemsSource = spkOptions;
            cbx_FC_SprinklerFamily.DisplayMemberPath = "Key";
            cbx_FC_SprinklerFamily.SelectedValuePath = "Value";
            cbx_FC_SprinklerFamily.SelectedIndex = getIndex(DrawManager.drawOptions.fixed_coverage_spk);



            loadEvents();
            // Drawing here makes the layout match the options just loaded, before any redraw
            // click.
            draw();
        }

        /// <summary>
        /// Returns the position of the matching "FamilyName - TypeName" key, or 0 when spk is null
        /// or absent.
        /// </summary>
        private int getIndex(FamilySymbol? spk)
        {
            if (spk == null)
            {
                return 0;
            }

            // For a family "Pendent" with type "A", name becomes "Pendent - A", the same form
            // LoadSprinklers uses for keys.
            string name = spk.FamilyName + " - " + spk.Name;

            // ElementAt walks the dictionary in its enumeration order, which is the order the
            // combo box shows its items.
            for (int i = 0; i < spkOptions.Count; i++)
            {
                if (spkOptions.ElementAt(i).Key == name)
                {
                    return i;
                }
            }
            return 0;
        }

        private void loadEvents()
        {
            // While this flag is true, btn_redraw_Click returns without doing anything; it is
            // cleared once the handlers are attached.
            eventsDisabled = true;
            btnAccept.Click += btnAccept_Click;
            btnCancel.Click += btnCancel_Click;

            btn_AC_redraw.Click += btn_redraw_Click;
            btn_FC_redraw.Click += btn_redraw_Click;
            eventsDisabled = false;
        }

        private void btn_redraw_Click(object sender, EventArgs e)
        {
            if (eventsDisabled)
            {
                return;
            }
            // The values of both tabs are saved whichever tab is active, so switching tabs keeps
            // the other tab's settings in drawOptions.
            DrawManager.drawOptions.fixed_coverage_height_raw = num_FC_DeflectorHeight.Value;
            DrawManager.drawOptions.fixed_coverage_width_raw = num_FC_overagewidth.Value;
            DrawManager.drawOptions.fixed_coverage_length_raw = num_FC_CoverageLength.Value;
            // A hard cast; a null selection stores null and leaves getIndex falling back to 0 next
            // time.
            DrawManager.drawOptions.fixed_coverage_spk = (FamilySymbol)cbx_FC_SprinklerFamily.SelectedValue;

            DrawManager.drawOptions.max_aoc_height_raw = num_AC_DeflectorHeight.Value;
            DrawManager.drawOptions.max_aoc_spacing_raw = num_AC_MaxSpacing.Value;
            DrawManager.drawOptions.max_aoc_raw = num_AC_MaxCoverage.Value;
            DrawManager.drawOptions.max_aoc_spk = (FamilySymbol)cbx_AC_SprinklerFamily.SelectedValue;

            draw();
        }

        private void btnCancel_Click(object? sender, EventArgs e)
        {
            // The rollback runs before the dialog closes, so the main window reappears without the
            // drawn changes.
            RevitUT.layoutRollback();
            this.Close();
            isClosed = true;
            RevitUT.xWindow.Show();
            return;
        }

        private void btnAccept_Click(object? sender, EventArgs e)
        {
            // Each row returned by commitChanges is appended to the main window's summary; the
            // cast requires RevitUT.xWindow to be a Forms.xLayout.
            var changes = DrawManager.commitChanges();
            foreach (var row in changes)
            {
                ((Forms.xLayout)RevitUT.xWindow).summary.addRow(row);
            }
            this.Close();
            isClosed = true;
            RevitUT.xWindow.Show();
            return;
        }

        private void setCoverageType()
        {
            // If neither tab is selected, coverageType keeps its previous value.
            if (tabAreaCoverage.IsSelected)
            {
                DrawManager.drawOptions.coverageType = 1;
                
            }
            else if (tabFixedCoverage.IsSelected)
            {
                DrawManager.drawOptions.coverageType = -1;
            }
            return;
        }

        private void draw()
        {
            // The coverage type is set before drawing so the draw follows the tab that is
            // currently open.
            setCoverageType();
            RevitUT.layoutDraw();
        }

        private void LoadSprinklers()
        {
            // Collects the element types in the sprinkler category and casts each one to
            // FamilySymbol.
            foreach (FamilySymbol item in new FilteredElementCollector(revitInfo.doc).WhereElementIsElementType().OfCategory(BuiltInCategory.OST_Sprinklers).ToElements().ToList())
            {
                // Only types whose family's part type parameter reads 0 are offered.
                if (item.Family.get_Parameter(BuiltInParameter.FAMILY_CONTENT_PART_TYPE).AsInteger() == 0)
                {
                    spkOptions.Add(item.FamilyName + " - " + item.Name, item);
                }
            }

            // With no usable type, the message shows and the dialog closes; isClosed then makes
            // the constructor skip the location step.
            if (spkOptions.Count == 0)
            {
                new utilsNameSpace.msgBox(res.Str("Unable to find a valid sprinkler family, please load one and retry!"),System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                this.Close();
                isClosed = true;
                return;
            }
        }
        #endregion

    }
}
