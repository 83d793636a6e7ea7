using System.Reflection;
using BelsaVia;
using HarmonyLib;

namespace vList.Tests
{
    /// <summary>
    /// The Windows registry, which vList keeps its settings in, is not here: the tests keep the
    /// values that BelsaVia.Regkey writes in memory and hand them back when it reads them.
    /// </summary>
    static class Registry
    {
        static readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public static void Install()
        {
            var harmony = new Harmony("tests.registry");
            foreach (string name in new[] { "getKey", "setKey", "getKeyLU", "setKeyLU" })
                harmony.Patch(typeof(Regkey).GetMethod(name), prefix: new HarmonyMethod(typeof(Registry).GetMethod(name.StartsWith("get") ? nameof(Get) : nameof(Set), BindingFlags.Static | BindingFlags.NonPublic)));
        }

        static string Key(object[] args, bool local) => local ? "LU|" + args[^1] + "|" + args[0] : args[0] + "|" + args[^1] + "|" + args[1];

        static bool Get(MethodBase __originalMethod, object[] __args, ref object __result)
        {
            bool local = __originalMethod.Name.EndsWith("LU");
            __result = values.TryGetValue(Key(__args, local), out object value) ? value : __args[local ? 1 : 2];
            return false;
        }

        static bool Set(MethodBase __originalMethod, object[] __args)
        {
            bool local = __originalMethod.Name.EndsWith("LU");
            values[Key(__args, local)] = __args[local ? 1 : 2];
            return false;
        }
    }
}
