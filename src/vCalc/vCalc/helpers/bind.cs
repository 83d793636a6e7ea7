/*
 * Binds one WPF control to a named property of a data object, choosing the target dependency
 * property and binding mode from the control's exact runtime type.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using ControlLib;
using System.Windows.Data;

namespace vCalc.helpers
{
	public static class bind
	{
		/// <summary>
		/// The type test is exact, so a subclass of TextBox, ComboBox or CheckBox matches no branch
		/// and throws NotImplementedException.
		/// </summary>
		public static void toControl(FrameworkElement control, object tableClass, string field)
		{
			System.Type type = control.GetType();
			if (type == typeof(TextBlock))
			{
				// TextBlock is display-only, so the binding is OneWay.
				control.SetBinding(TextBlock.TextProperty, new Binding()
				{
					Source = tableClass,
					Path = new PropertyPath(field),
					Mode = BindingMode.OneWay
				});
			}
			else if (type == typeof(TextBox))
			{
				// PropertyChanged pushes each keystroke to the source instead of waiting for the
				// TextBox to lose focus.
				control.SetBinding(TextBox.TextProperty, new Binding()
				{
					Source = tableClass,
					Path = new PropertyPath(field),
					Mode = BindingMode.TwoWay,
					UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
				});
			}
			else if (type == typeof(NumericUpDown))
			{
				control.SetBinding(NumericUpDown.ValueProperty, new Binding()
				{
					Source = tableClass,
					Path = new PropertyPath(field),
					Mode = BindingMode.TwoWay,
					UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
				});
			}
			else if (type == typeof(ComboBox))
			{
				// SelectedValue is bound, so the value written goes through the combo box's
				// SelectedValuePath, or is the selected item itself when none is set.
				control.SetBinding(Selector.SelectedValueProperty, new Binding()
				{
					Source = tableClass,
					Path = new PropertyPath(field),
					Mode = BindingMode.TwoWay,
					UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
				});
			}
			else
			{
				// Checkbox
				if (type != typeof(CheckBox))
					throw new System.NotImplementedException();
				control.SetBinding(ToggleButton.IsCheckedProperty, new Binding()
				{
					Source = tableClass,
					Path = new PropertyPath(field),
					Mode = BindingMode.TwoWay,
					UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
				});
			}
		}
	}
}
