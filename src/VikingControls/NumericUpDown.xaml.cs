using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ControlLib
{
    /// <summary>
    /// Interaction logic for NumericUpDown.xaml: a number box with up/down buttons and a units
    /// label. Value is kept between MinValue and MaxValue and rounded to DecimalPlaces; the
    /// buttons step it by Increment. Limits set after Value re-check the value that was set.
    /// </summary>
    public partial class NumericUpDown : UserControl
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(double), typeof(NumericUpDown),
            new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged, CoerceValue));

        public static readonly RoutedEvent ValueChangedEvent = EventManager.RegisterRoutedEvent("ValueChanged", RoutingStrategy.Bubble, typeof(ValueChangedEventHandler), typeof(NumericUpDown));

        private double minValue = double.MinValue;
        private double maxValue = double.MaxValue;
        private int decimalPlaces;
        private bool showNegativeValues = true;

        public NumericUpDown()
        {
            InitializeComponent();
        }

        public event ValueChangedEventHandler ValueChanged
        {
            add { AddHandler(ValueChangedEvent, value); }
            remove { RemoveHandler(ValueChangedEvent, value); }
        }

        public double Value
        {
            get { return (double)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public double MinValue
        {
            get { return this.minValue; }
            set { this.minValue = value; CoerceValue(ValueProperty); }
        }

        public double MaxValue
        {
            get { return this.maxValue; }
            set { this.maxValue = value; CoerceValue(ValueProperty); }
        }

        public int DecimalPlaces
        {
            get { return this.decimalPlaces; }
            set { this.decimalPlaces = value; CoerceValue(ValueProperty); showValue(); }
        }

        /// <summary>
        /// False keeps the value at zero or above whatever MinValue allows.
        /// </summary>
        public bool ShowNegativeValues
        {
            get { return this.showNegativeValues; }
            set { this.showNegativeValues = value; CoerceValue(ValueProperty); }
        }

        public double Increment { get; set; } = 1;

        public string Units
        {
            get { return this.units.Text; }
            set { this.units.Text = value; }
        }

        public double UnitsWidth
        {
            get { return this.unitsColumn.ActualWidth; }
            set { this.unitsColumn.Width = new GridLength(value); }
        }

        private static object CoerceValue(DependencyObject d, object baseValue)
        {
            NumericUpDown nud = (NumericUpDown)d;
            double value = Math.Min(Math.Max((double)baseValue, nud.minValue), nud.maxValue);
            if (!nud.showNegativeValues && value < 0)
            {
                value = 0;
            }
            return Math.Round(value, Math.Max(0, Math.Min(15, nud.decimalPlaces)));
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            NumericUpDown nud = (NumericUpDown)d;
            nud.showValue();
            nud.RaiseEvent(new ValueChangedEventArgs(ValueChangedEvent, nud, (double)e.OldValue, (double)e.NewValue));
        }

        private void showValue()
        {
            this.textBox.Text = this.Value.ToString("F" + Math.Max(0, this.decimalPlaces), CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Typed text is taken when the box loses focus or Enter is pressed; text that is not a
        /// number puts the current value back.
        /// </summary>
        private void readText()
        {
            if (double.TryParse(this.textBox.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out double typed))
            {
                this.Value = typed;
            }
            showValue();
        }

        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            readText();
        }

        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                readText();
            }
        }

        private void BtnUp_Click(object sender, RoutedEventArgs e)
        {
            readText();
            this.Value += this.Increment;
        }

        private void BtnDown_Click(object sender, RoutedEventArgs e)
        {
            readText();
            this.Value -= this.Increment;
        }
    }
}
