// Stand-in for WPF's DirectWriteForwarder: the one call PresentationCore makes as it loads.
namespace MS.Internal
{
    public static class NativeWPFDLLLoader
    {
        /// <summary>Loads DirectWrite on Windows; there is none here, and nothing is drawn.</summary>
        public static void LoadDwrite() { }
    }
}
