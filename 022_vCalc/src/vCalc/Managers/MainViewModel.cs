/*
 * Holds editable text properties and a plot model for a view to bind to. Each property is a plain
 * get/set over its own backing field, and the class does not raise change notifications, so a
 * bound view only picks up values it reads itself.
 */
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using System.Windows;

namespace vCalc.Managers
{
    public class MainViewModel
    {
        private string shortName;
        public string ShortName
        {
            get { return shortName; }
            set { shortName = value; }
        }

        private string owner;
        public string Owner
        {
            get { return owner; }
            set { owner = value; }
        }

        private string cFactor;
        public string CFactor
        {
            get { return cFactor; }
            set { cFactor = value; }
        }

        private string roughness;
        public string Roughness
        {
            get { return roughness; }
            set { roughness = value; }
        }

        private string notes;
        public string Notes
        {
            get { return notes; }
            set { notes = value; }
        }

        private string name;
        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        private string flexMinDistance;
        public string FlexMinDistance
        {
            get { return flexMinDistance; }
            set { flexMinDistance = value; }
        }

        /// <summary>
        /// Sets nothing, so every string property starts out null.
        /// </summary>
        public MainViewModel()
        {

        }

        /// <summary>
        /// Only this class can assign the plot model, and the constructor does not, so it reads as
        /// null.
        /// </summary>
        public PlotModel MyModel { get; private set; }
    }
}
