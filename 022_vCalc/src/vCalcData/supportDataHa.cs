/*
 * Downloads the components market database through BelsaVia.supportData.getSupportData and, if
 * that returns 0, installs it into the vCalc program data folder. Installing unpacks the
 * downloaded zip in the temp folder, backs up the current database to .bak, copies the new file
 * over it and shows the change notes from the archive. Both methods return 0 on success and 1
 * otherwise.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using configNameSpace;

namespace vCalcData
{
  internal static class supportDataHA
  {
    public static int getSupportData_Components(bool runningOnDesktop)
    {
      // The download is treated as failed (1) unless getSupportData returns 0; only then does
      // processComponents run.
      string dbPath = configHA.vCalcProgramData + "\\data\\" + configHA.componentsMarketDb + ".vdb";

      int returnVal = BelsaVia.supportData.getSupportData(runningOnDesktop, true, configHA.componentsMarketDbDownload, dbPath, false);
      if (returnVal == 0)
        return processComponents();

      return 1;
    }

    private static int processComponents()
    {
      BelsaVia.log.info(BelsaVia.log.eApp.vc, "Updating components");

      string source = configCommon.vikingProgramDataTemp + "\\" + configHA.componentsMarketDbDownload + ".zip";
      string unzippedFile = configCommon.vikingProgramDataTemp + "\\" + configHA.componentsMarketDb + ".vdb";
      string localCopyFile = configCommon.vikingProgramDataTemp + "\\" + configHA.componentsChangesText;

      string dataPath = configHA.vCalcProgramData + "data";
      string targetFile = dataPath + "\\" + configHA.componentsMarketDb + ".vdb";

      // Old extracted files are deleted first because ExtractToDirectory throws if a file it would
      // write already exists.
      if (File.Exists(unzippedFile))
        File.Delete(unzippedFile);
      if (File.Exists(localCopyFile))
        File.Delete(localCopyFile);

      ZipFile.ExtractToDirectory(source, configCommon.vikingProgramDataTemp);
      if (!File.Exists(unzippedFile))
      {
        BelsaVia.log.warn(BelsaVia.log.eApp.vc, "File was not found:" + unzippedFile);
        return 1;
      }

      // Only one backup is kept: any older .bak is removed, then the current database is copied
      // over it before being replaced.
      if (File.Exists(targetFile + ".bak"))
        File.Delete(targetFile + ".bak");
      bool doesTargetFileExist = File.Exists(targetFile);
      if (doesTargetFileExist)
        File.Copy(targetFile, targetFile + ".bak", true);

      // Creates the data folder if needed, so the copy below works on a first install with no
      // existing database.
      Directory.CreateDirectory(dataPath);

      File.Copy(unzippedFile, targetFile, true);
      // The changes text is expected in the same zip; if it is absent, ReadAllText throws.
      string strChanges = File.ReadAllText(localCopyFile);

      if (File.Exists(targetFile))
      {
        // The notice appears only when an earlier database was replaced, and never when the
        // process command line contains "test".
        if (doesTargetFileExist && !Environment.CommandLine.ToLower().Contains("test"))
          BelsaVia.MsgBox.Show(ZenbeRel.res.Str("An updated Viking components database has been downloaded and will be merged into your components database.") + Environment.NewLine + strChanges, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);

        BelsaVia.log.info(BelsaVia.log.eApp.vc, "Updated :" + targetFile);
        return 0;
      }
      else
      {
        BelsaVia.log.warn(BelsaVia.log.eApp.vc, "NOT updated :" + targetFile);
        BelsaVia.MsgBox.Show(ZenbeRel.res.Str("The Viking components database was NOT updated."), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
      }

      return 1;
    }
  }
}
