/*
 * Results page that shows the hydraulic result values and a plot for the design area picked in a
 * combo box. The combo is filled from vCalcData.table.designAreas, and picking an entry reads that
 * area. Project, supply, hose, mass system, calculation state and design area events refresh the
 * labels, bindings and results. Events are attached in eventsOn on load and removed in eventsOff
 * on unload. The combo's selection handler is also detached around programmatic selections, so
 * reloading does not read the area again.
 */
using System;
using System.CodeDom;
using System.Windows;
using System.Windows.Controls;
using vCalc.helpers;
using vCalcData;
using DalsaVia;
using BelsaVia;
using ZenbeRel;
using vUtils;
using static ControlLib.AxisPosition;
using static OxyPlot.Legends.Legend;

namespace vCalc.frames
{
	public partial class frame09_Results : Page
	{
		public frame09_Results()
		{
			this.InitializeComponent();
		}

		private void FileManager_projectChangedEvent(bool bInitial, bool bNewProject, string action)
		{
			// A closing project is ignored; any other action relabels, rebinds, refills the combo
			// and redraws the results.
			if (action == "close") 
			{ 
				return; 
			};
			localize();
			bindControls();
			bindCombo();
			showResults(-1);
		}

		private void eventsOff()
		{
			res.localizationEvent -= localize;
			fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
			vCalcData.DesignAreas.designAreaChanged -= DesignAreas_designAreaChanged;
			vCalc.Calculations.hydraulicCalculation.calculationStateChangedEvent -= HydraulicCalculation_calculationStateChangedEvent;
			this.cbxDesignArea.SelectionChanged -= CbxDesignArea_SelectionChanged;
			this.SizeChanged -= Frame09_Results_SizeChanged;
			vCalcData.Supply.supplyChangedEvent -= Supply_supplyChangedEvent;
			vCalcData.Supply.supplyHoseChangedEvent -= Supply_supplyHoseChangedEvent;
			ConvertMetricImperial.massSystemChangedEvent -= Frame09_Results_massSystemChangedEvent;
		}


		private void eventsOn()
		{
			// Removing every handler first keeps a repeated load from subscribing twice.
			eventsOff();
			res.localizationEvent += localize;
			fileManager.projectChangedEvent += FileManager_projectChangedEvent;
			vCalcData.DesignAreas.designAreaChanged += DesignAreas_designAreaChanged;
			vCalc.Calculations.hydraulicCalculation.calculationStateChangedEvent += HydraulicCalculation_calculationStateChangedEvent;
			this.cbxDesignArea.SelectionChanged += CbxDesignArea_SelectionChanged;
			this.SizeChanged += Frame09_Results_SizeChanged;
			vCalcData.Supply.supplyChangedEvent += Supply_supplyChangedEvent;
			vCalcData.Supply.supplyHoseChangedEvent += Supply_supplyHoseChangedEvent;
			ConvertMetricImperial.massSystemChangedEvent += Frame09_Results_massSystemChangedEvent;
		}

		private void Frame09_Results_massSystemChangedEvent(long newMassSystem)
		{
			// A mass system change refreshes the labels, the supply binding and the result values
			// together.
			localize("");
			bindControls();
			showResults(-1);
		}

		private void Supply_supplyChangedEvent(string name)
		{
			bindControls();
		}

		private void Supply_supplyHoseChangedEvent(string name)
		{
			showResults(-1);
		}

		private void Frame09_Results_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			// The plot grid is shown only when its parent is wider than 500: a width of 500
			// collapses it and 501 shows it. The parent must be a FrameworkElement, or the cast
			// throws.
			Double maxWidth = ((FrameworkElement)this.grdPlotPump.Parent).ActualWidth;
			this.grdPlotPump.Visibility = ((maxWidth > 500) ? Visibility.Visible : Visibility.Collapsed);

		}

		private void HydraulicCalculation_calculationStateChangedEvent(vCalc.Calculations.eCalcStatus status)
		{
			// Nothing is refreshed while no design area is selected; the unboxing cast needs the
			// selected id to be stored as a long.
			if (cbxDesignArea.SelectedValue != null)
			{
				showResults((long)cbxDesignArea.SelectedValue);
			}
		}

		private void Page_Loaded(object sender, RoutedEventArgs e)
		{
			// Called with null arguments because the size handler reads neither; this sets the
			// plot visibility before the first resize.
			this.Frame09_Results_SizeChanged(null, null);
			localize();
			bindControls();
			bindCombo();
			eventsOn();
		}
		private void Page_Unloaded(object sender, RoutedEventArgs e)
		{
			/* 
			 * Turn everything off to prevent memory leaks.
			 */
			this.eventsOff();
		}

		private void show()
		{
		}

		public void localize(string name = "")
		{
			/* 
			 * This is an event call that translates all the text on the page.
			 */
			lblFixedFlow.Text = res.Str("Fixed Flow");
			lblSprinklerDemand.Text = res.Str("Sprinkler Demand");
			lblSystemPressure.Text = res.Str("System Pressure");
			lblSystemDemand.Text = res.Str("System Demand");
			lblSourcePsi.Text = res.Str("Supply Pressure");
			lblSafteyMargin.Text = res.Str("Safety Margin");
			lblSafteyMarginHose.Text = res.Str("Safety Margin w/ Hose");
			lblHoseAllowance2.Text = res.Str("Hose Allowance");
			lblTotalDemand.Text = res.Str("Total Demand");
			lblTotalDemandPsi.Text = res.Str("Total Required Pressure");
			lblSourcePsiTotal.Text = res.Str("Total Supply Pressure");
		
		}

		private void bindCombo()
		{
			// The selection handler stays detached while the combo is refilled and preselected, so
			// setting SelectedValue here does not read the design area again. reloadCombo
			// reattaches the handler when it finishes, which is why it is removed a second time.
			cbxDesignArea.SelectionChanged -= this.CbxDesignArea_SelectionChanged;
			reloadCombo();
			cbxDesignArea.SelectionChanged -= this.CbxDesignArea_SelectionChanged;
			// The combo shows the name column and uses the id column as its value, which is what
			// SelectedValue is matched against.
			cbxDesignArea.DisplayMemberPath = "name";
			cbxDesignArea.SelectedValuePath = "id";
			if (vCalcData.table.designAreas.dt != null && vCalcData.table.designAreas.dt.Rows.Count > 0)
			{
				cbxDesignArea.SelectedValue = vCalcData.table.designAreas.Id;
			}
			this.cbxDesignArea.SelectionChanged += CbxDesignArea_SelectionChanged;
		}

		private void bindControls()
		{
			// With no supply row the page keeps whatever DataContext it already had.
			if (vCalcData.table.supply == null || vCalcData.table.supply.dt.Rows.Count == 0)
			{
				return;
			}
			// Resetting to null first makes the bindings refresh even when the same supply object
			// is assigned again.
			this.DataContext = null;
			this.DataContext = vCalcData.table.supply;
		}

		private void DesignAreas_designAreaChanged(string actionName)
		{
			if (actionName == "insert")
			{
				/*
				* Reload the Combo box
				* Select the data that was just inserted.
				*/
				reloadCombo();
				// Reselection is skipped when the table has no rows, but showResults still runs
				// and collapses the results group itself.
				if (vCalcData.table.designAreas.dt.Rows.Count > 0)
				{
					cbxDesignArea.SelectedValue = vCalcData.table.designAreas.Id;
				}
				showResults(vCalcData.table.designAreas.Id);
			}
			else if (actionName == "delete")
			{
				/*
				 * Reload the Combo box
				 * Select the current design area.
				 */
				reloadCombo();
				if (vCalcData.table.designAreas.dt.Rows.Count > 0)
				{
					cbxDesignArea.SelectedValue = vCalcData.table.designAreas.Id;
				}
				showResults(vCalcData.table.designAreas.Id);
			}
			else if (actionName == "update")
			{
				/*
				 * This should be handled by binding.
				 */
			}
			else if (actionName == "read")
			{
				/*
				 * This happens when another page needs to tell this page its bindings
				 * changed and needs to rest and reload.
				 */
				DesignAreas.designAreaChanged -= DesignAreas_designAreaChanged;
				cbxDesignArea.SelectionChanged -= CbxDesignArea_SelectionChanged;
				DesignAreas.designAreaChanged -= DesignAreas_designAreaChanged;
				cbxDesignArea.SelectionChanged -= this.CbxDesignArea_SelectionChanged;
				// With both handlers detached, setting the selection here does not rerun the combo
				// handler's read or reenter this method; both are reattached after the results are
				// shown.
				cbxDesignArea.SelectedValue = vCalcData.table.designAreas.Id;
				showResults(vCalcData.table.designAreas.Id);
				cbxDesignArea.SelectionChanged += this.CbxDesignArea_SelectionChanged;
				DesignAreas.designAreaChanged += DesignAreas_designAreaChanged;
			}
		}

		private void CbxDesignArea_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			/*
            * On each change of the Design Area combo box
			* read the corresponding design area.
            */
			
			if (((ComboBox)sender).SelectedValue == null)
			{
				// A cleared selection, such as after ItemsSource is set to null, reads nothing.
				return;
			}
			long thisId = (long)((ComboBox)sender).SelectedValue;
			vCalcData.table.designAreas.read(thisId, true);

		}

		private void reloadCombo()
		{
			if (vCalcData.table.designAreas == null)
			{
				return;
			}
			// Both handlers are detached while the table is read and the combo refilled, so the
			// programmatic selection does not trigger another read or a nested reload.
			vCalcData.DesignAreas.designAreaChanged -= DesignAreas_designAreaChanged;
			cbxDesignArea.SelectionChanged -= this.CbxDesignArea_SelectionChanged;
			// When read() returns more than zero, the table's default view feeds the combo and the
			// current Id is selected; otherwise the combo is emptied and the results group hidden.
			if (vCalcData.table.designAreas.read() > 0)
			{
				cbxDesignArea.ItemsSource = vCalcData.table.designAreas.dt.DefaultView;
				cbxDesignArea.SelectedValue = vCalcData.table.designAreas.Id;
				showResults(vCalcData.table.designAreas.Id);
			}
			else
			{
				cbxDesignArea.ItemsSource = null;
				grpResults.Visibility = Visibility.Hidden;
			}
			vCalcData.DesignAreas.designAreaChanged += DesignAreas_designAreaChanged;
			cbxDesignArea.SelectionChanged += this.CbxDesignArea_SelectionChanged;
		}

		private void showResults(long designAreaId)
		{
			/* 
			* Fill the result values and the plot.
			*/
			if (vCalcData.table.pipes.dt == null)
			{
				grpResults.Visibility = Visibility.Hidden;
				return;
			}
			if (vCalcData.table.supply.dt.Rows.Count == 0 || vCalcData.table.pipes.dt.Rows.Count == 0 || vCalcData.table.designAreas.dt.Rows.Count == 0)
			{
				grpResults.Visibility = Visibility.Collapsed;
				return;
			}
			grpResults.Visibility = Visibility.Visible;
			// Every value is a ready-formatted string from vCalcData.table.results, so this method
			// only copies text and rebuilds the plot.
			valSprinklerDemand.Text = vCalcData.table.results.strSprinklerDemand;
			valFixedFlow.Text = vCalcData.table.results.strFixedFlow;
			valSystemDemand.Text = vCalcData.table.results.strSystemDemand;
			valSystemPressure.Text = vCalcData.table.results.strSystemPressure;
			valSourcePsi.Text = vCalcData.table.results.strSourcePsi;
			valSafeTyMargin.Text = vCalcData.table.results.strSafeTyMargin;
			valHoseAllowance.Text = vCalcData.table.results.strHoseAllowance;
			valTotalDemand.Text = vCalcData.table.results.strTotalDemand;
			valTotalDemandPsi.Text = vCalcData.table.results.strSystemPressure;
			valSourcePsiTotal.Text = vCalcData.table.results.strSourcePsiTotal;
			valSafeTyMarginHose.Text = vCalcData.table.results.strSafeTyMarginHose;

			vCalcUtils.plot.createPlotModel();
			plt.Model = vCalcUtils.plot.plotModel;
			// OxyPlot sizes NaN margins automatically; only the right margin is fixed at 10.
			plt.Model.PlotMargins = new OxyPlot.OxyThickness(double.NaN, double.NaN, 10,
				 double.NaN);
		}

		private double getCity(double flow)
		{
			// Pressure falls from StaticPressure at zero flow to ResidualPressure at ResidualFlow.
			// Example: static 80, residual 60 and residual flow 1000; a flow of 500 gives 80 - 20
			// × 0.5^1.85 ≈ 80 - 20 × 0.277 ≈ 74.5.
			return (vCalcData.table.supply.StaticPressure - (vCalcData.table.supply.StaticPressure - vCalcData.table.supply.ResidualPressure) *
				(Math.Pow((flow) / vCalcData.table.supply.ResidualFlow, 1.85)));
		}
	}
}
