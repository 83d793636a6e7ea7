using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ControlLib
{
    /// <summary>
    /// Interaction logic for OnOff.xaml: a switch. A click flips Selected and then raises Click,
    /// so handlers read the new state; setting Selected in code raises nothing.
    /// </summary>
    public partial class OnOff : UserControl
    {
        private static readonly Brush offBrush = new SolidColorBrush(Color.FromRgb(189, 189, 189));

        private bool selected;

        public event EventHandler Click;

        public OnOff()
        {
            InitializeComponent();
            this.IsEnabledChanged += (s, e) => this.Opacity = this.IsEnabled ? 1 : 0.5;
        }

        public bool Selected
        {
            get { return this.selected; }
            set
            {
                this.selected = value;
                this.track.Background = value ? ActionButton.blueBrush : offBrush;
                this.knob.HorizontalAlignment = value ? HorizontalAlignment.Right : HorizontalAlignment.Left;
            }
        }

        private void OnOff_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.Selected = !this.Selected;
            this.Click?.Invoke(this, EventArgs.Empty);
        }
    }
}
