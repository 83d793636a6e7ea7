using Autodesk.Revit.DB;

using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using BelsaVia;
using FenmeRia;
using ZenbeRel;
using utilsNameSpace;
using RevitNameSpaceUT;

namespace xUtiltiesLibrary.Forms
{
    public partial class xRiserNipple : Window
    {
        /// <summary>
        /// Not filled here; the combo box is bound to the list built by pipeSizes.create.
        /// </summary>
        public Dictionary<double, string> pipeSizes = new Dictionary<double, string>();

        public xRiserNipple()
        {
            InitializeComponent();
        }

        public xRiserNipple(RevitCmdNameSpace.RevitInfo rt)
        {
            InitializeComponent();
            RevitUT.init(this, rt);
            // Registers this window with RevitUT before anything can call back into it.
            FrameUtils.setVideoFrame(frameHelpVideo,config.title, 900);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Icon = res.imageSourceIcon("viking1");
            createPipeSizes();
            btnCreate.Click += BtnCreate_Click;
        }

        private void BtnCreate_Click(object sender, EventArgs e)
        {
            // The window is hidden before the tool starts so it does not cover the view while the
            // user picks.
            Hide();
            Topmost = false;

            RevitUT.riserNippleTool(Convert.ToDouble(cmbPipeSize.SelectedValue));
        }

        void createPipeSizes()
        {
            cmbPipeSize.ItemsSource = utilsNameSpace.pipeSizes.create(.5, 6, 15, 150);
            cmbPipeSize.DisplayMemberPath = "Value";
            cmbPipeSize.SelectedValuePath = "Key";
            // Index 2 is the third generated size; this assumes create returns at least three
            // entries.
            cmbPipeSize.SelectedIndex = 2;
        }
    }


}
