/*
 * Window that lets the user pick a pipe size and starts the riser nipple tool with it.
 * Window_Loaded fills the size combo box and wires the Create button, whose handler hides the
 * window and passes the selected size to RevitUT.riserNippleTool.
 */
using ControlLib;
using RevitCmdNameSpace;
using RevitNameSpaceUT;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using utilsNameSpace;
using BelsaVia;
using ZenbeRel;

namespace xUtiltiesLibrary.Forms
{
    /// <summary>
    /// Interaction logic for xRiserNipple.xaml
    /// </summary>
    public partial class xRiserNipple : Window
    {
        public Dictionary<double, string> pipeSizes = new Dictionary<double, string>();
        public xRiserNipple()
        {
            InitializeComponent();
        }
        public xRiserNipple(RevitInfo rt)
        {
            InitializeComponent();
            RevitUT.init(this, rt);
            FrameUtils.setVideoFrame(frameHelpVideo, config.title, 900);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Icon = res.imageSourceIcon("viking1");

            createPipeSizes();
            btnCreate.Click += new EventHandler(BtnCreate_Click);
        }

        private void BtnCreate_Click(object sender, EventArgs e)
        {
            Hide();
            Topmost = false;

            // SelectedValuePath is Key, so the value converted here is the numeric key of the
            // chosen entry, not its display text.
            RevitUT.riserNippleTool(Convert.ToDouble(cmbPipeSize.SelectedValue));
        }

        private void createPipeSizes()
        {
            cmbPipeSize.ItemsSource = utilsNameSpace.pipeSizes.create(0.5, 6.0, 15, 150);
            cmbPipeSize.DisplayMemberPath = "Value";
            cmbPipeSize.SelectedValuePath = "Key";
            // Starts on the third entry of the generated list.
            cmbPipeSize.SelectedIndex = 2;
        }
    }
}
