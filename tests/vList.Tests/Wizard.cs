using HarmonyLib;
using vListWizard;

namespace vList.Tests
{
    /// <summary>
    /// The wizard's pages are WPF windows, which can't open here: a page that vList opens is noted
    /// and answered as a person would answer it (Answer), and closes.
    /// </summary>
    static class Wizard
    {
        public static readonly List<vWizard.eWizardPage> Opened = new List<vWizard.eWizardPage>();
        public static Action<vWizard.eWizardPage, object> Answer;

        public static void Install() =>
            new Harmony("tests.wizard").Patch(typeof(vWizard).GetMethod(nameof(vWizard.goToPage)),
                prefix: new HarmonyMethod(typeof(Wizard).GetMethod(nameof(Open), System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)));

        static bool Open(vWizard.eWizardPage pg, object extraData)
        {
            Opened.Add(pg);
            Answer?.Invoke(pg, extraData);
            return false;
        }
    }
}
