/*
 * Refreshes the local components market database from a download. getSupportData_Components asks
 * BelsaVia.supportData.getSupportData to fetch it and, only when that returns 0, calls
 * processComponents. processComponents unzips the archive in the temp folder, keeps the current
 * master database as a .bak copy, overwrites the master with the new file and shows the change
 * notes. Both methods return 0 on success and 1 otherwise.
 */
using System;
using System.Linq;
using System.IO.Compression;
using System.Data.SQLite;
using System.IO;
using System.Windows;
using System.Windows.Forms;

using BelsaVia;
using ZenbeRel;
using configNameSpace;
using Application = System.Windows.Application;
using MessageBox = System.Windows.Forms.MessageBox;

namespace vCalcData
{
    internal static class supportDataHA {
        public static int getSupportData_Components(bool runningOnDesktop ) {


            string componentMarketDb = configHA.vCalcProgramData +@"\data\"+ configHA.componentsMarketDb + ".vdb";
            // A nonzero result from the download step returns 1 here without calling
            // processComponents.
            if (BelsaVia.supportData.getSupportData(runningOnDesktop, true, configHA.componentsMarketDbDownload, componentMarketDb) == 0) {
                return processComponents();
            }
            else {
                return 1;
            }

        }

        private static int processComponents() {


            log.info(BelsaVia.log.eApp.vApp, "Updating components");

            var zippedDb = configCommon.vikingProgramDataTemp + @"\" + configHA.componentsMarketDbDownload + ".zip";
            var unzippedDb = configCommon.vikingProgramDataTemp + @"\" + configHA.componentsMarketDb + ".vdb";
            var changesText = configCommon.vikingProgramDataTemp + @"\" + configHA.componentsChangesText;

            var masterDbFolder = configHA.vCalcProgramData + @"data";
            var masterDbName = masterDbFolder + @"\" + configHA.componentsMarketDb + ".vdb";

            // unzip the downloaded db, over the files an earlier update left
            if (File.Exists(unzippedDb)) File.Delete(unzippedDb);
            if (File.Exists(changesText)) File.Delete(changesText);
            // The old files are deleted first because ZipFile.ExtractToDirectory throws when a
            // file it would extract already exists.
            ZipFile.ExtractToDirectory(zippedDb, configCommon.vikingProgramDataTemp);

            if (File.Exists(unzippedDb)) {   // if it unzipped correctly 


                // delete backup 
                if (File.Exists(masterDbName + ".bak")) {
                    // Only one backup is kept: the old .bak is removed before the current master
                    // is copied to that name.
                    File.Delete(masterDbName + ".bak");
                }

                // backup
                bool firstTime = (File.Exists(masterDbName));
                // firstTime is true when a master database already existed, so the notice below
                // appears only when an existing database was replaced, not on a first install.
                if (firstTime) {
                    File.Copy(masterDbName, masterDbName + ".bak", true);
                }


                // copy over old, create 
                Directory.CreateDirectory(masterDbFolder);
                File.Copy(unzippedDb, masterDbName, true);

                // The changes text is expected in the same archive; its content is appended to the
                // notice.
                var strChanges =File.ReadAllText(changesText);
                    


                if (File.Exists(masterDbName)) {
                    //updated 

                    if (firstTime) {
                        // A command line containing "test" in any letter case suppresses the modal
                        // dialog.
                        if (!Environment.CommandLine.ToLower().Contains("test")) {
                            MsgBox.Show(
                                res.Str("An updated Viking components database has been downloaded and will be merged into your components database.") +Environment.NewLine+strChanges,

                                MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                        


                    }

                    log.info(BelsaVia.log.eApp.vApp, "Updated :" + masterDbName);

                    return 0;
                }
                else {
                    // Reached only if no master file exists right after the copy.
                    log.warn(BelsaVia.log.eApp.vApp, "NOT updated :" + masterDbName);
                    MsgBox.Show(res.Str("The Viking components database was NOT updated."), MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            else {
                log.warn(BelsaVia.log.eApp.vApp, "File was not found:" + unzippedDb);
            }
            // Returns 1 when the archive held no database or no master file remained after the
            // copy.
            return 1;

        }

    }
}
