/*
 * Two WPF pages that edit the component currently selected in the component manager, both reading
 * and writing shared state on the static table object. The hanger kit page lists the component's
 * kit lines in a grid, adds parts, pipes, fittings and labor through wizard pick pages, and
 * validates each grid edit before storing it by line gid. The keypad page shows either image
 * fields or key combo boxes, depending on the component's subcategory, and copies combo selections
 * back into table.componentKeyPad. On both pages, the active-choice event from ComponentMgr drives
 * refreshes, and handlers are hooked on load and unhooked on unload.
 */
using System;
using System.Data;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using BelsaVia;
using ZenbeRel;
using vListData;
using vListUtils;
using vListWizard;

namespace vList.ComponentManager
{
    /// <summary>
    /// Interaction logic for frame_hanger_kit
    /// </summary>
    public partial class frame_hanger_kit : Page
	{
		public frame_hanger_kit()
		{
			InitializeComponent();
		}
		private void eventsOff()
		{
			res.localizationEvent -= localize;
			ComponentMgr.activeChoiceChangedEvent -= ComponentMgr_activeChoiceChangedEvent ;
			dgvHanger.CellEditEnding -= dgvHanger_CellEditEnding;
			btnAddPart.MouseUp -= BtnAddPart_Click;
			btnAddFitting.MouseUp -= BtnAddFitting_Click;
			btnAddPipe.MouseUp -= BtnAddPipe_Click;
			btnLabor.MouseUp -= BtnLabor_Click;
		}

		/// <summary>
		/// Calls eventsOff first, so a second Loaded event never attaches a handler twice; removing
		/// a handler that is not attached does nothing.
		/// </summary>
		private void eventsOn()
		{
			eventsOff();

			res.localizationEvent += localize;
			ComponentMgr.activeChoiceChangedEvent += ComponentMgr_activeChoiceChangedEvent ;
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
			// The pick page's result is read from its static fields right after goToPage returns,
			// so this relies on the page having set isCanceled and table.config by then. A part
			// code wins over a component code when both are set.
			vWizard.goToPage(vWizard.eWizardPage.p80_PickAPart, true, "hangerkit");
			if (!Page80_PickAPart.isCanceled)
			{
				if (table.config.PartPart != "")
				{
					table.componentHangerKits.insertSelectedPart(table.config.PartPart, "");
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
			vWizard.goToPage(vWizard.eWizardPage.p80_PickAPipe, true, "handerparts");
			if (!Page80_PickAPipe.isCanceled)
			{
				if (table.config.PipePart != "")
				{
					table.componentHangerKits.insertSelectedPart(table.config.PipePart, "");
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
			vWizard.goToPage(vWizard.eWizardPage.p80_PickALabor, true, null);
			// An empty gid counts as no pick, even if the page was not canceled.
			string pickedGid = Page80_PickALabor.pickedGid;
			if (!Page80_PickALabor.isCanceled && pickedGid != "")
			{
				// A gid that contains "and" after its first character, such as "gid='x' and
				// dcode='y'", is taken as a condition and goes to insertSelectedLaborWhere. A
				// plain gid goes to insertSelectedLabor.
				if (pickedGid.IndexOf("and", StringComparison.OrdinalIgnoreCase) > 0)
				{
					table.componentHangerKits.insertSelectedLaborWhere(pickedGid, Page80_PickALabor.pickedDCode);
				}
				else
				{
					table.componentHangerKits.insertSelectedLabor(pickedGid, Page80_PickALabor.pickedDCode);
				}
				reloadDataGrid();
			}
		}
		private void BtnAddFitting_Click(object sender, EventArgs e)
		{
			vWizard.goToPage(vWizard.eWizardPage.p80_PickAFitting, true, new Page80_PickAFitting.Args("hangerfitting", null));
			if (!Page80_PickAFitting.isCanceled)
			{
				if (table.config.FitPart != "")
				{
					table.componentHangerKits.insertSelectedPart(table.config.FitPart, "");
				}
				else if (table.config.FitCom != "")
				{
					table.componentHangerKits.insertSelectedComponent(table.config.FitCom);
				}
				reloadDataGrid();
			}
		}
		
		/// <summary>
		/// The column's binding path serves as the stored field name, and the editing element is
		/// assumed to be a TextBox.
		/// </summary>
		private void dgvHanger_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
		{
			DataRowView dataRowView = (DataRowView)e.Row.Item;
			DataRow dataRow = ((DataRowView)e.Row.Item).Row;
			string path = ((Binding)((DataGridBoundColumn)e.Column).Binding).Path.Path;
			string value = ((TextBox)e.EditingElement).Text;
			string gid = dataRow["gid"].ToString();
			// An accepted value is saved to the store by line gid and then written into the row
			// view. The grid is reloaded in every case, so a rejected edit is replaced by the
			// stored value.
			if (dataRow != null && validate(path, value))
			{
				table.componentHangerKits.setLineFieldValue(gid, path, value);
				dataRowView[path] = value;
			}
			reloadDataGrid();
		}

		
		/// <summary>
		/// Returns true only for fields and values this page accepts: equate and any field not
		/// listed are always rejected, and each rejected value in the listed fields also shows a
		/// message box.
		/// </summary>
		private bool validate(string fieldName, string value)
		{
			switch (fieldName)
			{
			case "equate":
				return false;
			case "d_code":
				if (value.Trim().Length == 0)
				{
					return true;
				}
				// Blank passes, and so does a value starting with D that appears as a substring of
				// the tab list, e.g. "D3" or "DD".
				if (value.StartsWith("D") && "DD\tD\tD1\tD2\tD3\tD4\tD5\tD6\tD7\tD8\tD9".Contains(value))
				{
					return true;
				}
				// Accepts a reference such as "=D2.D4", meaning D2's D4 diameter; "=D0.D1" or
				// "=D2.D5" fail.
				string pattern = "^[=][D][1-9][.][D][1-4]$";
				if (Regex.Match(value, pattern, RegexOptions.None).Success)
				{
					return true;
				}
				MsgBox.Show("Diameter must be one of the following:\n D,D1,D2...D9 for a diameter prompt\n =D1.D2 to use D1's D2 diameter for the diameter\n   D1 can be D1..D9\n   D2 can be D1..D4 (component part Dx) \nUse DD to prompt for Diameter of the component ", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
				return false;
			case "takeout_a":
			case "takeout_b":
				// The takeout must be blank or one of the entries in the tab-separated list "D1" to "D9".
				if (value.Length == 0 || Array.IndexOf("D1\tD2\tD3\tD4\tD5\tD6\tD7\tD8\tD9".Split('\t'), value) >= 0)
				{
					return true;
				}
				MsgBox.Show("Takeout D1,D2...D9 for the part that is a hanger ring. This is only used when importing from Revit.", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
				return false;
			case "l_code":
				if (value.Trim().Length == 0)
				{
					return true;
				}
				// Prefix checks: any value starting with T passes here, which already includes TR1
				// and TR2.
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
				// Otherwise the value must parse as a length string, e.g. 1'11 1/2; the parsed
				// length is not used.
				if (convert.checkString(value, out double length, false) == convert.eFractionError.noError)
				{
					return true;
				}
				MsgBox.Show("Length must be L1,TR1,TR2,T or a valid length string such as 1'11 1/2\nUse LL to prompt for length of the component ", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
				return false;
			case "q_code":
				if (value == "?")
				{
					return true;
				}
				// "?" or a whole number of zero or more passes; "-1" and "2.5" are rejected.
				if (int.TryParse(value, out int quantity) && quantity >= 0)
				{
					return true;
				}
				MsgBox.Show("please enter a valid quantity", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
				return false;
			default:
				return false;
			}
		}

		/// <summary>
		/// The grid is filled before handlers are attached.
		/// </summary>
		private void Page_Loaded(object sender, RoutedEventArgs e)
		{
			localize();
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
			// The four add buttons are shown only when the check on the components table name and
			// owner passes, and are collapsed otherwise.
			btnAddPart.Visibility = btnAddFitting.Visibility = btnAddPipe.Visibility = btnLabor.Visibility = (table.VikingCorporateCheck(table.components.TableName, table.components.Owner, true) ? Visibility.Visible : Visibility.Collapsed);
			hdrDescription.Header = "Description";
			hdrBasedOnPipeDiameter.Header = "Diameter";
			hdrBasedOnLength.Header = "Length";
			hdrTakeOutA.Header = "Hanger 1\nTakeout";
			hdrTakeOutB.Header = "Hanger 2\nTakeout";
		}
		private void reloadDataGrid()
		{
			dgvHanger.ItemsSource = table.componentHangerKits.read(table.components.GID);
			// Editing is allowed when the current owner is "V" or owns the selected component.
			// Otherwise add and delete are collapsed and the whole grid is disabled.
			bool visible = configNameSpace.config_vList.CurrentOwner == "V" || table.components.Owner == configNameSpace.config_vList.CurrentOwner;
			btnDel.Visibility = (btnAdd.Visibility = visible ? Visibility.Visible : Visibility.Collapsed);
			dgvHanger.IsEnabled = visible;
		}
		private void ComponentMgr_activeChoiceChangedEvent(ComponentMgr.ActiveChoice activeChoice)
		{
			switch (activeChoice)
			{
			case ComponentMgr.ActiveChoice.Component:
				// Reloads only when a component was chosen and the active category is a hanger kit
				// category.
				if (table.category.ECategoryType == Category.eCategoryType.HangerKits)
				{
					reloadDataGrid();
				}
				break;
			}
		}

		private void BtnAdd_MouseDown(object sender, MouseButtonEventArgs e)
		{
			try
			{
				// With no current row, the cast yields null and reading Row throws; the exception
				// is caught below and only logged as a warning.
				DataRow row = ((DataRowView)dgvHanger.CurrentItem).Row;
				table.componentHangerKits.duplicate(row);
				reloadDataGrid();
			}
			catch (Exception ex)
			{
				log.warn(log.eApp.Revit, "frame hanger kit BtnAdd_MouseDown() ex:" + ex.Message);
			}
		}

		private void BtnDelete_MouseDown(object sender, MouseButtonEventArgs e)
		{
			try
			{
				DataRow row = ((DataRowView)dgvHanger.CurrentItem).Row;
				table.componentHangerKits.delete(row);
				reloadDataGrid();
			}
			catch (Exception ex)
			{
				log.warn(log.eApp.Revit, "frame hanger kit BtnDelete_MouseDown() ex:" + ex.Message);
			}
		}
	}
	/// <summary>
	/// Interaction logic for frame_keypadDetails
	/// </summary>
	public partial class frame_keypadDetails : Page
	{
		public frame_keypadDetails()
		{
			InitializeComponent();
			// The constructor binds and hooks events before the page is shown; Page_Loaded repeats
			// this, and eventsOn keeps the handlers single.
			base.DataContext = table.componentKeyPad;
			localize();
			eventsOn();
		}

		private void eventsOn()
		{
			eventsOff();

			res.localizationEvent += localize;
			ComponentMgr.activeChoiceChangedEvent += ComponentMgr_activeChoiceChangedEvent ;
			cbxKeyValU.SelectionChanged += CbxKeyValU_SelectionChanged;
			cbxKeyValV.SelectionChanged += CbxKeyValV_SelectionChanged;
		}
		private void eventsOff()
		{
			res.localizationEvent -= localize;
			ComponentMgr.activeChoiceChangedEvent -= ComponentMgr_activeChoiceChangedEvent ;
			cbxKeyValU.SelectionChanged -= CbxKeyValU_SelectionChanged;
			cbxKeyValV.SelectionChanged -= CbxKeyValV_SelectionChanged;
		}
		private void Page_Loaded(object sender, RoutedEventArgs e)
		{
			localize();
			eventsOn();
		}
		private void Page_Unloaded(object sender, RoutedEventArgs e)
		{
			eventsOff();
		}
		public void localize(string name = "")
		{
			txtKeyValU.Text = "Key";
			txtKeyValV.Text = "Default Key";
			txtkeyImgV.Text = "Default Image";
			txtkeyImgU.Text = "Image";
		}

		private void ComponentMgr_activeChoiceChangedEvent(ComponentMgr.ActiveChoice activeChoice)
		{
			// Every optional field starts collapsed, so only the branch below decides what shows.
			// A component without an owner leaves the whole page disabled.
			txtkeyImgV.Visibility = (valkeyImgV.Visibility = Visibility.Collapsed);
			txtkeyImgU.Visibility = (valkeyImgU.Visibility = Visibility.Collapsed);
			txtKeyValV.Visibility = (cbxKeyValV.Visibility = Visibility.Collapsed);
			txtKeyValU.Visibility = (cbxKeyValU.Visibility = Visibility.Collapsed);
			base.IsEnabled = true;
			if (table.components.Owner == null)
			{
				base.IsEnabled = false;
				return;
			}
			bool canEdit = table.VikingCorporateCheck(table.components.TableName, table.components.Owner, true);
			switch (activeChoice)
			{
			case ComponentMgr.ActiveChoice.Component:
			{
				// The DataContext is cleared before readKeys and set back afterward. Re-assigning
				// the same object would not refresh bindings, while going through null makes them
				// re-read the new values.
				base.DataContext = null;
				table.componentKeyPad.readKeys(table.components.GID);
				// Hangers and pipe stands use the image fields. The default-image field and the
				// default combo follow the edit check, while the own image field stays enabled.
				if(table.subCategory.TypeCode == SubCategory.eSubCategoryType.Hangers || table.subCategory.TypeCode == SubCategory.eSubCategoryType.PipeStands)
				{
					txtkeyImgV.Visibility = (valkeyImgV.Visibility = Visibility.Visible);
					txtkeyImgU.Visibility = (valkeyImgU.Visibility = Visibility.Visible);
					txtkeyImgV.IsEnabled = (valkeyImgV.IsEnabled = cbxKeyValV.IsEnabled = canEdit);
					txtkeyImgU.IsEnabled = (valkeyImgU.IsEnabled = txtKeyValU.IsEnabled = true);
					base.DataContext = table.componentKeyPad;
					return;
				}
				// Handlers are detached while the combo boxes are filled, so setting SelectedValue
				// and ItemsSource does not fire SelectionChanged and write values back into
				// componentKeyPad. In this branch the DataContext stays null.
				eventsOff();
				txtKeyValV.Visibility = (cbxKeyValV.Visibility = Visibility.Visible);
				txtKeyValU.Visibility = (cbxKeyValU.Visibility = Visibility.Visible);
				// SelectedValue is set before ItemsSource; the combo matches it once the items
				// arrive.
				cbxKeyValV.SelectedValue = table.componentKeyPad.KeyValDefault;
				cbxKeyValV.ItemsSource = table.componentKeyPad.dKeyPad;
				cbxKeyValU.SelectedValue = table.componentKeyPad.KeyValDefined;
				cbxKeyValU.ItemsSource = table.componentKeyPad.dKeyPad;
				eventsOn();
				break;
			}
			}
		}

		private void CbxKeyValV_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Stores the chosen default key straight into the shared keypad object. A cleared
			// selection stores null.
			table.componentKeyPad.KeyValDefault = (string)cbxKeyValV.SelectedValue;
		}

		private void CbxKeyValU_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			table.componentKeyPad.KeyValDefined = (string)cbxKeyValU.SelectedValue;
		}
	}
}
