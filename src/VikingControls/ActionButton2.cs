using System.Windows;

namespace ControlLib
{
    /// <summary>
    /// The start-page button: an ActionButton with its image and text at the left, for lists of
    /// commands and recent files.
    /// </summary>
    public class ActionButton2 : ActionButton
    {
        public ActionButton2()
        {
            this.panel.HorizontalAlignment = HorizontalAlignment.Left;
        }
    }
}
