/*
 * Lets the user edit one pipe configuration row and keeps the data behind it. The control binds
 * its grid to a PipeConfigurationData, and its buttons delete that row or append a default one
 * through the static PipeData store, which raises Changed("Data") so every row is rebuilt. Sizes
 * are stored in the form the defaults use, such as 1/2". The ...S properties translate to and from
 * metric labels when StaticPipeOptions.UseMetric is set, and the ...V properties turn a size into
 * a number. Whether a row can be edited or deleted depends on its Viking flag and, for delete, on
 * the row count of the selected type.
 */
#nullable enable
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace xUtiltiesLibrary.xPipeManager {
    public partial class PipeConfiguration : UserControl {
        /// <summary>
        /// Both constructors set this as the grid's DataContext, and DeleteButton_Click reads its
        /// GUID.
        /// </summary>
        public PipeConfigurationData p;
        public PipeConfiguration() {
            InitializeComponent();
            // The fresh data gets its own new GUID and the defaults, but it is not added to the
            // selected pipe type here.
            dgv.DataContext = p = new PipeConfigurationData();
            localize();
        }

        /// <summary>
        /// Sets the normal and hover images of both buttons. It runs after InitializeComponent
        /// because btnDel and btnCopy exist only from then on.
        /// </summary>
        void localize() {
            btnDel.ImageSource = ZenbeRel.res.imageSource("Trash_Icon");
            btnDel.ImageSourceHover = ZenbeRel.res.imageSource("Trash_Icon_H");

            btnCopy.ImageSource = ZenbeRel.res.imageSource("Duplicate");
            btnCopy.ImageSourceHover = ZenbeRel.res.imageSource("DuplicateH");
        }
        public PipeConfiguration(PipeConfigurationData p) {
            InitializeComponent();
            dgv.DataContext = this.p = p;
            localize();
        }

        private void DeleteButton_Click(object sender, RoutedEventArgs e) {
            // Removes this row from the selected type by GUID. The Changed("Data") that follows
            // rebuilds all row controls, including this one.
            PipeData.Delete(p.GUID);
        }

        private void AddConfiguration_Click(object sender, MouseButtonEventArgs e) {
            // Appends a default configuration to the selected type, not a copy of this row.
            PipeData.Add();
        }
    }

    public class PipeConfigurationData {
        public string PipeSchedule {
            get => pipeSchedule;
            set => pipeSchedule = value;
        }


        public string MinSize { get => minSize;
            set { minSize = value;  }
        }
        /// <summary>
        /// With UseMetric set, a read maps the stored size through PipeSizeMap and a write maps the
        /// metric label back through PipeSizeMapM, so minSize stays in stored form. A label missing
        /// from either map throws KeyNotFoundException.
        /// </summary>
        public string MinSizeS { 
            get {
                if (StaticPipeOptions.UseMetric) {
                    return StaticPipeOptions.PipeSizeMap[minSize];
                }
                return minSize;
            } 
            set => minSize = StaticPipeOptions.UseMetric ? StaticPipeOptions.PipeSizeMapM[value] : value; }
        public string MaxSize { get => maxSize;
            set { maxSize = value;  }
        }
        public string MaxSizeS {
            get {
                if (StaticPipeOptions.UseMetric) {
                    return StaticPipeOptions.PipeSizeMap[maxSize];
                }
                return maxSize;
            }
            set => maxSize = StaticPipeOptions.UseMetric ? StaticPipeOptions.PipeSizeMapM[value] : value;
        }
        public string OutletType { get => outletType; set => outletType = value; }
        public string CrossOutletType { get => crossOutletType; set => crossOutletType = value; }
        public string FittingType { get => fittingType; set => fittingType = value; }
        /// <summary>
        /// The metric branch returns the SizesMapM value for the metric label unchanged. The other
        /// branch divides the SizesMap value by 12.
        /// </summary>
        public double MinSizeV { 
            get{ 
                if (StaticPipeOptions.UseMetric) return PipeData.SizesMapM[MinSizeS];
                return StaticPipeOptions.SizesMap[MinSize] / 12;
            } 
        }
        public double MaxSizeV { 
            get{ 
                if (StaticPipeOptions.UseMetric) return PipeData.SizesMapM[MaxSizeS];
                return StaticPipeOptions.SizesMap[MaxSize] / 12;
            } 
        }

        public bool CanEdit => !Viking;

        
        public Visibility CanEditV => !Viking ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// Hidden for Viking rows, and also when the selected type holds a single row.
        /// </summary>
        public Visibility CanDelete => !Viking ? (PipeData.PipeTypeData.Data.Count > 1 ? Visibility.Visible : Visibility.Collapsed) : Visibility.Collapsed;

        private string pipeSchedule = "Schedule 40";
        private string minSize = "1/2\"";
        private string maxSize = "2\"";
        private string outletType = "Tee";
        private string crossOutletType = "Cross";
        private string fittingType = "Threaded";

        /// <summary>
        /// LoadFiles sets this on rows loaded from the Viking folder.
        /// </summary>
        public bool Viking { get; internal set; } = false;

        public Guid GUID = Guid.NewGuid();
        public PipeConfigurationData() { }
        /// <summary>
        /// Copies only the six string fields. The copy gets a new GUID and Viking stays false, so
        /// it is a separate, editable row.
        /// </summary>
        public PipeConfigurationData(PipeConfigurationData pc) {
            pipeSchedule = pc.pipeSchedule;
            minSize = pc.minSize;
            maxSize = pc.maxSize;
            outletType = pc.outletType;
            crossOutletType = pc.crossOutletType;
            fittingType = pc.fittingType;
        }
    }
}
