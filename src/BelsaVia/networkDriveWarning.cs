using ZenbeRel;
using configNameSpace;
using System.Windows.Forms;
namespace BelsaVia
{
    public static class networkDriveWarning
    {
        private static readonly string baseRegKey = @"Software\Viking\";
        private static string? title;

        /// <summary>
        /// Stored per title under Software\Viking; an empty value means the warning is still shown.
        /// </summary>
        private static string? IgnoreNetworkDriveWarning
        {
            get { return (string?)Regkey.getKey(baseRegKey + title, "ignoreNetworkDriveWarning", "") ?? ""; }
            set { Regkey.setKey(baseRegKey + title, "ignoreNetworkDriveWarning", value??""); }
        }
        /// <summary>
        /// Returns 1 when the user answers No, 0 otherwise; Cancel continues and also stops future
        /// warnings for this title.
        /// </summary>
        public static int ignore(string regTitle, string prjFileName)
        {
            // The title is held in a static field, so concurrent calls with different titles can
            // read each other's setting.
            title = regTitle;
            // see if we have been told to ignore the warning for a network drive
            if (IgnoreNetworkDriveWarning == "" && CheckFilePath.PathIsNetworkPath(prjFileName))
            {
                // warn the user about network drives
                DialogResult dr = MsgBox.Show(res.Str("The file you are trying to open is located on a network share.\nThis may cause a problem when opening and saving the file.\nIt is recommended that you copy the file to a local folder and open from the local folder.\n\nClick cancel to ignore this message in the future.\n\nDo you wish to continue?"),
                    MessageBoxButtons.YesNoCancel, MessageBoxIcon.Information);
                if (dr == DialogResult.No)
                    return 1;

                if (dr == DialogResult.Cancel)
                    IgnoreNetworkDriveWarning = "Y";

                return 0; // ok to continue unless cancel
            }

            return 0; // already ignored or not a network drive so ok to continue
        }

        /// <summary>
        /// Same rules as ignore, but for saving; both share the same stored setting per title.
        /// </summary>
        public static int ignoreSaveAs(string regTitle, string prjFileName)
        {
            title = regTitle;
            // see if we have been told to ignore the warning for a network drive
            if (IgnoreNetworkDriveWarning == "" && CheckFilePath.PathIsNetworkPath(prjFileName))
            {
                // warn the user about network drives
                DialogResult dr = MsgBox.Show(res.Str("You are saving to a network share.\nThis may cause a problem when opening and saving the file.\nIt is recommended that you save to a local folder and open from the local folder.\nClick cancel to ignore this message in the future.\n\nDo you wish to continue?"),
                    MessageBoxButtons.YesNoCancel, MessageBoxIcon.Information);
                if (dr == DialogResult.No)
                    return 1;

                if (dr == DialogResult.Cancel)
                    IgnoreNetworkDriveWarning = "Y";
                return 0; // ok to continue unless cancel
            }
            return 0; // already ignored or not a network drive so ok to continue
        }
    }
}
