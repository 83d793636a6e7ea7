/*
 * Shows and edits the parts list of the hanger kit for the current component. Handlers are
 * attached in Page_Loaded and removed in Page_Unloaded. Each add button opens a wizard picker
 * page, a name prompt or a catalog window, inserts the chosen item into the kit table, and then
 * calls reloadDataGrid to rebind the grid. Cell edits pass through the static validate before
 * being written back with setLineFieldValue. Whether the user may add, delete or edit rows depends
 * on ownership of the component, which is rechecked on every reload.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using vList.Dialogs;
using BelsaVia;
using ZenbeRel;
using xUtiltiesLibrary.ProductSelector;

namespace vList.ComponentManager
{
    public partial class frame_parts_kit : Page
    {
        public frame_parts_kit()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Removing a handler that was never added does nothing, so this can safely run before any
        /// eventsOn.
        /// </summary>
        private void eventsOff()
        {
            res.localizationEvent -= localize;
            ComponentMgr.activeChoiceChangedEvent -= ComponentMgr_activeChoiceChangedEvent;
            dgvHanger.CellEditEnding -= dgvHanger_CellEditEnding;
            btnAddPart.MouseUp -= BtnAddPart_Click;
            btnAddFitting.MouseUp -= BtnAddFitting_Click;
            btnAddPipe.MouseUp -= BtnAddPipe_Click;
            btnAddSomething.MouseUp -= BtnAddSomething_MouseUp;
            btnCYNOTOR.MouseUp -= BtnCYNOTOR_MouseUp;
        }

        private void eventsOn()
        {
            // Detaching first means a second Loaded without an Unloaded in between does not attach
            // handlers twice, which would insert each pick twice per click.
            eventsOff();
            res.localizationEvent += localize;
            ComponentMgr.activeChoiceChangedEvent += ComponentMgr_activeChoiceChangedEvent;
            dgvHanger.CellEditEnding += dgvHanger_CellEditEnding;
            btnAddPart.MouseUp += BtnAddPart_Click;
            btnAddFitting.MouseUp += BtnAddFitting_Click;
            btnAddPipe.MouseUp += BtnAddPipe_Click;
            btnAddSomething.MouseUp += BtnAddSomething_MouseUp;
            btnCYNOTOR.MouseUp += BtnCYNOTOR_MouseUp;
        }

        /// <summary>
        /// Opens the component picker page with "120" as its argument and rebinds the grid
        /// afterwards, whatever was chosen.
        /// </summary>
        private void BtnAddComponent_Click(object sender, EventArgs e)
        {
            // add more parts into the hanger kit defintion
            vListWizard.vWizard.goToPage(vListWizard.vWizard.eWizardPage.p80_PickAComponent, true, "120");
            reloadDataGrid();
        }

        private void BtnAddPart_Click(object sender, EventArgs e)
        {
            vListWizard.vWizard.goToPage(vListWizard.vWizard.eWizardPage.p80_PickAPart, true, "Part");
            // After the picker page returns, its static isCanceled and config.PartPart are read;
            // an empty PartPart means nothing is inserted.
            if (!vListWizard.Page80_PickAPart.isCanceled)
            {
                if (vListData.table.config.PartPart != "")
                {
                    vListData.table.componentPartsKits.insertSelectedPart(vListData.table.config.PartPart, "KitPart");
                }
            }
            reloadDataGrid();
        }

        private void BtnAddFitting_Click(object sender, EventArgs e)
        {
            // Unlike the part and pipe handlers, this one reloads the grid only when the pick was
            // not canceled.
            vListWizard.vWizard.goToPage(vListWizard.vWizard.eWizardPage.p80_PickAFitting, true, new vListWizard.Page80_PickAFitting.Args("loosefitting", null));
            if (!vListWizard.Page80_PickAFitting.isCanceled)
            {
                if (vListData.table.config.FitPart != "")
                {
                    vListData.table.componentPartsKits.insertSelectedPart(vListData.table.config.FitPart, "KitFitting");
                }
                reloadDataGrid();
            }
        }

        private void BtnAddPipe_Click(object sender, EventArgs e)
        {
            vListWizard.vWizard.goToPage(vListWizard.vWizard.eWizardPage.p80_PickAPipe, true, "loosepipe");
            if (!vListWizard.Page80_PickAPipe.isCanceled)
            {
                if (vListData.table.config.PipePart != "")
                {
                    // Pipes go through insertSelectedPipe rather than insertSelectedPart and are
                    // tagged "KitPipe".
                    vListData.table.componentPartsKits.insertSelectedPipe(vListData.table.config.PipePart, "KitPipe");
                }
            }
            reloadDataGrid();
        }

        private void BtnAddSomething_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            string NewName = "";
            var promptForName = new PromptForName(ref NewName);
            promptForName.lblNew.Text = ZenbeRel.res.Str("Part Name");
            promptForName.Title = ZenbeRel.res.Str("Add undefined part");
            promptForName.Icon = ZenbeRel.res.imageSourceIcon("PM_Icon");
            promptForName.ShowDialog();
            // The prompt returns the typed text through its NewName property; an empty name
            // inserts nothing and skips the reload.
            if (promptForName.NewName.Length > 0)
            {
                vListData.table.componentPartsKits.insertPart(promptForName.NewName, "KitUser");
                reloadDataGrid();
            }
        }

        private void BtnCYNOTOR_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                // selectedProduct is static, so the handler is removed before it is added again to
                // keep one subscription across repeated clicks. Any existing catalog window is
                // closed so that only one stays open.
                ProductSelector.selectedProduct -= ProductSelector_selectedProduct;
                ProductSelector.selectedProduct += ProductSelector_selectedProduct;
                DalsaVia.appInfo.cynotorCatalogWebWindow?.Close();
                DalsaVia.appInfo.cynotorCatalogWebWindow = new ProductSelector(null);
                DalsaVia.appInfo.cynotorCatalogWebWindow.Show();
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.clistmanager, "frame parts kit BtnCYNOTOR_MouseUp() ex:" + ex.Message);
            }
        }

        private void ProductSelector_selectedProduct(string name, string partNumber, long qty)
        {
            // Raised by the catalog window for a chosen product; the quantity, name and part
            // number are stored exactly as received.
            vListData.table.componentPartsKits.insertPartFromWeb(qty, name, partNumber);
            reloadDataGrid();
        }

        private void dgvHanger_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // Cancelled edits leave the row untouched.
            if (e.EditAction == DataGridEditAction.Cancel)
                return;
            DataRowView rowv = (DataRowView)e.Row.Item;
            DataRow row = ((DataRowView)e.Row.Item).Row;
            if (row == null)
                return;
            // The field name is taken from the column's binding path, so this expects bound
            // columns edited through a TextBox; any other column or editor type makes the casts
            // throw.
            string fieldName = ((Binding)((DataGridBoundColumn)e.Column).Binding).Path.Path;
            string value = ((TextBox)e.EditingElement).Text;
            if (row != null && validate(fieldName, value, out var outVal))
            {
                vListData.table.componentPartsKits.setLineFieldValue(row, fieldName, outVal);
                // For length_str only the converted number is written, through setLineFieldValue.
                // For other fields the raw text is also put back into the row view so the grid
                // shows it.
                if (fieldName != "length_str")
                {
                    rowv[fieldName] = value;
                }
            }
        }

        /// <summary>
        /// Returns whether value may be stored for fieldName and hands back the value to store in
        /// outVal. Length text goes through checkString and is never rejected: text it cannot read
        /// becomes 0.0. A quantity must parse as an int of zero or more, so "5" passes while "-1"
        /// or "2.5" returns false and the edit is dropped. Even when qty passes, outVal is still
        /// the text and not the parsed int. All other fields pass their text unchanged.
        /// </summary>
        static public bool validate(string fieldName, string value, out object outVal)
        {
            outVal = value;
            if (fieldName == "length_str")
            {
                var ok = vListUtils.convert.checkString(value, out var natVal, false);
                outVal = natVal;
                if (ok != vListData.Messages.eNumber.OK)
                    outVal = 0.0;
                return true;
            }
            if (fieldName == "qty")
            {
                if (!int.TryParse(value, out var intVal) || intVal < 0)
                    return false;
            }
            return true;                                    
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            localize();
            reloadDataGrid();
            eventsOn();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
            // Closes the catalog window and drops the static handler, so a product picked after
            // the page is gone is not inserted into this kit.
            DalsaVia.appInfo.cynotorCatalogWebWindow?.Close();
            DalsaVia.appInfo.cynotorCatalogWebWindow = null;
            ProductSelector.selectedProduct -= ProductSelector_selectedProduct;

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
            btnAddSomething.ToolTip = "Add Undefined Part";
            btnAddSomething.ImageSource = res.imageSource("AddSomething");
            btnAddSomething.ImageSourceHover = res.imageSource("AddSomething_H");
            btnCYNOTOR.ToolTip = "CYNOTOR catalog ";
            btnCYNOTOR.ImageSource = res.imageSource("SupplyNet");
            btnCYNOTOR.ImageSourceHover = res.imageSource("SupplyNet");

            // The chained assignment gives both extra buttons the same visibility, and vis then
            // carries it to the three picker buttons. All five therefore show or hide together,
            // according to ZenvizoCorporateCheck on the components table and its owner.
            var vis = btnAddSomething.Visibility = btnCYNOTOR.Visibility = vListData.table.ZenvizoCorporateCheck(vListData.table.components.TableName, vListData.table.components.Owner, true) ? Visibility.Visible : Visibility.Collapsed;
            btnAddPipe.Visibility = btnAddFitting.Visibility = btnAddPart.Visibility = vis;

            hdrDescription.Header = "Description";
            hdrLen.Header = "Length";
            hdrPartNumber.Header = "Part Number";

        }

        private void reloadDataGrid()
        {
            // Reads the kit rows for the current component's GID afresh, which is why every add,
            // delete and edit path ends by calling this.
            dgvHanger.ItemsSource = vListData.table.componentPartsKits.read(vListData.table.components.GID);
            // Owner "V" may always change the kit; any other owner may add, delete or edit rows
            // only on a component it owns.
            var isOwner = configNameSpace.config_vList.CurrentOwner == "V" || vListData.table.components.Owner == configNameSpace.config_vList.CurrentOwner;
            btnAdd.Visibility = btnDel.Visibility = isOwner ? Visibility.Visible : Visibility.Collapsed;
            dgvHanger.IsEnabled = isOwner ? true : false;
        }

        private void ComponentMgr_activeChoiceChangedEvent(ComponentMgr.ActiveChoice activeChoice)
        {
            // Only a component selection reloads, and only when the current category is a hanger
            // kit category; category choices leave the grid as it is.
            switch (activeChoice)
            {
                case ComponentMgr.ActiveChoice.Category:
                case ComponentMgr.ActiveChoice.CategoryMember:
                    break;
                case ComponentMgr.ActiveChoice.Component:
                    {
                        if (vListData.table.category.ECategoryType ==
                            vListData.Category.eCategoryType.HangerKits)
                        {
                            reloadDataGrid();
                        }
                        break;
                    }
            }
        }

        private void BtnAdd_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                // With no current row the cast gives null and reading Row throws, which the catch
                // logs instead of letting it escape.
                var row = ((DataRowView)dgvHanger.CurrentItem).Row;
                vListData.table.componentPartsKits.duplicate(row);
                reloadDataGrid();
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.clistmanager, "frame parts kit BtnAdd_MouseDown() ex:" + ex.Message);
            }
        }

        private void BtnDelete_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                // Deletes the record behind the current row, then rebinds so the grid drops it.
                var row = ((DataRowView)dgvHanger.CurrentItem).Row;
                vListData.table.componentPartsKits.delete(row);
                reloadDataGrid();
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.clistmanager, "frame parts kit BtnDelete_MouseDown() ex:" + ex.Message);
            }
        }

    }
}
