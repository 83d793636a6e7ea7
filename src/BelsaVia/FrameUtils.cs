using System;
using System.Windows.Controls;

namespace BelsaVia
{
    public static class FrameUtils
    {
        /// <summary>
        /// Dynamically creates an instance of frameHelpVideo and initializes it with a given message ID.
        /// </summary>
        public static Page getVideoFrame(string proj, long messageId)
        {
            // Resolves the page by its full type name in this assembly, so renaming the class
            // breaks this without a compile error.
            Type? frameType = System.Reflection.Assembly.GetExecutingAssembly().GetType("BelsaVia.frameHelpVideo");
            if (frameType != null)
            {
                Page instance = (Page)Activator.CreateInstance(frameType);
                frameHelpVideo? frame = instance as frameHelpVideo;
                if (frame != null)
                    frame.Initialize(new System.Collections.Generic.KeyValuePair<string,long>(proj, messageId));
                return instance;
            }
            // null is returned only when the type is not found.
            return null;
        }

        /// <summary>
        /// Sets the currently loaded videoframe in the filesFrame's frmVideo
        /// </summary>
        public static void setVideoFrame(System.Windows.Controls.Frame frameHelpVideo, string proj, long messageId)
        {
            // Hidden first so that a failed lookup leaves the frame collapsed rather than showing
            // old content.
            frameHelpVideo.Visibility = System.Windows.Visibility.Collapsed; // Set visibility before attempting to assign to prevent nulls
            var frame = getVideoFrame(proj, messageId);
            if(frame != null)
            {
                frameHelpVideo.Content = frame;
                frameHelpVideo.Visibility = System.Windows.Visibility.Visible;
            }
        }
    }
}
