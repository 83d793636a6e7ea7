/*
 * Binds one property path of a source object to the value property of a control. The kind of
 * binding is chosen by the control's exact runtime type. Read-only text gets a one-way binding;
 * editable inputs get two-way bindings that write back on every change.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace CleanAgentAssistant.helpers
{
    public static class bind
    {
        public static void toControl(FrameworkElement control, object tableClass, String field)
        {
            var controlType = control.GetType();
            // Types are compared exactly, so subclasses do not match. The one exception is a type
            // named TextBoxEnter, which is matched by name and gets the same one-way text binding.
            if (controlType == typeof(TextBlock) || controlType.Name == "TextBoxEnter") {
                control.SetBinding(TextBlock.TextProperty, new Binding
                {
                    Source = tableClass,
                    Path = new PropertyPath(field),
                    Mode = BindingMode.OneWay,
                });
            } else if (controlType == typeof(TextBox))
            {
                // PropertyChanged pushes each keystroke to the source at once, rather than waiting
                // for focus to leave the box.
                control.SetBinding(TextBox.TextProperty, new Binding
                {
                    Source = tableClass,
                    Path = new PropertyPath(field),
                    Mode = BindingMode.TwoWay,
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                });
            } else if (controlType == typeof(ControlLib.NumericUpDown))
            {
                control.SetBinding(ControlLib.NumericUpDown.ValueProperty, new Binding
                {
                    Source = tableClass,
                    Path = new PropertyPath(field),
                    Mode = BindingMode.TwoWay,
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                });
            } else if (controlType == typeof(ComboBox))
            {
                // Binds SelectedValue, so the source field holds the selected item's value as the
                // ComboBox resolves it.
                control.SetBinding(ComboBox.SelectedValueProperty, new Binding
                {
                    Source = tableClass,
                    Path = new PropertyPath(field),
                    Mode = BindingMode.TwoWay,
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                });
            } else if (controlType == typeof(CheckBox))
            {
                control.SetBinding(CheckBox.IsCheckedProperty, new Binding
                {
                    Source = tableClass,
                    Path = new PropertyPath(field),
                    Mode = BindingMode.TwoWay,
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                });
            } else
            {
                // Any other control type is rejected with an exception naming that type, instead
                // of being left silently unbound.
                throw new NotSupportedException("Unsupported control type: " + controlType.Name);
            }




        }
    }
}
