/*
 * Makes a process named Revit load System.Data.SQLite from the Viking core folder under Program
 * Files. Register hooks the AppDomain resolve and load events and the default load context's
 * Resolving event, then resolves once up front. Every request is funneled into resolve, which
 * returns a cached assembly, an already loaded copy from that folder, or a fresh load into a
 * private load context. That context finds SQLite.Interop.dll in one of three candidate folders
 * and caches its handle. registerLock guards the registration flag and the cached assembly, and
 * all messages go through the optional logger, whose failures are swallowed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;

namespace BelsaVia
{
    // Loads System.Data.SQLite and its native interop library from the program's core folder
    // when running inside Revit.
    public static class SqliteAssemblyResolver
    {
        private const string SubFolder = "core";

        private const string SqliteAssemblyName = "System.Data.SQLite";

        private static readonly object registerLock = new object();
        private static bool isRegistered;
        /// <summary>
        /// Cached result shared by all three hooks. Once it is non-null, resolve returns it without
        /// touching the disk again.
        /// </summary>
        private static Assembly? sqliteAssembly;

        // Set while our own load is in progress so the load event doesn't report it.
        private static bool isLoadingViaResolver;

        private static Action<string>? logger;

        public static string Folder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Viking", SubFolder); }
        }

        public static string SqlitePath
        {
            get { return Path.Combine(Folder, "System.Data.SQLite.dll"); }
        }

        /// <summary>
        /// Calls after the first successful registration return at once. Outside Revit nothing is
        /// hooked or logged, so the logger stays unset.
        /// </summary>
        public static void Register(Action<string>? log = null)
        {
            lock (registerLock)
            {
                if (isRegistered) return;

                // Only inside Revit.
                if (!isRevitProcess()) return;

                logger = log;

                // A missing file is only reported. The hooks are still attached, and resolve will
                // check again and return null.
                if (!File.Exists(SqlitePath))
                {
                    write("System.Data.SQLite not found. Searched: " + SqlitePath);
                }

                // Points System.Data.SQLite's native preload at the same folder through its
                // PreLoadSQLite_BaseDirectory environment setting.
                Environment.SetEnvironmentVariable("PreLoadSQLite_BaseDirectory", Folder);

                AppDomain.CurrentDomain.AssemblyResolve += onAssemblyResolve;
                AppDomain.CurrentDomain.AssemblyLoad += onAssemblyLoad;
                AssemblyLoadContext.Default.Resolving += onLoadContextResolving;
                isRegistered = true;
                write("SqliteAssemblyResolver registered for " + Folder);

                // The lock is already held here. C# locks are reentrant on the same thread, so
                // resolve's own lock does not block.
                resolve(new AssemblyName(SqliteAssemblyName));
            }
        }

        private static bool isRevitProcess()
        {
            try
            {
                using (Process p = Process.GetCurrentProcess())
                {
                    return string.Equals(p.ProcessName, "Revit", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch
            {
                return false;
            }
        }

        private static void onAssemblyLoad(object? sender, AssemblyLoadEventArgs args)
        {
            try
            {
                Assembly loaded = args.LoadedAssembly;
                // Loads performed by resolve itself are skipped because resolve logs them. Dynamic
                // assemblies have no file to compare.
                if (isLoadingViaResolver || loaded == null || loaded.IsDynamic) return;

                AssemblyName name = loaded.GetName();
                if (!string.Equals(name.Name, SqliteAssemblyName, StringComparison.OrdinalIgnoreCase)) return;

                if (string.Equals(loaded.Location, SqlitePath, StringComparison.OrdinalIgnoreCase))
                    write("System.Data.SQLite " + name.Version + " loaded normally from " + loaded.Location + " (no redirect needed)");
                else
                    write("System.Data.SQLite " + name.Version + " loaded from " + loaded.Location + " (not the Viking copy)");
            }
            catch
            {
            }
        }

        private static System.Reflection.Assembly? onAssemblyResolve(object? sender, ResolveEventArgs args)
        {
            return resolve(new AssemblyName(args.Name));
        }

        private static System.Reflection.Assembly? onLoadContextResolving(AssemblyLoadContext context, AssemblyName name)
        {
            return resolve(name);
        }

        private static Assembly? resolve(AssemblyName? requested)
        {
            // Any other assembly gets null, which lets the runtime and other handlers continue
            // their usual lookup.
            if (requested == null || !string.Equals(requested.Name, SqliteAssemblyName, StringComparison.OrdinalIgnoreCase)) return null;

            lock (registerLock)
            {
                if (sqliteAssembly != null) return sqliteAssembly;

                string wanted = SqlitePath;
                try
                {
                    // Already loaded from our copy? Hand that back rather than loading it a second time.
                    foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        // Only a copy at exactly SqlitePath counts. A System.Data.SQLite loaded
                        // from elsewhere is left alone, and a second copy is loaded from the
                        // folder.
                        if (a.IsDynamic) continue;
                        if (!string.Equals(a.GetName().Name, SqliteAssemblyName, StringComparison.OrdinalIgnoreCase)) continue;
                        if (!string.Equals(a.Location, wanted, StringComparison.OrdinalIgnoreCase)) continue;

                        sqliteAssembly = a;
                        return sqliteAssembly;
                    }

                    if (!File.Exists(wanted))
                    {
                        write("System.Data.SQLite not found. Searched: " + wanted);
                        return null;
                    }

                    // The flag is raised only around the load call so the AssemblyLoad handler
                    // ignores this load. The finally clears it even if loading throws.
                    isLoadingViaResolver = true;
                    try
                    {
                        AssemblyLoadContext alc = new ZenlaZaLoadContext(Folder);
                        sqliteAssembly = alc.LoadFromAssemblyPath(wanted);
                    }
                    finally
                    {
                        isLoadingViaResolver = false;
                    }

                    write("System.Data.SQLite " + sqliteAssembly.GetName().Version + " loaded from " + wanted);
                    return sqliteAssembly;
                }
                catch (Exception e)
                {
                    // Log and return null rather than throwing.
                    write("System.Data.SQLite could not be loaded from " + wanted + ": " + e.Message);
                    // A null result lets the load fail normally for the requester. Since nothing
                    // was cached, the next request tries again.
                    return null;
                }
            }
        }

        /// <summary>
        /// Reads logger into a local before calling it, and swallows any exception from the
        /// callback so logging cannot break assembly loading.
        /// </summary>
        private static void write(string msg)
        {
            try
            {
                Action<string>? log = logger;
                if (log != null) log(msg);
            }
            catch
            {
            }
        }

        private sealed class ZenlaZaLoadContext : AssemblyLoadContext
        {
            private readonly string folder;
            private nint interopHandle;

            public ZenlaZaLoadContext(string folder)
                : base("ZenlaZa", isCollectible: false)
            {
                this.folder = folder;
            }

            /// <summary>
            /// Returning null defers every managed dependency of System.Data.SQLite to the default
            /// load context.
            /// </summary>
            protected override System.Reflection.Assembly? Load(AssemblyName assemblyName)
            {
                return null;
            }

            protected override IntPtr LoadUnmanagedDll(string unmanagedDllName)
            {
                if (unmanagedDllName != null && unmanagedDllName.IndexOf("SQLite.Interop", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // The native library is loaded at most once per context, and later requests
                    // reuse the handle.
                    if (interopHandle != IntPtr.Zero) return interopHandle;

                    // Searched in order: the x64 subfolder, the runtimes win-x64 native layout,
                    // then the folder itself. The first existing file wins.
                    string[] candidates = new string[]
                    {
                        Path.Combine(folder, "x64", "SQLite.Interop.dll"),
                        Path.Combine(folder, "runtimes", "win-x64", "native", "SQLite.Interop.dll"),
                        Path.Combine(folder, "SQLite.Interop.dll")
                    };

                    foreach (string p in candidates)
                    {
                        if (!File.Exists(p)) continue;
                        interopHandle = LoadUnmanagedDllFromPath(p);
                        SqliteAssemblyResolver.write("SQLite.Interop.dll " + FileVersionInfo.GetVersionInfo(p).FileVersion + " loaded from " + p);
                        return interopHandle;
                    }

                    SqliteAssemblyResolver.write("SQLite.Interop.dll not found. Searched: " + string.Join("; ", candidates));
                }

                // Other native names, or an interop library not found in any candidate, go to the
                // base implementation. That leaves the runtime's normal native probing to handle
                // it.
                return base.LoadUnmanagedDll(unmanagedDllName);
            }
        }
    }
}
