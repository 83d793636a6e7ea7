using System.IO;
using configNameSpace;

namespace vCalc
{
    /// <summary>
    /// Brings this user's vCalc files and settings up to the running version, at each start of the
    /// program or the add-in, before any project or component database is opened.
    /// </summary>
    internal static class Upgrade
    {
        /// <summary>
        /// Makes the work folder that new projects, the trace files and the user's component
        /// database are written to.
        /// </summary>
        internal static void workFolder()
        {
            Directory.CreateDirectory(configHA.vCalcWorkFolder());
        }

        /// <summary>
        /// Stores the default project folder the first time, so the open and save dialogs start in
        /// the work folder until the user picks another.
        /// </summary>
        internal static void registry()
        {
            configHA.projectPath = configHA.projectPath;
        }
    }
}
