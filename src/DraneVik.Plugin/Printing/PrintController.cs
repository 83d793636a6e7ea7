/*
 * Serves as the one shared view model behind the print palette. It holds three things: the
 * catalogue of print profiles with an editable working copy, the rules for detecting frames, and
 * the ordered list of frames for the one drawing that owns it. It raises change notifications so
 * bound controls refresh. Each property setter writes into the working copy and records the edit
 * as an override in the session settings, so unsaved changes survive until they are saved or
 * reverted. Every way of gathering frames (selection, enclosing rectangle, two corners, single
 * picks, rule scan) sets the owning document and then replaces the list through one routine, which
 * renumbers the frames, rebuilds their page descriptions and redraws the numbers overlay. Printing
 * clones the working copy, prepares jobs and sends them to a paper device or to PDF, then records
 * the output and may offer to delete older per-sheet PDFs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Printing.Logic;
using DraneVik.Plugin.Features.Tables.Logic;
using DraneVik.Plugin.UI;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using PrintOption = DraneVik.Plugin.UI.Option<DraneVik.Plugin.Features.Printing.Logic.PaperMode>;

namespace DraneVik.Plugin.Features.Printing
{
    /// <summary>
    /// Điều khiển toàn bộ luồng: đọc cài đặt -> nhận dạng khung -> in từng tờ ra PDF.
    /// </summary>
    public sealed class PrintController : INotifyPropertyChanged
    {
        /// <summary>
        /// Shown in the device combo in place of an empty device string; the Device setter turns it
        /// back into "" before storing it in the profile.
        /// </summary>
        public const string DefaultPrinterLabel = "(Máy in giấy mặc định)";

        /// <summary>
        /// Created lazily on first access. The constructor reads device lists and subscribes to
        /// DocumentManager events, so the first access must happen while the AutoCAD application is
        /// running.
        /// </summary>
        private static PrintController? _instance;
        public static PrintController Instance => _instance ??= new PrintController();

        /// <summary>
        /// Mirrors PrintSession.Profiles.Profiles; ReloadProfiles clears it and refills it from the
        /// store, so the instances inside are replaced whenever the store reloads.
        /// </summary>
        public ObservableCollection<PrintProfile> Profiles { get; } = new();
        /// <summary>
        /// Mirrors the rules held in the session settings; any add or remove, and any property
        /// change on a rule, writes the whole list back.
        /// </summary>
        public ObservableCollection<FrameRule> Rules { get; } = new();

        /// <summary>Danh sách khung đã nhận, đúng thứ tự in.</summary>
        public ObservableCollection<PlotFrame> Frames { get; } = new();

        /// <summary>
        /// Names taken from PaperSizes.All in its order, used as the choices for the paper combo.
        /// </summary>
        public IReadOnlyList<string> PaperNames { get; } = PaperSizes.All.Select(p => p.Name).ToList();

        /// <summary>
        /// Each option pairs an enum value with the label shown in the combo; the order of the
        /// array is the order the user sees.
        /// </summary>
        public IReadOnlyList<PrintOption> PaperModes { get; } = new[]
        {
            new PrintOption(PaperMode.ExactFrame, "Đúng kích thước khung (PDF)"),
            new PrintOption(PaperMode.Auto, "Tự nhận khổ chuẩn"),
            new PrintOption(PaperMode.Fixed, "Khổ cố định")
        };

        public IReadOnlyList<Option<PaperOrientation>> Orientations { get; } = new[]
        {
            new Option<PaperOrientation>(PaperOrientation.Auto, "Tự động theo khung"),
            new Option<PaperOrientation>(PaperOrientation.Landscape, "Luôn ngang"),
            new Option<PaperOrientation>(PaperOrientation.Portrait, "Luôn dọc")
        };

        public IReadOnlyList<Option<ScaleMode>> ScaleModes { get; } = new[]
        {
            new Option<ScaleMode>(ScaleMode.Fit, "Vừa khổ giấy (Fit)"),
            new Option<ScaleMode>(ScaleMode.Fixed, "Tỉ lệ cố định 1:N")
        };

        public IReadOnlyList<Option<DrawingUnit>> DrawingUnits { get; } = new[]
        {
            new Option<DrawingUnit>(DrawingUnit.Meter, "1 đơn vị = 1 m"),
            new Option<DrawingUnit>(DrawingUnit.Millimeter, "1 đơn vị = 1 mm")
        };

        public IReadOnlyList<Option<SheetOrder>> Orders { get; } = new[]
        {
            new Option<SheetOrder>(SheetOrder.LeftToRightTopToBottom, "Trái → phải, trên → dưới"),
            new Option<SheetOrder>(SheetOrder.TopToBottomLeftToRight, "Trên → dưới, trái → phải"),
            new Option<SheetOrder>(SheetOrder.DrawingOrder, "Theo thứ tự vẽ")
        };

        /// <summary>
        /// The saved profile as it exists in the store; the working copy in _editing is compared
        /// against it to decide whether there are unsaved edits.
        /// </summary>
        private PrintProfile _selected;
        /// <summary>
        /// The working copy that every profile property reads and writes; printing and export
        /// always clone it rather than handing it out.
        /// </summary>
        private PrintProfile _editing;
        private bool _isDirty;
        private string? _lastFolder;
        private string? _lastFile;
        /// <summary>
        /// Document that owns Frames. It is null after the list is cleared or its drawing closes,
        /// and most frame actions compare it with the active document before acting.
        /// </summary>
        private Document? _listDoc;
        private PlotFrame? _selectedFrame;

        /// <summary>
        /// Order matters here: device lists first, then rules, then profiles, and only then the
        /// document event hooks.
        /// </summary>
        private PrintController()
        {
            try
            {
                // On success the combo list starts with the default label, followed by every
                // usable device. PaperPrinters keeps only the non-file devices, so PDF and other
                // file writers are left out.
                var (printers, sheets) = PlotService.GetDeviceLists();
                var forPrint = new List<string> { DefaultPrinterLabel };
                forPrint.AddRange(printers.Where(PlotService.IsUsableDevice));
                Devices = forPrint;
                PaperPrinters = printers.Where(d => !PlotService.IsFileDevice(d)).ToList();
                StyleSheets = sheets;
            }
            catch (Exception ex)
            {
                // If the device lists cannot be read, the palette still loads, offering only the
                // default label and no paper printers or style tables.
                Log.Error("Không đọc được danh sách máy in", ex);
                Devices = new List<string> { DefaultPrinterLabel };
                PaperPrinters = new List<string>();
                StyleSheets = new List<string>();
            }

            // Theo dõi thêm/sửa/xóa quy tắc để lưu lại mỗi khi có thay đổi
            foreach (var rule in PrintSession.Settings.Rules) AddRuleItem(rule);
            // Subscribed only after the saved rules were added above, so filling the list at
            // startup does not trigger a save.
            Rules.CollectionChanged += (_, _) => { SaveRules(); OnChanged(nameof(HasRules)); };
            ReloadProfiles();
            // Restores the last selected profile by name. If that name is gone it falls back to
            // the first profile, which requires the store to hold at least one.
            _selected = Profiles.FirstOrDefault(p => p.Name == PrintSession.Settings.SelectedProfile)
                        ?? Profiles[0];
            _editing = WorkingCopy(_selected);
            // A remembered override can make the restored working copy differ from the saved
            // profile, so the dirty flag is computed rather than assumed false.
            _isDirty = !ProfileWorkingCopy.SameSettings(_editing, _selected);

            // Each handler runs inside UiGuard.Run with a label for its action. Deactivation and
            // destruction only act when the document involved is the one that owns the list.
            AcadApp.DocumentManager.DocumentActivated += (_, _) => UiGuard.Run("làm mới bảng In", OnDocumentChanged);
            AcadApp.DocumentManager.DocumentToBeDeactivated += (_, e) => UiGuard.Run(
                "xóa khung tạm",
                () => { if (e.Document == _listDoc) FrameOverlay.Clear(); });
            AcadApp.DocumentManager.DocumentToBeDestroyed += (_, e) => UiGuard.Run(
                "đóng bản vẽ",
                () => { if (e.Document == _listDoc) OnListDocumentClosed(); });
        }

        /// <summary>Danh sách cho ô "Máy in"; mục đầu là <see cref="DefaultPrinterLabel"/>.</summary>
        public List<string> Devices { get; }

        /// <summary>Các máy in giấy (không phải máy xuất file).</summary>
        public List<string> PaperPrinters { get; }

        /// <summary>
        /// Plot style table names as reported with the device lists; QuickStyle looks names up here
        /// without regard to case.
        /// </summary>
        public List<string> StyleSheets { get; }

        /// <summary>Chọn máy in giấy thật lúc in, theo cài đặt và các máy đang có.</summary>
        public string ResolvePaperPrinter() =>
            PaperPrinterChoice.Resolve(PrintSession.Settings.PrinterDevice, PaperPrinters);

        public IReadOnlyList<PaperSize> PaperSizeList => PaperSizes.All;

        public IReadOnlyList<string> SheetTemplates => FileNameBuilder.SheetTemplates;
        public IReadOnlyList<string> MergedTemplates => FileNameBuilder.MergedTemplates;

        /// <summary>
        /// Hồ sơ in đang chọn. Mỗi lần đổi hồ sơ: nạp bản nháp chỉnh của hồ sơ đó và báo lại mọi ô.
        /// </summary>
        public PrintProfile? SelectedProfile
        {
            get => _selected;
            set
            {
                // Ignores null and a re-assignment of the same instance. Without this, a combo
                // that rebinds the same item would rebuild the working copy and rewrite the
                // settings.
                if (value == null || ReferenceEquals(value, _selected)) return;
                _selected = value;
                // The new working copy comes from the saved profile plus any edits remembered for
                // it, so switching away and back keeps unsaved changes.
                _editing = WorkingCopy(value);
                IsDirty = !ProfileWorkingCopy.SameSettings(_editing, _selected);
                // Persists the choice by name, so the next session's constructor can restore it.
                PrintSession.Settings.SelectedProfile = value.Name;
                PrintSession.SaveSettings();
                OnChanged();
                OnAllProfileFieldsChanged();
            }
        }

        /// <summary>
        /// An unknown name is ignored silently; a known one goes through the SelectedProfile setter
        /// with all its side effects.
        /// </summary>
        public void SelectProfile(string name)
        {
            if (Profiles.FirstOrDefault(p => p.Name == name) is { } p) SelectedProfile = p;
        }

        /// <summary>Hồ sơ đang có chỉnh chưa lưu.</summary>
        public bool IsDirty
        {
            get => _isDirty;
            // DirtyText depends on the flag, so both notifications are raised on every change,
            // including a change to the same value.
            private set { _isDirty = value; OnChanged(); OnChanged(nameof(DirtyText)); }
        }

        /// <summary>
        /// Four outcomes. Clean and editable gives an empty string. Clean and read-only gives a
        /// hint to use Save As. Dirty and read-only points to Save As or Revert. Dirty and editable
        /// points to Save or Revert.
        /// </summary>
        public string DirtyText => !_isDirty
            ? (_selected.IsReadOnly ? "Hồ sơ mẫu — sửa xong bấm \"Lưu thành\"" : "")
            : _selected.IsReadOnly
                ? "● Đã chỉnh (tự nhớ) — bấm \"Lưu thành\" để thành hồ sơ riêng, \"Bỏ sửa\" để trở lại hồ sơ mẫu"
                : "● Đã chỉnh (tự nhớ) — bấm Lưu để ghi vào hồ sơ, \"Bỏ sửa\" để trở lại như đã lưu";

        /// <summary>
        /// Drops the remembered override first. Without that, the next WorkingCopy call for this
        /// profile would bring the discarded edits back.
        /// </summary>
        public void RevertProfile()
        {
            PrintSession.Settings.Overrides?.Remove(_selected.Name);
            PrintSession.SaveSettings();
            _editing = _selected.Clone();
            IsDirty = false;
            OnAllProfileFieldsChanged();
            Status = $"Đã bỏ các chỉnh chưa lưu — hồ sơ \"{_selected.Name}\" trở lại như đã lưu.";
        }

        /// <summary>Bản nháp chỉnh của một hồ sơ, lấy lại từ các chỉnh đã nhớ.</summary>
        private static PrintProfile WorkingCopy(PrintProfile saved) =>
            ProfileWorkingCopy.Restore(saved, PrintSession.Settings.Overrides);

        /// <summary>Dòng tóm tắt hồ sơ đang dùng: máy in, khổ giấy, màu, cách ghép PDF.</summary>
        public string ProfileSummary
        {
            // Built from the working copy. For example, device "Plotter.pc3" in Auto mode with
            // monochrome.ctb and merging on a PDF device yields "Plotter", the auto-paper word,
            // the black-and-white word and the merge note, joined by dots.
            get
            {
                // Uses the mode PagePlanner will actually apply for the current device, not the
                // stored PaperMode, so the summary matches what gets printed.
                string paperWord = EffectivePaperMode switch
                {
                    PaperMode.ExactFrame => "đúng khung (cao " + PaperLabel + ")",
                    PaperMode.Auto => "tự nhận khổ",
                    _ => "khổ " + PaperLabel
                };
                string colorWord = ColorName(_editing.StyleSheet);
                // The merge note appears only when the device is a PDF device, because merging has
                // no effect on paper output.
                string pdfWord = IsPdf && _editing.MergePdf
                    ? (_editing.KeepMergedOnly ? "  ·  chỉ file gộp" : "  ·  ghép 1 PDF")
                    : "";
                return ShortDevice(Device) + "  ·  " + paperWord + "  ·  " + colorWord + pdfWord;
            }
        }

        private PaperMode EffectivePaperMode => PagePlanner.EffectiveMode(_editing, IsPdf);

        public string Device
        {
            // An empty device is shown as the default label; the setter maps that label and null
            // back to "". PlotButtonText and IsPdf depend on the device, so both are notified.
            get => string.IsNullOrEmpty(_editing.Device) ? DefaultPrinterLabel : _editing.Device;
            set { _editing.Device = value == DefaultPrinterLabel ? "" : (value ?? ""); Edited(); OnChanged(nameof(PlotButtonText)); OnChanged(nameof(IsPdf)); }
        }

        public bool IsPdf => PlotService.IsPdfDevice(_editing.Device);

        public PaperMode PaperMode
        {
            get => _editing.PaperMode;
            set
            {
                // IsAutoMode and IsFixedPaper are derived from this value, so they are notified
                // along with it.
                _editing.PaperMode = value;
                Edited();
                OnChanged(nameof(IsAutoMode));
                OnChanged(nameof(IsFixedPaper));
            }
        }

        /// <summary>Đang ở chế độ tự nhận khổ (<see cref="PaperMode.Auto"/>).</summary>
        public bool IsAutoMode => _editing.PaperMode == PaperMode.Auto;
        /// <summary>
        /// True for both Fixed and ExactFrame, since both use a named paper size.
        /// </summary>
        public bool IsFixedPaper => _editing.PaperMode != PaperMode.Auto;

        public string Paper
        {
            get => _editing.Paper;
            set { _editing.Paper = value; Edited(); }
        }

        public PaperOrientation Orientation
        {
            get => _editing.Orientation;
            set { _editing.Orientation = value; Edited(); }
        }

        /// <summary>Co vừa khổ giấy (Fit) hay giữ đúng tỉ lệ 1:N.</summary>
        public ScaleMode ScaleMode
        {
            get => _editing.ScaleMode;
            set { _editing.ScaleMode = value; Edited(); OnChanged(nameof(IsFixedScale)); }
        }

        public bool IsFixedScale => _editing.ScaleMode == ScaleMode.Fixed;

        /// <summary>Mẫu số của tỉ lệ, nhập 50 nghĩa là 1:50.</summary>
        public double ScaleDenominator
        {
            get => _editing.ScaleDenominator;
            // Values below 1 are raised to 1, so entering 0 or -5 stores 1, meaning 1:1.
            set { _editing.ScaleDenominator = Math.Max(1.0, value); Edited(); }
        }

        public DrawingUnit DrawingUnit
        {
            get => _editing.DrawingUnit;
            set { _editing.DrawingUnit = value; Edited(); }
        }

        public string StyleSheet
        {
            get => _editing.StyleSheet;
            set { _editing.StyleSheet = value; Edited(); }
        }

        public bool PlotLineweights
        {
            get => _editing.PlotLineweights;
            set { _editing.PlotLineweights = value; Edited(); }
        }

        public bool ScaleLineweights
        {
            get => _editing.ScaleLineweights;
            set { _editing.ScaleLineweights = value; Edited(); }
        }

        public bool PlotTransparency
        {
            get => _editing.PlotTransparency;
            set { _editing.PlotTransparency = value; Edited(); }
        }

        public bool Center
        {
            get => _editing.Center;
            set { _editing.Center = value; Edited(); }
        }

        /// <summary>Dùng khổ giấy đã chọn sẵn trong bản vẽ (do người thiết kế cài), không ghi đè.</summary>
        public bool UseLayoutPageSetup
        {
            get => _editing.UseLayoutPageSetup;
            set { _editing.UseLayoutPageSetup = value; Edited(); }
        }

        public int Copies
        {
            get => _editing.Copies;
            // Clamped to the range 1..99, so 0 becomes 1 and 150 becomes 99.
            set { _editing.Copies = Polyfills.Polyfill.Clamp(value, 1, 99); Edited(); }
        }

        /// <summary>Mẫu tên file từng tờ.</summary>
        public string FileNameTemplate
        {
            get => _editing.FileNameTemplate;
            set { _editing.FileNameTemplate = value; Edited(); }
        }

        /// <summary>Có ghép các tờ thành 1 file PDF không (không tác dụng khi sẽ in ra máy in giấy).</summary>
        public bool MergePdf
        {
            get => _editing.MergePdf;
            set { _editing.MergePdf = value; Edited(); }
        }

        /// <summary>Khi ghép PDF, có xoá file từng tờ lẻ, chỉ còn mỗi file đã gộp.</summary>
        public bool KeepMergedOnly
        {
            get => _editing.KeepMergedOnly;
            set { _editing.KeepMergedOnly = value; Edited(); }
        }

        public string MergedFileTemplate
        {
            get => _editing.MergedFileTemplate;
            set { _editing.MergedFileTemplate = value; Edited(); }
        }

        public string OutputFolder
        {
            get => _editing.OutputFolder;
            // Trimmed before storing, and null becomes "", so stray spaces typed into the folder
            // box never reach the path.
            set { _editing.OutputFolder = value?.Trim() ?? ""; Edited(); }
        }

        public bool OpenAfterPlot
        {
            get => _editing.OpenAfterPlot;
            set { _editing.OpenAfterPlot = value; Edited(); }
        }

        public string PdfAuthor
        {
            get => _editing.PdfAuthor;
            set { _editing.PdfAuthor = value; Edited(); }
        }

        public bool PdfShxComments
        {
            get => _editing.PdfShxComments;
            set { _editing.PdfShxComments = value; Edited(); }
        }

        /// <summary>Chọn nhanh khổ giấy: "auto", "exact:&lt;khổ&gt;" hoặc mã khổ cố định.</summary>
        public void QuickPaper(string code)
        {
            // Each branch assigns through the property setters, so every assignment records the
            // override and saves settings on its own.
            if (code == "auto")
            {
                PaperMode = PaperMode.Auto;
            }
            else if (code.StartsWith("exact:", StringComparison.Ordinal))
            {
                // For "exact:A3" the mode becomes ExactFrame and Paper becomes "A3"; 6 is the
                // length of the "exact:" prefix.
                PaperMode = PaperMode.ExactFrame;
                Paper = code.Substring(6);
            }
            else
            {
                PaperMode = PaperMode.Fixed;
                Paper = code;
            }
            // Mode and paper change together, so every profile field is re-announced to keep
            // derived texts such as QuickPaperText in step.
            OnAllProfileFieldsChanged();
        }

        /// <summary>
        /// When PagePlanner treats the paper as auto, a wording for the auto-detected size replaces
        /// the stored paper name.
        /// </summary>
        private string PaperLabel => PagePlanner.IsAutoPaper(_editing) ? "theo khổ tự nhận" : _editing.Paper;

        /// <summary>
        /// Short label for the quick-paper button, built from the mode and PaperLabel.
        /// </summary>
        public string QuickPaperText
        {
            get
            {
                if (_editing.PaperMode == PaperMode.ExactFrame) return "Đúng khung " + PaperLabel;
                if (_editing.PaperMode == PaperMode.Auto) return "Tự nhận khổ";
                return "Khổ " + PaperLabel;
            }
        }

        /// <summary>
        /// Changing the shared folder changes which profiles the store holds, so the store is
        /// reloaded before the palette list.
        /// </summary>
        public string SharedProfileFolder
        {
            get => PrintSession.Settings.SharedProfileFolder;
            set
            {
                PrintSession.Settings.SharedProfileFolder = value?.Trim() ?? "";
                PrintSession.SaveSettings();
                PrintSession.ReloadProfiles();
                ReloadProfiles();
                // Profiles are new instances after a reload, so the selection is matched again by
                // name, falling back to the first profile. The fields are set directly rather than
                // through SelectedProfile, so the saved selection name is not rewritten.
                _selected = Profiles.FirstOrDefault(p => p.Name == _selected.Name) ?? Profiles[0];
                _editing = WorkingCopy(_selected);
                _isDirty = !ProfileWorkingCopy.SameSettings(_editing, _selected);
                OnChanged(nameof(SharedProfileFolder));
                OnChanged(nameof(SelectedProfile));
                OnAllProfileFieldsChanged();
                ProfilesChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The lookup ignores case and stores the installed name's own casing. A name that is not
        /// installed leaves the style unchanged and shows a warning.
        /// </summary>
        public void QuickStyle(string ctb)
        {
            string? found = StyleSheets.FirstOrDefault(
                c => c.Equals(ctb, StringComparison.OrdinalIgnoreCase));
            if (found == null) { Dialogs.Warn("Máy này không có bảng nét \"" + ctb + "\"."); return; }
            StyleSheet = found;
        }

        /// <summary>
        /// Matched after lower-casing. Unknown tables are shown by their file name as given.
        /// </summary>
        public static string ColorName(string ctb) => ctb.ToLowerInvariant() switch
        {
            "monochrome.ctb" => "đen trắng",
            "acad.ctb" => "màu",
            "grayscale.ctb" => "thang xám",
            _ => ctb
        };
        /// <summary>
        /// Removes the four-character ".pc3" ending in any case, so "Plotter.PC3" becomes
        /// "Plotter"; other names pass through unchanged.
        /// </summary>
        private static string ShortDevice(string device) =>
            device.EndsWith(".pc3", StringComparison.OrdinalIgnoreCase) ? device[..^4] : device;
        /// <summary>
        /// Raised after any save, save-as, delete, import or shared-folder change that alters the
        /// set of profiles.
        /// </summary>
        public event EventHandler? ProfilesChanged;

        /// <summary>
        /// Read-only template profiles cannot be overwritten, so saving one goes to Save As.
        /// Otherwise the working copy is written back under the selected name.
        /// </summary>
        public void SaveProfile()
        {
            if (_selected.IsReadOnly) { SaveProfileAs(); return; }
            _editing.Name = _selected.Name;
            StoreAndSelect(_editing);
        }

        public void SaveProfileAs()
        {
            // The suggestion is made unique by the store: a template gets a "mine" suffix, a user
            // profile a "copy" suffix.
            string suggest = PrintSession.Profiles.UniqueName(
                (_selected.IsReadOnly ? _selected.Name + " - của tôi" : _selected.Name + " (sao chép)"));
            string? name = InputDialog.Ask("Lưu hồ sơ in", "Tên hồ sơ mới:", suggest);
            // Null means the dialog was cancelled; nothing is saved.
            if (name == null) return;
            PrintProfile? clash = PrintSession.Profiles.Find(name);
            // A clash with a read-only name is refused outright. A clash with a user profile asks
            // before overwriting.
            if (clash?.IsReadOnly == true) { Dialogs.Warn("\"" + name + "\" là tên hồ sơ mẫu. Hãy đặt tên khác."); return; }
            if (clash != null && !Dialogs.Ask("Đã có hồ sơ \"" + name + "\". Ghi đè?"))
                return;
            // Cloned so that renaming does not rename the working copy of the currently selected
            // profile.
            PrintProfile p = _editing.Clone();
            p.Name = name;
            StoreAndSelect(p);
        }

        /// <summary>
        /// Templates cannot be deleted. Deleting also drops the profile's remembered edits and
        /// saves settings before reloading.
        /// </summary>
        public void DeleteProfile()
        {
            if (_selected.IsReadOnly) { Dialogs.Warn("Không xóa được hồ sơ mẫu."); return; }
            if (!Dialogs.Ask("Xóa hồ sơ \"" + _selected.Name + "\"?"))
                return;
            PrintSession.Profiles.Delete(_selected.Name);
            PrintSession.Settings.Overrides?.Remove(_selected.Name);
            PrintSession.SaveSettings();
            IsDirty = false;
            ReloadProfiles();
            // The deleted instance is no longer in the list, so assigning the first profile always
            // passes the same-instance check and persists the new selection.
            SelectedProfile = Profiles[0];
            ProfilesChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Exports the working copy, including unsaved edits, under the saved profile's name.
        /// </summary>
        public void ExportProfile(string path)
        {
            PrintProfile p = _editing.Clone();
            p.Name = _selected.Name;
            ProfileStore.Export(new[] { p }, path);
            Status = "Đã xuất hồ sơ \"" + p.Name + "\" ra " + path;
        }

        /// <summary>
        /// After reloading, the first imported profile becomes selected. The status reports the
        /// count, which may be zero.
        /// </summary>
        public void ImportProfiles(string path)
        {
            List<PrintProfile> added = PrintSession.Profiles.Import(path);
            ReloadProfiles();
            if (added.Count > 0) SelectedProfile = Profiles.First(p => p.Name == added[0].Name);
            Status = $"Đã nhập {added.Count} hồ sơ.";
            ProfilesChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Both overrides are removed. On Save As from a template, the template's remembered edits
        /// would otherwise stay behind and reappear when it is selected again.
        /// </summary>
        private void StoreAndSelect(PrintProfile profile)
        {
            PrintProfile saved = PrintSession.Profiles.Save(profile);
            PrintSession.Settings.Overrides?.Remove(saved.Name);
            PrintSession.Settings.Overrides?.Remove(_selected.Name);
            IsDirty = false;
            ReloadProfiles();
            // Matched by name after reload, since the store may return a different instance than
            // it was given.
            _selected = Profiles.First(p => p.Name == saved.Name);
            // A fresh clone of the saved profile, so the working copy starts clean and matches
            // what was stored.
            _editing = _selected.Clone();
            PrintSession.Settings.SelectedProfile = saved.Name;
            PrintSession.SaveSettings();
            OnChanged(nameof(SelectedProfile));
            OnAllProfileFieldsChanged();
            Status = $"Đã lưu hồ sơ \"{saved.Name}\".";
            ProfilesChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Clear followed by re-add, so bound controls see a reset and then one add per profile.
        /// </summary>
        private void ReloadProfiles()
        {
            Profiles.Clear();
            foreach (PrintProfile p in PrintSession.Profiles.Profiles) Profiles.Add(p);
        }

        // ==================================================================
        // Lưu + báo cáo thay đổi
        // ==================================================================

        private void Edited([CallerMemberName] string? name = null)
        {
            OnChanged(name);
            OnChanged(nameof(ProfileSummary));
            OnChanged(nameof(QuickPaperText));
            PrintPanelSettings s = PrintSession.Settings;
            s.Overrides ??= new Dictionary<string, PrintProfile>();
            // Remember stores or drops the override for the selected profile by comparing it with
            // the working copy; its result becomes the dirty flag. Settings are saved on every
            // single edit.
            IsDirty = ProfileWorkingCopy.Remember(s.Overrides, _selected, _editing);
            PrintSession.SaveSettings();
            // Each frame's page description depends on the profile, so any edit recomputes them.
            RefreshPageTexts();
        }

        /// <summary>
        /// Used whenever the working copy is replaced as a whole, because any bound field may then
        /// have changed.
        /// </summary>
        private void OnAllProfileFieldsChanged()
        {
            foreach (string n in new[] { nameof(Device), nameof(IsPdf),
                nameof(PaperMode), nameof(IsAutoMode), nameof(IsFixedPaper), nameof(Paper), nameof(Orientation), nameof(ScaleMode), nameof(IsFixedScale),
                nameof(ScaleDenominator), nameof(DrawingUnit), nameof(StyleSheet), nameof(PlotLineweights), nameof(ScaleLineweights), nameof(PlotTransparency),
                nameof(Center), nameof(UseLayoutPageSetup), nameof(Copies), nameof(FileNameTemplate), nameof(MergePdf), nameof(KeepMergedOnly),
                nameof(MergedFileTemplate), nameof(OutputFolder), nameof(OpenAfterPlot), nameof(PdfAuthor), nameof(PdfShxComments),
                nameof(DirtyText), nameof(PlotButtonText), nameof(ProfileSummary), nameof(QuickPaperText) })
                OnChanged(n);
            RefreshPageTexts();
        }

        /// <summary>
        /// This and the next three settings are session-wide rather than part of a profile, and
        /// each change is saved immediately.
        /// </summary>
        public bool IncludeModel
        {
            get => PrintSession.Settings.IncludeModel;
            set { PrintSession.Settings.IncludeModel = value; PrintSession.SaveSettings(); OnChanged(); }
        }

        public bool IncludeLayouts
        {
            get => PrintSession.Settings.IncludeLayouts;
            set { PrintSession.Settings.IncludeLayouts = value; PrintSession.SaveSettings(); OnChanged(); }
        }

        public SheetOrder Order
        {
            get => PrintSession.Settings.Order;
            // A new order resorts the existing list at once, without detecting frames again.
            set { PrintSession.Settings.Order = value; PrintSession.SaveSettings(); OnChanged(); ResortFrames(); }
        }

        public bool AppendSelection
        {
            get => PrintSession.Settings.AppendSelection;
            set { PrintSession.Settings.AppendSelection = value; PrintSession.SaveSettings(); OnChanged(); }
        }

        public bool HasRules => Rules.Count > 0;

        /// <summary>
        /// The removal fires CollectionChanged, which saves the rules.
        /// </summary>
        public void RemoveRule(FrameRule rule) => Rules.Remove(rule);

        public void AddBlockRule(string pattern)
        {
            // Blank patterns are ignored; surrounding spaces are trimmed before the rule is made.
            if (string.IsNullOrWhiteSpace(pattern)) return;
            AddRuleItem(FrameRule.ForBlock(pattern.Trim()));
        }

        private void AddRuleItem(FrameRule rule)
        {
            // Editing a rule in place, such as toggling Enabled, also saves the rules.
            rule.PropertyChanged += (_, _) => SaveRules();
            Rules.Add(rule);
        }

        private void SaveRules()
        {
            // Writes a snapshot of the whole list, replacing the previous one in the settings.
            PrintSession.Settings.Rules = Rules.ToList();
            PrintSession.SaveSettings();
        }

        // ==================================================================
        // Danh sách tờ
        // ==================================================================
        public string Status
        {
            get => _status;
            // Status changes usually accompany a list or document switch, so IsListOfOtherDrawing
            // is re-evaluated along with it.
            set { _status = value; OnChanged(); OnChanged(nameof(IsListOfOtherDrawing)); }
        }

        private string _status = "Bấm \"Chọn vùng\" rồi bôi đen các bản vẽ cần in.";
        private bool _showNumbers = true;

        /// <summary>Đang giữ danh sách của bản vẽ khác (hoặc bản vẽ đã đóng).</summary>
        public bool IsListOfOtherDrawing
        {
            get
            {
                // An empty list never counts as belonging to another drawing.
                if (_listDoc == null || Frames.Count == 0) return false;
                // Comparing against a closed document can throw; the catch treats that case as
                // false.
                try { return _listDoc != AcadApp.DocumentManager.MdiActiveDocument; }
                catch (System.Exception) { return false; } // bản vẽ đã đóng
            }
        }

        /// <summary>
        /// Counts only selected frames for the warnings. Frames with uncertain paper count only
        /// when the paper comes from the frame. For example, 5 frames with 3 ticked, one of them
        /// uncertain in Auto mode, reads "5 sheets · print 3 · 1 needs paper check".
        /// </summary>
        public string SummaryText
        {
            get
            {
                if (Frames.Count == 0) return "Chưa có tờ nào";
                int selected = Frames.Count(f => f.IsSelected);
                bool usesFramePaper = IsAutoMode || PagePlanner.IsAutoPaper(_editing);
                int unsure = Frames.Count(f => f.IsSelected && f.PaperUncertain && usesFramePaper);
                int skewed = Frames.Count(f => f.IsSelected && f.IsSkewed);
                return $"{Frames.Count} tờ  ·  chọn in {selected}"
                    + (unsure > 0 ? $"  ·  {unsure} tờ cần kiểm tra khổ" : "")
                    + (skewed > 0 ? $"  ·  {skewed} khung xoay lệch (in theo hình bao)" : "");
            }
        }

        public bool HasFrames => Frames.Count > 0;

        /// <summary>
        /// The label depends on IsPdf, and the count is appended only when at least one frame is
        /// ticked.
        /// </summary>
        public string PlotButtonText
        {
            get
            {
                int selected = Frames.Count(f => f.IsSelected);
                return (IsPdf ? "IN PDF" : "IN RA MÁY IN") + (selected > 0 ? $"   ({selected} tờ)" : "");
            }
        }

        public bool HasLastFolder => _lastFolder != null;
        public bool HasLastFile => _lastFile != null;
        public string LastFileTip => _lastFile == null ? "" : "Mở " + Path.GetFileName(_lastFile);

        public PlotFrame? SelectedFrame
        {
            get => _selectedFrame;
            set { _selectedFrame = value; OnChanged(); }
        }

        public bool ShowNumbers
        {
            get => _showNumbers;
            set { _showNumbers = value; OnChanged(); RefreshOverlay(); }
        }

        /// <summary>Nhận khung từ vùng bôi đen: dùng vùng đã bôi đen sẵn, không có thì hỏi chọn.</summary>
        public bool SelectRegion(Document doc)
        {
            // Uses the pickfirst selection if there is one. Otherwise it prompts for a selection.
            Editor ed = doc.Editor;
            PromptSelectionResult sel = ed.SelectImplied();
            bool preselected = sel.Status == PromptStatus.OK && sel.Value.Count > 0;
            if (preselected)
            {
                // Bỏ chọn sẵn để lần bôi đen sau không bị coi là chọn thêm.
                ed.SetImpliedSelection(Array.Empty<ObjectId>());
            }
            else
            {
                PromptSelectionOptions opt = new PromptSelectionOptions
                {
                    MessageForAdding = "\nBôi đen các bản vẽ cần in (Enter để xong): ",
                    MessageForRemoval = "\nBỏ chọn: "
                };
                sel = ed.GetSelection(opt);
                // Cancelling the prompt keeps the current list and returns false, which makes Plot
                // stop.
                if (sel.Status != PromptStatus.OK) { Cancelled(); return false; }
            }

            // In paper space this tags the frames with the layout name; null means model space or
            // an active viewport.
            string? space = CurrentLayoutOrNull(doc);
            // The skipped count is reported in the status, which describes those frames as longer
            // than 1:15. The log lists at most 60 frames to keep it short.
            List<PlotFrame> detected = FrameScanner.DetectFromSelection(
                doc.Database, sel.Value.GetObjectIds(), space, out int skipped);
            Log.Info($"Chọn vùng{(preselected ? " (bôi đen sẵn)" : "")}: {sel.Value.Count} đối tượng -> {detected.Count} khung"
                + (skipped > 0 ? $", {skipped} khung dài bị bỏ" : "")
                + ": " + string.Join("; ", detected.Take(60).Select(
                    f => $"{f.SourceText}:{f.Name} {f.SizeText} @({f.Bounds.MinX:0},{f.Bounds.MinY:0})")));

            string lenNote = skipped > 0
                ? $"  ⚠ {skipped} khung dài bị bỏ (dài hơn 1:15) — in tờ đó bằng \"Chọn khung\" hoặc \"Chọn 2 góc\"."
                : "";

            if (detected.Count == 0)
            {
                Status = "Không nhận ra khung nào trong vùng đã chọn."
                    + " Thử bôi đen rộng hơn (bao trọn khung ngoài) hoặc dùng \"Chọn khung\"." + lenNote;
                Dialogs.Warn(Status);
                return false;
            }

            // Frames are added to the list only when AppendSelection is on and the list already
            // belongs to this document; otherwise the list is replaced. A duplicate is a frame
            // with the same space and identical bounds.
            List<PlotFrame> existing = AppendSelection && _listDoc == doc
                ? new List<PlotFrame>(Frames) : new List<PlotFrame>();
            List<PlotFrame> all = existing
                .Concat(detected.Where(f => !existing.Any(
                    e => e.SpaceName == f.SpaceName && e.Bounds == f.Bounds)))
                .ToList();

            _listDoc = doc;
            // The combined list is sorted as a whole, so existing frames may move among the new
            // ones.
            SetFrames(SortFrames(all));

            Status = $"Nhận được {detected.Count} khung từ vùng chọn — tổng {Frames.Count} tờ."
                + SkewNote(ed, detected) + lenNote;

            // Returning true tells Plot that a fresh list is ready.
            ZaldeliaPalette.Show("print");
            return true;
        }

        /// <summary>Chọn một rectangle bao các bản vẽ (hoặc bấm 2 góc) rồi nhận mọi khung nằm trọn trong đó.</summary>
        public void SelectByContainer(Document doc)
        {
            Editor ed = doc.Editor;
            // AllowNone makes Enter return None, which switches to picking two corners.
            var opt = new PromptEntityOptions("\nChọn rectangle bao các bản vẽ cần in <Enter = bấm 2 góc>: ")
            {
                AllowNone = true
            };
            opt.SetRejectMessage("\nChỉ chọn polyline (hình chữ nhật).");
            opt.AddAllowedClass(typeof(Polyline), true);
            opt.AddAllowedClass(typeof(Polyline2d), true);
            PromptEntityResult res = ed.GetEntity(opt);

            Rect2 box;
            ObjectId exclude = ObjectId.Null;
            bool enlarged = false;
            if (res.Status == PromptStatus.OK)
            {
                using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    // The picked polyline's extents become the box. Its id is excluded so the
                    // rectangle itself is not detected as a frame.
                    Extents3d ext = ((Entity)tr.GetObject(res.ObjectId, OpenMode.ForRead)).GeometricExtents;
                    box = new Rect2(ext.MinPoint.X, ext.MinPoint.Y, ext.MaxPoint.X, ext.MaxPoint.Y);
                    tr.Commit();
                    exclude = res.ObjectId;
                }
            }
            else if (res.Status == PromptStatus.None)
            {
                PromptPointResult p1 = ed.GetPoint("\nGóc thứ nhất của vùng bao các bản vẽ: ");
                if (p1.Status != PromptStatus.OK) { Cancelled(); return; }
                PromptPointResult p2 = ed.GetCorner(
                    new PromptCornerOptions("\nGóc đối diện: ", p1.Value));
                if (p2.Status != PromptStatus.OK) { Cancelled(); return; }
                box = UcsWindowToWcs(ed, p1.Value, p2.Value, out enlarged);
            }
            else
            {
                Cancelled();
                return;
            }

            // A degenerate box, such as two clicks on the same point, ends silently without a
            // status change.
            if (box.Width <= 0 || box.Height <= 0) return;

            var (found, order) = FramesInBox(doc, box, exclude);
            if (found.Count == 0)
            {
                Status = "Không nhận ra khung nào nằm trọn trong rectangle. Kiểm tra rectangle bao trọn khung ngoài các bản vẽ, hoặc dùng \"Chọn vùng\".";
                Dialogs.Warn(Status);
                return;
            }

            // Unlike SelectRegion, existing frames keep their order and new ones are appended in
            // the order FramesInBox chose, with no resort by the Order setting.
            List<PlotFrame> existing = AppendSelection && _listDoc == doc
                ? new List<PlotFrame>(Frames) : new List<PlotFrame>();
            List<PlotFrame> added = found
                .Where(f => !existing.Any(e => e.SpaceName == f.SpaceName && e.Bounds == f.Bounds))
                .ToList();

            _listDoc = doc;
            SetFrames(existing.Concat(added));

            string orderText = order == SheetOrder.TopToBottomLeftToRight
                ? "trên → dưới (theo cột)" : "trái → phải (theo hàng)";
            Status = $"Nhận được {found.Count} khung trong rectangle, xếp {orderText} — tổng {Frames.Count} tờ."
                + (enlarged ? " " + UcsEnlargedNote(ed, "vùng bao") : "")
                + SkewNote(ed, found);
            ZaldeliaPalette.Show("print");
        }

        /// <summary>
        /// Writes the note to the command line and returns the same text for the status.
        /// </summary>
        private static string UcsEnlargedNote(Editor ed, string what)
        {
            string text = "UCS đang xoay: " + what + " 2 góc đã được nới thành hình chữ nhật song song trục WCS"
                + " bao trọn vùng bấm (rộng hơn vùng đã chọn). Muốn đúng vùng: gõ UCS → World rồi chọn lại.";
            ed.WriteMessage("\n[ZALDELIA] " + text);
            return text;
        }

        /// <summary>Ghi cảnh báo cho từng khung xoay lệch ra dòng lệnh, trả về dòng tóm tắt.</summary>
        private static string SkewNote(Editor ed, IEnumerable<PlotFrame> frames)
        {
            // Each skewed frame's warning is written to the command line; an empty string means no
            // skewed frames.
            var skewed = frames.Where(f => f.IsSkewed).ToList();
            if (skewed.Count == 0) return "";
            foreach (var f in skewed) ed.WriteMessage("\n[ZALDELIA] " + f.Warning);
            return $"  ⚠ {skewed.Count} khung xoay lệch — in theo hình bao, cần kiểm tra khổ.";
        }

        /// <summary>
        /// Các khung nằm trọn trong vùng bao, đã xếp theo thứ tự tự chọn (theo hàng hoặc theo cột).
        /// </summary>
        internal (List<PlotFrame> frames, SheetOrder order) FramesInBox(Document doc, Rect2 box, ObjectId exclude)
        {
            // The tolerance is 0.1% of the larger side. For an 84100 by 59400 box it is 84.1
            // units, so a frame poking out by up to that much still counts as inside.
            var sw = Stopwatch.StartNew();
            string? space = CurrentLayoutOrNull(doc);
            List<ObjectId> ids = FrameScanner.IdsInside(doc.Database, doc.Database.CurrentSpaceId, box, exclude);
            double tol = 0.001 * Math.Max(box.Width, box.Height);
            List<PlotFrame> frames = FrameScanner.DetectFromSelection(doc.Database, ids, space)
                .Where(f => box.Contains(f.Bounds, tol)).ToList();
            // The order is chosen from the frames' own layout (by rows or by columns), and draw
            // order is also passed to the sorter.
            SheetOrder order = FrameSorter.AutoOrder(frames.Select(f => f.Bounds).ToList());
            List<PlotFrame> sorted = FrameSorter.Sort(frames, order, f => f.Bounds, f => f.DrawOrder);
            Log.Info($"Rectangle tổng ({box.Width:0} × {box.Height:0}): {ids.Count} đối tượng ứng viên -> {frames.Count} khung, thứ tự {order}, {sw.ElapsedMilliseconds} ms");
            return (sorted, order);
        }

        public void ScanAll(Document doc)
        {
            // Uses the rule scan only if at least one rule is enabled; otherwise it falls back to
            // automatic outer-frame detection. Either way the list is replaced, whatever
            // AppendSelection says.
            bool useRules = Rules.Any(r => r.Enabled);
            List<PlotFrame> found = useRules
                ? FrameScanner.Scan(doc.Database, PrintSession.ScanOptions())
                : BatchPrintRunner.DetectFrames(doc.Database, BatchFrameMode.Auto);
            _listDoc = doc;
            SetFrames(found);

            // Groups the count per space for the status, e.g. "Model: 4, Layout1: 2".
            string space = string.Join(", ", Frames.GroupBy(f => f.SpaceName)
                .Select(g => $"{g.Key}: {g.Count()}"));
            string autoNote = useRules ? "" : " (chưa có quy tắc nhận khung — đã tự nhận khung ngoài như bôi đen cả bản vẽ;"
                + " muốn quét theo khung mẫu / block / layer: \"Nhận khung\")";
            Status = Frames.Count == 0
                ? (useRules ? "Không tìm thấy khung nào theo quy tắc hiện có."
                            : "Không tự nhận ra khung nào trong bản vẽ. Thêm \"Khung mẫu\" (Nhận khung) hoặc dùng \"Chọn khung\".")
                : $"Đã quét {Path.GetFileName(doc.Name)} — {space}." + autoNote + SkewNote(doc.Editor, Frames);

            ZaldeliaPalette.Show("print");
        }

        // ==================================================================
        // Khung in
        // ==================================================================

        public void PickFrames(Document doc)
        {
            Editor ed = doc.Editor;
            // DXF group code 0 filters by entity type: lightweight polylines, old-style polylines
            // and block inserts.
            var sf = new SelectionFilter(new[] { new TypedValue(0, "LWPOLYLINE,POLYLINE,INSERT") });
            var res = ed.GetSelection(new PromptSelectionOptions
            {
                MessageForAdding = "\nChọn từng khung cần in: "
            }, sf);
            if (res.Status != PromptStatus.OK) { Cancelled(); return; }

            string? space = CurrentLayoutOrNull(doc);
            List<PlotFrame> added = new List<PlotFrame>();
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in res.Value.GetObjectIds())
                {
                    if (!(tr.GetObject(id, OpenMode.ForRead) is Entity ent)) continue;
                    // Entities that cannot be measured as a frame are skipped; the measured angle
                    // is passed on so skewed frames can warn.
                    if (!FrameScanner.TryMeasure(ent, tr, out Rect2 r, out _, out double angle)) continue;
                    added.Add(FrameScanner.CreateManual(r, space, angle));
                }
                tr.Commit();
            }

            AddFrames(doc, added);
            // Appended because AddFrames has just set the status.
            if (added.Count > 0) Status += SkewNote(ed, added);
        }

        /// <summary>Bấm 2 góc một vùng bất kỳ làm một tờ in.</summary>
        public void PickWindow(Document doc)
        {
            // The window becomes one manual frame with angle 0, so it is never reported as skewed.
            Editor ed = doc.Editor;
            PromptPointResult p1 = ed.GetPoint("\nGóc thứ nhất của vùng in: ");
            if (p1.Status != PromptStatus.OK) { Cancelled(); return; }
            PromptPointResult p2 = ed.GetCorner(
                new PromptCornerOptions("\nGóc đối diện: ", p1.Value));
            if (p2.Status != PromptStatus.OK) { Cancelled(); return; }

            Rect2 r = UcsWindowToWcs(ed, p1.Value, p2.Value, out bool enlarged);
            if (r.Width <= 0 || r.Height <= 0) return;
            AddFrames(doc, new List<PlotFrame> { FrameScanner.CreateManual(r, CurrentLayoutOrNull(doc), 0) });
            if (enlarged) Status += " " + UcsEnlargedNote(ed, "vùng in");
        }

        /// <summary>Hình bao (WCS) của vùng bấm 2 góc theo UCS đang dùng. Khi UCS xoay, vùng được nới
        /// thành hình chữ nhật song song trục WCS bao trọn vùng bấm (<paramref name="enlarged"/> = true).</summary>
        private static Rect2 UcsWindowToWcs(Editor ed, Point3d p1, Point3d p2, out bool enlarged)
        {
            // Builds the four corners of the window in UCS, moves them to WCS, and returns their
            // axis-aligned bounds. The result is exact only when the UCS is parallel to WCS and
            // turned by a quarter turn as IsQuarterTurn judges it. A UCS turned 30° sets enlarged
            // to true.
            Matrix3d ucs = ed.CurrentUserCoordinateSystem;
            var corners = new[] { p1, new Point3d(p2.X, p1.Y, p1.Z),
                                   p2, new Point3d(p1.X, p2.Y, p2.Z) }
                .Select(c => c.TransformBy(ucs)).ToList();
            CoordinateSystem3d cs = ucs.CoordinateSystem3d;
            enlarged = !cs.Zaxis.IsParallelTo(Vector3d.ZAxis)
                || !BlockFrameMath.IsQuarterTurn(System.Math.Atan2(cs.Xaxis.Y, cs.Xaxis.X));
            return new Rect2(corners.Min(p => p.X), corners.Min(p => p.Y),
                             corners.Max(p => p.X), corners.Max(p => p.Y));
        }

        /// <summary>
        /// Chọn một đối tượng mẫu để thêm quy tắc nhận khung (theo block, layer hoặc kích thước), rồi quét lại.
        /// </summary>
        public void PickRule(Document doc, FrameRuleKind kind)
        {
            // Block, layer and sample-size rules all come from one picked entity. After the rule
            // is added, the whole drawing is scanned again.
            Editor ed = doc.Editor;
            string prompt = kind switch
            {
                FrameRuleKind.Block => "\nChọn một block khung tên mẫu: ",
                FrameRuleKind.Layer => "\nChọn một polyline khung (lấy layer của nó): ",
                _ => "\nChọn một khung mẫu (polyline chữ nhật hoặc block): ",
            };
            var opt = new PromptEntityOptions(prompt);
            opt.SetRejectMessage("\nChỉ chọn polyline hoặc block.");
            opt.AddAllowedClass(typeof(Polyline), true);
            opt.AddAllowedClass(typeof(Polyline2d), true);
            opt.AddAllowedClass(typeof(BlockReference), true);
            PromptEntityResult res = ed.GetEntity(opt);
            if (res.Status != PromptStatus.OK) { Cancelled(); return; }

            FrameRule? rule = null;
            using (Transaction tr = doc.Database.TransactionManager.StartTransaction())
            {
                var ent = (Entity)tr.GetObject(res.ObjectId, OpenMode.ForRead);
                switch (kind)
                {
                    case FrameRuleKind.Block:
                        // Uses FrameScanner.EffectiveName; a non-block entity leaves the rule
                        // null.
                        if (ent is BlockReference br) rule = FrameRule.ForBlock(FrameScanner.EffectiveName(br, tr));
                        break;
                    case FrameRuleKind.Layer:
                        rule = FrameRule.ForLayer(ent.Layer);
                        break;
                    case FrameRuleKind.SampleSize:
                        // Takes the measured width and height; whether only the height counts is
                        // asked after the transaction.
                        if (FrameScanner.TryMeasure(ent, tr, out Rect2 r, out _))
                            rule = FrameRule.Sample(r.Width, r.Height, false);
                        break;
                }
                tr.Commit();
            }

            // Null means the entity did not fit the rule kind, either not a block or not
            // measurable as a frame.
            if (rule == null)
            {
                Dialogs.Warn(kind == FrameRuleKind.Block ? "Đối tượng đã chọn không phải block."
                                                          : "Đối tượng đã chọn không phải polyline chữ nhật hoặc block.");
                return;
            }

            if (kind == FrameRuleKind.SampleSize
                && Dialogs.Ask("Các khung chỉ cùng CHIỀU CAO, còn chiều dài khác nhau (khung dài tùy ý)?\n\nCó = chỉ so chiều cao.  Không = so cả 2 cạnh."))
                rule.AnyLength = true;

            // Adding the rule saves it, and ScanAll then replaces the list using the enabled
            // rules.
            AddRuleItem(rule);
            ScanAll(doc);
        }

        /// <summary>
        /// Forgets the owning document as well, so the next selection starts a new list in any
        /// drawing.
        /// </summary>
        public void ClearList()
        {
            _listDoc = null;
            SetFrames(Array.Empty<PlotFrame>());
            FrameOverlay.Clear();
            Status = "Đã xóa danh sách. Bấm \"Chọn vùng\" để chọn lại.";
        }

        /// <summary>
        /// Each change fires IsSelected on the frame, and OnFrameChanged then refreshes the counts
        /// and the overlay.
        /// </summary>
        public void SelectAll(bool value)
        {
            foreach (PlotFrame f in Frames) f.IsSelected = value;
        }

        /// <summary>
        /// A move that would leave the list is ignored. For example, the first frame with delta -1
        /// gives a target of -1 and nothing happens.
        /// </summary>
        public void Move(PlotFrame frame, int delta)
        {
            int from = Frames.IndexOf(frame);
            int to = from + delta;
            if (from < 0 || to < 0 || to >= Frames.Count) return;
            Frames.Move(from, to);
            Renumber();
        }

        /// <summary>
        /// Removal goes by instance. If nothing is left, ClearList also resets the owning document
        /// and the status.
        /// </summary>
        public void Remove(IEnumerable<PlotFrame> frames)
        {
            HashSet<PlotFrame> drop = frames.ToHashSet();
            int before = Frames.Count;
            SetFrames(Frames.Where(f => !drop.Contains(f)).ToList());
            int removed = before - Frames.Count;
            if (Frames.Count == 0) ClearList();
            else if (removed > 0) Status = $"Đã bỏ {removed} tờ khỏi danh sách — còn {Frames.Count} tờ.";
        }

        /// <summary>
        /// Zooming is refused for another drawing's list, because the bounds belong to that
        /// drawing. A frame with no layout name is treated as Model.
        /// </summary>
        public void ZoomTo(Document doc, PlotFrame frame)
        {
            if (_listDoc != doc) throw new Core.UserException(ListOfOtherDrawing);
            string layout = frame.LayoutName ?? "Model";
            if (!string.Equals(LayoutManager.Current.CurrentLayout, layout, StringComparison.OrdinalIgnoreCase))
                LayoutManager.Current.CurrentLayout = layout;
            // Whole-layout frames only switch the layout; other frames zoom to their bounds.
            if (!frame.IsWholeLayout) ViewHelper.ZoomTo(doc.Editor, frame.Bounds);
            RefreshOverlay();
        }

        // ==================================================================
        // In
        // ==================================================================

        /// <summary>In các tờ đã tick ra máy in hoặc PDF. Có vùng bôi đen sẵn, danh sách rỗng hoặc
        /// thuộc bản vẽ khác thì chọn vùng lại trước.</summary>
        public void Plot(Document doc, string? deviceOverride = null)
        {
            // Selection runs again when there is a pickfirst selection, when the list is empty, or
            // when the list belongs to another drawing. A cancelled selection ends the call
            // quietly.
            PromptSelectionResult pre = doc.Editor.SelectImplied();
            if (pre.Status == PromptStatus.OK && pre.Value.Count > 0
                || Frames.Count == 0 || _listDoc != doc)
            {
                if (!SelectRegion(doc)) return;
            }

            var printable = Frames.Where(f => f.IsSelected).ToList();
            if (printable.Count == 0)
                throw new Core.UserException(
                    "Chưa có tờ nào được tick chọn trong danh sách. Tick tờ cần in, hoặc \"Xóa danh sách\" rồi bôi đen lại.");
            if (_listDoc != doc)
                throw new Core.UserException(ListOfOtherDrawing);

            // Prints the working copy, unsaved edits included, carrying the saved profile's name.
            var setup = _editing.Clone();
            setup.Name = _selected.Name;
            // An explicit device wins. Otherwise the profile's device is resolved against the real
            // device list, skipping the leading default label.
            string device = deviceOverride ?? PlotService.ResolveDevice(setup.Device, Devices.Skip(1).ToList());

            // Frames that cannot be printed come back as messages. At most 10 are shown, and
            // printing continues only if jobs remain and the user agrees.
            var (jobs, skipped) = PrintWorkflow.Prepare(doc, printable, setup, device);
            if (skipped.Count > 0)
            {
                string list = string.Join("\n", skipped.Take(10))
                    + (skipped.Count > 10 ? $"\n... và {skipped.Count - 10} tờ khác" : "");
                if (jobs.Count == 0)
                    throw new Core.UserException("Không tờ nào in được:\n" + list);
                if (!Dialogs.Ask($"Một số tờ không in được:\n{list}\n\nVẫn in {jobs.Count} tờ còn lại?"))
                    return;
            }

            // The overlay is cleared before plotting and restored in the finally block, even when
            // plotting throws.
            FrameOverlay.Clear();
            Status = $"Đang in {jobs.Count} tờ ra {device}...";
            var sw = Stopwatch.StartNew();
            PrintResult result;
            try
            {
                result = PlotService.IsPdfDevice(device)
                    ? PrintWorkflow.PlotPdf(doc, jobs, setup, device)
                    : PrintWorkflow.PlotPrinter(doc, jobs, setup, device);
            }
            finally { RefreshOverlay(); }

            string warn = result.Warnings.Count > 0
                ? "\n\nLưu ý:\n" + string.Join("\n", result.Warnings.Distinct())
                : "";
            // An incomplete run is a cancellation. A non-null folder marks the PDF path, where
            // nothing was written; paper output reports how many sheets were printed.
            if (!result.Completed)
            {
                Status = (result.Folder != null
                    ? "Đã hủy in — chưa tạo file PDF nào."
                    : $"Đã hủy in (đã in {result.SheetCount} tờ).");
                return;
            }

            Log.Info($"In {doc.Name}: {result.SheetCount} tờ -> {device} ({setup.Name})");
            // Earlier outputs are kept when this run gives no folder or no files. When merging,
            // the last file in the result is remembered; otherwise the first.
            _lastFolder = result.Folder ?? _lastFolder;
            _lastFile = result.Files.Count == 0
                ? _lastFile
                : (setup.MergePdf ? result.Files[result.Files.Count - 1] : result.Files[0]);
            OnChanged(nameof(HasLastFolder));
            OnChanged(nameof(HasLastFile));
            OnChanged(nameof(LastFileTip));
            Status = $"✔ In xong {result.SheetCount} tờ trong {sw.Elapsed.TotalSeconds:0} giây."
                + (result.Folder != null ? "  Lưu tại: " + result.Folder : "");
            doc.Editor.WriteMessage("\n[ZALDELIA] " + Status + "\n");

            // Offered only for file output that actually wrote files.
            if (result.Folder != null && result.Files.Count > 0)
                OfferDeleteStale(doc, setup, result);

            if (warn.Length > 0) Dialogs.Info("In xong." + warn);
        }

        /// <summary>
        /// Sau khi in, hỏi xóa các tệp PDF tờ lẻ cũ của bản vẽ này còn trong thư mục in
        /// (do lần in trước tạo ra, lần này không tạo). Danh sách lấy từ <see cref="StalePdfFinder"/>.
        /// </summary>
        private void OfferDeleteStale(Document doc, PrintProfile profile, PrintResult result)
        {
            // Candidates are the folder's PDFs that match the per-sheet name template for this
            // drawing, minus the files this run wrote or listed as not written.
            List<string> stale;
            try
            {
                stale = StalePdfFinder.Find(
                    profile.FileNameTemplate,
                    PrintWorkflow.DocumentNames(doc).Item1,
                    Directory.GetFiles(result.Folder!, "*.pdf"),
                    result.Files.Concat(result.NotWritten ?? Array.Empty<string>()));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                // If the folder cannot be read, the error is logged and the offer is skipped
                // without disturbing the successful print.
                Log.Error("Không đọc được thư mục " + result.Folder + " để tìm PDF cũ", ex);
                return;
            }
            if (stale.Count == 0) return;

            string shown = string.Join("\n", stale.Take(10).Select(Path.GetFileName))
                + (stale.Count > 10 ? $"\n... và {stale.Count - 10} tệp khác" : "");
            Log.Info($"PDF cũ còn trong {result.Folder}: {stale.Count} tệp");
            if (!Dialogs.Ask(
                    $"Thư mục in còn {stale.Count} tệp PDF tờ lẻ cũ của bản vẽ này"
                    + $" (của lần in trước, lần này không tạo ra):\n\n{shown}\n\n"
                    + $"Xóa {stale.Count} tệp cũ?",
                    "ZALDELIA CAD — tệp PDF cũ", true, true))
                return;

            // Each failed delete is counted and reported as a file that is still open; the
            // remaining files are still deleted.
            int failed = 0;
            foreach (string file in stale)
            {
                try { LongPath.DeleteFile(file); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { failed++; }
            }
            Status += $"  Đã xóa {stale.Count - failed} tệp PDF cũ"
                + (failed > 0 ? $" ({failed} tệp đang mở, không xóa được)." : ".");
        }

        /// <summary>
        /// Produces the same setup and device that Plot would use, for callers that print on their
        /// own.
        /// </summary>
        internal (PrintProfile setup, string device) CurrentPlotSetup()
        {
            PrintProfile profile = _editing.Clone();
            profile.Name = _selected.Name;
            return (profile, PlotService.ResolveDevice(profile.Device, Devices.Skip(1).ToList()));
        }

        /// <summary>
        /// A null argument keeps the previous value; the three notifications are raised either way.
        /// </summary>
        internal void RememberOutput(string? folder, string? file)
        {
            if (folder != null) _lastFolder = folder;
            if (file != null) _lastFile = file;
            OnChanged(nameof(HasLastFolder));
            OnChanged(nameof(HasLastFile));
            OnChanged(nameof(LastFileTip));
        }

        /// <summary>Mở thư mục PDF của lần in gần nhất (chưa in thì thư mục in của bản vẽ đang mở).</summary>
        public void OpenLastFolder()
        {
            // Before any print, falls back to the output folder the working copy would give for
            // the active drawing. The folder opens only if it exists.
            string? folder = _lastFolder;
            if (folder == null && AcadApp.DocumentManager.MdiActiveDocument is { } doc)
                folder = PrintWorkflow.OutputFolder(doc, _editing);
            if (folder != null && LongPath.DirectoryExists(folder)) PrintWorkflow.OpenFolder(folder);
            else Dialogs.Info("Chưa có thư mục PDF (sẽ được tạo khi in lần đầu).");
        }

        /// <summary>Mở file PDF của lần in vừa rồi.</summary>
        public void OpenLastFile()
        {
            if (_lastFile != null && LongPath.FileExists(_lastFile)) PrintWorkflow.OpenFile(_lastFile);
            else Dialogs.Info("Không còn file PDF của lần in vừa rồi (đã bị xóa hoặc đổi tên).");
        }

        // ==================================================================
        // Nội bộ
        // ==================================================================

        private string ListOfOtherDrawing =>
            "Danh sách tờ thuộc bản vẽ "
            + System.IO.Path.GetFileName(_listDoc?.Name ?? "khác")
            + " — chuyển sang bản vẽ đó, hoặc \"Chọn vùng\" lại ở bản vẽ này.";
        /// <summary>
        /// Leaves Frames and the owning document untouched; only the status changes.
        /// </summary>
        private void Cancelled() => Status = "Đã hủy chọn. Danh sách tờ giữ nguyên.";

        /// <summary>
        /// Tên layout đang làm việc khi ở paper space (không ở trong viewport); còn lại null.
        /// </summary>
        private static string? CurrentLayoutOrNull(Document doc)
        {
            // TileMode means the Model tab. CVPORT 1 is the paper space viewport; any other value
            // means work inside a model viewport.
            if (doc.Database.TileMode) return null;
            if (Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("CVPORT"),
                System.Globalization.CultureInfo.InvariantCulture) != 1) return null;
            return LayoutManager.Current.CurrentLayout;
        }

        /// <summary>
        /// Called by the single-frame pick paths. These always add to an existing list of the same
        /// drawing, whatever AppendSelection says, and do not sort.
        /// </summary>
        private void AddFrames(Document doc, List<PlotFrame> added)
        {
            if (added.Count == 0)
            {
                Status = "Không có khung hợp lệ trong các đối tượng đã chọn (cần polyline chữ nhật hoặc block).";
                return;
            }

            List<PlotFrame> existing = _listDoc == doc
                ? new List<PlotFrame>(Frames) : new List<PlotFrame>();
            _listDoc = doc;
            SetFrames(existing.Concat(added
                .Where(a => !existing.Any(e => e.SpaceName == a.SpaceName && e.Bounds == a.Bounds))));
            Status = $"Đã thêm {added.Count} tờ — tổng {Frames.Count} tờ.";
            ZaldeliaPalette.Show("print");
        }

        /// <summary>Xếp tờ: nhóm theo không gian, Model trước, trong mỗi nhóm theo <see cref="Order"/>.</summary>
        private List<PlotFrame> SortFrames(IEnumerable<PlotFrame> frames) => frames
            .GroupBy(f => f.SpaceName)
            .OrderBy(g => g.Key == "Model" ? 0 : 1)
            .SelectMany(g => FrameSorter.Sort(g, Order, f => f.Bounds, f => f.DrawOrder))
            .ToList();

        /// <summary>
        /// Needs no work on an empty list; otherwise the current frames are re-sorted by the new
        /// order.
        /// </summary>
        private void ResortFrames()
        {
            if (Frames.Count > 0) SetFrames(SortFrames(Frames.ToList()));
        }

        /// <summary>
        /// Unsubscribes from the old frames first, so a frame kept in the new list is not
        /// subscribed twice.
        /// </summary>
        private void SetFrames(IEnumerable<PlotFrame> frames)
        {
            foreach (PlotFrame f in Frames) f.PropertyChanged -= OnFrameChanged;
            // Materialized before Clear, because the argument may be a lazy query over Frames
            // itself and would otherwise see an empty list.
            var list = frames.ToList();
            Frames.Clear();
            foreach (PlotFrame f in list)
            {
                f.PropertyChanged += OnFrameChanged;
                Frames.Add(f);
            }
            // A selected frame that was dropped is deselected so the panel does not point at a
            // removed sheet.
            if (_selectedFrame != null && !list.Contains(_selectedFrame)) SelectedFrame = null;
            Renumber();
            OnChanged(nameof(HasFrames));
        }

        /// <summary>
        /// Numbers run from 1 in list order and are what the overlay draws.
        /// </summary>
        private void Renumber()
        {
            int n = 1;
            foreach (PlotFrame f in Frames) f.Number = n++;
            RefreshPageTexts();
            OnChanged(nameof(SummaryText));
            OnChanged(nameof(PlotButtonText));
            RefreshOverlay();
        }

        /// <summary>
        /// Draws numbers only when they are switched on and the list's drawing is the active one;
        /// in every other case the overlay is cleared.
        /// </summary>
        private void RefreshOverlay()
        {
            Document? doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (!_showNumbers || _listDoc == null || _listDoc != doc)
            {
                FrameOverlay.Clear();
                return;
            }
            FrameOverlay.Show(_listDoc, Frames);
        }

        /// <summary>Tính lại dòng mô tả khổ in của từng tờ theo hồ sơ đang chỉnh.</summary>
        private void RefreshPageTexts()
        {
            // A frame whose description fails shows "?" instead of stopping the refresh of the
            // rest.
            bool isPdf = IsPdf;
            foreach (PlotFrame f in Frames)
            {
                try { f.PageText = PagePlanner.Describe(f, _editing, isPdf); }
                catch { f.PageText = "?"; }
            }
            OnChanged(nameof(SummaryText));
        }

        /// <summary>
        /// Ticking a frame changes the counts and the overlay. A frame's own paper change only
        /// needs its page description rebuilt.
        /// </summary>
        private void OnFrameChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(PlotFrame.IsSelected))
            {
                OnChanged(nameof(SummaryText));
                OnChanged(nameof(PlotButtonText));
                RefreshOverlay();
            }
            else if (e.PropertyName == nameof(PlotFrame.Paper))
                RefreshPageTexts();
        }

        /// <summary>
        /// Three cases: no list yet, returning to the list's drawing (overlay redrawn), or another
        /// drawing (overlay cleared, list kept).
        /// </summary>
        private void OnDocumentChanged()
        {
            Document? doc = AcadApp.DocumentManager.MdiActiveDocument;
            if (doc == null) { Status = "Chưa mở bản vẽ nào."; return; }

            if (_listDoc == null)
                Status = "Bản vẽ: " + Path.GetFileName(doc.Name) + " — bấm \"Chọn vùng\" để chọn tờ cần in.";
            else if (doc == _listDoc)
            {
                RefreshOverlay();
                Status = $"Quay lại {Path.GetFileName(doc.Name)} — {Frames.Count} tờ đã chọn vẫn còn.";
            }
            else
            {
                FrameOverlay.Clear();
                Status = $"Bản vẽ: {Path.GetFileName(doc.Name)}. Danh sách {Frames.Count} tờ thuộc {Path.GetFileName(_listDoc.Name)}"
                    + " — \"Chọn vùng\" để chọn tờ của bản vẽ này.";
            }
        }

        /// <summary>
        /// The closed document can no longer be drawn on, so the overlay, the owner and the list
        /// are all reset.
        /// </summary>
        private void OnListDocumentClosed()
        {
            FrameOverlay.Clear();
            _listDoc = null;
            SetFrames(Array.Empty<PlotFrame>());
            Status = "Bản vẽ của danh sách tờ đã đóng. Bấm \"Chọn vùng\" ở bản vẽ đang mở.";
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName lets property setters raise their own name without passing it.
        /// </summary>
        private void OnChanged([CallerMemberName] string? name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
