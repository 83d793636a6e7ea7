/*
 * Runs a WPF window for managing pipe types: button handlers pass each action (add, add type,
 * load, copy, delete) straight to PipeData, and the Revit insert button creates a pipe from
 * whichever type is currently selected. Two list boxes, pipedata and vikingpipedata, share a
 * single selection: choosing an item in one clears the other and stores the item in
 * PipeData.PipeTypeData. Closing the window writes the files back through PipeData.WriteFiles.
 * EMEAPipeOptions and PipeFittingAssignment are small holders for a name with a size range, and
 * for a family with an optional type.
 */
using ControlLib;
using RevitCmdNameSpace;
using RevitNameSpaceUT;
using RevitServicesUpdater;
using roomPlacer;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using vDesign;
using VikingAPP;
using BelsaVia;
using ZenbeRel;
using FenmeRia;
using xTrimLib;
using xTrimLib.xTrimTypes;
using xUtilties;
using Application = Autodesk.Revit.ApplicationServices.Application;

namespace xUtiltiesLibrary.xPipeManager
{
    /// <summary>
    /// Interaction logic for PipeManager.xaml
    /// </summary>
    public partial class PipeManager : Window
    {
        /// <summary>
        /// Instance used as the window's DataContext for XAML bindings, whereas the event handlers
        /// work through PipeData.
        /// </summary>
        public ProxyPipeData pipeData = new ProxyPipeData();

        public PipeManager(RevitInfo rt)
        {
            InitializeComponent();
            Icon = res.imageSourceIcon("viking1");
            // Runs after InitializeComponent so the named controls already exist when the window
            // is handed over together with the Revit info.
            RevitUT.init(this, rt);
            DataContext = this.pipeData;
            localize();
            FrameUtils.setVideoFrame(frameHelpVideo, utilsNameSpace.config.title, 2400L);
        }
        private void localize()
        {
            btnDel.ImageSource = res.imageSource("Trash_Icon");
            btnDel.ImageSourceHover = res.imageSource("Trash_Icon_H");

            btnCopy.ImageSource = res.imageSource("Duplicate");
            btnCopy.ImageSourceHover = res.imageSource("DuplicateH");

            btnAdd.ImageSource = res.imageSource("Add_Icon");
            btnAdd.ImageSourceHover = res.imageSource("Add_Icon_H");

            btnIns.ImageSource = res.imageSource("SendToRevit");
            btnIns.ImageSourceHover = res.imageSource("SendToRevitH");

            btnRef.ImageSource = res.imageSource("Refresh");
            btnRef.ImageSourceHover = res.imageSource("RefreshH");
        }

        private void AddConfiguration_Click(object sender, RoutedEventArgs e)
        {
            PipeData.Add();
        }

        private void AddNewPipeType_Click(object sender, RoutedEventArgs e)
        {
            PipeData.AddType();
        }

        private void LoadFiles_Click(object sender, RoutedEventArgs e)
        {
            // Reloads the stored data for the current PipeData.UserName.
            PipeData.LoadFiles(PipeData.UserName);
        }

        private void DeletePipeType_Click(object sender, RoutedEventArgs e)
        {
            PipeData.DeletePipeType();
        }

        private void CopyPipeType_Click(object sender, RoutedEventArgs e)
        {
            PipeData.Copy();
        }

        private void CreateType_Click(object sender, RoutedEventArgs e)
        {
            // Guard: with nothing selected, a message is shown and no Revit pipe is created.
            if (PipeData.PipeTypeData == null)
            {
                MsgBox.Show(res.Str("No pipe type selected!"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
                return;
            }

            RevitUT.createPipeManagerPipe(PipeData.PipeTypeData);
        }

        private void pipedata_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var lb = sender as ListBox;
            if (sender == null || lb.SelectedIndex < 0)
                return;

            var sel = lb.SelectedItem as UserPipeType;
            if (sel == null)
                return;
            // Clearing the other list's index keeps only one list showing a selection; that clear
            // fires this handler again, which returns early because the index is now -1.
            if (lb.Name == "pipedata" && !sel.Viking)
            {
                this.vikingpipedata.SelectedIndex = -1;
            }
            else if (lb.Name == "vikingpipedata" && sel.Viking)
            {
                this.pipedata.SelectedIndex = -1;
            }

            // Since && binds tighter than ||, this reads (set and different GUID) or unset, so
            // PipeTypeData is replaced only when the selection really changes, not when the same
            // type is picked again.
            if (PipeData.PipeTypeData != null && PipeData.PipeTypeData.GUID != sel.GUID || PipeData.PipeTypeData == null)
                PipeData.PipeTypeData = sel;
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Writes the data out on close, so edits made in the window are saved only at this
            // point.
            PipeData.WriteFiles();
        }
    }

    public class EMEAPipeOptions
    {
        public string Name;

        public string MinSize;
        public string MaxSize;
        /// <summary>
        /// Stays empty when the three-argument constructor is used.
        /// </summary>
        public string SubName = "";


        public EMEAPipeOptions(string name, string minSize, string maxSize)
        {
            this.Name = name;


            this.MinSize = minSize;
            this.MaxSize = maxSize;

        }
        public EMEAPipeOptions(string name, string minSize, string maxSize, string subName)
        {
            this.Name = name;
            this.MinSize = minSize;
            this.MaxSize = maxSize;
            this.SubName = subName;
        }
    }

    public class PipeFittingAssignment
    {
        public string FamilyName
        { get; set; }
        public string TypeName
        { get; set; }

        public PipeFittingAssignment(string familyName)
        {
            this.FamilyName = familyName;
        }
        public PipeFittingAssignment(string familyName, string typeName)
        {
            this.FamilyName = familyName;
            this.TypeName = typeName;
        }
        /// <summary>
        /// Lets a plain string stand in for an assignment, e.g. "Elbow" becomes FamilyName "Elbow"
        /// with TypeName left null.
        /// </summary>
        public static implicit operator PipeFittingAssignment(string familyName)
        {
            return new PipeFittingAssignment(familyName);
        }
    }
}
