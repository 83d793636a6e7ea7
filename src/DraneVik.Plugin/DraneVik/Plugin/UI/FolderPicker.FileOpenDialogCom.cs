/*
 * The rest of FolderPicker: the shell's file-open dialog class (CLSID_FileOpenDialog), made through
 * COM and used through IFileOpenDialog to pick a folder.
 */
using System.Runtime.InteropServices;

namespace DraneVik.Plugin.UI
{
    public static partial class FolderPicker
    {
        [ComImport]
        [Guid("DC1C5A9C-E88A-4DDE-A5A1-60F82A20AEF7")]
        [ClassInterface(ClassInterfaceType.None)]
        private class FileOpenDialogCom
        {
        }
    }
}
