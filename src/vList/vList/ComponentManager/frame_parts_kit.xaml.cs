/*
 * Lists and edits the parts that make up the current component's kit, in a data grid read from the
 * component parts-kits table. Toolbar buttons open wizard pickers for a part, fitting or pipe,
 * prompt for a free-text part name, or open a catalog window whose static selection event inserts
 * a product. The add paths write through the parts-kits table and then reload the grid. Loading
 * the page localizes, reloads and attaches handlers. Unloading detaches them and closes the
 * catalog window. Grid edits are checked by field name before being written, and editing is
 * allowed only for the responsible owner.
 */
namespace vList.ComponentManager
{
    using ControlLib;
    using System;
    using System.ComponentModel;
    using System.Data;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Runtime.CompilerServices;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using System.Windows.Input;
    using System.Windows.Markup;
    using System.Windows.Media;
    using vList.Dialogs;
    using DalsaVia;
    using BelsaVia;
    using vListData;
    using vListUtils;
    using vListWizard;
    using xUtiltiesLibrary.ProductSelector;

    /// <summary>
    /// Interaction logic for frame_parts_kit.xaml
    /// </summary>
    public partial class frame_parts_kit : System.Windows.Controls.Page
    {
        public frame_parts_kit()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Removing a handler that is not attached does nothing, so this can run at any time and
        /// leaves the page with no subscriptions.
        /// </summary>
        void eventsOff()
        {
            ZenbeRel.res.localizationEvent -= localize;
            ComponentMgr.activeChoiceChangedEvent -= ComponentMgr_activeChoiceChangedEvent;
            dgvHanger.CellEditEnding -= dgvHanger_CellEditEnding;
            btnAddPart.MouseUp -= BtnAddPart_Click;
            btnAddFitting.MouseUp -= BtnAddFitting_Click;
            btnAddPipe.MouseUp -= BtnAddPipe_Click;
            btnAddSomething.MouseUp -= BtnAddSomething_MouseUp;
            btnCYNOTOR.MouseUp -= BtnCYNOTOR_MouseUp;
        }
        void eventsOn()
        {
            // Detaching first means a repeated Loaded leaves each handler attached once instead of
            // firing twice.
            eventsOff();
            ZenbeRel.res.localizationEvent += localize;
            ComponentMgr.activeChoiceChangedEvent += ComponentMgr_activeChoiceChangedEvent;
            dgvHanger.CellEditEnding += dgvHanger_CellEditEnding;
            btnAddPart.MouseUp += BtnAddPart_Click;
            btnAddFitting.MouseUp += BtnAddFitting_Click;
            btnAddPipe.MouseUp += BtnAddPipe_Click;
            btnAddSomething.MouseUp += BtnAddSomething_MouseUp;
            btnCYNOTOR.MouseUp += BtnCYNOTOR_MouseUp;
        }
        void BtnAddComponent_Click(object sender, EventArgs e)
        {
            vWizard.goToPage(vWizard.eWizardPage.p80_PickAComponent, true, "120");//0-9999 top level & sub components
            reloadDataGrid();
        }
        void BtnAddPart_Click(object sender, EventArgs e)
        {
            vWizard.goToPage(vWizard.eWizardPage.p80_PickAPart, true, "Part");
            // The outcome is read from the picker's static isCanceled flag and
            // table.config.PartPart right after goToPage, so this depends on goToPage returning
            // only after the picker is done.
            if ((!Page80_PickAPart.isCanceled) && (table.config.PartPart != ""))
            {
                table.componentPartsKits.insertSelectedPart(table.config.PartPart, "KitPart");//from componentManager
            }
            reloadDataGrid();
        }
        void BtnAddFitting_Click(object sender, EventArgs e)
        {
            vWizard.goToPage(vWizard.eWizardPage.p80_PickAFitting, true, new Page80_PickAFitting.Args("loosefitting", null));
            // Unlike part and pipe, the grid reloads only when the picker was not canceled; an
            // empty FitPart skips the insert but still reloads.
            if(!Page80_PickAFitting.isCanceled)
            {
                if (table.config.FitPart != "")
                    table.componentPartsKits.insertSelectedPart(table.config.FitPart, "KitFitting");//from componentManager
                reloadDataGrid();
            }
        }
        void BtnAddPipe_Click(object sender, EventArgs e)
        {
            vWizard.goToPage(vWizard.eWizardPage.p80_PickAPipe, true, "loosepipe");
            if ((!Page80_PickAPipe.isCanceled) && (table.config.PipePart != ""))
            {
                table.componentPartsKits.insertSelectedPipe(table.config.PipePart, "KitPipe");//from componentManager
            }
            reloadDataGrid();
        }
        void BtnAddSomething_MouseUp(object sender, MouseButtonEventArgs e)
        {
            string partName = "";
            PromptForName pfn = new PromptForName(ref partName);
            pfn.lblNew.Text = ZenbeRel.res.Str("Part Name");
            pfn.Title = ZenbeRel.res.Str("Add undefined part");
            pfn.Icon = ZenbeRel.res.imageSourceIcon("PM_Icon");
            pfn.ShowDialog();
            // The name is read back from pfn.NewName rather than the ref variable; an empty name
            // adds nothing and skips the reload.
            if (pfn.NewName.Length > 0)
            {
                table.componentPartsKits.insertPart(pfn.NewName, "KitUser");//from componentManager
                reloadDataGrid();
            }
        }
        void BtnCYNOTOR_MouseUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Unsubscribing before subscribing keeps a single handler on the static event
                // across repeated clicks; Page_Unloaded removes it again.
                ProductSelector.selectedProduct -= ProductSelector_selectedProduct;
                ProductSelector.selectedProduct += ProductSelector_selectedProduct;
                // Any catalog window already open is closed and replaced, so appInfo tracks at
                // most one.
                appInfo.cynotorCatalogWebWindow?.Close();
                appInfo.cynotorCatalogWebWindow = new ProductSelector(null);
                appInfo.cynotorCatalogWebWindow.Show();
            }
            catch (Exception ex)
            { BelsaVia.log.warn(BelsaVia.log.eApp.vList, "frame parts kit BtnCYNOTOR_MouseUp() ex:" + ex.Message); }
        }
        /// <summary>
        /// Runs for each product picked in the catalog window and stores its quantity, name and
        /// part number as a kit line.
        /// </summary>
        void ProductSelector_selectedProduct(string name, string partNumber, long qty)
        {
            table.componentPartsKits.insertPartFromWeb(qty, name, partNumber);
            reloadDataGrid();
        }
        void dgvHanger_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            DataRowView drv = (DataRowView)e.Row.Item;
            DataRow dr = ((DataRowView)e.Row.Item).Row;
            if (dr == null)
                return;
            // The field name comes from the column's binding path, so it matches the data column;
            // this requires bound columns with TextBox editors, since both casts depend on it.
            string fieldName = ((Binding)((DataGridBoundColumn)e.Column).Binding).Path.Path;
            string newVal = ((TextBox)e.EditingElement).Text;
            object outVal;
            // Only committed edits that pass validate reach the table; cancelled edits or a
            // rejected qty leave the row unchanged.
            if ((e.EditAction == DataGridEditAction.Commit) && (dr != null) && validate(fieldName, newVal, out outVal))
            {
                table.componentPartsKits.setLineFieldValue(dr, fieldName, outVal);
                // For length_str the table receives the parsed number and the view keeps its own
                // value; other fields copy the typed text back into the row view.
                if (fieldName != "length_str")
                    drv[fieldName] = newVal;
            }
        }
        /// <summary>
        /// Returns whether the edit is accepted and, in outVal, what to store. length_str is always
        /// accepted: it is parsed to a double, and any result other than eNone stores 0.0. qty must
        /// parse as an int of zero or more, so "5" passes with outVal still the string "5", while
        /// "-1" or "2.5" fail. Any other field is accepted as typed.
        /// </summary>
        public static bool validate(string fieldName, string value, out object outVal)
        {
            outVal = value;
            double d;
            if (fieldName == "length_str")
            {
                Messages.eNumber en = convert.checkString(value, out d, false);
                outVal = d;
                if (en != Messages.eNumber.eNone)
                    outVal = 0.0;
                return true;
            }
            if (fieldName == "qty")
            {
                int i;
                bool success = int.TryParse(value, out i);
                return (success && (i >= 0));
            }
            return true;
        }
        void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Localizing sets button visibility and the reload fills the grid before handlers are
            // attached, so no event runs against a half-set-up page.
            localize();
            reloadDataGrid();
            eventsOn();
        }
        void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
            // Closing the window and unsubscribing the static event stop catalog selections from
            // inserting into a page that is no longer shown.
            appInfo.cynotorCatalogWebWindow?.Close();
            appInfo.cynotorCatalogWebWindow = null;
            ProductSelector.selectedProduct -= ProductSelector_selectedProduct;
        }
        public void localize(string name = "")
        {
            btnAddPart.ToolTip = "Add Part";
            btnAddPart.ImageSource = ZenbeRel.res.imageSource("AddPart");
            btnAddPart.ImageSourceHover = ZenbeRel.res.imageSource("AddPart_H");

            btnAddFitting.ToolTip = "Add Fitting";
            btnAddFitting.ImageSource = ZenbeRel.res.imageSource("AddFitting");
            btnAddFitting.ImageSourceHover = ZenbeRel.res.imageSource("AddFitting_H");

            btnAddPipe.ToolTip = "Add Pipe";
            btnAddPipe.ImageSource = ZenbeRel.res.imageSource("AddPipe");
            btnAddPipe.ImageSourceHover = ZenbeRel.res.imageSource("AddPipe_H");

            btnAddSomething.ToolTip = "Add Undefined Part";
            btnAddSomething.ImageSource = ZenbeRel.res.imageSource("AddSomething");
            btnAddSomething.ImageSourceHover = ZenbeRel.res.imageSource("AddSomething_H");

            btnCYNOTOR.ToolTip = "CYNOTOR catalog ";
            btnCYNOTOR.ImageSource = ZenbeRel.res.imageSource("SupplyNet");
            btnCYNOTOR.ImageSourceHover = ZenbeRel.res.imageSource("SupplyNet");

            // All five add buttons share one visibility, taken from the corporate check on the
            // current component's table name and owner.
            btnAddPart.Visibility = btnAddFitting.Visibility = btnAddPipe.Visibility = btnAddSomething.Visibility =
                    btnCYNOTOR.Visibility = 
                     (table.VikingCorporateCheck(
                     table.components.TableName, table.components.Owner, true)) ? Visibility.Visible : Visibility.Collapsed;

            hdrDescription.Header = "Description";
            hdrLen.Header = "Length";
            hdrPartNumber.Header = "Part Number";
        }
        void reloadDataGrid()
        {
            dgvHanger.ItemsSource = table.componentPartsKits.read(table.components.GID);
            // The owner "V" is treated as responsible for every component; otherwise the current
            // owner must equal the component's owner. For example, current owner "A" and component
            // owner "B" collapse add and delete and disable the grid.
            bool isResponsibleOwner = (configNameSpace.config_vList.CurrentOwner == "V") || (table.components.Owner == configNameSpace.config_vList.CurrentOwner);
            btnDel.Visibility = btnAdd.Visibility = isResponsibleOwner ? Visibility.Visible : Visibility.Collapsed;
            dgvHanger.IsEnabled = isResponsibleOwner;
        }
        void ComponentMgr_activeChoiceChangedEvent(ComponentMgr.ActiveChoice activeChoice)
        {
            // Only the Component choice is handled, and the grid reloads only when the current
            // category is a hanger kit; every other choice is ignored.
            switch (activeChoice)
            {
                case ComponentMgr.ActiveChoice.Component:
                    if (table.category.ECategoryType == Category.eCategoryType.HangerKits)
                        reloadDataGrid();
                    break;
            }
        }
        private void BtnAdd_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // With no current row, CurrentItem is null and this line throws; the catch logs a
                // warning and the grid is left as it was.
                DataRow dr = ((DataRowView)(dgvHanger.CurrentItem)).Row;
                table.componentPartsKits.duplicate(dr);
                reloadDataGrid();
            }
            catch (Exception ex) 
            { BelsaVia.log.warn(BelsaVia.log.eApp.vList, "frame parts kit BtnAdd_MouseDown() ex:" + ex.Message); }
        }
        private void BtnDelete_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Deletes the grid's current row; the same null-row case as duplicate is caught
                // and logged without reloading.
                DataRow dr = ((DataRowView)(dgvHanger.CurrentItem)).Row;
                table.componentPartsKits.delete(dr);
                reloadDataGrid();
            }
            catch (Exception ex)
            { BelsaVia.log.warn(BelsaVia.log.eApp.vList, "frame parts kit BtnDelete_MouseDown() ex:" + ex.Message); }
        }
    }
}
