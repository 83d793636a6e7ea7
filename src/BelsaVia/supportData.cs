/*
 * Keeps locally cached support data in step with versioned files published on a server.
 * getSupportData compares a downloaded .ver file with the version stored in the registry. When
 * they differ or the local target is missing, it downloads the matching .zip into a temp folder
 * and stores the new version. Wrappers such as getVikingPipeTypes and getSupportData_Asc then
 * unpack that data with processPipes or processASC. If unpacking fails, they blank the stored
 * version, so the next run sees a mismatch and downloads again. The temp folder is deleted and
 * recreated at the start of each check, so temp files do not survive across runs.
 */
using System;
using System.IO;
using System.IO.Compression;
using BelsaVia.Network;

namespace BelsaVia
{
    public static class supportData
    {
        /// <summary>
        /// Passes fullPathIsDirectory as true, so a missing pipes folder forces a download even
        /// when the version matches. Processing runs only when getSupportData returns 0, meaning a
        /// new zip was fetched.
        /// </summary>
        public static void getVikingPipeTypes()
        {
            if (getSupportData(false, false, "pipes", configNameSpace.configCommon.vikingConfigPipes, true) == 0)
            {
                try
                {
                    processPipes();
                }
                catch (Exception ex)
                {
                    // The new version was already saved by getSupportData, so clearing it here
                    // makes the next check treat the data as out of date.
                    Regkey.setKeyLU("lastVersion_pipes", "", "Server");
                    log.fatal(log.eApp.BelsaVia, "Unable to update Viking Pipe Types - " + ex.Message, true);
                }
            }
        }



        /// <summary>
        /// Downloads pipes.zip into the temp folder and removes the top-level files in the viking
        /// pipes folder. It then extracts the archive there; subfolders are left alone. Extraction
        /// errors are not caught here and propagate to getVikingPipeTypes.
        /// </summary>
        public static void processPipes()  // downloaded the new data if there was any
        {
            log.info(log.eApp.BelsaVia, "Updating Viking Pipe Types");

            string zipPath = configNameSpace.configCommon.vikingProgramDataTemp + "\\pipes.zip";
            string newPipeFolder = configNameSpace.configCommon.vikingConfigPipes + "\\viking"; // this should already exist after installation.

            // 2. Download the ZIP file
            if (http.getFile(configNameSpace.configCommon.DigitalSolutionsSupportData + "pipes.zip", zipPath) != 0)
            {
                log.warn(log.eApp.BelsaVia, "File was not downloaded:" + configNameSpace.configCommon.DigitalSolutionsSupportData + "pipes.zip");
                return;
            }

            // 4. Delete all files in the folder
            try
            {
                // Files are removed before extraction because ExtractToDirectory throws when an
                // entry's file already exists. A delete error is logged, but extraction is still
                // attempted.
                if (Directory.Exists(newPipeFolder))
                {
                    string[] files = Directory.GetFiles(newPipeFolder);

                    foreach (string file in files)
                    {
                        File.Delete(file);
                        log.info(log.eApp.BelsaVia, "Deleted: " + file);
                    }

                    log.info(log.eApp.BelsaVia, "All files Viking config pipes deleted successfully.");
                }
                else
                {
                    // Execution continues after this message; ExtractToDirectory creates the
                    // missing folder itself.
                    log.fatal(log.eApp.BelsaVia, newPipeFolder + " does not exist, try re-installing.", true);
                }
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.BelsaVia, "An error occurred while updating Viking pipe types: " + ex.Message, true);
            }


            // 3. Open the ZIP file to overwrite the local file
            System.IO.Compression.ZipFile.ExtractToDirectory(zipPath, newPipeFolder);

            // An archive with no top-level files leaves the folder empty, and that case is logged
            // as not updated.
            if ((Directory.GetFiles(newPipeFolder).Length != 0))
            {
                log.info(log.eApp.BelsaVia, "Updated :" + newPipeFolder);
                }
            else
            {
                log.warn(log.eApp.BelsaVia, "NOT updated :" + newPipeFolder);
            }



        }



        /// <summary>
        /// Returns the result of processASC: 0 for updated, 1 to 3 for failures. It returns 2
        /// whenever getSupportData fetched nothing new, whatever its code was.
        /// </summary>
        public static int getSupportData_Asc(bool runningOnDesktop)
        {
            string data_ext;

            data_ext = "asc"; // server's ".ver" and ".zip" file extension

            int rv = getSupportData(runningOnDesktop, false, data_ext, configNameSpace.configCommon.vikingSupportDataASC);


            if (rv == 0)
            {
                int ascRv = 1;
                // ascRv starts at 1, so if processASC throws, the finally block still clears the
                // stored version before the exception propagates.
                try { ascRv = processASC(); }
                finally { if (ascRv != 0) Regkey.setKeyLU("lastVersion_" + data_ext, "", "Server"); }
                return (ascRv);
            }
            return (2);
        }

        public static int getSupportData_CAA2(bool runningOnDesktop)
        {
            return 1;
        }



        /// <summary>
        /// Mirrors getSupportData with a separate server base and environment variable name. It
        /// stores its version under "lastVersion_" plus fileName plus "2", always writes the
        /// version file as vlist.ver, and catches no exceptions. It returns 3 when the version
        /// fetch reports 3, 1 when the zip download fails, 0 when a new zip was downloaded and its
        /// version saved, and 2 otherwise.
        /// </summary>
        public static int getSupportData_JALTATOR(bool runningOnDesktop, bool processOnDesktop, string fileName, string fullPathToCheck)
        {
            string localFile;   // per-user data files

            int Rv = 0;

            // make viking data folders if they do not exist
            if (Directory.Exists(configNameSpace.configCommon.vikingProgramDataTemp))
                Directory.Delete(configNameSpace.configCommon.vikingProgramDataTemp, true);
            // Deleting and recreating the temp folder means only this call's downloads are present
            // in it afterwards.
            Directory.CreateDirectory(configNameSpace.configCommon.vikingProgramDataTemp);

            if (!Directory.Exists(configNameSpace.configCommon.vikingSupportData))
                Directory.CreateDirectory(configNameSpace.configCommon.vikingSupportData);

            Boolean downloadNeeded = !(File.Exists(fullPathToCheck));

            // The check runs unless the code is running on the desktop with desktop processing
            // turned off.
            if ((runningOnDesktop && processOnDesktop) || !runningOnDesktop)
            {
                localFile = configNameSpace.configCommon.vikingProgramDataTemp + "\\vlist.ver"; // checking if there's an updated version of the .zip since last time?

                Rv = http.getFileFromEnvOrDownload("VIKING_VLIST_DATA", fileName+".ver", configNameSpace.configCommon.DigitalSolutionsSupportDataVList + fileName + ".ver", localFile);
                if (Rv == 3) return 3; // something is wrong, and we should exit silently

                if (Rv == 0)
                {
                    var lastVersion = (string)Regkey.getKeyLU("lastVersion_"+fileName+"2", null, "Server");

                    string newVersion = File.ReadAllText(localFile);

                    if (lastVersion != newVersion || downloadNeeded)
                    {
                        // version was updated, so download the ".zip"

                        localFile = configNameSpace.configCommon.vikingProgramDataTemp + "\\" + fileName + ".zip";
                        if (http.getFileFromEnvOrDownload("VIKING_VLIST_DATA", fileName+".zip", configNameSpace.configCommon.DigitalSolutionsSupportDataVList + fileName + ".zip", localFile) != 0)
                        {
                            log.warn(log.eApp.BelsaVia, "File was not downloaded:" + configNameSpace.configCommon.DigitalSolutionsSupportDataVList + fileName + ".zip");
                            return 1;
                        }
                        // successfully downloaded the new ".zip"
                        log.warn(log.eApp.BelsaVia, "File was downloaded:" + configNameSpace.configCommon.DigitalSolutionsSupportDataVList + fileName + ".zip");

                        Regkey.setKeyLU("lastVersion_"+fileName+"2", newVersion, "Server");
                        return 0;
                    }
                }

            }
            return 2;
        }




        /// <summary>
        /// Return codes: 0 means a new zip sits in the temp folder and its version is stored; 1
        /// means the zip download failed; 3 means the version fetch returned 3. Anything else,
        /// including an up-to-date version or a caught exception, gives 2. For example, with "v5"
        /// stored and "v6" on the server, the zip is fetched, "v6" is stored, and 0 is returned.
        /// The next call finds the versions equal and returns 2, provided the target still exists.
        /// </summary>
        public static int getSupportData(bool runningOnDesktop, bool processOnDesktop, string fileName, string fullPathToCheck, bool fullPathIsDirectory = false)
        {
            // This procedure is run on each computer that uses this library.
            string localFile;   // per-user data files

            int Rv = 0;

            try
            {
                // make viking data folders if they do not exist
                if (!Directory.Exists(configNameSpace.configCommon.vikingSupportData))
                    Directory.CreateDirectory(configNameSpace.configCommon.vikingSupportData);

                if (Directory.Exists(configNameSpace.configCommon.vikingProgramDataTemp))
                    Directory.Delete(configNameSpace.configCommon.vikingProgramDataTemp, true);
                Directory.CreateDirectory(configNameSpace.configCommon.vikingProgramDataTemp);

                Boolean downloadNeeded = !(File.Exists(fullPathToCheck));

                // With fullPathIsDirectory set, the presence of a folder decides whether a
                // download is forced, instead of a file.
                if (fullPathIsDirectory) { downloadNeeded = !(Directory.Exists(fullPathToCheck)); }

                if ((runningOnDesktop && processOnDesktop) || !runningOnDesktop)
                {

                    localFile = configNameSpace.configCommon.vikingProgramDataTemp + "\\" + fileName + ".ver"; // checking if there's an updated version of the .zip since last time?

                    Rv = http.getFileFromEnvOrDownload("VIKING_VCALC_DATA", fileName+".ver", configNameSpace.configCommon.DigitalSolutionsSupportData + fileName + ".ver", localFile);
                    if (Rv == 3) return 3; // something is wrong, and we should exit silently

                    if (Rv == 0)
                    {
                        var lastVersion = (string)Regkey.getKeyLU("lastVersion_"+fileName, null, "Server");

                        string newVersion = File.ReadAllText(localFile);

                        // The versions are compared as exact text, so any difference in the .ver
                        // content, including whitespace, triggers a download.
                        if (lastVersion != newVersion || downloadNeeded)
                        {
                            // version was updated, so download the ".zip"

                            localFile = configNameSpace.configCommon.vikingProgramDataTemp + "\\" + fileName + ".zip";
                            if (http.getFileFromEnvOrDownload("VIKING_VCALC_DATA", fileName+".zip", configNameSpace.configCommon.DigitalSolutionsSupportData + fileName + ".zip", localFile) != 0)
                            {
                                log.warn(log.eApp.BelsaVia, "File was not downloaded:" + configNameSpace.configCommon.DigitalSolutionsSupportData + fileName + ".zip");
                                return 1;
                            }
                            // successfully downloaded the new ".zip"
                            log.warn(log.eApp.BelsaVia, "File was downloaded:" + configNameSpace.configCommon.DigitalSolutionsSupportData + fileName + ".zip");

                            // The version is recorded before the caller unpacks the zip, which is
                            // why callers clear it again when processing fails.
                            Regkey.setKeyLU("lastVersion_"+fileName, newVersion, "Server");
                            return 0;
                        }
                    }
                }

            }
            catch (Exception exMain)
            {
                // The first call logs the detail with false as its last argument; the second
                // passes true with the user-facing advice.
                log.fatal(log.eApp.BelsaVia, "Downloading of support data failed." + exMain.Message, false);
                log.fatal(log.eApp.BelsaVia, "Downloading of support data failed. The application may not run properly or may be using old data." + Environment.NewLine + Environment.NewLine + "Please send an e-mail to support@helpdesk.example with a zip of the folder c:\\programData\\Viking\\logs.", true);
            }

            return 2;
        }

        /// <summary>
        /// Returns 0 when the copied file exists, 1 when the download fails, 2 when the copy is
        /// missing afterwards, and 3 when the archive did not produce asc.js.
        /// </summary>
        private static int processASC()
        {
            log.info(log.eApp.BelsaVia, "Updating ASC");

            string zipPath = configNameSpace.configCommon.vikingProgramDataTemp + "\\asc.zip";
            string tempFile = configNameSpace.configCommon.vikingProgramDataTemp + "\\asc.js";
            string localFile = configNameSpace.configCommon.vikingSupportDataASC;

            // 2. Download the ZIP file
            if (http.getFile(configNameSpace.configCommon.DigitalSolutionsSupportData + "asc.zip", zipPath) != 0)
            {
                log.warn(log.eApp.BelsaVia, "File was not downloaded:" + configNameSpace.configCommon.DigitalSolutionsSupportData + "asc.zip");
                return 1;
            }

            // 3. Open the ZIP file to overwrite the local file
            if (File.Exists(tempFile))
            {
                // Removing the old asc.js ensures the existence check below reflects this archive,
                // and it avoids ExtractToDirectory failing on an existing file.
                File.Delete(tempFile);
            }
            ZipFile.ExtractToDirectory(zipPath, configNameSpace.configCommon.vikingProgramDataTemp);

            if (File.Exists(tempFile))
            {
                // Copying with overwrite set to true replaces the existing support file.
                File.Copy(tempFile, localFile, true);

                if (File.Exists(localFile))
                {
                    log.info(log.eApp.BelsaVia, "Updated :" + localFile);

                    return (0);
                }
                else
                {
                    log.warn(log.eApp.BelsaVia, "NOT updated :" + localFile);
                    return (2);
                }
            }
            else
            {
                log.warn(log.eApp.BelsaVia, "File was not found:" + tempFile);
                return 3;
            }
        }
    }
}
