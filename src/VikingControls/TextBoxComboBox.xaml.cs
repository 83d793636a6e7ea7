/*
 * Shows a string either as plain text or, when it holds several entries separated by "||", as a
 * combo box listing them. Setting data splits the string and switches which of the two child
 * elements is visible. If the control is not visible at that moment, the change is only flagged
 * and replayed from the IsVisibleChanged handler using the current data value. selectedIndex and
 * selectedValue are forwarded to the inner combo box, whose SelectionChanged is re-raised as the
 * control's own event with this control as sender.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ControlLib
{
    /// <summary>
    /// Interaction logic for TextBoxComboBox.xaml
    /// </summary>
    public partial class TextBoxComboBox : UserControl
    {
        public TextBoxComboBox()
        {
            InitializeComponent();
            // Start in text mode; Hidden rather than Collapsed keeps the layout space of both
            // children reserved, so switching modes does not resize the control.
            textBlock.Visibility = Visibility.Visible;
            comboBox.Visibility = Visibility.Hidden;
            comboBox.SelectionChanged += ComboBox_SelectionChanged;
            IsVisibleChanged += TextBoxComboBox_IsVisibleChanged;
        }

        /// <summary>
        /// Set when data changes while the control is invisible and cleared once the value is
        /// applied. Only a flag is kept, so several hidden changes collapse into one update that
        /// uses the latest data value.
        /// </summary>
        private bool dataPending;

        private void TextBoxComboBox_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsVisible && dataPending)
            {
                dataPending = false;
                // The old value is passed as null because the instance handler reads only
                // NewValue.
                OnSetTextChanged(new DependencyPropertyChangedEventArgs(SetDataProperty, null, data));
            }
        }

        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The original SelectionChangedEventArgs are passed through unchanged, so listeners
            // can read added and removed items without touching the inner combo.
            SelectionChanged?.Invoke(this, e);
        }

        public string data
        {
            get { return (string)GetValue(SetDataProperty); }
            set { SetValue(SetDataProperty, value); }
        }
        public static readonly DependencyProperty SetDataProperty =
            DependencyProperty.Register(
                "data", typeof(string), typeof(TextBoxComboBox),
                new PropertyMetadata("", OnSetTextChanged));

        private static void OnSetTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            TextBoxComboBox control = d as TextBoxComboBox;
            // Changes made while the control is not visible are deferred and applied to the text
            // block or combo once the control becomes visible.
            if (control.IsVisible)
            {
                control.OnSetTextChanged(e);
            }
            else
            {
                control.dataPending = true;
            }
        }

        private void OnSetTextChanged(DependencyPropertyChangedEventArgs e)
        {
            // Null and empty both return early, so clearing data leaves whatever text or list was
            // shown before.
            string val = e.NewValue as string ?? "";
            if (val == "")
            {
                return;
            }

            // RemoveEmptyEntries drops empty pieces: "a||b||c" gives three entries and the combo,
            // while "a" or "a||" gives one entry and the text block.
            string[] word = val.Split(new string[] { "||" }, StringSplitOptions.RemoveEmptyEntries);
            if (word.Length > 1)
            {
                textBlock.Visibility = Visibility.Hidden;
                comboBox.Visibility = Visibility.Visible;
                comboBox.ItemsSource = word.ToList();
            }
            else
            {
                textBlock.Visibility = Visibility.Visible;
                comboBox.Visibility = Visibility.Hidden;

                // When every entry is empty, for example "||||", word is empty and the text is
                // cleared.
                this.textBlock.Text = word.Length > 0 ? word[0] : "";
            }
        }

        // Creamos un evento para cuando cambie el Combo seleccionado
        public event EventHandler SelectionChanged;

        private void setIndex( string val)
        {
            // The empty default does nothing; otherwise the text must parse as an integer, e.g.
            // "2" selects the third entry.
            if (val == "") return;

            // The index is only applied while the combo is shown. In text mode, or while a data
            // change is still pending, the value is dropped, and nothing reapplies it later.
            if (comboBox.Visibility == Visibility.Visible)
            {
                comboBox.SelectedIndex = Convert.ToInt32(val);
            }
        }

        // Creamos propiedades relativas a la Definicion SelectedIndex de a DependencyProperty
        private void OnSetSelectedIndexChanged(DependencyPropertyChangedEventArgs e)
        {          
            setIndex(e.NewValue.ToString());
        }
        private static void OnSetSelectedIndex(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {           
            (d as TextBoxComboBox).OnSetSelectedIndexChanged(e);
        }
        public string selectedIndex
        {
            get { return (string)GetValue(SetSelectedIndexProperty); }
            set { SetValue(SetSelectedIndexProperty, value); }
        }
        public static readonly DependencyProperty SetSelectedIndexProperty =
            DependencyProperty.Register(
                "selectedIndex", typeof(string), typeof(TextBoxComboBox),
                new PropertyMetadata("", OnSetSelectedIndex));

        // Creamos propiedades relativas a la Definicion SelectedValue de valor del objeto mostrado en el combo
        private void OnSetSelectedValueChanged(DependencyPropertyChangedEventArgs e)
        {            
            // Forwarded whatever the mode. Items are plain strings and no value path is set, so a
            // value equal to one entry selects that entry.
            comboBox.SelectedValue = e.NewValue;
        }
        private static void OnSetSelectedValue(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as TextBoxComboBox).OnSetSelectedValueChanged(e);
        }
        public string selectedValue
        {
            get { return (string)GetValue(SetSelectedValueProperty); }
            set { SetValue(SetSelectedValueProperty, value); }
        }
        public static readonly DependencyProperty SetSelectedValueProperty =
            DependencyProperty.Register(
                "selectedValue", typeof(string), typeof(TextBoxComboBox),
                new PropertyMetadata("", OnSetSelectedValue));
    }
}
