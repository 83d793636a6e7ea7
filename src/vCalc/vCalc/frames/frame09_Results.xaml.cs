/*
 * A results page that lets the user pick a design area from a combo box and shows the current
 * calculation results as text values and an OxyPlot chart. Page_Loaded sets the captions, binds
 * the supply as DataContext and fills the combo, then subscribes to project, design area,
 * calculation, supply, unit system and size events. Page_Unloaded unsubscribes them all. Choosing
 * an area calls designAreas.read, and the page refreshes from the events it receives. Wherever the
 * code sets the combo itself it first detaches SelectionChanged, and often designAreaChanged, so
 * its own change does not start another read.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BelsaVia;
using ZenbeRel;
using vCalc.helpers;
using System.Data.SQLite;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.Legends;

namespace vCalc.frames
  {
  /// <summary>
  /// Interaction logic for frame09_Results.xaml
  /// </summary>
  public partial class frame09_Results : Page
    {
    public frame09_Results()
      {
      InitializeComponent();
      }
    private void FileManager_projectChangedEvent( bool bInitial, bool bNewProject, string action )
      {
      // A closing project has no tables to show, so nothing is rebound.
      if( action == "close" ) { return; }

      localize();
      bindControls();
      bindCombo();

      showResults( -1 );
      }
    private void eventsOff()
      {
      res.localizationEvent -= localize;
      fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
      vCalcData.DesignAreas.designAreaChanged -= DesignAreas_designAreaChanged;
      Calculations.hydraulicCalculation.calculationStateChangedEvent -= HydraulicCalculation_calculationStateChangedEvent;
      cbxDesignArea.SelectionChanged -= CbxDesignArea_SelectionChanged;
      SizeChanged -= Frame09_Results_SizeChanged;
      vCalcData.Supply.supplyChangedEvent -= Supply_supplyChangedEvent;
      vCalcData.Supply.supplyHoseChangedEvent -= Supply_supplyHoseChangedEvent;
      ConvertMetricImperial.massSystemChangedEvent -= Frame09_Results_massSystemChangedEvent;
      }
    private void eventsOn()
      {
      eventsOff();
      res.localizationEvent += localize;
      fileManager.projectChangedEvent += FileManager_projectChangedEvent;
      vCalcData.DesignAreas.designAreaChanged += DesignAreas_designAreaChanged;
      Calculations.hydraulicCalculation.calculationStateChangedEvent += HydraulicCalculation_calculationStateChangedEvent;
      cbxDesignArea.SelectionChanged += CbxDesignArea_SelectionChanged;
      SizeChanged += Frame09_Results_SizeChanged;
      vCalcData.Supply.supplyChangedEvent += Supply_supplyChangedEvent;
      vCalcData.Supply.supplyHoseChangedEvent += Supply_supplyHoseChangedEvent;
      ConvertMetricImperial.massSystemChangedEvent += Frame09_Results_massSystemChangedEvent;
      }
    private void Frame09_Results_massSystemChangedEvent( long newMassSystem )
      {
      // After a unit system change the captions, supply binding and result text are all refreshed.
      localize();
      bindControls();

      showResults( -1 );
      }
    //The supply has changed so update the sprinkler demand with this possible new value
    private void Supply_supplyChangedEvent( string name )
      {
      bindControls();
      }
    //The supply hose number has changed so, the user might be trying to compare a new sprinkler demand
    private void Supply_supplyHoseChangedEvent( string name )
      {
      showResults( -1 );
      }

    //The size of this component has changed so need to hide the plot if the window (frame) is getting to small
    private void Frame09_Results_SizeChanged( object sender, SizeChangedEventArgs e )
      {
      // Width is read from the plot grid's parent, not the page: at 480 the plot is hidden, at 501
      // it is shown, and exactly 500 also hides it.
      double w = ( (FrameworkElement)this.grdPlotPump.Parent ).ActualWidth;
      grdPlotPump.Visibility = ( w > 500 ) ? Visibility.Visible : Visibility.Hidden;
      }

    private void HydraulicCalculation_calculationStateChangedEvent( Calculations.eCalcStatus status )
      {
      // Results are shown only while a design area is selected; SelectedValue is the row's id
      // column, cast to long.
      if( cbxDesignArea.SelectedValue != null )
        { showResults( (long)cbxDesignArea.SelectedValue ); }
      }

    private void Page_Loaded( object sender, RoutedEventArgs e )
      {
      // Runs the size handler once with null arguments, which it never reads, so the plot's
      // visibility matches the starting width.
      Frame09_Results_SizeChanged( null, null );

      localize();
      bindControls();
      bindCombo();

      // Events are attached only after the first bind, and eventsOn detaches first, so the
      // SelectionChanged handler that bindCombo already attached is not doubled.
      eventsOn();
      }
    private void Page_Unloaded( object sender, RoutedEventArgs e )
      {
      eventsOff();
      }
    //Public------------------------------------
    private void show()
      {
      }
    public void localize( string name = "" )
      {
      lblFixedFlow.Text = res.Str( "Fixed Flow" );
      lblSprinklerDemand.Text = res.Str( "Sprinkler Demand" );
      lblSystemPressure.Text = res.Str( "System Pressure" );
      lblSystemDemand.Text = res.Str( "System Demand" );
      lblSourcePsi.Text = res.Str( "Supply Pressure" );
      lblSafteyMargin.Text = res.Str( "Safety Margin" );
      lblSafteyMarginHose.Text = res.Str( "Safety Margin w/ Hose" );
      lblHoseAllowance2.Text = res.Str( "Hose Allowance" );
      lblTotalDemand.Text = res.Str( "Total Demand" );
      lblTotalDemandPsi.Text = res.Str( "Total Required Pressure" );
      lblSourcePsiTotal.Text = res.Str( "Total Supply Pressure" );
      }
    #region ----COMBO FOR SELECT DESIGN AREA ---
    //The combobox
    private void bindCombo()
      {
      // SelectionChanged is detached so that filling the combo and selecting the current area do
      // not call designAreas.read back through the handler.
      cbxDesignArea.SelectionChanged -= CbxDesignArea_SelectionChanged;
      reloadCombo();
      cbxDesignArea.SelectionChanged -= CbxDesignArea_SelectionChanged;

      cbxDesignArea.DisplayMemberPath = "name";
      // Rows show their name column and give their id column as SelectedValue, which the selection
      // handler casts to long.
      cbxDesignArea.SelectedValuePath = "id";
      // The selection is set only when rows exist; otherwise the combo stays as reloadCombo left
      // it.
      if( vCalcData.table.designAreas.dt != null && vCalcData.table.designAreas.dt.Rows.Count > 0 )
        { cbxDesignArea.SelectedValue = vCalcData.table.designAreas.Id; }
      cbxDesignArea.SelectionChanged += CbxDesignArea_SelectionChanged;
      }
    private void bindControls()
      {
      // Without supply rows the previous DataContext is kept and nothing is bound.
      if( vCalcData.table.supply == null || vCalcData.table.supply.dt.Rows.Count.Equals( 0 ) ) { return; }
      // Setting null first makes the bindings refresh even when the same supply object is assigned
      // again.
      DataContext = null;
      DataContext = vCalcData.table.supply;
      }
    //Event from design area
    private void DesignAreas_designAreaChanged( string actionName )
      {
      // After an insert or delete the list is reloaded, and the current design area Id is selected
      // and shown.
      if( actionName == "insert" )
        {
        reloadCombo();
        if( vCalcData.table.designAreas.dt.Rows.Count > 0 )
          { cbxDesignArea.SelectedValue = vCalcData.table.designAreas.Id; } //Navigate to it - Position 0
        showResults( vCalcData.table.designAreas.Id );
        }

      else if( actionName == "delete" )
        {
        reloadCombo();
        if( vCalcData.table.designAreas.dt.Rows.Count > 0 )
          { cbxDesignArea.SelectedValue = vCalcData.table.designAreas.Id; } //Navigate to it - Position 0
        showResults( vCalcData.table.designAreas.Id );
        }

      else if( actionName == "update" )
        {
        //nothing
        }

      else if( actionName == "read" )
        {
        // Both handlers are detached while the combo is moved to the area just read, so setting
        // SelectedValue does not call designAreas.read again from the selection handler.
        vCalcData.DesignAreas.designAreaChanged -= DesignAreas_designAreaChanged;
        cbxDesignArea.SelectionChanged -= CbxDesignArea_SelectionChanged;

        vCalcData.DesignAreas.designAreaChanged -= DesignAreas_designAreaChanged;
        cbxDesignArea.SelectionChanged -= CbxDesignArea_SelectionChanged;
        cbxDesignArea.SelectedValue = vCalcData.table.designAreas.Id;
        showResults( vCalcData.table.designAreas.Id );
        cbxDesignArea.SelectionChanged += CbxDesignArea_SelectionChanged;
        vCalcData.DesignAreas.designAreaChanged += DesignAreas_designAreaChanged;
        }
      }

    //The user has selected a Design area
    private void CbxDesignArea_SelectionChanged( object sender, SelectionChangedEventArgs e )
      {
      //Get the id of the design area
      if( ( (ComboBox)sender ).SelectedValue == null ) { return; }
      long id = (long)( (ComboBox)sender ).SelectedValue;

      vCalcData.table.designAreas.read( id, true );
      }
    //Other
    private void reloadCombo()
      {
      if( vCalcData.table.designAreas == null ) { return; }
      vCalcData.DesignAreas.designAreaChanged -= DesignAreas_designAreaChanged;
      cbxDesignArea.SelectionChanged -= CbxDesignArea_SelectionChanged;

      // read() returns the row count; when there are rows the combo is bound to the table's
      // DefaultView and the current Id is selected and shown.
      if( vCalcData.table.designAreas.read() > 0 )
        {
        cbxDesignArea.ItemsSource = vCalcData.table.designAreas.dt.DefaultView;
        cbxDesignArea.SelectedValue = vCalcData.table.designAreas.Id; //Navigate to it
        showResults( vCalcData.table.designAreas.Id );
        }
      else
        {
        // With no rows the combo is cleared and the results group is hidden.
        cbxDesignArea.ItemsSource = null;
        grpResults.Visibility = Visibility.Hidden;
        }

      // The handlers are reattached after either branch, so the next user selection is handled
      // again.
      vCalcData.DesignAreas.designAreaChanged += DesignAreas_designAreaChanged;
      cbxDesignArea.SelectionChanged += CbxDesignArea_SelectionChanged;
      }

    #endregion --COMBO FOR SELECT DESIGN AREA ---


    //Register results form calculation
    private void showResults( long designAreaId )
      {
      // Without a pipes table the group is Hidden, which keeps its layout space; the empty-table
      // case below uses Collapsed, which removes it from layout.
      if( vCalcData.table.pipes.dt == null )
        {
        grpResults.Visibility = Visibility.Hidden;
        return;
        }
      // Supply, pipes and design areas must each have at least one row before any result is shown.
      if( vCalcData.table.supply.dt.Rows.Count.Equals( 0 )
        || vCalcData.table.pipes.dt.Rows.Count.Equals( 0 )
        || vCalcData.table.designAreas.dt.Rows.Count.Equals( 0 ) )
        {
        grpResults.Visibility = Visibility.Collapsed;
        return;
        }

      grpResults.Visibility = Visibility.Visible;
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

      // The plot model is rebuilt on every call, and the new model is assigned to the chart.
      vCalcUtils.plot.createPlotModel();
      plt.Model = vCalcUtils.plot.plotModel;
      // OxyThickness takes left, top, right, bottom: NaN leaves left, top and bottom automatic,
      // while the right margin is fixed at 10.
      plt.Model.PlotMargins = new OxyThickness( Double.NaN, Double.NaN, 10, Double.NaN );
      }
    private double getCity( double flow )
      {
      // Supply curve pressure at a given flow: static pressure minus the static-to-residual drop
      // scaled by (flow / residual flow)^1.85. For static 80, residual 60 at 1000 and a flow of
      // 500, the drop is 20 × 0.5^1.85 ≈ 5.55, which gives about 74.45. At the residual flow it
      // returns the residual pressure.
      return vCalcData.table.supply.StaticPressure - ( vCalcData.table.supply.StaticPressure - vCalcData.table.supply.ResidualPressure ) * Math.Pow( flow / vCalcData.table.supply.ResidualFlow, 1.85 );
      }
    }
  }
