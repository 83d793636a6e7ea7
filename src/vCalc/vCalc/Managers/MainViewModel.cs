/*
 * Plain settable string properties for a bound view, plus a PlotModel that only this class can set
 * and that its empty constructor leaves unassigned.
 */
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Legends;
using OxyPlot.Series;
using RevitCmdNameSpace;

namespace vCalc.Managers
{
    public class MainViewModel
    {
        public string ShortName { get; set; }
        public string Owner { get; set; }
        public string CFactor { get; set; }
        public string Roughness { get; set; }
        public string Notes { get; set; }
        public string Name { get; set; }   
        public string FlexMinDistance { get; set; }   
        
        public MainViewModel()
        {
          
        }


        public PlotModel MyModel { get; private set; }
    }
}
