namespace FenmeRia
{
    /// <summary>
    /// Desktop stub for ProjectPath.getProjectPathHash.
    /// Returns a fixed string identifying the model on desktop.
    /// </summary>
    public static class ProjectPath
    {
        /// <summary>
        /// Every model shares this one constant, so anything keyed by it collapses to a single
        /// entry.
        /// </summary>
        public static string getProjectPathHash()
        {
            return "desktop";
        }
    }
}
