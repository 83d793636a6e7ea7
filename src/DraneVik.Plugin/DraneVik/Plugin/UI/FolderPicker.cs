/*
 * Shows the Windows common open dialog in folder-picking mode through COM interop and returns the
 * chosen folder's file-system path, or null on cancel. The dialog object is created, configured
 * with option flags, an optional start folder and a title, then shown modally over the owner
 * window. The result item's display name is copied into a managed string, and both the native
 * string and the COM object are released in finally blocks.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace DraneVik.Plugin.UI
{
    /// <summary>Trình chọn thư mục DÙNG CHUNG cho cả plugin (hộp thoại
    /// IFileOpenDialog chuẩn, chỉ chọn thư mục).</summary>
    public static partial class FolderPicker
    {
        /// <summary>
        /// Option bits are OR-ed into the dialog's current options, so its existing defaults are
        /// kept.
        /// </summary>
        private const uint FosNoChangeDir = 8, FosPickFolders = 32,
                           FosForceFileSystem = 64, FosPathMustExist = 2048;
        private const uint SigdnFileSysPath = 0x80058000;

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHCreateItemFromParsingName(
            string path, IntPtr bindCtx, [MarshalAs(UnmanagedType.LPStruct)] Guid riid, out IShellItem item);

        /// <summary>Hiện hộp thoại chọn thư mục; trả null nếu người dùng huỷ.</summary>
        public static string Pick(Window owner, string title, string initial = null)
        {
            // The COM object must be released on every path, which the outer finally does even
            // when Show or GetResult throws.
            var dlg = (IFileOpenDialog)new FileOpenDialogCom();
            try
            {
                dlg.GetOptions(out uint opts);
                dlg.SetOptions(opts | FosPickFolders | FosForceFileSystem
                    | FosPathMustExist | FosNoChangeDir);
                dlg.SetTitle(title);
                // A start folder is set only when the path is non-empty, exists on disk and parses
                // into a shell item with a zero HRESULT. Otherwise the dialog opens where it
                // chooses.
                if (!string.IsNullOrEmpty(initial) && System.IO.Directory.Exists(initial)
                    && SHCreateItemFromParsingName(initial, IntPtr.Zero,
                        typeof(IShellItem).GUID, out var item) == 0)
                    dlg.SetFolder(item);

                // Show is PreserveSig, so cancel comes back as a non-zero HRESULT instead of an
                // exception, and any non-zero value returns null.
                if (dlg.Show(new WindowInteropHelper(owner).Handle) != 0) return null;   // huỷ
                dlg.GetResult(out var chosen);
                // The display name is requested in file-system path form and returned as a
                // COM-allocated wide string.
                chosen.GetDisplayName(SigdnFileSysPath, out IntPtr path);
                // The native string is freed after copying, even if the copy throws.
                try { return Marshal.PtrToStringUni(path); }
                finally { Marshal.FreeCoTaskMem(path); }
            }
            finally { Marshal.ReleaseComObject(dlg); }
        }

        /// <summary>
        /// Method order must match the native vtable exactly. Calls are dispatched by slot, so
        /// removing or reordering an entry, even an unused one, would call the wrong native method.
        /// </summary>
        [ComImport, Guid("D57C7288-D4AD-4768-BE02-9D969532D960"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IFileOpenDialog
        {
            [PreserveSig] int Show(IntPtr parent);
            void SetFileTypes(uint count, IntPtr filterSpec);
            void SetFileTypeIndex(uint index);
            void GetFileTypeIndex(out uint index);
            void Advise(IntPtr events, out uint cookie);
            void Unadvise(uint cookie);
            void SetOptions(uint options);
            void GetOptions(out uint options);
            void SetDefaultFolder(IShellItem item);
            void SetFolder(IShellItem item);
            void GetFolder(out IShellItem item);
            void GetCurrentSelection(out IShellItem item);
            void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name);
            void GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string name);
            void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);
            void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string text);
            void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string label);
            void GetResult(out IShellItem item);
            void AddPlace(IShellItem item, int place);
            void SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string ext);
            void Close(int hr);
            void SetClientGuid(ref Guid guid);
            void ClearClientData();
            void SetFilter(IntPtr filter);
            void GetResults(out IntPtr items);
            void GetSelectedItems(out IntPtr items);
        }

        /// <summary>
        /// Only the slots up to Compare are declared, in native order; GetDisplayName is the one
        /// Pick uses.
        /// </summary>
        [ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellItem
        {
            void BindToHandler(IntPtr bindCtx, ref Guid bhid, ref Guid riid, out IntPtr ppv);
            void GetParent(out IShellItem parent);
            void GetDisplayName(uint sigdn, out IntPtr name);
            void GetAttributes(uint mask, out uint attribs);
            void Compare(IShellItem other, uint hint, out int order);
        }
    }
}
