/*
 * Builds and links the pipe generation objects: a 3D generator, a pipe manager, label drawing
 * options and a bindable proxy over the static PipeGeneratorOptions settings. The constructor
 * creates them in dependency order. PipeManager takes the 3D generator when it is built, and both
 * options objects take the manager. The Init calls then pass the finished objects back, closing
 * the loop. Rebind swaps in a new generator and manager but keeps the same options objects.
 * ProxyPGO holds no state of its own. Every property reads or writes PipeGeneratorOptions, and a
 * few setters reset WPF DataContext or ItemsSource so the form re-reads values.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media.Media3D;
using vCalc.Database;
using vCalc.Helpers;
using vCalc.Helpers.Notifications;
using vCalc.Views;
using vCalc.Windows;

namespace vCalc.Managers
{
    /// <summary>
    /// Owns one set of linked collaborators, kept in public fields so other code can reach the
    /// manager, the 3D generator and both option objects through this instance.
    /// </summary>
    public class PipeGenerator
    {
        public PipeGenerator3D pg3d;
        public ProxyPGO pgo;
        public SimpleDrawOptions sdo;
        public PipeManager pm;

        /// <summary>
        /// The order matters: pm needs pg3d in its constructor, sdo and pgo need pm, and pm.Init
        /// needs both sdo and pgo, so none of these lines can be moved earlier.
        /// </summary>
        public PipeGenerator()
        {
            pg3d = new PipeGenerator3D();
            pm = new PipeManager(pg3d);
            sdo = new SimpleDrawOptions(pm);
            pgo = new ProxyPGO(pm);
            // The manager gets its option objects only here, after both have been built around it.
            // Before this call, pm has been constructed but not given sdo or pgo.
            pm.Init(sdo, pgo);
            pg3d.Init(pm);
        }

        /// <summary>
        /// Replaces the generator and manager while keeping the existing sdo and pgo, so code that
        /// already holds those two objects keeps working with the new manager.
        /// </summary>
        public void Rebind()
        {
            pg3d = new PipeGenerator3D();
            pm = new PipeManager(pg3d);
            // sdo keeps its own pm field, so it must be repointed by hand. pgo has no field and
            // reads the static PipeGeneratorOptions.pm instead, so the next line repoints pgo and
            // anything else that reads that static.
            sdo.pm = pm;
            PipeGeneratorOptions.pm = pm;
            // pgo's constructor is not run again here, so the sizing list is not reloaded and no
            // second sort description is added.
            pm.Init(sdo, pgo);
            pg3d.Init(pm);
        }

    }
    /// <summary>
    /// Gives WPF bindings instance properties over static settings. All state lives in
    /// PipeGeneratorOptions, so every ProxyPGO instance shows and changes the same values.
    /// </summary>
    public class ProxyPGO : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling member's name when none is passed. In the code
        /// shown, change events are raised only for CoverageText, by name, from four setters.
        /// </summary>
        public void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this,
                new PropertyChangedEventArgs(name));
        }

        public double DesignAreaFactor
        {
            get { return PipeGeneratorOptions.DesignAreaFactor; }
            set { PipeGeneratorOptions.DesignAreaFactor = value;}
        }

        public PipeGeneratorOptions.LastRiserNippleType LastRNType
        {
            get { return PipeGeneratorOptions.LastRNType; }
            set { PipeGeneratorOptions.LastRNType = value;}
        }

        public PipeGeneratorOptions.SizeMethod BranchSizingMethod
        {
            get { return PipeGeneratorOptions.BranchSizingMethod; }
            set { PipeGeneratorOptions.BranchSizingMethod = value;}
        }

        /// <summary>
        /// No PropertyChanged is raised for Slope. Setting mainTabControl's DataContext to null and
        /// back to this proxy makes every binding under the tab control read its value again.
        /// pm.form must already exist, or this setter throws.
        /// </summary>
        public bool Slope
        {
            get { return PipeGeneratorOptions.Slope; }
            set
            {
                pm.form.mainTabControl.DataContext = null;
                PipeGeneratorOptions.Slope = value;
                pm.form.mainTabControl.DataContext = this;
            }
        }

        /// <summary>
        /// SPKDI, like the other getter-only properties ending in I, has no setter. It can only be
        /// bound one way, because a two-way WPF binding to a read-only property fails.
        /// </summary>
        public double SPKDI
        {
            get { return PipeGeneratorOptions.SPKDI; }
        }

        /// <summary>
        /// Setters of this kind pass the value straight to PipeGeneratorOptions without checks or
        /// change events, so a bound control shows other changes only after a DataContext reset.
        /// </summary>
        public double SPKD
        {
            get { return PipeGeneratorOptions.SPKD; }
            set { PipeGeneratorOptions.SPKD = value;}
        }

        public double tNBSLI
        {
            get { return PipeGeneratorOptions.tNBSLI; }
        }

        public double tNBSL
        {
            get { return PipeGeneratorOptions.tNBSL; }
            set { PipeGeneratorOptions.tNBSL = value;}
        }

        public double tBSLI
        {
            get { return PipeGeneratorOptions.tBSLI; }
        }

        public double tBSL
        {
            get { return PipeGeneratorOptions.tBSL; }
            set { PipeGeneratorOptions.tBSL = value;}
        }

        public double tMSL
        {
            get { return PipeGeneratorOptions.tMSL; }
            set { PipeGeneratorOptions.tMSL = value;}
        }

        public double tMSLI
        {
            get { return PipeGeneratorOptions.tMSLI; }
        }

        public double RNLI
        {
            get { return PipeGeneratorOptions.RNLI; }
        }

        public double RNL
        {
            get { return PipeGeneratorOptions.RNL; }
            set { PipeGeneratorOptions.RNL = value;}
        }

        public double lLMSLI
        {
            get { return PipeGeneratorOptions.lLMSLI; }
        }

        public double lLMSL
        {
            get { return PipeGeneratorOptions.lLMSL; }
            set { PipeGeneratorOptions.lLMSL = value;}
        }

        public double lRMSLI
        {
            get { return PipeGeneratorOptions.lRMSLI; }
        }

        public double lRMSL
        {
            get { return PipeGeneratorOptions.lRMSL; }
            set { PipeGeneratorOptions.lRMSL = value;}
        }

        public double lLBSLI
        {
            get { return PipeGeneratorOptions.lLBSLI; }
        }

        public double lLBSL
        {
            get { return PipeGeneratorOptions.lLBSL; }
            set { PipeGeneratorOptions.lLBSL = value;}
        }

        public double lNLBSLI
        {
            get { return PipeGeneratorOptions.lNLBSLI; }
        }

        public double lNLBSL
        {
            get { return PipeGeneratorOptions.lNLBSL; }
            set { PipeGeneratorOptions.lNLBSL = value;}
        }

        public double lRBSLI
        {
            get { return PipeGeneratorOptions.lRBSLI; }
        }

        public double lRBSL
        {
            get { return PipeGeneratorOptions.lRBSL; }
            set { PipeGeneratorOptions.lRBSL = value;}
        }

        public double lNRBSLI
        {
            get { return PipeGeneratorOptions.lNRBSLI; }
        }

        public double lNRBSL
        {
            get { return PipeGeneratorOptions.lNRBSL; }
            set { PipeGeneratorOptions.lNRBSL = value;}
        }

        public double gCMSLI
        {
            get { return PipeGeneratorOptions.gCMSLI; }
        }

        public double gCMSL
        {
            get { return PipeGeneratorOptions.gCMSL; }
            set { PipeGeneratorOptions.gCMSL = value;}
        }

        public double gFMSLI
        {
            get { return PipeGeneratorOptions.gFMSLI; }
        }

        public double gFMSL
        {
            get { return PipeGeneratorOptions.gFMSL; }
            set { PipeGeneratorOptions.gFMSL = value;}
        }

        public double gBSLI
        {
            get { return PipeGeneratorOptions.gBSLI; }
        }

        public double gBSL
        {
            get { return PipeGeneratorOptions.gBSL; }
            set { PipeGeneratorOptions.gBSL = value;}
        }

        public double gNBSLI
        {
            get { return PipeGeneratorOptions.gNBSLI; }
        }

        public double gNBSL
        {
            get { return PipeGeneratorOptions.gNBSL; }
            set { PipeGeneratorOptions.gNBSL = value;}
        }

        public double gOBSLI
        {
            get { return PipeGeneratorOptions.gOBSLI; }
        }

        public double gOBSL
        {
            get { return PipeGeneratorOptions.gOBSL; }
            set { PipeGeneratorOptions.gOBSL = value;}
        }

        public double gONBSLI
        {
            get { return PipeGeneratorOptions.gONBSLI; }
        }

        public double gONBSL
        {
            get { return PipeGeneratorOptions.gONBSL; }
            set { PipeGeneratorOptions.gONBSL = value;}
        }

        public double gFMELI
        {
            get { return PipeGeneratorOptions.gFMELI; }
        }

        public double gFMEL
        {
            get { return PipeGeneratorOptions.gFMEL; }
            set { PipeGeneratorOptions.gFMEL = value;}
        }

        public PipeGeneratorOptions.MainLocationType MainLocation
        {
            get { return PipeGeneratorOptions.MainLocation; }
            set { PipeGeneratorOptions.MainLocation = value;}
        }

        /// <summary>
        /// The count is stored as given, with no range check; zero or negative values reach
        /// PipeGeneratorOptions unchanged.
        /// </summary>
        public int OutriggerQty
        {
            get { return PipeGeneratorOptions.OutriggerQty; }
            set { PipeGeneratorOptions.OutriggerQty = value;}
        }

        /// <summary>
        /// Resets the tab control's binding for the same reason as Slope. This is also what
        /// refreshes IsWarningVisible, which depends on LayoutMethod and raises no change event of
        /// its own.
        /// </summary>
        public PipeGeneratorOptions.LayoutType LayoutMethod
        {
            get { return PipeGeneratorOptions.LayoutMethod; }
            set
            {
                pm.form.mainTabControl.DataContext = null;
                PipeGeneratorOptions.LayoutMethod = value;
                pm.form.mainTabControl.DataContext = this;
            }
        }

        public double UndergroundLengthI
        {
            get { return PipeGeneratorOptions.UndergroundLengthI; }
        }

        public double UndergroundLength
        {
            get { return PipeGeneratorOptions.UndergroundLength; }
            set { PipeGeneratorOptions.UndergroundLength = value;}
        }

        public double RiserElevationI
        {
            get { return PipeGeneratorOptions.RiserElevationI; }
        }

        public double RiserElevation
        {
            get { return PipeGeneratorOptions.RiserElevation; }
            set { PipeGeneratorOptions.RiserElevation = value;}
        }

        public double UndergroundElevationI
        {
            get { return PipeGeneratorOptions.UndergroundElevationI; }
        }

        public double UndergroundElevation
        {
            get { return PipeGeneratorOptions.UndergroundElevation; }
            set { PipeGeneratorOptions.UndergroundElevation = value;}
        }

        /// <summary>
        /// Each pipe group is configured by a SchGID string and a SizeId long, and each is stored
        /// separately. Nothing here checks that the two agree.
        /// </summary>
        public string UndergroundSchGID
        {
            get { return PipeGeneratorOptions.UndergroundSchGID; }
            set { PipeGeneratorOptions.UndergroundSchGID = value; }
        }

        public long UndergroundSizeId
        {
            get { return PipeGeneratorOptions.UndergroundSizeId; }
            set { PipeGeneratorOptions.UndergroundSizeId = value;}
        }

        public string RiserSchGID
        {
            get { return PipeGeneratorOptions.RiserSchGID; }
            set { PipeGeneratorOptions.RiserSchGID = value;}
        }

        public long RiserSizeId
        {
            get { return PipeGeneratorOptions.RiserSizeId; }
            set { PipeGeneratorOptions.RiserSizeId = value;}
        }

        public double MainElevationI
        {
            get { return PipeGeneratorOptions.MainElevationI; }
        }

        public double MainElevation
        {
            get { return PipeGeneratorOptions.MainElevation; }
            set { PipeGeneratorOptions.MainElevation = value;}
        }

        public string MainSchGID
        {
            get { return PipeGeneratorOptions.MainSchGID; }
            set { PipeGeneratorOptions.MainSchGID = value;}
        }

        public long MainSizeId
        {
            get { return PipeGeneratorOptions.MainSizeId; }
            set { PipeGeneratorOptions.MainSizeId = value;}
        }

        public double BranchElevationI
        {
            get { return PipeGeneratorOptions.BranchElevationI; }
        }

        public double BranchElevation
        {
            get { return PipeGeneratorOptions.BranchElevation; }
            set { PipeGeneratorOptions.BranchElevation = value;}
        }

        /// <summary>
        /// Detaches the sizing grid before the option changes and then attaches it again to
        /// cvsSizing.View. The grid is bound to the view rather than to ocSizing, so the descending
        /// NumSprinklers sort set in the constructor still applies to its rows.
        /// </summary>
        public string BranchSchGID
        {
            get { return PipeGeneratorOptions.BranchSchGID; }
            set {
                pm.form.gridSizing.ItemsSource = null;
                PipeGeneratorOptions.BranchSchGID = value;
                pm.form.gridSizing.ItemsSource = PipeGeneratorOptions.cvsSizing.View; 
            }
        }

        public long BranchSizeId
        {
            get { return PipeGeneratorOptions.BranchSizeId; }
            set { PipeGeneratorOptions.BranchSizeId = value;}
        }

        public double SprinklerElevationI
        {
            get { return PipeGeneratorOptions.SprinklerElevationI; }
        }

        public double SprinklerElevation
        {
            get { return PipeGeneratorOptions.SprinklerElevation; }
            set { PipeGeneratorOptions.SprinklerElevation = value;}
        }

        public string RiserNippleSchGID
        {
            get { return PipeGeneratorOptions.RiserNippleSchGID; }
            set { PipeGeneratorOptions.RiserNippleSchGID = value;}
        }

        public long RiserNippleSizeId
        {
            get { return PipeGeneratorOptions.RiserNippleSizeId; }
            set { PipeGeneratorOptions.RiserNippleSizeId = value;}
        }

        public string SprigDropSchGID
        {
            get { return PipeGeneratorOptions.SprigDropSchGID; }
            set { PipeGeneratorOptions.SprigDropSchGID = value;}
        }

        public long SprigDropSizeId
        {
            get { return PipeGeneratorOptions.SprigDropSizeId; }
            set { PipeGeneratorOptions.SprigDropSizeId = value;}
        }

        public double MainSpacingI
        {
            get { return PipeGeneratorOptions.MainSpacingI; }
        }

        public double MainSpacing
        {
            get { return PipeGeneratorOptions.MainSpacing; }
            set { PipeGeneratorOptions.MainSpacing = value;}
        }

        public double BranchSpacingI
        {
            get { return PipeGeneratorOptions.BranchSpacingI; }
        }

        /// <summary>
        /// CoverageText has no setter and is read from PipeGeneratorOptions. BranchSpacing,
        /// BranchQty, SprinklerSpacing and SprinklerQty each raise its change after storing their
        /// value, so a bound label reads it again.
        /// </summary>
        public double BranchSpacing
        {
            get { return PipeGeneratorOptions.BranchSpacing; }
            set
            {
                PipeGeneratorOptions.BranchSpacing = value;
                OnPropertyChanged("CoverageText");
            }
        }

        /// <summary>
        /// The change is raised after the store, so the label reads the new quantity.
        /// </summary>
        public int BranchQty
        {
            get { return PipeGeneratorOptions.BranchQty; }
            set
            {
                PipeGeneratorOptions.BranchQty = value;
                OnPropertyChanged("CoverageText");
            }
        }
        /// <summary>
        /// Getter only. The text is refreshed on screen only through the OnPropertyChanged calls in
        /// the four spacing and quantity setters.
        /// </summary>
        public string CoverageText
        {
            get { return PipeGeneratorOptions.CoverageText; }
        }

        public double SprinklerSpacingI
        {
            get { return PipeGeneratorOptions.SprinklerSpacingI; }
        }

        /// <summary>
        /// Like BranchSpacing, this stores the value first and then notifies CoverageText.
        /// </summary>
        public double SprinklerSpacing
        {
            get { return PipeGeneratorOptions.SprinklerSpacing; }
            set
            {
                PipeGeneratorOptions.SprinklerSpacing = value;
                OnPropertyChanged("CoverageText");
            }
        }

        /// <summary>
        /// Same pattern as BranchQty, applied to sprinklers.
        /// </summary>
        public int SprinklerQty
        {
            get { return PipeGeneratorOptions.SprinklerQty; }
            set
            {
                PipeGeneratorOptions.SprinklerQty = value;
                OnPropertyChanged("CoverageText");
            }
        }

        public double KFactor
        {
            get { return PipeGeneratorOptions.KFactor; }
            set { PipeGeneratorOptions.KFactor = value;}
        }

        public double DesignAreaI
        {
            get { return PipeGeneratorOptions.DesignAreaI; }
        }

        public double DesignArea
        {
            get { return PipeGeneratorOptions.DesignArea; }
            set { PipeGeneratorOptions.DesignArea = value;}
        }

        public double Density
        {
            get { return PipeGeneratorOptions.Density; }
            set { PipeGeneratorOptions.Density = value;}
        }

        public double MinSpkPressure
        {
            get { return PipeGeneratorOptions.MinSpkPressure; }
            set { PipeGeneratorOptions.MinSpkPressure = value;}
        }

        /// <summary>
        /// The shared view over ocSizing, whose source and sort are set once in the constructor.
        /// </summary>
        public System.Windows.Data.CollectionViewSource cvsSizing
        {
            get { return PipeGeneratorOptions.cvsSizing; }
        }

        /// <summary>
        /// Assigning a new collection here stores it in PipeGeneratorOptions only. cvsSizing.Source
        /// is not touched and keeps the collection it was given in the constructor.
        /// </summary>
        public ObservableCollection<SizeOption> ocSizing
        {
            get { return PipeGeneratorOptions.ocSizing; }
            set { PipeGeneratorOptions.ocSizing = value;}
        }

        /// <summary>
        /// Visible only when LayoutMethod is GRID, and Collapsed for every other layout type. No
        /// change event exists for it, so it updates through the DataContext reset in
        /// LayoutMethod's setter.
        /// </summary>
        public System.Windows.Visibility IsWarningVisible
        {
            get
            {
                if (LayoutMethod == PipeGeneratorOptions.LayoutType.GRID)
                {
                    return System.Windows.Visibility.Visible;
                }
                else
                {
                    return System.Windows.Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Read from the shared static, so it returns whichever manager was stored last, whether by
        /// this constructor or by PipeGenerator.Rebind, and not necessarily the one passed to this
        /// instance.
        /// </summary>
        public PipeManager pm
        {
            get { return PipeGeneratorOptions.pm; }
        }

        /// <summary>
        /// The manager is stored before loadTelescopeSizes is called. The view's source is attached
        /// only after that call has run. Every construction adds another SortDescription to the
        /// shared cvsSizing, so a second instance would add a duplicate sort on NumSprinklers.
        /// </summary>
        public ProxyPGO(PipeManager pm)
        {
            PipeGeneratorOptions.pm = pm;
            PipeGeneratorOptions.loadTelescopeSizes();
            PipeGeneratorOptions.cvsSizing.Source = PipeGeneratorOptions.ocSizing;
            PipeGeneratorOptions.cvsSizing.SortDescriptions.Add(new SortDescription("NumSprinklers", ListSortDirection.Descending));
        }
    }
    /// <summary>
    /// Holds the label drawing settings. Each setter ignores a value equal to the current one and
    /// otherwise stores it and calls pm.updateLabels, so a real change redraws labels right away.
    /// </summary>
    public class SimpleDrawOptions
    {
        public PipeManager pm;
        /// <summary>
        /// Builds a new dictionary on each call, mapping the text "Yes" to true and "No" to false.
        /// </summary>
        public Dictionary<string, bool> getYesNo()
        {
            var d = new Dictionary<string, bool>();
            d["Yes"] = true;
            d["No"] = false;
            return d;
        }
        /// <summary>
        /// The equality check skips pm.updateLabels when a binding writes back the value that is
        /// already set.
        /// </summary>
        public bool LabelNodes
        {
            get
            {
                return label_nodes;
            }
            set
            {
                if (label_nodes == value)
                    return;
                label_nodes = value;
                pm.updateLabels();
            }
        }
        /// <summary>
        /// The font sizes on offer. FontSize's setter does not check membership, so any int, such
        /// as 13, is accepted and passed on to updateLabels.
        /// </summary>
        public List<int> dFontSize = new List<int>() { 6, 8, 10, 12, 14, 16, 18, 20, 22, 24, 26, 32, 40, 48 };
        public int FontSize
        {
            get
            {
                return font_size;
            }
            set
            {
                if (font_size == value)
                    return;
                font_size = value;
                pm.updateLabels();
            }
        }
        /// <summary>
        /// Doubles are compared with ==, so any difference at all, even 0.5 against 0.5000001,
        /// counts as a change and triggers updateLabels.
        /// </summary>
        public double LabelOffset
        {
            get
            {
                return label_offset;
            }
            set
            {
                if (label_offset == value)
                    return;
                label_offset = value;
                pm.updateLabels();
            }
        }
        /// <summary>
        /// The vertical offset follows the same rule: an equal value is ignored, and any other
        /// value is stored and redraws labels.
        /// </summary>
        public double LabelOffsetZ
        {
            get
            {
                return label_offset_z;
            }
            set
            {
                if (label_offset_z == value)
                    return;
                label_offset_z = value;
                pm.updateLabels();
            }
        }
        /// <summary>
        /// Defaults are labels on, size 12, offset 0.5 and vertical offset 1.0. Setting a property
        /// to its default, such as FontSize = 12, does nothing until the value has first been
        /// changed.
        /// </summary>
        private bool label_nodes = true;
        private int font_size = 12;
        private double label_offset = 0.5;
        private double label_offset_z = 1.0;
        /// <summary>
        /// pm must be non-null before any setter receives a changed value, because each setter
        /// calls pm.updateLabels. PipeGenerator.Rebind reassigns this field directly.
        /// </summary>
        public SimpleDrawOptions(PipeManager pm)
        {
            this.pm = pm;
        }
    }
}
