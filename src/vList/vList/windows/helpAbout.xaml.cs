/*
 * Shows the About window, with the configured application title and the running assembly's version
 * in the label.
 */
using System;
using System.Windows.Controls.Primitives;


namespace vList.windows
{
    public partial class helpAbout : System.Windows.Window
    {
        public helpAbout()
        {
            InitializeComponent();
            Title = configNameSpace.config_vList.title;
            label2.Text = "Version:" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            Icon = ZenbeRel.res.imageSourceIcon("viking1");
        }
    }
}
