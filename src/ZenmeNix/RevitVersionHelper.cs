using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace ZenmeNix
{
    /// <summary>
    /// Revit deployment helpers for the setup: locate Revit installations,
    /// read their version and list the addin folders of a Revit year.
    /// </summary>
    public static class RevitVersionHelper
    {
        /// <summary>Lowest Revit minor version that gets the core addin.</summary>
        internal const int coreMinorVersion = 5;

        /// <summary>
        /// Years that need a minor version check; later years qualify by year alone in
        /// UseCoreAddin.
        /// </summary>
        private static readonly string[] coreYears = { "2025", "2026" };

        /// <summary>
        /// True when the year gets the core addin: Revit 2027 and later always,
        /// Revit 2025/2026 when the found Revit.exe has the core minor version or higher.
        /// </summary>
        public static bool UseCoreAddin(string year)
        {
            // Any numeric year from 2027 on is core whether or not Revit is installed.
            if (int.TryParse(year, out int y) && y >= 2027)
            {
                return true;
            }

            if (Array.IndexOf(coreYears, year) < 0)
            {
                return false;
            }

            try
            {
                string exe = FindRevitExe(year);
                if (exe != null)
                {
                    // With coreMinorVersion 5, a Revit.exe file version of 2026.4 gives false and
                    // 2026.5 gives true.
                    return FileVersionInfo.GetVersionInfo(exe).FileMinorPart >= coreMinorVersion;
                }
            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <summary>Locates Revit.exe for a year from the registry, then from the Program Files folders.</summary>
        public static string FindRevitExe(string year)
        {
            try
            {
                // The 64-bit view is forced so a 32-bit process still reads the native Revit keys.
                using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey revit = root.OpenSubKey(@"SOFTWARE\Autodesk\Revit"))
                {
                    if (revit != null)
                    {
                        foreach (string key in revit.GetSubKeyNames())
                        {
                            // Matching is by substring, so any subkey whose name contains the year
                            // text is searched, in registry order.
                            if (!key.Contains(year)) continue;

                            using (RegistryKey sub = revit.OpenSubKey(key))
                            {
                                string exe = SearchKeyForRevitExe(sub);
                                if (exe != null)
                                {
                                    return exe;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            // Not found in the registry - search the Program Files folders.
            string[] roots = { Environment.GetEnvironmentVariable("ProgramFiles"), @"C:\Program Files" };
            foreach (string root in roots)
            {
                if (string.IsNullOrEmpty(root)) continue;

                string exe = Path.Combine(root, "Autodesk", "Revit " + year, "Revit.exe");
                if (File.Exists(exe))
                {
                    return exe;
                }
            }

            return null;
        }

        /// <summary>Depth-first search of a registry key for an install folder value that holds Revit.exe.</summary>
        private static string SearchKeyForRevitExe(RegistryKey key)
        {
            // OpenSubKey returns null for keys that cannot be opened; those branches are skipped.
            if (key == null) return null;

            // Value names are tried in this order, and a value only counts when Revit.exe actually
            // exists there.
            string[] valueNames = { "InstallationDirectory", "InstallLocation", "InstallDir" };
            foreach (string name in valueNames)
            {
                string value = key.GetValue(name) as string;
                if (!string.IsNullOrEmpty(value))
                {
                    string exe = Path.Combine(value, "Revit.exe");
                    if (File.Exists(exe))
                    {
                        return exe;
                    }
                }
            }

            // The search is unbounded in depth and returns the first hit found.
            foreach (string sub in key.GetSubKeyNames())
            {
                using (RegistryKey child = key.OpenSubKey(sub))
                {
                    string exe = SearchKeyForRevitExe(child);
                    if (exe != null)
                    {
                        return exe;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Full path of a Zenvizo core addin - the setup folder, then its core
        /// subfolder, then the newest match under a Zenvizo\bin folder found while
        /// walking up the folder tree. fileName when not found.
        /// </summary>
        public static string ResolveCoreAddin(string fileName)
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;

            string local = Path.Combine(baseDir, fileName);
            if (File.Exists(local)) return local;

            string coreFolder = Path.Combine(baseDir, "core", fileName);
            if (File.Exists(coreFolder)) return coreFolder;

            // Walks up to the drive root; the first ancestor holding a Zenvizo\bin folder with a
            // match wins, even if a higher one is newer.
            for (DirectoryInfo current = new DirectoryInfo(baseDir); current != null; current = current.Parent)
            {
                string zenvizoBin = Path.Combine(current.FullName, "Zenvizo", "bin");
                if (!Directory.Exists(zenvizoBin)) continue;

                string[] hits = Directory.GetFiles(zenvizoBin, fileName, SearchOption.AllDirectories);
                if (hits.Length > 0)
                {
                    // Sorted newest first by last write time.
                    Array.Sort(hits, (a, b) => File.GetLastWriteTime(b).CompareTo(File.GetLastWriteTime(a)));
                    return hits[0];
                }
            }

            // Returning the bare name means callers must expect a path that may not exist.
            return fileName;
        }

        /// <summary>
        /// The Program Files roots searched for Revit installations: the 64-bit shell
        /// constant and the same folder on each fixed drive, so a Revit installed on
        /// another drive is still found.
        /// </summary>
        public static List<string> GetProgramFilesRoots()
        {
            List<string> roots = new List<string>();
            List<string> candidates = new List<string>();

            // The shell folder is listed first so it wins over the same folder found by drive.
            candidates.Add(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));

            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                // Drives that are not ready are skipped to avoid IO errors when reading them.
                if (drive.DriveType == DriveType.Fixed && drive.IsReady)
                {
                    candidates.Add(Path.Combine(drive.RootDirectory.FullName, "Program Files"));
                }
            }

            foreach (string path in candidates)
            {
                if (string.IsNullOrEmpty(path)) continue;
                if (!Directory.Exists(path)) continue;
                // Duplicates are removed ignoring case, since the shell folder usually equals
                // C:\Program Files.
                if (!roots.Exists(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase)))
                {
                    roots.Add(path);
                }
            }

            return roots;
        }

        /// <summary>The Revit install folder (".../Autodesk/Revit 20xx") searched for on every fixed drive, or null.</summary>
        public static string FindRevitInstallDir(string year)
        {
            foreach (string root in GetProgramFilesRoots())
            {
                // The first root in GetProgramFilesRoots order wins when several drives hold the
                // same year.
                string candidate = Path.Combine(root, "Autodesk", "Revit " + year);
                if (Directory.Exists(candidate))
                {
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>FileMinorPart of the Revit.exe in an install folder (0 when missing or unreadable).</summary>
        public static int GetRevitMinorVersion(string installDir)
        {
            try
            {
                string exe = Path.Combine(installDir, "Revit.exe");
                return File.Exists(exe) ? FileVersionInfo.GetVersionInfo(exe).FileMinorPart : 0;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// All addin folder candidates for a year (checks 30/31): the
        /// Autodesk\Revit\Addins\year folder under each ProgramData root and under
        /// every Program Files root. Callers skip candidates that do not exist.
        /// </summary>
        public static List<string> GetAllAddinFolders(string year, IEnumerable<string> programDataDirs)
        {
            List<string> folders = new List<string>();

            foreach (string pd in programDataDirs)
            {
                // Entries are not checked for existence or uniqueness; callers handle absent
                // folders.
                folders.Add(Path.Combine(pd, "Autodesk", "Revit", "Addins", year));
            }

            foreach (string pf in GetProgramFilesRoots())
            {
                folders.Add(Path.Combine(pf, "Autodesk", "Revit", "Addins", year));
            }

            return folders;
        }
    }
}
