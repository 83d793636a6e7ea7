/*
 * Runs the batch-print dialog and builds the print request from the user's choices. The file list
 * lives in a FileListModel; every change to it triggers OnListChanged, which refreshes the hints
 * and fills in a suggested output folder and merged-PDF name until the user types their own. The
 * _setting flags wrap each programmatic write so the TextChanged handlers can tell a suggestion
 * from a user edit. Print_Click validates the input, saves the settings and stores the request
 * that Ask returns after the modal window closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices.Core;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Printing.Logic;
using DraneVik.Plugin.UI;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;
using Wpf = System.Windows;

namespace DraneVik.Plugin.Features.Printing.UI
{
    /// <summary>
    /// In ấn → <b>In nhiều bản vẽ (phân loại)</b>: đổ hàng loạt bản vẽ ra PDF.
    /// Cửa sổ này giữ danh sách bản vẽ + thiết lập in lâu dài (<see cref="BatchPrintSettings"/>),
    /// trả <see cref="BatchPrintRequest"/> khi bấm In PDF.
    /// </summary>
    public partial class BatchPrintWindow : Wpf.Window
    {
        /// <summary>
        /// Shared instances: C supplies the current plot profile and the frame rules; S holds the
        /// remembered settings, which are read in the constructor and written only by Print_Click.
        /// </summary>
        static PrintController C => PrintController.Instance;
        static BatchPrintSettings S => BatchPrintSettings.Current;

        readonly FileListModel _files = new(".dwg", "Bản vẽ AutoCAD (*.dwg)|*.dwg");
        /// <summary>
        /// Stays null unless Print_Click passes every check, so any other way of closing the window
        /// makes Ask return null.
        /// </summary>
        BatchPrintRequest _request;

        bool _nameEdited;        // người dùng đã đụng vào tên tệp chung -> không tự gợi ý đè lên
        /// <summary>
        /// Set only around the code's own write to MergedNameBox, so that MergedName_TextChanged
        /// does not treat a suggestion as a user edit.
        /// </summary>
        bool _settingName;
        bool _outputEdited;
        bool _settingOutput;     // đang tự gợi ý thư mục lưu (không coi là người dùng sửa)

        public BatchPrintWindow()
        {
            InitializeComponent();
            FilesGrid.ItemsSource = _files.Items;
            _files.Changed += (_, _) => OnListChanged();
            ProfilePanel.DataContext = C;

            SubfoldersBox.IsChecked = S.IncludeSubfolders;
            // Rules mode is restored only if it was saved and rules still exist; otherwise the
            // combo starts on automatic outer-frame detection.
            ModeBox.SelectedIndex = S.UseRules && C.HasRules ? 1 : 0;   // chưa dạy quy tắc thì mặc định tự nhận khung
            if (S.OutputFolderChosen && !string.IsNullOrWhiteSpace(S.OutputFolder))
            {
                // A restored folder counts as the user's choice, so OnListChanged will not replace
                // it with a suggestion.
                _settingOutput = true;
                OutputBox.Text = S.OutputFolder;
                _settingOutput = false;
                _outputEdited = true;
            }
            MergeBox.IsChecked = S.MergeAll;
            KeepEachBox.IsChecked = S.KeepEach;
            OpenAfterBox.IsChecked = S.OpenAfter;
            // Called directly because MergeBox starts unchecked: setting it to false raises no
            // event, and without this call the dependent boxes would not match the checkbox.
            Merge_Changed(this, new Wpf.RoutedEventArgs());
            OnListChanged();
        }

        /// <summary>Hiện modal; trả request in (null nếu huỷ).</summary>
        public static BatchPrintRequest Ask()
        {
            var win = new BatchPrintWindow();
            // Blocks until the window closes.
            Application.ShowModalWindow(win);
            return win._request;
        }

        void OnListChanged()
        {
            var n = _files.Items.Count;
            EmptyHint.Visibility = n == 0 ? Wpf.Visibility.Visible : Wpf.Visibility.Collapsed;
            PrintButton.Content = n > 0 ? $"In PDF   ({n} bản vẽ)" : "In PDF";
            SummaryText.Text = n == 0
                ? "Chưa có bản vẽ nào."
                : $"{n} bản vẽ — mở lần lượt (chỉ đọc), in, đóng không lưu. Tệp lỗi / bị khóa được bỏ qua và báo ở bảng kết quả.";
            // Example: when the first file is in D:\A, the suggested folder is D:\A\PDF. Clearing
            // the box sets _outputEdited back to false, so suggestions start again.
            if (!_outputEdited)
            {
                _settingOutput = true;
                OutputBox.Text = n > 0 ? System.IO.Path.Combine(_files.Items[0].Folder, "PDF") : "";
                _settingOutput = false;
            }
            if (!_nameEdited)
            {
                _settingName = true;
                MergedNameBox.Text = n > 0 ? FileListOps.SuggestMergedName(_files.Paths) : "";
                _settingName = false;
            }
        }

        /// <summary>Thư mục gợi ý ban đầu cho màn chọn tệp/thư mục: thư mục của bản vẽ cuối danh sách,
        /// không thì thư mục của bản vẽ đang mở trong AutoCAD.</summary>
        string InitialFolder
        {
            get
            {
                // Uses the folder of the last file, which is usually where the user was last
                // browsing.
                if (_files.Items.Count > 0) return _files.Items[_files.Items.Count - 1].Folder;
                var doc = Application.DocumentManager.MdiActiveDocument;
                // Returns null when no document is active or the active drawing has never been
                // saved.
                return doc?.IsNamedDrawing == true ? LongPath.GetParent(doc.Database.Filename) : null;
            }
        }

        // --- nút (bọc Guard: lỗi -> báo nhẹ, không đánh sập AutoCAD) ---

        void AddFiles_Click(object s, Wpf.RoutedEventArgs e) => Guard(() => _files.BrowseFiles(this, "Chọn các bản vẽ cần in", InitialFolder));

        void AddFolder_Click(object s, Wpf.RoutedEventArgs e) => Guard(() =>
        {
            var folder = FolderPicker.Pick(this, "Chọn thư mục chứa bản vẽ", InitialFolder);
            if (folder == null) return;
            // AddFolder returns the number of files it added; zero triggers a message, with a hint
            // to search subfolders when that option is off.
            if (_files.AddFolder(folder, SubfoldersBox.IsChecked == true) == 0)
                Dialogs.Info("Thư mục không có tệp DWG mới nào" + (SubfoldersBox.IsChecked == true ? "." : " (bật \"Gồm cả thư mục con\" để tìm sâu hơn)."));
        });

        void AddOpen_Click(object s, Wpf.RoutedEventArgs e) => Guard(() =>
        {
            var paths = new List<string>();
            // Only drawings saved to disk are offered, since an unnamed drawing has no file to
            // add.
            foreach (Document doc in Application.DocumentManager)
                if (doc.IsNamedDrawing && !string.IsNullOrEmpty(doc.Database.Filename)) paths.Add(doc.Database.Filename);
            if (_files.AddFiles(paths) == 0)
                Dialogs.Info("Không có bản vẽ đang mở nào (đã lưu thành tệp DWG) chưa có trong danh sách.");
        });

        void Files_DragOver(object s, Wpf.DragEventArgs e)
        {
            // Only file drops show the copy cursor; Handled stops the grid from overriding that
            // effect.
            e.Effects = e.Data.GetDataPresent(Wpf.DataFormats.FileDrop) ? Wpf.DragDropEffects.Copy : Wpf.DragDropEffects.None;
            e.Handled = true;
        }

        void Files_Drop(object s, Wpf.DragEventArgs e) => Guard(() =>
        {
            // The dropped items may include folders, which are expanded using the subfolder
            // option.
            if (e.Data.GetData(Wpf.DataFormats.FileDrop) is string[] dropped)
                _files.AddDropped(dropped, SubfoldersBox.IsChecked == true);
        });

        /// <summary>
        /// Moves the rows selected in the grid one place up; the list order is also the page order
        /// in a merged PDF.
        /// </summary>
        void Up_Click(object s, Wpf.RoutedEventArgs e) => Guard(() => _files.Move(FilesGrid, -1));

        void Down_Click(object s, Wpf.RoutedEventArgs e) => Guard(() => _files.Move(FilesGrid, 1));

        void Sort_Click(object s, Wpf.RoutedEventArgs e) => Guard(_files.SortNatural);

        void Remove_Click(object s, Wpf.RoutedEventArgs e) => Guard(() => _files.Remove(FilesGrid));

        void Clear_Click(object s, Wpf.RoutedEventArgs e) => Guard(_files.Clear);

        void BrowseOutput_Click(object s, Wpf.RoutedEventArgs e) => Guard(() =>
        {
            var folder = FolderPicker.Pick(this, "Chọn thư mục lưu PDF", Directory.Exists(OutputBox.Text) ? OutputBox.Text : InitialFolder);
            // This write is not wrapped in _settingOutput, so the chosen folder counts as a user
            // edit.
            if (folder != null) OutputBox.Text = folder;
        });

        void Merge_Changed(object s, Wpf.RoutedEventArgs e)
        {
            var on = MergeBox.IsChecked == true;
            MergedNameBox.IsEnabled = on;
            KeepEachBox.IsEnabled = on;
            OpenAfterBox.IsEnabled = on;
        }

        void Output_TextChanged(object s, Wpf.Controls.TextChangedEventArgs e)
        {
            // Only non-empty text counts as an edit.
            if (!_settingOutput) _outputEdited = OutputBox.Text.Trim().Length > 0;
        }

        void MergedName_TextChanged(object s, Wpf.Controls.TextChangedEventArgs e)
        {
            if (!_settingName) _nameEdited = MergedNameBox.Text.Trim().Length > 0;
        }

        void Cancel_Click(object s, Wpf.RoutedEventArgs e) => Close();

        void Print_Click(object s, Wpf.RoutedEventArgs e) => Guard(() =>
        {
            if (_files.Items.Count == 0)
            {
                Dialogs.Warn("Chưa có bản vẽ nào trong danh sách. Bấm \"Thêm tệp DWG...\" hoặc \"Thêm thư mục...\".");
                return;
            }
            // Strips surrounding quotes, which appear when a path is pasted from a quoted copy.
            var outputFolder = OutputBox.Text.Trim().Trim('"');
            if (outputFolder.Length == 0 || !Path.IsPathRooted(outputFolder))
            {
                Dialogs.Warn("Chọn thư mục lưu PDF (đường dẫn đầy đủ, vd D:\\Hồ sơ\\PDF).");
                return;
            }
            var (profile, device) = C.CurrentPlotSetup();
            // Batch printing only accepts PDF devices; any other profile is rejected before
            // anything is saved.
            if (!PlotService.IsPdfDevice(device))
            {
                Dialogs.Warn($"Hồ sơ \"{profile.Name}\" in ra \"{device}\" — \"In nhiều bản vẽ\" chỉ in ra PDF. Chọn hồ sơ PDF (vd \"PDF đúng khung (A3)\").");
                return;
            }
            if (ModeBox.SelectedIndex == 1 && !C.HasRules)
            {
                Dialogs.Warn("Chưa có quy tắc nhận khung nào. Chọn \"Tự nhận khung ngoài\", hoặc dạy plugin nhận khung trước (Ribbon In ấn → Nhận khung).");
                return;
            }
            var merge = MergeBox.IsChecked == true;
            var mergedName = MergedNameBox.Text.Trim();
            if (merge)
            {
                if (mergedName.Length == 0)
                {
                    Dialogs.Warn("Đặt tên tệp PDF chung (hoặc bỏ chọn \"Ghép tất cả thành 1 tệp PDF chung\").");
                    return;
                }
                // A trailing ".pdf" in any letter case is removed before sanitizing and then added
                // back. Example: "Ho so.PDF" becomes "Ho so.pdf".
                var target = System.IO.Path.Combine(outputFolder, FileNameBuilder.Sanitize(
                    mergedName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) ? mergedName.Substring(0, mergedName.Length - 4) : mergedName) + ".pdf");
                if (PdfTools.IsLocked(target))
                {
                    Dialogs.Warn($"Tệp \"{System.IO.Path.GetFileName(target)}\" đang được mở bởi chương trình khác — đóng lại rồi in lại.");
                    return;
                }
            }
            // The folder is created before the settings are saved, so a path that cannot be
            // created leaves the settings and the request untouched.
            try { Directory.CreateDirectory(outputFolder); }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException)
            {
                Dialogs.Warn("Không tạo được thư mục lưu PDF:\n" + outputFolder + "\n\n" + ex.Message);
                return;
            }

            S.IncludeSubfolders = SubfoldersBox.IsChecked == true;
            S.UseRules = ModeBox.SelectedIndex == 1;
            // A suggested folder is not saved; the next run suggests a new one from its own file
            // list.
            S.OutputFolder = _outputEdited ? outputFolder : "";
            S.OutputFolderChosen = _outputEdited;
            S.MergeAll = merge;
            S.KeepEach = KeepEachBox.IsChecked == true;
            S.OpenAfter = OpenAfterBox.IsChecked == true;
            BatchPrintSettings.Save();

            _request = new BatchPrintRequest(
                Files: _files.Paths, OutputFolder: outputFolder, Profile: profile, Device: device,
                Mode: ModeBox.SelectedIndex == 1 ? BatchFrameMode.Rules : BatchFrameMode.AutoOuter,
                MergeAll: merge, MergedName: mergedName, KeepEach: !merge || S.KeepEach);
            Close();
        });

        /// <summary>
        /// Exceptions that end up here keep the dialog open. A UserException shows only its
        /// message; any other exception is also logged.
        /// </summary>
        static void Guard(Action action)
        {
            try { action(); }
            catch (UserException ex) { Dialogs.Warn(ex.Message); }
            catch (Exception ex)
            {
                Log.Error("Lỗi hộp thoại In nhiều bản vẽ", ex);
                Dialogs.Warn("Lỗi: " + ex.Message);
            }
        }

        /// <summary>
        /// Lets list operations that return a count be passed as method groups; the count is
        /// discarded.
        /// </summary>
        static void Guard(Func<int> action) => Guard(() => { action(); });
    }
}
