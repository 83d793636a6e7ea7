/*
 * Holds the batch PDF print choices and keeps them between dialog openings through SettingsStore,
 * under one fixed name. Current loads the stored settings on first use and caches that single
 * instance, so changes made through Current are exactly what Save writes.
 */
using DraneVik.Plugin.Core;

namespace DraneVik.Plugin.Features.Printing
{
    /// <summary>Cài đặt bản in hàng loạt (ghi nhớ giữa các lần mở hộp thoại).</summary>
    public sealed class BatchPrintSettings
    {
        /// <summary>
        /// Key passed to SettingsStore for both loading and saving.
        /// </summary>
        private const string Name = "printing-batch";

        /// <summary>Thư mục PDF đầu ra.</summary>
        public string OutputFolder { get; set; } = "";

        /// <summary>Đã chọn thư mục xuất thật (không phải giá trị mặc định tự điền).</summary>
        public bool OutputFolderChosen { get; set; }

        /// <summary>Quét cả thư mục con.</summary>
        public bool IncludeSubfolders { get; set; } = true;

        /// <summary>Gộp tất cả bản vẽ thành 1 PDF đầu ra.</summary>
        public bool MergeAll { get; set; } = true;

        /// <summary>Vẫn xuất từng PDF riêng lẻ.</summary>
        public bool KeepEach { get; set; } = true;

        /// <summary>Mở PDF sau khi xuất.</summary>
        public bool OpenAfter { get; set; } = true;

        /// <summary>In theo quy tắc.</summary>
        public bool UseRules { get; set; }

        /// <summary>Cài đặt hiện tại.</summary>
        public static BatchPrintSettings Current => _current ?? (_current = SettingsStore.Load<BatchPrintSettings>(Name));
        /// <summary>
        /// Null until Current is first read; after that, every Current call returns this same
        /// object.
        /// </summary>
        private static BatchPrintSettings? _current;

        /// <summary>Lưu.</summary>
        public static void Save() => SettingsStore.Save(Name, Current);
    }
}
