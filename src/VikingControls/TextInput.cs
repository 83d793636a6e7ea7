/*
 * Templated text entry with an optional units box. Until a template is applied, Value reads and
 * writes a detached placeholder TextBox. OnApplyTemplate then copies that text into the template's
 * PART_TextBox, swaps the field to it and hooks TextChanged, which is re-raised as MyTextChanged,
 * and KeyDown, where Enter moves focus onward. Units is read only at template time: if it is empty
 * the units part is hidden, otherwise its text is copied in.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ControlLib
{
    [TemplatePart(Name = "PART_TextBox", Type = typeof(TextBox))]
    [TemplatePart(Name = "PART_Units", Type = typeof(TextBox))]
    public class TextInput : Control
    {
        /// <summary>
        /// Units has no change callback, so its value reaches the units box only when the template
        /// is applied.
        /// </summary>
        public static readonly DependencyProperty UnitsProperty = DependencyProperty.Register("Units", typeof(string), typeof(TextInput));

        /// <summary>
        /// Placeholder boxes keep Value and Units usable before a template is applied; the text
        /// set on the value box is copied into the template part when it is applied.
        /// </summary>
        private TextBox PART_TextBox= new TextBox();
        private TextBox PART_Units= new TextBox();

        static TextInput()
        {
            // Makes the control look up its template from the theme style keyed by TextInput.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(TextInput), new FrameworkPropertyMetadata(typeof(TextInput)));
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            TextBox textBox = GetTemplateChild("PART_TextBox") as TextBox;
            if (textBox != null)
            {
                // The text is copied before the swap, so a Value set before templating is kept.
                textBox.Text = PART_TextBox.Text;
                PART_TextBox = textBox;
                PART_TextBox.TextChanged += textBox_TextChanged;
                PART_TextBox.KeyDown += keyDown;

            }

            // Solo para el textbox sin botones
            TextBox units = GetTemplateChild("PART_Units") as TextBox;
            if (units != null)
            {
                // When Units is empty, PART_Units stays the placeholder and the template's box is
                // only hidden.
                if (Units == null || Units == "")
                {
                    units.Visibility = System.Windows.Visibility.Hidden;
                }
                else
                {
                    PART_Units = units;
                    PART_Units.Text = Units;
                }
            }

            // Focus landing on the control itself is forwarded to the inner value box.
            this.GotFocus += gotFocus;
        }

        private void gotFocus(object sender, RoutedEventArgs e)
        {
            // select the first textbox in the template
            (GetTemplateChild("PART_TextBox") as TextBox).Focus();

        }

        private void keyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                // Focus moves only when the event came from a TextBox. Enter is marked handled in
                // every case, so it never bubbles further.
                if (e.Source is TextBox)
                {
                    TraversalRequest tRequest = new TraversalRequest(System.Windows.Input.FocusNavigationDirection.Next);
                    ((TextBox)sender).MoveFocus(tRequest);
                }

                e.Handled = true;
            }
        }

        public string Value
        {
            get
            {
                // Plain CLR property, not a dependency property, so it cannot be a binding target;
                // it reads whichever box the field currently holds.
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
            // Raised with this control as sender and the original TextChangedEventArgs.
            if (this.MyTextChanged != null) {
                this.MyTextChanged(this, e);
            }
        }

        // declarar delegado
        public event System.EventHandler MyTextChanged;
    }
}
