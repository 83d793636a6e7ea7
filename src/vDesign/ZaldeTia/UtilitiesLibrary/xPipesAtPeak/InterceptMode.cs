namespace ZaldeTia.UtilitiesLibrary.xPipesAtPeak
{
    /// <summary>Drawing &amp; mutation intercept tactic.</summary>
    public enum InterceptMode
    {
        /// <summary>
        /// Chooses how the drawn run meets the parallel pipe before reaching the sprinkler.
        /// </summary>
        EXTEND,      // Draw from your level to parallel pipe's *s*, then another straight run to the sprinkler
        KEEPFIRST    // Keep the redline's original first vertex (upstream) when the START endpoint is constrained
    }
}
