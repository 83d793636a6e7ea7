/*
 * Reports desktop mode: the Revit guid is always "desktop", isDesktop is always true, and the
 * project path comes from ProjectPath.getProjectPathHash, while the window references are plain
 * settable properties.
 */
using CleanAgentAssistant;
using FenmeRia;

namespace RevitCmdNameSpace
{
    public class revitInfo
    {
        public bool addInManager { get; set; }
        public CleanAgentAssistant.MainWindow designManagerWindow { get; set; }
        public xWizard.xWizardFrame wizardWindow { get; set; }

        public string getRevitGuid()
        {            
            return "desktop";
        }
        public string getProjectPath()
        {
            return ProjectPath.getProjectPathHash();
        }
        public bool isDesktop { get; } = true;
    }
}
