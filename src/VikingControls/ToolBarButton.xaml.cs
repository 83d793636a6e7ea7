/*
 * Fixed 24 by 24 image button that swaps its picture on hover: MouseEnter shows ImageSourceHover
 * and MouseLeave restores ImageSource. Both pictures are dependency properties. ImageSource is
 * also pushed into the image element at once, both from its CLR setter and from its change
 * callback.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ControlLib
{
    /// <summary>
    /// Interaction logic for ToolBarButton.xaml
    /// </summary>
    public partial class ToolBarButton : UserControl
    {
        public ToolBarButton()
        {
            this.Height = 24;
            this.Width = 24;

            InitializeComponent();
            this.MouseEnter += ToolBarButton_MouseEnter;
            this.MouseLeave += ToolBarButton_MouseLeave;
        }

        private void ToolBarButton_MouseLeave(object sender, MouseEventArgs e)
        {
            image.Source = ImageSource;
        }

        private void ToolBarButton_MouseEnter(object sender, MouseEventArgs e)
        {
            // If ImageSourceHover is unset, the image shows nothing while the pointer is over the
            // button.
            image.Source = ImageSourceHover;
        }

        /// <summary>
        /// The registered names differ in case from the CLR properties, so XAML binding goes
        /// through the CLR setters; a change through SetValue reaches setImage via the change callback.
        /// </summary>
        public static readonly DependencyProperty ImageSourcedProperty = DependencyProperty.Register("imageSource", typeof(ImageSource), typeof(ToolBarButton), new PropertyMetadata(null, OnImageSourceChanged));

        private static void OnImageSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ToolBarButton button = (ToolBarButton)d;
            // image is null until InitializeComponent has run, so changes arriving earlier are
            // skipped here.
            if (button.image != null)
            {
                button.setImage();
            }
        }
        public ImageSource ImageSource
        {
            get
            {
                return (ImageSource)GetValue(ImageSourcedProperty);
            }

            set
            {
                SetValue(ImageSourcedProperty, value);
                setImage();
            }
        }

        private void setImage()
        {
            image.Source = ImageSource;
        }

        /// <summary>
        /// Has no change callback; its value is read only when the pointer enters.
        /// </summary>
        public static readonly DependencyProperty ImageSourcedHoverProperty = DependencyProperty.Register("imageSourceHover", typeof(ImageSource), typeof(ToolBarButton));
        public ImageSource ImageSourceHover
        {
            get
            {
                return (ImageSource)GetValue(ImageSourcedHoverProperty);
            }

            set
            {
                SetValue(ImageSourcedHoverProperty, value);
                setImageHover();
            }
        }

        private void setImageHover()
        {
        }

    }
}
