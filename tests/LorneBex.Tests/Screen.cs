using System.Reflection;
using System.Reflection.Emit;
using System.Windows.Forms;
using HarmonyLib;

namespace TestSupport
{
    // There is no screen here: Windows Forms can't show a message box and WPF can't load. Every
    // box the program shows is answered with Answer and its text kept in Shown, as a person at the
    // screen would read and answer it; the busy cursor is not set.
    public static class Screen
    {
        public static readonly List<string> Shown = new List<string>();
        public static DialogResult Answer = DialogResult.OK;
        static readonly Harmony harmony = new Harmony("tests.screen");
        static bool installed;

        public static void Install()
        {
            if (installed)
                return;
            installed = true;
            var show = typeof(MessageBox).GetMethod(nameof(MessageBox.Show), new[] { typeof(string), typeof(string), typeof(MessageBoxButtons), typeof(MessageBoxIcon) });
            harmony.Patch(show, prefix: new HarmonyMethod(typeof(Screen).GetMethod(nameof(Answered), BindingFlags.Static | BindingFlags.NonPublic)));
        }

        /// <summary>Keeps WPF's tracing off: its switch is read from Windows' registry.</summary>
        public static void WithoutWpfTracing() =>
            harmony.Patch(AccessTools.Method(typeof(System.Windows.DependencyObject).Assembly.GetType("MS.Internal.AvTrace"), "ShouldCreateTraceSources"),
                prefix: new HarmonyMethod(typeof(Screen).GetMethod(nameof(NoTracing), BindingFlags.Static | BindingFlags.NonPublic)));

        static bool NoTracing(ref bool __result) => __result = false;

        /// <summary>Leaves out the method's calls that set the busy cursor (WPF's Mouse).</summary>
        public static void WithoutCursor(MethodBase method) =>
            harmony.Patch(method, transpiler: new HarmonyMethod(typeof(Screen).GetMethod(nameof(NoCursor), BindingFlags.Static | BindingFlags.NonPublic)));

        static IEnumerable<CodeInstruction> NoCursor(IEnumerable<CodeInstruction> body)
        {
            foreach (var instruction in body)
            {
                if (instruction.operand is MethodInfo called && called.DeclaringType == typeof(ZenbeRel.res) && called.Name.EndsWith("Cursor"))
                {
                    instruction.opcode = called.GetParameters().Length == 0 ? OpCodes.Nop : OpCodes.Pop;
                    instruction.operand = null;
                }
                yield return instruction;
            }
        }

        static bool Answered(string text, ref DialogResult __result)
        {
            lock (Shown)
                Shown.Add(text);
            __result = Answer;
            return false;
        }
    }
}
