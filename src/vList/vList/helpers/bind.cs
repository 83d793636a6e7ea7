/*
 * Binds one named property of a data object to the main value property of a WPF control, chosen by
 * the control's exact runtime type. A TextBlock gets a one-way Text binding. A TextBox,
 * NumericUpDown, ComboBox or CheckBox gets a two-way binding that writes back on every change. Any
 * other type throws NotImplementedException.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;


namespace vList.helpers
{
    public static class bind
    {
        public static void toControl(System.Windows.FrameworkElement control, object tableClass, string field)
        {
            Type controlType = control.GetType();
            // The exact type comparison means a subclass of any listed control also falls through
            // to the exception.
            if (controlType== typeof(TextBlock))
            {
                control.SetBinding(TextBlock.TextProperty, new Binding() { Source = tableClass, Path = new PropertyPath(field), Mode = BindingMode.OneWay });
            }
            else if (controlType == typeof(TextBox))
            {
                // The PropertyChanged trigger writes each keystroke back at once instead of
                // waiting for the box to lose focus.
                control.SetBinding(TextBox.TextProperty, new Binding() { Source = tableClass, Path = new PropertyPath(field), Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            }
            else if (controlType == typeof(ControlLib.NumericUpDown))
            {
                control.SetBinding(ControlLib.NumericUpDown.ValueProperty, new Binding() { Source = tableClass, Path = new PropertyPath(field), Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            }
            else if (controlType == typeof(ComboBox))
            {
                // Binding SelectedValue sends the source the value chosen through the combo's
                // SelectedValuePath rather than the item itself.
                control.SetBinding(ComboBox.SelectedValueProperty, new Binding() { Source = tableClass, Path = new PropertyPath(field), Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            }
            else if (controlType == typeof(CheckBox))
            {
                control.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, new Binding() { Source = tableClass, Path = new PropertyPath(field), Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            }
            else
            {
                throw new NotImplementedException();
            }
        }

    }
}
