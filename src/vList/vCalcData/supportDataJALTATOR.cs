/*
 * Refreshes the local components parts database and hanger images from a downloaded package.
 * `getSupportData_Components` asks `supportData` to fetch the package into the temp folder and,
 * when that returns 0, hands off to `processComponents`. `processComponents` unpacks the zip,
 * backs up and replaces the stock .vdb, replaces empty.vdb, then copies the hanger images into the
 * stock images folder. It returns 0 only when the main database was replaced, and 1 in every other
 * case.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using vCalcData;
using BelsaVia;

namespace vCalcData
{
    internal static class supportDataJALTATOR
    {
        /// <summary>
        /// Returns 1 when the download step reports nonzero, otherwise the result of
        /// `processComponents`.
        /// </summary>
        public static int getSupportData_Components(bool runningOnDesktop)
        {
            string tableName = configNameSpace.config_vList.vikingStockListingData + configNameSpace.config_vList.componentsMarketDb + ".vdb";

            if (supportData.getSupportData_JALTATOR(
                                                runningOnDesktop,
                                                true,
                                                configNameSpace.config_vList.componentsMarketDbDownload,
                                                tableName) == 0)
            {
                return processComponents();

            }

            return 1;
        }


        /// <summary>
        /// Expects the downloaded zip in the temp folder. It extracts it beside itself, so the new
        /// .vdb, the .txt note, empty.vdb and hangers.zip are all read from that folder.
        /// </summary>
        private static int processComponents()
        {

            log.info(log.eApp.vCalc, "Updating components");

            string zipPath = configNameSpace.configCommon.vikingProgramDataTemp + "\\" + configNameSpace.config_vList.componentsMarketDbDownload + ".zip";
            string dbNewPath = configNameSpace.configCommon.vikingProgramDataTemp + "\\\\" + configNameSpace.config_vList.componentsMarketDb + ".vdb";
            string dbNewPath_txt = configNameSpace.configCommon.vikingProgramDataTemp + "\\" + configNameSpace.config_vList.componentsMarketDb + ".txt";
            string partImagesZipPath = configNameSpace.configCommon.vikingProgramDataTemp + "\\hangers.zip";

            string dbOld = configNameSpace.config_vList.vikingStockListingData + configNameSpace.config_vList.componentsMarketDb + ".vdb";
            string partImageBase = configNameSpace.configCommon.vikingProgramDataTemp;
            string partImageNew = configNameSpace.config_vList.vikingStockListingData + "\\images\\hangers";

            ZipFile.ExtractToDirectory(zipPath, configNameSpace.configCommon.vikingProgramDataTemp);

            // When the new database is absent from the package, nothing is replaced and the method
            // falls through to return 1.
            if (File.Exists(dbNewPath))
            {
                // Recorded before the copy so the update message appears only when an earlier
                // database was overwritten, not on a first install.
                bool fileExists = File.Exists(dbOld);
                bool dbReplaced = false;

                try
                {
                    // Any earlier backup is removed first so the .bak holds only the database
                    // being replaced now.
                    if (File.Exists(dbOld + ".bak"))
                    {
                        File.Delete(dbOld + ".bak");
                    }

                    if (fileExists)
                    {
                        File.Copy(dbOld, dbOld + ".bak", true);
                    }

                    FileInfo fi = new FileInfo(dbOld);
                    if (!Directory.Exists(fi.DirectoryName))
                    {
                        Directory.CreateDirectory(fi.DirectoryName);
                    }

                    File.Copy(dbNewPath, dbOld, true);
                    // Set only after the main copy succeeds, so a failure while replacing
                    // empty.vdb afterwards still counts as a successful update.
                    dbReplaced = true;


                    //copy empty db
                    string emptyDb = configNameSpace.config_vList.vikingStockListingData + "\\empty.vdb";

                    if (File.Exists(emptyDb))
                    {
                        File.Delete(emptyDb);
                    }

                    File.Copy(configNameSpace.configCommon.vikingProgramDataTemp + "\\empty.vdb", emptyDb);


                }
                catch (Exception exc)
                {
                    // Copy errors are only logged; the outcome is decided later by dbReplaced.
                    log.warn(log.eApp.vList, "Error replacing db's" + exc.Message);
                }

                try
                {
                    log.info(log.eApp.vList, "Updating hanger images");
                    ZipFile.ExtractToDirectory(partImagesZipPath, partImageBase);

                    if (!Directory.Exists(partImageNew))
                    {
                        Directory.CreateDirectory(partImageNew);
                    }

                    // Maps each extracted image from the temp base into the stock images folder,
                    // e.g. <temp>\hangers\h1.png becomes <stock>\images\hangers\h1.png,
                    // overwriting any existing file.
                    foreach (string partImage in Directory.GetFiles(partImageBase + "\\hangers", "*.*", SearchOption.TopDirectoryOnly))
                    {
                        string newImagePath = partImage.Replace(partImageBase, configNameSpace.config_vList.vikingStockListingData + "\\images");
                        File.Copy(partImage, newImagePath, true);
                    }
                    log.info(log.eApp.vList, "Updating hanger images done");
                }
                catch (Exception exc)
                {
                    // Image failures are logged and do not change the return value.
                    log.warn(log.eApp.vList, "Error updating hangers " + exc.Message);
                }

                string dbNewPath_txtValue;

                // Read outside the try blocks, so a missing or unreadable note throws to the
                // caller.
                dbNewPath_txtValue = File.ReadAllText(dbNewPath_txt);

                if (dbReplaced && File.Exists(dbOld))
                {
                    // The informational popup is suppressed when the process command line contains
                    // "test".
                    if (fileExists && !Environment.CommandLine.ToLower().Contains("test"))
                    {
                        MsgBox.Show("An updated Viking parts database has been downloaded and will be merged into your parts database." + Environment.NewLine + dbNewPath_txtValue, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }

                    log.info(log.eApp.vList, "Updated :" + dbOld);
                    return 0;

                }
                else
                {
                    log.warn(log.eApp.vList, "NOT updated :" + dbOld);
                    MsgBox.Show("Parts database from Viking has NOT been updated.", MessageBoxButtons.OK, MessageBoxIcon.Information);

                }

                


             }
            else
            {
                log.warn(log.eApp.vList, "File was not found:" + dbNewPath);
            }

            return 1;



        }



        




    }
}
