using System.Reflection;
using HarmonyLib;

namespace TestSupport
{
    // What only a Windows desktop has, beside the screen (Screen): the registry, from which the
    // usage statistics read the Windows version. Nothing is stored, so reads get their defaults.
    public static class Desktop
    {
        static readonly Harmony harmony = new Harmony("tests.desktop");

        public static void Install()
        {
            harmony.Patch(typeof(Microsoft.Win32.Registry).GetMethod(nameof(Microsoft.Win32.Registry.GetValue)),
                prefix: new HarmonyMethod(typeof(Desktop).GetMethod(nameof(NothingStored), BindingFlags.Static | BindingFlags.NonPublic)));
        }

        static bool NothingStored(object defaultValue, ref object __result)
        {
            __result = defaultValue;
            return false;
        }
    }
}
