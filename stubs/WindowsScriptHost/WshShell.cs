// Stand-in for the interop type of the Windows Script Host's shell object (IWshRuntimeLibrary.WshShell),
// through which ZenmeNix writes its shortcuts; its interop assembly can't be had. Declared, as the
// setup's IWshShortcut is, as the COM interface that the shell object implements, with the one member
// the setup calls, bound by its dispatch id; compiled into ZenmeNix. On Windows the setup's cast of the
// shell object holds; where no such COM class exists the setup logs each shortcut as not written.
using System.Runtime.InteropServices;

namespace IWshRuntimeLibrary
{
    [ComImport]
    [Guid("41904400-BE18-11D3-A28B-00104BD35090")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [TypeIdentifier]
    public interface WshShell
    {
        [DispId(1002)]
        [return: MarshalAs(UnmanagedType.IDispatch)]
        object CreateShortcut([In][MarshalAs(UnmanagedType.BStr)] string PathLink);
    }
}
