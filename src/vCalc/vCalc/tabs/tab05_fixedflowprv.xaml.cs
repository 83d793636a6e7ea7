/*
 * Hosts two frames, pointing one at the fixed flow page and the other at the prv page by relative
 * URI when constructed; its Loaded and Unloaded handlers do nothing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ZenbeRel;
using BelsaVia;

namespace vCalc.tabs
{
    /// <summary>
    /// Interaction logic for tab05 fixedflowprv.xaml
    /// </summary>
    public partial class tab05_FixedFlowPrv : System.Windows.Controls.Page
    {
        
        public tab05_FixedFlowPrv()
        {
            InitializeComponent();
            this.frameFixedFlow.Source = new System.Uri("./frames/frame fixed flow.xaml", UriKind.Relative);
            this.framePrv.Source = new System.Uri("./frames/frame prv.xaml", UriKind.Relative);
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
        }
    }
}
