using System.Reflection;
using HarmonyLib;

namespace TestSupport
{
    // What only a Windows desktop has. The mouse cursor, which the program turns to busy while it
    // works: WPF's cursor code can't even be compiled here, so the cursor calls are taken out of
    // the methods that make them, and the rest of each method runs as written. The registry, from
    // which the usage statistics read the Windows version: nothing is stored, so reads get their
    // defaults.
    public static class Desktop
    {
        static readonly Harmony harmony = new Harmony("tests.desktop");

        public static void Install()
        {
            harmony.Patch(typeof(Microsoft.Win32.Registry).GetMethod(nameof(Microsoft.Win32.Registry.GetValue)),
                prefix: new HarmonyMethod(typeof(Desktop).GetMethod(nameof(NothingStored), BindingFlags.Static | BindingFlags.NonPublic)));
        }

        public static void WithoutCursor(MethodBase method) =>
            harmony.Patch(method, transpiler: new HarmonyMethod(typeof(Desktop).GetMethod(nameof(NoCursor), BindingFlags.Static | BindingFlags.NonPublic)));

        // waitCursor() becomes nothing; normalCursor(force) drops its argument.
        static IEnumerable<CodeInstruction> NoCursor(IEnumerable<CodeInstruction> code)
        {
            foreach (var i in code)
            {
                if (i.operand is MethodInfo m && m.DeclaringType == typeof(ZenbeRel.res) && m.Name == nameof(ZenbeRel.res.waitCursor))
                    yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Nop).MoveLabelsFrom(i).MoveBlocksFrom(i);
                else if (i.operand is MethodInfo n && n.DeclaringType == typeof(ZenbeRel.res) && n.Name == nameof(ZenbeRel.res.normalCursor))
                    yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Pop).MoveLabelsFrom(i).MoveBlocksFrom(i);
                else
                    yield return i;
            }
        }

        static bool NothingStored(object defaultValue, ref object __result)
        {
            __result = defaultValue;
            return false;
        }
    }
}
