/*
 * Packages the current project and its PDF into an e-mail request and posts it to a configured
 * mail endpoint. create hides the shared progress window and builds a fresh Payload holding the
 * self-only flag, display units, version and one EmailOptions entry read from the shared e-mail
 * settings. It writes that payload as JSON beside the project, zips the PDF with the project file,
 * posts both files and reports the HTTP outcome. The JSON and the zip are deleted after the post
 * whether it succeeds or throws.
 */
using PDFCommon;
using vList;
using vList.ReportManager;

namespace vReportsNamespace;

internal static class BuildForEmail
{
    /// <summary>
    /// Hides ReportManager's progress window on that window's own thread; it does nothing if the
    /// manager has already cleared qt, and it ignores any error.
    /// </summary>
    static void hideProgress()
    {
        try { var qt = vList.ReportManager.ReportManager.qt; qt?.Dispatcher.Invoke(() => qt.Visibility = Visibility.Collapsed); }
        catch { }
    }

    //*********************************************************************************************************************
    #region BuildForEmail
    //*********************************************************************************************************************
    public static Payload payload = new();

    public static void create(string prjFileName, bool isSelfOnly = false)
    {
        hideProgress();

        string response, pdfPath = null, prjPath = null;
        HttpStatusCode statusCode;
        Dictionary<string, string> filePaths = new();
        try
        {
            log.warn(log.eApp.reportmanager, "BuildForEmail start");
            // Replacing the payload on every call means the single key 0 that insert_EmailOptions
            // adds never collides with an earlier call's entry.
            payload = new Payload { selfOnly = isSelfOnly };
            // Records the action with D when Options.opt.source is data and R otherwise, the
            // report type, and emailself or emailquote according to isSelfOnly.
            new BelsaVia.Network.Tracking(vList.ReportManager.Report.TrackingId,
                Options.opt.source == Options.eSource.data ? "D" : "R",
                Options.opt.reportType.ToString(),
                isSelfOnly ? "emailself" : "emailquote",
                Options.opt.trackingProjectPath);

            insert_version();
            insert_EmailOptions();

            string updated_project = Newtonsoft.Json.JsonConvert.SerializeObject(payload);
            // The JSON goes beside the project with the extension swapped, e.g. jobs\a.prj becomes
            // jobs\a.json.
            prjPath= System.IO.Path.ChangeExtension(prjFileName, ".json");
            File.WriteAllText(prjPath, updated_project);
            
            // pdfPath holds the zip path that compress returns, and that zip is what gets sent
            // under the pdf key.
            pdfPath = compress(Options.opt.pdfName, prjFileName);

            filePaths = new Dictionary<string, string>
            {
                { "project", prjPath },
                { "pdf", pdfPath }
            };
        }
        catch (Exception ex)
        {
            log.fatal(log.eApp.dlls, res.Str("Error creating e-mail request: " + ex.Message));
            // Only the JSON is removed here, and the method returns without posting.
            deleteTemp(prjPath);
            return;
        }
        try
        {

            // postFiles returns the body and sets statusCode; both are read only after this try
            // completes, because the catch returns.
            response = BelsaVia.Network.Network.postFiles(configNameSpace.configCommon.DigitalSolutionsVListMail, out statusCode, filePaths);
        }
        catch (Exception ex)
        {
            log.fatal(log.eApp.dlls, res.Str("Error sending e-mail request: " + ex.Message));
            return;
        }
        finally
        {
            // The finally also runs after the catch's return, so the zip and the JSON are removed
            // whether or not the post threw.
            if (pdfPath != null && File.Exists(pdfPath))
            {
                File.Delete(pdfPath);
            }

            if (prjPath != null && File.Exists(prjPath))
            {
                File.Delete(prjPath);
            }
        }

        if (statusCode == HttpStatusCode.OK)
        {
            MsgBox.Show("E-mail request processed.", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        else if (statusCode == HttpStatusCode.UnprocessableEntity)
        {
            // A 422 body is read as a map from key to a list of messages; each message becomes one
            // line with the literal prefix options.0. removed, and an empty map shows nothing.
            Dictionary<string, List<string>> errors = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, List<string>>>(response);
            if (errors.Count > 0)
            {
                var msg = "";
                foreach (string key in errors.Keys)
                {
                    foreach (string message in errors[key])
                    {
                        msg += message.Replace("options.0. ", "") + Environment.NewLine;
                    }
                }
                MsgBox.Show(msg, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        else
        {
            // Any other status is only logged and is not shown to the user.
            log.fatal(log.eApp.dlls, res.Str("Unexpected response from server: " + response));
        }
    }

    /// <summary>
    /// Builds the zip next to the project, with the same name and a .zip extension, from copies
    /// made in a vListEmail temp folder; the entries are named by file name only, without
    /// directories.
    /// </summary>
    static string compress(string fileName, string prjFileName)
    {
        string zipPath = System.IO.Path.ChangeExtension(prjFileName, ".zip");
        string tempDir = Path.Combine(Path.GetTempPath(), "vListEmail");
        Directory.CreateDirectory(tempDir);

        string pdfEntryName = new System.IO.FileInfo(fileName).Name;
        string jsonEntryName = new System.IO.FileInfo(prjFileName).Name;

        string tempPdf  = Path.Combine(tempDir, pdfEntryName);
        string tempJson = Path.Combine(tempDir, jsonEntryName);

        try
        {
            copyShared(fileName, tempPdf);
            copyShared(prjFileName, tempJson);

            // These using declarations end with the try block, so the archive is written and
            // closed before the finally deletes the temp copies it read from.
            using var zipStream = new FileStream(zipPath, FileMode.Create);
            using var archive = new System.IO.Compression.ZipArchive(zipStream, System.IO.Compression.ZipArchiveMode.Create);
            System.IO.Compression.ZipFileExtensions.CreateEntryFromFile(archive, tempPdf, pdfEntryName);
            System.IO.Compression.ZipFileExtensions.CreateEntryFromFile(archive, tempJson, jsonEntryName);
        }
        finally
        {
            deleteTemp(tempPdf);
            deleteTemp(tempJson);
        }

        return zipPath;
    }

    static void copyShared(string source, string dest)
    {
        // Deleting dest first removes a ReadOnly copy left by an earlier run, which would
        // otherwise make the overwriting copy fail.
        deleteTemp(dest);
        try
        {
            File.Copy(source, dest, true);
        }
        catch (IOException)
        {
            // After an IOException the source is reopened with ReadWrite and Delete sharing, so it
            // can be read while another handle holds it open.
            using var src = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var dst = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None);
            src.CopyTo(dst);
        }
        // The copy is marked ReadOnly, which is why deleteTemp resets the attributes to Normal
        // before deleting.
        File.SetAttributes(dest, FileAttributes.ReadOnly);
    }

    static void deleteTemp(string path)
    {
        // Failures are logged as warnings and never thrown, so cleanup inside finally blocks
        // cannot replace the original exception.
        try { if (System.IO.File.Exists(path)) { System.IO.File.SetAttributes(path, System.IO.FileAttributes.Normal); System.IO.File.Delete(path); } }
        catch (Exception ex) { log.warn(log.eApp.reportmanager, "Could not delete temp file: " + ex.Message); }
    }

    public static string name(string prjFileName)
    {
        // Gives the absolute path with the extension replaced by .json, e.g. a.prj in the working
        // folder gives that folder's a.json.
        string fullFileName = new FileInfo(prjFileName).FullName;
        string ext = new System.IO.FileInfo(prjFileName).Extension;
        return fullFileName.Substring(0, fullFileName.Length - ext.Length) + ".json";
    }

    //*********************************************************************************************************************
    #region Payload
    //*********************************************************************************************************************
    public class EmailOptions
    {
        public string FirstName { get => BelsaVia.VikingEmail.Options.FirstName; }
        public string LastName { get => BelsaVia.VikingEmail.Options.LastName; }
        public string Email { get => BelsaVia.VikingEmail.Options.Email; }
        public string Company { get => BelsaVia.VikingEmail.Options.Company; }
        public string Branch { get => BelsaVia.CYNOTORBranch.BranchVFS; }
        /// <summary>
        /// This is a field, unlike the properties above: the phone is copied when the entry is
        /// constructed, while the others are read from the shared settings each time they are
        /// serialized.
        /// </summary>
        public string PhoneNumber = BelsaVia.VikingEmail.Options.Phone;
    }
    public class Payload
    {
        public bool selfOnly = false;
        /// <summary>
        /// Computed on each read, so the serialized units follow the metric setting at the moment
        /// of serialization.
        /// </summary>
        public string displayUnits { get => BelsaVia.ConvertMetricImperial.isMetric ? "metric" : "imperial"; }
        /// <summary>
        /// Keyed by number; insert_EmailOptions adds one entry, at key 0.
        /// </summary>
        public Dictionary<long, EmailOptions> emailOptions = new();
        public Dictionary<string, string> version = new();
    }
    static void insert_EmailOptions()
    {
        payload.emailOptions.Add(0, new());
    }
    static void insert_version()
    {
        // The value is a fixed prefix followed by the executing assembly's version string.
        payload.version.Add("version", "vList " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());
    }
    #endregion
    //*********************************************************************************************************************
    #endregion
}
