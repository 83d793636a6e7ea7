/*
 * Drives a WPF dialog where the user picks one of 23 armover strategies in six sprinkler families,
 * sets distances, pipe sizes and flex options, and then launches the armover tool. A strategy can
 * be picked by its button or by its tab, and both routes end in selectStrategy. selectStrategy
 * records the choice in selectedStrategy and calls updateOptionAvailability, which works out which
 * rows are shown, enabled or forced, and refreshes the button images. On Create or Auto Create,
 * createArmoverOptions reads the controls into an ArmoverOptions and validateOptions checks it;
 * the window then hides and passes it to RevitUT.armoverTool. The control values are copied into
 * the static lastOptions on create and on close, and restoreLastOptions applies them again when
 * Window_Loaded runs.
 */
using ControlLib;
using RevitCmdNameSpace;
using RevitNameSpaceUT;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using utilsNameSpace;
using ZaldeTia.UtilitiesLibrary.armovers;
using ZenbeRel;
using Autodesk.Revit.DB.Plumbing;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;
using Visibility = System.Windows.Visibility;

namespace xUtiltiesLibrary.armover;

/// <summary>
/// Interaction logic for xArmover.xaml
/// </summary>
public partial class xArmover : Window
{
    /// <summary>
    /// Holds the options built by the latest Create or Auto Create click. Each click replaces it
    /// with a new object from createArmoverOptions before that object is validated and passed to
    /// the tool.
    /// </summary>
    private ArmoverUtilities.ArmoverOptions arm_opt = new ArmoverUtilities.ArmoverOptions(); 
    /// <summary>
    /// Every availability, image and option-building helper reads this field. It is assigned only
    /// in selectStrategy, so the buttons, the tab and the rows stay in step with it.
    /// </summary>
    private ArmoverStrategy selectedStrategy = ArmoverStrategy.PENDENT_DROP;
    /// <summary>
    /// Static, so every xArmover window in the process shares one snapshot. It stays null until a
    /// window saves; until then restoreLastOptions just selects PENDENT_DROP and keeps the localize
    /// defaults.
    /// </summary>
    private static ArmoverWindowOptions lastOptions = null;

    /// <summary>
    /// Builds the window without calling RevitUT.init. loadFlexPipeTypes and the create buttons
    /// then depend on whatever RevitUT.revitInfo already holds, and they skip their Revit steps
    /// while it is null.
    /// </summary>
    public xArmover()
    {
        this.InitializeComponent();

        // Removing the handler before adding it keeps exactly one subscription even if Loaded
        // fires more than once. The immediate call sets the segment label text without waiting for
        // a language change.
        Loaded += (sender, args) =>
        {
            res.localizationEvent -= this.RefreshTranslations;
            res.localizationEvent += this.RefreshTranslations;
            this.RefreshTranslations("");
        };

        // Unsubscribing here lets res.localizationEvent release its reference to this window once
        // the window is unloaded.
        Unloaded += (sender, args) =>
        {
            res.localizationEvent -= this.RefreshTranslations;
        };
    }

    /// <summary>
    /// Handles res.localizationEvent. The language argument is ignored and the text is read again
    /// through res.Str. Dispatcher.Invoke runs the update synchronously on the window's thread, so
    /// the handler works whichever thread raises the event. Only lblFlexSegment1 depends on the
    /// strategy: it reads "Hard Pipe Length" for SIDEWALL_FLEX_DIRECT_PIPE and "Segment 1" for
    /// every other strategy.
    /// </summary>
    private void RefreshTranslations(string language)
    {
        this.Dispatcher.Invoke(() =>
        {
            this.lblFlexSegment1.Text = res.Str(this.selectedStrategy == ArmoverStrategy.SIDEWALL_FLEX_DIRECT_PIPE ? "Hard Pipe Length" : "Segment 1");
        });
    }
    /// <summary>
    /// Uses the same Loaded and Unloaded wiring as the parameterless constructor. It then passes
    /// this window and rt to RevitUT.init and sets up frameHelpVideo with config.title.
    /// </summary>
    public xArmover(RevitInfo rt)
    {
        this.InitializeComponent();
        Loaded += (sender, args) =>
        {
            res.localizationEvent -= this.RefreshTranslations;
            res.localizationEvent += this.RefreshTranslations;
            this.RefreshTranslations("");
        };

        Unloaded += (sender, args) =>
        {
            res.localizationEvent -= this.RefreshTranslations;
        };
        RevitUT.init(this, rt);
        BelsaVia.FrameUtils.setVideoFrame(this.frameHelpVideo, config.title,800);
    }

    /// <summary>
    /// Sets up the controls in an order the later steps depend on: combo sources first, then
    /// handlers, strategy buttons, localize, and restoreLastOptions last. loadFlexPipeTypes has to
    /// run before restoreLastOptions, because restoreLastOptions looks for the saved flex type name
    /// in cmbFlexPipeType.ItemsSource. localize also has to run first, because it resets every
    /// numeric Value to a unit default that the restored values then replace.
    /// </summary>
    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        this.Icon = res.imageSourceIcon("viking1");
        // Both pipe-size combos get their items from pipeSizes.create with the same arguments.
        // Each item has a Key, the number sent to the tool and stored in lastOptions, and a Value,
        // the text shown. Index 2 is the third size in that list.
        this.cmbPipeSize.ItemsSource = pipeSizes.create(0.5, 2, 15, 50);
        this.cmbPipeSize.DisplayMemberPath = "Value";
        this.cmbPipeSize.SelectedValuePath = "Key";
        this.cmbPipeSize.SelectedIndex = 2;
        this.cmbFlexPipeSize.ItemsSource = pipeSizes.create(0.5, 2, 15, 50);
        this.cmbFlexPipeSize.SelectedValuePath = "Key";
        this.cmbFlexPipeSize.DisplayMemberPath = "Value";
        this.cmbFlexPipeSize.SelectedIndex = 2;
        // Each anonymous item pairs an enum Id with its display text. saveCurrentOptions and
        // createArmoverOptions cast SelectedValue straight back to the enum type, so the selected
        // value has to be the Id.
        this.cmbFlexHandoff.ItemsSource = new[]
        {
            new { Id = ArmoverFlexHandoffType.UNION, Text = "Coupling" },
            new { Id = ArmoverFlexHandoffType.ELBOW, Text = "Elbow" }
        };
        this.cmbFlexHandoff.SelectedValue = ArmoverFlexHandoffType.UNION;
        this.cmbFlexSprinklerConnection.ItemsSource = new[]
        {
            new { Id = ArmoverFlexSprinklerConnectionType.COUPLING_OR_REDUCER, Text = "Coupling / Reducer" },
            new { Id = ArmoverFlexSprinklerConnectionType.DIRECT, Text = "Direct" }
        };
        this.cmbFlexSprinklerConnection.SelectedValue = ArmoverFlexSprinklerConnectionType.COUPLING_OR_REDUCER;
        this.loadFlexPipeTypes();
        // These handlers are attached after the defaults above are set, so those first selections
        // do not run updateStrategyImages or the availability logic.
        this.btnCreate.Click += this.BtnCreate_Click;
        this.btnAutoCreate.Click += this.BtnAutoCreate_Click;

        // Closing the window saves the snapshot. The create buttons only hide the window, so they
        // save the snapshot themselves.
        this.Closed += this.Window_Closed;
        this.cbForceArmOver.Click += this.cbForceArmOver_Click;
        this.cbFixedDistanceToSprinkler.Click += this.cbFixedDistanceToSprinkler_Click;
        this.cbConnectToElbow.Click += this.cbConnectToElbow_Click;
        this.rbMaintainExistingHswElevation.Checked += this.sidewallElevationMode_Checked;
        this.rbUseBDimension.Checked += this.sidewallElevationMode_Checked;
        this.rbUseDDimension.Checked += this.sidewallElevationMode_Checked;
        this.cmbFlexHandoff.SelectionChanged += this.cmbFlexHandoff_SelectionChanged;
        this.tabSprinklerType.SelectionChanged += this.tabSprinklerType_SelectionChanged;

        // Each strategy button selects its own strategy. This list must stay in step with
        // getStrategyButtons, getStrategyButton and updateStrategyImages, which list the same 23
        // buttons.
        this.wireStrategyButton(this.btnPendentDrop, ArmoverStrategy.PENDENT_DROP);
        this.wireStrategyButton(this.btnPendentOverDown, ArmoverStrategy.PENDENT_OVER_DOWN);
        this.wireStrategyButton(this.btnPendentUpOverDown, ArmoverStrategy.PENDENT_UP_OVER_DOWN);
        this.wireStrategyButton(this.btnPendentSprinklerToTee, ArmoverStrategy.PENDENT_SPRINKLER_TO_TEE);
        this.wireStrategyButton(this.btnUprightDrop, ArmoverStrategy.UPRIGHT_DROP);
        this.wireStrategyButton(this.btnUprightOverUp, ArmoverStrategy.UPRIGHT_OVER_UP);
        this.wireStrategyButton(this.btnUprightUpOverUp, ArmoverStrategy.UPRIGHT_UP_OVER_UP);
        this.wireStrategyButton(this.btnUprightDownOverUp, ArmoverStrategy.UPRIGHT_DOWN_OVER_UP);
        this.wireStrategyButton(this.btnUprightSprinklerToTee, ArmoverStrategy.UPRIGHT_SPRINKLER_TO_TEE);
        this.wireStrategyButton(this.btnSidewallDirectPipe, ArmoverStrategy.SIDEWALL_DIRECT_PIPE);
        this.wireStrategyButton(this.btnSidewallUpOver, ArmoverStrategy.SIDEWALL_UP_OVER);
        this.wireStrategyButton(this.btnSidewallDownOver, ArmoverStrategy.SIDEWALL_DOWN_OVER);
        this.wireStrategyButton(this.btnSidewallSprinklerToTee, ArmoverStrategy.SIDEWALL_SPRINKLER_TO_TEE);
        this.wireStrategyButton(this.btnPendentFlexDrop, ArmoverStrategy.PENDENT_FLEX_DROP);
        this.wireStrategyButton(this.btnPendentFlexOverDown, ArmoverStrategy.PENDENT_FLEX_OVER_DOWN);
        this.wireStrategyButton(this.btnPendentFlexUpOverDown, ArmoverStrategy.PENDENT_FLEX_UP_OVER_DOWN);
        this.wireStrategyButton(this.btnUprightFlexDrop, ArmoverStrategy.UPRIGHT_FLEX_DROP);
        this.wireStrategyButton(this.btnUprightFlexOverUp, ArmoverStrategy.UPRIGHT_FLEX_OVER_UP);
        this.wireStrategyButton(this.btnUprightFlexUpOverUp, ArmoverStrategy.UPRIGHT_FLEX_UP_OVER_UP);
        this.wireStrategyButton(this.btnUprightFlexDownOverUp, ArmoverStrategy.UPRIGHT_FLEX_DOWN_OVER_UP);
        this.wireStrategyButton(this.btnSidewallFlexDirectPipe, ArmoverStrategy.SIDEWALL_FLEX_DIRECT_PIPE);
        this.wireStrategyButton(this.btnSidewallFlexUpOver, ArmoverStrategy.SIDEWALL_FLEX_UP_OVER);
        this.wireStrategyButton(this.btnSidewallFlexDownOver, ArmoverStrategy.SIDEWALL_FLEX_DOWN_OVER);
        // localize, called below, overwrites these values together with their ranges, so these
        // values last only until that call.
        this.numFixedDistanceElevation.Value = 9;
        this.numFixedDistance.Value = 1;
        this.numMaxAutoDistance.Value = 5;
        this.numFlexSegment1.Value = 1;
        this.numFlexSegment2.Value = 1;
        this.numFlexSegment3.Value = 1;
        // localize also calls updateStrategyImages, so every button has an image before a strategy
        // is selected.
        this.localize();
        // Applies the previous window's choices, or selects PENDENT_DROP on first use. Either way
        // selectStrategy runs and sets the buttons, the tab and the row availability.
        this.restoreLastOptions();
    }

    /// <summary>
    /// Lists every FlexPipeType element type in the current document for the flex type combo and
    /// preselects the first one. With no Revit info or no document, the combo gets no items. With
    /// an empty list nothing is selected; createArmoverOptions then sends InvalidElementId, which
    /// validateOptions rejects for flex strategies.
    /// </summary>
    private void loadFlexPipeTypes() 
    {
        if (RevitUT.revitInfo == null || RevitUT.revitInfo.doc == null)
            return;

        List<FlexPipeType> flexPipeTypes = new Autodesk.Revit.DB.FilteredElementCollector(RevitUT.revitInfo.doc)
            .WhereElementIsElementType()
            .OfClass(typeof(FlexPipeType))
            .Cast<FlexPipeType>()
            .ToList();

        this.cmbFlexPipeType.ItemsSource = flexPipeTypes;
        if (flexPipeTypes.Count > 0)
            this.cmbFlexPipeType.SelectedIndex = 0;
    }

    /// <summary>
    /// Runs on every close, so choices the user made without pressing Create still update the
    /// shared snapshot.
    /// </summary>
    private void Window_Closed(object sender, EventArgs e)
    {
        this.saveCurrentOptions();
    }

    /// <summary>
    /// Copies the controls into the static lastOptions using the numbers the controls show, before
    /// any MmToFeet or MmToInch conversion. A combo with no selection falls back to 1.0 for the
    /// pipe size and 2.0/24.0 for the flex size. The flex type is stored by name so it can be found
    /// again in the list the next window loads; a null name means no type was selected.
    /// </summary>
    private void saveCurrentOptions()
    {
        double pipeSize = 1.0;
        if (this.cmbPipeSize.SelectedValue != null)
            pipeSize = Convert.ToDouble(this.cmbPipeSize.SelectedValue);

        double flexPipeSize = 2.0 / 24.0;
        if (this.cmbFlexPipeSize.SelectedValue != null)
            flexPipeSize = Convert.ToDouble(this.cmbFlexPipeSize.SelectedValue);

        FlexPipeType selectedFlexType = this.cmbFlexPipeType.SelectedItem as FlexPipeType;

        // Values are taken as they are, whether or not their row is visible. Checkboxes that
        // updateOptionAvailability unchecked while hidden are therefore stored unchecked.
        lastOptions = new ArmoverWindowOptions()
        {
            Strategy = this.selectedStrategy,
            SidewallElevationMode = this.getSelectedSidewallElevationMode(),
            PipeSize = pipeSize,
            Distance = this.numDistance.Value,
            FixedDistance = this.numFixedDistance.Value,
            FixedDistanceElevation = this.numFixedDistanceElevation.Value,
            TeeMargin = this.numTeeMargin.Value,
            TeeAdjustment = this.numTeeAdj.Value,
            FixedDistanceToSprinkler = this.cbFixedDistanceToSprinkler.IsChecked == true,
            ForceArmOver = this.cbForceArmOver.IsChecked == true,
            AngleSprinkler = this.cbAngleSprinkler.IsChecked == true,
            ConnectToElbow = this.cbConnectToElbow.IsChecked == true,
            ElbowAfterAdjustment = this.cbElbowAfterAdj.IsChecked == true,
            MaxAutoDistance = this.numMaxAutoDistance.Value,
            FlexPipeTypeName = selectedFlexType == null ? null : selectedFlexType.Name,
            FlexPipeSize = flexPipeSize,
            FlexHandoffType = this.cmbFlexHandoff.SelectedValue == null ? ArmoverFlexHandoffType.UNION : (ArmoverFlexHandoffType)this.cmbFlexHandoff.SelectedValue,
            FlexSprinklerConnectionType = this.cmbFlexSprinklerConnection.SelectedValue == null ? ArmoverFlexSprinklerConnectionType.COUPLING_OR_REDUCER : (ArmoverFlexSprinklerConnectionType)this.cmbFlexSprinklerConnection.SelectedValue,
            FlexSegment1 = this.numFlexSegment1.Value,
            FlexSegment2 = this.numFlexSegment2.Value,
            FlexSegment3 = this.numFlexSegment3.Value
        };
    }

    /// <summary>
    /// Applies lastOptions to the controls. The strategy is set first because later assignments,
    /// such as the sidewall radio buttons, raise Checked handlers that recompute availability from
    /// selectedStrategy.
    /// </summary>
    private void restoreLastOptions()
    {
        if (lastOptions == null)
        {
            this.selectStrategy(ArmoverStrategy.PENDENT_DROP);
            return;
        }

        this.selectStrategy(lastOptions.Strategy);
        // Setting a radio button's IsChecked raises its Checked event, so
        // sidewallElevationMode_Checked and a full availability pass run during this call.
        this.setSelectedSidewallElevationMode(lastOptions.SidewallElevationMode);
        // SelectedValue is matched against the items' Key. If the stored size is not among them,
        // SelectedValue stays null and the third entry is chosen instead.
        this.cmbPipeSize.SelectedValue = lastOptions.PipeSize;
        if (this.cmbPipeSize.SelectedValue == null)
            this.cmbPipeSize.SelectedIndex = 2;
        this.numDistance.Value = lastOptions.Distance;
        this.numFixedDistance.Value = lastOptions.FixedDistance;
        this.numFixedDistanceElevation.Value = lastOptions.FixedDistanceElevation;
        this.numTeeMargin.Value = lastOptions.TeeMargin;
        this.numTeeAdj.Value = lastOptions.TeeAdjustment;
        // Setting IsChecked in code does not raise Click, so the checkbox click handlers do not
        // run for these assignments. The updateOptionAvailability call at the end applies their
        // effect.
        this.cbFixedDistanceToSprinkler.IsChecked = lastOptions.FixedDistanceToSprinkler;
        this.cbForceArmOver.IsChecked = lastOptions.ForceArmOver;
        this.cbAngleSprinkler.IsChecked = lastOptions.AngleSprinkler;
        this.cbConnectToElbow.IsChecked = lastOptions.ConnectToElbow;
        this.cbElbowAfterAdj.IsChecked = lastOptions.ElbowAfterAdjustment;
        // A stored value of zero or less falls back to the unit default: 1524 in metric, 5
        // otherwise.
        this.numMaxAutoDistance.Value = lastOptions.MaxAutoDistance > 0 ? lastOptions.MaxAutoDistance : convertMetricImperial.isMetric ? 1524 : 5;
        // The flex type is looked up by name among the types loadFlexPipeTypes listed. If none
        // matches, the first type preselected there stays selected.
        if (!string.IsNullOrEmpty(lastOptions.FlexPipeTypeName) && this.cmbFlexPipeType.ItemsSource != null)
        {
            foreach (FlexPipeType flexPipeType in this.cmbFlexPipeType.ItemsSource)
            {
                if (flexPipeType.Name == lastOptions.FlexPipeTypeName)
                {
                    this.cmbFlexPipeType.SelectedItem = flexPipeType;
                    break;
                }
            }
        }
        // Uses the same positive-or-default rule as above. If the flex size is not among the
        // combo's keys, nothing is selected, and both saveCurrentOptions and createArmoverOptions
        // then fall back to 2.0/24.0.
        this.cmbFlexPipeSize.SelectedValue = lastOptions.FlexPipeSize > 0 ? lastOptions.FlexPipeSize : 2.0 / 24.0;
        this.cmbFlexHandoff.SelectedValue = lastOptions.FlexHandoffType;
        this.cmbFlexSprinklerConnection.SelectedValue = lastOptions.FlexSprinklerConnectionType;
        // Each segment length falls back to 250 in metric and 1 otherwise when the stored length
        // is not positive.
        this.numFlexSegment1.Value = lastOptions.FlexSegment1 > 0 ? lastOptions.FlexSegment1 : (convertMetricImperial.isMetric ? 250 : 1);
        this.numFlexSegment2.Value = lastOptions.FlexSegment2 > 0 ? lastOptions.FlexSegment2 : (convertMetricImperial.isMetric ? 250 : 1);
        this.numFlexSegment3.Value = lastOptions.FlexSegment3 > 0 ? lastOptions.FlexSegment3 : (convertMetricImperial.isMetric ? 250 : 1);
        // This call is needed because the checkbox assignments above bypass their Click handlers.
        // It also forces again any values, such as angle sprinkler and connect to elbow, that the
        // restored strategy does not allow.
        this.updateOptionAvailability();
    }

    /// <summary>
    /// The lambda captures the strategy parameter, so each button keeps its own value. Click here
    /// is ActionButton's event, which passes EventArgs.
    /// </summary>
    private void wireStrategyButton(ActionButton button, ArmoverStrategy strategy)
    {
        button.Click += (object sender, EventArgs e) => this.selectStrategy(strategy);
    }

    /// <summary>
    /// Configures every numeric field for the unit system given by convertMetricImperial.isMetric:
    /// units label, range, default value, step and decimal places. Length fields use strFeetMM; the
    /// tee margin and tee adjustment fields use strInch. For example, in metric numDistance runs
    /// from 10 to 1200 in steps of 1 with no decimals and starts at 250; otherwise it runs from 0.5
    /// to 48 in steps of 0.5 with two decimals and starts at 1. Because it resets Value every time,
    /// it must not run after restoreLastOptions.
    /// </summary>
    private void localize()
    {
        this.updateStrategyImages();

        this.numDistance.Units = convertMetricImperial.strFeetMM;
        this.numDistance.MinValue = convertMetricImperial.isMetric ? 10 : 0.5;
        this.numDistance.MaxValue = convertMetricImperial.isMetric ? 1200 : 48;
        this.numDistance.Value = convertMetricImperial.isMetric ? 250 : 1;
        this.numDistance.Increment = convertMetricImperial.isMetric ? 1 : 0.5;
        this.numDistance.DecimalPlaces = convertMetricImperial.isMetric ? 0 : 2;

        this.numFixedDistance.Units = convertMetricImperial.strFeetMM;
        this.numFixedDistance.MinValue = convertMetricImperial.isMetric ? 0 : 0;
        this.numFixedDistance.MaxValue = convertMetricImperial.isMetric ? 1200 : 48;
        this.numFixedDistance.Value = convertMetricImperial.isMetric ? 250 : 1;
        this.numFixedDistance.Increment = convertMetricImperial.isMetric ? 1 : 0.5;
        this.numFixedDistance.DecimalPlaces = convertMetricImperial.isMetric ? 0 : 2;

        this.numFixedDistanceElevation.Units = convertMetricImperial.strFeetMM;
        this.numFixedDistanceElevation.MinValue = convertMetricImperial.isMetric ? 0 : 0;
        this.numFixedDistanceElevation.MaxValue = convertMetricImperial.isMetric ? 5486.4 : 48;
        this.numFixedDistanceElevation.Value = convertMetricImperial.isMetric ? 2743 : 9;
        this.numFixedDistanceElevation.Increment = convertMetricImperial.isMetric ? 1 : 0.5;
        this.numFixedDistanceElevation.DecimalPlaces = convertMetricImperial.isMetric ? 0 : 2;

        this.numMaxAutoDistance.Units = convertMetricImperial.strFeetMM;
        this.numMaxAutoDistance.MinValue = convertMetricImperial.isMetric ? 10 : 0.5;
        // Max auto distance allows a wider range than the other lengths: up to 15240 in metric, or
        // 50 otherwise.
        this.numMaxAutoDistance.MaxValue = convertMetricImperial.isMetric ? 15240 : 50;
        this.numMaxAutoDistance.Value = convertMetricImperial.isMetric ? 1524 : 5;
        this.numMaxAutoDistance.Increment = convertMetricImperial.isMetric ? 1 : 0.5;
        this.numMaxAutoDistance.DecimalPlaces = convertMetricImperial.isMetric ? 0 : 2;

        this.numFlexSegment1.Units = convertMetricImperial.strFeetMM;
        this.numFlexSegment1.MinValue = convertMetricImperial.isMetric ? 10 : 0.5;
        this.numFlexSegment1.MaxValue = convertMetricImperial.isMetric ? 1200 : 48;
        this.numFlexSegment1.Value = convertMetricImperial.isMetric ? 250 : 1;
        this.numFlexSegment1.Increment = convertMetricImperial.isMetric ? 1 : 0.5;
        this.numFlexSegment1.DecimalPlaces = convertMetricImperial.isMetric ? 0 : 2;

        this.numFlexSegment2.Units = convertMetricImperial.strFeetMM;
        this.numFlexSegment2.MinValue = convertMetricImperial.isMetric ? 10 : 0.5;
        this.numFlexSegment2.MaxValue = convertMetricImperial.isMetric ? 1200 : 48;
        this.numFlexSegment2.Value = convertMetricImperial.isMetric ? 250 : 1;
        this.numFlexSegment2.Increment = convertMetricImperial.isMetric ? 1 : 0.5;
        this.numFlexSegment2.DecimalPlaces = convertMetricImperial.isMetric ? 0 : 2;

        this.numFlexSegment3.Units = convertMetricImperial.strFeetMM;
        this.numFlexSegment3.MinValue = convertMetricImperial.isMetric ? 10 : 0.5;
        this.numFlexSegment3.MaxValue = convertMetricImperial.isMetric ? 1200 : 48;
        this.numFlexSegment3.Value = convertMetricImperial.isMetric ? 250 : 1;
        this.numFlexSegment3.Increment = convertMetricImperial.isMetric ? 1 : 0.5;
        this.numFlexSegment3.DecimalPlaces = convertMetricImperial.isMetric ? 0 : 2;

        this.numTeeAdj.Units = convertMetricImperial.strInch;
        this.numTeeAdj.MinValue = convertMetricImperial.isMetric ? 25 : 1;
        this.numTeeAdj.MaxValue = convertMetricImperial.isMetric ? 1200 : 48;
        this.numTeeAdj.Value = convertMetricImperial.isMetric ? 25 : 1;
        this.numTeeAdj.Increment = convertMetricImperial.isMetric ? 1 : 0.5;
        this.numTeeAdj.DecimalPlaces = convertMetricImperial.isMetric ? 0 : 2;

        this.numTeeMargin.Units = convertMetricImperial.strInch;
        this.numTeeMargin.MinValue = convertMetricImperial.isMetric ? 25 : 1;
        this.numTeeMargin.MaxValue = convertMetricImperial.isMetric ? 1200 : 48;
        this.numTeeMargin.Value = convertMetricImperial.isMetric ? 25 : 1;
        this.numTeeMargin.Increment = convertMetricImperial.isMetric ? 1 : 0.5;
        this.numTeeMargin.DecimalPlaces = convertMetricImperial.isMetric ? 0 : 2;
    }

    /// <summary>
    /// Value used to fill the elevation field when force armover or D_DIMENSION is turned on while
    /// the field reads 0. It matches the default localize gives numFixedDistanceElevation.
    /// </summary>
    private double getDefaultArmoverElevationValue()
    {
        return convertMetricImperial.isMetric ? 2743 : 9;
    }

    /// <summary>
    /// SelectionChanged is a bubbling routed event, so selection changes in combo boxes inside the
    /// tabs also arrive here; the Source check keeps only the tab control's own changes. Tabs 0 to
    /// 5 are pendent, upright, sidewall, pendent flex, upright flex and sidewall flex. If the
    /// current strategy already belongs to the new tab's family, nothing changes. For the same
    /// reason, the index change made by updateTabForStrategy does not loop back into
    /// selectStrategy.
    /// </summary>
    private void tabSprinklerType_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!ReferenceEquals(e.Source, this.tabSprinklerType))
            return;

        if (this.tabSprinklerType.SelectedIndex == 0 && !this.isPendentStrategy(this.selectedStrategy))
            this.selectStrategy(ArmoverStrategy.PENDENT_DROP);
        else if (this.tabSprinklerType.SelectedIndex == 1 && !this.isUprightStrategy(this.selectedStrategy))
            this.selectStrategy(ArmoverStrategy.UPRIGHT_DROP);
        else if (this.tabSprinklerType.SelectedIndex == 2 && !this.isSidewallStrategy(this.selectedStrategy))
            this.selectStrategy(ArmoverStrategy.SIDEWALL_DIRECT_PIPE);
        else if (this.tabSprinklerType.SelectedIndex == 3 && !this.isPendentFlexStrategy(this.selectedStrategy))
            this.selectStrategy(ArmoverStrategy.PENDENT_FLEX_DROP);
        else if (this.tabSprinklerType.SelectedIndex == 4 && !this.isUprightFlexStrategy(this.selectedStrategy))
            this.selectStrategy(ArmoverStrategy.UPRIGHT_FLEX_DROP);
        else if (this.tabSprinklerType.SelectedIndex == 5 && !this.isSidewallFlexStrategy(this.selectedStrategy))
            this.selectStrategy(ArmoverStrategy.SIDEWALL_FLEX_DIRECT_PIPE);
    }

    /// <summary>
    /// The single entry point for changing the strategy. The field is set first because every
    /// helper called next reads it. All buttons are cleared before the chosen one is marked, so
    /// exactly one shows as selected; the tab, the row availability and the images are then
    /// updated.
    /// </summary>
    private void selectStrategy(ArmoverStrategy strategy)
    {
        this.selectedStrategy = strategy;
        foreach (ActionButton button in this.getStrategyButtons())
        {
            button.Selected = false;
        }
        this.getStrategyButton(strategy).Selected = true;
        this.updateTabForStrategy(strategy);
        this.updateOptionAvailability();
        this.updateStrategyImages();
    }

    /// <summary>
    /// Returns all 23 strategy buttons in family order, used to clear the selection mark. A button
    /// wired elsewhere but missing here would keep its mark after another strategy is picked.
    /// </summary>
    private ActionButton[] getStrategyButtons()
    {
        return new[]
        {
            this.btnPendentDrop,
            this.btnPendentOverDown,
            this.btnPendentUpOverDown,
            this.btnPendentSprinklerToTee,
            this.btnUprightDrop,
            this.btnUprightOverUp,
            this.btnUprightUpOverUp,
            this.btnUprightDownOverUp,
            this.btnUprightSprinklerToTee,
            this.btnSidewallDirectPipe,
            this.btnSidewallUpOver,
            this.btnSidewallDownOver,
            this.btnSidewallSprinklerToTee,
            this.btnPendentFlexDrop,
            this.btnPendentFlexOverDown,
            this.btnPendentFlexUpOverDown,
            this.btnUprightFlexDrop,
            this.btnUprightFlexOverUp,
            this.btnUprightFlexUpOverUp,
            this.btnUprightFlexDownOverUp,
            this.btnSidewallFlexDirectPipe,
            this.btnSidewallFlexUpOver,
            this.btnSidewallFlexDownOver
        };
    }

    /// <summary>
    /// Maps a strategy to its button. PENDENT_DROP has no explicit test; like any value not listed,
    /// it falls through to btnPendentDrop.
    /// </summary>
    private ActionButton getStrategyButton(ArmoverStrategy strategy)
    {
        if (strategy == ArmoverStrategy.PENDENT_OVER_DOWN) return this.btnPendentOverDown;
        if (strategy == ArmoverStrategy.PENDENT_UP_OVER_DOWN) return this.btnPendentUpOverDown;
        if (strategy == ArmoverStrategy.PENDENT_SPRINKLER_TO_TEE) return this.btnPendentSprinklerToTee;
        if (strategy == ArmoverStrategy.UPRIGHT_DROP) return this.btnUprightDrop;
        if (strategy == ArmoverStrategy.UPRIGHT_OVER_UP) return this.btnUprightOverUp;
        if (strategy == ArmoverStrategy.UPRIGHT_UP_OVER_UP) return this.btnUprightUpOverUp;
        if (strategy == ArmoverStrategy.UPRIGHT_DOWN_OVER_UP) return this.btnUprightDownOverUp;
        if (strategy == ArmoverStrategy.UPRIGHT_SPRINKLER_TO_TEE) return this.btnUprightSprinklerToTee;
        if (strategy == ArmoverStrategy.SIDEWALL_DIRECT_PIPE) return this.btnSidewallDirectPipe;
        if (strategy == ArmoverStrategy.SIDEWALL_UP_OVER) return this.btnSidewallUpOver;
        if (strategy == ArmoverStrategy.SIDEWALL_DOWN_OVER) return this.btnSidewallDownOver;
        if (strategy == ArmoverStrategy.SIDEWALL_SPRINKLER_TO_TEE) return this.btnSidewallSprinklerToTee;
        if (strategy == ArmoverStrategy.PENDENT_FLEX_DROP) return this.btnPendentFlexDrop;
        if (strategy == ArmoverStrategy.PENDENT_FLEX_OVER_DOWN) return this.btnPendentFlexOverDown;
        if (strategy == ArmoverStrategy.PENDENT_FLEX_UP_OVER_DOWN) return this.btnPendentFlexUpOverDown;
        if (strategy == ArmoverStrategy.UPRIGHT_FLEX_DROP) return this.btnUprightFlexDrop;
        if (strategy == ArmoverStrategy.UPRIGHT_FLEX_OVER_UP) return this.btnUprightFlexOverUp;
        if (strategy == ArmoverStrategy.UPRIGHT_FLEX_UP_OVER_UP) return this.btnUprightFlexUpOverUp;
        if (strategy == ArmoverStrategy.UPRIGHT_FLEX_DOWN_OVER_UP) return this.btnUprightFlexDownOverUp;
        if (strategy == ArmoverStrategy.SIDEWALL_FLEX_DIRECT_PIPE) return this.btnSidewallFlexDirectPipe;
        if (strategy == ArmoverStrategy.SIDEWALL_FLEX_UP_OVER) return this.btnSidewallFlexUpOver;
        if (strategy == ArmoverStrategy.SIDEWALL_FLEX_DOWN_OVER) return this.btnSidewallFlexDownOver;
        return this.btnPendentDrop;
    }

    /// <summary>
    /// Keeps the visible tab on the strategy's family. The final else covers the sidewall flex
    /// strategies and any value that none of the tests match.
    /// </summary>
    private void updateTabForStrategy(ArmoverStrategy strategy)
    {
        if (this.isPendentStrategy(strategy))
            this.tabSprinklerType.SelectedIndex = 0;
        else if (this.isUprightStrategy(strategy))
            this.tabSprinklerType.SelectedIndex = 1;
        else if (this.isSidewallStrategy(strategy))
            this.tabSprinklerType.SelectedIndex = 2;
        else if (this.isPendentFlexStrategy(strategy))
            this.tabSprinklerType.SelectedIndex = 3;
        else if (this.isUprightFlexStrategy(strategy))
            this.tabSprinklerType.SelectedIndex = 4;
        else
            this.tabSprinklerType.SelectedIndex = 5;
    }

    /// <summary>
    /// The four hard-pipe pendent strategies, sprinkler-to-tee included. The flex pendent
    /// strategies are in isPendentFlexStrategy.
    /// </summary>
    private bool isPendentStrategy(ArmoverStrategy strategy)
    {
        return strategy == ArmoverStrategy.PENDENT_DROP
            || strategy == ArmoverStrategy.PENDENT_OVER_DOWN
            || strategy == ArmoverStrategy.PENDENT_UP_OVER_DOWN
            || strategy == ArmoverStrategy.PENDENT_SPRINKLER_TO_TEE;
    }

    private bool isPendentFlexStrategy(ArmoverStrategy strategy)
    {
        return strategy == ArmoverStrategy.PENDENT_FLEX_DROP
            || strategy == ArmoverStrategy.PENDENT_FLEX_OVER_DOWN
            || strategy == ArmoverStrategy.PENDENT_FLEX_UP_OVER_DOWN;
    }

    /// <summary>
    /// The five upright hard-pipe strategies, sprinkler-to-tee included.
    /// </summary>
    private bool isUprightStrategy(ArmoverStrategy strategy)
    {
        return strategy == ArmoverStrategy.UPRIGHT_DROP
            || strategy == ArmoverStrategy.UPRIGHT_OVER_UP
            || strategy == ArmoverStrategy.UPRIGHT_UP_OVER_UP
            || strategy == ArmoverStrategy.UPRIGHT_DOWN_OVER_UP
            || strategy == ArmoverStrategy.UPRIGHT_SPRINKLER_TO_TEE;
    }

    private bool isUprightFlexStrategy(ArmoverStrategy strategy)
    {
        return strategy == ArmoverStrategy.UPRIGHT_FLEX_DROP
            || strategy == ArmoverStrategy.UPRIGHT_FLEX_OVER_UP
            || strategy == ArmoverStrategy.UPRIGHT_FLEX_UP_OVER_UP
            || strategy == ArmoverStrategy.UPRIGHT_FLEX_DOWN_OVER_UP;
    }

    /// <summary>
    /// The four sidewall hard-pipe strategies. setArmoverOptionAvailability and
    /// createArmoverOptions test only this set, not the sidewall flex set.
    /// </summary>
    private bool isSidewallStrategy(ArmoverStrategy strategy)
    {
        return strategy == ArmoverStrategy.SIDEWALL_DIRECT_PIPE
            || strategy == ArmoverStrategy.SIDEWALL_UP_OVER
            || strategy == ArmoverStrategy.SIDEWALL_DOWN_OVER
            || strategy == ArmoverStrategy.SIDEWALL_SPRINKLER_TO_TEE;
    }

    private bool isSidewallFlexStrategy(ArmoverStrategy strategy)
    {
        return strategy == ArmoverStrategy.SIDEWALL_FLEX_DIRECT_PIPE
            || strategy == ArmoverStrategy.SIDEWALL_FLEX_UP_OVER
            || strategy == ArmoverStrategy.SIDEWALL_FLEX_DOWN_OVER;
    }

    /// <summary>
    /// True for any of the ten flex strategies, judged from selectedStrategy.
    /// </summary>
    private bool isFlexStrategy()
    {
        return this.isPendentFlexStrategy(this.selectedStrategy)
            || this.isUprightFlexStrategy(this.selectedStrategy)
            || this.isSidewallFlexStrategy(this.selectedStrategy);
    }

    /// <summary>
    /// The three sprinkler-to-tee strategies, one per hard-pipe family. They hide the pipe size,
    /// fixed distance, armover option and tee rows.
    /// </summary>
    private bool isSprinklerToTeeStrategy()
    {
        return this.selectedStrategy == ArmoverStrategy.PENDENT_SPRINKLER_TO_TEE
            || this.selectedStrategy == ArmoverStrategy.UPRIGHT_SPRINKLER_TO_TEE
            || this.selectedStrategy == ArmoverStrategy.SIDEWALL_SPRINKLER_TO_TEE;
    }

    /// <summary>
    /// Decides whether the armover rise row applies, meaning the fixed rise or drop field, force
    /// armover, or the sidewall elevation mode. It is true for exactly five hard-pipe strategies:
    /// PENDENT_UP_OVER_DOWN, UPRIGHT_UP_OVER_UP, UPRIGHT_DOWN_OVER_UP, SIDEWALL_UP_OVER and
    /// SIDEWALL_DOWN_OVER. These are also the only strategies whose drawings carry B and D labels.
    /// PENDENT_OVER_DOWN and UPRIGHT_OVER_UP return false.
    /// </summary>
    private bool usesArmoverRise()
    {
        if (this.isFlexStrategy()) return false;
        if (this.selectedStrategy == ArmoverStrategy.PENDENT_UP_OVER_DOWN
            || this.selectedStrategy == ArmoverStrategy.UPRIGHT_UP_OVER_UP
            || this.selectedStrategy == ArmoverStrategy.UPRIGHT_DOWN_OVER_UP)
            return true;

        if (this.selectedStrategy == ArmoverStrategy.SIDEWALL_UP_OVER
            || this.selectedStrategy == ArmoverStrategy.SIDEWALL_DOWN_OVER)
            return true;

        return false;
    }

    /// <summary>
    /// The fixed distance to sprinkler row applies to every hard-pipe strategy except
    /// sprinkler-to-tee.
    /// </summary>
    private bool usesFixedDistance()
    {
        if (this.isSprinklerToTeeStrategy() || this.isFlexStrategy()) return false;

        return true;
    }

    /// <summary>
    /// Returns how many flex segment rows to show: 0 outside flex, 1 for the drop and direct
    /// variants, 2 for the over variants, and 3 for the rest. For example,
    /// PENDENT_FLEX_UP_OVER_DOWN matches neither list and returns 3, as do UPRIGHT_FLEX_UP_OVER_UP
    /// and UPRIGHT_FLEX_DOWN_OVER_UP.
    /// </summary>
    private int getFlexSegmentCount()
    {
        if (!this.isFlexStrategy()) return 0;
        if (this.selectedStrategy == ArmoverStrategy.PENDENT_FLEX_DROP
            || this.selectedStrategy == ArmoverStrategy.UPRIGHT_FLEX_DROP
            || this.selectedStrategy == ArmoverStrategy.SIDEWALL_FLEX_DIRECT_PIPE)
            return 1;
        if (this.selectedStrategy == ArmoverStrategy.PENDENT_FLEX_OVER_DOWN
            || this.selectedStrategy == ArmoverStrategy.UPRIGHT_FLEX_OVER_UP
            || this.selectedStrategy == ArmoverStrategy.SIDEWALL_FLEX_UP_OVER
            || this.selectedStrategy == ArmoverStrategy.SIDEWALL_FLEX_DOWN_OVER)
            return 2;
        return 3;
    }

    /// <summary>
    /// Shows or hides the flex rows. The handoff combo is enabled only when the strategy allows an
    /// elbow. The segment rows follow getFlexSegmentCount; for example, a count of 2 shows segments
    /// 1 and 2 and collapses segment 3.
    /// </summary>
    private void setFlexOptionAvailability(bool enabled)
    {
        bool elbowAllowed = this.flexStrategyCanUseElbow();

        this.spFlexPipeType.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
        this.spFlexPipeSize.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
        this.spFlexHandoff.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
        this.spFlexSprinklerConnection.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
        this.lblFlexPipeType.IsEnabled = enabled;
        this.cmbFlexPipeType.IsEnabled = enabled;
        this.lblFlexPipeSize.IsEnabled = enabled;
        this.cmbFlexPipeSize.IsEnabled = enabled;
        this.lblFlexHandoff.IsEnabled = enabled;
        this.cmbFlexHandoff.IsEnabled = enabled && elbowAllowed;
        // Forcing UNION keeps a hidden ELBOW choice from reaching createArmoverOptions or the
        // elbow images. The change raises cmbFlexHandoff_SelectionChanged, which redraws the
        // images.
        if (enabled && !elbowAllowed)
            this.cmbFlexHandoff.SelectedValue = ArmoverFlexHandoffType.UNION;
        this.lblFlexSprinklerConnection.IsEnabled = enabled;
        this.cmbFlexSprinklerConnection.IsEnabled = enabled;

        int segmentCount = this.getFlexSegmentCount();
        this.spFlexSegment1.Visibility = enabled && segmentCount >= 1 ? Visibility.Visible : Visibility.Collapsed;
        this.spFlexSegment2.Visibility = enabled && segmentCount >= 2 ? Visibility.Visible : Visibility.Collapsed;
        this.spFlexSegment3.Visibility = enabled && segmentCount >= 3 ? Visibility.Visible : Visibility.Collapsed;
        this.lblFlexSegment1.IsEnabled = enabled && segmentCount >= 1;
        this.numFlexSegment1.IsEnabled = enabled && segmentCount >= 1;
        this.lblFlexSegment2.IsEnabled = enabled && segmentCount >= 2;
        this.numFlexSegment2.IsEnabled = enabled && segmentCount >= 2;
        this.lblFlexSegment3.IsEnabled = enabled && segmentCount >= 3;
        this.numFlexSegment3.IsEnabled = enabled && segmentCount >= 3;
        // Updates the first segment label, whose text depends on whether the strategy is
        // SIDEWALL_FLEX_DIRECT_PIPE.
        if (enabled)
            this.RefreshTranslations(""); 
    }

    /// <summary>
    /// Every flex strategy may hand off through an elbow except the three single-segment ones:
    /// PENDENT_FLEX_DROP, UPRIGHT_FLEX_DROP and SIDEWALL_FLEX_DIRECT_PIPE.
    /// </summary>
    private bool flexStrategyCanUseElbow()
    {
        return this.selectedStrategy == ArmoverStrategy.PENDENT_FLEX_OVER_DOWN
            || this.selectedStrategy == ArmoverStrategy.PENDENT_FLEX_UP_OVER_DOWN
            || this.selectedStrategy == ArmoverStrategy.UPRIGHT_FLEX_OVER_UP
            || this.selectedStrategy == ArmoverStrategy.UPRIGHT_FLEX_UP_OVER_UP
            || this.selectedStrategy == ArmoverStrategy.UPRIGHT_FLEX_DOWN_OVER_UP
            || this.selectedStrategy == ArmoverStrategy.SIDEWALL_FLEX_UP_OVER
            || this.selectedStrategy == ArmoverStrategy.SIDEWALL_FLEX_DOWN_OVER;
    }

    /// <summary>
    /// Among the sidewall hard-pipe strategies, only up-over and down-over allow connect to elbow.
    /// </summary>
    private bool sidewallCanConnectToElbow()
    {
        return this.selectedStrategy == ArmoverStrategy.SIDEWALL_UP_OVER
            || this.selectedStrategy == ArmoverStrategy.SIDEWALL_DOWN_OVER;
    }

    /// <summary>
    /// For these same two strategies, the elevation comes from the radio-button mode instead of the
    /// force armover checkbox.
    /// </summary>
    private bool usesSidewallElevationMode()
    {
        return this.selectedStrategy == ArmoverStrategy.SIDEWALL_UP_OVER
            || this.selectedStrategy == ArmoverStrategy.SIDEWALL_DOWN_OVER;
    }

    /// <summary>
    /// B_DIMENSION wins if both B and D read checked. With no button checked, the mode is
    /// MAINTAIN_EXISTING.
    /// </summary>
    private ArmoverSidewallElevationMode getSelectedSidewallElevationMode()
    {
        if (this.rbUseBDimension.IsChecked == true)
            return ArmoverSidewallElevationMode.B_DIMENSION;
        if (this.rbUseDDimension.IsChecked == true)
            return ArmoverSidewallElevationMode.D_DIMENSION;

        return ArmoverSidewallElevationMode.MAINTAIN_EXISTING;
    }

    /// <summary>
    /// Each assignment that turns a radio button on raises its Checked event, which runs a full
    /// updateOptionAvailability.
    /// </summary>
    private void setSelectedSidewallElevationMode(ArmoverSidewallElevationMode mode)
    {
        this.rbMaintainExistingHswElevation.IsChecked = mode == ArmoverSidewallElevationMode.MAINTAIN_EXISTING;
        this.rbUseBDimension.IsChecked = mode == ArmoverSidewallElevationMode.B_DIMENSION;
        this.rbUseDDimension.IsChecked = mode == ArmoverSidewallElevationMode.D_DIMENSION;
    }

    /// <summary>
    /// The strategies whose images have an elbow variant: every over, up-over and down-over
    /// strategy, hard pipe or flex, 14 in all. Drops, direct pipes and sprinkler-to-tee never show
    /// an elbow image.
    /// </summary>
    private bool strategyCanConnectToElbow(ArmoverStrategy strategy)
    {
        return strategy == ArmoverStrategy.PENDENT_OVER_DOWN
            || strategy == ArmoverStrategy.PENDENT_UP_OVER_DOWN
            || strategy == ArmoverStrategy.UPRIGHT_OVER_UP
            || strategy == ArmoverStrategy.UPRIGHT_UP_OVER_UP
            || strategy == ArmoverStrategy.UPRIGHT_DOWN_OVER_UP
            || strategy == ArmoverStrategy.SIDEWALL_UP_OVER
            || strategy == ArmoverStrategy.SIDEWALL_DOWN_OVER
            || strategy == ArmoverStrategy.PENDENT_FLEX_OVER_DOWN
            || strategy == ArmoverStrategy.PENDENT_FLEX_UP_OVER_DOWN
            || strategy == ArmoverStrategy.UPRIGHT_FLEX_OVER_UP
            || strategy == ArmoverStrategy.UPRIGHT_FLEX_UP_OVER_UP
            || strategy == ArmoverStrategy.UPRIGHT_FLEX_DOWN_OVER_UP
            || strategy == ArmoverStrategy.SIDEWALL_FLEX_UP_OVER
            || strategy == ArmoverStrategy.SIDEWALL_FLEX_DOWN_OVER;
    }

    /// <summary>
    /// Collapses the row and disables its controls together; every row helper below follows this
    /// pattern.
    /// </summary>
    private void setPipeSizeRow(bool enabled)
    {
        this.spPipeSize.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
        this.lblPipeSize.IsEnabled = enabled;
        this.cmbPipeSize.IsEnabled = enabled;
    }

    /// <summary>
    /// Unchecks the fixed distance checkbox when the row is disabled, so lastOptions never stores a
    /// hidden checked state. createArmoverOptions also tests IsEnabled. The distance field appears
    /// only when the row is enabled and the box is checked.
    /// </summary>
    private void setFixedDistanceRow(bool enabled)
    {
        this.spFixedDistanceToSprinkler.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
        this.lblFixedDistanceToSprinkler.IsEnabled = enabled;
        this.cbFixedDistanceToSprinkler.IsEnabled = enabled;
        if (!enabled)
            this.cbFixedDistanceToSprinkler.IsChecked = false;

        bool showDistance = enabled && this.cbFixedDistanceToSprinkler.IsChecked == true;
        this.spDistance.Visibility = showDistance ? Visibility.Visible : Visibility.Collapsed;
        this.lblDistance.IsEnabled = showDistance;
        this.numDistance.IsEnabled = showDistance;
    }

    /// <summary>
    /// Tee margin, tee adjustment and elbow-after-adjustment share one switch. createArmoverOptions
    /// sends elbow_back only while its checkbox is enabled.
    /// </summary>
    private void setTeeMarginRow(bool enabled)
    {
        this.spTeeMargin.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
        this.spTeeAdjustment.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
        this.spElbowAfterAdjustment.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
        this.lblTeeMargin.IsEnabled = enabled;
        this.numTeeMargin.IsEnabled = enabled;
        this.lblTeeAdj.IsEnabled = enabled;
        this.numTeeAdj.IsEnabled = enabled;
        this.lblElbowAfterAdj.IsEnabled = enabled;
        this.cbElbowAfterAdj.IsEnabled = enabled;
    }

    /// <summary>
    /// Handles the angle sprinkler and connect-to-elbow options. For sidewall hard-pipe strategies,
    /// angle sprinkler is hidden and forced checked, matching createArmoverOptions, which sends
    /// angle_spk true for them. Connect to elbow is enabled for non-sidewall strategies and for
    /// sidewall up-over and down-over, and it is unchecked whenever it is disabled.
    /// </summary>
    private void setArmoverOptionAvailability(bool enabled)
    {
        bool sidewallStrategy = this.isSidewallStrategy(this.selectedStrategy);
        this.spAngleSprinkler.Visibility = enabled && !sidewallStrategy ? Visibility.Visible : Visibility.Collapsed;
        this.spConnectToElbow.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
        // The label and checkbox stay Visible; spAngleSprinkler alone decides whether they are
        // seen.
        this.lblAngleSprinkler.Visibility = Visibility.Visible;
        this.cbAngleSprinkler.Visibility = Visibility.Visible;
        this.lblAngleSprinkler.IsEnabled = enabled && !sidewallStrategy;
        this.cbAngleSprinkler.IsEnabled = enabled && !sidewallStrategy;
        if (sidewallStrategy)
            this.cbAngleSprinkler.IsChecked = true;
        bool connectEnabled = enabled && (!sidewallStrategy || this.sidewallCanConnectToElbow());
        this.lblConnectToElbow.IsEnabled = connectEnabled;
        this.cbConnectToElbow.IsEnabled = connectEnabled;
        if (!this.cbConnectToElbow.IsEnabled)
            this.cbConnectToElbow.IsChecked = false;
    }

    /// <summary>
    /// Fills the armover rise row. Sidewall up-over and down-over use the radio modes: B_DIMENSION
    /// enables the fixed distance field, D_DIMENSION shows the elevation field, and
    /// MAINTAIN_EXISTING enables neither. Other strategies show force armover, and checking it
    /// shows the elevation field; their fixed distance field stays enabled. For example,
    /// SIDEWALL_DOWN_OVER in D_DIMENSION gives showFixedDistance false and showElevation true.
    /// </summary>
    private void setArmoverRiseRow(bool enabled)
    {
        bool sidewallStrategy = this.usesSidewallElevationMode();
        ArmoverSidewallElevationMode sidewallMode = this.getSelectedSidewallElevationMode();
        bool showFixedDistance = enabled && (!sidewallStrategy || sidewallMode == ArmoverSidewallElevationMode.B_DIMENSION);
        bool showElevation = enabled
            && ((!sidewallStrategy && this.cbForceArmOver.IsChecked == true)
                || (sidewallStrategy && sidewallMode == ArmoverSidewallElevationMode.D_DIMENSION));

        this.spFixedDistance.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
        this.spForceArmOver.Visibility = enabled && !sidewallStrategy ? Visibility.Visible : Visibility.Collapsed;
        this.spSidewallElevationMode.Visibility = enabled && sidewallStrategy ? Visibility.Visible : Visibility.Collapsed;
        this.spElevation.Visibility = showElevation ? Visibility.Visible : Visibility.Collapsed;

        this.lblFixedDistance.IsEnabled = showFixedDistance;
        this.numFixedDistance.IsEnabled = showFixedDistance;
        this.lblForceArmOver.IsEnabled = enabled && !sidewallStrategy;
        this.cbForceArmOver.IsEnabled = enabled && !sidewallStrategy;
        this.lblSidewallElevationMode.IsEnabled = enabled && sidewallStrategy;
        this.rbMaintainExistingHswElevation.IsEnabled = enabled && sidewallStrategy;
        this.rbUseBDimension.IsEnabled = enabled && sidewallStrategy;
        this.rbUseDDimension.IsEnabled = enabled && sidewallStrategy;
        this.lblElevation.IsEnabled = showElevation;
        this.numFixedDistanceElevation.IsEnabled = showElevation;
        // When the row does not apply, force armover is cleared so that lastOptions does not keep
        // it, and both numeric fields are disabled.
        if (!enabled)
        {
            this.cbForceArmOver.IsChecked = false;
            this.numFixedDistance.IsEnabled = false;
            this.numFixedDistanceElevation.IsEnabled = false;
            this.lblElevation.IsEnabled = false;
        }
    }

    /// <summary>
    /// Recomputes every row from selectedStrategy and the current checkbox states; it runs after
    /// strategy changes and option clicks. The row helpers run before the forced checkbox values at
    /// the end, and updateStrategyImages runs last so the images show the final connect-to-elbow
    /// state. For example, PENDENT_OVER_DOWN shows the pipe size, fixed distance to sprinkler,
    /// armover option and tee rows, hides the flex rows, and disables the rise row because
    /// usesArmoverRise is false.
    /// </summary>
    private void updateOptionAvailability()
    {
        bool sprinklerToTee = this.isSprinklerToTeeStrategy();
        bool flexStrategy = this.isFlexStrategy();
        this.setPipeSizeRow(!sprinklerToTee);
        bool sidewallStrategy = this.isSidewallStrategy(this.selectedStrategy) || this.isSidewallFlexStrategy(this.selectedStrategy);
        bool dropStrategy = this.selectedStrategy == ArmoverStrategy.PENDENT_DROP || this.selectedStrategy == ArmoverStrategy.UPRIGHT_DROP;
        // Only UPRIGHT_DOWN_OVER_UP and SIDEWALL_DOWN_OVER label the field as a drop. The text is
        // set directly, not through res.Str.
        this.lblFixedDistance.Text = this.selectedStrategy == ArmoverStrategy.UPRIGHT_DOWN_OVER_UP || this.selectedStrategy == ArmoverStrategy.SIDEWALL_DOWN_OVER
            ? "Fixed Armover Drop"
            : "Fixed Armover Rise";
        this.setFixedDistanceRow(this.usesFixedDistance());
        this.setArmoverRiseRow(this.usesArmoverRise());
        // Armover options apply to hard-pipe strategies other than sprinkler-to-tee and the two
        // drops. A drop strategy is never sidewall, so the sidewall term adds no further
        // strategies here.
        this.setArmoverOptionAvailability(!sprinklerToTee && !flexStrategy && (!dropStrategy || sidewallStrategy));
        this.setTeeMarginRow(!sprinklerToTee && !dropStrategy && !flexStrategy);
        this.setFlexOptionAvailability(flexStrategy);
        // Max auto distance is enabled for every strategy.
        this.lblMaxAutoDistance.IsEnabled = true;
        this.numMaxAutoDistance.IsEnabled = true;
        // Sets the final forced states. Sprinkler-to-tee and flex clear both boxes. The drops
        // check angle sprinkler and clear connect to elbow. All other strategies turn an
        // indeterminate angle box into checked and leave an unchecked one alone.
        if (sprinklerToTee || flexStrategy)
        {
            this.cbAngleSprinkler.IsChecked = false;
            this.cbConnectToElbow.IsChecked = false;
        }
        else if (dropStrategy)
        {
            this.cbAngleSprinkler.IsChecked = true;
            this.cbConnectToElbow.IsChecked = false;
        }
        else if (this.cbAngleSprinkler.IsChecked != false)
        {
            this.cbAngleSprinkler.IsChecked = true;
        }
        this.updateStrategyImages();
    }

    /// <summary>
    /// Fills in the elevation only when it reads 0, so a value the user entered is kept. The
    /// availability pass then shows or hides the elevation field.
    /// </summary>
    private void cbForceArmOver_Click(object sender, EventArgs e)
    {
        if (this.cbForceArmOver.IsChecked == true && this.numFixedDistanceElevation.Value == 0)
            this.numFixedDistanceElevation.Value = this.getDefaultArmoverElevationValue();

        this.updateOptionAvailability();
    }

    /// <summary>
    /// Raised whenever any of the three radio buttons turns on; the elevation is filled in only for
    /// D_DIMENSION.
    /// </summary>
    private void sidewallElevationMode_Checked(object sender, RoutedEventArgs e)
    {
        if (this.rbUseDDimension.IsChecked == true && this.numFixedDistanceElevation.Value == 0)
            this.numFixedDistanceElevation.Value = this.getDefaultArmoverElevationValue();

        this.updateOptionAvailability();
    }

    private void cbFixedDistanceToSprinkler_Click(object sender, EventArgs e)
    {
        this.updateOptionAvailability();
    }

    /// <summary>
    /// Connect to elbow changes only the images, not the availability.
    /// </summary>
    private void cbConnectToElbow_Click(object sender, EventArgs e)
    {
        this.updateStrategyImages();
    }

    /// <summary>
    /// Also runs when setFlexOptionAvailability forces UNION.
    /// </summary>
    private void cmbFlexHandoff_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        this.updateStrategyImages();
    }

    /// <summary>
    /// Hard-pipe buttons follow the connect-to-elbow checkbox, and flex buttons follow whether the
    /// handoff is ELBOW. A null handoff fails the type pattern and counts as no elbow.
    /// </summary>
    private void updateStrategyImages()
    {
        bool connectToElbow = this.cbConnectToElbow.IsChecked == true;
        bool flexElbow = this.cmbFlexHandoff.SelectedValue is ArmoverFlexHandoffType type
            && type == ArmoverFlexHandoffType.ELBOW;
        this.setStrategyImage(this.btnPendentDrop, ArmoverStrategy.PENDENT_DROP, connectToElbow);
        this.setStrategyImage(this.btnPendentOverDown, ArmoverStrategy.PENDENT_OVER_DOWN, connectToElbow);
        this.setStrategyImage(this.btnPendentUpOverDown, ArmoverStrategy.PENDENT_UP_OVER_DOWN, connectToElbow);
        this.setStrategyImage(this.btnPendentSprinklerToTee, ArmoverStrategy.PENDENT_SPRINKLER_TO_TEE, connectToElbow);
        this.setStrategyImage(this.btnUprightDrop, ArmoverStrategy.UPRIGHT_DROP, connectToElbow);
        this.setStrategyImage(this.btnUprightOverUp, ArmoverStrategy.UPRIGHT_OVER_UP, connectToElbow);
        this.setStrategyImage(this.btnUprightUpOverUp, ArmoverStrategy.UPRIGHT_UP_OVER_UP, connectToElbow);
        this.setStrategyImage(this.btnUprightDownOverUp, ArmoverStrategy.UPRIGHT_DOWN_OVER_UP, connectToElbow);
        this.setStrategyImage(this.btnUprightSprinklerToTee, ArmoverStrategy.UPRIGHT_SPRINKLER_TO_TEE, connectToElbow);
        this.setStrategyImage(this.btnSidewallDirectPipe, ArmoverStrategy.SIDEWALL_DIRECT_PIPE, connectToElbow);
        this.setStrategyImage(this.btnSidewallUpOver, ArmoverStrategy.SIDEWALL_UP_OVER, connectToElbow);
        this.setStrategyImage(this.btnSidewallDownOver, ArmoverStrategy.SIDEWALL_DOWN_OVER, connectToElbow);
        this.setStrategyImage(this.btnSidewallSprinklerToTee, ArmoverStrategy.SIDEWALL_SPRINKLER_TO_TEE, connectToElbow);
        this.setStrategyImage(this.btnPendentFlexDrop, ArmoverStrategy.PENDENT_FLEX_DROP, flexElbow);
        this.setStrategyImage(this.btnPendentFlexOverDown, ArmoverStrategy.PENDENT_FLEX_OVER_DOWN, flexElbow);
        this.setStrategyImage(this.btnPendentFlexUpOverDown, ArmoverStrategy.PENDENT_FLEX_UP_OVER_DOWN, flexElbow);
        this.setStrategyImage(this.btnUprightFlexDrop, ArmoverStrategy.UPRIGHT_FLEX_DROP, flexElbow);
        this.setStrategyImage(this.btnUprightFlexOverUp, ArmoverStrategy.UPRIGHT_FLEX_OVER_UP, flexElbow);
        this.setStrategyImage(this.btnUprightFlexUpOverUp, ArmoverStrategy.UPRIGHT_FLEX_UP_OVER_UP, flexElbow);
        this.setStrategyImage(this.btnUprightFlexDownOverUp, ArmoverStrategy.UPRIGHT_FLEX_DOWN_OVER_UP, flexElbow);
        this.setStrategyImage(this.btnSidewallFlexDirectPipe, ArmoverStrategy.SIDEWALL_FLEX_DIRECT_PIPE, flexElbow);
        this.setStrategyImage(this.btnSidewallFlexUpOver, ArmoverStrategy.SIDEWALL_FLEX_UP_OVER, flexElbow);
        this.setStrategyImage(this.btnSidewallFlexDownOver, ArmoverStrategy.SIDEWALL_FLEX_DOWN_OVER, flexElbow);
    }

    private void setStrategyImage(ActionButton button, ArmoverStrategy strategy, bool showElbow)
    {
        // The elbow image is used only when the option is on and the strategy has an elbow
        // variant, so the drops keep their plain image while the checkbox is set.
        button.ImageSource = res.imageSource(this.getStrategyImageResource(strategy, showElbow && this.strategyCanConnectToElbow(strategy)));
    }

    /// <summary>
    /// Maps a strategy and elbow flag to an image resource name for res.imageSource. Strategies
    /// without an elbow variant ignore the flag, and a value that none of the tests match gets
    /// "armover".
    /// </summary>
    private string getStrategyImageResource(ArmoverStrategy strategy, bool connectToElbow)
    {
        if (strategy == ArmoverStrategy.PENDENT_DROP) return "ArmoverPendentDrop";
        if (strategy == ArmoverStrategy.PENDENT_FLEX_DROP) return "PendentFlexDrop";
        if (strategy == ArmoverStrategy.PENDENT_OVER_DOWN) return connectToElbow ? "ArmoverPendentOverDownElbow" : "ArmoverPendentOverDown";
        if (strategy == ArmoverStrategy.PENDENT_FLEX_OVER_DOWN) return connectToElbow ? "PendentOverElbowFlexDrop" : "PendentOverDownFlexDrop";
        if (strategy == ArmoverStrategy.PENDENT_UP_OVER_DOWN) return connectToElbow ? "ArmoverPendentUpOverDownElbow" : "ArmoverPendentUpOverDown";
        if (strategy == ArmoverStrategy.PENDENT_FLEX_UP_OVER_DOWN) return connectToElbow ? "PendentUpOverElbowFlexDrop" : "PendentUpOverDownFlexDrop";
        if (strategy == ArmoverStrategy.PENDENT_SPRINKLER_TO_TEE) return "PendentOutlet";
        if (strategy == ArmoverStrategy.UPRIGHT_DROP) return "ArmoverUprightDrop";
        if (strategy == ArmoverStrategy.UPRIGHT_FLEX_DROP) return "UprightSprigFlexDrop";
        if (strategy == ArmoverStrategy.UPRIGHT_OVER_UP) return connectToElbow ? "ArmoverUprightOverUpElbow" : "ArmoverUprightOverUp";
        if (strategy == ArmoverStrategy.UPRIGHT_FLEX_OVER_UP) return connectToElbow ? "UprightOverElbowFlexDrop" : "UprightOverUpFlexDrop";
        if (strategy == ArmoverStrategy.UPRIGHT_UP_OVER_UP) return connectToElbow ? "ArmoverUprightUpOverUpElbow" : "ArmoverUprightUpOverUp";
        if (strategy == ArmoverStrategy.UPRIGHT_FLEX_UP_OVER_UP) return connectToElbow ? "UprightUpOverElbowFlexDrop" : "UprightUpOverUpFlexDrop";
        if (strategy == ArmoverStrategy.UPRIGHT_DOWN_OVER_UP) return connectToElbow ? "ArmoverUprightDownOverUpElbow" : "ArmoverUprightDownOverUp";
        if (strategy == ArmoverStrategy.UPRIGHT_FLEX_DOWN_OVER_UP) return connectToElbow ? "UprightDownOverElbowFlexDrop" : "UprightDownOverUpFlexDrop";
        if (strategy == ArmoverStrategy.UPRIGHT_SPRINKLER_TO_TEE) return "UprightOutlet";
        if (strategy == ArmoverStrategy.SIDEWALL_DIRECT_PIPE) return "ArmoverSidewallDirect";
        if (strategy == ArmoverStrategy.SIDEWALL_FLEX_DIRECT_PIPE) return "SidewallOverFlexDrop";
        if (strategy == ArmoverStrategy.SIDEWALL_UP_OVER) return connectToElbow ? "ArmoverSidewallUpOverElbow" : "ArmoverSidewallUpOver";
        if (strategy == ArmoverStrategy.SIDEWALL_FLEX_UP_OVER) return connectToElbow ? "SidewallUpElbowFlexDrop" : "SidewallUpOverFlexDrop";
        if (strategy == ArmoverStrategy.SIDEWALL_DOWN_OVER) return connectToElbow ? "ArmoverSidewallDownOverElbow" : "ArmoverSidewallDownOver";
        if (strategy == ArmoverStrategy.SIDEWALL_FLEX_DOWN_OVER) return connectToElbow ? "SidewallDownElbowFlexDrop" : "SidewallDownOverFlexDrop";
        if (strategy == ArmoverStrategy.SIDEWALL_SPRINKLER_TO_TEE) return "SidewallOutlet";
        return "armover";
    }

    /// <summary>
    /// Draws a 160 by 160 schematic of a hard-pipe strategy as a DrawingImage. The transparent
    /// rectangle fixes the drawing's bounds to the full square, so each picture keeps the same
    /// scale and position; the clip cuts off shadows that reach past the square. Sprinkler-to-tee
    /// and flex strategies match no branch and produce the empty square.
    /// </summary>
    private ImageSource createStrategyImage(ArmoverStrategy strategy, bool connectToElbow)
    {
        DrawingGroup drawing = new DrawingGroup();
        drawing.ClipGeometry = new RectangleGeometry(new Rect(0, 0, 160, 160));
        using (DrawingContext dc = drawing.Open())
        {
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, 160, 160));
            if (strategy == ArmoverStrategy.PENDENT_DROP)
                this.drawPendentDrop(dc);
            else if (strategy == ArmoverStrategy.PENDENT_OVER_DOWN)
                this.drawPendentOverDown(dc, connectToElbow);
            else if (strategy == ArmoverStrategy.PENDENT_UP_OVER_DOWN)
                this.drawPendentUpOverDown(dc, connectToElbow);
            else if (strategy == ArmoverStrategy.UPRIGHT_DROP)
                this.drawUprightDrop(dc);
            else if (strategy == ArmoverStrategy.UPRIGHT_OVER_UP)
                this.drawUprightOverUp(dc, connectToElbow);
            else if (strategy == ArmoverStrategy.UPRIGHT_UP_OVER_UP)
                this.drawUprightUpOverUp(dc, connectToElbow);
            else if (strategy == ArmoverStrategy.UPRIGHT_DOWN_OVER_UP)
                this.drawUprightDownOverUp(dc, connectToElbow);
            else if (strategy == ArmoverStrategy.SIDEWALL_DIRECT_PIPE)
                this.drawSidewallDirect(dc);
            else if (strategy == ArmoverStrategy.SIDEWALL_UP_OVER)
                this.drawSidewallUpOver(dc, connectToElbow);
            else if (strategy == ArmoverStrategy.SIDEWALL_DOWN_OVER)
                this.drawSidewallDownOver(dc, connectToElbow);
        }

        DrawingImage image = new DrawingImage(drawing);
        // Freezing makes the image read-only and lets it be used from other threads.
        image.Freeze();
        return image;
    }

    /// <summary>
    /// The drawing methods share a 160 by 160 space in which y grows downward. The main pipe slopes
    /// down to the right and the tee is placed on it: at x 90, the line from (12,58) to (150,86) is
    /// at about y 73.8, close to the branch point (90,72). Order matters because later strokes
    /// cover earlier ones: main pipe, branch, tee over both, sprinkler, then the label.
    /// </summary>
    private void drawPendentDrop(DrawingContext dc)
    {
        Point branch = new Point(90, 72);
        Point branchEnd = new Point(90, 128);
        Point mainStart = new Point(12, 58);
        Point mainEnd = new Point(150, 86);

        this.drawMainPipe(dc, mainStart, mainEnd);
        this.drawPipe(dc, branch, branchEnd, 10);
        this.drawTeeJoint(dc, branch, mainStart, mainEnd, branchEnd);
        this.drawVerticalSprinkler(dc, branchEnd, false);
        this.drawLabel(dc, "A", 108, 88);
    }

    /// <summary>
    /// The branch runs from the tee at (98,76) to an elbow at (48,92). With connectToElbow the
    /// sprinkler sits on the elbow; otherwise a further drop to (48,128) carries it, and label A
    /// moves to match.
    /// </summary>
    private void drawPendentOverDown(DrawingContext dc, bool connectToElbow)
    {
        Point branch = new Point(98, 76);
        Point riser = new Point(48, 92);
        Point drop = new Point(48, 128);
        Point mainStart = new Point(12, 62);
        Point mainEnd = new Point(150, 90);

        this.drawMainPipe(dc, mainStart, mainEnd);
        this.drawPipe(dc, branch, riser, 10);
        this.drawTeeJoint(dc, branch, mainStart, mainEnd, riser);
        this.drawElbow(dc, riser);
        if (connectToElbow)
        {
            this.drawVerticalSprinkler(dc, riser, false);
            this.drawLabel(dc, "A", 62, 92);
        }
        else
        {
            this.drawPipe(dc, riser, drop, 10);
            this.drawVerticalSprinkler(dc, drop, false);
            this.drawLabel(dc, "A", 62, 108);
        }
    }

    /// <summary>
    /// The branch rises from the tee to (98,42), turns over to (48,58), then drops. Labels B and D
    /// go at fixed spots. Both elbows are drawn after both pipes so they cover the pipe ends.
    /// </summary>
    private void drawPendentUpOverDown(DrawingContext dc, bool connectToElbow)
    {
        Point branch = new Point(98, 86);
        Point riser = new Point(98, 42);
        Point top = new Point(48, 58);
        Point drop = new Point(48, 128);
        Point mainStart = new Point(12, 72);
        Point mainEnd = new Point(150, 100);

        this.drawMainPipe(dc, mainStart, mainEnd);
        this.drawPipe(dc, branch, riser, 10);
        this.drawPipe(dc, riser, top, 10);
        this.drawTeeJoint(dc, branch, mainStart, mainEnd, riser);
        this.drawElbow(dc, riser);
        this.drawElbow(dc, top);
        if (connectToElbow)
        {
            this.drawVerticalSprinkler(dc, top, false);
            this.drawLabel(dc, "A", 62, 60);
        }
        else
        {
            this.drawPipe(dc, top, drop, 10);
            this.drawVerticalSprinkler(dc, drop, false);
            this.drawLabel(dc, "A", 62, 105);
        }
        this.drawLabel(dc, "B", 116, 66);
        this.drawLabel(dc, "D", 54, 18);
    }

    /// <summary>
    /// Mirrors drawPendentDrop, with the branch going up to (90,32) and upright set to true, so the
    /// sprinkler is drawn above its connector.
    /// </summary>
    private void drawUprightDrop(DrawingContext dc)
    {
        Point branch = new Point(90, 88);
        Point branchEnd = new Point(90, 32);
        Point mainStart = new Point(12, 74);
        Point mainEnd = new Point(150, 102);

        this.drawMainPipe(dc, mainStart, mainEnd);
        this.drawPipe(dc, branch, branchEnd, 10);
        this.drawTeeJoint(dc, branch, mainStart, mainEnd, branchEnd);
        this.drawVerticalSprinkler(dc, branchEnd, true);
        this.drawLabel(dc, "A", 108, 54);
    }

    /// <summary>
    /// The upright counterpart of drawPendentOverDown. The optional pipe goes up from the elbow at
    /// (48,74) to (48,34) instead of down.
    /// </summary>
    private void drawUprightOverUp(DrawingContext dc, bool connectToElbow)
    {
        Point branch = new Point(98, 90);
        Point riser = new Point(48, 74);
        Point drop = new Point(48, 34);
        Point mainStart = new Point(12, 76);
        Point mainEnd = new Point(150, 104);

        this.drawMainPipe(dc, mainStart, mainEnd);
        this.drawPipe(dc, branch, riser, 10);
        this.drawTeeJoint(dc, branch, mainStart, mainEnd, riser);
        this.drawElbow(dc, riser);
        if (connectToElbow)
        {
            this.drawVerticalSprinkler(dc, riser, true);
            this.drawLabel(dc, "A", 62, 52);
        }
        else
        {
            this.drawPipe(dc, riser, drop, 10);
            this.drawVerticalSprinkler(dc, drop, true);
            this.drawLabel(dc, "A", 62, 48);
        }
    }

    /// <summary>
    /// The branch rises to (98,58) and turns over to (48,74); without the elbow connection, a
    /// further rise to (48,34) carries the upright sprinkler.
    /// </summary>
    private void drawUprightUpOverUp(DrawingContext dc, bool connectToElbow)
    {
        Point branch = new Point(98, 104);
        Point riser = new Point(98, 58);
        Point upper = new Point(48, 74);
        Point drop = new Point(48, 34);
        Point mainStart = new Point(12, 90);
        Point mainEnd = new Point(150, 118);

        this.drawMainPipe(dc, mainStart, mainEnd);
        this.drawPipe(dc, branch, riser, 10);
        this.drawPipe(dc, riser, upper, 10);
        this.drawTeeJoint(dc, branch, mainStart, mainEnd, riser);
        this.drawElbow(dc, riser);
        this.drawElbow(dc, upper);
        if (connectToElbow)
        {
            this.drawVerticalSprinkler(dc, upper, true);
            this.drawLabel(dc, "A", 62, 56);
        }
        else
        {
            this.drawPipe(dc, upper, drop, 10);
            this.drawVerticalSprinkler(dc, drop, true);
            this.drawLabel(dc, "A", 62, 48);
        }
        this.drawLabel(dc, "B", 116, 82);
        this.drawLabel(dc, "D", 54, 32);
    }

    /// <summary>
    /// The riser goes down from the tee at (98,74) to (98,122) before turning over and up, so
    /// labels B and D sit lower than in the up-over-up drawing.
    /// </summary>
    private void drawUprightDownOverUp(DrawingContext dc, bool connectToElbow)
    {
        Point branch = new Point(98, 74);
        Point riser = new Point(98, 122);
        Point upper = new Point(48, 106);
        Point drop = new Point(48, 34);
        Point mainStart = new Point(12, 60);
        Point mainEnd = new Point(150, 88);

        this.drawMainPipe(dc, mainStart, mainEnd);
        this.drawPipe(dc, branch, riser, 10);
        this.drawPipe(dc, riser, upper, 10);
        this.drawTeeJoint(dc, branch, mainStart, mainEnd, riser);
        this.drawElbow(dc, riser);
        this.drawElbow(dc, upper);
        if (connectToElbow)
        {
            this.drawVerticalSprinkler(dc, upper, true);
            this.drawLabel(dc, "A", 60, 88);
        }
        else
        {
            this.drawPipe(dc, upper, drop, 10);
            this.drawVerticalSprinkler(dc, drop, true);
            this.drawLabel(dc, "A", 60, 60);
        }
        this.drawLabel(dc, "B", 116, 94);
        this.drawLabel(dc, "D", 62, 126);
    }

    /// <summary>
    /// The branch runs left from the tee to (36,72) and ends in the angled sidewall sprinkler
    /// rather than a vertical one.
    /// </summary>
    private void drawSidewallDirect(DrawingContext dc)
    {
        Point branch = new Point(98, 82);
        Point branchEnd = new Point(36, 72);
        Point mainStart = new Point(12, 68);
        Point mainEnd = new Point(150, 96);

        this.drawMainPipe(dc, mainStart, mainEnd);
        this.drawPipe(dc, branch, branchEnd, 10);
        this.drawTeeJoint(dc, branch, mainStart, mainEnd, branchEnd);
        this.drawSidewallSprinkler(dc, branchEnd);
        this.drawLabel(dc, "A", 62, 52);
    }

    /// <summary>
    /// With connectToElbow the sprinkler is placed on the elbow at (98,48) itself; otherwise the
    /// over pipe to (38,64) carries it.
    /// </summary>
    private void drawSidewallUpOver(DrawingContext dc, bool connectToElbow)
    {
        Point branch = new Point(98, 96);
        Point riser = new Point(98, 48);
        Point drop = new Point(38, 64);
        Point mainStart = new Point(12, 82);
        Point mainEnd = new Point(150, 110);

        this.drawMainPipe(dc, mainStart, mainEnd);
        this.drawPipe(dc, branch, riser, 10);
        this.drawTeeJoint(dc, branch, mainStart, mainEnd, riser);
        this.drawElbow(dc, riser);
        if (connectToElbow)
        {
            this.drawSidewallSprinkler(dc, riser);
            this.drawLabel(dc, "A", 108, 38);
        }
        else
        {
            this.drawPipe(dc, riser, drop, 10);
            this.drawSidewallSprinkler(dc, drop);
            this.drawLabel(dc, "A", 52, 48);
        }
        this.drawLabel(dc, "B", 116, 80);
        this.drawLabel(dc, "D", 58, 20);
    }

    /// <summary>
    /// The same layout as drawSidewallUpOver turned downward: the riser ends at (98,122) and the
    /// over pipe at (38,106).
    /// </summary>
    private void drawSidewallDownOver(DrawingContext dc, bool connectToElbow)
    {
        Point branch = new Point(98, 68);
        Point riser = new Point(98, 122);
        Point drop = new Point(38, 106);
        Point mainStart = new Point(12, 54);
        Point mainEnd = new Point(150, 82);

        this.drawMainPipe(dc, mainStart, mainEnd);
        this.drawPipe(dc, branch, riser, 10);
        this.drawTeeJoint(dc, branch, mainStart, mainEnd, riser);
        this.drawElbow(dc, riser);
        if (connectToElbow)
        {
            this.drawSidewallSprinkler(dc, riser);
            this.drawLabel(dc, "A", 108, 116);
        }
        else
        {
            this.drawPipe(dc, riser, drop, 10);
            this.drawSidewallSprinkler(dc, drop);
            this.drawLabel(dc, "A", 52, 94);
        }
        this.drawLabel(dc, "B", 116, 90);
        this.drawLabel(dc, "D", 62, 124);
    }

    /// <summary>
    /// Main pipes are 15 units wide; branches are 10.
    /// </summary>
    private void drawMainPipe(DrawingContext dc, Point start, Point end)
    {
        this.drawPipe(dc, start, end, 15);
    }

    /// <summary>
    /// Four strokes give the pipe depth: a translucent shadow offset by (3,4) and 6 units wider, a
    /// dark outline 4 units wider, the grey body, and a light highlight offset by (-1.5,-1.5). The
    /// highlight is 28 percent of the diameter but at least 2: diameter 10 gives 2.8, 15 gives 4.2,
    /// and 7 gives 1.96, which is raised to 2.
    /// </summary>
    private void drawPipe(DrawingContext dc, Point start, Point end, double diameter)
    {
        dc.DrawLine(this.makePen(Color.FromArgb(45, 0, 0, 0), diameter + 6, PenLineCap.Round), this.offset(start, 3, 4), this.offset(end, 3, 4));
        dc.DrawLine(this.makePen(Color.FromRgb(32, 36, 35), diameter + 4, PenLineCap.Round), start, end);
        dc.DrawLine(this.makePen(Color.FromRgb(116, 124, 122), diameter, PenLineCap.Round), start, end);
        dc.DrawLine(this.makePen(Color.FromRgb(214, 219, 217), Math.Max(2, diameter * 0.28), PenLineCap.Round), this.offset(start, -1.5, -1.5), this.offset(end, -1.5, -1.5));
    }

    /// <summary>
    /// Draws a round joint in the same layers as drawPipe: a shadow at radius+4 offset by (3,4), a
    /// dark rim at radius+3, the body, then a highlight ring at radius-3. Callers pass 10 and 8,
    /// which give highlight rings of 7 and 5.
    /// </summary>
    private void drawJoint(DrawingContext dc, Point center, double radius)
    {
        dc.DrawEllipse(this.brush(Color.FromArgb(50, 0, 0, 0)), null, this.offset(center, 3, 4), radius + 4, radius + 4);
        dc.DrawEllipse(this.brush(Color.FromRgb(35, 39, 38)), null, center, radius + 3, radius + 3);
        dc.DrawEllipse(this.brush(Color.FromRgb(118, 127, 124)), null, center, radius, radius);
        dc.DrawEllipse(null, this.makePen(Color.FromRgb(230, 234, 232), 1.5, PenLineCap.Flat), this.offset(center, -1.5, -1.5), radius - 3, radius - 3);
    }

    /// <summary>
    /// Draws a tee fitting lined up with the main pipe and the branch. Each direction is normalized
    /// only when it is non-zero, because normalizing a zero vector gives NaN. The hub spans 20
    /// units on each side of the center, with thread rings at 15, and the branch stub runs from 2
    /// behind the center to 17 along the branch. For drawPendentDrop, the main direction (138,28)
    /// normalizes to about (0.980,0.199), so the hub runs from about (70.4,68.0) to (109.6,76.0).
    /// </summary>
    private void drawTeeJoint(DrawingContext dc, Point center, Point mainStart, Point mainEnd, Point branchEnd)
    {
        Vector main = mainEnd - mainStart;
        if (main.Length > 0)
            main.Normalize();

        Vector branch = branchEnd - center;
        if (branch.Length > 0)
            branch.Normalize();

        Point leftHub = center - main * 20;
        Point rightHub = center + main * 20;
        this.drawPipe(dc, leftHub, rightHub, 20);
        this.drawThreadRing(dc, center - main * 15, main, 20);
        this.drawThreadRing(dc, center + main * 15, main, 20);

        Point branchAnchor = center + branch * 17;
        this.drawPipe(dc, center - branch * 2, branchAnchor, 14);
        this.drawThreadRing(dc, branchAnchor - branch * 4, branch, 15);
        this.drawJoint(dc, center, 10);
        // Small highlight placed 4 units back along the branch and 2 back along the main pipe.
        dc.DrawEllipse(this.brush(Color.FromRgb(214, 219, 217)), null, center - branch * 4 - main * 2, 3.2, 2.2);
    }

    /// <summary>
    /// An elbow is a joint of radius 8 with a dark ring at 12 and a light ring of 8 offset by
    /// (-2,-2).
    /// </summary>
    private void drawElbow(DrawingContext dc, Point center)
    {
        this.drawJoint(dc, center, 8);
        dc.DrawEllipse(null, this.makePen(Color.FromRgb(30, 34, 33), 2, PenLineCap.Flat), center, 12, 12);
        dc.DrawEllipse(null, this.makePen(Color.FromRgb(214, 219, 217), 1.3, PenLineCap.Flat), this.offset(center, -2, -2), 8, 8);
    }

    /// <summary>
    /// Draws a short line across the pipe. The normal (-y,x) is perpendicular to direction, and the
    /// line reaches 0.42 of the diameter on each side, so diameter 20 gives a line about 16.8 long.
    /// </summary>
    private void drawThreadRing(DrawingContext dc, Point center, Vector direction, double diameter)
    {
        Vector normal = new Vector(-direction.Y, direction.X);
        normal.Normalize();
        Point first = center - normal * (diameter * 0.42);
        Point second = center + normal * (diameter * 0.42);
        dc.DrawLine(this.makePen(Color.FromRgb(28, 31, 30), 2, PenLineCap.Flat), first, second);
        dc.DrawLine(this.makePen(Color.FromRgb(212, 218, 215), 1, PenLineCap.Flat), this.offset(first, -1, -1), this.offset(second, -1, -1));
    }

    /// <summary>
    /// Draws a sprinkler hanging from the connector, or standing on it when upright sets the
    /// direction to -1, which is up on screen. It draws a 7-wide stub 13 long, a dark dot at the
    /// stub's end, and a 20-wide spray bar 18 from the connector. For example, a pendent sprinkler
    /// at connector (90,128) gets its stub end at (90,141) and its bar at y 146.
    /// </summary>
    private void drawVerticalSprinkler(DrawingContext dc, Point connector, bool upright)
    {
        double direction = upright ? -1 : 1;
        Point stick = new Point(connector.X, connector.Y + direction * 13);
        this.drawPipe(dc, connector, stick, 7);
        dc.DrawEllipse(this.brush(Color.FromRgb(24, 24, 24)), null, stick, 5, 5);
        Point spray = new Point(connector.X, connector.Y + direction * 18);
        dc.DrawLine(this.makePen(Color.FromRgb(237, 178, 0), 4, PenLineCap.Round), new Point(spray.X - 10, spray.Y), new Point(spray.X + 10, spray.Y));
        dc.DrawEllipse(this.brush(Color.FromRgb(237, 178, 0)), null, spray, 3, 3);
    }

    /// <summary>
    /// The stub of a sidewall sprinkler goes 18 left and 6 up from the connector, and the spray bar
    /// is slanted across the stub's end.
    /// </summary>
    private void drawSidewallSprinkler(DrawingContext dc, Point connector)
    {
        Point stick = new Point(connector.X - 18, connector.Y - 6);
        this.drawPipe(dc, connector, stick, 7);
        dc.DrawEllipse(this.brush(Color.FromRgb(24, 24, 24)), null, stick, 5, 5);
        dc.DrawLine(this.makePen(Color.FromRgb(237, 178, 0), 4, PenLineCap.Round), new Point(stick.X - 10, stick.Y - 7), new Point(stick.X + 2, stick.Y + 8));
        dc.DrawEllipse(this.brush(Color.FromRgb(237, 178, 0)), null, stick, 3, 3);
    }

    /// <summary>
    /// The label text becomes a geometry so it can be outlined: a 4-wide white stroke goes behind,
    /// then the red fill, keeping letters readable over the pipes. The window's pixels-per-DIP
    /// value is passed to FormattedText. The red brush given to FormattedText has no effect,
    /// because only the geometry is drawn.
    /// </summary>
    private void drawLabel(DrawingContext dc, string text, double x, double y)
    {
        double pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        Geometry geometry = new FormattedText(text, System.Globalization.CultureInfo.CurrentUICulture, System.Windows.FlowDirection.LeftToRight, new Typeface("Arial"), 25, Brushes.Red, pixelsPerDip)
            .BuildGeometry(new Point(x, y));
        dc.DrawGeometry(Brushes.White, this.makePen(Color.FromRgb(255, 255, 255), 4, PenLineCap.Round), geometry);
        dc.DrawGeometry(Brushes.Red, null, geometry);
    }

    private Point offset(Point point, double x, double y)
    {
        return new Point(point.X + x, point.Y + y);
    }

    private Brush brush(Color color)
    {
        // A frozen brush is read-only; each call makes a new one.
        SolidColorBrush brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    private Pen makePen(Color color, double thickness, PenLineCap lineCap)
    {
        // Creates a pen with the same cap on both ends; like its brush, the pen is frozen.
        Pen pen = new Pen(this.brush(color), thickness) { StartLineCap = lineCap, EndLineCap = lineCap };
        pen.Freeze();
        return pen;
    }

    /// <summary>
    /// Gives the strategy's family for the tool: upright and upright flex give UPRIGHT, sidewall
    /// and sidewall flex give SIDEWALL, and everything else, pendent flex included, gives PENDENT.
    /// </summary>
    private ArmoverSprinklerType getSprinklerType()
    {
        if (this.isUprightStrategy(this.selectedStrategy) || this.isUprightFlexStrategy(this.selectedStrategy)) return ArmoverSprinklerType.UPRIGHT;
        if (this.isSidewallStrategy(this.selectedStrategy) || this.isSidewallFlexStrategy(this.selectedStrategy)) return ArmoverSprinklerType.SIDEWALL;
        return ArmoverSprinklerType.PENDENT;
    }

    /// <summary>
    /// Derives the layout type from the strategy. The two drops give DROP; PENDENT_OVER_DOWN,
    /// UPRIGHT_OVER_UP and SIDEWALL_DIRECT_PIPE give TEEOVER; all others, flex and sprinkler-to-tee
    /// included, give ARMOVER.
    /// </summary>
    private ArmoverLayoutType getLegacyLayoutType()
    {
        if (this.selectedStrategy == ArmoverStrategy.PENDENT_DROP || this.selectedStrategy == ArmoverStrategy.UPRIGHT_DROP)
            return ArmoverLayoutType.DROP;
        if (this.selectedStrategy == ArmoverStrategy.PENDENT_OVER_DOWN
                   || this.selectedStrategy == ArmoverStrategy.UPRIGHT_OVER_UP
                   || this.selectedStrategy == ArmoverStrategy.SIDEWALL_DIRECT_PIPE)
            return ArmoverLayoutType.TEEOVER;
        return ArmoverLayoutType.ARMOVER;
    }

    /// <summary>
    /// This method is called when the create button is pressed. Checks the input for valid entries and then call the 
    /// armoverTool with the set options.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void BtnCreate_Click(object sender, EventArgs e)
    {
        // Resets the ActionButton to unselected before anything else, so a failed validation does
        // not leave it marked.
        this.btnCreate.Selected = false;
        this.arm_opt = this.createArmoverOptions(false);
        if (!this.validateOptions(this.arm_opt))
            return;

        // Without Revit info, the click stops after validation. Hide keeps the window object and
        // does not raise Closed, so the options are saved here for the next window.
        if (RevitUT.revitInfo != null)
        {
            this.saveCurrentOptions();
            this.Hide();
            RevitUT.armoverTool(this.arm_opt);
        }
    }
    private void BtnAutoCreate_Click(object sender, EventArgs e)
    {
        this.btnAutoCreate.Selected = false;
        // Follows the same flow as Create and differs only in passing true, which sets
        // auto_select_pipe in the options.
        this.arm_opt = this.createArmoverOptions(true);
        if (!this.validateOptions(this.arm_opt))
            return;

        if (RevitUT.revitInfo != null)
        {
            this.saveCurrentOptions();
            this.Hide();
            RevitUT.armoverTool(this.arm_opt);
        }
    }

    /// <summary>
    /// Only the flex case is checked. If the options use a flex armover and no flex type was
    /// selected, a message box with the res.Str text is shown, and returning false keeps the window
    /// open instead of calling the tool.
    /// </summary>
    private bool validateOptions(ArmoverUtilities.ArmoverOptions options)
    {
        if (options.UsesFlexArmover() && options.flex_pipe_type_id == ElementId.InvalidElementId)
        {
            _ = new msgBox(res.Str("No Flex Pipe Type was found in the project. Please load or create a Flex Pipe Type and try again."), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            return false;
        }

        return true;
    }


    /// <summary>
    /// This method builds an ArmoverOptions object from the user selection.
    /// </summary>
    /// <returns></returns>
    private ArmoverUtilities.ArmoverOptions createArmoverOptions(bool autoSelectPipe)
    {
        // Builds a new options object from the current controls on each click. Flags that come
        // from checkboxes mostly also require the checkbox to be enabled, so options hidden for
        // the strategy are sent as off. Lengths go through convertMetricImperial.MmToFeet with
        // true as the second argument. Tee values go through MmToInch and are divided by 12; for
        // example, a MmToInch result of 6 gives 0.5.
        ArmoverUtilities.ArmoverOptions opt = new ArmoverUtilities.ArmoverOptions();
        opt.strategy = this.selectedStrategy;
        opt.sprinklerType = this.getSprinklerType();
        opt.layoutType = this.getLegacyLayoutType();
        opt.tee_adjust = convertMetricImperial.MmToInch(this.numTeeAdj.Value) / 12;
        opt.tee_margin = convertMetricImperial.MmToInch(this.numTeeMargin.Value) / 12;
        opt.arm_diam = Convert.ToDouble(this.cmbPipeSize.SelectedValue);
        opt.elbow_back = this.cbElbowAfterAdj.IsEnabled && (this.cbElbowAfterAdj.IsChecked == true);
        // angle_spk is true when the strategy is a sidewall hard-pipe strategy, when the checkbox
        // is disabled, or when it is checked. Only an enabled, unchecked box sends false.
        opt.angle_spk = this.isSidewallStrategy(this.selectedStrategy) || !this.cbAngleSprinkler.IsEnabled || this.cbAngleSprinkler.IsChecked == true;
        opt.connect_sprinkler_to_elbow = this.cbConnectToElbow.IsEnabled && this.cbConnectToElbow.IsChecked == true;
        opt.auto_select_pipe = autoSelectPipe;
        opt.max_auto_pipe_distance = convertMetricImperial.MmToFeet(this.numMaxAutoDistance.Value, true);
        opt.use_flex_armover = this.isFlexStrategy();
        // Flex fields are filled only for flex strategies. A missing flex type becomes
        // InvalidElementId, which validateOptions turns into a message instead of a call to the
        // tool.
        if (opt.use_flex_armover)
        {
            FlexPipeType selectedFlexType = this.cmbFlexPipeType.SelectedItem as FlexPipeType;
            opt.flex_pipe_type_id = selectedFlexType == null ? ElementId.InvalidElementId : selectedFlexType.Id;
            // A null combo selection falls back to the same default that saveCurrentOptions uses.
            opt.flex_diameter = this.cmbFlexPipeSize.SelectedValue == null ? 2.0 / 24.0 : Convert.ToDouble(this.cmbFlexPipeSize.SelectedValue);
            opt.flex_handoff_type = this.cmbFlexHandoff.SelectedValue == null ? ArmoverFlexHandoffType.UNION : (ArmoverFlexHandoffType)this.cmbFlexHandoff.SelectedValue;
            opt.flex_sprinkler_connection_type = this.cmbFlexSprinklerConnection.SelectedValue == null ? ArmoverFlexSprinklerConnectionType.COUPLING_OR_REDUCER : (ArmoverFlexSprinklerConnectionType)this.cmbFlexSprinklerConnection.SelectedValue;
            opt.flex_segment_1 = convertMetricImperial.MmToFeet(this.numFlexSegment1.Value, true);
            opt.flex_segment_2 = convertMetricImperial.MmToFeet(this.numFlexSegment2.Value, true);
            opt.flex_segment_3 = convertMetricImperial.MmToFeet(this.numFlexSegment3.Value, true);
            opt.ignore_height = true;
            opt.use_fixed_drop = true;
        }
        opt.sidewall_elevation_mode = this.getSelectedSidewallElevationMode();
        // Sidewall up-over and down-over take the elevation choice from the radio mode.
        // D_DIMENSION sends armover_elevation; B_DIMENSION and MAINTAIN_EXISTING send
        // armover_offset from the fixed distance field. sidewall_elevation_mode itself is sent for
        // every strategy.
        if (this.usesSidewallElevationMode())
        {
            opt.use_elevation = opt.sidewall_elevation_mode == ArmoverSidewallElevationMode.D_DIMENSION;
            if (opt.use_elevation)
                opt.armover_elevation = convertMetricImperial.MmToFeet(this.numFixedDistanceElevation.Value, true);
            else
                opt.armover_offset = convertMetricImperial.MmToFeet(this.numFixedDistance.Value, true);
        }
        else
        {
            // Other strategies send an elevation only when force armover is enabled and checked,
            // which setArmoverRiseRow allows only for usesArmoverRise strategies. Otherwise the
            // fixed distance is sent as the offset.
            opt.use_elevation = this.cbForceArmOver.IsEnabled && this.cbForceArmOver.IsChecked == true;
            if (opt.use_elevation)
                opt.armover_elevation = convertMetricImperial.MmToFeet(this.numFixedDistanceElevation.Value, true);
            else
                opt.armover_offset = convertMetricImperial.MmToFeet(this.numFixedDistance.Value, true);
        }
        // Fixed drop follows whether the fixed distance checkbox is enabled and checked, and the
        // distance is converted only when it is on.
        opt.use_fixed_drop = this.cbFixedDistanceToSprinkler.IsEnabled && this.cbFixedDistanceToSprinkler.IsChecked == true;
        if (opt.use_fixed_drop)
            opt.fixed_drop = convertMetricImperial.MmToFeet(this.numDistance.Value, true);
        return opt;
    }

    /// <summary>
    /// A snapshot of the dialog's controls, holding the numbers they display, kept between windows
    /// through lastOptions. saveCurrentOptions is the only writer and restoreLastOptions the only
    /// reader.
    /// </summary>
    private class ArmoverWindowOptions
    {
        public ArmoverStrategy Strategy { get; set; }
        public ArmoverSidewallElevationMode SidewallElevationMode { get; set; }
        public double PipeSize { get; set; }
        public double Distance { get; set; }
        public double FixedDistance { get; set; }
        public double FixedDistanceElevation { get; set; }
        public double TeeMargin { get; set; }
        public double TeeAdjustment { get; set; }
        public bool FixedDistanceToSprinkler { get; set; }
        public bool ForceArmOver { get; set; }
        public bool AngleSprinkler { get; set; }
        public bool ConnectToElbow { get; set; }
        public bool ElbowAfterAdjustment { get; set; }
        public double MaxAutoDistance { get; set; }
        /// <summary>
        /// Null when no flex type was selected; restoreLastOptions then skips the name lookup.
        /// </summary>
        public string? FlexPipeTypeName { get; set; }
        public double FlexPipeSize { get; set; }
        public ArmoverFlexHandoffType FlexHandoffType { get; set; }
        public ArmoverFlexSprinklerConnectionType FlexSprinklerConnectionType { get; set; }
        public double FlexSegment1 { get; set; }
        public double FlexSegment2 { get; set; }
        public double FlexSegment3 { get; set; }
    }
}
