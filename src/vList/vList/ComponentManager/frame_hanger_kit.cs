/*
 * Edits the hanger-kit lines of the component selected in the component manager, shown in the
 * dgvHanger grid. The add buttons open a wizard picker page, then read what was picked, either
 * from the picker's static fields or from table.config, and insert it through
 * table.componentHangerKits. Grid edits are checked per column by validate before being written
 * back by gid. Every path ends in reloadDataGrid, which reads the rows again and applies the
 * owner-based edit permission. Handlers are attached on Loaded and detached on Unloaded, and the
 * static events can reload the grid while the page is shown.
 */
namespace vList.ComponentManager
{
    using BelsaVia;
    using vListData;
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using ZenbeRel;
    using vListUtils;
    using System.Text.RegularExpressions;
    using vListWizard;
    using static vListWizard.vWizard;
    using ControlLib;
    using System.Windows.Controls.Primitives;
    using System.Windows.Data;
    using System.Windows.Media;
    using System.Windows.Threading;
    using Zenvizo;
    using System.Data;

    /// <summary>
    /// Interaction logic for frame_hanger_kit.xaml
    /// </summary>
    public partial class frame_hanger_kit : System.Windows.Controls.Page
    {
        public frame_hanger_kit()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Detaches every handler that eventsOn attaches. Unloaded calls it so the static
        /// localization and active-choice events stop calling into this page once it leaves view.
        /// </summary>
        private void eventsOff()
        {
            res.localizationEvent -= localize;
            ComponentMgr.activeChoiceChangedEvent -= ComponentMgr_activeChoiceChangedEvent;
            dgvHanger.CellEditEnding -= dgvHanger_CellEditEnding;
            btnAddPart.MouseUp -= BtnAddPart_Click;
            btnAddFitting.MouseUp -= BtnAddFitting_Click;
            btnAddPipe.MouseUp -= BtnAddPipe_Click;
            btnLabor.MouseUp -= BtnLabor_Click;
        }

        private void eventsOn()
        {
            // Removing first keeps each handler attached only once, even when Loaded fires again
            // for a page that is navigated back to.
            eventsOff();
            res.localizationEvent += localize;
            ComponentMgr.activeChoiceChangedEvent += ComponentMgr_activeChoiceChangedEvent;
            dgvHanger.CellEditEnding += dgvHanger_CellEditEnding;
            btnAddPart.MouseUp += BtnAddPart_Click;
            btnAddFitting.MouseUp += BtnAddFitting_Click;
            btnAddPipe.MouseUp += BtnAddPipe_Click;
            btnLabor.MouseUp += BtnLabor_Click;
        }

        private void BtnAddComponent_Click(object sender, EventArgs e)
        {
            vWizard.goToPage(vWizard.eWizardPage.p80_PickAComponent, true, "120");
            reloadDataGrid();
        }

        private void BtnAddPart_Click(object sender, EventArgs e)
        {
            // goToPage is followed directly by a check of the picker's result, so the picker has
            // finished by the time it returns. A picked part takes precedence over a picked
            // component. The grid is reloaded even when the picker was canceled.
            vWizard.goToPage(vWizard.eWizardPage.p80_PickAPart, true, "hangerkit");
            if (!Page80_PickAPart.isCanceled)
            {
                if (table.config.PartPart != "")
                {
                    table.componentHangerKits.insertSelectedPart(table.config.PartPart);
                }
                else if (table.config.PartCom != "")
                {
                    table.componentHangerKits.insertSelectedComponent(table.config.PartCom);
                }
            }
            reloadDataGrid();
        }
        private void BtnAddPipe_Click(object sender, EventArgs e)
        {
            // Same flow as BtnAddPart_Click, but the pick comes from the PipePart and PipeCom
            // config fields.
            vWizard.goToPage(vWizard.eWizardPage.p80_PickAPipe, true, "handerparts");
            if (!Page80_PickAPipe.isCanceled)
            {
                if (table.config.PipePart != "")
                {
                    table.componentHangerKits.insertSelectedPart(table.config.PipePart);
                }
                else if (table.config.PipeCom != "")
                {
                    table.componentHangerKits.insertSelectedComponent(table.config.PipeCom);
                }
            }
            reloadDataGrid();
        }
        private void BtnLabor_Click(object sender, EventArgs e)
        {
            vWizard.goToPage(vWizard.eWizardPage.p80_PickALabor, true);
            string gid = Page80_PickALabor.pickedGid;
            // An empty gid counts as nothing picked, so nothing is inserted and the grid is not
            // reloaded.
            if (!Page80_PickALabor.isCanceled && gid != "")
            {
                // A gid containing "and" after its first character goes to
                // insertSelectedLaborWhere; any other gid goes to insertSelectedLabor. A gid that
                // begins with "and" is not matched, because IndexOf returns 0 and the test needs
                // more than 0.
                if (gid.IndexOf("and", StringComparison.OrdinalIgnoreCase) > 0)
                {
                    table.componentHangerKits.insertSelectedLaborWhere(gid, Page80_PickALabor.pickedDCode);
                }
                else
                {
                    table.componentHangerKits.insertSelectedLabor(gid, Page80_PickALabor.pickedDCode);
                }
                reloadDataGrid();
            }
        }
        private void BtnAddFitting_Click(object sender, EventArgs e)
        {
            // The fitting picker takes an Args object rather than a plain string. Unlike the part
            // and pipe buttons, the grid is reloaded here only when the pick was not canceled.
            vWizard.goToPage(vWizard.eWizardPage.p80_PickAFitting, true, new Page80_PickAFitting.Args("hangerfitting", null));
            if (!Page80_PickAFitting.isCanceled)
            {
                if (table.config.FitPart != "")
                {
                    table.componentHangerKits.insertSelectedPart(table.config.FitPart);
                }
                else if (table.config.FitCom != "")
                {
                    table.componentHangerKits.insertSelectedComponent(table.config.FitCom);
                }
                reloadDataGrid();
            }
        }
        private void dgvHanger_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {

            // A canceled edit writes nothing and does not reload the grid, so the cell simply
            // returns to its old value.
            if (e.EditAction == DataGridEditAction.Cancel)
            {
                return;
            }

            // get sender column, path and original value
            DataRowView drv = (DataRowView)e.Row.Item;
            DataRow dr = ((DataRowView)e.Row.Item).Row;

            // The column's binding path is also the field name used by validate and
            // setLineFieldValue, for example "q_code".
            string path = ((Binding)((DataGridBoundColumn)e.Column).Binding).Path.Path;

            // get sender column, path and new value
            String value = ((TextBox)e.EditingElement).Text;
            string gid = dr["gid"].ToString();
            // The row must pass the column's check before it is stored. If it fails, validate has
            // already shown a message, and the reload below puts back the stored value.
            if (dr != null && validate(path, value))
            {
                table.componentHangerKits.setLineFieldValue(gid, path, value);
                //update so that reloaddatagrid on other controls doesn't bomb out
                drv[path] = value;
            }
            // Runs whether the value was rejected or saved, so the grid always shows what is
            // actually stored.
            reloadDataGrid();

        }
        /// <summary>
        /// Returns true when the value is allowed for the field and false otherwise, after showing
        /// a message box for the failed field. Fields without a case return false without any
        /// message. Examples: l_code "TR1" passes; q_code "3" and "?" pass, while "-1" and "2.5"
        /// fail.
        /// </summary>
        private bool validate(string fieldName, string value)
        {
            switch (fieldName)
            {
                #region field specific validation
                case "d_code":
                    if (value.Trim().Length == 0)
                    {
                        return true;  // blank is ok
                    }
                    // This is a substring test against the tab-separated list, so "D", "DD" and
                    // "D1" through "D9" pass.
                    if (value.StartsWith("D") && "DD\tD\tD1\tD2\tD3\tD4\tD5\tD6\tD7\tD8\tD9".Contains(value))
                    {
                        return true;
                    }

                    // The whole text must match, so "=D3.D2" passes and "x=D3.D2y" does not; the
                    // 2nd digit is limited to D1..D4 because it picks a part diameter of the
                    // referenced line.
                    string pattern = @"^[=][D][1-9][.][D][1-4]$";  // =D1.D2 will use the pipe size of 2nd pipe for hanger size
                    bool result = Regex.Match(value, pattern).Success;
                    if (result)
                    {
                        return true;
                    }

                    MsgBox.Show($"Diameter must be one of the following:\n D,D1,D2...D9 for a diameter prompt\n =D1.D2 to use D1's D2 diameter for the diameter\n   D1 can be D1..D9\n   D2 can be D1..D4 (component part Dx) \nUse DD to prompt for Diameter of the component ");
                    break;
                case "takeout_a":
                case "takeout_b":
                    // Blank clears the takeout; otherwise the substring test is limited to two
                    // characters starting with "D", so only D1..D9 are accepted as a takeout here.
                    if (value.Length == 0 || (value.Length == 2 && value.StartsWith("D") && "D1\tD2\tD3\tD4\tD5\tD6\tD7\tD8\tD9".Contains(value)))
                    {
                        return true;
                    }
                    MsgBox.Show($"Takeout D1,D2...D9 for the part that is a hanger ring. This is only used when importing from Revit.");
                    break;
                case "l_code":
                    // Blank, anything starting with L1, TR1, TR2 or T, or a length string that
                    // convert.checkString accepts with no error all pass.
                    if (value.Trim().Length == 0)
                    {
                        return true;  // blank is ok
                    }
                    if (value.StartsWith("L1"))
                    {
                        return true;
                    }
                    if (value.StartsWith("TR1"))
                    {
                        return true;
                    }
                    if (value.StartsWith("TR2"))
                    {
                        return true;
                    }
                    if (value.StartsWith("T"))
                    {
                        return true;
                    }

                    if (convert.checkString(value, out double length) == Messages.eNumber.eNone)
                    {
                        return true;
                    }

                    MsgBox.Show($"Length must be L1,TR1,TR2,T or a valid length string such as 1'11 1/2\nUse LL to prompt for length of the component ");
                    break;
                case "q_code":
                    if (value == "?")
                    {
                        return true;
                    }

                    // Only "?" or a whole number of zero or more is accepted; a negative or
                    // decimal quantity shows the message.
                    if (int.TryParse(value, out int quantity) && quantity >=0)
                    {
                        return true;
                    }
                    MsgBox.Show("please enter a valid quantity");
                    break;
                    #endregion
            }
            return false;
        }
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            localize();
            // Runs after localize and before eventsOn, so the first grid load happens before any
            // static-event handler can also trigger a reload.
            reloadDataGrid();
            eventsOn();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
        }

        public void localize(string name = "")
        {
            btnAddPart.ToolTip = "Add Part";
            btnAddPart.ImageSource = res.imageSource("AddPart");
            btnAddPart.ImageSourceHover = res.imageSource("AddPart_H");

            btnAddFitting.ToolTip = "Add Fitting";
            btnAddFitting.ImageSource = res.imageSource("AddFitting");
            btnAddFitting.ImageSourceHover = res.imageSource("AddFitting_H");

            btnAddPipe.ToolTip = "Add Pipe";
            btnAddPipe.ImageSource = res.imageSource("AddPipe");
            btnAddPipe.ImageSourceHover = res.imageSource("AddPipe_H");

            btnLabor.ToolTip = res.Str("Add Labor");
            btnLabor.ImageSource = res.imageSource("AddPart");
            btnLabor.ImageSourceHover = res.imageSource("AddPart_H");

            // All four add buttons share one visibility, taken from the ownership check on the
            // components table and owner.
            btnAddPart.Visibility = btnAddFitting.Visibility = btnAddPipe.Visibility = btnLabor.Visibility = table.VikingCorporateCheck(table.components.TableName, table.components.Owner,true) ? Visibility.Visible : Visibility.Collapsed   ;

            hdrDescription.Header = "Description";
            hdrBasedOnPipeDiameter.Header = "Diameter";
            hdrBasedOnLength.Header = "Length";
            hdrTakeOutA.Header = "Hanger 1\nTakeout";
            hdrTakeOutB.Header = "Hanger 2\nTakeout";
        }

        private void reloadDataGrid()
        {
            // Rows are read for the currently selected component's GID, so the grid always follows
            // table.components.
            dgvHanger.ItemsSource = table.componentHangerKits.read(table.components.GID);
            // toggle the buttons for allow editing

            bool  toggle = (configNameSpace.config_vList.CurrentOwner == "V" || table.components.Owner == configNameSpace.config_vList.CurrentOwner);
            btnDel.Visibility = btnAdd.Visibility = (toggle ? Visibility.Visible : Visibility.Collapsed);
            dgvHanger.IsEnabled = toggle;
        }
        /// <summary>
        /// Only a component choice made while the category type is HangerKits reloads the grid.
        /// Category and category-member choices leave it as it is.
        /// </summary>
        private void ComponentMgr_activeChoiceChangedEvent(ComponentMgr.ActiveChoice activeChoice)
        {
            switch (activeChoice)
            {
                case ComponentMgr.ActiveChoice.Category:
                case ComponentMgr.ActiveChoice.CategoryMember:
                    break;
                case ComponentMgr.ActiveChoice.Component:

                    if (table.category.ECategoryType != Category.eCategoryType.HangerKits)
                    {
                        return;
                    }
                    reloadDataGrid();
                    break;
            }
        }

        /// <summary>
        /// Duplicates the grid's current row. With no current row the cast produces null and
        /// reading .Row throws. That exception, like any from duplicate, is caught and logged, and
        /// the grid is not reloaded.
        /// </summary>
        private void BtnAdd_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                DataRow dr = ((DataRowView)dgvHanger.CurrentItem).Row;
                table.componentHangerKits.duplicate(dr);
                reloadDataGrid();
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.vListManager, $"frame hanger kit BtnAdd_MouseDown() ex:" + ex.Message);
            }
        }
        /// <summary>
        /// Deletes the grid's current row through componentHangerKits. Any exception, including the
        /// one thrown when no row is current, is logged as a warning, and the grid is not reloaded.
        /// </summary>
        private void BtnDelete_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                DataRow dr = ((DataRowView)dgvHanger.CurrentItem).Row;
                table.componentHangerKits.delete(dr);
                reloadDataGrid();
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.vListManager, $"frame hanger kit BtnDelete_MouseDown() ex:" + ex.Message);
            }
        }
    }
}
