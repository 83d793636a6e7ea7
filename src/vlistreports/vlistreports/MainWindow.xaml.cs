/*
 * Defines the application window, which is created hidden: the constructor loads its XAML, sets
 * its icon from resources, then minimizes and collapses it so a report run shows no window.
 */
using System.Windows;
using System.Windows.Threading;
using BelsaVia;
using vListReports.reports.common;
using ZenbeRel;

namespace vListReports
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public bool isDesktop { get; internal set; }
        public static string prjOpenFileName { get; set; }

        public MainWindow()
        {
            InitializeComponent();
            Icon = res.imageSourceIcon("viking1");
            WindowState = WindowState.Minimized;
            Visibility = Visibility.Collapsed;
        }

    }
}
