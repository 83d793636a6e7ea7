using System.IO.Pipes;
using System.Reflection;
using System.Runtime.CompilerServices;
using configNameSpace;
using HarmonyLib;

namespace xWebView.Tests
{
    // Runs before any test: the log goes to a temp folder; and a pipe, which is a socket here, is
    // taken as drained once written, as the reader reads what was written all the same (a Windows
    // pipe waits for its reader).
    internal static class TestSetup
    {
        [ModuleInitializer]
        internal static void Init()
        {
            configCommon.vikingProgramData = Path.Combine(Path.GetTempPath(), "xWebView.Tests." + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(configCommon.vikingProgramData);
            new Harmony("xWebView.Tests").Patch(typeof(PipeStream).GetMethod(nameof(PipeStream.WaitForPipeDrain)),
                prefix: new HarmonyMethod(typeof(TestSetup).GetMethod(nameof(Drained), BindingFlags.Static | BindingFlags.NonPublic)));
        }

        static bool Drained() => false;
    }
}
