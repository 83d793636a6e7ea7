using System;
using System.Windows;
using System.Windows.Controls;
using ZenbeRel;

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
            // Shows the assembly version of this executable, which may not match the file version.
            this.label2.Text = "Version:" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            this.Icon = res.imageSourceIcon("viking1");

        }
    }
}
