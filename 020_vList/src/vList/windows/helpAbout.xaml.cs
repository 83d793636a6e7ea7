/*
 * Shows the About window with the application title, the executing assembly's version and the
 * application icon.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace vList.windows
{
    /// <summary>
    /// Interaction logic for helpAbout.xaml
    /// </summary>
    public partial class helpAbout : Window
    {
        public helpAbout()
        {
            InitializeComponent();
            this.Title = configNameSpace.config_vList.title;
            label2.Text = "Version:" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();

            this.Icon = ZenbeRel.res.imageSourceIcon("viking1");
        }
    }
}
