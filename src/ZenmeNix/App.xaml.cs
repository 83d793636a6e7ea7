/*
 * Runs the setup from start to end: it reads the command-line switches, checks whether the machine
 * is already authorized, and then either authorizes silently or shows the setup dialog. After that
 * it prepares the ProgramData folders and their permissions, merges the licensed Revit addin files
 * and copies them into each installed Revit year's addin folders, or removes them on -uninstall.
 * The License flags decide both which shortcuts are created and which addin files are merged.
 * Failures in the post-processing steps are collected in one error flag and reported in a single
 * message at the end. RevitVersionHelper supplies the Revit install folders, minor versions and
 * uninstall folder lists.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows;
using utilsNameSpace;
using configNameSpace;
using System.Windows.Forms;
using BelsaVia.Network;
using ZenbeRel;
using System.Xml.Linq;

namespace ZenmeNix
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Set during startup from RDG.verify, and read again later in this method to decide
        /// whether quiet mode must authorize; being static, it keeps its value for the rest of the
        /// process.
        /// </summary>
        public static bool alreadyAuthorized = false;
        /// <summary>
        /// Holds the value after '=' of the -key argument, and stays empty when no usable -key is
        /// given.
        /// </summary>
        public static string authorizationCode = "";
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            

            bool Quiet=false;
            bool uninstall = false;
           
            BelsaVia.log.init("Installation");
            // Any argument containing "-key", in any case, is logged as "-key=***" so the
            // authorization code never reaches the log.
            BelsaVia.log.info(BelsaVia.log.eApp.none, "Command Line:" + string.Join(" ", e.Args.Select(arg => arg.ToLower().Contains("-key") ? "-key=***" : arg)));
            // "-uninstall" and "-UI=2" must match exactly, including case, while "-key" is matched
            // case-insensitively anywhere in the argument; for example "-Key=AB12CD" sets
            // authorizationCode to "AB12CD".
            for (int i = 0;i!=e.Args.Length;i++)
            {
                if (e.Args[i] == "-uninstall")
                {
                    uninstall = true;
                }
                else if(e.Args[i] == "-UI=2")
                {
                    Quiet = true;
                }
                else if(e.Args[i].ToLower().Contains("-key"))
                {
                    string[] t = e.Args[i].Split('=');
                    // A value that itself contains '=' splits into more than two parts and leaves
                    // authorizationCode unchanged.
                    if (t.Length == 2)
                    {
                        authorizationCode = t[1];
                    }

                }
            }
            // Shortcuts are removed first, so a quiet install recreates only the licensed ones
            // below, and an uninstall leaves none.
            shortcut.RemoveStartMenuDesktopShortCut();
            // Quiet mode needs a code of at least four characters; "-UI=2 -key=abc" falls back to
            // showing the dialog.
            if (Quiet && authorizationCode.Length<4)
            {
                Quiet = false;
            }
            if (!uninstall)
            {
                License.authorizeAll(false);

                RDGResponse response = RDG.verify();
                // A null response counts as not authorized.
                alreadyAuthorized = (response != null) && response.success;

                BelsaVia.log.info(BelsaVia.log.eApp.none, "Already Authorized =" + (alreadyAuthorized ? "yes" : "no"));
            }

            if (Quiet && !uninstall)
            {
                BelsaVia.log.info(BelsaVia.log.eApp.none, "Quiet mode");

                
                string ret = "";
                // When already authorized, ret stays empty, and the success branch below creates
                // the shortcuts without calling Authorize.
                if (!alreadyAuthorized)
                {
                    BelsaVia.log.info(BelsaVia.log.eApp.none, "Quiet Authorizing");

                    Authorize auth = new Authorize();
                    ret = auth.process(authorizationCode);
                }

                if (ret == "")
                {
                    BelsaVia.log.info(BelsaVia.log.eApp.none, "Quiet authorization success.");

                    // Each licensed product gets its own Start menu entry and shortcut; unlicensed
                    // products get none.
                    if (License.isHAValid)
                    {
                        shortcut.CreateStartMenuHA();
                        shortcut.CreateShortcutHA();
                    }

                    if (License.isCAAValid)
                    {
                        shortcut.CreateStartMenuCAA();
                        shortcut.CreateShortcutCAA();
                    }

                    if (License.isVListValid)
                    {
                        shortcut.CreateStartMenuVList();
                        shortcut.CreateShortcutVList();
                    }
                }
                else
                {
                    BelsaVia.log.info(BelsaVia.log.eApp.none, "Quiet authorization failed. " + ret);
                    // Clearing Quiet makes the check at 111 show the setup dialog, so a failed
                    // silent authorization continues interactively.
                    Quiet = false;
                }
            }

            if (!uninstall && !Quiet)
            {
                xMainWindow w = new xMainWindow();
                // Any result other than true ends setup with exit code 1 before post-processing;
                // uninstall never shows the dialog.
                if (w.ShowDialog() != true)
                {
                    BelsaVia.log.warn(BelsaVia.log.eApp.none, "Dialog exited");
                    Environment.ExitCode = 1;
                    return;
                }
            }

          
            BelsaVia.log.info(BelsaVia.log.eApp.none,"Begin post processing");
            bool error = false;

            // Deleting this tree and then recreating it through requiredFolders leaves
            // C:\ProgramData\Zenvizo\Revit present but empty.
            string addinlink = @"C:\ProgramData\Zenvizo\Revit";
            try
            {
                if (Directory.Exists(addinlink))
                { Directory.Delete(addinlink,true); }
            }
            catch
            {
                BelsaVia.log.info(BelsaVia.log.eApp.none, "Could not delete :" + addinlink);
                
                error = true;
            }

            List<string> requiredFolders = new List<string>();

            requiredFolders.Add(@"C:\ProgramData\Zenvizo\vInert\work");
            requiredFolders.Add(@"C:\ProgramData\Zenvizo\vList\data");
            requiredFolders.Add(@"C:\ProgramData\Zenvizo\vList\work");
            requiredFolders.Add(@"C:\ProgramData\Zenvizo\Revit");
            requiredFolders.Add(configCommon.vikingSupportData);
            requiredFolders.Add(configCommon.zenvizoConfig);
            requiredFolders.Add(configCommon.vikingConfigPipes);
            requiredFolders.Add(configCommon.zenvizoConfigPipesZenvizo);

            // A folder that cannot be created is logged and marks the error, and the loop
            // continues with the remaining folders.
            foreach(string f in requiredFolders)
            {
                try
                {
                    BelsaVia.log.info(BelsaVia.log.eApp.none, "Checking " + f);
                    if (!Directory.Exists(f))
                    {
                        Directory.CreateDirectory(f);
                    }
                }
                catch (Exception e1)
                {
                    BelsaVia.log.fatal(BelsaVia.log.eApp.none, "Could not create :" + f + " Error:" + e1.Message, true);
                   
                    error = true;
                }
            }
            // Permissions are set on every direct subfolder of Zenvizo, including ones not in
            // requiredFolders, but not on the Zenvizo folder itself.
            foreach (string f in Directory.GetDirectories(@"C:\ProgramData\Zenvizo"))
            {
                BelsaVia.log.info(BelsaVia.log.eApp.none, "FolderPermissions " + f);
                // A false result marks the error but does not stop the permission pass for the
                // other subfolders.
                if (!BelsaVia.FolderPermissions.set(f))
                {
                    error = true;
                }
            }
            BelsaVia.log.info(BelsaVia.log.eApp.none, "FolderPermissions done");
			
			//add addin file
			try
            {
                // ProgramData dirs: C:\ProgramData and optionally the real
                // path from %ProgramData% (may differ when Roaming Profiles
                // are redirected, e.g. to P:\Applications\ProgramData).
                List<string> programDataDirs = new List<string> { @"C:\ProgramData" };
                // For example, a %ProgramData% of P:\Applications\ProgramData gives two roots, and
                // both get addin folders for Revit 2026 and earlier.
                string pdEnv = Environment.GetEnvironmentVariable("ProgramData");
                if (pdEnv != null && !programDataDirs.Contains(pdEnv) && pdEnv.Length > 4)
                {
                    programDataDirs.Add(pdEnv);
                }

                string coreSource = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    "Zenvizo", "core");
                string netSource = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    "Zenvizo", "net");

                // Every addin file name that could be in an addin folder. Cleanup
                // deletes all of these for every supported version so that
                // switching a year between the .NET Framework and .NET 8 worlds cannot
                // leave a stale addin behind.
                string[] addinFiles = new string[]
                {
                    "Zenvizo.addin", "zenvizo.analysis.addin", "ZenvizoOXEODesignAssistant.addin",
                    "vaDesign.addin", "vCalc.addin", "vInert.addin", "vList.addin", "ZenvizoCore.addin",
                    "vaDesignCore.addin", "vCalcCore.addin", "vInertCore.addin", "vListCore.addin"
                };

                // These merged files live in the Program Files source folders and are rebuilt on
                // each install; 2017/2018 use net2026Addin, which is copied as-is without merging.
                string net2025_2026Addin = System.IO.Path.Combine(netSource, "Zenvizo.addin");
                string core2025_2026Addin = System.IO.Path.Combine(coreSource, "ZenvizoCore.addin");
                string net2026Addin = System.IO.Path.Combine(netSource, "vaDesign.addin");

                // Remove the merged addin files of a previous run before they are rebuilt.
                foreach (string mergedPath in new string[] { net2025_2026Addin, core2025_2026Addin })
                {
                    try
                    {
                        if (File.Exists(mergedPath))
                        {
                            File.Delete(mergedPath);
                        }
                    }
                    catch (Exception e1)
                    {
                        BelsaVia.log.fatal(BelsaVia.log.eApp.none,
                            "Could not delete: " + mergedPath + " " + e1.Message, true);
                        error = true;
                    }
                }

                // On uninstall the merged files deleted above are not rebuilt, and only the
                // cleanup in the year loop runs.
                if (!uninstall)
                {
                    // Source buckets - each bucket is merged into one addin file
                    // holding the per-license commands/documents.
                    List<string> netBucket = new List<string> { Path.Combine(netSource, "vaDesign.addin") };
                    if (BelsaVia.Network.License.isHAValid)
                    {
                        netBucket.Add(Path.Combine(netSource, "vCalc.addin"));
                    }
                    if (BelsaVia.Network.License.isCAAValid)
                    {
                        netBucket.Add(Path.Combine(netSource, "vInert.addin"));
                    }
                    if (BelsaVia.Network.License.isVListValid)
                    {
                        netBucket.Add(Path.Combine(netSource, "vList.addin"));
                    }

                    List<string> coreBucket = new List<string> { Path.Combine(coreSource, "vaDesignCore.addin") };
                    if (BelsaVia.Network.License.isHAValid)
                    {
                        coreBucket.Add(Path.Combine(coreSource, "vCalcCore.addin"));
                    }
                    if (BelsaVia.Network.License.isCAAValid)
                    {
                        coreBucket.Add(Path.Combine(coreSource, "vInertCore.addin"));
                    }
                    if (BelsaVia.Network.License.isVListValid)
                    {
                        coreBucket.Add(Path.Combine(coreSource, "vListCore.addin"));
                    }

                    // Pairs each source bucket with the merged file it produces.
                    foreach ((List<string> bucket, string destPath) in new (List<string>, string)[]
                    {
                        (netBucket, net2025_2026Addin),
                        (coreBucket, core2025_2026Addin)
                    })
                    {
                        try
                        {
                            // Only the base file is checked; when it is missing no merged file
                            // exists, so the later File.Copy from that path fails and is logged at
                            // 368.
                            if (!File.Exists(bucket[0]))
                            {
                                BelsaVia.log.info(BelsaVia.log.eApp.none,
                                    "Addin source not found, skipping: " + bucket[0]);
                                continue;
                            }
                            XDocument merged = XDocument.Load(bucket[0]);
                            for (int j = 1; j < bucket.Count; j++)
                            {
                                // Appends the child elements of each licensed file's root under
                                // the base root. For example, with HA and VList valid,
                                // Zenvizo.addin holds the entries of vaDesign, vCalc and vList. A
                                // missing licensed file throws, and then nothing is saved for that
                                // bucket.
                                merged.Root.Add(XDocument.Load(bucket[j]).Root.Elements());
                            }
                            merged.Save(destPath);
                            BelsaVia.log.info(BelsaVia.log.eApp.none,
                                "merged addin saved to:" + destPath);
                        }
                        catch (Exception e1)
                        {
                            BelsaVia.log.fatal(BelsaVia.log.eApp.none,
                                "Error creating addin: " + destPath + " " + e1.Message, true);
                            error = true;
                        }
                    }
                }

                foreach (string year in configCommon.supportedRevitVersions)
                {
                    // Entries of supportedRevitVersions that are not numbers are skipped.
                    if (!int.TryParse(year, out int y)) continue;

                    // Checked across every fixed drive's Program Files\Autodesk\Revit <year>; null
                    // means that year is treated as not installed.
                    string revitInstallDir = RevitVersionHelper.FindRevitInstallDir(year);

                    // Uninstall cleans every candidate folder whether or not Revit is installed; a
                    // missing folder is skipped inside DeleteAddinFiles.
                    if (uninstall)
                    {
                        // Uninstall: clean every candidate addin folder of this year.
                        foreach (string folder in RevitVersionHelper.GetAllAddinFolders(year, programDataDirs))
                        {
                            DeleteAddinFiles(folder, addinFiles);
                        }
                        continue;
                    }

                    if (revitInstallDir == null)
                    {
                        BelsaVia.log.info(BelsaVia.log.eApp.none,
                            "Revit " + year + " not installed, skipping");
                        continue;
                    }

                    // Decide the addin target. Revit 2027 and later, and
                    // Revit 2025/2026 with minor version 5 or higher, get the core addin.
                    bool useCoreAddin = y >= 2027 || (y == 2025 || y == 2026) && RevitVersionHelper.GetRevitMinorVersion(revitInstallDir) >= RevitVersionHelper.coreMinorVersion;
                    List<string> addinFolders = new List<string>();
                    if (y >= 2027)
                    {
                        // <parent of the install folder>\Revit\Addins\<year>, existing or not.
                        string versionRoot = Path.GetDirectoryName(revitInstallDir);
                        // For example, D:\Program Files\Autodesk\Revit 2027 gives D:\Program
                        // Files\Autodesk\Revit\Addins\2027.
                        addinFolders.Add(Path.Combine(versionRoot, "Revit", "Addins", year));
                    }
                    else
                    {
                        // One addin folder under each existing ProgramData root.
                        foreach (string pd in programDataDirs)
                        {
                            // When no ProgramData root exists, this year gets no addin folder and
                            // nothing is copied for it.
                            if (Directory.Exists(pd))
                            {
                                addinFolders.Add(Path.Combine(pd, "Autodesk", "Revit", "Addins", year));
                            }
                        }
                    }

                    // The name written is the merged file's own, one of addinFiles, so DeleteAddinFiles
                    // removes it on a later run or uninstall.
                    string addinName = useCoreAddin ? "ZenvizoCore.addin" : "Zenvizo.addin";
                    // The merged core addin where selected; 2017/2018 the plain
                    // vaDesign.addin; otherwise the merged Zenvizo.addin.
                    string destAddin = useCoreAddin ? core2025_2026Addin
                        : (year == "2017" || year == "2018") ? net2026Addin : net2025_2026Addin;

                    foreach (string folder in addinFolders)
                    {
                        string destPath = Path.Combine(folder, addinName);
                        try
                        {
                            if (!Directory.Exists(folder))
                            {
                                Directory.CreateDirectory(folder);
                                BelsaVia.log.info(BelsaVia.log.eApp.none, "Created " + folder);
                            }
                            // Revit loads at most one Zenvizo addin - a stale copy of
                            // the "other" one would double-register and fail.
                            DeleteAddinFiles(folder, addinFiles);
                            // Overwrites an existing file; for 2017/2018 the plain vaDesign.addin
                            // is written under the name Zenvizo.addin.
                            File.Copy(destAddin, destPath, true);
                            BelsaVia.log.info(BelsaVia.log.eApp.none,
                                "addin copied to:" + destPath);
                        }
                        catch (Exception e1)
                        {
                            // Failures here, including a File.Delete failure inside
                            // DeleteAddinFiles, affect only this folder, and the other folders and
                            // years continue.
                            BelsaVia.log.fatal(BelsaVia.log.eApp.none,
                                "Error during copying of addin to: " + destPath + " " + e1.Message +
                                "\n do you have permissions to the destination folder ?", true);
                            error = true;
                        }
                    }
                }
            }
            catch (Exception e1)
            {
                // Reached by anything thrown outside the inner try blocks, such as a failed delete
                // during uninstall cleanup. It stops all remaining addin work and shows a message
                // box, but does not set error.
                BelsaVia.MsgBox.Show(res.Str("Error during configuration of addins.") + " " + e1.Message, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            BelsaVia.log.info(BelsaVia.log.eApp.none,"addin copying done");
            // One summary message covers every step that set error above.
            if (error)
            {
                new msgBox(res.Str("Please correct the errors and run setup again.")+Environment.NewLine+
                           res.Str("If you need additional help, please e-mail a copy the folder c:\\programData\\Zenvizo\\logs to support@setup-help.example"),
                           MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
           }

            // Exit code is 0 whether or not error was set; only a dialog that does not return true
            // gives 1.
            Environment.ExitCode = 0;
            Current?.Shutdown();
        }

        /// <summary>Deletes every known Zenvizo addin file from an addin folder.</summary>
        private static void DeleteAddinFiles(string folder, string[] names)
        {
            // GetAllAddinFolders also lists locations that are only created on
            // demand - absent means there is nothing to clean.
            if (!Directory.Exists(folder)) return;
            // File.Delete exceptions are not caught here and propagate to the caller: in the
            // install loop they are caught at 368, and during uninstall they reach the outer catch
            // at 378.
            foreach (string name in names)
            {
                string path = Path.Combine(folder, name);
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
        }
    }
}
