/*
 * WPF main window whose code-behind only loads its XAML; the Loaded handler does nothing.
 */
using System.Windows;


namespace vListReportManager
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }
    }
}
