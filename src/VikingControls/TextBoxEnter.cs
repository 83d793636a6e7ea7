using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ControlLib
{
    /// <summary>
    /// Converts a KeyDown-event with Enter into a tab.
    /// </summary>
    /// 
    public class TextBoxEnter : TextBox
    {
        /// <summary>Initializes a new instance of the TextBoxEnter class.</summary>
        public TextBoxEnter()
        {
            this.PreviewKeyDown += this.TextBoxEnter_PreviewKeyDown;
            this.GotFocus += this.TextBoxEnter_GotFocus;
        }

        /// <summary>Handles the case when keyboard focus enters the TextBox.</summary>
        /// <param name="sender">Sender of the event.</param>
        /// <param name="e">Event arguments.</param>
        private void TextBoxEnter_GotFocus(object sender, RoutedEventArgs e)
        {
            // Selecting during GotFocus would be undone by the mouse click that gave focus, so
            // SelectAll is queued on the dispatcher to run after the focus handling finishes.
            if (this.SelectAllText == true)
            {
                // Avoid a nested call to the event handler.
                this.Dispatcher.BeginInvoke(
                  new Action(() =>
                  {
                      this.SelectAll();
                  }));
            }
        }

        /// <summary>Handles a key-event at "preview" time.</summary>
        /// <param name="sender">Sender of the event.</param>
        /// <param name="e">Event arguments.</param>
        private void TextBoxEnter_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                // The Enter key is swallowed and a synthetic Tab KeyDown is pushed through the
                // input manager, so focus moves to the next control exactly as if Tab had been
                // pressed.
                e.Handled = true;
                var eventArg = new System.Windows.Input.KeyEventArgs(e.KeyboardDevice, e.InputSource, e.Timestamp, System.Windows.Input.Key.Tab);
                eventArg.RoutedEvent = System.Windows.Input.Keyboard.KeyDownEvent;
                System.Windows.Input.InputManager.Current.ProcessInput(eventArg);
            }
        }

        /// <summary>Gets or sets a value indicating select all text.</summary>
        public bool SelectAllText
        {
            get { return (bool)GetValue(ValuePropertySelectAll); }
            set { SetValue(ValuePropertySelectAll, value); }
        }
        /// <summary>Value dependency-property for SelectAllText.</summary>
        public static readonly DependencyProperty ValuePropertySelectAll = DependencyProperty.Register("SelectAllText", typeof(bool), typeof(TextBoxEnter));
    }
}
