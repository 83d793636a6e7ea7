using System.Windows;
using System.Windows.Controls;

namespace vCalc.Dialogs {
    /// <summary>
    /// Interaction logic for QuickText.xaml
    /// </summary>
    public partial class quickText : Window {
        /// <summary>
        /// The message text is set through lblMsg by the caller; the window sizes itself to that
        /// text and cannot be resized.
        /// </summary>
        public quickText() {
            InitializeComponent();
        }
    }
}
