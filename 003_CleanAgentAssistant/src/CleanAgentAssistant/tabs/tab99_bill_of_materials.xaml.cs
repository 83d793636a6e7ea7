/*
 * Shows the system bill of materials once a design calculation exists, and otherwise shows a hint.
 * Changes in calculation state toggle between the hint label and the material group. Page load
 * asks the product catalog to build the bill only when a calculation has been done, and localize
 * supplies both texts.
 */
using xDesignManagerData;
using System.Windows;
using System.Windows.Controls;
using BelsaVia;
using ZenbeRel;
using EvraRen;
using CleanAgentAssistant.helpers;
using Calculations;

namespace CleanAgentAssistant.tabs
{
	/// <summary>
	/// Interaction logic for Tab99_Bill_of_Materials.xaml
	/// </summary>
	public partial class Tab99_Bill_of_Materials : Page
	{
		public Tab99_Bill_of_Materials()
		{
			InitializeComponent();
			res.localizationEvent += localize;
			fileManager.projectChangedEvent += FileManager_projectChangedEvent;
			velriRix.calculationStateChangedEvent += velriRix_calculationStateChangedEvent;
		}


		private void FileManager_projectChangedEvent(string action, bool bInitial)
		{
			if (action == "close") return;

			// Reapplies the visibility for the current calculation state, because a newly opened
			// project may not be calculated.
			velriRix_calculationStateChangedEvent();
			localize();
		}


		private void velriRix_calculationStateChangedEvent()
		{
			// Does nothing until the main window is registered, since the event can fire before
			// the window exists.
			if (DalsaVia.appInfo.CAAMainWindow == null)
				return;


			if (Calculations.designManager.calcState == designManager.eCalculationState.notCalculated)
			{
				lbl1.Visibility = Visibility.Visible;
				grpMaterial.Visibility = Visibility.Hidden;
			}else
			{
				lbl1.Visibility = Visibility.Hidden;
				grpMaterial.Visibility = Visibility.Visible;
			}
		}



		private void Page_Loaded(object sender, RoutedEventArgs e)
		{
			bindControls();
		}

		private void Page_Unloaded(object sender, RoutedEventArgs e)
		{
		}

		private void bindControls()
		{
			// Without a calculation there is nothing to list, so the bill of material is not
			// built.
			if (Calculations.designManager.calcState == designManager.eCalculationState.notCalculated)
				return;

			EvraRen.table.productCatalog.createBillOfMaterial();
		}

		public void localize(string name = "")
		{
			if (fileManager.isNotOpened)
				return;

			lbl1.Text = res.Str("The system material list is only available when you have performed calculations.");

			grpMaterial.Header = res.Str("System Materials");
		}

	}
}
