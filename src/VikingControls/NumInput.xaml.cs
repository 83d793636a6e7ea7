using System.Globalization;
using System.Windows.Controls;

namespace ControlLib
{
    /// <summary>
    /// Interaction logic for NumInput.xaml: a number box with a units label. Value reads the typed
    /// number; text that is not a number gives the last number set or read.
    /// </summary>
    public partial class NumInput : UserControl
    {
        private double value;

        public NumInput()
        {
            InitializeComponent();
        }

        public double Value
        {
            get
            {
                if (double.TryParse(this.textBox.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out double typed))
                {
                    this.value = typed;
                }
                return this.value;
            }
            set
            {
                this.value = value;
                this.textBox.Text = value.ToString(CultureInfo.CurrentCulture);
            }
        }

        public string Units
        {
            get { return this.units.Text; }
            set { this.units.Text = value; }
        }
    }
}
