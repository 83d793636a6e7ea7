/*
 * Shows one pipe configuration as a WPF row and holds its editable values. Each PipeConfiguration
 * control binds its grid to a PipeConfigurationData, which PipeData.Data passes in from the
 * selected pipe type, so edits write straight into that type's list. The add and delete handlers
 * go through PipeData, which changes the list and raises Changed("Data") so the rows are rebuilt.
 * The size properties ending in S translate labels when StaticPipeOptions.UseMetric is set, and
 * those ending in V give the numeric size.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ZenbeRel;

namespace xUtiltiesLibrary.xPipeManager
{
    public partial class PipeConfiguration : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// The data bound to this row. The constructor that takes data stores the caller's object
        /// rather than a copy, so changes made in the grid reach the pipe type.
        /// </summary>
        public PipeConfigurationData p;
        public PipeConfiguration()
        {
            InitializeComponent();
            dgv.DataContext = p = new PipeConfigurationData();
            localize();
        }

        private void localize()
        {
            btnDel.ImageSource = res.imageSource("Trash_Icon");
            btnDel.ImageSourceHover = res.imageSource("Trash_Icon_H");
            btnCopy.ImageSource = res.imageSource("Duplicate");
            btnCopy.ImageSourceHover = res.imageSource("DuplicateH");
        }

        public PipeConfiguration(PipeConfigurationData p)
        {
            InitializeComponent();
            dgv.DataContext = this.p = p;
            localize();
        }

        /// <summary>
        /// Removes this row's configuration from the selected pipe type by GUID. PipeData then
        /// raises Changed("Data") and all rows are rebuilt, so this control is dropped rather than
        /// updated.
        /// </summary>
        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            PipeData.Delete(p.GUID);
        }

        private void AddConfiguration_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            PipeData.Add();
        }
    }

    public class PipeConfigurationData
    {
        private string pipeSchedule = "Schedule 40";
        private string minSize = "1/2\"";
        private string maxSize = "2\"";
        private string outletType = "Tee";
        private string crossOutletType = "Cross";
        private string fittingType = "Threaded";

        public string PipeSchedule { get => pipeSchedule; set => pipeSchedule = value; }
        public string MinSize { get => minSize; set => minSize = value; }
        /// <summary>
        /// In metric mode the getter shows PipeSizeMap's label for the stored value, and the setter
        /// stores PipeSizeMapM's value for the label given. This keeps minSize in the form the
        /// getter uses as a key, whatever the mode. A label missing from either map throws
        /// KeyNotFoundException.
        /// </summary>
        public string MinSizeS
        {
            get
            {
                if (StaticPipeOptions.UseMetric)
                    return StaticPipeOptions.PipeSizeMap[minSize];
                else
                    return minSize;
            }
            set
            {
                this.minSize = StaticPipeOptions.UseMetric ? StaticPipeOptions.PipeSizeMapM[value] : value;
            }
        }
        public string MaxSize { get => maxSize; set => maxSize = value; }
        public string MaxSizeS
        {
            get
            {
                if (StaticPipeOptions.UseMetric)
                    return StaticPipeOptions.PipeSizeMap[maxSize];
                else
                    return maxSize;
            }
            set
            {
                this.maxSize = StaticPipeOptions.UseMetric ? StaticPipeOptions.PipeSizeMapM[value] : value;
            }
        }
        public string OutletType { get => outletType; set => outletType = value; }
        public string CrossOutletType { get => crossOutletType; set => crossOutletType = value; }
        public string FittingType { get => fittingType; set => fittingType = value; }

        /// <summary>
        /// In metric mode the label from MinSizeS is looked up in PipeData.SizesMapM, e.g. "15mm"
        /// gives 0.0492. Otherwise StaticPipeOptions.SizesMap's value is divided by 12, so a value
        /// of 6 gives 0.5.
        /// </summary>
        public double MinSizeV
        {
            get
            {
                if (StaticPipeOptions.UseMetric) return PipeData.SizesMapM[MinSizeS];
                else return StaticPipeOptions.SizesMap[MinSize] / 12d;
            }
        }

        public double MaxSizeV
        {
            get
            {
                if (StaticPipeOptions.UseMetric) return PipeData.SizesMapM[MaxSizeS];
                else return StaticPipeOptions.SizesMap[MaxSize] / 12d;
            }
        }

        public bool CanEdit => !Viking;

        public Visibility CanEditV => Viking ? Visibility.Collapsed : Visibility.Visible;
        
        /// <summary>
        /// Hides the delete button on Viking rows, and when the selected type has one configuration
        /// or none, so this button cannot empty a type.
        /// </summary>
        public Visibility CanDelete => (Viking || PipeData.PipeTypeData.Data.Count <= 1) ? Visibility.Collapsed : Visibility.Visible;

        public bool Viking { get; internal set; }

        /// <summary>
        /// Identifies this configuration for PipeData.Delete. A new value is made for each
        /// instance, including copies.
        /// </summary>
        public Guid GUID = Guid.NewGuid();

        public PipeConfigurationData()
        {

        }

        /// <summary>
        /// Copies the six string values only. GUID gets a new value from its initializer and Viking
        /// stays false, so a copy is editable and deletable on its own.
        /// </summary>
        public PipeConfigurationData(PipeConfigurationData pc)
        {
            this.pipeSchedule = pc.pipeSchedule;
            this.minSize = pc.minSize;
            this.maxSize = pc.maxSize;
            this.outletType = pc.outletType;
            this.crossOutletType = pc.crossOutletType;
            this.fittingType = pc.fittingType;
        }
    }
}
