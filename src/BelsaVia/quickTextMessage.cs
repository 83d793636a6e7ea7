/*
 * Shows a short text in a WPF window. The Refresh extension synchronously invokes an empty
 * delegate at Render priority, so the dispatcher handles pending rendering before set returns.
 */
using System;
using System.Windows;
using SWC = System.Windows.Controls;

namespace BelsaVia
{
    public static class ExtensionMethods
    {
        private static readonly Action EmptyDelegate = delegate () { };
        public static void Refresh(this UIElement uiElement)
        {
            uiElement.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Render, EmptyDelegate);
        }
    }

    /// <summary>
    /// Interaction logic for quicktext.xaml
    /// </summary>
    public partial class quickText : Window
    {
        public quickText()
        {
            InitializeComponent();
        }
        public void set(string text)
        {
            lblMsg.Text = text;
            // Without this, the new text may not be drawn while the calling code keeps the UI
            // thread busy.
            lblMsg.Refresh();
        }
    }
}
