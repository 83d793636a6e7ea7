/*
 * Binds a WPF control to a named property of a source object, choosing the target dependency
 * property and binding mode from the control's exact runtime type. Read-only text targets get
 * one-way bindings. Editable controls get two-way bindings that write back on every change. A
 * control of any other type is left unbound without an error.
 */
using BelsaVia;
using System.Windows;
using System.Windows.Controls;


namespace CleanAgentAssistant.helpers
{
    public static class bind
    {
        public static void toControl(FrameworkElement control, object tableClass, string field)
        {
            System.Type t = control.GetType();

            // TextBlock
            if (t == typeof(TextBlock) || t.Name == "TextBoxEnter")
            {
                control.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding()
                {
                    Source = tableClass,
                    Path = new PropertyPath(field),
                    Mode = System.Windows.Data.BindingMode.OneWay
                });
            }
            // Text box
            else if (t == typeof(TextBox))
            {
                // With the PropertyChanged trigger, every keystroke is pushed to the source
                // instead of waiting for focus loss, which is the TextBox default.
                control.SetBinding(TextBox.TextProperty, new System.Windows.Data.Binding()
                {
                    Source = tableClass,
                    Path = new PropertyPath(field),
                    Mode = System.Windows.Data.BindingMode.TwoWay,
                    UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged
                });
            }
            else if (t == typeof(ControlLib.NumericUpDown))
            {
                control.SetBinding(ControlLib.NumericUpDown.ValueProperty, new System.Windows.Data.Binding()
                {
                    Source = tableClass,
                    Path = new PropertyPath(field),
                    Mode = System.Windows.Data.BindingMode.TwoWay,
                    UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged
                });
            }
            else if (t == typeof(ComboBox))
            {
                // The source receives SelectedValue, which depends on the combo box's
                // SelectedValuePath, rather than the selected item itself.
                control.SetBinding(ComboBox.SelectedValueProperty, new System.Windows.Data.Binding()
                {
                    Source = tableClass,
                    Path = new PropertyPath(field),
                    Mode = System.Windows.Data.BindingMode.TwoWay,
                    UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged
                });
            }
            else if (t == typeof(CheckBox))
            {
                // IsChecked is a nullable bool, so the source property should accept the value
                // that WPF passes back.
                control.SetBinding(CheckBox.IsCheckedProperty, new System.Windows.Data.Binding()
                {
                    Source = tableClass,
                    Path = new PropertyPath(field),
                    Mode = System.Windows.Data.BindingMode.TwoWay,
                    UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged
                });
            }
        }
    }
}
