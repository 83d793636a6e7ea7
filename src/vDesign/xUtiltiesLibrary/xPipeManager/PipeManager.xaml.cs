/*
 * Hosts a WPF window for managing pipe types and sending them to Revit, along with two small data
 * holders for pipe options and fitting assignments. Each button handler forwards a single call to
 * PipeData, which holds the pipe type lists and the current selection, while the window binds to a
 * ProxyPipeData instance. Two list boxes share one current selection, and the selection handler
 * keeps only one of them highlighted. The data is written out when the window closes.
 */
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Bson;
using Newtonsoft.Json.Converters;
using static RevitNameSpaceUT.RevitUT;
using BelsaVia;
using FenmeRia;
using ControlLib;
using System;
using System.Data.SQLite;
using System.Windows.Forms;
using System.Windows.Media;
using System.Xml.Serialization;
using ComboBox = System.Windows.Controls.ComboBox;
using RadioButton = System.Windows.Controls.RadioButton;
using ListBox = System.Windows.Controls.ListBox;

namespace xUtiltiesLibrary.xPipeManager
{
    /// <summary>
    /// Interaction logic for PipeManager.xaml
    /// </summary>
    public partial class PipeManager : Window
    {
        /// <summary>
        /// Instance the window binds to, set as DataContext in the constructor.
        /// </summary>
        public ProxyPipeData pipeData = new ProxyPipeData();
        #region "Window"
        public PipeManager(RevitCmdNameSpace.RevitInfo rt)
        {
            // InitializeComponent must run first, because the steps after it set properties on
            // controls it creates.
            InitializeComponent();
            Icon = ZenbeRel.res.imageSourceIcon("viking1");
            RevitNameSpaceUT.RevitUT.init(this, rt);
            DataContext = pipeData;
            localize();
            BelsaVia.FrameUtils.setVideoFrame(frameHelpVideo, utilsNameSpace.config.title, 2400L);
        }
        private void localize()
        {
            // Each button gets a normal image and a hover image, looked up by resource name.
            btnDel.ImageSource = ZenbeRel.res.imageSource("Trash_Icon"); btnDel.ImageSourceHover = ZenbeRel.res.imageSource("Trash_Icon_H");
            btnCopy.ImageSource = ZenbeRel.res.imageSource("Duplicate"); btnCopy.ImageSourceHover = ZenbeRel.res.imageSource("DuplicateH");
            btnAdd.ImageSource = ZenbeRel.res.imageSource("Add_Icon"); btnAdd.ImageSourceHover = ZenbeRel.res.imageSource("Add_Icon_H");
            btnIns.ImageSource = ZenbeRel.res.imageSource("SendToRevit"); btnIns.ImageSourceHover = ZenbeRel.res.imageSource("SendToRevitH");
            btnRef.ImageSource = ZenbeRel.res.imageSource("Refresh"); btnRef.ImageSourceHover = ZenbeRel.res.imageSource("RefreshH");
        }
        #endregion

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
            // Without a selected type there is nothing to create, so the user gets a notice and
            // nothing is sent to Revit.
            if (PipeData.PipeTypeData == null)
            {
                BelsaVia.MsgBox.Show(ZenbeRel.res.Str("No pipe type selected!"), System.Windows.Forms.MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            RevitNameSpaceUT.RevitUT.createPipeManagerPipe(PipeData.PipeTypeData);
        }

        /// <summary>
        /// Both pipe lists share this handler, which keeps at most one of them showing a selection
        /// and records the chosen item as the current pipe type.
        /// </summary>
        private void pipedata_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ListBox pipeList = sender as ListBox; // Specify sender as ListBox 
            // Clearing the other list below fires this handler again with SelectedIndex -1, and
            // this check ends that second call at once.
            if (sender == null || pipeList.SelectedIndex < 0) return; // Return if no item selected 

            UserPipeType selectedService = (pipeList.SelectedItem) as UserPipeType; // Store selection in a variable
            if (selectedService == null) return; // Return if null 
            if (pipeList.Name == "pipedata")
            {
                // A non-Viking item picked in "pipedata" clears the Viking list, and the branch
                // below handles the reverse case.
                if (!selectedService.Viking)
                    vikingpipedata.SelectedIndex = -1;

            }
            else if (pipeList.Name == "vikingpipedata")
            {
                if (selectedService.Viking)
                    pipedata.SelectedIndex = -1;
            }
            // True when nothing is selected yet or the GUID differs, so picking the type that is
            // already current does not reassign it.
            if ((PipeData.PipeTypeData != null && PipeData.PipeTypeData.GUID != selectedService.GUID) || PipeData.PipeTypeData == null)
            {
                PipeData.PipeTypeData = selectedService;
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Persists the pipe data every time the window is closed, with no prompt.
            PipeData.WriteFiles();
        }
    }

    /// <summary>
    /// Holds a name and a size range for a pipe option, with the sizes kept as strings.
    /// </summary>
    public class EMEAPipeOptions 
    {
        public EMEAPipeOptions(string name, string minSize, string maxSize)
        {
            Name = name;
            MinSize = minSize;
            MaxSize = maxSize;
        }
        public EMEAPipeOptions(string name, string minSize, string maxSize, string subName)
        {
            Name = name;
            MinSize = minSize;
            MaxSize = maxSize;
            SubName = subName;
        }
        public string Name;
        public string MinSize;
        public string MaxSize;
        /// <summary>
        /// Stays empty unless the four-argument constructor sets it.
        /// </summary>
        public string SubName = "";
    }
    public class PipeFittingAssignment
    {

        public PipeFittingAssignment(string familyName)
        {
            FamilyName = familyName;
        }
        public PipeFittingAssignment(string familyName, string typeName)
        {
            FamilyName = familyName;
            TypeName = typeName;

        }
        public string FamilyName { get; set; }
        public string TypeName { get; set; }

        /// <summary>
        /// Lets a plain family name stand where an assignment is expected; for example, assigning
        /// "Elbow" gives FamilyName "Elbow" and a null TypeName.
        /// </summary>
        public static implicit operator PipeFittingAssignment(string familyName)
        {
            return new PipeFittingAssignment(familyName);
        }
    }
}
