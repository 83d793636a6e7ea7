using Autodesk.Revit.DB;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Data;
using BelsaVia;
using vDBManager.Models;
using vDBManager.Table;
using ZenbeRel;

namespace vCalc.Managers
{
    //static this.class to store the options for the pipe manager
    public static class PipeGeneratorOptions
    {
        /// <summary>
        /// Shared owner of the drawing and the form; every setter that calls pm.draw() or touches
        /// pm.form throws NullReferenceException while this is null.
        /// </summary>
        public static PipeManager pm;
        /// <summary>
        /// Maps the text shown for a choice to its enum value; the dictionaries below follow the
        /// same pattern for other option lists.
        /// </summary>
        public static Dictionary<string, SizeMethod> dSizeMethod = new Dictionary<string, SizeMethod> { { "Uniform", SizeMethod.UNIFORM }, { "Telescope", SizeMethod.TELESCOPE } };
        public static Dictionary<string, double> dDesignAreaFactor = new Dictionary<string, double> { { "1.2", 1.2 }, { "1.4", 1.4 } };

        //properties (get/set)
        private static double design_area_factor = 1.2;
        /// <summary>
        /// Stores the value as given, with no range check, then redraws.
        /// </summary>
        public static double DesignAreaFactor { get { return design_area_factor; } set { design_area_factor = value; pm.draw(); } }

        public static Dictionary<string, LastRiserNippleType> dLastRiserNipple = new Dictionary<string, LastRiserNippleType> { { "Tee", LastRiserNippleType.TEE }, { "Elbow", LastRiserNippleType.ELBOW } };
        private static LastRiserNippleType last_rn_type = LastRiserNippleType.TEE;
        public static LastRiserNippleType LastRNType { get { return last_rn_type; } set { last_rn_type = value; pm.draw(); } }

        public static Dictionary<string, LayoutType> dLayout = new Dictionary<string, LayoutType> { { "Tree", LayoutType.TREE }, { "Grid", LayoutType.GRID }, { "Loop", LayoutType.LOOP } };
        public static Dictionary<string, MainLocationType> dMainLocation = new Dictionary<string, MainLocationType> { { "Centered", MainLocationType.CENTERED }, { "Side", MainLocationType.SIDE } };

        private static SizeMethod branch_size_method = SizeMethod.UNIFORM;
        /// <summary>
        /// Telescope sizing is the only mode that enables the gridSizing table; any other value
        /// disables it before the redraw.
        /// </summary>
        public static SizeMethod BranchSizingMethod
        {
            get
            {
                return branch_size_method;
            }
            set
            {
                branch_size_method = value;
                if (branch_size_method == SizeMethod.TELESCOPE)
                    pm.form.gridSizing.IsEnabled = true;
                else
                    pm.form.gridSizing.IsEnabled = false;

                pm.draw();
            }
        }

        /// <summary>
        /// Backing fields for elevations, drops and slopes. rnl, spkd and gfmel are in feet and the
        /// rest are in inches, as the conversions in their properties show.
        /// </summary>
        private static bool slope = false;
        private static double tbsl = 0;
        private static double tnbsl = 0;
        private static double tmsl = 0;
        private static double rnl = 0;
        private static double spkd = 0;
        private static double llmsl = 0;
        private static double lrmsl = 0;
        private static double llbsl = 0;
        private static double lnlbsl = 0;
        private static double lrbsl = 0;
        private static double lnrbsl = 0;
        private static double gcmsl = 0;
        private static double gfmsl = 0;
        private static double gbsl = 0;
        private static double gnbsl = 0;
        private static double gobsl = 0;
        private static double gonbsl = 0;
        private static double gfmel = 0;

        /// <summary>
        /// Turning slope on or off recomputes three derived values from the current elevations. RNL
        /// becomes branch minus main elevation and SPKD becomes sprinkler minus branch elevation,
        /// so the defaults give 20 − 19 = 1 ft and 20 − 20 = 0 ft. gFMEL is set to the main
        /// elevation. Each of those setters redraws, and then this setter redraws once more.
        /// </summary>
        public static bool Slope { get { return PipeGeneratorOptions.slope; } set { PipeGeneratorOptions.slope = value; PipeGeneratorOptions.RNL = PipeGeneratorOptions.BranchElevation - PipeGeneratorOptions.MainElevation; PipeGeneratorOptions.SPKD = PipeGeneratorOptions.SprinklerElevation - PipeGeneratorOptions.BranchElevation; PipeGeneratorOptions.gFMEL = PipeGeneratorOptions.MainElevation; pm.draw(); } }

        public static double SPKDI { get { return PipeGeneratorOptions.spkd; } }//Sprinkler Drop in Feet
        /// <summary>
        /// The metric value is converted to feet before it is stored, so reading SPKD back gives
        /// the value after a round trip through both conversions.
        /// </summary>
        public static double SPKD { get { return ConvertMetricImperial.FtoM(PipeGeneratorOptions.spkd); } set { PipeGeneratorOptions.spkd = ConvertMetricImperial.MtoF(value); pm.draw(); } }//Sprinkler Drop in Meters

        public static double tNBSLI { get { return PipeGeneratorOptions.tnbsl; } }
        /// <summary>
        /// Same pattern as every slope pair below: the value is stored in inches, read in
        /// millimetres, and each set triggers a redraw.
        /// </summary>
        public static double tNBSL { get { return ConvertMetricImperial.InchtoMm(PipeGeneratorOptions.tnbsl); } set { PipeGeneratorOptions.tnbsl = ConvertMetricImperial.MmToInch(value); pm.draw(); } }

        public static double tBSLI { get { return PipeGeneratorOptions.tbsl; } }//Top Branch Slope in Inches
        public static double tBSL { get { return ConvertMetricImperial.InchtoMm(PipeGeneratorOptions.tbsl); } set { PipeGeneratorOptions.tbsl = ConvertMetricImperial.MmToInch(value); pm.draw(); } }//Top Branch Slope in mm

        public static double tMSL { get { return ConvertMetricImperial.InchtoMm(PipeGeneratorOptions.tmsl); } set { PipeGeneratorOptions.tmsl = ConvertMetricImperial.MmToInch(value); pm.draw(); } }//Top Main Slope in mm 
        public static double tMSLI { get { return PipeGeneratorOptions.tmsl; } }//Top Main Slope in Inches

        public static double RNLI { get { return PipeGeneratorOptions.rnl; } }
        /// <summary>
        /// Written directly by the Slope setter as well as by callers; it holds the vertical length
        /// in feet between the main and the branch elevation.
        /// </summary>
        public static double RNL { get { return ConvertMetricImperial.FtoM(PipeGeneratorOptions.rnl); } set { PipeGeneratorOptions.rnl = ConvertMetricImperial.MtoF(value); pm.draw(); } }

        public static double lLMSLI { get { return PipeGeneratorOptions.llmsl; } }
        public static double lLMSL { get { return ConvertMetricImperial.InchtoMm(PipeGeneratorOptions.llmsl); } set { PipeGeneratorOptions.llmsl = ConvertMetricImperial.MmToInch(value); pm.draw(); } }

        public static double lRMSLI { get { return PipeGeneratorOptions.lrmsl; } }
        public static double lRMSL { get { return ConvertMetricImperial.InchtoMm(PipeGeneratorOptions.lrmsl); } set { PipeGeneratorOptions.lrmsl = ConvertMetricImperial.MmToInch(value); pm.draw(); } }

        public static double lLBSLI { get { return PipeGeneratorOptions.llbsl; } }
        public static double lLBSL { get { return ConvertMetricImperial.InchtoMm(PipeGeneratorOptions.llbsl); } set { PipeGeneratorOptions.llbsl = ConvertMetricImperial.MmToInch(value); pm.draw(); } }

        public static double lNLBSLI { get { return PipeGeneratorOptions.lnlbsl; } }
        public static double lNLBSL { get { return ConvertMetricImperial.InchtoMm(PipeGeneratorOptions.lnlbsl); } set { PipeGeneratorOptions.lnlbsl = ConvertMetricImperial.MmToInch(value); pm.draw(); } }

        public static double lRBSLI { get { return PipeGeneratorOptions.lrbsl; } }
        public static double lRBSL { get { return ConvertMetricImperial.InchtoMm(PipeGeneratorOptions.lrbsl); } set { PipeGeneratorOptions.lrbsl = ConvertMetricImperial.MmToInch(value); pm.draw(); } }

        public static double lNRBSLI { get { return PipeGeneratorOptions.lnrbsl; } }
        public static double lNRBSL { get { return ConvertMetricImperial.InchtoMm(PipeGeneratorOptions.lnrbsl); } set { PipeGeneratorOptions.lnrbsl = ConvertMetricImperial.MmToInch(value); pm.draw(); } }

        public static double gCMSLI { get { return PipeGeneratorOptions.gcmsl; } }
        public static double gCMSL { get { return ConvertMetricImperial.InchtoMm(PipeGeneratorOptions.gcmsl); } set { PipeGeneratorOptions.gcmsl = ConvertMetricImperial.MmToInch(value); pm.draw(); } }

        public static double gFMSLI { get { return PipeGeneratorOptions.gfmsl; } }
        public static double gFMSL { get { return ConvertMetricImperial.InchtoMm(PipeGeneratorOptions.gfmsl); } set { PipeGeneratorOptions.gfmsl = ConvertMetricImperial.MmToInch(value); pm.draw(); } }

        public static double gBSLI { get { return PipeGeneratorOptions.gbsl; } }
        public static double gBSL { get { return ConvertMetricImperial.InchtoMm(PipeGeneratorOptions.gbsl); } set { PipeGeneratorOptions.gbsl = ConvertMetricImperial.MmToInch(value); pm.draw(); } }

        public static double gNBSLI { get { return PipeGeneratorOptions.gnbsl; } }
        public static double gNBSL { get { return ConvertMetricImperial.InchtoMm(PipeGeneratorOptions.gnbsl); } set { PipeGeneratorOptions.gnbsl = ConvertMetricImperial.MmToInch(value); pm.draw(); } }

        public static double gOBSLI { get { return PipeGeneratorOptions.gobsl; } }
        public static double gOBSL { get { return ConvertMetricImperial.InchtoMm(PipeGeneratorOptions.gobsl); } set { PipeGeneratorOptions.gobsl = ConvertMetricImperial.MmToInch(value); pm.draw(); } }

        public static double gONBSLI { get { return PipeGeneratorOptions.gonbsl; } }
        public static double gONBSL { get { return ConvertMetricImperial.InchtoMm(PipeGeneratorOptions.gonbsl); } set { PipeGeneratorOptions.gonbsl = ConvertMetricImperial.MmToInch(value); pm.draw(); } }

        public static double gFMELI { get { return PipeGeneratorOptions.gfmel; } }
        public static double gFMEL { get { return ConvertMetricImperial.FtoM(PipeGeneratorOptions.gfmel); } set { PipeGeneratorOptions.gfmel = ConvertMetricImperial.MtoF(value); pm.draw(); } }

        /// <summary>
        /// The requested count is stored first and then clamped by validateOutriggerQuantity
        /// against the current layout and sprinkler count, so the value read back can be lower than
        /// the value set.
        /// </summary>
        public static int OutriggerQty { get { return PipeGeneratorOptions.outrigger_qty; } set { PipeGeneratorOptions.outrigger_qty = value; validateOutriggerQuantity(); pm.draw(); } }

        private static MainLocationType main_location = MainLocationType.CENTERED;
        /// <summary>
        /// The outrigger input stays disabled only for a centered main on a tree layout.
        /// LayoutMethod also writes this property, so its rules run in the middle of a layout
        /// change.
        /// </summary>
        public static MainLocationType MainLocation
        {
            get
            {
                return main_location;
            }
            set
            {
                main_location = value;

                if (main_location == MainLocationType.CENTERED && layout_type == LayoutType.TREE)
                    pm.form.inpNumberSpkOutrigger.IsEnabled = false;
                else
                    pm.form.inpNumberSpkOutrigger.IsEnabled = true;

                pm.draw();
            }
        }

        /// <summary>
        /// Count of outrigger sprinklers; how it is bounded depends on the layout, as applied in
        /// validateOutriggerQuantity.
        /// </summary>
        private static int outrigger_qty = 0;

        private static LayoutType layout_type = LayoutType.TREE;
        public static LayoutType LayoutMethod
        {
            get
            {
                return layout_type;
            }
            set
            {
                // The new layout is stored before the outrigger check because
                // validateOutriggerQuantity reads LayoutMethod to choose its rule.
                layout_type = value;
                validateOutriggerQuantity();
                if (layout_type == LayoutType.TREE)
                {
                    if (PipeGeneratorOptions.main_location == MainLocationType.CENTERED)
                        pm.form.inpNumberSpkOutrigger.IsEnabled = false;
                    else
                        pm.form.inpNumberSpkOutrigger.IsEnabled = true;

                    pm.form.treeSlopeOptions.Visibility = System.Windows.Visibility.Visible;
                    pm.form.loopSlopeOptions.Visibility = System.Windows.Visibility.Collapsed;
                    pm.form.gridSlopeOptions.Visibility = System.Windows.Visibility.Collapsed;

                    pm.form.cbxMainLocation.IsEnabled = true;
                }
                else if (layout_type == LayoutType.GRID)
                {
                    // Going through the property rather than the field runs the MainLocation
                    // setter, which sets the outrigger input and redraws; the lines that follow
                    // then apply the grid state.
                    PipeGeneratorOptions.MainLocation = MainLocationType.SIDE;
                    pm.form.cbxMainLocation.IsEnabled = true;
                    pm.form.inpNumberSpkOutrigger.IsEnabled = true;

                    pm.form.treeSlopeOptions.Visibility = System.Windows.Visibility.Collapsed;
                    pm.form.loopSlopeOptions.Visibility = System.Windows.Visibility.Collapsed;
                    pm.form.gridSlopeOptions.Visibility = System.Windows.Visibility.Visible;
                }
                else
                {
                    pm.form.treeSlopeOptions.Visibility = System.Windows.Visibility.Collapsed;
                    pm.form.loopSlopeOptions.Visibility = System.Windows.Visibility.Visible;
                    pm.form.gridSlopeOptions.Visibility = System.Windows.Visibility.Collapsed;


                    // On a loop layout the MainLocation setter enables the outrigger input,
                    // because the layout is not TREE. The assignments just after this override
                    // that and disable both the location box and the outrigger input.
                    PipeGeneratorOptions.MainLocation = MainLocationType.CENTERED;
                    pm.form.cbxMainLocation.IsEnabled = false;
                    pm.form.inpNumberSpkOutrigger.IsEnabled = false;
                }


                // Final redraw. In the GRID and LOOP branches pm.draw() has already run once
                // inside the MainLocation setter.
                pm.draw();

            }
        }

        /// <summary>
        /// Default lengths and elevations in feet: a 5 ft underground run, a riser at 1 ft and
        /// underground pipe at −3 ft.
        /// </summary>
        private static double underground_length = 5;
        private static double riser_elevation = 1;
        private static double underground_elevation = -3;

        public static double UndergroundLengthI { get { return PipeGeneratorOptions.underground_length; } }
        public static double UndergroundLength { get { return ConvertMetricImperial.FtoM(PipeGeneratorOptions.underground_length); } set { PipeGeneratorOptions.underground_length = ConvertMetricImperial.MtoF(value); pm.draw(); } }

        public static double RiserElevationI { get { return PipeGeneratorOptions.riser_elevation; } }
        /// <summary>
        /// The riser is kept between the underground and main elevations. A value below underground
        /// is raised to it, so with the defaults −5 ft becomes −3 ft. A value from underground up
        /// to main is taken as given. A value above main, such as 25 ft against 19 ft, leaves the
        /// riser unchanged, yet the redraw still runs.
        /// </summary>
        public static double RiserElevation { get { return ConvertMetricImperial.FtoM(PipeGeneratorOptions.riser_elevation); } set
            {
                double val = ConvertMetricImperial.MtoF(value);
                if (val < UndergroundElevationI)
                    PipeGeneratorOptions.riser_elevation = UndergroundElevationI;
                else if (val <= MainElevationI)
                    PipeGeneratorOptions.riser_elevation = val;

                pm.draw();
            } }

        public static double UndergroundElevationI { get { return PipeGeneratorOptions.underground_elevation; } }
        /// <summary>
        /// Underground elevation may not rise above the riser; a higher value is lowered to the
        /// current riser elevation instead of being rejected.
        /// </summary>
        public static double UndergroundElevation { get { return ConvertMetricImperial.FtoM(PipeGeneratorOptions.underground_elevation); } set {
                double val = ConvertMetricImperial.MtoF(value);
                if (val > RiserElevationI)
                    underground_elevation = RiserElevationI;
                else
                    underground_elevation = val;
                pm.draw();

            } }

        private static string underground_schgid = "bcc10951-1a2e-486c-a9cf-80fcb623e22c";
        /// <summary>
        /// Changing the schedule only rebinds the diameter combo box; the stored size id and
        /// diameter are not recalculated here.
        /// </summary>
        public static string UndergroundSchGID { get { return PipeGeneratorOptions.underground_schgid; } set { PipeGeneratorOptions.underground_schgid = value; pm.form.bindPipeSizes(pm.form.cbxUndergroundDiameter); } }

        public static double underground_diameter = 6;
        private static long underground_size = 10;
        /// <summary>
        /// Looks up the size in the current underground schedule. A matching row sets the diameter
        /// to its Eql converted from millimetres to inches, and no row sets it to 0. The next read
        /// overwrites the result, so Eql has to be taken right after this call.
        /// </summary>
        public static long UndergroundSizeId
        {
            get
            {
                return PipeGeneratorOptions.underground_size;
            }
            set
            {
                PipeGeneratorOptions.underground_size = value;
                vCalcData.table.eqlCurve.read(PipeGeneratorOptions.underground_schgid, PipeGeneratorOptions.underground_size);
                if (vCalcData.table.eqlCurve.dt.Rows.Count > 0)
                    PipeGeneratorOptions.underground_diameter = ConvertMetricImperial.MmToInch(vCalcData.table.eqlCurve.Eql);
                
                else
                    PipeGeneratorOptions.underground_diameter = 0;

                pm.draw();
            }
        }

        /// <summary>
        /// Evaluated once, when the class is first used, so a later change to the project's EMEA
        /// flag does not change this default; the branch, main, riser nipple and sprig drop
        /// defaults follow the same rule.
        /// </summary>
        private static string riser_schgid = vCalcData.table.projectInformation.isEMEA ? "d1a20531-1730-45c9-bdbd-5ca6db830a5d" : "2ae0376d-bab3-471c-a035-a9c4681dc630";
        public static string RiserSchGID
        {
            get
            {
                return PipeGeneratorOptions.riser_schgid;
            }
            set
            {
                PipeGeneratorOptions.riser_schgid = value;
                pm.form.bindPipeSizes(pm.form.cbxRiserDiameter);
            }
        }

        public static double riser_diameter = 4;
        private static long riser_size = 9;
        /// <summary>
        /// Same lookup as UndergroundSizeId, but against the riser schedule; an unknown size gives
        /// a diameter of 0.
        /// </summary>
        public static long RiserSizeId
        {
            get
            {
                return PipeGeneratorOptions.riser_size;
            }
            set
            {
                PipeGeneratorOptions.riser_size = value;
                vCalcData.table.eqlCurve.read(PipeGeneratorOptions.riser_schgid, PipeGeneratorOptions.riser_size);
                if (vCalcData.table.eqlCurve.dt.Rows.Count > 0)
                    PipeGeneratorOptions.riser_diameter = ConvertMetricImperial.MmToInch(vCalcData.table.eqlCurve.Eql);
                else
                    PipeGeneratorOptions.riser_diameter = 0;

                pm.draw();
            }
        }

        private static double main_elevation = 19;

        public static double MainElevationI { get { return PipeGeneratorOptions.main_elevation; } }
        /// <summary>
        /// A main elevation below the riser elevation is ignored and the old value kept, while the
        /// redraw still runs. Together with the riser and underground setters this keeps
        /// underground ≤ riser ≤ main.
        /// </summary>
        public static double MainElevation { get { return ConvertMetricImperial.FtoM(PipeGeneratorOptions.main_elevation); } set {
                double val = ConvertMetricImperial.MtoF(value);
                if (val >= RiserElevationI)
                    PipeGeneratorOptions.main_elevation = val;

                pm.draw();
            } }

        private static string main_schgid = vCalcData.table.projectInformation.isEMEA ? "d1a20531-1730-45c9-bdbd-5ca6db830a5d" : "2ae0376d-bab3-471c-a035-a9c4681dc630";
        public static string MainSchGID { get { return PipeGeneratorOptions.main_schgid; } set { PipeGeneratorOptions.main_schgid = value; pm.form.bindPipeSizes(pm.form.cbxMainDiameter); } }

        public static double main_diameter = 3;
        private static long main_size = 8;
        /// <summary>
        /// Resolves the main diameter from the main schedule in the same way; a size id with no row
        /// gives 0.
        /// </summary>
        public static long MainSizeId
        {
            get
            {
                return PipeGeneratorOptions.main_size;
            }
            set
            {
                PipeGeneratorOptions.main_size = value;
                vCalcData.table.eqlCurve.read(PipeGeneratorOptions.main_schgid, PipeGeneratorOptions.main_size);
                if (vCalcData.table.eqlCurve.dt.Rows.Count > 0)
                    PipeGeneratorOptions.main_diameter = ConvertMetricImperial.MmToInch(vCalcData.table.eqlCurve.Eql);
                else
                    PipeGeneratorOptions.main_diameter = 0;

                pm.draw();
            }
        }

        private static double main_spacing = 10;

        private static double branch_elevation = 20;

        public static double BranchElevationI { get { return PipeGeneratorOptions.branch_elevation; } }
        /// <summary>
        /// Unlike the main and riser elevations, this value is stored without any check against the
        /// other elevations.
        /// </summary>
        public static double BranchElevation { get { return ConvertMetricImperial.FtoM(PipeGeneratorOptions.branch_elevation); } set { PipeGeneratorOptions.branch_elevation = ConvertMetricImperial.MtoF(value); pm.draw(); } }

        private static string branch_schgid = vCalcData.table.projectInformation.isEMEA ? "d1a20531-1730-45c9-bdbd-5ca6db830a5d" : "2ae0376d-bab3-471c-a035-a9c4681dc630";
        /// <summary>
        /// A new branch schedule rebinds the branch diameter list and rebuilds the telescope size
        /// options. It then clears and reassigns the grid's ItemsSource so the grid shows the
        /// rebuilt view.
        /// </summary>
        public static string BranchSchGID
        {
            get
            {
                return PipeGeneratorOptions.branch_schgid;
            }
            set
            {
                PipeGeneratorOptions.branch_schgid = value;
                pm.form.bindPipeSizes(pm.form.cbxBranchDiameter);
                loadTelescopeSizes();
                pm.form.gridSizing.ItemsSource = null;
                pm.form.gridSizing.ItemsSource = PipeGeneratorOptions.cvsSizing.View;
            }
        }

        public static double branch_diameter = 2;
        private static long branch_size = 6;
        /// <summary>
        /// Branch diameter comes from the current branch schedule; a size with no row gives 0.
        /// </summary>
        public static long BranchSizeId
        {
            get
            {
                return PipeGeneratorOptions.branch_size;
            }
            set
            {
                PipeGeneratorOptions.branch_size = value;
                vCalcData.table.eqlCurve.read(PipeGeneratorOptions.branch_schgid, PipeGeneratorOptions.branch_size);
                if (vCalcData.table.eqlCurve.dt.Rows.Count > 0)
                    PipeGeneratorOptions.branch_diameter = ConvertMetricImperial.MmToInch(vCalcData.table.eqlCurve.Eql);
                else
                    PipeGeneratorOptions.branch_diameter = 0;

                pm.draw();
            }
        }

        private static double branch_spacing = 10;

        private static int branch_qty = 10;

        private static double sprinkler_elevation = 20;

        public static double SprinklerElevationI { get { return PipeGeneratorOptions.sprinkler_elevation; } }
        public static double SprinklerElevation { get { return ConvertMetricImperial.FtoM(PipeGeneratorOptions.sprinkler_elevation); } set { PipeGeneratorOptions.sprinkler_elevation = ConvertMetricImperial.MtoF(value); pm.draw(); } }

        private static string risernipple_schgid = vCalcData.table.projectInformation.isEMEA ? "d1a20531-1730-45c9-bdbd-5ca6db830a5d" : "2ae0376d-bab3-471c-a035-a9c4681dc630";
        public static string RiserNippleSchGID
        {
            get
            {
                return PipeGeneratorOptions.risernipple_schgid;
            }
            set
            {
                PipeGeneratorOptions.risernipple_schgid = value;
                pm.form.bindPipeSizes(pm.form.cbxRiserNippleDiameter);
            }
        }

        public static double risernipple_diameter = 2;
        private static long risernipple_size = 6;
        /// <summary>
        /// Riser nipple diameter lookup, with the same fallback to 0.
        /// </summary>
        public static long RiserNippleSizeId
        {
            get
            {
                return PipeGeneratorOptions.risernipple_size;
            }
            set
            {
                PipeGeneratorOptions.risernipple_size = value;
                vCalcData.table.eqlCurve.read(PipeGeneratorOptions.risernipple_schgid, PipeGeneratorOptions.risernipple_size);
                if (vCalcData.table.eqlCurve.dt.Rows.Count > 0)
                    PipeGeneratorOptions.risernipple_diameter = ConvertMetricImperial.MmToInch(vCalcData.table.eqlCurve.Eql);
                else
                    PipeGeneratorOptions.risernipple_diameter = 0;

                pm.draw();
            }
        }

        private static string sprigdrop_schgid = vCalcData.table.projectInformation.isEMEA ? "d1a20531-1730-45c9-bdbd-5ca6db830a5d" : "2ae0376d-bab3-471c-a035-a9c4681dc630";
        public static string SprigDropSchGID
        {
            get
            {
                return PipeGeneratorOptions.sprigdrop_schgid;
            }
            set
            {
                PipeGeneratorOptions.sprigdrop_schgid = value;
                pm.form.bindPipeSizes(pm.form.cbxSprigDropDiameter);
            }
        }

        public static double sprigdrop_diameter = 1;
        private static long sprigdrop_size = 3;
        /// <summary>
        /// Sprig drop diameter lookup, with the same fallback to 0.
        /// </summary>
        public static long SprigDropSizeId
        {
            get
            {
                return PipeGeneratorOptions.sprigdrop_size;
            }
            set
            {
                PipeGeneratorOptions.sprigdrop_size = value;
                vCalcData.table.eqlCurve.read(PipeGeneratorOptions.sprigdrop_schgid, PipeGeneratorOptions.sprigdrop_size);
                if (vCalcData.table.eqlCurve.dt.Rows.Count > 0)
                    PipeGeneratorOptions.sprigdrop_diameter = ConvertMetricImperial.MmToInch(vCalcData.table.eqlCurve.Eql);
                else
                    PipeGeneratorOptions.sprigdrop_diameter = 0;

                pm.draw();
            }
        }


        public static double MainSpacingI { get { return PipeGeneratorOptions.main_spacing; } }
        public static double MainSpacing { get { return ConvertMetricImperial.FtoM(PipeGeneratorOptions.main_spacing); } set { PipeGeneratorOptions.main_spacing = ConvertMetricImperial.MtoF(value); pm.draw(); } }

        public static double BranchSpacingI { get { return PipeGeneratorOptions.branch_spacing; } }
        public static double BranchSpacing { get { return ConvertMetricImperial.FtoM(PipeGeneratorOptions.branch_spacing); } set { PipeGeneratorOptions.branch_spacing = ConvertMetricImperial.MtoF(value); pm.draw(); } }

        public static int BranchQty
        {
            get
            {
                return PipeGeneratorOptions.branch_qty;
            }
            set
            {
                // Zero and negative counts are ignored: nothing is stored and no redraw happens.
                if (value > 0)
                {
                    PipeGeneratorOptions.branch_qty = value;
                    // The product of branches and sprinklers per branch is capped at 700. Example:
                    // 80 sprinklers and 10 branches give 800, so branches become floor(700/80) = 8,
                    // which makes 640.
                    if (PipeGeneratorOptions.branch_qty * PipeGeneratorOptions.sprinkler_qty > 700)
                        PipeGeneratorOptions.branch_qty = (int)System.Math.Floor(700.0 / PipeGeneratorOptions.sprinkler_qty);
                    pm.draw();
                }
            }
        }

        private static double sprinkler_spacing = 10;

        public static double SprinklerSpacingI { get { return PipeGeneratorOptions.sprinkler_spacing; } }
        public static double SprinklerSpacing { get { return ConvertMetricImperial.FtoM(PipeGeneratorOptions.sprinkler_spacing); } set { PipeGeneratorOptions.sprinkler_spacing = ConvertMetricImperial.MtoF(value); pm.draw(); } }

        private static int sprinkler_qty = 10;

        public static int SprinklerQty
        {
            get
            {
                return PipeGeneratorOptions.sprinkler_qty;
            }
            set
            {
                // Nonpositive values and the current value are ignored, which also skips the
                // outrigger check and the redraw.
                if (value > 0 && value != PipeGeneratorOptions.sprinkler_qty)
                {
                    PipeGeneratorOptions.sprinkler_qty = value;
                    // Same 700 cap as BranchQty, but this side gives way. With 10 branches, 80
                    // sprinklers would make 800, so the count becomes floor(700/10) = 70.
                    if (PipeGeneratorOptions.branch_qty * PipeGeneratorOptions.sprinkler_qty > 700)
                        PipeGeneratorOptions.sprinkler_qty = (int)System.Math.Floor(700.0 / PipeGeneratorOptions.branch_qty);

                    // A lower sprinkler count can make the current outrigger count too large, so
                    // it is rechecked before drawing.
                    validateOutriggerQuantity();
                    pm.draw();
                }
            }
        }


        /// <summary>
        /// Builds the label from the converted spacing times the count for each axis, rounded to
        /// two decimals. Y uses branches and X uses sprinklers along a branch, and both carry the
        /// unit text ConvertMetricImperial.strFeet.
        /// </summary>
        public static string CoverageText
        {
            get
            {
                return res.Str("Coverage:") + " " + System.Math.Round(PipeGeneratorOptions.BranchSpacing * PipeGeneratorOptions.BranchQty, 2) + " " + ConvertMetricImperial.strFeet + " (Y) x " + System.Math.Round(PipeGeneratorOptions.SprinklerSpacing * PipeGeneratorOptions.SprinklerQty, 2) + " " + ConvertMetricImperial.strFeet + " (X)";
            }
        }

        /// <summary>
        /// In metric mode the default is a metric K of 80 converted to the imperial value that is
        /// stored; otherwise it is 5.6.
        /// </summary>
        private static double kfactor = ConvertMetricImperial.isMetric ? ConvertMetricImperial.kFactor_MetricToImperial(80, false, true) : 5.6;
        /// <summary>
        /// Setting the K factor, like Density and MinSpkPressure below, stores the converted value
        /// without redrawing.
        /// </summary>
        public static double KFactor { get { return ConvertMetricImperial.kFactor_ImperialToMetric(PipeGeneratorOptions.kfactor); } set { PipeGeneratorOptions.kfactor = ConvertMetricImperial.kFactor_MetricToImperial(value, false, false); } }

        private static double design_area = 1500;
        public static double DesignAreaI { get { return PipeGeneratorOptions.design_area; } }
        /// <summary>
        /// A design area change calls pm.updateSprinklers() rather than pm.draw().
        /// </summary>
        public static double DesignArea { get { return ConvertMetricImperial.F2toM2(PipeGeneratorOptions.design_area); } set { PipeGeneratorOptions.design_area = ConvertMetricImperial.M2toF2(value); pm.updateSprinklers(); } }

        private static double density = .15;
        public static double Density { get { return ConvertMetricImperial.gpm_f2_to_mm_min(PipeGeneratorOptions.density); } set { PipeGeneratorOptions.density = ConvertMetricImperial.mm_min_to_gpm_f2(value); } }

        private static double min_spk_pressure = 7;
        public static double MinSpkPressure { get { return ConvertMetricImperial.psiToBar(PipeGeneratorOptions.min_spk_pressure); } set { PipeGeneratorOptions.min_spk_pressure = ConvertMetricImperial.barToPsi(value); } }

        /// <summary>
        /// ocSizing is the list of telescope size options and cvsSizing is the view over it that
        /// gridSizing binds to.
        /// </summary>
        public static CollectionViewSource cvsSizing = new CollectionViewSource();
        public static ObservableCollection<SizeOption> ocSizing = new ObservableCollection<SizeOption>();

        /// <summary>
        /// Rebuilds the telescope size list for the current branch schedule. The view's Source is
        /// detached while the list is cleared and refilled, and then reattached.
        /// </summary>
        public static void loadTelescopeSizes()
        {
            ocSizing.Clear();
            cvsSizing.Source = null;

            // Only size ids 3 to 7 are tried. An id is added only if the schedule has a row for it
            // and its Eql is above 0, so the list can hold anywhere from zero to five entries.
            for (int i = 3; i <= 7; i++)
            {
                vCalcData.table.eqlCurve.read(branch_schgid, i);
                if (vCalcData.table.eqlCurve.dt.Rows.Count > 0)
                {
                    if(vCalcData.table.eqlCurve.Eql > 0)
                        ocSizing.Add(new SizeOption(getTelescopeDefaultQuantity(i), i, vCalcData.table.eqlCurve.Eql));
                }
            }

            cvsSizing.Source = ocSizing;
        }

        /// <summary>
        /// Default sprinkler count for each telescope size: 3→2, 4→3, 5→5, 6→10 and 7→20. The 2·n−1
        /// default is used only for ids outside 3–7.
        /// </summary>
        private static int getTelescopeDefaultQuantity(int size_id)
        {
            switch(size_id)
            {
                case 3:
                    return 2 * 1;
                case 4:
                    return 2 * 2 - 1; 
                case 5:
                    return 2 * 3 - 1; 
                case 6:
                    return 2 * 5;
                case 7:
                    return 2 * 10;
                default:
                    return 2 * size_id - 1;
            }
        }

        /// <summary>
        /// Clamps outrigger_qty to the current layout and sprinkler count, and lowers it only. On a
        /// tree it must stay below the sprinkler count, so 12 with 10 sprinklers becomes 9. On a
        /// grid, twice the count must stay below it, so 5 with 10 sprinklers becomes (10−1)/2 = 4
        /// by integer division. Loop layouts are left as they are.
        /// </summary>
        private static void validateOutriggerQuantity()
        {
            if(LayoutMethod == LayoutType.TREE && outrigger_qty >= sprinkler_qty)//outrigger count is exclusive for tree
                outrigger_qty = sprinkler_qty - 1;
            else if(LayoutMethod == LayoutType.GRID && outrigger_qty * 2 >= sprinkler_qty)//outrigger count is inclusive for grid
                outrigger_qty = (int)((sprinkler_qty - 1) / 2);
        }


        /// <summary>
        /// Makes NumSprinklers strictly increasing down the list by raising any entry that is not
        /// above the previous one. For example 2, 3, 3, 10 becomes 2, 3, 4, 10. The check is
        /// skipped after an entry whose count is 0 or below, and also for the first entry, since
        /// temp_sizing starts at −1.
        /// </summary>
        public static void updateMinimumSizeQty()
        {
            int temp_sizing = -1;
            foreach (SizeOption option in ocSizing)
            {
                if (temp_sizing > 0)
                {
                    if (option.NumSprinklers <= temp_sizing)
                        option.NumSprinklers = temp_sizing + 1;
                }

                temp_sizing = option.NumSprinklers;
            }

            // Clearing ItemsSource and then assigning it again makes the grid pick up the edited
            // values.
            pm.form.gridSizing.ItemsSource = null;
            pm.form.gridSizing.ItemsSource = PipeGeneratorOptions.cvsSizing.View;
        }


        /// <summary>
        /// Tree, grid and loop layouts, each with its own set of slope controls shown in
        /// LayoutMethod.
        /// </summary>
        public enum LayoutType
        {
            TREE,
            GRID,
            LOOP
        }

        /// <summary>
        /// Uniform uses one branch size; telescope uses the per-size table in ocSizing.
        /// </summary>
        public enum SizeMethod
        {
            UNIFORM,
            TELESCOPE
        }

        /// <summary>
        /// Fitting at the last riser nipple.
        /// </summary>
        public enum LastRiserNippleType
        {
            TEE,
            ELBOW
        }

        /// <summary>
        /// Whether the main runs through the middle or along one side.
        /// </summary>
        public enum MainLocationType
        {
            CENTERED,
            SIDE
        }
    }
}
