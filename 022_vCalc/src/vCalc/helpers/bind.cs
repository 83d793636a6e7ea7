/*
 * Binds one named property of a data object to a WPF control, choosing the target dependency
 * property from the control's runtime type. A TextBlock gets a one-way binding. TextBox,
 * NumericUpDown, ComboBox and CheckBox get two-way bindings that write back on every change, and
 * any other type throws.
 */
using ControlLib;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Controls.Primitives;

namespace vCalc.helpers
{
   public static class bind
   {
      public static void toControl(FrameworkElement control, object tableClass, String field)
      {
         // The checks below use exact type equality, so a subclass of any listed control matches
         // none of them and reaches the exception at the end.
         Type t = control.GetType();
         if (t == typeof(TextBlock))
         {
            // A TextBlock only displays text, so the binding runs one way, from the source
            // property to Text.
            Binding numericBinding = new Binding
            {
               Source = tableClass,
               Path = new PropertyPath(field),
               Mode = BindingMode.OneWay
            };
            control.SetBinding(TextBlock.TextProperty, numericBinding);
         }
         else if (t == typeof(TextBox))
         {
            // PropertyChanged pushes each edit to the source as it is typed, instead of waiting
            // for the TextBox to lose focus, which is the default for Text.
            Binding numericBinding = new Binding
            {
               Source = tableClass,
               Path = new PropertyPath(field),
               Mode = BindingMode.TwoWay,
               UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
            };
            control.SetBinding(TextBox.TextProperty, numericBinding);
         }
         else if (t == typeof(NumericUpDown))
         {
            Binding numericBinding = new Binding
            {
               Source = tableClass,
               Path = new PropertyPath(field),
               Mode = BindingMode.TwoWay,
               UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
            };
            control.SetBinding(NumericUpDown.ValueProperty, numericBinding);
         }
         else if (t == typeof(ComboBox))
         {
            Binding numericBinding = new Binding
            {
               Source = tableClass,
               Path = new PropertyPath(field),
               Mode = BindingMode.TwoWay,
               UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
            };
            // The source field is bound to SelectedValue rather than SelectedItem.
            control.SetBinding(Selector.SelectedValueProperty, numericBinding);
         }
         else if (t == typeof(CheckBox))
         {
            Binding numericBinding = new Binding
            {
               Source = tableClass,
               Path = new PropertyPath(field),
               Mode = BindingMode.TwoWay,
               UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
            };
            // IsChecked is declared on ToggleButton, the base of CheckBox, so that property is the
            // target.
            control.SetBinding(ToggleButton.IsCheckedProperty, numericBinding);
         }
         else
         {
            // Other control types are rejected here, and no binding has been set on them by that
            // point.
            throw new NotImplementedException();
         }
      }
   }
}
