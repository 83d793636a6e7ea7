using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ControlLib
{
    /// <summary>
    /// Interaction logic for ActionButton.xaml: a flat button with an optional image and text. A
    /// click toggles Selected and raises Click, so handlers that start a tool reset Selected when
    /// it ends.
    /// </summary>
    public partial class ActionButton : UserControl
    {
        internal static readonly Brush blueBrush = new SolidColorBrush(Color.FromRgb(46, 49, 146));
        private static readonly Brush hoverBrush = new SolidColorBrush(Color.FromRgb(170, 210, 232));

        private bool selected;
        private int buttonStyle;

        public event EventHandler Click;

        public ActionButton()
        {
            InitializeComponent();
            this.MouseEnter += ActionButton_MouseChanged;
            this.MouseLeave += ActionButton_MouseChanged;
            this.MouseLeftButtonUp += ActionButton_MouseLeftButtonUp;
            this.IsEnabledChanged += (s, e) => this.Opacity = this.IsEnabled ? 1 : 0.5;
            setLook();
        }

        private void ActionButton_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.Selected = !this.Selected;
            this.Click?.Invoke(this, EventArgs.Empty);
        }

        private void ActionButton_MouseChanged(object sender, MouseEventArgs e)
        {
            setLook();
        }

        /// <summary>
        /// Selected and ButtonStyle 1 fill the button blue with white text; the mouse over an
        /// unfilled button gives it a light blue background.
        /// </summary>
        protected void setLook()
        {
            bool filled = this.selected || this.buttonStyle == 1;
            this.border.Background = filled ? blueBrush : (this.IsMouseOver ? hoverBrush : Brushes.Transparent);
            this.text.Foreground = filled ? Brushes.White : Brushes.Black;
            this.text.TextDecorations = this.HoverTextStyle == 1 && this.IsMouseOver ? TextDecorations.Underline : null;
        }

        public string Text
        {
            get { return this.text.Text; }
            set
            {
                this.text.Text = value;
                this.text.Visibility = string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        public ImageSource ImageSource
        {
            get { return this.image.Source; }
            set
            {
                this.image.Source = value;
                this.image.Visibility = value == null ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        public bool Selected
        {
            get { return this.selected; }
            set
            {
                this.selected = value;
                setLook();
            }
        }

        public int ButtonStyle
        {
            get { return this.buttonStyle; }
            set
            {
                this.buttonStyle = value;
                setLook();
            }
        }

        public int HoverTextStyle { get; set; }
    }
}
