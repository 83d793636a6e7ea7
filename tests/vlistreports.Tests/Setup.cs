using System.Runtime.CompilerServices;
using TestSupport;
using vListReports.reports.common;

namespace vlistreports.Tests
{
    static class Setup
    {
        [ModuleInitializer]
        internal static void Init() => Screen.WithoutCursor(typeof(fileManager).GetMethod(nameof(fileManager.openProject)));
    }
}
