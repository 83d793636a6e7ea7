// Stand-in for SharpAssimp (not served), the .NET binding of the native Assimp model importer that
// HelixToolkit.SharpDX.Assimp reads model files with: only the handle on the native library, which
// loads it from the path it is given. The suite's 3D windows load it before they import a model.
#if !NETFRAMEWORK
using System.Runtime.InteropServices;

namespace SharpAssimp.Unmanaged
{
    public sealed class AssimpLibrary
    {
        public static AssimpLibrary Instance { get; } = new AssimpLibrary();

        private AssimpLibrary() { }

        public bool IsLibraryLoaded { get; private set; }

        public bool LoadLibrary(string libraryPath)
        {
            IsLibraryLoaded = NativeLibrary.TryLoad(libraryPath, out _);
            return IsLibraryLoaded;
        }
    }
}
#endif
