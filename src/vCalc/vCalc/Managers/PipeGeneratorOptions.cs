/*
 * Keeps the settings for a generated pipe layout as static fields and exposes them through
 * properties. Many properties convert the incoming value with a ConvertMetricImperial method
 * before storing it, and I-suffixed getters return the stored value unconverted. Most setters end
 * by calling pm.draw(), and several also enable, disable, hide or rebind controls on pm.form, so
 * pm and its form must be assigned before any property is set. Size-id setters read
 * vCalcData.table.eqlCurve for the chosen schedule and size and cache the resulting diameter. Some
 * setters keep cross-field rules: riser elevation between underground and main elevation, branch
 * count times sprinkler count at most 700, and outrigger count bounded by the sprinkler count.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Data;
using BelsaVia;
using ZenbeRel;

namespace vCalc.Managers
{
    static public class PipeGeneratorOptions
    {
        /// <summary>
        /// Only assigned from outside this class. The static initializers never touch it, but
        /// nearly every setter dereferences it, so any property set before assignment throws
        /// NullReferenceException.
        /// </summary>
        static public PipeManager pm;
        

        public enum SizeMethod
        {
            UNIFORM,
            TELESCOPE
        }

        /// <summary>
        /// Maps display text to SizeMethod values. The keys are exact, case-sensitive strings, so
        /// indexing with any other text throws KeyNotFoundException.
        /// </summary>
        static public Dictionary<string, SizeMethod> dSizeMethod = new Dictionary<string, SizeMethod>
        {
            {"Uniform", PipeGeneratorOptions.SizeMethod.UNIFORM},
            {"Telescope", PipeGeneratorOptions.SizeMethod.TELESCOPE}
        };


        /// <summary>
        /// Each key is the text form of its own factor. Nothing ties DesignAreaFactor to these two
        /// entries, since its setter accepts any double.
        /// </summary>
        static public Dictionary<string, double> dDesignAreaFactor = new Dictionary<string, double>
        {
            {"1.2", 1.2},
            {"1.4", 1.4}
        };


        static double design_area_factor = 1.2;
        static public double DesignAreaFactor
        {
            get { return design_area_factor; }
            // No range check. The value is stored as given and pm.draw() is called.
            set { design_area_factor = value; pm.draw(); }
        }

        public enum LastRiserNippleType
        {
            TEE,
            ELBOW
        }

        static public Dictionary<string, LastRiserNippleType> dLastRiserNipple = new Dictionary<string, LastRiserNippleType>
        {
            {"Tee", PipeGeneratorOptions.LastRiserNippleType.TEE },
            {"Elbow", PipeGeneratorOptions.LastRiserNippleType.ELBOW }
        };


        static LastRiserNippleType last_rn_type = LastRiserNippleType.TEE;
        static public LastRiserNippleType LastRNType
        {
            get { return last_rn_type; }
            set { last_rn_type = value; pm.draw(); }
        }


        static SizeMethod branch_size_method = SizeMethod.UNIFORM;
        /// <summary>
        /// The gridSizing control is enabled only for TELESCOPE and disabled for UNIFORM. Its rows
        /// come from loadTelescopeSizes and are not rebuilt by this setter.
        /// </summary>
        static public SizeMethod BranchSizingMethod
        {
            get { return branch_size_method; }
            set
            {
                branch_size_method = value;
                if(branch_size_method == PipeGeneratorOptions.SizeMethod.TELESCOPE)
                {
                    pm.form.gridSizing.IsEnabled = true;
                }
                else
                {
                    pm.form.gridSizing.IsEnabled = false;
                }
                pm.draw();
            }
        }


        static bool slope = false;
        static public bool Slope
        {
            get { return slope; }
            set
            {
                // Whatever value is assigned, RNL, SPKD and gFMEL are recomputed from the current
                // elevations through their public setters. The elevations are read through FtoM
                // and stored back through MtoF, and each of those setters calls pm.draw(), so one
                // assignment to Slope calls pm.draw() four times.
                slope = value;
                RNL = BranchElevation - MainElevation;
                SPKD = SprinklerElevation - BranchElevation;
                gFMEL = MainElevation;
                pm.draw();
            }
        }

        /// <summary>
        /// spkd holds the value after MtoF. SPKDI returns it as stored, while SPKD converts it back
        /// with FtoM on every read.
        /// </summary>
        static double spkd = 0;
        static public double SPKDI { get { return spkd; } }
        static public double SPKD
        {
            get { return ConvertMetricImperial.FtoM(spkd); }
            set { spkd = ConvertMetricImperial.MtoF(value); pm.draw(); }
        }

        static double tnbsl = 0d;
        static public double tNBSLI { get { return tnbsl; } }
        static public double tNBSL
        {
            get { return ConvertMetricImperial.InchtoMm(tnbsl); }
            set { tnbsl = ConvertMetricImperial.MmToInch(value); pm.draw(); }
        }


        static double tbsl = 0d;
        static public double tBSLI { get { return tbsl; } }
        static public double tBSL
        {
            get { return ConvertMetricImperial.InchtoMm(tbsl); }
            set { tbsl = ConvertMetricImperial.MmToInch(value); pm.draw(); }
        }

        static double tmsl = 0d;
        static public double tMSL
        {
            get { return ConvertMetricImperial.InchtoMm(tmsl); }
            set { tmsl = ConvertMetricImperial.MmToInch(value); pm.draw(); }
        }
        static public double tMSLI { get { return tmsl; } }

        /// <summary>
        /// Converted with MtoF and FtoM rather than the inch conversions, and also overwritten by
        /// the Slope setter with the difference of branch and main elevation.
        /// </summary>
        static double rnl = 0;
        static public double RNLI { get { return rnl; } }
        static public double RNL
        {
            get { return ConvertMetricImperial.FtoM(rnl); }
            set { rnl = ConvertMetricImperial.MtoF(value); pm.draw(); }
        }


        static double llmsl = 0d;
        static public double lLMSLI { get { return llmsl; } }
        static public double lLMSL
        {
            get { return ConvertMetricImperial.InchtoMm(llmsl); }
            set { llmsl = ConvertMetricImperial.MmToInch(value); pm.draw(); }
        }

        static double lrmsl = 0d;
        static public double lRMSLI { get { return lrmsl; } }
        static public double lRMSL
        {
            get { return ConvertMetricImperial.InchtoMm(lrmsl); }
            set { lrmsl = ConvertMetricImperial.MmToInch(value); pm.draw(); }
        }

        static double llbsl = 0d;
        static public double lLBSLI { get { return llbsl; } }
        static public double lLBSL
        {
            get { return ConvertMetricImperial.InchtoMm(llbsl); }
            set { llbsl = ConvertMetricImperial.MmToInch(value); pm.draw(); }
        }

        static double lnlbsl = 0d;
        static public double lNLBSLI { get { return lnlbsl; } }
        static public double lNLBSL
        {
            get { return ConvertMetricImperial.InchtoMm(lnlbsl); }
            set { lnlbsl = ConvertMetricImperial.MmToInch(value); pm.draw(); }
        }

        static double lrbsl = 0d;
        static public double lRBSLI { get { return lrbsl; } }
        static public double lRBSL
        {
            get { return ConvertMetricImperial.InchtoMm(lrbsl); }
            set { lrbsl = ConvertMetricImperial.MmToInch(value); pm.draw(); }
        }

        static double lnrbsl = 0d;
        static public double lNRBSLI { get { return lnrbsl; } }
        static public double lNRBSL
        {
            get { return ConvertMetricImperial.InchtoMm(lnrbsl); }
            set { lnrbsl = ConvertMetricImperial.MmToInch(value); pm.draw(); }
        }

        static double gcmsl = 0d;
        static public double gCMSLI { get { return gcmsl; } }
        static public double gCMSL
        {
            get { return ConvertMetricImperial.InchtoMm(gcmsl); }
            set { gcmsl = ConvertMetricImperial.MmToInch(value); pm.draw(); }
        }

        static double gfmsl = 0d;
        static public double gFMSLI { get { return gfmsl; } }
        static public double gFMSL
        {
            get { return ConvertMetricImperial.InchtoMm(gfmsl); }
            set { gfmsl = ConvertMetricImperial.MmToInch(value); pm.draw(); }
        }

        static double gbsl = 0d;
        static public double gBSLI { get { return gbsl; } }
        static public double gBSL
        {
            get { return ConvertMetricImperial.InchtoMm(gbsl); }
            set { gbsl = ConvertMetricImperial.MmToInch(value); pm.draw(); }
        }

        static double gnbsl = 0d;
        static public double gNBSLI { get { return gnbsl; } }
        static public double gNBSL
        {
            get { return ConvertMetricImperial.InchtoMm(gnbsl); }
            set { gnbsl = ConvertMetricImperial.MmToInch(value); pm.draw(); }
        }

        static double gobsl = 0d;
        static public double gOBSLI { get { return gobsl; } }
        static public double gOBSL
        {
            get { return ConvertMetricImperial.InchtoMm(gobsl); }
            set { gobsl = ConvertMetricImperial.MmToInch(value); pm.draw(); }
        }

        static double gonbsl = 0d;
        static public double gONBSLI { get { return gonbsl; } }
        static public double gONBSL
        {
            get { return ConvertMetricImperial.InchtoMm(gonbsl); }
            set { gonbsl = ConvertMetricImperial.MmToInch(value); pm.draw(); }
        }

        /// <summary>
        /// Also converted with MtoF and FtoM, and overwritten from MainElevation whenever Slope is
        /// set.
        /// </summary>
        static double gfmel = 0d;
        static public double gFMELI { get { return gfmel; } }
        static public double gFMEL
        {
            get { return ConvertMetricImperial.FtoM(gfmel); }
            set { gfmel = ConvertMetricImperial.MtoF(value); pm.draw(); }
        }



        public enum MainLocationType
        {
            CENTERED,
            SIDE
        }

        static MainLocationType main_location = MainLocationType.CENTERED;
        static public MainLocationType MainLocation
        {
            get { return main_location; }
            set
            {
                main_location = value;
                // Only a centered main in a tree layout disables the outrigger input; every other
                // combination enables it. Because the check reads layout_type, the result depends
                // on which of MainLocation and LayoutMethod ran last, and LayoutMethod itself
                // calls this setter for grid and loop.
                if(main_location == MainLocationType.CENTERED && layout_type == LayoutType.TREE)
                {
                    pm.form.inpNumberSpkOutrigger.IsEnabled = false;
                }
                else
                {
                    pm.form.inpNumberSpkOutrigger.IsEnabled = true;
                }
                pm.draw();
            }
        }

        static public Dictionary<string, MainLocationType> dMainLocation = new Dictionary<string, MainLocationType>()
        {
            {"Centered", PipeGeneratorOptions.MainLocationType.CENTERED },
            {"Side", PipeGeneratorOptions.MainLocationType.SIDE }
        };


        static int outrigger_qty = 0;
        static public int OutriggerQty
        {
            get { return outrigger_qty; }
            set 
            { 
                // The value is stored first and then clamped by validateOutriggerQuantity, so a
                // value that is too large is lowered rather than rejected. Negative values pass
                // through unchanged. Example: in a tree layout with 10 sprinklers, setting 15
                // stores 9.
                outrigger_qty = value; 
                validateOutriggerQuantity(); 
                pm.draw(); 
            }
        }


        public enum LayoutType
        {
            TREE,
            GRID,
            LOOP
        }

        static public Dictionary<string, LayoutType> dLayout = new Dictionary<string, LayoutType>
        {
            {"Tree", PipeGeneratorOptions.LayoutType.TREE},
            {"Grid", PipeGeneratorOptions.LayoutType.GRID},
            {"Loop", PipeGeneratorOptions.LayoutType.LOOP}
        };

        static LayoutType layout_type = LayoutType.TREE;
        static public LayoutType LayoutMethod
        {
            get { return layout_type; }
            set
            {
                layout_type = value;
                // Clamping runs before the form updates below. Example: switching to grid with 10
                // sprinklers and 6 outriggers leaves 4.
                validateOutriggerQuantity();
                if(layout_type == LayoutType.TREE)
                {
                    if(main_location == MainLocationType.CENTERED)
                    {
                        pm.form.inpNumberSpkOutrigger.IsEnabled = false;
                    }
                    else
                    {
                        pm.form.inpNumberSpkOutrigger.IsEnabled = true;
                    }
                    pm.form.treeSlopeOptions.Visibility = Visibility.Visible;
                    pm.form.loopSlopeOptions.Visibility = Visibility.Hidden;
                    pm.form.gridSlopeOptions.Visibility = Visibility.Hidden;
                    pm.form.cbxMainLocation.IsEnabled = true;
                }
                else if(layout_type == LayoutType.GRID)
                {
                    // Assigning through the MainLocation property also runs that setter's form
                    // update and its own pm.draw(), so a switch to grid calls pm.draw() twice.
                    MainLocation = MainLocationType.SIDE;
                    pm.form.cbxMainLocation.IsEnabled = true;
                    pm.form.inpNumberSpkOutrigger.IsEnabled = true;
                    pm.form.treeSlopeOptions.Visibility = Visibility.Hidden;
                    pm.form.loopSlopeOptions.Visibility = Visibility.Hidden;
                    pm.form.gridSlopeOptions.Visibility = Visibility.Visible;
                }
                else
                {
                    pm.form.treeSlopeOptions.Visibility = Visibility.Hidden;
                    pm.form.loopSlopeOptions.Visibility = Visibility.Visible;
                    pm.form.gridSlopeOptions.Visibility = Visibility.Hidden;
                    // The MainLocation setter sees layout_type already set to LOOP, so it enables
                    // the outrigger input. The two lines after it disable the combo and the input
                    // again, so they must stay after this call.
                    MainLocation = MainLocationType.CENTERED;
                    pm.form.cbxMainLocation.IsEnabled = false;
                    pm.form.inpNumberSpkOutrigger.IsEnabled = false;
                }

                pm.draw();
            }
        }

        static double underground_length = 5;
        static public double UndergroundLengthI { get { return underground_length; } }
        static public double UndergroundLength
        {
            get { return ConvertMetricImperial.FtoM(underground_length); }
            set { underground_length = ConvertMetricImperial.MtoF(value); pm.draw(); }
        }

        static double riser_elevation = 1;
        static public double RiserElevationI { get { return riser_elevation; } }
        static public double RiserElevation
        {
            get { return ConvertMetricImperial.FtoM(riser_elevation); }
            set
            {
                // d is the converted value. It is raised to underground_elevation when below it,
                // stored when it is not above main_elevation, and otherwise dropped without error,
                // though pm.draw() still runs. Example with stored underground -3 and main 19: d
                // of -5 stores -3, d of 10 stores 10, and d of 25 keeps the old value.
                double d = ConvertMetricImperial.MtoF(value);
                if (d < underground_elevation)
                {
                    riser_elevation = underground_elevation;
                }
                else if (!(d > main_elevation))
                {
                    riser_elevation = d;
                }
                pm.draw();
            }
        }

        static double underground_elevation = -3;
        static public double UndergroundElevationI { get { return underground_elevation; } }
        static public double UndergroundElevation
        {
            get { return ConvertMetricImperial.FtoM(underground_elevation); }
            set
            {
                double d = ConvertMetricImperial.MtoF(value);
                // A converted value above riser_elevation is lowered to it, so underground never
                // rises above the riser. There is no lower limit. Example: with riser 1, a
                // converted 4 stores 1.
                if (d > riser_elevation)
                {
                    underground_elevation = riser_elevation;
                }
                else
                {
                    underground_elevation = d;
                }
                pm.draw();
            }
        }

        static string underground_schgid = "bcc10951-1a2e-486c-a9cf-80fcb623e22c";
        static public string UndergroundSchGID
        {
            get { return underground_schgid; }
            // Changing the schedule only rebinds the combo through bindPipeSizes.
            // underground_diameter keeps the value computed at the last UndergroundSizeId set.
            set { underground_schgid = value; pm.form.bindPipeSizes(pm.form.cbxUndergroundDiameter); }
        }

        static public double underground_diameter = 6;
        static long underground_size = 10;
        static public long UndergroundSizeId
        {
            get { return underground_size; }
            set
            {
                underground_size = value;
                // eqlCurve is shared by every size setter and by loadTelescopeSizes, so its dt and
                // Eql reflect whichever read ran last. When the read yields a row, the diameter
                // becomes MmToInch of Eql; when it yields none, the diameter becomes 0 and callers
                // see that 0.
                vCalcData.table.eqlCurve.read(underground_schgid, underground_size);
                if (vCalcData.table.eqlCurve.dt.Rows.Count > 0)
                {
                    underground_diameter = ConvertMetricImperial.MmToInch(vCalcData.table.eqlCurve.Eql);
                }
                else
                {
                    underground_diameter = 0;
                }
                pm.draw();
            }
        }

        /// <summary>
        /// The isEMEA test runs once, in the static initializer, so a later change to
        /// projectInformation does not change this default. The main, branch, riser nipple and
        /// sprig drop schedules are chosen the same way, and vCalcData.table must be readable when
        /// the class is first used.
        /// </summary>
        static string riser_schgid = vCalcData.table.projectInformation.isEMEA ? "d1a20531-1730-45c9-bdbd-5ca6db830a5d" : "2ae0376d-bab3-471c-a035-a9c4681dc630";
        static public string RiserSchGID
        {
            get { return riser_schgid; }
            set { riser_schgid = value; pm.form.bindPipeSizes(pm.form.cbxRiserDiameter); }
        }

        static public double riser_diameter = 4;
        static long riser_size = 9;
        static public long RiserSizeId
        {
            get { return riser_size; }
            set
            {
                riser_size = value;
                // Same lookup as UndergroundSizeId but against riser_schgid, caching the result in
                // the public riser_diameter field.
                vCalcData.table.eqlCurve.read(riser_schgid, riser_size);
                if (vCalcData.table.eqlCurve.dt.Rows.Count > 0)
                {
                    riser_diameter = ConvertMetricImperial.MmToInch(vCalcData.table.eqlCurve.Eql);
                }
                else
                {
                    riser_diameter = 0;
                }
                pm.draw();
            }
        }

        static double main_elevation = 19;
        static public double MainElevationI { get { return main_elevation; } }
        static public double MainElevation
        {
            get { return ConvertMetricImperial.FtoM(main_elevation); }
            set
            {
                double d = ConvertMetricImperial.MtoF(value);
                // A converted value below riser_elevation is ignored without error, and pm.draw()
                // runs either way. Example: with riser 1, a converted 0.5 leaves main_elevation at
                // 19.
                if (d >= riser_elevation)
                {
                    main_elevation = d;
                }
                pm.draw();
            }
        }

        static string main_schgid = vCalcData.table.projectInformation.isEMEA ? "d1a20531-1730-45c9-bdbd-5ca6db830a5d" : "2ae0376d-bab3-471c-a035-a9c4681dc630";
        static public string MainSchGID
        {
            get { return main_schgid; }
            set { main_schgid = value; pm.form.bindPipeSizes(pm.form.cbxMainDiameter); }
        }

        static public double main_diameter = 3;
        static long main_size = 8;
        static public long MainSizeId
        {
            get { return main_size; }
            set
            {
                main_size = value;
                // Same eqlCurve lookup as the other size setters, against main_schgid. It writes
                // main_diameter, or 0 when no row is found.
                vCalcData.table.eqlCurve.read(main_schgid, main_size);
                if (vCalcData.table.eqlCurve.dt.Rows.Count > 0)
                {
                    main_diameter = ConvertMetricImperial.MmToInch(vCalcData.table.eqlCurve.Eql);
                }
                else
                {
                    main_diameter = 0;
                }
                pm.draw();
            }
        }

        static double branch_elevation = 20;
        static public double BranchElevationI { get { return branch_elevation; } }
        static public double BranchElevation
        {
            get { return ConvertMetricImperial.FtoM(branch_elevation); }
            set { branch_elevation = ConvertMetricImperial.MtoF(value); pm.draw(); }
        }

        static string branch_schgid = vCalcData.table.projectInformation.isEMEA ? "d1a20531-1730-45c9-bdbd-5ca6db830a5d" : "2ae0376d-bab3-471c-a035-a9c4681dc630";
        static public string BranchSchGID
        {
            get { return branch_schgid; }
            set 
            { 
                branch_schgid = value; 
                pm.form.bindPipeSizes(pm.form.cbxBranchDiameter);
                // The telescope rows are read from branch_schgid, so they are rebuilt only after
                // the field changes. ItemsSource is then cleared and reassigned so gridSizing
                // binds to the new view.
                loadTelescopeSizes();
                pm.form.gridSizing.ItemsSource = null;
                pm.form.gridSizing.ItemsSource = cvsSizing.View;
            }
        }

        static public double branch_diameter = 2;
        static long branch_size = 6;
        static public long BranchSizeId
        {
            get { return branch_size; }
            set
            {
                branch_size = value;
                // Same eqlCurve lookup as the other size setters, against branch_schgid. The
                // telescope rows in ocSizing are unaffected.
                vCalcData.table.eqlCurve.read(branch_schgid, branch_size);
                if (vCalcData.table.eqlCurve.dt.Rows.Count > 0)
                {
                    branch_diameter = ConvertMetricImperial.MmToInch(vCalcData.table.eqlCurve.Eql);
                }
                else
                {
                    branch_diameter = 0;
                }
                pm.draw();
            }
        }

        static double sprinkler_elevation = 20;
        static public double SprinklerElevationI { get { return sprinkler_elevation; } }
        static public double SprinklerElevation
        {
            get { return ConvertMetricImperial.FtoM(sprinkler_elevation); }
            set { sprinkler_elevation = ConvertMetricImperial.MtoF(value); pm.draw(); }
        }

        static string risernipple_schgid = vCalcData.table.projectInformation.isEMEA ? "d1a20531-1730-45c9-bdbd-5ca6db830a5d" : "2ae0376d-bab3-471c-a035-a9c4681dc630";
        static public string RiserNippleSchGID
        {
            get { return risernipple_schgid; }
            set { risernipple_schgid = value; pm.form.bindPipeSizes(pm.form.cbxRiserNippleDiameter); }
        }

        static public double risernipple_diameter = 2;
        static long risernipple_size = 6;
        static public long RiserNippleSizeId
        {
            get { return risernipple_size; }
            set
            {
                risernipple_size = value;
                // Same eqlCurve lookup as the other size setters, against risernipple_schgid.
                vCalcData.table.eqlCurve.read(risernipple_schgid, risernipple_size);
                if (vCalcData.table.eqlCurve.dt.Rows.Count > 0)
                {
                    risernipple_diameter = ConvertMetricImperial.MmToInch(vCalcData.table.eqlCurve.Eql);
                }
                else
                {
                    risernipple_diameter = 0;
                }
                pm.draw();
            }
        }

        static string sprigdrop_schgid = vCalcData.table.projectInformation.isEMEA ? "d1a20531-1730-45c9-bdbd-5ca6db830a5d" : "2ae0376d-bab3-471c-a035-a9c4681dc630";
        static public string SprigDropSchGID
        {
            get { return sprigdrop_schgid; }
            set { sprigdrop_schgid = value; pm.form.bindPipeSizes(pm.form.cbxSprigDropDiameter); }
        }

        static public double sprigdrop_diameter = 1;
        static long sprigdrop_size = 3;
        static public long SprigDropSizeId
        {
            get { return sprigdrop_size; }
            set
            {
                sprigdrop_size = value;
                // Same eqlCurve lookup as the other size setters, against sprigdrop_schgid.
                vCalcData.table.eqlCurve.read(sprigdrop_schgid, sprigdrop_size);
                if (vCalcData.table.eqlCurve.dt.Rows.Count > 0)
                {
                    sprigdrop_diameter = ConvertMetricImperial.MmToInch(vCalcData.table.eqlCurve.Eql);
                }
                else
                {
                    sprigdrop_diameter = 0;
                }
                pm.draw();
            }
        }

        static double main_spacing = 10;
        static public double MainSpacingI { get { return main_spacing; } }
        static public double MainSpacing
        {
            get { return ConvertMetricImperial.FtoM(main_spacing); }
            set { main_spacing = ConvertMetricImperial.MtoF(value); pm.draw(); }
        }

        static double branch_spacing = 10;
        static public double BranchSpacingI { get { return branch_spacing; } }
        static public double BranchSpacing
        {
            get { return ConvertMetricImperial.FtoM(branch_spacing); }
            set { branch_spacing = ConvertMetricImperial.MtoF(value); pm.draw(); }
        }

        static int branch_qty = 10;
        static public int BranchQty
        {
            get { return branch_qty; }
            set
            {
                // Zero or negative values are ignored, with no pm.draw() call. Otherwise the
                // product with sprinkler_qty is capped at 700 by flooring: with 10 sprinklers, 80
                // becomes 70; with 9, 80 becomes 77. The setters keep sprinkler_qty at 1 or more,
                // so the division is never by zero. Outriggers are not revalidated here, because
                // the clamp reads only the sprinkler count.
                if (value > 0)
                {
                    branch_qty = value;
                    if(branch_qty * sprinkler_qty > 700)
                    {
                        branch_qty = (int)Math.Floor(700.0 / sprinkler_qty);
                    }
                    pm.draw();
                }
            }
        }

        static double sprinkler_spacing = 10;
        static public double SprinklerSpacingI { get { return sprinkler_spacing; } }
        static public double SprinklerSpacing
        {
            get { return ConvertMetricImperial.FtoM(sprinkler_spacing); }
            set { sprinkler_spacing = ConvertMetricImperial.MtoF(value); pm.draw(); }
        }

        static int sprinkler_qty = 10;
        static public int SprinklerQty
        {
            get { return sprinkler_qty; }
            set
            {
                // Setting the current value or a non-positive one does nothing, not even
                // pm.draw(). Otherwise the 700 cap lowers sprinkler_qty itself: with 10 branches,
                // 80 becomes 70. Outriggers are then re-clamped against the new count.
                if (value > 0 && value != sprinkler_qty)
                {
                    sprinkler_qty = value;
                    if (branch_qty * sprinkler_qty > 700)
                    {
                        sprinkler_qty = (int)Math.Floor(700.0 / branch_qty);
                    }
                    validateOutriggerQuantity();
                    pm.draw();
                }
            }
        }

        /// <summary>
        /// Multiplies each converted spacing by its count and rounds to two decimals, with branches
        /// on Y and sprinklers on X. The unit label is always ConvertMetricImperial.strFeet for
        /// both axes. Example: BranchSpacing 3.05 times 10 branches shows 30.5.
        /// </summary>
        static public string CoverageText { get { return res.Str("Coverage:") + " " + Math.Round(BranchSpacing * BranchQty, 2).ToString() + " " + ConvertMetricImperial.strFeet + " (Y) x " + Math.Round(SprinklerSpacing * SprinklerQty, 2).ToString() + " " + ConvertMetricImperial.strFeet + " (X)"; } }

        /// <summary>
        /// The initial value depends on isMetric at type initialization: 80 converted through
        /// kFactor_MetricToImperial, or 5.6 stored directly.
        /// </summary>
        static double kfactor = ConvertMetricImperial.isMetric ? ConvertMetricImperial.kFactor_MetricToImperial(80, false, true) : 5.6;
        static public double KFactor
        {
            get { return ConvertMetricImperial.kFactor_ImperialToMetric(kfactor); }
            // KFactor, Density and MinSpkPressure store their converted values without calling
            // pm.draw().
            set { kfactor = ConvertMetricImperial.kFactor_MetricToImperial(value); }
        }

        static double design_area = 1500;
        static public double DesignAreaI { get { return design_area; } }
        static public double DesignArea
        {
            get { return ConvertMetricImperial.F2toM2(design_area); }
            // Calls pm.updateSprinklers() instead of pm.draw().
            set { design_area = ConvertMetricImperial.M2toF2(value); pm.updateSprinklers(); }
        }

        static double density = 0.15;
        static public double Density
        {
            get { return ConvertMetricImperial.gpm_f2_to_mm_min(density); }
            set { density = ConvertMetricImperial.mm_min_to_gpm_f2(value); }
        }

        static double min_spk_pressure = 7;
        static public double MinSpkPressure
        {
            get { return ConvertMetricImperial.psiToBar(min_spk_pressure); }
            set { min_spk_pressure = ConvertMetricImperial.barToPsi(value); }
        }

        /// <summary>
        /// ocSizing holds the telescope rows and cvsSizing wraps it. gridSizing binds to
        /// cvsSizing.View, which is why rebuilds reassign its ItemsSource.
        /// </summary>
        static public CollectionViewSource cvsSizing = new CollectionViewSource();
        static public ObservableCollection<SizeOption> ocSizing = new ObservableCollection<SizeOption>();

        static public void loadTelescopeSizes()
        {
            ocSizing.Clear();
            // The view source is detached while the collection is cleared and refilled, then
            // reattached once at the end.
            cvsSizing.Source = null;
            
            // Only size ids 3 through 7 are tried. An id with no row or with Eql of 0 or less is
            // skipped, so the list can hold fewer than five rows, or none. The raw Eql is passed,
            // without MmToInch.
            for(int i = 3; i <= 7; i++)
            {
                vCalcData.table.eqlCurve.read(branch_schgid, i);
                if(vCalcData.table.eqlCurve.dt.Rows.Count > 0)
                {
                    if(vCalcData.table.eqlCurve.Eql > 0)
                    {
                        ocSizing.Add(new SizeOption(getTelescopeDefaultQuantity(i), i, vCalcData.table.eqlCurve.Eql));
                    }
                }
            }

            cvsSizing.Source = ocSizing;
        }

        /// <summary>
        /// Default sprinkler counts for the ids tried by loadTelescopeSizes are 2, 3, 5, 10 and 20
        /// for ids 3 to 7. These already rise strictly, so updateMinimumSizeQty leaves them
        /// unchanged. Any other id gets 2·id−1: for example, 8 gives 15.
        /// </summary>
        static int getTelescopeDefaultQuantity(int size_id)
        {
            switch(size_id)
            {
                case 3:
                    return 2;
                case 4:
                    return 3;
                case 5:
                    return 5;
                case 6:
                    return 10;
                case 7:
                    return 20;
                default:
                    return (size_id * 2 - 1);
            }
        }

        static void validateOutriggerQuantity()
        {
            // Called only from the OutriggerQty, SprinklerQty and LayoutMethod setters. For a tree
            // layout, outriggers must stay below the sprinkler count: 10 sprinklers with 10
            // outriggers becomes 9.
            if(layout_type == LayoutType.TREE && outrigger_qty >= sprinkler_qty)
                {
                    outrigger_qty = sprinkler_qty - 1;
                }
                else if(layout_type == LayoutType.GRID && outrigger_qty * 2 >= sprinkler_qty)
                {
                    // Grid takes outriggers on both sides, so twice the count must stay below the
                    // sprinkler count. Example: 10 sprinklers and 5 outriggers becomes (10 − 1) /
                    // 2 = 4. Loop layouts are not clamped.
                    outrigger_qty = (sprinkler_qty - 1) / 2;
                }
        }


        /// <summary>
        /// Makes NumSprinklers rise strictly down the list: any row not above the previous row's
        /// count is raised to one more than it. Example: 2, 3, 3, 10 becomes 2, 3, 4, 10, and 5, 3,
        /// 4 becomes 5, 6, 7. The first row is never changed, and a row after a count of 0 or less
        /// is not compared.
        /// </summary>
        static public void updateMinimumSizeQty()
        {
            int prev_qty = -1;
            foreach(SizeOption option in ocSizing)
            {
                if(prev_qty > 0 && option.NumSprinklers <= prev_qty)
                {
                    option.NumSprinklers = prev_qty + 1;
                }
                prev_qty = option.NumSprinklers;
            }

            // Clearing ItemsSource and assigning the view again makes gridSizing bind afresh and
            // show the raised counts.
            pm.form.gridSizing.ItemsSource = null;
            pm.form.gridSizing.ItemsSource = cvsSizing.View;
        }
    }
}
