using System.Reflection;
using System.Windows.Forms;
using HarmonyLib;

namespace TestSupport
{
    // Windows Forms can't show a message box here: every box the program shows is answered with
    // Answer and its text kept in Shown, as a person at the screen would read and answer it.
    public static class MessageBoxes
    {
        public static readonly List<string> Shown = new List<string>();
        public static DialogResult Answer = DialogResult.OK;
        static bool installed;

        public static void Install()
        {
            if (installed)
                return;
            installed = true;
            var show = typeof(MessageBox).GetMethod(nameof(MessageBox.Show), new[] { typeof(string), typeof(string), typeof(MessageBoxButtons), typeof(MessageBoxIcon) });
            new Harmony("tests.messageboxes").Patch(show, prefix: new HarmonyMethod(typeof(MessageBoxes).GetMethod(nameof(Answered), BindingFlags.Static | BindingFlags.NonPublic)));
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
