using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Windows;
using HarmonyLib;
using vList;

namespace vListImportExport.Tests
{
    /// <summary>
    /// vListImportExport.exe as Windows starts it with its arguments. Its hidden window can't be
    /// made here (WPF's window types call Windows as they load), so the window's constructor and
    /// Loaded handler run as copies of their own code with no window object, their window calls
    /// (the base window, its markup, icon and close) left out; App's start runs on an App that WPF
    /// has not set up. The exit code that the program asks for first is the one it ends with.
    /// </summary>
    static class Program
    {
        static string[] args;
        static int? exitCode;
        static readonly MethodInfo appStart = AccessTools.Method(typeof(App), "Application_Startup");

        static Program()
        {
            var harmony = new Harmony("tests.program");
            TestSupport.Screen.WithoutWpfTracing();
            var withoutWindow = new HarmonyMethod(AccessTools.Method(typeof(Program), nameof(WithoutWindow)));
            harmony.Patch(appStart, transpiler: withoutWindow);
            Harmony.ReversePatch(AccessTools.Constructor(typeof(MainWindow)), new HarmonyMethod(AccessTools.Method(typeof(Program), nameof(NewWindow))), withoutWindow.method);
            Harmony.ReversePatch(AccessTools.Method(typeof(MainWindow), "Window_Loaded"), new HarmonyMethod(AccessTools.Method(typeof(Program), nameof(Loaded))), withoutWindow.method);
        }

        /// <summary>The program's start (App), up to the window it would show.</summary>
        public static int Start(params string[] arguments)
        {
            Begin(arguments);
            appStart.Invoke(RuntimeHelpers.GetUninitializedObject(typeof(App)), new object[] { null, null });
            return exitCode ?? 0;
        }

        /// <summary>The program past its start: the hidden window made, then loaded.</summary>
        public static int Run(params string[] arguments)
        {
            Begin(arguments);
            NewWindow(null);
            if (exitCode == null)
                Loaded(null, null, null);
            return exitCode.Value;
        }

        static void Begin(string[] arguments)
        {
            args = new[] { "vListImportExport.exe" }.Concat(arguments).ToArray();
            exitCode = null;
        }

        static void NewWindow(MainWindow window) => throw new NotImplementedException("reverse patch");
        static void Loaded(MainWindow window, object sender, RoutedEventArgs e) => throw new NotImplementedException("reverse patch");

        static IEnumerable<CodeInstruction> WithoutWindow(IEnumerable<CodeInstruction> body)
        {
            var calls = new Dictionary<MethodBase, string>
            {
                [AccessTools.Method(typeof(Environment), nameof(Environment.GetCommandLineArgs))] = nameof(CommandLine),
                [AccessTools.Method(typeof(BelsaVia.CheckFilePath), nameof(BelsaVia.CheckFilePath.PathIsNetworkPath))] = nameof(IsNetworkPath),
                [AccessTools.Method(typeof(Application), nameof(Application.Shutdown), new[] { typeof(int) })] = nameof(Shutdown),
                [AccessTools.Constructor(typeof(Window))] = "Skip",
                [AccessTools.PropertySetter(typeof(Window), nameof(Window.Icon))] = "Skip",
                [AccessTools.Method(typeof(MainWindow), nameof(MainWindow.InitializeComponent))] = "Skip",
                [AccessTools.Method(typeof(Window), nameof(Window.Close))] = "Skip",
            };
            foreach (var instruction in body)
            {
                if (instruction.operand is MethodBase called && calls.TryGetValue(called, out string name))
                {
                    // An instance call becomes a static one that takes the instance first.
                    int taken = called.GetParameters().Length + (called.IsStatic ? 0 : 1);
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(Program), name == "Skip" ? name + taken : name);
                }
                yield return instruction;
            }
        }

        static string[] CommandLine() => args;
        static bool IsNetworkPath(string path) => false;
        static void Shutdown(object application, int code) => exitCode ??= code;
        static void Skip1(object window) { }
        static void Skip2(object window, object value) { }
    }
}
