/*
 * Gathers small helpers around network and UI needs. Branch names are read and written through the
 * registry, and branch lists are fetched once over HTTP and cached in static fields. An update
 * check downloads a version file on its own thread; avail waits briefly for that result, compares
 * it once and caches the answer. There is also a network-path test through the Windows shell API
 * and message-box wrappers with a fixed caption.
 */
using Microsoft.IdentityModel.Tokens;

using Newtonsoft.Json;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Forms;

using configNameSpace;



using BelsaVia.Network;


namespace BelsaVia
{
    public class CYNOTORBranch
    {
        private static readonly string key = "Common\\EmailOptions";

        /// <summary>
        /// Both selections are stored per user under the EmailOptions key. BranchVFS falls back to
        /// a fixed default name when unset.
        /// </summary>
        public static string? Branch { get => (string?)Regkey.getKeyLU("branch","", key); set => Regkey.setKeyLU("branch", value, key); }

        public static string? BranchVFS { get => (string?)Regkey.getKeyLU("branchVFS", "Chicago, IL", key); set => Regkey.setKeyLU("branchVFS", value, key); }

        public static List<string>? Branches = null;

        public static List<string>? BranchesVFS = null;

        public class BranchResponse
        {
            public string? name { get; set; }
        }


        public static List<string>? getBranches()
        {
            // A list is cached after the first successful fetch. A null response is not cached, so
            // the next call tries the request again.
            if (Branches != null) return Branches;

            string? json = http.get(configCommon.DigitalSolutionsWorld);

            if (json == null)
            {
                return null;
            }
            else
            {
                // Each response object contributes only its name field, in the order received.
                Branches = JsonConvert.DeserializeObject<List<BranchResponse>>(json)!.Select(x => x.name!).ToList();
                return Branches;
            }
        }

        public static List<string>? getVFSBranches()
        {
            if (BranchesVFS != null) return BranchesVFS;

            string? json = http.get(configCommon.getVFSLocations);

            if (json == null)
            {
                return null;
            }
            else
            {
                BranchesVFS = JsonConvert.DeserializeObject<List<BranchResponse>>(json)!.Select(x => x.name!).ToList();
                return BranchesVFS;
            }
        }
    }



    public static class CheckFilePath
    {
        private static bool isOnNetworkShare(string fullPath)
        {
            return PathIsNetworkPath(fullPath);
        }

        /// <summary>
        /// The shell function reports whether the path names a network resource, such as a UNC path
        /// or a mapped drive.
        /// </summary>
        [DllImport("shlwapi.dll")]
        public static extern bool PathIsNetworkPath(string pszPath);

    }//end class

    public static class CheckForUpdate
    {

        public static bool isAvailable => avail();

        private static readonly string localVersion = Assembly.GetExecutingAssembly().GetName().Version!.ToString();
        private static string serverVersion = "--";
        private static bool compareDone = false;
        private static bool compare = false;

        private static bool avail()
        {
            if (!compareDone)
            {
                // Waits at most four times 330 ms, about 1.3 s, for checkForUpdate to fill
                // serverVersion. The result is then computed once and cached, so a version that
                // arrives later is never considered.
                for (int i = 0; i < 4; i++ )
                {
                    if (serverVersion == "--")
                    {
                        log.info(log.eApp.BelsaVia, "avail serverVersion ==" + serverVersion);
                        Thread.Sleep(330);
                    }
                }
                log.info(log.eApp.BelsaVia, "Local Ver:" + localVersion + " Server Ver:" + serverVersion + " Compare=" + string.Compare(serverVersion, localVersion, StringComparison.OrdinalIgnoreCase).ToString());
                compareDone = true;
                if (Version.TryParse(serverVersion.Trim(), out Version? server) && Version.TryParse(localVersion, out Version? local))
                    compare = server > local;
                else
                    compare = string.Compare(serverVersion, localVersion, StringComparison.OrdinalIgnoreCase) > 0;
            }
            return compare;
        }

        public static void startCheck(Action? callBack = null)
        {
            // The thread is not marked as background, so it can hold the process open until the
            // download returns.
            new Thread(() =>
            {
                checkForUpdate(callBack);
            }).Start();
        }

        private static void checkForUpdate(Action? callBack)
        {
            try
            {
                string downloadUrl = configCommon.DigitalSolutionsDownloads;
                log.info(log.eApp.BelsaVia, "CheckForUpdate");

                if (serverVersion == "--")
                {
                    string? localFile = configCommon.vikingProgramDataTemp + "\\update.ver";

                    int res = http.getFileFromEnvOrDownload("ZENVIZO_VLIST_DATA","update.ver", downloadUrl + "update.ver", localFile);

                    // A result of 3 returns inside the try, so callBack is not invoked in that
                    // case. Every other result, and any exception, still reaches the callback on
                    // this worker thread.
                    if (res == 3) //suppressed
                    {
                        return;
                    }

                    if (res == 0)
                    {
                        serverVersion = File.ReadAllText(localFile);
                        log.info(log.eApp.BelsaVia, "CheckForUpdate " + serverVersion);
                    }
                    else 
                    {
                        log.info(log.eApp.BelsaVia, "CheckForUpdate failed " + serverVersion);
                    }
                }
            }
            catch { }

            if(callBack != null)
            {
                callBack();
            }
        }
    }

    public static class MsgBox
    {

        /// <summary>
        /// The default new MessageBoxButtons() is 0, which is OK. Every box uses the same caption.
        /// </summary>
        public static DialogResult Show(string message, MessageBoxButtons btns = new MessageBoxButtons(), MessageBoxIcon icon = MessageBoxIcon.Information)
        {
            return  System.Windows.Forms.MessageBox.Show(message, "Zenvizo", btns, icon);
        }

        public enum msgButtons { OK = MessageBoxButtons.OK, YesNo = MessageBoxButtons.YesNo }
        public enum msgImage { Error = MessageBoxIcon.Error, Question = MessageBoxIcon.Question }
        /// <summary>
        /// The enum values are the WinForms values themselves, so the casts map them one to one.
        /// </summary>
        public static DialogResult Show(string message, msgButtons btns, msgImage img) => Show(message, (MessageBoxButtons)btns, (MessageBoxIcon)img);
    }
}
