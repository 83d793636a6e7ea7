/*
 * Builds the Layer ribbon panel: a non-editable combo for the current layer, a split button that
 * lists every layer with an on/off bulb, and rows of buttons that run layer commands. Each built
 * copy of the combo and toggle is kept in Built, so LayerWatch events can refill or reselect all
 * copies together; the first Build subscribes to those events once. Refresh reads the active
 * drawing's layers and rebuilds both lists, while ShowPicked only moves the combo selection. The
 * _syncing flag marks changes made by this code so the combo handler does not act on them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.Windows;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Layers.Logic;
using DraneVik.Plugin.UI;

namespace DraneVik.Plugin.Features.Layers.UI
{
    /// <summary>
    /// Nhóm Layer trên tab ZALDELIA: ô chọn layer hiện hành, nút bật / tắt từng layer,
    /// và bộ lệnh layer.
    /// </summary>
    public static class LayerQuickPanel
    {
        /// <summary>
        /// Every panel copy built since the last Reset; Refresh and ShowPicked update all of them,
        /// and both return at once while it is empty.
        /// </summary>
        private static readonly List<Parts> Built = new();
        /// <summary>
        /// True only while this class writes Combo.Current or refills the lists; the CurrentChanged
        /// handler returns early then, so a refill never sets the current layer or moves objects.
        /// </summary>
        private static bool _syncing;
        /// <summary>
        /// Makes sure the LayerWatch handlers are attached only once, however many times Build
        /// runs; Reset clears Built but leaves this set, so later builds reuse the same
        /// subscriptions.
        /// </summary>
        private static bool _hooked;

        /// <summary>
        /// The two controls of one panel copy whose contents depend on the drawing.
        /// </summary>
        private sealed record Parts(RibbonCombo Combo, RibbonSplitButton Toggle);

        /// <summary>Quên các panel đã dựng.</summary>
        public static void Reset() => Built.Clear();

        /// <summary>Tạo panel.</summary>
        public static RibbonPanel Build()
        {
            if (!_hooked)
            {
                _hooked = true;
                LayerWatch.Changed += Refresh;
                LayerWatch.SelectionChanged += ShowPicked;
            }

            RibbonCombo? combo = null;
            combo = new RibbonCombo
            {
                Width = 210,
                IsEditable = false,
                ShowText = false,
                ShowImage = true,
                ToolTip = new RibbonToolTip
                {
                    Title = "Layer hiện hành",
                    Content = "Chọn layer trong danh sách để đặt làm hiện hành " +
                              "(layer đang tắt / đóng băng thì tự bật lại). " +
                              "Đang chọn đối tượng thì ô hiện layer của đối tượng, " +
                              "chọn layer khác = chuyển đối tượng sang layer đó. " +
                              "Bật / tắt từng layer: nút \"Bật / tắt\" bên dưới " +
                              "hoặc ô layer trên Thanh nổi.",
                },
            };
            // Reads the chosen item's Tag, which is the layer name that Fill wrote; it ignores
            // items without a string Tag and any change made while _syncing is set.
            combo.CurrentChanged += (_, _) =>
            {
                if (_syncing || combo.Current is not RibbonItem { Tag: string } picked) return;
                string name = (string)picked.Tag;
                // If objects are selected in the active document, the choice moves them to that
                // layer; with nothing selected, it makes the layer current.
                LayerQuickService.OnActive(doc =>
                {
                    var picks = LayerQuickService.PickedIds(doc);
                    return picks is { Length: > 0 }
                        ? LayerQuickService.MoveToLayer(doc, picks, name)
                        : LayerQuickService.SetCurrent(doc, name);
                }, "đặt layer");
            };

            // IsSynchronizedWithCurrentItem is false, so the button keeps its own text and bulb
            // image instead of copying the last clicked item; the toggle commands live on the list
            // items that Fill adds.
            var toggle = new RibbonSplitButton
            {
                Text = "Bật / tắt",
                ShowText = true,
                ShowImage = true,
                Image = IconFactory.Get("bulb_on", 16),
                LargeImage = IconFactory.Get("bulb_on", 32),
                Size = RibbonItemSize.Standard,
                Orientation = Orientation.Horizontal,
                IsSplit = false,
                IsSynchronizedWithCurrentItem = false,
                ListStyle = RibbonSplitButtonListStyle.List,
                ToolTip = new RibbonToolTip
                {
                    Title = "Bật / tắt layer",
                    Content = "Danh sách layer: bóng đèn sáng = đang bật. " +
                              "Bấm tên layer = bật ↔ tắt ngay (layer đóng băng " +
                              "thì tan băng và bật).",
                },
            };

            // Registered before the panel is assembled; its lists stay empty until Refresh fills
            // them.
            Built.Add(new Parts(combo, toggle));

            // The two row breaks split this row panel into three lines: the combo, then the toggle
            // with the all-off, freeze and thaw icons, then the lock, unlock, make-current,
            // previous and unisolate icons.
            var selectRow = new RibbonRowPanel();
            selectRow.Items.Add(combo);
            selectRow.Items.Add(new RibbonRowBreak());
            selectRow.Items.Add(toggle);
            selectRow.Items.Add(Icon("Tắt hết layer", "ZALDELIA_LAYER_TATHET",
                "Tắt mọi layer, chỉ giữ layer hiện hành. Bật lại: Bật hết layer.", "lay_alloff"));
            selectRow.Items.Add(Icon("Đóng băng layer", "_LAYFRZ",
                "Đóng băng layer của đối tượng chọn (LAYFRZ).", "lay_freeze"));
            selectRow.Items.Add(Icon("Tan băng hết", "_LAYTHW",
                "Tan băng mọi layer (LAYTHW).", "lay_thaw"));
            selectRow.Items.Add(new RibbonRowBreak());
            selectRow.Items.Add(Icon("Khóa layer", "_LAYLCK",
                "Khóa layer của đối tượng chọn — vẫn thấy nhưng không sửa được (LAYLCK).", "lay_lock"));
            selectRow.Items.Add(Icon("Mở khóa hết", "ZALDELIA_LAYER_MOKHOAHET",
                "Mở khóa mọi layer.", "lay_unlock"));
            selectRow.Items.Add(Icon("Hiện hành theo đối tượng", "_LAYMCUR",
                "Đặt layer của đối tượng chọn làm layer hiện hành (LAYMCUR).", "lay_mcur"));
            selectRow.Items.Add(Icon("Trạng thái layer trước", "_LAYERP",
                "Trả lại trạng thái layer trước lần đổi gần nhất (LAYERP).", "lay_prev"));
            selectRow.Items.Add(Icon("Bỏ chỉ hiện", "_LAYUNISO",
                "Trả lại các layer trước lệnh Chỉ hiện layer (LAYUNISO).", "lay_uniso"));

            // Commands prefixed with an underscore are AutoCAD's own layer commands in their
            // language-independent form; ZALDELIA_ names are the plugin's own commands.
            var panel = RibbonBuilder.PanelMore("Layer",
                new RibbonItem[]
                {
                    RibbonBuilder.Large("Tắt layer\nđối tượng", "_LAYOFF",
                        "Chọn đối tượng → tắt layer của nó (LAYOFF). Bật lại: Bật hết layer hoặc nút Bật / tắt.",
                        "lay_off"),
                    RibbonBuilder.Large("Chỉ hiện\nlayer", "_LAYISO",
                        "Chọn đối tượng → chỉ hiện layer của chúng, các layer khác tắt (LAYISO). Trả lại: Bỏ chỉ hiện.",
                        "lay_iso"),
                    RibbonBuilder.Large("Bật hết\nlayer", "_LAYON",
                        "Bật mọi layer (LAYON).", "lay_on"),
                    selectRow,
                    RibbonBuilder.Large("Thanh\nnổi", "ZALDELIA_THANHNOI",
                        "Bật / tắt thanh nổi ZALDELIA: ô layer có bóng đèn bật / tắt từng layer, " +
                        "các nút layer và nút hay dùng (tự thêm bớt) — kéo đặt đâu cũng được.",
                        "floatbar"),
                },
                new RibbonItem[]
                {
                    RibbonBuilder.Small("Bảng layer", "_LAYER",
                        "Bảng quản lý layer của AutoCAD (LAYER).", "layer"),
                    RibbonBuilder.Small("Nhóm layer", "ZALDELIA_LAYER_NHOM",
                        "Bật / tắt / khóa / đóng băng cả nhóm layer theo mẫu tên.", "layer"),
                    RibbonBuilder.Small("Chọn cùng layer", "ZALDELIA_LAYER_CHONCUNG",
                        "Chọn mọi đối tượng cùng layer với đối tượng chọn (không gian đang vẽ).",
                        "lay_select"),
                    RibbonBuilder.Small("Xóa theo layer", "ZALDELIA_LAYER_XOATHEO",
                        "Xóa mọi đối tượng thuộc layer của đối tượng chọn (Model + Layout): báo số lượng, hỏi lại, U để hoàn tác.",
                        "lay_erase"),
                    RibbonBuilder.Small("Thứ tự vẽ theo layer", "ZALDELIA_LAYER_THUTU",
                        "Đưa cả layer của đối tượng chọn lên trên / xuống dưới (vd điểm cos, chữ lên trên hatch).",
                        "lay_order"),
                });

            // Comes after Built.Add, so a Refresh started through LayerWatch already includes this
            // new, still empty copy.
            LayerWatch.MarkDirty();
            return panel;
        }

        /// <summary>
        /// Same as RibbonBuilder.Small but shows only the icon, which keeps the three-line row
        /// compact.
        /// </summary>
        private static RibbonButton Icon(string text, string command, string tooltip, string icon)
        {
            var b = RibbonBuilder.Small(text, command, tooltip, icon);
            b.ShowText = false;
            return b;
        }

        /// <summary>
        /// Rebuilds both lists in every copy from the active drawing. With no document, the layer
        /// list is empty, so the combo has no items and the toggle shows a disabled placeholder. If
        /// reading the layers throws, the error is logged and the lists are left as they were.
        /// </summary>
        private static void Refresh()
        {
            if (Built.Count == 0) return;
            var doc = Application.DocumentManager.MdiActiveDocument;
            List<QuickLayer> layers;
            string? picked;
            try
            {
                layers = doc == null
                    ? new List<QuickLayer>()
                    : LayerQuickService.Read(doc.Database);
            }
            catch (Exception ex)
            {
                Log.Info("Không đọc được layer cho panel Layer: " + ex.Message);
                return;
            }
            // The layer of the current selection, or null; Fill selects this layer in the combo
            // instead of the current layer.
            picked = doc == null ? null : LayerQuickService.SelectionLayer(doc);
            // The finally block clears the flag even if Fill throws, so later user choices in the
            // combo still take effect.
            _syncing = true;
            try
            {
                foreach (var p in Built) Fill(p, layers, picked);
            }
            finally { _syncing = false; }
        }

        /// <summary>
        /// Cheaper than Refresh: it rebuilds no lists and only changes Combo.Current. The
        /// selection's layer wins; with nothing selected, the CLAYER system variable is read
        /// instead. If there is no active document, or reading CLAYER fails, it leaves the combos
        /// unchanged.
        /// </summary>
        private static void ShowPicked()
        {
            if (Built.Count == 0) return;
            if (Application.DocumentManager.MdiActiveDocument is not { } doc) return;
            string? sel = LayerQuickService.SelectionLayer(doc);
            string? cur = null;
            if (sel == null)
            {
                try { cur = (string)Application.GetSystemVariable("CLAYER"); }
                catch (Exception) { return; }
            }
            _syncing = true;
            try
            {
                // A name missing from the combo, such as an xref layer that Fill skipped, makes
                // Find return null, so the combo shows no item.
                foreach (var p in Built)
                    p.Combo.Current = Find(p.Combo, sel ?? cur);
            }
            finally { _syncing = false; }
        }

        /// <summary>
        /// Compares Tag case-insensitively and returns the first match, so "WALL" finds the item
        /// tagged "Wall"; a null or empty name gives null.
        /// </summary>
        private static RibbonItem? Find(RibbonCombo combo, string? name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            return combo.Items.OfType<RibbonItem>()
                .FirstOrDefault(i => i.Tag is string t &&
                    string.Equals(t, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The combo lists only layers not marked Xref, while the toggle lists them all. Both lists
        /// are cleared first, so calling this again replaces the old items instead of appending to
        /// them.
        /// </summary>
        private static void Fill(Parts p, List<QuickLayer> layers, string? picked)
        {
            p.Combo.Items.Clear();
            RibbonButton? hien = null;
            foreach (var l in layers.Where(l => !l.Xref))
            {
                var b = new RibbonButton
                {
                    Text = LayerQuick.Display(l),
                    ShowText = true,
                    ShowImage = true,
                    Tag = l.Name,
                    Image = IconFactory.Swatch(l.R, l.G, l.B, 16),
                };
                p.Combo.Items.Add(b);
                if (l.Current) hien = b;
            }
            // With picked null and layer "0" flagged Current, the "0" button is selected; if
            // picked is not among the listed names, the combo is left with no selection.
            p.Combo.Current = picked == null ? hien : Find(p.Combo, picked);

            p.Toggle.Items.Clear();
            foreach (var l in layers)
            {
                // The bulb follows LayerQuick.Visible, and the layer name goes into
                // CommandParameter so the one shared ToggleHandler knows which layer to switch.
                bool on = LayerQuick.Visible(l);
                var b = new RibbonButton
                {
                    Text = LayerQuick.Display(l),
                    ShowText = true,
                    ShowImage = true,
                    Size = RibbonItemSize.Standard,
                    Orientation = Orientation.Horizontal,
                    Image = IconFactory.Get(on ? "bulb_on" : "bulb_off", 16),
                    LargeImage = IconFactory.Get(on ? "bulb_on" : "bulb_off", 16),
                    CommandParameter = l.Name,
                    CommandHandler = ToggleHandler.Instance,
                };
                p.Toggle.Items.Add(b);
            }
            // Without layers, for example when no drawing is open, the toggle list shows a single
            // disabled line instead of being empty.
            if (layers.Count == 0)
                p.Toggle.Items.Add(new RibbonButton
                {
                    Text = "(chưa mở bản vẽ)",
                    ShowText = true,
                    IsEnabled = false,
                });
        }

        /// <summary>Kiểm thử tự động: nhãn hiện tại của các ô layer.</summary>
        internal static List<string> TestCurrentNames()
        {
            // Refreshes first so it reports state from the drawing, then returns each copy's
            // selected layer name; an entry is null where the combo has no selection.
            Refresh();
            return Built.Select(p =>
                    (p.Combo.Current as RibbonItem)?.Tag as string)
                .ToList()!;
        }

        internal static string TestSummary()
        {
            // Refreshes first, then counts the items of the first copy only; the other copies are
            // filled from the same layer list.
            Refresh();
            if (Built.Count == 0) return "panel Layer: chưa dựng";
            var p = Built[0];
            return $"panel Layer: {Built.Count} bản, ô layer {p.Combo.Items.Count} dòng, " +
                   $"bật/tắt {p.Toggle.Items.Count} dòng";
        }

        /// <summary>Bấm tên layer trong nút Bật / tắt: đổi nhanh.</summary>
        private sealed class ToggleHandler : System.Windows.Input.ICommand
        {
            /// <summary>
            /// A single stateless instance shared by every toggle item in every copy.
            /// </summary>
            public static readonly ToggleHandler Instance = new();
            /// <summary>
            /// CanExecute always returns true, so the event is never needed and its accessors do
            /// nothing.
            /// </summary>
            public event EventHandler CanExecuteChanged { add { } remove { } }
            public bool CanExecute(object? parameter) => true;

            public void Execute(object? parameter)
            {
                // Accepts either the clicked RibbonCommandItem, taking its CommandParameter, or
                // the layer name passed directly; any other parameter is ignored.
                string? name = parameter is RibbonCommandItem ci ? ci.CommandParameter as string
                             : parameter as string;
                if (name == null) return;
                LayerQuickService.OnActive(doc =>
                    LayerQuickService.ToggleVisible(doc, name), "bật / tắt layer");
            }
        }
    }
}
