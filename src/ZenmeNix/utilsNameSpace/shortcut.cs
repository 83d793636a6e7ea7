/*
 * Creates and removes all-users desktop and Start-menu shortcuts for three executables in a fixed
 * install folder. It also shows a message box and checks whether an add-in folder exists for any
 * supported version under ProgramData. Each public Create method pairs a link path with a target
 * exe, an icon file name and an optional argument. It passes these to one of two private helpers
 * that build the .lnk through a COM shell object and the IWshShortcut interface declared at the
 * end. Every link shares the working directory and icon folder held in static fields.
 * RemoveStartMenuDesktopShortCut deletes the ten known link paths and then the Start-menu folder.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using IWshRuntimeLibrary;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using BelsaVia;
using System.IO;

namespace utilsNameSpace
{
    /// <summary>
    /// Shows a modal message box as soon as it is constructed and keeps the button the user
    /// pressed, so a caller creates an instance and then reads result.
    /// </summary>
    public class msgBox
    {
        /// <summary>
        /// Set once by the constructor; with the default OK-only buttons it holds DialogResult.OK
        /// after the box closes.
        /// </summary>
        public DialogResult result { get; set; }
        /// <summary>
        /// The caption comes from ZenbeRel.res.Str given a fixed text; buttons default to OK and
        /// the icon to Information.
        /// </summary>
        public msgBox(string message, MessageBoxButtons btns = MessageBoxButtons.OK, MessageBoxIcon ico = MessageBoxIcon.Information)
        {
            result = MessageBox.Show(message, ZenbeRel.res.Str("Zenmenix for Revit and Desktop"), btns, ico);
        }
    }

    /// <summary>
    /// All link, target and folder paths are fixed static strings; the create and remove methods
    /// differ only in which of them they pass on.
    /// </summary>
    public static class shortcut
    {
        /// <summary>
        /// Link targets; pathToExe serves both the main link and the one started with the CM
        /// argument.
        /// </summary>
        private static string pathToExe = @"c:\Program Files\Viking\net\vCalc.exe";
        private static string pathToCAAExe = @"c:\Program Files\Viking\net\vInert.exe";
        private static string pathToVListExe = @"c:\Program Files\Viking\net\vList.exe";
        /// <summary>
        /// Every link gets this working directory and takes its icon from icoDirectory plus a file
        /// name, so CM_Icon.ico becomes c:\ProgramData\Viking\Resources\images\CM_Icon.ico.
        /// </summary>
        private static string workingDirectory = @"c:\Program Files\Viking\net";
        private static string icoDirectory = @"c:\ProgramData\Viking\Resources\images";

        /// <summary>
        /// Desktop links go on the common, all-users desktop, and RemoveStartMenuDesktopShortCut
        /// deletes them by these same fixed paths.
        /// </summary>
        private static string desktopHA = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory) + @"\vCalc.lnk";
        private static string desktopCM = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory) + @"\vCalc Component Manager.lnk";
        private static string desktopODA = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory) + @"\vInert.lnk";
        private static string desktopVList = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory) + @"\vList.lnk";
        private static string desktopVListCM = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory) + @"\vList Parts Manager.lnk";

        /// <summary>
        /// It must stay declared above the five Start-menu paths built from it, because static
        /// initializers run in text order and a null first argument would make Path.Combine throw
        /// while the class initializes.
        /// </summary>
        static string appStartMenuPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "Viking");
        static string startMenuHA = Path.Combine(appStartMenuPath, "vCalc.lnk");
        static string startMenuCM = Path.Combine(appStartMenuPath, "vCalc Component Manager.lnk");
        static string startMenuVlist = Path.Combine(appStartMenuPath, "vList.lnk");
        static string startMenuVListCM = Path.Combine(appStartMenuPath, "vList Parts Manager.lnk");
        static string startMenuODA = Path.Combine(appStartMenuPath, "vInert.lnk");

        /// <summary>
        /// Creates two desktop links to the same pathToExe; the second passes CM as its argument,
        /// which, with its name and icon, is all that tells it apart.
        /// </summary>
        public static void CreateShortcutHA()
        {
            createDesktopShortCut("vCalc", desktopHA, pathToExe, @"vCalc_Icon.ico");
            createDesktopShortCut("vCalc Component Manager", desktopCM, pathToExe, @"CM_Icon.ico", "CM");
        }

        /// <summary>
        /// Same pattern for pathToVListExe; its parts-manager link also passes CM.
        /// </summary>
        public static void CreateShortcutVList()
        {
            createDesktopShortCut("vList", desktopVList, pathToVListExe, @"vList_Icon.ico");
            createDesktopShortCut("vList Parts Manager", desktopVListCM, pathToVListExe, @"PM_Icon.ico", "CM");
        }

        /// <summary>
        /// A single desktop link with no argument.
        /// </summary>
        public static void CreateShortcutCAA()
        {
            createDesktopShortCut("vInert", desktopODA, pathToCAAExe, @"vInert_Icon.ico");
        }

        /// <summary>
        /// The Start-menu folder is created first so the link has a folder to be saved into; each
        /// of the three CreateStartMenu methods repeats this check, so any of them may run first.
        /// </summary>
        public static void CreateStartMenuHA()
        {
            if (!Directory.Exists(appStartMenuPath))
            {
                Directory.CreateDirectory(appStartMenuPath);
            }
            CreateStartMenu("vCalc", startMenuHA, pathToExe, "vCalc_Icon.ico");
            CreateStartMenu("vCalc Component Manager", startMenuCM, pathToExe, "CM_Icon.ico", "CM");
        }

        public static void CreateStartMenuVList()
        {
            if (!Directory.Exists(appStartMenuPath))
            {
                Directory.CreateDirectory(appStartMenuPath);
            }
            CreateStartMenu("vList", startMenuVlist, pathToVListExe, "vList_Icon.ico");
            CreateStartMenu("vList Parts Manager", startMenuVListCM, pathToVListExe, "PM_Icon.ico", "CM");
        }

        public static void CreateStartMenuCAA()
        {
            if (!Directory.Exists(appStartMenuPath))
            {
                Directory.CreateDirectory(appStartMenuPath);
            }
            CreateStartMenu("vInert", startMenuODA, pathToCAAExe, "vInert_Icon.ico");
        }

        /// <summary>
        /// Builds one .lnk at desktopShortCut; args defaults to empty, which gives the link no
        /// arguments.
        /// </summary>
        private static void createDesktopShortCut(string title, string desktopShortCut, string exe, string icon, string args = "")
        {
            try
            {
                // A new COM shell object is created from the class ID on every call; nothing is
                // cached between links.
                Type t = Type.GetTypeFromCLSID(new Guid("72C24DD5-D70A-438B-8A42-98424B88AFB8"));
                WshShell shell = (WshShell)Activator.CreateInstance(t);
                // CreateShortcut only returns an object for the path; nothing is written until
                // Save runs, so every property is set before it.
                var lnk = (IWshShortcut)shell.CreateShortcut(desktopShortCut);

                lnk.Description = title;
                lnk.WorkingDirectory = workingDirectory;
                lnk.IconLocation = icoDirectory + @"\" + icon;
                lnk.TargetPath = exe;
                lnk.Arguments = args;
                lnk.Save();

                // Save is followed by an existence check, so a save that returns without writing
                // the file is logged as a warning instead of as success.
                if (!System.IO.File.Exists(desktopShortCut))
                {
                    log.warn(log.eApp.Setup, $"Public shortcut was not created:{desktopShortCut}");
                }
                else
                {
                    log.info(log.eApp.Setup, $"Created public shortcut:{desktopShortCut}");
                }
            }
            catch (Exception e)
            {
                // Any COM or IO failure is logged with the link path and swallowed, so one failed
                // link never stops the caller's next one.
                log.warn(log.eApp.Setup, $"Error creating short cut:{desktopShortCut} {e.Message}");
            }
        }

        /// <summary>
        /// Same construction as createDesktopShortCut, with no existence check after Save; arg
        /// defaults to empty.
        /// </summary>
        private static void CreateStartMenu(string title, string startMenu, string exe, string icon, string arg = "")
        {
            try
            {
                Type t = Type.GetTypeFromCLSID(new Guid("72C24DD5-D70A-438B-8A42-98424B88AFB8"));
                WshShell shell = (WshShell)Activator.CreateInstance(t);
                var lnk = (IWshShortcut)shell.CreateShortcut(startMenu);

                lnk.Description = title;
                lnk.WorkingDirectory = workingDirectory;
                lnk.IconLocation = icoDirectory + @"\" + icon;
                lnk.TargetPath = exe;
                lnk.Arguments = arg;

                lnk.Save();
            }
            catch (Exception e)
            {
                // Failures are logged and swallowed, so the caller's next CreateStartMenu call
                // still runs.
                log.warn(log.eApp.Setup, "Error creating " + startMenu + e.Message);
            }
            log.info(log.eApp.Setup, "Created " + startMenu);
        }

        /// <summary>
        /// Deletes each of the ten known links if present, logging each one, and then the
        /// Start-menu folder. All steps share one try block, so the first exception skips every
        /// later deletion and is logged as a single warning.
        /// </summary>
        public static void RemoveStartMenuDesktopShortCut()
        {
            try
            {
                if (System.IO.File.Exists(desktopHA))
                {
                    System.IO.File.Delete(desktopHA);
                    log.info(log.eApp.Setup, "Deleted " + desktopHA);
                }

                if (System.IO.File.Exists(desktopCM))
                {
                    System.IO.File.Delete(desktopCM);
                    log.info(log.eApp.Setup, "Deleted " + desktopCM);
                }

                if (System.IO.File.Exists(desktopODA))
                {
                    System.IO.File.Delete(desktopODA);
                    log.info(log.eApp.Setup, "Deleted " + desktopODA);
                }

                if (System.IO.File.Exists(startMenuHA))
                {
                    System.IO.File.Delete(startMenuHA);
                    log.info(log.eApp.Setup, "Deleted " + startMenuHA);
                }

                if (System.IO.File.Exists(startMenuCM))
                {
                    System.IO.File.Delete(startMenuCM);
                    log.info(log.eApp.Setup, "Deleted " + startMenuCM);
                }
                if (System.IO.File.Exists(startMenuODA))
                {
                    System.IO.File.Delete(startMenuODA);
                    log.info(log.eApp.Setup, "Deleted " + startMenuODA);
                }
                if (System.IO.File.Exists(startMenuVlist))
                {
                    System.IO.File.Delete(startMenuVlist);
                    log.info(log.eApp.Setup, "Deleted " + startMenuVlist);
                }
                if (System.IO.File.Exists(startMenuVListCM))
                {
                    System.IO.File.Delete(startMenuVListCM);
                    log.info(log.eApp.Setup, "Deleted " + startMenuVListCM);
                }
                if (System.IO.File.Exists(desktopVList))
                {
                    System.IO.File.Delete(desktopVList);
                    log.info(log.eApp.Setup, "Deleted " + desktopVList);
                }
                if (System.IO.File.Exists(desktopVListCM))
                {
                    System.IO.File.Delete(desktopVListCM);
                    log.info(log.eApp.Setup, "Deleted " + desktopVListCM);
                }
                // The folder goes last because Directory.Delete without the recursive flag throws
                // IOException while the folder still holds entries, such as a link not in this
                // list; that exception lands in the catch and the folder stays.
                if (System.IO.Directory.Exists(appStartMenuPath))
                {
                    System.IO.Directory.Delete(appStartMenuPath);
                    log.info(log.eApp.Setup, "Deleted " + appStartMenuPath);
                }
            }
            catch (Exception e)
            {
                log.warn(log.eApp.Setup, $"RemoveStartMenuDesktopShortCut(){e.Message}");
            }
        }
    }

    public static class revitUtils
    {
        /// <summary>
        /// Returns true as soon as an add-in folder exists under any ProgramData root for any
        /// version in supportedRevitVersions; it returns false when none exist, including when that
        /// list is empty.
        /// </summary>
        public static bool hasRevit()
        {
            // C:\ProgramData is always checked; the environment value is added only when it
            // differs. Contains compares case-sensitively, so D:\ProgramData adds a second root
            // while C:\ProgramData adds nothing.
            var path = new List<string> { @"C:\ProgramData" };
            string programData = Environment.GetEnvironmentVariable("ProgramData");
            if (programData != null && path.Contains(programData) == false)
            {
                // Values of four characters or fewer are ignored; for example, C:\ has three.
                if (programData.Length > 4)
                {
                    path.Add(programData);
                }
            }
            foreach (var programDataRoot in path)
            {
                foreach (var ver in configNameSpace.configCommon.supportedRevitVersions)
                {
                    // Only the existence of the Addins folder for ver under this root counts, not
                    // its contents.
                    if (System.IO.Directory.Exists($@"{programDataRoot}\Autodesk\Revit\Addins\{ver}"))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }

}

namespace IWshRuntimeLibrary
{
    //
    // Summary:
    //     Object created to represent a shortcut.
    [ComImport]
    [DefaultMember("FullName")]
    [Guid("F935DC23-1CF0-11D0-ADB9-00C04FD58A0B")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [TypeIdentifier]
    public interface IWshShortcut
    {
        /// <summary>
        /// Dispatch IDs route each property through IDispatch at run time; FullName is the default
        /// member and is read-only, while the other properties can also be set.
        /// </summary>
        [DispId(0)]
        string FullName { [MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.BStr)][DispId(0)] get; }
        /// <summary>
        /// Each setter marshals the .NET string to a BSTR; the link file on disk only changes when
        /// Save is called.
        /// </summary>
        [DispId(1000)]
        string Arguments { [MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.BStr)][DispId(1000)] get; [MethodImpl(MethodImplOptions.InternalCall)][DispId(1000)][param: In][param: MarshalAs(UnmanagedType.BStr)] set; }
        [DispId(1001)]
        string Description { [MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.BStr)][DispId(1001)] get; [MethodImpl(MethodImplOptions.InternalCall)][DispId(1001)][param: In][param: MarshalAs(UnmanagedType.BStr)] set; }
        [DispId(1003)]
        string IconLocation { [MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.BStr)][DispId(1003)] get; [MethodImpl(MethodImplOptions.InternalCall)][DispId(1003)][param: In][param: MarshalAs(UnmanagedType.BStr)] set; }
        [DispId(1005)]
        string TargetPath { [MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.BStr)][DispId(1005)] get; [MethodImpl(MethodImplOptions.InternalCall)][DispId(1005)][param: In][param: MarshalAs(UnmanagedType.BStr)] set; }
        [DispId(1007)]
        string WorkingDirectory { [MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.BStr)][DispId(1007)] get; [MethodImpl(MethodImplOptions.InternalCall)][DispId(1007)][param: In][param: MarshalAs(UnmanagedType.BStr)] set; }

        //
        // Summary:
        //     Saves the shortcut.
        [DispId(2001)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        void Save();
    }

}
