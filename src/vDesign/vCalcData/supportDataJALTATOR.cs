/*
 * Installs a downloaded components database together with hanger images. getSupportData_Components
 * builds the local database path and asks supportData.getSupportData_JALTATOR for the download,
 * with a once-per-session flag. Only when that returns 0 does it call processComponents, which
 * unpacks the zip into the temp folder, backs up and replaces the local database, replaces
 * empty.vdb, and copies the hanger images into the stock listing images folder. Failures in the
 * database and image steps are logged and do not stop the run. A return of 0 means the database
 * was replaced, 1 means it was not; a message box reports the outcome.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.UI;
using vDesignData;
using ControlLib;
using BelsaVia;
using System.Diagnostics.Eventing;
using ZenbeRel;
using vListData;
using System.ComponentModel.Design;
using System.IO.Compression;
using System.Windows.Forms;

namespace vCalcData
{
#pragma warning disable CA1416
    static class supportDataJALTATOR
    {
        public static int getSupportData_Components(bool runningOnDesktop)
        {
            // Always true here, so the download step is asked to run only once per session for
            // components.
            bool runOnceDuringTheSessionForComponents = true;
            string localMarketDb = configNameSpace.config_vList.vikingStockListingData + configNameSpace.config_vList.componentsMarketDb + ".vdb";
            if (supportData.getSupportData_JALTATOR(runningOnDesktop, runOnceDuringTheSessionForComponents, configNameSpace.config_vList.componentsMarketDbDownload, localMarketDb) == 0)
            {
                return processComponents();
            }

            return 1;
        }

        static int processComponents()
        {
            log.info(log.eApp.none, "Updating components");

            string zipFile = configNameSpace.configCommon.vikingProgramDataTemp + @"\" + configNameSpace.config_vList.componentsMarketDbDownload + ".zip";
            string downloadFileDB = configNameSpace.configCommon.vikingProgramDataTemp + @"\\" + configNameSpace.config_vList.componentsMarketDb + ".vdb";
            string downloadFileMessage = configNameSpace.configCommon.vikingProgramDataTemp + @"\" + configNameSpace.config_vList.componentsMarketDb + ".txt";
                        
            string downloadFileHangers = configNameSpace.configCommon.vikingProgramDataTemp + @"\hangers.zip";

            string finalFile = configNameSpace.config_vList.vikingStockListingData + configNameSpace.config_vList.componentsMarketDb + ".vdb";
            string finalLocation = configNameSpace.configCommon.vikingProgramDataTemp;
            string finalHangerLocation = configNameSpace.config_vList.vikingStockListingData + @"\images\hangers";

            // This extraction is outside any try block, so an exception from it reaches the
            // caller.
            System.IO.Compression.ZipFile.ExtractToDirectory(zipFile, configNameSpace.configCommon.vikingProgramDataTemp);

            if (File.Exists(downloadFileDB))
            {
                bool currentSourceInUse = false;
                bool dbReplaced = false;
                // Records whether a database already existed; this decides the backup and whether
                // the update message is shown.
                if (File.Exists(finalFile))
                {
                    currentSourceInUse = true;
                }
                try
                {
                    // An old .bak is deleted before the current database is copied over it,
                    // leaving a single backup of the state before this update.
                    if (File.Exists(finalFile + ".bak"))
                    {
                        File.Delete(finalFile + ".bak");
                    }

                    if (currentSourceInUse)
                    {
                        File.Copy(finalFile, finalFile + ".bak", true);
                    }

                    FileInfo fi = new FileInfo(finalFile);
                    if (!Directory.Exists(fi.DirectoryName))
                    {
                        Directory.CreateDirectory(fi.DirectoryName);
                    }

                    File.Copy(downloadFileDB, finalFile, true);
                    // Set only after the copy succeeds; a later exception in the empty.vdb step
                    // does not clear it.
                    dbReplaced = true;

                    string delEmptyDB = configNameSpace.config_vList.vikingStockListingData + @"\" + @"empty.vdb";
                    if (File.Exists(delEmptyDB))
                    {
                        File.Delete(delEmptyDB);
                    }

                    File.Copy(configNameSpace.configCommon.vikingProgramDataTemp + @"\" + @"empty.vdb", delEmptyDB);
                }
                catch (Exception exc)
                {
                    log.warn(log.eApp.puller, "Error replacing db's" + exc.Message);
                }

                try
                {
                    log.info(log.eApp.puller, "Updating hanger images");
                    System.IO.Compression.ZipFile.ExtractToDirectory(downloadFileHangers, finalLocation);

                    if (!Directory.Exists(finalHangerLocation))
                        Directory.CreateDirectory(finalHangerLocation);

                    string[] files = Directory.GetFiles(finalLocation + @"\hangers", "*.*", SearchOption.TopDirectoryOnly);
                    foreach (string file in files)
                    {
                        // Moves the path from the temp folder into images, for example
                        // "T\hangers\a.png" becomes "L\images\hangers\a.png", where T is the temp
                        // folder and L is the stock listing folder. Existing images are
                        // overwritten.
                        string newFile = file.Replace(finalLocation, configNameSpace.config_vList.vikingStockListingData + @"\images");
                        File.Copy(file, newFile, true);
                    }

                    log.info(log.eApp.puller, "Updating hanger images done");
                }
                catch (Exception exc)
                {
                    log.warn(log.eApp.puller, "Error updating hangers " + exc.Message);
                }

                // Read outside a try block, so a missing message file throws before the result is
                // reported.
                string message = File.ReadAllText(downloadFileMessage);


                // Success is judged by the database copy completing and the target file existing.
                if (dbReplaced && File.Exists(finalFile))
                {
                    
                    if (currentSourceInUse)
                    {
                        // The update notice is skipped when the process command line contains
                        // "test", in any letter case.
                        if (!Environment.CommandLine.ToLower().Contains("test"))
                        {
                            MsgBox.Show(
                                string.Format(res.Str("An updated Zenvizo parts database has been downloaded and will be merged into your parts database.\n{0}"), message)
                                , MessageBoxButtons.OK
                                , MessageBoxIcon.Information);
                        }
                    }

                    log.info(log.eApp.puller, "Updated :" + finalFile);
                    return 0;
                }

                log.warn(log.eApp.puller, "NOT updated :" +finalFile);

                // Reached when the copy failed or the final file is missing; the result is then 1.
                MsgBox.Show(
                    res.Str("Parts database from Zenvizo has NOT been updated.")
                    , MessageBoxButtons.OK
                    , MessageBoxIcon.Information);
            }

            else
            {
                log.warn(log.eApp.puller, "File was not found:" + downloadFileDB);
            }

            return 1;
        }
    }
#pragma warning restore CA1416
}
