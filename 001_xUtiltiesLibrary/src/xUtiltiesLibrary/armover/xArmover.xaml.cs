/*
 * Collects the settings for placing sprinkler armovers in a Revit model and passes them to
 * RevitUT.armoverTool. The 23 strategy buttons sit on six tabs and each one calls selectStrategy.
 * That method syncs the tab, and updateOptionAvailability then shows, enables and resets the
 * option rows the strategy uses and refreshes the button pictures. A create button runs
 * createArmoverOptions, which converts the control values into an ArmoverOptions object;
 * validateOptions then checks for a flex pipe type, and the window hides before the tool runs. A
 * static snapshot of the controls is saved on close or create and restored when the next window
 * loads.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using ControlLib;
using Newtonsoft.Json;
using RevitCmdNameSpace;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ZaldeTia.UtilitiesLibrary.armovers;
using ZenbeRel;
using BelsaVia;
using RevitNameSpaceUT;
using utilsNameSpace;
using xUtiltiesLibrary.armovers.Utilities;
using static ZaldeTia.UtilitiesLibrary.armovers.ArmoverUtilities;
using Point = System.Windows.Point;
using Color = System.Windows.Media.Color;




namespace xUtiltiesLibrary.armover
{
    public partial class xArmover : Window
    {
        /// <summary>
        /// Snapshot of the dialog's control values, written by saveCurrentOptions and read back by
        /// restoreLastOptions. Lengths hold the raw numbers shown in the numeric controls, in
        /// whatever units localize set up, not converted values. The flex pipe type is kept by name
        /// because loadFlexPipeTypes rebuilds the element list from the document on every load.
        /// </summary>
        private class ArmoverWindowOptions
        {
            public ArmoverStrategy Strategy
            {
                get;
                set;
            }

            public ArmoverSidewallElevationMode SidewallElevationMode
            {
                get;
                set;
            }

            public double PipeSize
            {
                get;
                set;
            }

            public double Distance
            {
                get;
                set;
            }

            public double FixedDistance
            {
                get;
                set;
            }

            public double FixedDistanceElevation
            {
                get;
                set;
            }

            public double TeeMargin
            {
                get;
                set;
            }

            public double TeeAdjustment
            {
                get;
                set;
            }

            public bool FixedDistanceToSprinkler
            {
                get;
                set;
            }

            public bool ForceArmOver
            {
                get;
                set;
            }

            public bool AngleSprinkler
            {
                get;
                set;
            }

            public bool ConnectToElbow
            {
                get;
                set;
            }

            public bool ElbowAfterAdjustment
            {
                get;
                set;
            }

            public double MaxAutoDistance
            {
                get;
                set;
            }

            public string FlexPipeTypeName
            {
                get;
                set;
            }

            public double FlexPipeSize
            {
                get;
                set;
            }

            public ArmoverFlexHandoffType FlexHandoffType
            {
                get;
                set;
            }

            public ArmoverFlexSprinklerConnectionType FlexSprinklerConnectionType
            {
                get;
                set;
            }

            public double FlexSegment1
            {
                get;
                set;
            }

            public double FlexSegment2
            {
                get;
                set;
            }

            public double FlexSegment3
            {
                get;
                set;
            }
        }
        /// <summary>
        /// Handles res.localizationEvent and is also called straight after load and whenever flex
        /// options are shown. It runs through Dispatcher.Invoke so the label is set on the window's
        /// UI thread whichever thread raised the event. Only the first flex segment label depends
        /// on the strategy: SIDEWALL_FLEX_DIRECT_PIPE calls it Hard Pipe Length, every other
        /// strategy Segment 1, each passed through res.Str for translation.
        /// </summary>
        private void RefreshTranslations(string language)
        {
            this.Dispatcher.Invoke(() =>
            {
                lblFlexSegment1.Text = res.Str(selectedStrategy == ArmoverStrategy.SIDEWALL_FLEX_DIRECT_PIPE ? "Hard Pipe Length" : "Segment 1");
            });
        }
        #region local vars    
        /// <summary>
        /// Strategy currently chosen. Every availability check, image choice and built option reads
        /// it, and selectStrategy is the only place that assigns it.
        /// </summary>
        ArmoverStrategy selectedStrategy;
        /// <summary>
        /// Static, so the snapshot outlives this window and is shared by every xArmover created
        /// later in the same process. It stays null until the first save, and restoreLastOptions
        /// then falls back to PENDENT_DROP and the control defaults.
        /// </summary>
        static ArmoverWindowOptions lastOptions = null;
        /// <summary>
        /// Options built by the last create click; each click replaces it with a fresh object from
        /// createArmoverOptions, so no value carries over between runs through this field.
        /// </summary>
        ArmoverUtilities.ArmoverOptions arm_opt = new ArmoverUtilities.ArmoverOptions();
        #endregion

        #region constructor
        /// <summary>
        /// Constructor without a Revit context: RevitUT.init is not called here. When
        /// RevitUT.revitInfo is null, loadFlexPipeTypes leaves the flex type list unset and both
        /// create handlers stop after validation without calling the tool.
        /// </summary>
        public xArmover()
        {
            InitializeComponent();
            // Unsubscribing before subscribing keeps exactly one handler attached even if Loaded
            // is raised more than once. The immediate call labels the first flex segment for the
            // current strategy, and Unloaded detaches the handler so the event source stops
            // referring to this window.
            Loaded += (sender, args) => { res.localizationEvent -= RefreshTranslations; res.localizationEvent += RefreshTranslations; RefreshTranslations(""); };
            Unloaded += (sender, args) => { res.localizationEvent -= RefreshTranslations; };
        }
        public xArmover(RevitInfo rt)
        {
            InitializeComponent();
            Loaded += (sender, args) => { res.localizationEvent -= RefreshTranslations; res.localizationEvent += RefreshTranslations; RefreshTranslations(""); };
            Unloaded += (sender, args) => { res.localizationEvent -= RefreshTranslations; };
            // Runs before the window loads, ahead of loadFlexPipeTypes and the create handlers,
            // which read RevitUT.revitInfo.
            RevitUT.init(this, rt);
            FrameUtils.setVideoFrame(frameHelpVideo, utilsNameSpace.config.title, 800L);
        }
        #endregion

        #region initializations
        /// <summary>
        /// Fills the combo boxes, wires every handler and strategy button, then applies units and
        /// restores the saved snapshot. The order matters because localize overwrites each numeric
        /// Value with a unit-dependent default, so the literal values assigned just before it last
        /// only until localize runs. restoreLastOptions must come last so saved values win over
        /// those defaults. Handlers are attached before the restore, so the radio-button Checked
        /// events raised during it already reach sidewallElevationMode_Checked.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.Icon = ZenbeRel.res.imageSourceIcon("viking1");

            //set armover option
            cmbPipeSize.ItemsSource = pipeSizes.create(0.5, 2, 15, 50);
            cmbPipeSize.DisplayMemberPath = "Value";
            cmbPipeSize.SelectedValuePath = "Key";
            cmbPipeSize.SelectedIndex = 2;

            cmbFlexPipeSize.ItemsSource = pipeSizes.create(0.5, 2, 15, 50);
            cmbFlexPipeSize.SelectedValuePath = "Key";
            cmbFlexPipeSize.DisplayMemberPath = "Value";
            cmbFlexPipeSize.SelectedIndex = 2;

            // The handoff is selected by enum value, and saveCurrentOptions, updateStrategyImages
            // and createArmoverOptions read SelectedValue back as ArmoverFlexHandoffType, using
            // UNION when it is null. UNION, shown as Coupling, is also the value forced for
            // strategies that cannot use an elbow.
            cmbFlexHandoff.ItemsSource = new[]
            {
                new KeyValuePair<ArmoverFlexHandoffType, string>(ArmoverFlexHandoffType.UNION, "Coupling"),
                new KeyValuePair<ArmoverFlexHandoffType, string>(ArmoverFlexHandoffType.ELBOW, "Elbow")
            };
            cmbFlexHandoff.SelectedValue = ArmoverFlexHandoffType.UNION;

            cmbFlexSprinklerConnection.ItemsSource = new[]
            {
                new KeyValuePair<ArmoverFlexSprinklerConnectionType, string>(ArmoverFlexSprinklerConnectionType.COUPLING_OR_REDUCER, "Coupling / Reducer"),
                new KeyValuePair<ArmoverFlexSprinklerConnectionType, string>(ArmoverFlexSprinklerConnectionType.DIRECT, "Direct")
            };
            cmbFlexSprinklerConnection.SelectedValue = ArmoverFlexSprinklerConnectionType.COUPLING_OR_REDUCER;
            // Must run before restoreLastOptions, which looks up the saved flex type by name in
            // the list this fills.
            loadFlexPipeTypes();

            btnCreate.Click += BtnCreate_Click;
            btnAutoCreate.Click += BtnAutoCreate_Click;
            this.Closed += Window_Closed;
            cbForceArmOver.Click += cbForceArmOver_Click;
            cbFixedDistanceToSprinkler.Click += cbFixedDistanceToSprinkler_Click;
            cbConnectToElbow.Click += cbConnectToElbow_Click;
            rbMaintainExistingHswElevation.Checked += sidewallElevationMode_Checked;
            rbUseBDimension.Checked += sidewallElevationMode_Checked;
            rbUseDDimension.Checked += sidewallElevationMode_Checked;
            cmbFlexHandoff.SelectionChanged += cmbFlexHandoff_SelectionChanged;
            tabSprinklerType.SelectionChanged += tabSprinklerType_SelectionChanged;

            // Each call binds one button to one enum value. The same button-to-strategy pairs are
            // repeated in getStrategyButtons, getStrategyButton and updateStrategyImages, and all
            // four must list a new strategy for it to select, highlight and draw correctly.
            wireStrategyButton(btnPendentDrop, ArmoverStrategy.PENDENT_DROP);
            wireStrategyButton(btnPendentOverDown, ArmoverStrategy.PENDENT_OVER_DOWN);
            wireStrategyButton(btnPendentUpOverDown, ArmoverStrategy.PENDENT_UP_OVER_DOWN);
            wireStrategyButton(btnPendentSprinklerToTee, ArmoverStrategy.PENDENT_SPRINKLER_TO_TEE);
            wireStrategyButton(btnUprightDrop, ArmoverStrategy.UPRIGHT_DROP);
            wireStrategyButton(btnUprightOverUp, ArmoverStrategy.UPRIGHT_OVER_UP);
            wireStrategyButton(btnUprightUpOverUp, ArmoverStrategy.UPRIGHT_UP_OVER_UP);
            wireStrategyButton(btnUprightDownOverUp, ArmoverStrategy.UPRIGHT_DOWN_OVER_UP);
            wireStrategyButton(btnUprightSprinklerToTee, ArmoverStrategy.UPRIGHT_SPRINKLER_TO_TEE);
            wireStrategyButton(btnSidewallDirectPipe, ArmoverStrategy.SIDEWALL_DIRECT_PIPE);
            wireStrategyButton(btnSidewallUpOver, ArmoverStrategy.SIDEWALL_UP_OVER);
            wireStrategyButton(btnSidewallDownOver, ArmoverStrategy.SIDEWALL_DOWN_OVER);
            wireStrategyButton(btnSidewallSprinklerToTee, ArmoverStrategy.SIDEWALL_SPRINKLER_TO_TEE);
            wireStrategyButton(btnPendentFlexDrop, ArmoverStrategy.PENDENT_FLEX_DROP);
            wireStrategyButton(btnPendentFlexOverDown, ArmoverStrategy.PENDENT_FLEX_OVER_DOWN);
            wireStrategyButton(btnPendentFlexUpOverDown, ArmoverStrategy.PENDENT_FLEX_UP_OVER_DOWN);
            wireStrategyButton(btnUprightFlexDrop, ArmoverStrategy.UPRIGHT_FLEX_DROP);
            wireStrategyButton(btnUprightFlexOverUp, ArmoverStrategy.UPRIGHT_FLEX_OVER_UP);
            wireStrategyButton(btnUprightFlexUpOverUp, ArmoverStrategy.UPRIGHT_FLEX_UP_OVER_UP);
            wireStrategyButton(btnUprightFlexDownOverUp, ArmoverStrategy.UPRIGHT_FLEX_DOWN_OVER_UP);
            wireStrategyButton(btnSidewallFlexDirectPipe, ArmoverStrategy.SIDEWALL_FLEX_DIRECT_PIPE);
            wireStrategyButton(btnSidewallFlexUpOver, ArmoverStrategy.SIDEWALL_FLEX_UP_OVER);
            wireStrategyButton(btnSidewallFlexDownOver, ArmoverStrategy.SIDEWALL_FLEX_DOWN_OVER);

            // These six values are assigned again by localize two statements later, so the values
            // left after loading come from localize or from the restored snapshot.
            numFixedDistanceElevation.Value = 9;
            numFixedDistance.Value = 1;
            numMaxAutoDistance.Value = 5;
            numFlexSegment1.Value = 1;
            numFlexSegment2.Value = 1;
            numFlexSegment3.Value = 1;

            this.localize();
            this.restoreLastOptions();
        }

        /// <summary>
        /// Collects every FlexPipeType element type in the active document, binds them and selects
        /// the first one. Without a document it returns before touching ItemsSource, leaving it
        /// null. createArmoverOptions then records InvalidElementId and validateOptions refuses any
        /// flex strategy. A document with no flex types gives an empty list with nothing selected,
        /// which ends the same way.
        /// </summary>
        private void loadFlexPipeTypes()
        {
            if (RevitUT.revitInfo == null || RevitUT.revitInfo.doc == null)
            {
                return;
            }

            List<FlexPipeType> flexPipeTypes = new FilteredElementCollector(RevitUT.revitInfo.doc)
                .WhereElementIsElementType()
                .OfClass(typeof(FlexPipeType))
                .Cast<FlexPipeType>()
                .ToList();

            cmbFlexPipeType.ItemsSource = flexPipeTypes;
            if (flexPipeTypes.Count > 0)
            {
                cmbFlexPipeType.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Closing the window by any route saves the snapshot, so the next xArmover opens with
        /// these settings even if nothing was created.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            saveCurrentOptions();
        }

        /// <summary>
        /// Copies every option control into a new ArmoverWindowOptions in the static lastOptions,
        /// replacing the previous snapshot. A null combo value falls back to a fixed default: 1 for
        /// the pipe size, 2/24 for the flex size, and UNION or COUPLING_OR_REDUCER for the flex
        /// enums. A check box counts as true only when IsChecked is exactly true, so an
        /// indeterminate box saves as false.
        /// </summary>
        private void saveCurrentOptions()
        {
            double pipeSize = 1d;
            if (cmbPipeSize.SelectedValue != null)
            {
                pipeSize = Convert.ToDouble(cmbPipeSize.SelectedValue);
            }

            double flexPipeSize = 2d / 24d;
            if (cmbFlexPipeSize.SelectedValue != null)
            {
                flexPipeSize = Convert.ToDouble(cmbFlexPipeSize.SelectedValue);
            }

            // The type's Name is stored rather than the element, since restoreLastOptions matches
            // it by name against the freshly loaded list.
            FlexPipeType selectedFlexPipeType = cmbFlexPipeType.SelectedItem as FlexPipeType;
            lastOptions = new ArmoverWindowOptions
            {
                Strategy = selectedStrategy,
                SidewallElevationMode = getSelectedSidewallElevationMode(),
                PipeSize = pipeSize,
                Distance = numDistance.Value,
                FixedDistance = numFixedDistance.Value,
                FixedDistanceElevation = numFixedDistanceElevation.Value,
                TeeMargin = numTeeMargin.Value,
                TeeAdjustment = numTeeAdj.Value,
                FixedDistanceToSprinkler = cbFixedDistanceToSprinkler.IsChecked == true,
                ForceArmOver = cbForceArmOver.IsChecked == true,
                AngleSprinkler = cbAngleSprinkler.IsChecked == true,
                ConnectToElbow = cbConnectToElbow.IsChecked == true,
                ElbowAfterAdjustment = cbElbowAfterAdj.IsChecked == true,
                MaxAutoDistance = numMaxAutoDistance.Value,
                FlexPipeTypeName = selectedFlexPipeType == null ? null : selectedFlexPipeType.Name,
                FlexPipeSize = flexPipeSize,
                FlexHandoffType = cmbFlexHandoff.SelectedValue == null ? ArmoverFlexHandoffType.UNION : (ArmoverFlexHandoffType)cmbFlexHandoff.SelectedValue,
                FlexSprinklerConnectionType = cmbFlexSprinklerConnection.SelectedValue == null ? ArmoverFlexSprinklerConnectionType.COUPLING_OR_REDUCER : (ArmoverFlexSprinklerConnectionType)cmbFlexSprinklerConnection.SelectedValue,
                FlexSegment1 = numFlexSegment1.Value,
                FlexSegment2 = numFlexSegment2.Value,
                FlexSegment3 = numFlexSegment3.Value
            };
        }

        /// <summary>
        /// Pushes the saved snapshot back into the controls; with no snapshot it only selects
        /// PENDENT_DROP. selectStrategy runs first so the tab and buttons match. The check boxes
        /// are restored after it, and the closing updateOptionAvailability recomputes every row
        /// from the restored values. That pass also clears any restored tick the strategy does not
        /// allow, for example Force Arm Over on a strategy without an armover rise.
        /// </summary>
        private void restoreLastOptions()
        {
            if (lastOptions == null)
            {
                selectStrategy(ArmoverStrategy.PENDENT_DROP);
                return;
            }

            selectStrategy(lastOptions.Strategy);
            // Setting the radio buttons raises Checked, which runs sidewallElevationMode_Checked
            // and an availability update before the remaining values are back; the update at the
            // end of this method settles the final state.
            setSelectedSidewallElevationMode(lastOptions.SidewallElevationMode);
            cmbPipeSize.SelectedValue = lastOptions.PipeSize;
            // Catches a saved size that no longer matches any list item and falls back to the
            // default index.
            if (cmbPipeSize.SelectedValue == null)
            {
                cmbPipeSize.SelectedIndex = 2;
            }
            numDistance.Value = lastOptions.Distance;
            numFixedDistance.Value = lastOptions.FixedDistance;
            numFixedDistanceElevation.Value = lastOptions.FixedDistanceElevation;
            numTeeMargin.Value = lastOptions.TeeMargin;
            numTeeAdj.Value = lastOptions.TeeAdjustment;
            cbFixedDistanceToSprinkler.IsChecked = lastOptions.FixedDistanceToSprinkler;
            cbForceArmOver.IsChecked = lastOptions.ForceArmOver;
            cbAngleSprinkler.IsChecked = lastOptions.AngleSprinkler;
            cbConnectToElbow.IsChecked = lastOptions.ConnectToElbow;
            cbElbowAfterAdj.IsChecked = lastOptions.ElbowAfterAdjustment;
            // A saved value of zero or less counts as missing and is replaced by the localize
            // default for the current unit system. The flex size and the three flex segments below
            // follow the same rule, while the other numeric fields are restored as saved.
            numMaxAutoDistance.Value = lastOptions.MaxAutoDistance > 0d
                                       ? lastOptions.MaxAutoDistance
                                       : (convertMetricImperial.isMetric ? 1524 : 5);

            // If no loaded type carries the saved name, the first type selected by
            // loadFlexPipeTypes stays selected.
            if (!string.IsNullOrEmpty(lastOptions.FlexPipeTypeName) && cmbFlexPipeType.ItemsSource != null)
            {
                foreach (object item in cmbFlexPipeType.ItemsSource)
                {
                    FlexPipeType flexPipeType = item as FlexPipeType;
                    if (flexPipeType != null && flexPipeType.Name == lastOptions.FlexPipeTypeName)
                    {
                        cmbFlexPipeType.SelectedItem = flexPipeType;
                        break;
                    }
                }
            }

            cmbFlexPipeSize.SelectedValue = lastOptions.FlexPipeSize > 0
                                            ? lastOptions.FlexPipeSize
                                            : 2d / 24d;
            // Restored as saved; setFlexOptionAvailability, called from the closing update, may
            // still force the handoff back to UNION when the strategy has no elbow option.
            cmbFlexHandoff.SelectedValue = lastOptions.FlexHandoffType;
            cmbFlexSprinklerConnection.SelectedValue = lastOptions.FlexSprinklerConnectionType;
            numFlexSegment1.Value = lastOptions.FlexSegment1 > 0d
                                    ? lastOptions.FlexSegment1
                                    : (convertMetricImperial.isMetric ? 250 : 1);
            numFlexSegment2.Value = lastOptions.FlexSegment2 > 0d
                                    ? lastOptions.FlexSegment2
                                    : (convertMetricImperial.isMetric ? 250 : 1);
            numFlexSegment3.Value = lastOptions.FlexSegment3 > 0d
                                    ? lastOptions.FlexSegment3
                                    : (convertMetricImperial.isMetric ? 250 : 1);
            // Needed because the check boxes above were set in code, and setting IsChecked does
            // not raise Click, so their handlers did not refresh the rows.
            updateOptionAvailability();
        }

        /// <summary>
        /// Each call captures its own strategy argument, so every button selects its own enum value
        /// rather than a shared variable.
        /// </summary>
        private void wireStrategyButton(ActionButton button, ArmoverStrategy strategy)
        {
            button.Click += (s, e) => selectStrategy(strategy);
        }

        /// <summary>
        /// Sets units, limits, step, decimal places and a default Value on every numeric control
        /// for the active unit system. Metric uses steps of 1 with no decimals, imperial steps of
        /// 0.5 with two decimals. Every Value set here replaces what the control held, so this must
        /// run before restoreLastOptions. Distance fields use strFeetMM units and the two tee
        /// fields use strInch, which is why createArmoverOptions converts the two kinds
        /// differently.
        /// </summary>
        private void localize()
        {
            this.updateStrategyImages();
            numDistance.Units = convertMetricImperial.strFeetMM;
            numDistance.MinValue = convertMetricImperial.isMetric ? 10 : 0.50;
            numDistance.MaxValue = convertMetricImperial.isMetric ? 1200 : 48;
            numDistance.Value = convertMetricImperial.isMetric ? 250 : 1;
            numDistance.Increment = convertMetricImperial.isMetric ? 1 : 0.5;
            numDistance.DecimalPlaces = convertMetricImperial.isMetric ? 0 : 2;

            numFixedDistance.Units = convertMetricImperial.strFeetMM;
            numFixedDistance.MinValue = convertMetricImperial.isMetric ? 0 : 0;
            numFixedDistance.MaxValue = convertMetricImperial.isMetric ? 1200 : 48;
            numFixedDistance.Value = convertMetricImperial.isMetric ? 250 : 1;
            numFixedDistance.Increment = convertMetricImperial.isMetric ? 1 : 0.5;
            numFixedDistance.DecimalPlaces = convertMetricImperial.isMetric ? 0 : 2;

            numFixedDistanceElevation.Units = convertMetricImperial.strFeetMM;
            numFixedDistanceElevation.MinValue = convertMetricImperial.isMetric ? 0 : 0;
            numFixedDistanceElevation.MaxValue = convertMetricImperial.isMetric ? 5486.4 : 48;
            numFixedDistanceElevation.Value = convertMetricImperial.isMetric ? 2743 : 9;
            numFixedDistanceElevation.Increment = convertMetricImperial.isMetric ? 1 : 0.5;
            numFixedDistanceElevation.DecimalPlaces = convertMetricImperial.isMetric ? 0 : 2;

            numMaxAutoDistance.Units = convertMetricImperial.strFeetMM;
            numMaxAutoDistance.MinValue = convertMetricImperial.isMetric ? 10 : 0.50;
            numMaxAutoDistance.MaxValue = convertMetricImperial.isMetric ? 15240 : 50;
            numMaxAutoDistance.Value = convertMetricImperial.isMetric ? 1524 : 5;
            numMaxAutoDistance.Increment = convertMetricImperial.isMetric ? 1 : 0.5;
            numMaxAutoDistance.DecimalPlaces = convertMetricImperial.isMetric ? 0 : 2;

            numFlexSegment1.Units = convertMetricImperial.strFeetMM;
            numFlexSegment1.MinValue = convertMetricImperial.isMetric ? 10 : 0.50;
            numFlexSegment1.MaxValue = convertMetricImperial.isMetric ? 1200 : 48;
            numFlexSegment1.Value = convertMetricImperial.isMetric ? 250 : 1;
            numFlexSegment1.Increment = convertMetricImperial.isMetric ? 1 : 0.5;
            numFlexSegment1.DecimalPlaces = convertMetricImperial.isMetric ? 0 : 2;

            numFlexSegment2.Units = convertMetricImperial.strFeetMM;
            numFlexSegment2.MinValue = convertMetricImperial.isMetric ? 10 : 0.50;
            numFlexSegment2.MaxValue = convertMetricImperial.isMetric ? 1200 : 48;
            numFlexSegment2.Value = convertMetricImperial.isMetric ? 250 : 1;
            numFlexSegment2.Increment = convertMetricImperial.isMetric ? 1 : 0.5;
            numFlexSegment2.DecimalPlaces = convertMetricImperial.isMetric ? 0 : 2;

            numFlexSegment3.Units = convertMetricImperial.strFeetMM;
            numFlexSegment3.MinValue = convertMetricImperial.isMetric ? 10 : 0.50;
            numFlexSegment3.MaxValue = convertMetricImperial.isMetric ? 1200 : 48;
            numFlexSegment3.Value = convertMetricImperial.isMetric ? 250 : 1;
            numFlexSegment3.Increment = convertMetricImperial.isMetric ? 1 : 0.5;
            numFlexSegment3.DecimalPlaces = convertMetricImperial.isMetric ? 0 : 2;

            // Tee adjustment and tee margin are the only controls in inch units;
            // createArmoverOptions sends them through MmToInch and divides by 12 instead of using
            // MmToFeet.
            numTeeAdj.Units = convertMetricImperial.strInch;
            numTeeAdj.MinValue = convertMetricImperial.isMetric ? 25 : 1;
            numTeeAdj.MaxValue = convertMetricImperial.isMetric ? 1200 : 48;
            numTeeAdj.Value = convertMetricImperial.isMetric ? 25 : 1;
            numTeeAdj.Increment = convertMetricImperial.isMetric ? 1 : 0.5;
            numTeeAdj.DecimalPlaces = convertMetricImperial.isMetric ? 0 : 2;

            numTeeMargin.Units = convertMetricImperial.strInch;
            numTeeMargin.MinValue = convertMetricImperial.isMetric ? 25 : 1;
            numTeeMargin.MaxValue = convertMetricImperial.isMetric ? 1200 : 48;
            numTeeMargin.Value = convertMetricImperial.isMetric ? 25 : 1;
            numTeeMargin.Increment = convertMetricImperial.isMetric ? 1 : 0.5;
            numTeeMargin.DecimalPlaces = convertMetricImperial.isMetric ? 0 : 2;
        }

        /// <summary>
        /// The same pair of values localize assigns as the elevation default; it is used to fill an
        /// elevation field that becomes relevant while holding zero.
        /// </summary>
        private double getDefaultArmoverElevationValue()
        {
            return convertMetricImperial.isMetric ? 2743 : 9;
        }

        /// <summary>
        /// SelectionChanged is a routed event that bubbles, so combo boxes inside the tab content
        /// also raise it here; the Source check keeps only changes on the tab control itself. A new
        /// tab selects its first strategy only when the current strategy belongs to another group.
        /// So when selectStrategy calls updateTabForStrategy and fires this handler again, the
        /// strategy already matches and no loop starts.
        /// </summary>
        private void tabSprinklerType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.Source != tabSprinklerType)
            {
                return;
            }

            // Tab order is pendent, upright, sidewall, pendent flex, upright flex, sidewall flex,
            // matching updateTabForStrategy; any other index leaves the strategy unchanged.
            if (tabSprinklerType.SelectedIndex == 0 && !isPendentStrategy(selectedStrategy))
            {
                selectStrategy(ArmoverStrategy.PENDENT_DROP);
            }
            else if (tabSprinklerType.SelectedIndex == 1 && !isUprightStrategy(selectedStrategy))
            {
                selectStrategy(ArmoverStrategy.UPRIGHT_DROP);
            }
            else if (tabSprinklerType.SelectedIndex == 2 && !isSidewallStrategy(selectedStrategy))
            {
                selectStrategy(ArmoverStrategy.SIDEWALL_DIRECT_PIPE);
            }
            else if (tabSprinklerType.SelectedIndex == 3 && !isPendentFlexStrategy(selectedStrategy))
            {
                selectStrategy(ArmoverStrategy.PENDENT_FLEX_DROP);
            }
            else if (tabSprinklerType.SelectedIndex == 4 && !isUprightFlexStrategy(selectedStrategy))
            {
                selectStrategy(ArmoverStrategy.UPRIGHT_FLEX_DROP);
            }
            else if (tabSprinklerType.SelectedIndex == 5 && !isSidewallFlexStrategy(selectedStrategy))
            {
                selectStrategy(ArmoverStrategy.SIDEWALL_FLEX_DIRECT_PIPE);
            }
        }

        /// <summary>
        /// Every strategy change goes through here. It stores the choice, clears all buttons and
        /// marks exactly one Selected, moves the tab to the strategy's group, then rebuilds option
        /// availability and images. selectedStrategy is assigned before the tab changes, so the tab
        /// handler sees the new value and does not choose a different strategy.
        /// </summary>
        private void selectStrategy(ArmoverStrategy strategy)
        {
            selectedStrategy = strategy;
            foreach (ActionButton button in getStrategyButtons())
            {
                button.Selected = false;
            }
            getStrategyButton(strategy).Selected = true;
            updateTabForStrategy(strategy);
            updateOptionAvailability();
            updateStrategyImages();
        }

        /// <summary>
        /// All 23 strategy buttons, used to clear every Selected flag before the chosen button is
        /// marked.
        /// </summary>
        private ActionButton[] getStrategyButtons()
        {
            return new[]
            {
                btnPendentDrop,
                btnPendentOverDown,
                btnPendentUpOverDown,
                btnPendentSprinklerToTee,
                btnUprightDrop,
                btnUprightOverUp,
                btnUprightUpOverUp,
                btnUprightDownOverUp,
                btnUprightSprinklerToTee,
                btnSidewallDirectPipe,
                btnSidewallUpOver,
                btnSidewallDownOver,
                btnSidewallSprinklerToTee,
                btnPendentFlexDrop,
                btnPendentFlexOverDown,
                btnPendentFlexUpOverDown,
                btnUprightFlexDrop,
                btnUprightFlexOverUp,
                btnUprightFlexUpOverUp,
                btnUprightFlexDownOverUp,
                btnSidewallFlexDirectPipe,
                btnSidewallFlexUpOver,
                btnSidewallFlexDownOver
            };
        }

        /// <summary>
        /// PENDENT_DROP has no explicit test; it and any value not listed fall through to
        /// btnPendentDrop.
        /// </summary>
        private ActionButton getStrategyButton(ArmoverStrategy strategy)
        {
            if (strategy == ArmoverStrategy.PENDENT_OVER_DOWN) return btnPendentOverDown;
            if (strategy == ArmoverStrategy.PENDENT_UP_OVER_DOWN) return btnPendentUpOverDown;
            if (strategy == ArmoverStrategy.PENDENT_SPRINKLER_TO_TEE) return btnPendentSprinklerToTee;
            if (strategy == ArmoverStrategy.UPRIGHT_DROP) return btnUprightDrop;
            if (strategy == ArmoverStrategy.UPRIGHT_OVER_UP) return btnUprightOverUp;
            if (strategy == ArmoverStrategy.UPRIGHT_UP_OVER_UP) return btnUprightUpOverUp;
            if (strategy == ArmoverStrategy.UPRIGHT_DOWN_OVER_UP) return btnUprightDownOverUp;
            if (strategy == ArmoverStrategy.UPRIGHT_SPRINKLER_TO_TEE) return btnUprightSprinklerToTee;
            if (strategy == ArmoverStrategy.SIDEWALL_DIRECT_PIPE) return btnSidewallDirectPipe;
            if (strategy == ArmoverStrategy.SIDEWALL_UP_OVER) return btnSidewallUpOver;
            if (strategy == ArmoverStrategy.SIDEWALL_DOWN_OVER) return btnSidewallDownOver;
            if (strategy == ArmoverStrategy.SIDEWALL_SPRINKLER_TO_TEE) return btnSidewallSprinklerToTee;
            if (strategy == ArmoverStrategy.PENDENT_FLEX_DROP) return btnPendentFlexDrop;
            if (strategy == ArmoverStrategy.PENDENT_FLEX_OVER_DOWN) return btnPendentFlexOverDown;
            if (strategy == ArmoverStrategy.PENDENT_FLEX_UP_OVER_DOWN) return btnPendentFlexUpOverDown;
            if (strategy == ArmoverStrategy.UPRIGHT_FLEX_DROP) return btnUprightFlexDrop;
            if (strategy == ArmoverStrategy.UPRIGHT_FLEX_OVER_UP) return btnUprightFlexOverUp;
            if (strategy == ArmoverStrategy.UPRIGHT_FLEX_UP_OVER_UP) return btnUprightFlexUpOverUp;
            if (strategy == ArmoverStrategy.UPRIGHT_FLEX_DOWN_OVER_UP) return btnUprightFlexDownOverUp;
            if (strategy == ArmoverStrategy.SIDEWALL_FLEX_DIRECT_PIPE) return btnSidewallFlexDirectPipe;
            if (strategy == ArmoverStrategy.SIDEWALL_FLEX_UP_OVER) return btnSidewallFlexUpOver;
            if (strategy == ArmoverStrategy.SIDEWALL_FLEX_DOWN_OVER) return btnSidewallFlexDownOver;

            return btnPendentDrop;
        }

        /// <summary>
        /// Picks the tab from the strategy's group. The final else covers sidewall flex and
        /// anything outside the first five groups, and setting SelectedIndex raises
        /// tabSprinklerType_SelectionChanged.
        /// </summary>
        private void updateTabForStrategy(ArmoverStrategy strategy)
        {
            if (isPendentStrategy(strategy))
            {
                tabSprinklerType.SelectedIndex = 0;
            }
            else if (isUprightStrategy(strategy))
            {
                tabSprinklerType.SelectedIndex = 1;
            }
            else if (isSidewallStrategy(strategy))
            {
                tabSprinklerType.SelectedIndex = 2;
            }
            else if (isPendentFlexStrategy(strategy))
            {
                tabSprinklerType.SelectedIndex = 3;
            }
            else if (isUprightFlexStrategy(strategy))
            {
                tabSprinklerType.SelectedIndex = 4;
            }
            else
            {
                tabSprinklerType.SelectedIndex = 5;
            }
        }

        /// <summary>
        /// The six group predicates split the 23 strategies into disjoint sets: 4 pendent, 3
        /// pendent flex, 5 upright, 4 upright flex, 4 sidewall and 3 sidewall flex. Tab selection,
        /// sprinkler type and the flex checks all rely on each strategy falling into exactly one
        /// set.
        /// </summary>
        private bool isPendentStrategy(ArmoverStrategy strategy)
        {
            return strategy == ArmoverStrategy.PENDENT_DROP ||
                   strategy == ArmoverStrategy.PENDENT_OVER_DOWN ||
                   strategy == ArmoverStrategy.PENDENT_UP_OVER_DOWN ||
                   strategy == ArmoverStrategy.PENDENT_SPRINKLER_TO_TEE;
        }

        private bool isPendentFlexStrategy(ArmoverStrategy strategy)
        {
            return strategy == ArmoverStrategy.PENDENT_FLEX_DROP ||
                   strategy == ArmoverStrategy.PENDENT_FLEX_OVER_DOWN ||
                   strategy == ArmoverStrategy.PENDENT_FLEX_UP_OVER_DOWN;
        }

        private bool isUprightStrategy(ArmoverStrategy strategy)
        {
            return strategy == ArmoverStrategy.UPRIGHT_DROP ||
                   strategy == ArmoverStrategy.UPRIGHT_OVER_UP ||
                   strategy == ArmoverStrategy.UPRIGHT_UP_OVER_UP ||
                   strategy == ArmoverStrategy.UPRIGHT_DOWN_OVER_UP ||
                   strategy == ArmoverStrategy.UPRIGHT_SPRINKLER_TO_TEE;
        }

        private bool isUprightFlexStrategy(ArmoverStrategy strategy)
        {
            return strategy == ArmoverStrategy.UPRIGHT_FLEX_DROP ||
                   strategy == ArmoverStrategy.UPRIGHT_FLEX_OVER_UP ||
                   strategy == ArmoverStrategy.UPRIGHT_FLEX_UP_OVER_UP ||
                   strategy == ArmoverStrategy.UPRIGHT_FLEX_DOWN_OVER_UP;
        }

        private bool isSidewallStrategy(ArmoverStrategy strategy)
        {
            return strategy == ArmoverStrategy.SIDEWALL_DIRECT_PIPE ||
                   strategy == ArmoverStrategy.SIDEWALL_UP_OVER ||
                   strategy == ArmoverStrategy.SIDEWALL_DOWN_OVER ||
                   strategy == ArmoverStrategy.SIDEWALL_SPRINKLER_TO_TEE;
        }

        private bool isSidewallFlexStrategy(ArmoverStrategy strategy)
        {
            return strategy == ArmoverStrategy.SIDEWALL_FLEX_DIRECT_PIPE ||
                   strategy == ArmoverStrategy.SIDEWALL_FLEX_UP_OVER ||
                   strategy == ArmoverStrategy.SIDEWALL_FLEX_DOWN_OVER;
        }

        /// <summary>
        /// True for any of the ten flex strategies. It reads selectedStrategy instead of taking a
        /// parameter, unlike the group predicates.
        /// </summary>
        private bool isFlexStrategy()
        {
            return isPendentFlexStrategy(selectedStrategy) ||
                   isUprightFlexStrategy(selectedStrategy) ||
                   isSidewallFlexStrategy(selectedStrategy);
        }

        /// <summary>
        /// The three sprinkler-to-tee strategies, one per non-flex group. They hide the pipe size
        /// row, the fixed distance row, the armover options and the tee rows.
        /// </summary>
        private bool isSprinklerToTeeStrategy()
        {
            return selectedStrategy == ArmoverStrategy.PENDENT_SPRINKLER_TO_TEE ||
                   selectedStrategy == ArmoverStrategy.UPRIGHT_SPRINKLER_TO_TEE ||
                   selectedStrategy == ArmoverStrategy.SIDEWALL_SPRINKLER_TO_TEE;
        }

        /// <summary>
        /// Decides whether the rise or drop row appears: true only for PENDENT_UP_OVER_DOWN,
        /// UPRIGHT_UP_OVER_UP, UPRIGHT_DOWN_OVER_UP, SIDEWALL_UP_OVER and SIDEWALL_DOWN_OVER. Plain
        /// over-down, over-up, drops, direct pipe, sprinkler-to-tee and every flex strategy return
        /// false.
        /// </summary>
        private bool usesArmoverRise()
        {
            if (isFlexStrategy())
            {
                return false;
            }

            return selectedStrategy == ArmoverStrategy.PENDENT_UP_OVER_DOWN ||
                   selectedStrategy == ArmoverStrategy.UPRIGHT_UP_OVER_UP ||
                   selectedStrategy == ArmoverStrategy.UPRIGHT_DOWN_OVER_UP ||
                   selectedStrategy == ArmoverStrategy.SIDEWALL_UP_OVER ||
                   selectedStrategy == ArmoverStrategy.SIDEWALL_DOWN_OVER;
        }

        /// <summary>
        /// Fixed distance to sprinkler applies to every non-flex strategy except sprinkler-to-tee,
        /// which is ten of the 23.
        /// </summary>
        private bool usesFixedDistance()
        {
            return !isSprinklerToTeeStrategy() && !isFlexStrategy();
        }

        /// <summary>
        /// Number of flex segment inputs shown: 0 when the strategy is not flex and 1 for the three
        /// flex drop or direct strategies. It is 2 for pendent over-down, upright over-up and both
        /// sidewall flex up-over and down-over, and 3 for the rest. Example:
        /// UPRIGHT_FLEX_DOWN_OVER_UP misses both tests and returns 3, like
        /// PENDENT_FLEX_UP_OVER_DOWN and UPRIGHT_FLEX_UP_OVER_UP.
        /// </summary>
        private int getFlexSegmentCount()
        {
            if (!isFlexStrategy())
            {
                return 0;
            }

            if (selectedStrategy == ArmoverStrategy.PENDENT_FLEX_DROP ||
                selectedStrategy == ArmoverStrategy.UPRIGHT_FLEX_DROP ||
                selectedStrategy == ArmoverStrategy.SIDEWALL_FLEX_DIRECT_PIPE)
            {
                return 1;
            }

            if (selectedStrategy == ArmoverStrategy.PENDENT_FLEX_OVER_DOWN ||
                selectedStrategy == ArmoverStrategy.UPRIGHT_FLEX_OVER_UP ||
                selectedStrategy == ArmoverStrategy.SIDEWALL_FLEX_UP_OVER ||
                selectedStrategy == ArmoverStrategy.SIDEWALL_FLEX_DOWN_OVER)
            {
                return 2;
            }

            return 3;
        }

        /// <summary>
        /// Shows or collapses the flex rows and enables their controls together. For flex
        /// strategies without an elbow option, such as PENDENT_FLEX_DROP, the handoff is disabled
        /// and set to UNION; when that changes the value it fires cmbFlexHandoff_SelectionChanged
        /// and the images refresh. Segment rows are shown up to getFlexSegmentCount, so
        /// SIDEWALL_FLEX_UP_OVER shows segments 1 and 2 and hides 3. Hidden controls keep their
        /// values.
        /// </summary>
        private void setFlexOptionAvailability(bool enabled)
        {
            bool elbowAvailable = flexStrategyCanUseElbow();

            spFlexPipeType.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
            spFlexPipeSize.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
            spFlexHandoff.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
            spFlexSprinklerConnection.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;

            lblFlexPipeType.IsEnabled = enabled;
            cmbFlexPipeType.IsEnabled = enabled;
            lblFlexPipeSize.IsEnabled = enabled;
            cmbFlexPipeSize.IsEnabled = enabled;
            lblFlexHandoff.IsEnabled = enabled;
            cmbFlexHandoff.IsEnabled = enabled && elbowAvailable;
            if (enabled && !elbowAvailable)
            {
                cmbFlexHandoff.SelectedValue = ArmoverFlexHandoffType.UNION;
            }
            lblFlexSprinklerConnection.IsEnabled = enabled;
            cmbFlexSprinklerConnection.IsEnabled = enabled;

            int segmentCount = getFlexSegmentCount();
            spFlexSegment1.Visibility = enabled && segmentCount >= 1 ? Visibility.Visible : Visibility.Collapsed;
            spFlexSegment2.Visibility = enabled && segmentCount >= 2 ? Visibility.Visible : Visibility.Collapsed;
            spFlexSegment3.Visibility = enabled && segmentCount >= 3 ? Visibility.Visible : Visibility.Collapsed;

            lblFlexSegment1.IsEnabled = enabled && segmentCount >= 1;
            numFlexSegment1.IsEnabled = enabled && segmentCount >= 1;
            lblFlexSegment2.IsEnabled = enabled && segmentCount >= 2;
            numFlexSegment2.IsEnabled = enabled && segmentCount >= 2;
            lblFlexSegment3.IsEnabled = enabled && segmentCount >= 3;
            numFlexSegment3.IsEnabled = enabled && segmentCount >= 3;

            // Relabels segment 1 whenever flex options become visible, since its label depends on
            // the strategy just chosen.
            if (enabled)
            {
                RefreshTranslations("");
            }
        }

        /// <summary>
        /// Seven flex strategies allow an elbow handoff: every flex strategy except
        /// PENDENT_FLEX_DROP, UPRIGHT_FLEX_DROP and SIDEWALL_FLEX_DIRECT_PIPE.
        /// </summary>
        private bool flexStrategyCanUseElbow()
        {
            return selectedStrategy == ArmoverStrategy.PENDENT_FLEX_OVER_DOWN ||
                   selectedStrategy == ArmoverStrategy.PENDENT_FLEX_UP_OVER_DOWN ||
                   selectedStrategy == ArmoverStrategy.UPRIGHT_FLEX_OVER_UP ||
                   selectedStrategy == ArmoverStrategy.UPRIGHT_FLEX_UP_OVER_UP ||
                   selectedStrategy == ArmoverStrategy.UPRIGHT_FLEX_DOWN_OVER_UP ||
                   selectedStrategy == ArmoverStrategy.SIDEWALL_FLEX_UP_OVER ||
                   selectedStrategy == ArmoverStrategy.SIDEWALL_FLEX_DOWN_OVER;
        }

        /// <summary>
        /// Same pair as usesSidewallElevationMode; among the non-flex sidewall strategies only
        /// these two leave Connect to elbow available.
        /// </summary>
        private bool sidewallCanConnectToElbow()
        {
            return selectedStrategy == ArmoverStrategy.SIDEWALL_UP_OVER ||
                   selectedStrategy == ArmoverStrategy.SIDEWALL_DOWN_OVER;
        }

        /// <summary>
        /// Only sidewall up-over and down-over show the elevation-mode radios, and only they read
        /// them in createArmoverOptions; other rise strategies use Force Arm Over instead.
        /// </summary>
        private bool usesSidewallElevationMode()
        {
            return selectedStrategy == ArmoverStrategy.SIDEWALL_UP_OVER ||
                   selectedStrategy == ArmoverStrategy.SIDEWALL_DOWN_OVER;
        }

        /// <summary>
        /// B is checked first, then D, so B wins if both are somehow checked. With neither checked,
        /// including when no radio is checked at all, the result is MAINTAIN_EXISTING.
        /// </summary>
        private ArmoverSidewallElevationMode getSelectedSidewallElevationMode()
        {
            if (rbUseBDimension.IsChecked == true)
            {
                return ArmoverSidewallElevationMode.B_DIMENSION;
            }

            if (rbUseDDimension.IsChecked == true)
            {
                return ArmoverSidewallElevationMode.D_DIMENSION;
            }

            return ArmoverSidewallElevationMode.MAINTAIN_EXISTING;
        }

        private void setSelectedSidewallElevationMode(ArmoverSidewallElevationMode mode)
        {
            // Assigns all three radios so exactly one is checked for each mode; the radio that
            // becomes checked raises Checked and runs sidewallElevationMode_Checked.
            rbMaintainExistingHswElevation.IsChecked = mode == ArmoverSidewallElevationMode.MAINTAIN_EXISTING;
            rbUseBDimension.IsChecked = mode == ArmoverSidewallElevationMode.B_DIMENSION;
            rbUseDDimension.IsChecked = mode == ArmoverSidewallElevationMode.D_DIMENSION;
        }

        /// <summary>
        /// Strategies whose picture has an elbow variant, 14 in all: the seven non-flex over,
        /// up-over and down-over strategies plus the seven elbow-capable flex strategies.
        /// setStrategyImage uses this so drops, direct pipes and sprinkler-to-tee always get their
        /// plain picture whatever the elbow settings say.
        /// </summary>
        private bool strategyCanConnectToElbow(ArmoverStrategy strategy)
        {
            return strategy == ArmoverStrategy.PENDENT_OVER_DOWN ||
                   strategy == ArmoverStrategy.PENDENT_UP_OVER_DOWN ||
                   strategy == ArmoverStrategy.UPRIGHT_OVER_UP ||
                   strategy == ArmoverStrategy.UPRIGHT_UP_OVER_UP ||
                   strategy == ArmoverStrategy.UPRIGHT_DOWN_OVER_UP ||
                   strategy == ArmoverStrategy.SIDEWALL_UP_OVER ||
                   strategy == ArmoverStrategy.SIDEWALL_DOWN_OVER ||
                   strategy == ArmoverStrategy.PENDENT_FLEX_OVER_DOWN ||
                   strategy == ArmoverStrategy.PENDENT_FLEX_UP_OVER_DOWN ||
                   strategy == ArmoverStrategy.UPRIGHT_FLEX_OVER_UP ||
                   strategy == ArmoverStrategy.UPRIGHT_FLEX_UP_OVER_UP ||
                   strategy == ArmoverStrategy.UPRIGHT_FLEX_DOWN_OVER_UP ||
                   strategy == ArmoverStrategy.SIDEWALL_FLEX_UP_OVER ||
                   strategy == ArmoverStrategy.SIDEWALL_FLEX_DOWN_OVER;
        }

        /// <summary>
        /// Collapsing the row also disables it, but createArmoverOptions reads cmbPipeSize for
        /// every strategy whether or not this row is shown.
        /// </summary>
        private void setPipeSizeRow(bool enabled)
        {
            spPipeSize.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
            lblPipeSize.IsEnabled = enabled;
            cmbPipeSize.IsEnabled = enabled;
        }

        /// <summary>
        /// Clearing the tick on disable stops a stale value from reaching createArmoverOptions or
        /// the saved snapshot for a strategy without a fixed distance. The distance field appears
        /// only when the row is enabled and the box is ticked. cbFixedDistanceToSprinkler_Click
        /// reruns this through updateOptionAvailability, so ticking the box reveals the field.
        /// </summary>
        private void setFixedDistanceRow(bool enabled)
        {
            spFixedDistanceToSprinkler.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
            lblFixedDistanceToSprinkler.IsEnabled = enabled;
            cbFixedDistanceToSprinkler.IsEnabled = enabled;
            if (!enabled)
            {
                cbFixedDistanceToSprinkler.IsChecked = false;
            }

            bool enableDistance = enabled && cbFixedDistanceToSprinkler.IsChecked == true;
            spDistance.Visibility = enableDistance ? Visibility.Visible : Visibility.Collapsed;
            lblDistance.IsEnabled = enableDistance;
            numDistance.IsEnabled = enableDistance;
        }

        /// <summary>
        /// The tee margin, tee adjustment and elbow-after-adjustment rows always switch together.
        /// createArmoverOptions still reads the margin and adjustment while they are hidden, but
        /// elbow_back also needs its box enabled.
        /// </summary>
        private void setTeeMarginRow(bool enabled)
        {
            spTeeMargin.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
            spTeeAdjustment.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
            spElbowAfterAdjustment.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
            lblTeeMargin.IsEnabled = enabled;
            numTeeMargin.IsEnabled = enabled;
            lblTeeAdj.IsEnabled = enabled;
            numTeeAdj.IsEnabled = enabled;
            lblElbowAfterAdj.IsEnabled = enabled;
            cbElbowAfterAdj.IsEnabled = enabled;
        }

        /// <summary>
        /// Controls the angle-sprinkler and connect-to-elbow rows. For the four non-flex sidewall
        /// strategies the angle row is hidden and disabled but forced to checked. Connect to elbow
        /// is available for non-sidewall strategies and for sidewall up-over and down-over.
        /// Whenever it ends up disabled it is unchecked, so for SIDEWALL_DIRECT_PIPE a tick left
        /// from an earlier strategy cannot reach connect_sprinkler_to_elbow or the pictures.
        /// </summary>
        private void setArmoverOptionAvailability(bool enabled)
        {
            bool isSidewallArmover = isSidewallStrategy(selectedStrategy);
            spAngleSprinkler.Visibility = enabled && !isSidewallArmover ? Visibility.Visible : Visibility.Collapsed;
            spConnectToElbow.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;

            // The label and box are made visible one by one; whether they actually show depends on
            // spAngleSprinkler, set above.
            lblAngleSprinkler.Visibility = Visibility.Visible;
            cbAngleSprinkler.Visibility = Visibility.Visible;
            lblAngleSprinkler.IsEnabled = enabled && !isSidewallArmover;
            cbAngleSprinkler.IsEnabled = enabled && !isSidewallArmover;
            if (isSidewallArmover)
            {
                cbAngleSprinkler.IsChecked = true;
            }

            bool canConnectToElbow = enabled && (!isSidewallArmover || sidewallCanConnectToElbow());
            lblConnectToElbow.IsEnabled = canConnectToElbow;
            cbConnectToElbow.IsEnabled = canConnectToElbow;
            if (!cbConnectToElbow.IsEnabled)
            {
                cbConnectToElbow.IsChecked = false;
            }
        }

        /// <summary>
        /// Lays out the rise row. Ordinary rise strategies show Force Arm Over, and ticking it
        /// reveals the elevation field, while sidewall up-over and down-over show the mode radios
        /// instead. For SIDEWALL_UP_OVER, MAINTAIN_EXISTING leaves both the horizontal distance and
        /// the elevation off, and B_DIMENSION enables the distance. D_DIMENSION shows the elevation
        /// and disables the distance. For PENDENT_UP_OVER_DOWN the distance is always enabled and
        /// the elevation shows only with Force Arm Over ticked.
        /// </summary>
        private void setArmoverRiseRow(bool enabled)
        {
            bool showSidewallElevationMode = usesSidewallElevationMode();
            ArmoverSidewallElevationMode sidewallMode = getSelectedSidewallElevationMode();
            bool enableHorizontalDistance = enabled && (!showSidewallElevationMode ||
                                                        sidewallMode == ArmoverSidewallElevationMode.B_DIMENSION);

            spFixedDistance.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
            spForceArmOver.Visibility = enabled && !showSidewallElevationMode ? Visibility.Visible : Visibility.Collapsed;
            spSidewallElevationMode.Visibility = enabled && showSidewallElevationMode ? Visibility.Visible : Visibility.Collapsed;

            bool enableFixedDistance;
            if (!enabled)
            {
                enableFixedDistance = false;
            }
            else if (showSidewallElevationMode)
            {
                enableFixedDistance = sidewallMode == ArmoverSidewallElevationMode.D_DIMENSION;
            }
            else
            {
                enableFixedDistance = cbForceArmOver.IsChecked == true;
            }
            bool showElevation = enableFixedDistance;
            spElevation.Visibility = showElevation ? Visibility.Visible : Visibility.Collapsed;

            lblFixedDistance.IsEnabled = enableHorizontalDistance;
            numFixedDistance.IsEnabled = enableHorizontalDistance;
            lblForceArmOver.IsEnabled = enabled && !showSidewallElevationMode;
            cbForceArmOver.IsEnabled = enabled && !showSidewallElevationMode;
            lblSidewallElevationMode.IsEnabled = enabled && showSidewallElevationMode;
            rbMaintainExistingHswElevation.IsEnabled = enabled && showSidewallElevationMode;
            rbUseBDimension.IsEnabled = enabled && showSidewallElevationMode;
            rbUseDDimension.IsEnabled = enabled && showSidewallElevationMode;
            lblElevation.IsEnabled = showElevation;
            numFixedDistanceElevation.IsEnabled = showElevation;
            // With the row off, Force Arm Over is also cleared. createArmoverOptions checks both
            // IsEnabled and IsChecked, and the saved snapshot only sees IsChecked.
            if (!enabled)
            {
                cbForceArmOver.IsChecked = false;
                numFixedDistance.IsEnabled = false;
                numFixedDistanceElevation.IsEnabled = false;
                lblElevation.IsEnabled = false;
            }
        }

        /// <summary>
        /// Recomputes every option row from selectedStrategy and the current check boxes. It runs
        /// after each strategy change and from the handlers of controls that affect other rows.
        /// usesUpright is true only for PENDENT_DROP and UPRIGHT_DROP, and for those two it
        /// switches off both the armover options and the tee rows, alongside the tee and flex
        /// flags.
        /// </summary>
        private void updateOptionAvailability()
        {
            bool usesTeeOrSprinkler = isSprinklerToTeeStrategy();
            bool usesFlex = isFlexStrategy();
            bool showPipeSize = !usesTeeOrSprinkler;
            bool showFixedDistance = usesFixedDistance();
            bool usesSideWall = isSidewallStrategy(selectedStrategy) || isSidewallFlexStrategy(selectedStrategy);
            bool usesUpright = selectedStrategy == ArmoverStrategy.PENDENT_DROP || selectedStrategy == ArmoverStrategy.UPRIGHT_DROP;
            // Only UPRIGHT_DOWN_OVER_UP and SIDEWALL_DOWN_OVER get the Drop caption; every other
            // strategy gets Rise, even where the row is hidden.
            lblFixedDistance.Text = selectedStrategy == ArmoverStrategy.UPRIGHT_DOWN_OVER_UP ||
                                    selectedStrategy == ArmoverStrategy.SIDEWALL_DOWN_OVER
                                    ? "Fixed Armover Drop"
                                    : "Fixed Armover Rise";
            bool showRise = usesArmoverRise();

            // setArmoverOptionAvailability may clear Connect to elbow here, before the block below
            // assigns the two check boxes again for the strategy group.
            setPipeSizeRow(showPipeSize);
            setFixedDistanceRow(showFixedDistance);
            setArmoverRiseRow(showRise);
            setArmoverOptionAvailability(!usesTeeOrSprinkler && !usesFlex && (!usesUpright || usesSideWall));
            setTeeMarginRow(!usesTeeOrSprinkler && !usesUpright && !usesFlex);
            setFlexOptionAvailability(usesFlex);

            lblMaxAutoDistance.IsEnabled = true;
            numMaxAutoDistance.IsEnabled = true;
            // These final values override what the row setters left. Tee and flex strategies clear
            // both boxes, and the two drops force angled on and connect off. For the rest, an
            // indeterminate angle box becomes checked while an unchecked one stays unchecked.
            // Example: going from UPRIGHT_DROP to PENDENT_OVER_DOWN keeps the angle box ticked
            // from the drop, since true stays true.
            if (usesTeeOrSprinkler || usesFlex)
            {
                cbAngleSprinkler.IsChecked = false;
                cbConnectToElbow.IsChecked = false;
            }
            else if (usesUpright)
            {
                cbAngleSprinkler.IsChecked = true;
                cbConnectToElbow.IsChecked = false;
            }
            else if (cbAngleSprinkler.IsChecked != false)
            {
                cbAngleSprinkler.IsChecked = true;
            }
            updateStrategyImages();
        }

        private void cbForceArmOver_Click(object sender, EventArgs e)
        {
            // Ticking Force Arm Over while the elevation is zero fills in the default, so the
            // field setArmoverRiseRow is about to reveal does not start at 0; a non-zero value is
            // kept.
            if (cbForceArmOver.IsChecked == true && numFixedDistanceElevation.Value == 0d)
            {
                numFixedDistanceElevation.Value = getDefaultArmoverElevationValue();
            }

            updateOptionAvailability();
        }

        private void sidewallElevationMode_Checked(object sender, RoutedEventArgs e)
        {
            // Choosing D reveals the elevation field, so a zero elevation gets the same default.
            // Only Checked is handled, so each mode change runs this once, for the newly checked
            // radio.
            if (rbUseDDimension.IsChecked == true && numFixedDistanceElevation.Value == 0d)
            {
                numFixedDistanceElevation.Value = getDefaultArmoverElevationValue();
            }

            updateOptionAvailability();
        }

        private void cbFixedDistanceToSprinkler_Click(object sender, EventArgs e)
        {
            // The tick decides whether the distance field is shown, so the rows are recomputed.
            updateOptionAvailability();
        }

        private void cbConnectToElbow_Click(object sender, EventArgs e)
        {
            // Connect to elbow only changes the pictures here; its value is read again when a
            // create button builds the options.
            updateStrategyImages();
        }

        private void cmbFlexHandoff_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A handoff change only swaps the flex button pictures between their plain and elbow
            // variants.
            updateStrategyImages();
        }

        /// <summary>
        /// Refreshes the picture on all 23 strategy buttons. Non-flex buttons follow the Connect to
        /// elbow box and flex buttons follow whether the handoff is ELBOW. The type test before the
        /// cast treats a null or non-enum SelectedValue as not elbow instead of throwing.
        /// </summary>
        private void updateStrategyImages()
        {
            bool connectToElbow = cbConnectToElbow.IsChecked == true;
            bool flexHandoffElbow = cmbFlexHandoff.SelectedValue is ArmoverFlexHandoffType &&
                                    (ArmoverFlexHandoffType)cmbFlexHandoff.SelectedValue == ArmoverFlexHandoffType.ELBOW;

            setStrategyImage(btnPendentDrop, ArmoverStrategy.PENDENT_DROP, connectToElbow);
            setStrategyImage(btnPendentOverDown, ArmoverStrategy.PENDENT_OVER_DOWN, connectToElbow);
            setStrategyImage(btnPendentUpOverDown, ArmoverStrategy.PENDENT_UP_OVER_DOWN, connectToElbow);
            setStrategyImage(btnPendentSprinklerToTee, ArmoverStrategy.PENDENT_SPRINKLER_TO_TEE, connectToElbow);
            setStrategyImage(btnUprightDrop, ArmoverStrategy.UPRIGHT_DROP, connectToElbow);
            setStrategyImage(btnUprightOverUp, ArmoverStrategy.UPRIGHT_OVER_UP, connectToElbow);
            setStrategyImage(btnUprightUpOverUp, ArmoverStrategy.UPRIGHT_UP_OVER_UP, connectToElbow);
            setStrategyImage(btnUprightDownOverUp, ArmoverStrategy.UPRIGHT_DOWN_OVER_UP, connectToElbow);
            setStrategyImage(btnUprightSprinklerToTee, ArmoverStrategy.UPRIGHT_SPRINKLER_TO_TEE, connectToElbow);
            setStrategyImage(btnSidewallDirectPipe, ArmoverStrategy.SIDEWALL_DIRECT_PIPE, connectToElbow);
            setStrategyImage(btnSidewallUpOver, ArmoverStrategy.SIDEWALL_UP_OVER, connectToElbow);
            setStrategyImage(btnSidewallDownOver, ArmoverStrategy.SIDEWALL_DOWN_OVER, connectToElbow);
            setStrategyImage(btnSidewallSprinklerToTee, ArmoverStrategy.SIDEWALL_SPRINKLER_TO_TEE, connectToElbow);
            setStrategyImage(btnPendentFlexDrop, ArmoverStrategy.PENDENT_FLEX_DROP, flexHandoffElbow);
            setStrategyImage(btnPendentFlexOverDown, ArmoverStrategy.PENDENT_FLEX_OVER_DOWN, flexHandoffElbow);
            setStrategyImage(btnPendentFlexUpOverDown, ArmoverStrategy.PENDENT_FLEX_UP_OVER_DOWN, flexHandoffElbow);
            setStrategyImage(btnUprightFlexDrop, ArmoverStrategy.UPRIGHT_FLEX_DROP, flexHandoffElbow);
            setStrategyImage(btnUprightFlexOverUp, ArmoverStrategy.UPRIGHT_FLEX_OVER_UP, flexHandoffElbow);
            setStrategyImage(btnUprightFlexUpOverUp, ArmoverStrategy.UPRIGHT_FLEX_UP_OVER_UP, flexHandoffElbow);
            setStrategyImage(btnUprightFlexDownOverUp, ArmoverStrategy.UPRIGHT_FLEX_DOWN_OVER_UP, flexHandoffElbow);
            setStrategyImage(btnSidewallFlexDirectPipe, ArmoverStrategy.SIDEWALL_FLEX_DIRECT_PIPE, flexHandoffElbow);
            setStrategyImage(btnSidewallFlexUpOver, ArmoverStrategy.SIDEWALL_FLEX_UP_OVER, flexHandoffElbow);
            setStrategyImage(btnSidewallFlexDownOver, ArmoverStrategy.SIDEWALL_FLEX_DOWN_OVER, flexHandoffElbow);
        }

        /// <summary>
        /// The elbow flag is ANDed with strategyCanConnectToElbow, so btnPendentDrop, for example,
        /// gets ArmoverPendentDrop even with Connect to elbow ticked. The picture is then looked up
        /// by resource name through res.imageSource.
        /// </summary>
        private void setStrategyImage(ActionButton button, ArmoverStrategy strategy, bool showElbow)
        {
            button.ImageSource = res.imageSource(getStrategyImageResource(strategy, showElbow && strategyCanConnectToElbow(strategy)));
        }

        /// <summary>
        /// Returns the resource name for each strategy, with an Elbow variant where one exists;
        /// drops, direct pipes and outlets ignore the flag. Example: PENDENT_FLEX_UP_OVER_DOWN with
        /// the flag true gives PendentUpOverElbowFlexDrop. Any unmatched strategy falls back to
        /// armover.
        /// </summary>
        private string getStrategyImageResource(ArmoverStrategy strategy, bool connectToElbow)
        {
            if (strategy == ArmoverStrategy.PENDENT_DROP)
            {
                return "ArmoverPendentDrop";
            }

            if (strategy == ArmoverStrategy.PENDENT_FLEX_DROP)
            {
                return "PendentFlexDrop";
            }

            if (strategy == ArmoverStrategy.PENDENT_OVER_DOWN)
            {
                return connectToElbow ? "ArmoverPendentOverDownElbow" : "ArmoverPendentOverDown";
            }

            if (strategy == ArmoverStrategy.PENDENT_FLEX_OVER_DOWN)
            {
                return connectToElbow ? "PendentOverElbowFlexDrop" : "PendentOverDownFlexDrop";
            }

            if (strategy == ArmoverStrategy.PENDENT_UP_OVER_DOWN)
            {
                return connectToElbow ? "ArmoverPendentUpOverDownElbow" : "ArmoverPendentUpOverDown";
            }

            if (strategy == ArmoverStrategy.PENDENT_FLEX_UP_OVER_DOWN)
            {
                return connectToElbow ? "PendentUpOverElbowFlexDrop" : "PendentUpOverDownFlexDrop";
            }

            if (strategy == ArmoverStrategy.PENDENT_SPRINKLER_TO_TEE)
            {
                return "PendentOutlet";
            }

            if (strategy == ArmoverStrategy.UPRIGHT_DROP)
            {
                return "ArmoverUprightDrop";
            }

            if (strategy == ArmoverStrategy.UPRIGHT_FLEX_DROP)
            {
                return "UprightSprigFlexDrop";
            }

            if (strategy == ArmoverStrategy.UPRIGHT_OVER_UP)
            {
                return connectToElbow ? "ArmoverUprightOverUpElbow" : "ArmoverUprightOverUp";
            }

            if (strategy == ArmoverStrategy.UPRIGHT_FLEX_OVER_UP)
            {
                return connectToElbow ? "UprightOverElbowFlexDrop" : "UprightOverUpFlexDrop";
            }

            if (strategy == ArmoverStrategy.UPRIGHT_UP_OVER_UP)
            {
                return connectToElbow ? "ArmoverUprightUpOverUpElbow" : "ArmoverUprightUpOverUp";
            }

            if (strategy == ArmoverStrategy.UPRIGHT_FLEX_UP_OVER_UP)
            {
                return connectToElbow ? "UprightUpOverElbowFlexDrop" : "UprightUpOverUpFlexDrop";
            }

            if (strategy == ArmoverStrategy.UPRIGHT_DOWN_OVER_UP)
            {
                return connectToElbow ? "ArmoverUprightDownOverUpElbow" : "ArmoverUprightDownOverUp";
            }

            if (strategy == ArmoverStrategy.UPRIGHT_FLEX_DOWN_OVER_UP)
            {
                return connectToElbow ? "UprightDownOverElbowFlexDrop" : "UprightDownOverUpFlexDrop";
            }

            if (strategy == ArmoverStrategy.UPRIGHT_SPRINKLER_TO_TEE)
            {
                return "UprightOutlet";
            }

            if (strategy == ArmoverStrategy.SIDEWALL_DIRECT_PIPE)
            {
                return "ArmoverSidewallDirect";
            }

            if (strategy == ArmoverStrategy.SIDEWALL_FLEX_DIRECT_PIPE)
            {
                return "SidewallOverFlexDrop";
            }

            if (strategy == ArmoverStrategy.SIDEWALL_UP_OVER)
            {
                return connectToElbow ? "ArmoverSidewallUpOverElbow" : "ArmoverSidewallUpOver";
            }

            if (strategy == ArmoverStrategy.SIDEWALL_FLEX_UP_OVER)
            {
                return connectToElbow ? "SidewallUpElbowFlexDrop" : "SidewallUpOverFlexDrop";
            }

            if (strategy == ArmoverStrategy.SIDEWALL_DOWN_OVER)
            {
                return connectToElbow ? "ArmoverSidewallDownOverElbow" : "ArmoverSidewallDownOver";
            }

            if (strategy == ArmoverStrategy.SIDEWALL_FLEX_DOWN_OVER)
            {
                return connectToElbow ? "SidewallDownElbowFlexDrop" : "SidewallDownOverFlexDrop";
            }

            if (strategy == ArmoverStrategy.SIDEWALL_SPRINKLER_TO_TEE)
            {
                return "SidewallOutlet";
            }

            return "armover";
        }

        /// <summary>
        /// Draws a vector picture from the pipe and fitting primitives below, for the ten
        /// strategies that are neither flex nor sprinkler-to-tee; any other strategy yields only
        /// the empty square. Freezing the DrawingImage makes it read-only, so WPF needs no change
        /// tracking for it and it can be used from other threads.
        /// </summary>
        private ImageSource createStrategyImage(ArmoverStrategy strategy, bool connectToElbow)
        {
            DrawingGroup drawing = new DrawingGroup();
            // The clip trims shadows and strokes that spill past the 160 by 160 square.
            drawing.ClipGeometry = new RectangleGeometry(new Rect(0d, 0d, 160d, 160d));

            using (DrawingContext dc = drawing.Open())
            {
                // The transparent rectangle makes the drawing's bounds the full square even when
                // strokes stop short of the edges, since a drawing otherwise sizes to its content.
                dc.DrawRectangle(Brushes.Transparent, null, new Rect(0d, 0d, 160d, 160d));

                if (strategy == ArmoverStrategy.PENDENT_DROP)
                {
                    drawPendentDrop(dc);
                }
                else if (strategy == ArmoverStrategy.PENDENT_OVER_DOWN)
                {
                    drawPendentOverDown(dc, connectToElbow);
                }
                else if (strategy == ArmoverStrategy.PENDENT_UP_OVER_DOWN)
                {
                    drawPendentUpOverDown(dc, connectToElbow);
                }
                else if (strategy == ArmoverStrategy.UPRIGHT_DROP)
                {
                    drawUprightDrop(dc);
                }
                else if (strategy == ArmoverStrategy.UPRIGHT_OVER_UP)
                {
                    drawUprightOverUp(dc, connectToElbow);
                }
                else if (strategy == ArmoverStrategy.UPRIGHT_UP_OVER_UP)
                {
                    drawUprightUpOverUp(dc, connectToElbow);
                }
                else if (strategy == ArmoverStrategy.UPRIGHT_DOWN_OVER_UP)
                {
                    drawUprightDownOverUp(dc, connectToElbow);
                }
                else if (strategy == ArmoverStrategy.SIDEWALL_DIRECT_PIPE)
                {
                    drawSidewallDirect(dc);
                }
                else if (strategy == ArmoverStrategy.SIDEWALL_UP_OVER)
                {
                    drawSidewallUpOver(dc, connectToElbow);
                }
                else if (strategy == ArmoverStrategy.SIDEWALL_DOWN_OVER)
                {
                    drawSidewallDownOver(dc, connectToElbow);
                }
            }

            DrawingImage image = new DrawingImage(drawing);
            image.Freeze();
            return image;
        }

        /// <summary>
        /// Coordinates use the 160-unit canvas with y growing downward. The main pipe slopes from
        /// (12,58) to (150,86), and the branch drops from the tee at (90,72) to (90,128), where the
        /// pendent sprinkler hangs. Each call paints over the earlier ones, so the tee comes after
        /// the branch pipe to cover its end.
        /// </summary>
        private void drawPendentDrop(DrawingContext dc)
        {
            Point connector = new Point(90d, 72d);
            Point breach = new Point(90d, 128d);
            Point left = new Point(12d, 58d);
            Point right = new Point(150d, 86d);
            drawMainPipe(dc, left, right);
            drawPipe(dc, connector, breach, 10d);
            drawTeeJoint(dc, connector, left, right, breach);
            drawVerticalSprinkler(dc, breach, false);
            drawLabel(dc, "A", 108d, 88d);
        }

        /// <summary>
        /// The branch runs from the tee at (98,76) to an elbow at (48,92). With connectToElbow the
        /// sprinkler sits on the elbow and label A moves beside it; otherwise a 36-unit drop to
        /// (48,128) carries the sprinkler.
        /// </summary>
        private void drawPendentOverDown(DrawingContext dc, bool connectToElbow)
        {
            Point branchConnector = new Point(98d, 76d);
            Point elbow = new Point(48d, 92d);
            Point breach = new Point(48d, 128d);
            Point left = new Point(12d, 62d);
            Point right = new Point(150d, 90d);
            drawMainPipe(dc, left, right);
            drawPipe(dc, branchConnector, elbow, 10d);
            drawTeeJoint(dc, branchConnector, left, right, elbow);
            drawElbow(dc, elbow);
            if (connectToElbow)
            {
                drawVerticalSprinkler(dc, elbow, false);
                drawLabel(dc, "A", 62d, 92d);
            }
            else
            {
                drawPipe(dc, elbow, breach, 10d);
                drawVerticalSprinkler(dc, breach, false);
                drawLabel(dc, "A", 62d, 108d);
            }
        }

        /// <summary>
        /// The branch rises from the tee at (98,86) to (98,42) and runs across to the elbow at
        /// (48,58). From there it either holds the sprinkler or drops to (48,128). Labels B and D
        /// stay fixed while A follows the sprinkler.
        /// </summary>
        private void drawPendentUpOverDown(DrawingContext dc, bool connectToElbow)
        {
            Point branchConnector = new Point(98d, 86d);
            Point up = new Point(98d, 42d);
            Point zElbow = new Point(48d, 58d);
            Point breach = new Point(48d, 128d);
            Point left = new Point(12d, 72d);
            Point right = new Point(150d, 100d);
            drawMainPipe(dc, left, right);
            drawPipe(dc, branchConnector, up, 10d);
            drawPipe(dc, up, zElbow, 10d);
            drawTeeJoint(dc, branchConnector, left, right, up);
            drawElbow(dc, up);
            drawElbow(dc, zElbow);
            if (connectToElbow)
            {
                drawVerticalSprinkler(dc, zElbow, false);
                drawLabel(dc, "A", 62d, 60d);
            }
            else
            {
                drawPipe(dc, zElbow, breach, 10d);
                drawVerticalSprinkler(dc, breach, false);
                drawLabel(dc, "A", 62d, 105d);
            }
            drawLabel(dc, "B", 116d, 66d);
            drawLabel(dc, "D", 54d, 18d);
        }

        /// <summary>
        /// Mirror of the pendent drop: the branch rises from (90,88) to (90,32), and
        /// drawVerticalSprinkler is told upright, so the head is drawn above the connector.
        /// </summary>
        private void drawUprightDrop(DrawingContext dc)
        {
            Point connector = new Point(90d, 88d);
            Point breach = new Point(90d, 32d);
            Point left = new Point(12d, 74d);
            Point right = new Point(150d, 102d);
            drawMainPipe(dc, left, right);
            drawPipe(dc, connector, breach, 10d);
            drawTeeJoint(dc, connector, left, right, breach);
            drawVerticalSprinkler(dc, breach, true);
            drawLabel(dc, "A", 108d, 54d);
        }

        /// <summary>
        /// The branch runs from the tee at (98,90) to the elbow at (48,74), then rises 40 units to
        /// (48,34) unless the sprinkler sits on the elbow.
        /// </summary>
        private void drawUprightOverUp(DrawingContext dc, bool connectToElbow)
        {
            Point branchConnector = new Point(98d, 90d);
            Point elbow = new Point(48d, 74d);
            Point breach = new Point(48d, 34d);
            Point left = new Point(12d, 76d);
            Point right = new Point(150d, 104d);
            drawMainPipe(dc, left, right);
            drawPipe(dc, branchConnector, elbow, 10d);
            drawTeeJoint(dc, branchConnector, left, right, elbow);
            drawElbow(dc, elbow);
            if (connectToElbow)
            {
                drawVerticalSprinkler(dc, elbow, true);
                drawLabel(dc, "A", 62d, 52d);
            }
            else
            {
                drawPipe(dc, elbow, breach, 10d);
                drawVerticalSprinkler(dc, breach, true);
                drawLabel(dc, "A", 62d, 48d);
            }
        }

        /// <summary>
        /// Rises 46 units from (98,104) to (98,58), runs to the elbow at (48,74), then rises again
        /// to (48,34) unless the sprinkler sits on that elbow.
        /// </summary>
        private void drawUprightUpOverUp(DrawingContext dc, bool connectToElbow)
        {
            Point branchConnector = new Point(98d, 104d);
            Point up = new Point(98d, 58d);
            Point zElbow = new Point(48d, 74d);
            Point breach = new Point(48d, 34d);
            Point left = new Point(12d, 90d);
            Point right = new Point(150d, 118d);
            drawMainPipe(dc, left, right);
            drawPipe(dc, branchConnector, up, 10d);
            drawPipe(dc, up, zElbow, 10d);
            drawTeeJoint(dc, branchConnector, left, right, up);
            drawElbow(dc, up);
            drawElbow(dc, zElbow);
            if (connectToElbow)
            {
                drawVerticalSprinkler(dc, zElbow, true);
                drawLabel(dc, "A", 62d, 56d);
            }
            else
            {
                drawPipe(dc, zElbow, breach, 10d);
                drawVerticalSprinkler(dc, breach, true);
                drawLabel(dc, "A", 62d, 48d);
            }
            drawLabel(dc, "B", 116d, 82d);
            drawLabel(dc, "D", 54d, 32d);
        }

        /// <summary>
        /// The first leg goes down from (98,74) to (98,122), then across to (48,106) and up 72
        /// units to (48,34); label D sits below the lower run at y 126.
        /// </summary>
        private void drawUprightDownOverUp(DrawingContext dc, bool connectToElbow)
        {
            Point branchConnector = new Point(98d, 74d);
            Point down = new Point(98d, 122d);
            Point zElbow = new Point(48d, 106d);
            Point breach = new Point(48d, 34d);
            Point left = new Point(12d, 60d);
            Point right = new Point(150d, 88d);
            drawMainPipe(dc, left, right);
            drawPipe(dc, branchConnector, down, 10d);
            drawPipe(dc, down, zElbow, 10d);
            drawTeeJoint(dc, branchConnector, left, right, down);
            drawElbow(dc, down);
            drawElbow(dc, zElbow);
            if (connectToElbow)
            {
                drawVerticalSprinkler(dc, zElbow, true);
                drawLabel(dc, "A", 60d, 88d);
            }
            else
            {
                drawPipe(dc, zElbow, breach, 10d);
                drawVerticalSprinkler(dc, breach, true);
                drawLabel(dc, "A", 60d, 60d);
            }
            drawLabel(dc, "B", 116d, 94d);
            drawLabel(dc, "D", 62d, 126d);
        }

        /// <summary>
        /// A single branch runs from the tee at (98,82) to the sprinkler connector at (36,72), with
        /// no elbow.
        /// </summary>
        private void drawSidewallDirect(DrawingContext dc)
        {
            Point connector = new Point(98d, 82d);
            Point breach = new Point(36d, 72d);
            Point left = new Point(12d, 68d);
            Point right = new Point(150d, 96d);
            drawMainPipe(dc, left, right);
            drawPipe(dc, connector, breach, 10d);
            drawTeeJoint(dc, connector, left, right, breach);
            drawSidewallSprinkler(dc, breach);
            drawLabel(dc, "A", 62d, 52d);
        }

        /// <summary>
        /// Rises from (98,96) to (98,48). With connectToElbow the sidewall sprinkler attaches at
        /// that elbow and label A moves beside it; otherwise a run to (38,64) carries it.
        /// </summary>
        private void drawSidewallUpOver(DrawingContext dc, bool connectToElbow)
        {
            Point branchConnector = new Point(98d, 96d);
            Point up = new Point(98d, 48d);
            Point elbow = new Point(38d, 64d);
            Point left = new Point(12d, 82d);
            Point right = new Point(150d, 110d);
            drawMainPipe(dc, left, right);
            drawPipe(dc, branchConnector, up, 10d);
            drawTeeJoint(dc, branchConnector, left, right, up);
            drawElbow(dc, up);
            if (connectToElbow)
            {
                drawSidewallSprinkler(dc, up);
                drawLabel(dc, "A", 108d, 38d);
            }
            else
            {
                drawPipe(dc, up, elbow, 10d);
                drawSidewallSprinkler(dc, elbow);
                drawLabel(dc, "A", 52d, 48d);
            }
            drawLabel(dc, "B", 116d, 80d);
            drawLabel(dc, "D", 58d, 20d);
        }

        /// <summary>
        /// The first leg goes down from (98,68) to (98,122). With connectToElbow the sprinkler
        /// attaches there; otherwise a run to (38,106) carries it.
        /// </summary>
        private void drawSidewallDownOver(DrawingContext dc, bool connectToElbow)
        {
            Point branchConnector = new Point(98d, 68d);
            Point down = new Point(98d, 122d);
            Point elbow = new Point(38d, 106d);
            Point left = new Point(12d, 54d);
            Point right = new Point(150d, 82d);
            drawMainPipe(dc, left, right);
            drawPipe(dc, branchConnector, down, 10d);
            drawTeeJoint(dc, branchConnector, left, right, down);
            drawElbow(dc, down);
            if (connectToElbow)
            {
                drawSidewallSprinkler(dc, down);
                drawLabel(dc, "A", 108d, 116d);
            }
            else
            {
                drawPipe(dc, down, elbow, 10d);
                drawSidewallSprinkler(dc, elbow);
                drawLabel(dc, "A", 52d, 94d);
            }
            drawLabel(dc, "B", 116d, 90d);
            drawLabel(dc, "D", 62d, 124d);
        }

        /// <summary>
        /// Main pipes use diameter 15 against 10 for branches, so the main line draws thicker.
        /// </summary>
        private void drawMainPipe(DrawingContext dc, Point start, Point end)
        {
            drawPipe(dc, start, end, 15d);
        }

        /// <summary>
        /// Builds a shaded pipe from four stacked round-capped strokes. A translucent shadow, 6
        /// wider and shifted by (3,4), comes first, then a dark outline 4 wider and the grey body
        /// at the given diameter. Last is a light highlight shifted by (-1.5,-1.5) at 28 percent of
        /// the diameter but never under 2. For diameter 10 that gives widths of 16, 14, 10 and 2.8.
        /// </summary>
        private void drawPipe(DrawingContext dc, Point start, Point end, double diameter)
        {
            dc.DrawLine(makePen(Color.FromArgb(45, 0, 0, 0), diameter + 6d, PenLineCap.Round), offset(start, 3d, 4d), offset(end, 3d, 4d));
            dc.DrawLine(makePen(Color.FromRgb(32, 36, 35), diameter + 4d, PenLineCap.Round), start, end);
            dc.DrawLine(makePen(Color.FromRgb(116, 124, 122), diameter, PenLineCap.Round), start, end);
            dc.DrawLine(makePen(Color.FromRgb(214, 219, 217), Math.Max(2d, diameter * 0.28), PenLineCap.Round), offset(start, -1.5, -1.5), offset(end, -1.5, -1.5));
        }

        /// <summary>
        /// Round fitting made of a shadow, a dark rim, a grey face and a light ring inset by 3 and
        /// nudged up-left. Radius 10 gives circles of 14, 13, 10 and 7; callers here pass 8 or 10.
        /// </summary>
        private void drawJoint(DrawingContext dc, Point center, double radius)
        {
            dc.DrawEllipse(brush(Color.FromArgb(50, 0, 0, 0)), null, offset(center, 3d, 4d), radius + 4d, radius + 4d);
            dc.DrawEllipse(brush(Color.FromRgb(35, 39, 38)), null, center, radius + 3d, radius + 3d);
            dc.DrawEllipse(brush(Color.FromRgb(118, 127, 124)), null, center, radius, radius);
            dc.DrawEllipse(null, makePen(Color.FromRgb(230, 234, 232), 1.5, PenLineCap.Flat), offset(center, -1.5, -1.5), radius - 3d, radius - 3d);
        }

        /// <summary>
        /// Draws the tee body along the main pipe and a short stub toward the branch, both oriented
        /// by unit vectors. Normalizing is skipped for zero-length vectors, since Vector.Normalize
        /// divides by the length and would give NaN. The body spans 20 either side of the center
        /// with thread rings at 15. The stub reaches 17 along the branch with its ring at 13, and
        /// the joint and a small highlight are drawn last, on top.
        /// </summary>
        private void drawTeeJoint(DrawingContext dc, Point center, Point mainStart, Point mainEnd, Point branchEnd)
        {
            Vector mainDir = mainEnd - mainStart;
            if (mainDir.Length > 0d)
            {
                mainDir.Normalize();
            }

            Vector branchDir = branchEnd - center;
            if (branchDir.Length > 0d)
            {
                branchDir.Normalize();
            }

            Point mainLeft = center - mainDir * 20d;
            Point mainRight = center + mainDir * 20d;
            drawPipe(dc, mainLeft, mainRight, 20d);
            drawThreadRing(dc, center - mainDir * 15d, mainDir, 20d);
            drawThreadRing(dc, center + mainDir * 15d, mainDir, 20d);

            Point branchStart = center + branchDir * 17d;
            drawPipe(dc, center - branchDir * 2d, branchStart, 14d);
            drawThreadRing(dc, branchStart - branchDir * 4d, branchDir, 15d);
            drawJoint(dc, center, 10d);
            dc.DrawEllipse(brush(Color.FromRgb(214, 219, 217)), null, center - branchDir * 4d - mainDir * 2d, 3.2d, 2.2d);
        }

        /// <summary>
        /// A radius-8 joint plus a dark 12-radius outer ring and a light 8-radius ring shifted
        /// up-left by 2.
        /// </summary>
        private void drawElbow(DrawingContext dc, Point center)
        {
            drawJoint(dc, center, 8d);
            dc.DrawEllipse(null, makePen(Color.FromRgb(30, 34, 33), 2d, PenLineCap.Flat), center, 12d, 12d);
            dc.DrawEllipse(null, makePen(Color.FromRgb(214, 219, 217), 1.3, PenLineCap.Flat), offset(center, -2d, -2d), 8d, 8d);
        }

        /// <summary>
        /// (-Y, X) is the direction turned 90 degrees, and the bar extends 0.42 of the diameter
        /// each way, so diameter 20 gives a 16.8-unit bar. A light line offset by (-1,-1) is drawn
        /// over the dark one.
        /// </summary>
        private void drawThreadRing(DrawingContext dc, Point center, Vector direction, double diameter)
        {
            Vector perpendicular = new Vector(-direction.Y, direction.X);
            perpendicular.Normalize();
            Point a = center - perpendicular * (diameter * 0.42);
            Point b = center + perpendicular * (diameter * 0.42);
            dc.DrawLine(makePen(Color.FromRgb(28, 31, 30), 2d, PenLineCap.Flat), a, b);
            dc.DrawLine(makePen(Color.FromRgb(212, 218, 215), 1d, PenLineCap.Flat), offset(a, -1d, -1d), offset(b, -1d, -1d));
        }

        /// <summary>
        /// direction is +1 for pendent, drawing down the canvas, and -1 for upright, drawing up.
        /// The socket sits 13 units from the connector and the head 18, with a 20-unit cross bar.
        /// From a pendent connector at (90,128) that puts the socket at (90,141) and the head at
        /// (90,146).
        /// </summary>
        private void drawVerticalSprinkler(DrawingContext dc, Point connector, bool upright)
        {
            double direction = upright ? -1 : 1;
            Point threadSocket = new Point(connector.X, connector.Y + direction * 13d);
            drawPipe(dc, connector, threadSocket, 7d);
            dc.DrawEllipse(brush(Color.FromRgb(24, 24, 24)), null, threadSocket, 5d, 5d);

            Point head = new Point(connector.X, connector.Y + direction * 18d);
            dc.DrawLine(makePen(Color.FromRgb(237, 178, 0), 4d, PenLineCap.Round), new Point(head.X - 10d, head.Y), new Point(head.X + 10d, head.Y));
            dc.DrawEllipse(brush(Color.FromRgb(237, 178, 0)), null, head, 3d, 3d);
        }

        /// <summary>
        /// The socket is 18 left and 6 above the connector. The yellow line runs from 10 left and 7
        /// above the socket to 2 right and 8 below it, so the head slants across the socket.
        /// </summary>
        private void drawSidewallSprinkler(DrawingContext dc, Point connector)
        {
            Point threadSocket = new Point(connector.X - 18d, connector.Y - 6d);
            drawPipe(dc, connector, threadSocket, 7d);
            dc.DrawEllipse(brush(Color.FromRgb(24, 24, 24)), null, threadSocket, 5d, 5d);
            dc.DrawLine(makePen(Color.FromRgb(237, 178, 0), 4d, PenLineCap.Round), new Point(threadSocket.X - 10d, threadSocket.Y - 7d), new Point(threadSocket.X + 2d, threadSocket.Y + 8d));
            dc.DrawEllipse(brush(Color.FromRgb(237, 178, 0)), null, threadSocket, 3d, 3d);
        }

        /// <summary>
        /// The text becomes geometry so it can be outlined: a 4-unit white stroke with white fill
        /// first, then a red fill on top, which keeps the letter readable over dark pipes.
        /// PixelsPerDip comes from this window's DPI, as the FormattedText constructor requires;
        /// the glyphs are Arial at size 25.
        /// </summary>
        private void drawLabel(DrawingContext dc, string text, double x, double y)
        {
            double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            FormattedText formattedText = new FormattedText(
                text,
                System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                new Typeface("Arial"),
                25d,
                Brushes.Red,
                dpi);
            Geometry geometry = formattedText.BuildGeometry(new Point(x, y));
            dc.DrawGeometry(Brushes.White, makePen(Color.FromRgb(255, 255, 255), 4d, PenLineCap.Round), geometry);
            dc.DrawGeometry(Brushes.Red, null, geometry);
        }

        private Point offset(Point point, double x, double y)
        {
            return new Point(point.X + x, point.Y + y);
        }

        /// <summary>
        /// Freezing makes the brush immutable, so the frozen drawings that use it need no change
        /// tracking; makePen freezes its pens for the same reason.
        /// </summary>
        private Brush brush(Color color)
        {
            SolidColorBrush brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }

        private Pen makePen(Color color, double thickness, PenLineCap lineCap)
        {
            Pen pen = new Pen(brush(color), thickness);
            pen.StartLineCap = lineCap;
            pen.EndLineCap = lineCap;
            pen.Freeze();
            return pen;
        }

        /// <summary>
        /// Maps the strategy group to the sprinkler type sent to the tool. Flex groups map like
        /// their hard-pipe counterparts, and PENDENT is the fallback, which covers the pendent and
        /// pendent flex groups.
        /// </summary>
        private ArmoverSprinklerType getSprinklerType()
        {
            if (isUprightStrategy(selectedStrategy) || isUprightFlexStrategy(selectedStrategy))
            {
                return ArmoverSprinklerType.UPRIGHT;
            }

            if (isSidewallStrategy(selectedStrategy) || isSidewallFlexStrategy(selectedStrategy))
            {
                return ArmoverSprinklerType.SIDEWALL;
            }

            return ArmoverSprinklerType.PENDENT;
        }

        /// <summary>
        /// Collapses the strategy into the three-way layout field. DROP covers the two plain drops,
        /// and TEEOVER covers pendent over-down, upright over-up and sidewall direct pipe. ARMOVER
        /// covers all others, including every flex and sprinkler-to-tee strategy.
        /// </summary>
        private ArmoverLayoutType getLegacyLayoutType()
        {
            if (selectedStrategy == ArmoverStrategy.PENDENT_DROP ||
                selectedStrategy == ArmoverStrategy.UPRIGHT_DROP)
            {
                return ArmoverLayoutType.DROP;
            }

            if (selectedStrategy == ArmoverStrategy.PENDENT_OVER_DOWN ||
                selectedStrategy == ArmoverStrategy.UPRIGHT_OVER_UP ||
                selectedStrategy == ArmoverStrategy.SIDEWALL_DIRECT_PIPE)
            {
                return ArmoverLayoutType.TEEOVER;
            }

            return ArmoverLayoutType.ARMOVER;
        }
        #endregion

        #region events
        /// <summary>
        /// Builds options with auto_select_pipe false and returns if validation fails, leaving the
        /// window open. Otherwise the snapshot is saved here because Hide, unlike Close, does not
        /// raise Closed. The window is hidden before RevitUT.armoverTool runs. Without a Revit
        /// context nothing happens after validation.
        /// </summary>
        private void BtnCreate_Click(object sender, EventArgs e)
        {
            btnCreate.Selected = false;
            arm_opt = createArmoverOptions(false);
            if (!validateOptions(arm_opt))
            {
                return;
            }

            if (RevitUT.revitInfo != null)
            {
                saveCurrentOptions();
                Hide();
                RevitUT.armoverTool(arm_opt);
            }
        }

        /// <summary>
        /// Same sequence as BtnCreate_Click, except auto_select_pipe is true;
        /// max_auto_pipe_distance is filled by createArmoverOptions in both cases.
        /// </summary>
        private void BtnAutoCreate_Click(object sender, EventArgs e)
        {
            btnAutoCreate.Selected = false;
            arm_opt = createArmoverOptions(true);
            if (!validateOptions(arm_opt))
            {
                return;
            }

            if (RevitUT.revitInfo != null)
            {
                saveCurrentOptions();
                Hide();
                RevitUT.armoverTool(arm_opt);
            }
        }
        #endregion
        /// <summary>
        /// Stops a flex run when no flex pipe type id was set, which happens when the type list is
        /// empty, unset or has no selection. The user gets a translated message box, false keeps
        /// the window open, and every other case passes.
        /// </summary>
        private bool validateOptions(ArmoverUtilities.ArmoverOptions options)
        {
            if (options.UsesFlexArmover() && options.flex_pipe_type_id == ElementId.InvalidElementId)
            {
                new utilsNameSpace.msgBox(res.Str("No Flex Pipe Type was found in the project. Please load or create a Flex Pipe Type and try again."),
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Asterisk);
                return false;
            }

            return true;
        }
        /// <summary>
        /// Turns the control state into a new ArmoverOptions. Tee values, shown in inches, go
        /// through MmToInch and are divided by 12, while every length shown in strFeetMM units goes
        /// through MmToFeet with true. Most flags need both IsEnabled and IsChecked, so rows
        /// switched off by updateOptionAvailability cannot pass on a stale tick. Angle Sprinkler
        /// differs: it counts as true whenever its box is disabled.
        /// </summary>
        private ArmoverUtilities.ArmoverOptions createArmoverOptions(bool autoSelectPipe)
        {
            ArmoverUtilities.ArmoverOptions options = new ArmoverUtilities.ArmoverOptions();
            options.strategy = this.selectedStrategy;
            options.sprinklerType = this.getSprinklerType();
            options.layoutType = this.getLegacyLayoutType();
            options.tee_adjust = convertMetricImperial.MmToInch(this.numTeeAdj.Value) / 12.0;
            options.tee_margin = convertMetricImperial.MmToInch(this.numTeeMargin.Value) / 12.0;
            options.arm_diam = Convert.ToDouble(this.cmbPipeSize.SelectedValue);
            options.elbow_back = this.cbElbowAfterAdj.IsEnabled && this.cbElbowAfterAdj.IsChecked == true;
            // Angled unless the box is enabled and unticked. UPRIGHT_DROP disables the armover
            // options, so the box is disabled and angle_spk is true. PENDENT_OVER_DOWN with the
            // box enabled and unticked gives false.
            options.angle_spk = isSidewallStrategy(selectedStrategy) ||
                                !this.cbAngleSprinkler.IsEnabled ||
                                this.cbAngleSprinkler.IsChecked == true;
            options.connect_sprinkler_to_elbow = this.cbConnectToElbow.IsEnabled && this.cbConnectToElbow.IsChecked == true;
            options.auto_select_pipe = autoSelectPipe;
            options.max_auto_pipe_distance = convertMetricImperial.MmToFeet((double)this.numMaxAutoDistance.Value, true);
            options.use_flex_armover = isFlexStrategy();
            // Flex settings are filled only for flex strategies. Null combo values fall back to a
            // 2/24 diameter, UNION and COUPLING_OR_REDUCER, and a missing type becomes
            // InvalidElementId for validateOptions to catch. All three segments are converted even
            // when the strategy shows fewer.
            if (options.use_flex_armover)
            {
                FlexPipeType selectedFlexPipeType = this.cmbFlexPipeType.SelectedItem as FlexPipeType;
                options.flex_pipe_type_id = selectedFlexPipeType == null ? ElementId.InvalidElementId : selectedFlexPipeType.Id;
                options.flex_diameter = this.cmbFlexPipeSize.SelectedValue == null ? 2d / 24d : Convert.ToDouble(this.cmbFlexPipeSize.SelectedValue);
                options.flex_handoff_type = this.cmbFlexHandoff.SelectedValue == null
                                            ? ArmoverFlexHandoffType.UNION
                                            : (ArmoverFlexHandoffType)this.cmbFlexHandoff.SelectedValue;
                options.flex_sprinkler_connection_type = this.cmbFlexSprinklerConnection.SelectedValue == null
                                                         ? ArmoverFlexSprinklerConnectionType.COUPLING_OR_REDUCER
                                                         : (ArmoverFlexSprinklerConnectionType)this.cmbFlexSprinklerConnection.SelectedValue;
                options.flex_segment_1 = convertMetricImperial.MmToFeet((double)this.numFlexSegment1.Value, true);
                options.flex_segment_2 = convertMetricImperial.MmToFeet((double)this.numFlexSegment2.Value, true);
                options.flex_segment_3 = convertMetricImperial.MmToFeet((double)this.numFlexSegment3.Value, true);
                options.ignore_height = true;
                options.use_fixed_drop = true;
            }
            options.sidewall_elevation_mode = this.getSelectedSidewallElevationMode();
            // Elevation is chosen in priority order. Sidewall up-over and down-over follow the
            // radio mode: D gives an elevation, while B or maintain-existing gives the horizontal
            // offset. Otherwise an enabled, ticked Force Arm Over gives an elevation, and failing
            // that the fixed distance becomes the offset. Each path assigns only one of
            // armover_elevation and armover_offset.
            if (this.usesSidewallElevationMode())
            {
                options.use_elevation = options.sidewall_elevation_mode == ArmoverSidewallElevationMode.D_DIMENSION;
                if (options.use_elevation)
                {
                    options.armover_elevation = convertMetricImperial.MmToFeet((double)this.numFixedDistanceElevation.Value, true);
                }
                else
                {
                    options.armover_offset = convertMetricImperial.MmToFeet((double)this.numFixedDistance.Value, true);
                }
            }
            else if (this.cbForceArmOver.IsEnabled && this.cbForceArmOver.IsChecked == true)
            {
                options.use_elevation = true;
                options.armover_elevation = convertMetricImperial.MmToFeet((double)this.numFixedDistanceElevation.Value, true);
            }
            else
            {
                options.use_elevation = false;
                options.armover_offset = convertMetricImperial.MmToFeet((double)this.numFixedDistance.Value, true);
            }
            // fixed_drop is set only when the Fixed Distance to Sprinkler box is both enabled and
            // ticked; sprinkler-to-tee strategies disable that row, so they never take this
            // branch.
            if (this.cbFixedDistanceToSprinkler.IsEnabled && this.cbFixedDistanceToSprinkler.IsChecked == true)
            {
                options.fixed_drop = convertMetricImperial.MmToFeet((double)this.numDistance.Value, true);
                options.use_fixed_drop = true;
            }
            else
            {
                options.use_fixed_drop = false;
            }
            return options;
        }
    }
}
