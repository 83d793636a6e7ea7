/*
 * Exposes the static settings held in PipeGeneratorOptions as instance properties, so WPF bindings
 * and change notification can reach them. Nearly every property reads and writes straight through
 * to the static member of the same name, so every ProxyPGO instance shares one set of values. The
 * constructor stores the PipeManager and prepares the sizing collection view, and it must run
 * before the Slope, LayoutMethod and BranchSchGID setters, which reach the form through that
 * stored manager. Only CoverageText raises PropertyChanged; other dependent values refresh when
 * those three setters detach and rebind the UI.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Data;

namespace vCalc.Managers
{
    public class ProxyPGO : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raised only by the spacing and quantity setters, and only for CoverageText; other
        /// properties never notify, so the UI picks up their changes only when it rebinds.
        /// </summary>
        public void OnPropertyChanged([CallerMemberName] string name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        /// <summary>
        /// Setting the static pm here replaces the manager for every instance. The sizing view is
        /// sorted by NumSprinklers ascending, so the grid lists options from fewest to most
        /// sprinklers whatever order ocSizing holds them in.
        /// </summary>
        public ProxyPGO(PipeManager pm)
        {
            PipeGeneratorOptions.pm = pm;
            PipeGeneratorOptions.loadTelescopeSizes();
            PipeGeneratorOptions.cvsSizing.Source = PipeGeneratorOptions.ocSizing;
            PipeGeneratorOptions.cvsSizing.SortDescriptions.Add(new SortDescription("NumSprinklers", ListSortDirection.Ascending));
        }

        public double DesignAreaFactor { get => PipeGeneratorOptions.DesignAreaFactor; set => PipeGeneratorOptions.DesignAreaFactor = value; }
        public PipeGeneratorOptions.LastRiserNippleType LastRNType { get => PipeGeneratorOptions.LastRNType; set => PipeGeneratorOptions.LastRNType=value; }
        public PipeGeneratorOptions.SizeMethod BranchSizingMethod { get => PipeGeneratorOptions.BranchSizingMethod; set => PipeGeneratorOptions.BranchSizingMethod = value; }
        /// <summary>
        /// Changing Slope can change values that other bindings on the main tab read, and none of
        /// those raise PropertyChanged. Setting the DataContext to null and back to this makes WPF
        /// re-read every binding under mainTabControl. Without the reset, dependent fields would
        /// keep showing stale values.
        /// </summary>
        public bool Slope { 
            get => PipeGeneratorOptions.Slope; 
            set { 
                var cm=PipeGeneratorOptions.pm.form.mainTabControl;
                cm.DataContext = null;
                PipeGeneratorOptions.Slope = value; 
                cm.DataContext = this;
            } 
        }
        public double SPKDI => PipeGeneratorOptions.SPKDI;
        public double SPKD { get=>PipeGeneratorOptions.SPKD; set=>PipeGeneratorOptions.SPKD=value; }
        public double tNBSLI => PipeGeneratorOptions.tNBSLI;
        public double tNBSL { get=>PipeGeneratorOptions.tNBSL; set=>PipeGeneratorOptions.tNBSL=value; }
        public double tBSLI => PipeGeneratorOptions.tBSLI;
        public double tBSL { get=>PipeGeneratorOptions.tBSL; set=>PipeGeneratorOptions.tBSL=value; }
        public double tMSL { get => PipeGeneratorOptions.tMSL; set => PipeGeneratorOptions.tMSL = value; }
        public double tMSLI => PipeGeneratorOptions.tMSLI;
        public double RNLI => PipeGeneratorOptions.RNLI;
        public double RNL { get=>PipeGeneratorOptions.RNL; set=>PipeGeneratorOptions.RNL=value; }
        public double lLMSLI => PipeGeneratorOptions.lLMSLI;
        public double lLMSL { get=>PipeGeneratorOptions.lLMSL; set=>PipeGeneratorOptions.lLMSL=value; }
        public double lRMSLI => PipeGeneratorOptions.lRMSLI;
        public double lRMSL { get=>PipeGeneratorOptions.lRMSL; set=>PipeGeneratorOptions.lRMSL=value; }
        public double lLBSLI => PipeGeneratorOptions.lLBSLI;
        public double lLBSL { get=>PipeGeneratorOptions.lLBSL; set=>PipeGeneratorOptions.lLBSL=value; }
        public double lNLBSLI => PipeGeneratorOptions.lNLBSLI;
        public double lNLBSL { get=>PipeGeneratorOptions.lNLBSL; set=>PipeGeneratorOptions.lNLBSL=value; }
        public double lRBSLI => PipeGeneratorOptions.lRBSLI;
        public double lRBSL { get=>PipeGeneratorOptions.lRBSL; set=>PipeGeneratorOptions.lRBSL=value; }
        public double lNRBSLI => PipeGeneratorOptions.lNRBSLI;
        public double lNRBSL { get=>PipeGeneratorOptions.lNRBSL; set=>PipeGeneratorOptions.lNRBSL=value; }
        public double gCMSLI => PipeGeneratorOptions.gCMSLI;
        public double gCMSL { get=>PipeGeneratorOptions.gCMSL; set=>PipeGeneratorOptions.gCMSL=value; }
        public double gFMSLI => PipeGeneratorOptions.gFMSLI;
        public double gFMSL { get=>PipeGeneratorOptions.gFMSL; set=>PipeGeneratorOptions.gFMSL=value; }
        public double gBSLI => PipeGeneratorOptions.gBSLI;
        public double gBSL { get=>PipeGeneratorOptions.gBSL; set=>PipeGeneratorOptions.gBSL=value; }
        public double gNBSLI => PipeGeneratorOptions.gNBSLI;
        public double gNBSL { get=>PipeGeneratorOptions.gNBSL; set=>PipeGeneratorOptions.gNBSL=value; }
        public double gOBSLI => PipeGeneratorOptions.gOBSLI;
        public double gOBSL { get=>PipeGeneratorOptions.gOBSL; set=>PipeGeneratorOptions.gOBSL=value; }
        public double gONBSLI => PipeGeneratorOptions.gONBSLI;
        public double gONBSL { get=>PipeGeneratorOptions.gONBSL; set=>PipeGeneratorOptions.gONBSL=value; }
        public double gFMELI => PipeGeneratorOptions.gFMELI;
        public double gFMEL { get=>PipeGeneratorOptions.gFMEL; set=>PipeGeneratorOptions.gFMEL=value; }
        public PipeGeneratorOptions.MainLocationType MainLocation { get=>PipeGeneratorOptions.MainLocation; set=>PipeGeneratorOptions.MainLocation=value; }
        public int OutriggerQty { get=>PipeGeneratorOptions.OutriggerQty; set=>PipeGeneratorOptions.OutriggerQty=value; }
        /// <summary>
        /// Uses the same DataContext reset as Slope. The reset also makes the UI re-read
        /// IsWarningVisible, which is computed from LayoutMethod and raises no notification of its
        /// own.
        /// </summary>
        public PipeGeneratorOptions.LayoutType LayoutMethod {
            get => PipeGeneratorOptions.LayoutMethod;
            set {                 
                var cm=PipeGeneratorOptions.pm.form.mainTabControl;
                cm.DataContext=null;
                PipeGeneratorOptions.LayoutMethod = value;
                cm.DataContext = this;
            }
        }
        
        
        public double UndergroundLengthI => PipeGeneratorOptions.UndergroundLengthI;
        public double UndergroundLength { get => PipeGeneratorOptions.UndergroundLength; set =>PipeGeneratorOptions.UndergroundLength=value; }
        public double RiserElevationI => PipeGeneratorOptions.RiserElevationI;
        public double RiserElevation { get => PipeGeneratorOptions.RiserElevation; set => PipeGeneratorOptions.RiserElevation = value; }
        public double UndergroundElevationI => PipeGeneratorOptions.UndergroundElevationI;
        public double UndergroundElevation { get => PipeGeneratorOptions.UndergroundElevation; set => PipeGeneratorOptions.UndergroundElevation = value; }
        public string UndergroundSchGID { get => PipeGeneratorOptions.UndergroundSchGID; set=>PipeGeneratorOptions.UndergroundSchGID=value; }
        public long UndergroundSizeId { get => PipeGeneratorOptions.UndergroundSizeId; set=>PipeGeneratorOptions.UndergroundSizeId=value; }
        public string RiserSchGID { get => PipeGeneratorOptions.RiserSchGID; set => PipeGeneratorOptions.RiserSchGID = value; }        
        public long RiserSizeId { get => PipeGeneratorOptions.RiserSizeId; set=>PipeGeneratorOptions.RiserSizeId=value; }
        public double MainElevationI => PipeGeneratorOptions.MainElevationI;
        public double MainElevation { get => PipeGeneratorOptions.MainElevation; set => PipeGeneratorOptions.MainElevation = value; }
        public string MainSchGID { get => PipeGeneratorOptions.MainSchGID; set=>PipeGeneratorOptions.MainSchGID=value; }
        public long MainSizeId { get => PipeGeneratorOptions.MainSizeId; set=>PipeGeneratorOptions.MainSizeId=value; }
        public double BranchElevationI => PipeGeneratorOptions.BranchElevationI;
        public double BranchElevation { get => PipeGeneratorOptions.BranchElevation; set => PipeGeneratorOptions.BranchElevation = value; }
        /// <summary>
        /// Detaching the sizing grid before the schedule changes and then binding it to
        /// cvsSizing.View again makes the grid reload its rows. This matters when the new schedule
        /// changes the contents of ocSizing.
        /// </summary>
        public string BranchSchGID {
            get => PipeGeneratorOptions.BranchSchGID;
            set {                 
                PipeGeneratorOptions.pm.form.gridSizing.ItemsSource = null;
                PipeGeneratorOptions.BranchSchGID = value;
                PipeGeneratorOptions.pm.form.gridSizing.ItemsSource = PipeGeneratorOptions.cvsSizing.View;
            }
        }
        public long BranchSizeId { get => PipeGeneratorOptions.BranchSizeId; set=>PipeGeneratorOptions.BranchSizeId=value; }
        public double SprinklerElevationI => PipeGeneratorOptions.SprinklerElevationI;
        public double SprinklerElevation { get => PipeGeneratorOptions.SprinklerElevation; set => PipeGeneratorOptions.SprinklerElevation = value; }
        public string RiserNippleSchGID { get => PipeGeneratorOptions.RiserNippleSchGID; set=>PipeGeneratorOptions.RiserNippleSchGID=value; }
        public long RiserNippleSizeId { get => PipeGeneratorOptions.RiserNippleSizeId; set=>PipeGeneratorOptions.RiserNippleSizeId=value; }
        public string SprigDropSchGID { get => PipeGeneratorOptions.SprigDropSchGID; set=>PipeGeneratorOptions.SprigDropSchGID=value; }
        public long SprigDropSizeId { get => PipeGeneratorOptions.SprigDropSizeId; set=>PipeGeneratorOptions.SprigDropSizeId=value; }
        public double MainSpacingI => PipeGeneratorOptions.MainSpacingI;
        public double MainSpacing { get => PipeGeneratorOptions.MainSpacing; set => PipeGeneratorOptions.MainSpacing = value; }
        public double BranchSpacingI => PipeGeneratorOptions.BranchSpacingI;
        /// <summary>
        /// CoverageText is computed from spacing and quantity values, so each of these four setters
        /// announces it by name after storing the new value. A binding to CoverageText updates only
        /// through these calls.
        /// </summary>
        public double BranchSpacing { get => PipeGeneratorOptions.BranchSpacing; set { PipeGeneratorOptions.BranchSpacing = value; OnPropertyChanged("CoverageText"); } }
        public int BranchQty { get => PipeGeneratorOptions.BranchQty; set { PipeGeneratorOptions.BranchQty = value; OnPropertyChanged("CoverageText"); } }
        /// <summary>
        /// Read-only and recomputed by PipeGeneratorOptions on every get. It has no setter, so the
        /// UI sees new text only when a PropertyChanged for CoverageText is raised.
        /// </summary>
        public string CoverageText => PipeGeneratorOptions.CoverageText;
        public double SprinklerSpacingI => PipeGeneratorOptions.SprinklerSpacingI;
        public double SprinklerSpacing { get => PipeGeneratorOptions.SprinklerSpacing; set { PipeGeneratorOptions.SprinklerSpacing = value; OnPropertyChanged("CoverageText"); } }
        public int SprinklerQty { get => PipeGeneratorOptions.SprinklerQty; set { PipeGeneratorOptions.SprinklerQty = value; OnPropertyChanged("CoverageText"); } }
        /// <summary>
        /// KFactor, DesignArea and Density store their values without raising any notification.
        /// </summary>
        public double KFactor { get => PipeGeneratorOptions.KFactor; set { PipeGeneratorOptions.KFactor = value; } }
        public double DesignAreaI => PipeGeneratorOptions.DesignAreaI;
        public double DesignArea { get => PipeGeneratorOptions.DesignArea; set { PipeGeneratorOptions.DesignArea = value; } }
        public double Density { get => PipeGeneratorOptions.Density; set { PipeGeneratorOptions.Density = value; } }
        public double MinSpkPressure { get => PipeGeneratorOptions.MinSpkPressure; set => PipeGeneratorOptions.MinSpkPressure = value; }

        /// <summary>
        /// Returns the shared view that the constructor bound to ocSizing. Replacing ocSizing
        /// through the setter below does not repoint this view's Source.
        /// </summary>
        public CollectionViewSource cvsSizing => PipeGeneratorOptions.cvsSizing;
        public ObservableCollection<SizeOption> ocSizing { get => PipeGeneratorOptions.ocSizing; set => PipeGeneratorOptions.ocSizing = value; }
        /// <summary>
        /// Shows the warning only for the GRID layout and collapses it for every other value. It is
        /// re-read only when LayoutMethod's setter rebinds the tab.
        /// </summary>
        public System.Windows.Visibility IsWarningVisible => LayoutMethod==PipeGeneratorOptions.LayoutType.GRID ? System.Windows.Visibility.Visible:System.Windows.Visibility.Collapsed;
        /// <summary>
        /// Returns the manager stored by the most recent constructor call, because the value is
        /// static.
        /// </summary>
        public PipeManager pm => PipeGeneratorOptions.pm;
    }
}
