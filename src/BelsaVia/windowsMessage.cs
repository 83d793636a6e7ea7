/*
 * Declares the user32 SendMessage and PostMessage imports and wraps them with a guard that skips
 * invalid window handles. Handles and parameters are passed as 32-bit ints.
 */
using System.Runtime.InteropServices;
using System.Windows;

namespace BelsaVia
{
    public static class windowsMessage
    {
        /// <summary>
        /// The Win32 key-down message code, 256 in decimal.
        /// </summary>
        public const int WM_KEYDOWN = 0X100;

        [DllImport("User32.dll", EntryPoint = "SendMessage")]
        public static extern int SendMessage(int hWnd, int Msg, int wParam, int lParam);

        [DllImport("User32.dll", EntryPoint = "PostMessage")]
        public static extern int PostMessage(int hWnd, int Msg, int wParam, int lParam);

        /// <summary>
        /// SendMessage waits until the target window has processed the message and returns that
        /// window's result. When hWnd is zero or negative, nothing is sent and 0 is returned.
        /// </summary>
        public static int SendWindowsMessage(int hWnd, int Msg, int wParam, int lParam)
        {
            int result = 0;
            if (hWnd > 0)
            {
                result = windowsMessage.SendMessage(hWnd, Msg, wParam, lParam);
            }
            return result;

        }

        /// <summary>
        /// PostMessage queues the message and returns at once, nonzero on success. When hWnd is
        /// zero or negative, nothing is posted and 0 is returned.
        /// </summary>
        public static int PostWindowsMessage(int hWnd, int Msg, int wParam, int lParam)
        {
            int result = 0;

            if (hWnd > 0)
            {
                result = PostMessage(hWnd, Msg, wParam, lParam);
            }
            return result;
        }
    }
}
