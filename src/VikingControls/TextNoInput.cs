/*
 * Display variant of TextInput. It uses the same placeholder-then-swap handling of Value, copies
 * Units only once when the template is applied, and re-raises TextChanged as MyTextChanged, but
 * has no key or focus handling. When Units is empty it shrinks the units box and a template
 * element named UnitsRectangle to zero width instead of hiding them.
 */
using System.Windows;
using System.Windows.Controls;

namespace ControlLib
{
    [TemplatePart(Name = "PART_TextBox", Type = typeof(TextBox))]
    [TemplatePart(Name = "PART_Units", Type = typeof(TextBox))]
    public class TextNoInput : Control
    {
        public static readonly DependencyProperty UnitsProperty = DependencyProperty.Register("Units", typeof(string), typeof(TextNoInput));

        private TextBox PART_TextBox = new TextBox();
        private TextBox PART_Units = new TextBox();

        static TextNoInput()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(TextNoInput), new FrameworkPropertyMetadata(typeof(TextNoInput)));
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            TextBox textBox = GetTemplateChild("PART_TextBox") as TextBox;
            if (textBox != null)
            {
                // Carries over text set through Value before the template existed.
                textBox.Text = PART_TextBox.Text;
                PART_TextBox = textBox;
                PART_TextBox.TextChanged += textBox_TextChanged;

            }

            TextBox units = GetTemplateChild("PART_Units") as TextBox;
            if (units != null)
            {
                if (Units == null || Units == "")
                {
                    // Whenever the template has PART_Units and Units is empty, it must also
                    // contain a Rectangle named UnitsRectangle.
                    var rectangle = GetTemplateChild("UnitsRectangle") as System.Windows.Shapes.Rectangle;
                    // A zero width frees the space, unlike Hidden, so the value box can use the
                    // full width.
                    rectangle.Width = 0;
                    units.Width = 0;
                }
                else
                {
                    PART_Units = units;
                    PART_Units.Text = Units;
                }
            }
        }

        public string Value
        {
            get
            {
                return this.PART_TextBox.Text;                              
            }
            set
            {
                this.PART_TextBox.Text = value;
            }
        }

        public string Units
        {
            get { return (string)GetValue(UnitsProperty); }
            set { SetValue(UnitsProperty, value); }
        }

        public void textBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (this.MyTextChanged != null) {
                this.MyTextChanged(this, e);
            }
        }

        // declarar delegado
        public event System.EventHandler MyTextChanged;
    }
}
