/*
 * Saves a window's position and size in per-user registry values and restores them. The values go
 * under a subkey "pos\\" plus the form name, through the Regkey helper. Window geometry is saved
 * with save, and either all four values or only the size are restored with load or loadSize.
 */
using Microsoft.Win32;
using System;
using System.Windows;

namespace BelsaVia
{
    public static class WindowPosition
    {
        /// <summary>
        /// A minimized window's state is not recorded, which leaves the last normal values in
        /// place. For example, formName "Main" writes Top, Left, Height and Width under pos\Main.
        /// </summary>
        public static void save(Window window, string formName)
        {
            if (window.WindowState == WindowState.Minimized)
                return;
            Regkey.setKeyLU("Top", window.Top, "pos\\" + formName);
            Regkey.setKeyLU("Left", window.Left, "pos\\" + formName);
            Regkey.setKeyLU("Height", window.Height, "pos\\" + formName);
            Regkey.setKeyLU("Width", window.Width, "pos\\" + formName);
        }

        /// <summary>
        /// Returns 1 when no Top value is stored, so the window keeps its default placement.
        /// Otherwise it returns 0, even if a later read or conversion fails. The empty catch
        /// swallows that failure, and properties already assigned keep their new values.
        /// </summary>
        public static int load(Window window, string formName)
        {
            string t;

            t = (string)Regkey.getKeyLU("Top", null, "pos\\" + formName);

            if (t == null)
                return 1;

            try
            {
                window.Top = Convert.ToDouble(t);
                t = (string)Regkey.getKeyLU("Left", 100, "pos\\" + formName);
                window.Left = Convert.ToDouble(t);

                t = (string)Regkey.getKeyLU("Height", 100, "pos\\" + formName);
                window.Height = Convert.ToDouble(t);
                t = (string)Regkey.getKeyLU("Width", 100, "pos\\" + formName);
                window.Width = Convert.ToDouble(t);
            }
            catch
            {
            }
            return 0;
        }

        /// <summary>
        /// Uses Height as the marker that a size was saved, then applies only the size. This method
        /// has no try block, so a conversion error reaches the caller.
        /// </summary>
        public static int loadSize(Window window, string formName)
        {
            string t;

            t = (string)Regkey.getKeyLU("Height", null, "pos\\" + formName);

            if (t == null)
                return 1;

            t = (string)Regkey.getKeyLU("Height", 100, "pos\\" + formName);
            window.Height = Convert.ToDouble(t);
            t = (string)Regkey.getKeyLU("Width", 100, "pos\\" + formName);
            window.Width = Convert.ToDouble(t);
            return 0;
        }
    }
}
