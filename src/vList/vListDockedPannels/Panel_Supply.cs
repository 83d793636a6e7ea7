using System.Windows;
using System.Windows.Controls;

namespace vListDockedPannels
{
    /// <summary>
    /// Interaction logic for Panel_Supply.xaml
    /// </summary>
    public partial class Panel_Supply : Page
    {
        /// <summary>
        /// Layout only; no inputs are read or results filled in this class.
        /// </summary>
        public Panel_Supply()
        {
            InitializeComponent();
        }
    }
}
