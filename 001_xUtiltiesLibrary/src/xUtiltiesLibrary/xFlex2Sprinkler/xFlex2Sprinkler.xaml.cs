/*
 * Sets up a Revit dialog for flex-pipe-to-sprinkler options. The constructor initialises the
 * shared Revit context, fills the list of flex pipe types from the open document, settles a
 * default flex diameter and binds the proxy options object as DataContext. When the window loads,
 * the cross-margin control gets unit-dependent bounds and starts pushing its value into the proxy.
 * Pressing create hides the window and hands off to flex2Sprinkler.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using ZaldeTia.UtilitiesLibrary.xFlex2Sprinkler;
using ZenbeRel;
using static utilsNameSpace.convertMetricImperial;

namespace xUtiltiesLibrary.xFlex2Sprinkler
{
    public partial class xFlex2Sprinkler : Window
    {
        public ProxyFlex2SprinklerOptions proxyFlex2SprinklerOptions = new ProxyFlex2SprinklerOptions();
        #region Constructor
        public xFlex2Sprinkler()
        {
            InitializeComponent();
        }
        public xFlex2Sprinkler(RevitCmdNameSpace.RevitInfo rt)
        {
            InitializeComponent();
            // init must run before loadFlexPipes, which reads the document through
            // RevitUT.revitInfo.
            RevitNameSpaceUT.RevitUT.init(this, rt);
            loadFlexPipes();
            var _ = cbxFlexSize.SelectedValue;
            // When the stored diameter is not a key of FlexPipeSizes, ElementAt(2) takes the third
            // key in enumeration order, so FlexPipeSizes must hold at least three entries at this
            // point.
            if (!proxyFlex2SprinklerOptions.FlexPipeSizes.ContainsKey(Flex2SprinklerOptions.FlexDiameter))
            {
                proxyFlex2SprinklerOptions.FlexDiameter = proxyFlex2SprinklerOptions.FlexPipeSizes.Keys.ElementAt(2);
            }
            // DataContext is assigned only after the type list and defaults are in place.
            DataContext = proxyFlex2SprinklerOptions;
            BelsaVia.FrameUtils.setVideoFrame(frameHelpVideo, utilsNameSpace.config.title, 1500);
        }
        private void loadFlexPipes()
        {
            proxyFlex2SprinklerOptions.FlexPipeTypes = new ObservableCollection<FlexPipeType>(new FilteredElementCollector(RevitNameSpaceUT.RevitUT.revitInfo.doc).WhereElementIsElementType().OfClass(typeof(FlexPipeType)).Cast<FlexPipeType>().ToList());
            // With no flex pipe types the user is told, the window is closed and no default type
            // is chosen.
            if (proxyFlex2SprinklerOptions.FlexPipeTypes.Count == 0)
            {
                _ = MessageBox.Show(res.Str("No FlexPipe types found in the project. Please load a FlexPipe type and try again."));
                Close();
                return;
            }
            bool found = false;
            // A remembered type is kept only if it is still a valid element and its Id is among
            // the collected types, and it is then swapped for the matching instance held in
            // FlexPipeTypes. A null, deleted or absent type falls back to the first collected
            // type.
            if (Flex2SprinklerOptions.FlexPipeType is not null)
            {
                if (((Element)Flex2SprinklerOptions.FlexPipeType).IsValidObject)
                {
                    found = proxyFlex2SprinklerOptions.FlexPipeTypes.Any(x => x.Id == ((Element)Flex2SprinklerOptions.FlexPipeType).Id);
                }
                if (found)
                {
                    Flex2SprinklerOptions.FlexPipeType = proxyFlex2SprinklerOptions.FlexPipeTypes.First(x => x.Id == ((Element)Flex2SprinklerOptions.FlexPipeType).Id);
                }
            }
            if (Flex2SprinklerOptions.FlexPipeType is null || !found)
            {
                Flex2SprinklerOptions.FlexPipeType = proxyFlex2SprinklerOptions.FlexPipeTypes[0];
            }
        }

        #endregion

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Icon = res.imageSourceIcon("viking1");
            localize();
        }

        private void localize()
        {
            numCrossMargin.Units = strInch;
            // localize runs from Window_Loaded, and each run adds this handler once.
            numCrossMargin.ValueChanged += NumCrossMargin_ValueChanged;
            numCrossMargin.MinValue = isMetric ? 0 : 0;
            // The bounds depend on the unit mode: 0 to 1220 when metric, 0 to 48 otherwise.
            numCrossMargin.MaxValue = isMetric ? 1220 : 48;

        }

        private void NumCrossMargin_ValueChanged(object sender, ControlLib.ValueChangedEventArgs e)
        {
            proxyFlex2SprinklerOptions.CrossOffset = numCrossMargin.Value;
        }

        private void BtnCreate_Click(object sender, EventArgs e)
        {
            // Hiding rather than closing keeps the window and its proxy options alive while
            // flex2Sprinkler runs.
            Hide();
            this.Topmost = false;
            RevitNameSpaceUT.RevitUT.flex2Sprinkler();
        }
    }
}
