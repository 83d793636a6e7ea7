/*
 * Registers, once per process, a resolver that satisfies a failed assembly load from an already
 * loaded copy or from a DLL beside this plugin.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace DraneVik.Plugin.Core
{
    public static class AssemblyResolver
    {
        private static bool _registered;

        public static void Register()
        {
            if (_registered) return;
            _registered = true;
            var folder = Path.GetDirectoryName(typeof(AssemblyResolver).Assembly.Location);
            AppDomain.CurrentDomain.AssemblyResolve += (_, args) =>
            {
                var want = new AssemblyName(args.Name);
                var loaded = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(asm => string.Equals(asm.GetName().Name, want.Name, StringComparison.OrdinalIgnoreCase)
                                         && (want.Version == null || asm.GetName().Version >= want.Version));
                if (loaded != null) return loaded;
                var path = Path.Combine(folder, want.Name + ".dll");
                return File.Exists(path) ? Assembly.LoadFrom(path) : null;
            };
        }
    }
}
