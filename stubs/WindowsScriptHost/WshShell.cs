// Stand-in for the Windows Script Host's shell object (IWshRuntimeLibrary.WshShell), the COM class
// through which ZenmeNix writes its shortcuts; its interop assembly can't be had. Only the member the
// setup calls; compiled into ZenmeNix. The shell object that Windows creates is not of this type,
// so the setup's cast fails and its shortcut routines log the error, as they do for any shortcut
// they can't write.
namespace IWshRuntimeLibrary
{
    public interface WshShell
    {
        object CreateShortcut(string PathLink);
    }
}
