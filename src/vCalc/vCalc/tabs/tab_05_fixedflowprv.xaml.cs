/*
 * Hosts two sub-frames and points them at the fixed flow and prv frame pages when the page is
 * created. Its load and unload handlers do nothing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using RevitCmdNameSpace;
using System.Windows.Forms;
using BelsaVia;
using vCalcData;
using static ControlLib.camera;
using ZenbeRel;
using System.Windows.Media.Media3D;

using System.Runtime.CompilerServices;


using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.Annotations;
using RevitApplicationNameSpace;
using System.Windows.Threading;
using OxyPlot.Legends;
using Autodesk.Revit.DB;
using ControlLib;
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
            // Both sources are set after InitializeComponent, because the frame controls declared
            // in the XAML only exist once that call has run. The URIs are relative.
            frameFixedFlow.Source = new Uri("./frames/frame fixed flow.xaml", UriKind.Relative);
            framePrv.Source = new Uri("./frames/frame prv.xaml", UriKind.Relative);


        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {


        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
        }




    }
}
