/*
 * Asks the user to choose a hanger kit for a Revit family and type that has no kit mapped. A
 * FamilyType passed to the constructor brings in the two names. Picking a hanger category fills
 * the kit list, and Ok saves the mapping and closes the window. The static isCanceled and
 * selectedHangerKitGid fields are read after the window closes. isCanceled is set true in the
 * constructor and cleared only after a kit has been saved.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using ZenbeRel;
using vListReports;
using vListData;

namespace vListWizard
{
	/// <summary>
	/// Carries the family and type names that Page40_NoHangerFamily receives as its untyped
	/// constructor argument.
	/// </summary>
	public class FamilyType
	{
		private string _familyName;
		private string _typeName;

		public string familyName { get => _familyName; set => _familyName = value; }
		public string typeName { get => _typeName; set => _typeName = value; }
		public DataTable hangerKitGids { get; set; }
		public FamilyType(string familyName, string typeName, DataTable hangerKitsGids = null)
		{
			this.familyName = familyName;
			this.typeName = typeName;
			this.hangerKitGids = hangerKitsGids;
		}

	}
	public partial class Page40_NoHangerFamily : Page
	{
		public static bool isCanceled = false;
		public static string selectedHangerKitGid = "";

		readonly string familyName;
		readonly string typeName;

		/// <summary>
		/// Calls getHangerSubCat again on every read, so each read queries the table afresh.
		/// </summary>
		public Dictionary<string, string> HangerSubCat => table.subCategory.getHangerSubCat();

		// Constructors
		public Page40_NoHangerFamily(object obj)
		{
			// obj must be a FamilyType; any other value leaves ft null, and the next line then
			// throws NullReferenceException.
			FamilyType ft = obj as FamilyType;

			familyName = ft.familyName;
			typeName = ft.typeName;

			// Starts as canceled, so closing the window any way other than a successful Ok still
			// reports a cancel.
			isCanceled = true;

			DalsaVia.appInfo.wizardWindow.Width = 350f;
			DalsaVia.appInfo.wizardWindow.Height = 250f;
			InitializeComponent();
		}

		//  Window
		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			localize();
			eventsOn();
			bindControls();
		}
		private void Window_UnLoaded(object sender, RoutedEventArgs e)
		{
			eventsOff();
		}
		private void eventsOn()
		{
			// Unsubscribing first keeps a second Loaded from attaching each handler twice.
			eventsOff();
			btnNext.Click += BtnNext_Click;
			cbxSub.SelectionChanged += CbxSub_SelectionChanged;
		}
		private void eventsOff()
		{
			btnNext.Click -= BtnNext_Click;
			cbxSub.SelectionChanged -= CbxSub_SelectionChanged;
		}
		private void CbxSub_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			string subGid = (string)cbxSub.SelectedValue;
			cbxCom.ItemsSource = table.components.getHangerKits(subGid);
			// Preselecting the first kit gives Ok a value; if the category has no kits,
			// SelectedValue stays null and Ok returns without doing anything.
			cbxCom.SelectedIndex = 0;
		}
		private void BtnNext_Click(object sender, EventArgs e)
		{
			string kitGid = (string)cbxCom.SelectedValue;
			if (kitGid == null)
				return;
			selectedHangerKitGid = kitGid;
			// Stores the family and type against the chosen kit; the page stays open until a kit
			// is chosen.
			table.mappings.insert(selectedHangerKitGid, familyName, typeName);

			DalsaVia.appInfo.wizardWindow.close();
			isCanceled = false;
		}
		private void localize()
		{
			btnNext.Text = res.Str("Ok");

			DalsaVia.appInfo.wizardWindow.wTitle.Text = "Map hanger ";
			lbl1.Text = "A hanger kit was not found for ";
			lbl2.Text = "Revit family name ";
			lbl2a.Text = familyName;
			lbl3.Text = "Revit type name ";
			lbl3a.Text = typeName;
			lbl4.Text = "Please select a hanger kit ";

			lbl8.Text = "Apply selection to ";
			lblSub.Text = "Hanger category";
			lblCom.Text = "Hanger kit";
		}
		private void bindControls()
		{
			// Clearing DataContext before setting it again forces every binding to re-evaluate,
			// even though the object is the same.
			DataContext = null;
			DataContext = this;
		}
	}
}
