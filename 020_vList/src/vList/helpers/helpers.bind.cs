/*
 * Binds one named property of a source object to the value property that suits a WPF control,
 * chosen by the control's runtime type.
 */
using System;

using System.Windows.Controls;
using System.Windows;
using System.Windows.Data;

using vList.controls;
using vListData;

using ControlLib;

namespace vList.helpers {
    public static class bind {

        public static void toControl(FrameworkElement control, object tableClass, string field) {
            // The types are compared exactly, so a subclass of these controls, or any other type,
            // matches no branch and gets no binding, with no error.
            System.Type type = control.GetType();

            // TextBlock only displays text, so it gets a one-way binding.
            if (type == typeof(TextBlock))
                control.SetBinding(TextBlock.TextProperty, new Binding() {
                    Source = tableClass,
                    Path = new PropertyPath(field),
                    Mode = BindingMode.OneWay
                });

            // PropertyChanged pushes each keystroke to the source instead of TextBox's usual
            // update on lost focus.
            if (type == typeof(TextBox))
                control.SetBinding(TextBox.TextProperty, new Binding() {
                    Source = tableClass,
                    Path = new PropertyPath(field),
                    Mode = BindingMode.TwoWay,
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                });

            if (type == typeof(NumericUpDown))
                control.SetBinding(NumericUpDown.ValueProperty, new Binding() {
                    Source = tableClass,
                    Path = new PropertyPath(field),
                    Mode = BindingMode.TwoWay,
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                });

            // SelectedValue is bound, so the ComboBox's SelectedValuePath decides which item value
            // is written to the field.
            if (type == typeof(ComboBox))
                control.SetBinding(ComboBox.SelectedValueProperty, new Binding() {
                    Source = tableClass,
                    Path = new PropertyPath(field),
                    Mode = BindingMode.TwoWay,
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                });

            // IsChecked is a nullable bool, so the bound field has to accept true, false or null.
            if (type == typeof(CheckBox))
                control.SetBinding(CheckBox.IsCheckedProperty, new Binding()
                {
                    Source = tableClass,
                    Path = new PropertyPath(field),
                    Mode = BindingMode.TwoWay,
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                });
            return;
        }
    }
}
