/*
 * Keeps a single program configuration window: the window is held in a static property and reused
 * while set, and the window's own Closed handler clears it to null so the next call builds a new
 * one.
 */
using CleanAgentAssistant.windows;

namespace CleanAgentAssistant.helpers
{
    public static partial class MenuBar
    {
        public static ProgramConfiguration programConfigurationWindow { get; set; }

        public static void programConfiguration()
        {
            if (programConfigurationWindow is not null)
            {
                // Restoring to Normal undoes a minimized state before focusing, so a second menu
                // click brings back the existing window.
                programConfigurationWindow.WindowState = System.Windows.WindowState.Normal;
                programConfigurationWindow.Focus();
                return;
            }
            
            programConfigurationWindow = new ProgramConfiguration();
            programConfigurationWindow.Show();          
        }       
    }
}
