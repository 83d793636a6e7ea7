/*
 * Broadcasts a message and an integer level to whatever handlers subscribed to messageEvent; with
 * none subscribed, Send does nothing. The eAlertType overload sends the enum value, so TaskDialog
 * arrives as level 3.
 */
namespace BelsaVia
{
    public static class MessageEvent
    {
        public delegate void messageEventDelegate(string newMessage, int level);
        public static event messageEventDelegate? messageEvent;
        public static void Send(string msg, int level = 0)
        {
            messageEvent?.Invoke(msg, level);
        }

        public enum eMessageSeverity { Warn = 1 }
        public enum eAlertType { TaskDialog = 3 }
        public static void Send(string msg, eAlertType alert) => Send(msg, (int)alert);
    }
}
