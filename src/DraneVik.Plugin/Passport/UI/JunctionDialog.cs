/*
 * Shows a modal WPF form for the two roadways of a junction, the existing one and the new one,
 * plus sheet, scale and catalog options, all backed by one JunctionSettings object. The
 * constructor copies the settings into text boxes and combo boxes, builds the layout, and then
 * calls Fill to load the support-profile catalog into both profile lists. Each Side keeps its
 * chosen profile code in Selected, apart from the combo box, so the choice survives when
 * EditCatalog replaces the list and Fill runs again. Accept checks every field and writes the
 * settings back only when no check fails. Show runs the window through AutoCAD's modal host and
 * hands back the possibly edited catalog.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DraneVik.Plugin.Features.Passport.Logic;
using DraneVik.Plugin.UI;
using DraneVik.Plugin.Features.Survey.UI;


namespace DraneVik.Plugin.Features.Passport.UI
{
    public sealed class JunctionDialog : Window
    {
        /// <summary>
        /// Numbers are formatted with the invariant culture and then '.' is swapped for ',', so the
        /// boxes show comma decimals that match the "0,5" / "0,7" step presets.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Used only for the Sđ figure under each roadway, so that 12.3 appears as "12,3" like the
        /// other comma-decimal values.
        /// </summary>
        static readonly CultureInfo Vi = CultureInfo.GetCultureInfo("vi-VN");

        /// <summary>Tuỳ chọn thử (chỗ mở lò bằng).</summary>
        static bool OpeningOpen => Core.FeatureGate.FeatureOpen("kh53-ngaba");

        /// <summary>
        /// The caller's settings object is edited in place, and only by Accept after every check
        /// passes; cancelling leaves it untouched.
        /// </summary>
        readonly JunctionSettings _s;
        /// <summary>
        /// The working catalog is replaced as a whole when EditCatalog gets a result, and Show
        /// returns it to the caller whether or not the dialog was accepted.
        /// </summary>
        List<SupportProfile> _profiles;
        /// <summary>
        /// Set only on the last step of a successful Accept; Show returns it as the dialog's
        /// outcome.
        /// </summary>
        bool _ok;

        /// <summary>
        /// Holds the controls for one roadway row. Selected stores the chosen profile code apart
        /// from the combo box, so it can be matched again after the item list is replaced.
        /// </summary>
        sealed class Side
        {
            /// <summary>
            /// Profile code of the chosen support; null when the combo box has no selection.
            /// </summary>
            public string Selected;
            /// <summary>
            /// True while Fill swaps the combo box items, so that the SelectionChanged handler does
            /// not clear Selected during the swap.
            /// </summary>
            public bool Filling;

            public TextBox Name { get; } = new TextBox();
            /// <summary>Chọn từ danh mục. Đổi lựa chọn thì diện tích tính lại ngay.</summary>
            public ComboBox Profile { get; } = new ComboBox
            {
                IsEditable = false,
                ToolTip = "Tiết diện / vì chống trong danh mục (sắp theo Sđ). "
                        + "Thêm / sửa tiết diện: Nâng cao → Danh mục tiết diện…",
            };
            /// <summary>
            /// Editable, so values outside the two presets can be typed; the text is parsed later
            /// by Num in Accept.
            /// </summary>
            public ComboBox Step { get; } = new ComboBox
            {
                IsEditable = true,
                ItemsSource = new[] { "0,5", "0,7" },
                ToolTip = "Bước chống (m/vì).",
            };
            /// <summary>
            /// Shows the profile summary or its validation message under the row; Describe fills
            /// it.
            /// </summary>
            public TextBlock Info { get; } = DialogKit.Hint("");
            public TextBox Slope { get; } = new TextBox
            {
                ToolTip = "Độ: dương = đào lên (lò thượng), âm = đào xuống (lò ngầm), "
                        + "0 = lò bằng. Trên 15° có bích sắt + be phân luồng.",
            };
            /// <summary>Máng nằm phía nào, nhìn theo chiều đào.</summary>
            public ComboBox ChuteSide { get; } = new ComboBox
            {
                ItemsSource = new[] { new Option<int>(-1, "Trái"), new Option<int>(1, "Phải") },
                ToolTip = "Phía máng (máng trượt lò dốc / máng cào lò bằng), nhìn theo "
                        + "chiều đào.",
            };
            /// <summary>Lệch tim (mm), để trống = mặc định 200 / 900.</summary>
            public TextBox Offset { get; } = new TextBox
            {
                ToolTip = "Lò > 15°: bích sắt lệch tim về phía máng trượt (mm). "
                        + "Lò bằng: tim máng cào cách tim lò (mm). Trống = mặc định 200 / 900.",
            };
        }
        /// <summary>
        /// Existing roadway; its controls go in table row 1 and its info line in row 2.
        /// </summary>
        readonly Side _old = new Side();
        /// <summary>
        /// New roadway; its controls go in table row 3 and its info line in row 4.
        /// </summary>
        readonly Side _new = new Side();
        readonly TextBox _max = new TextBox();
        readonly TextBox _inner = new TextBox();
        readonly TextBox _half = new TextBox();
        readonly TextBox _setCode = new TextBox();
        readonly TextBox _sheet = new TextBox();
        readonly TextBox _lane = new TextBox();
        readonly TextBox _beamSteel = new TextBox();
        readonly TextBox _length = new TextBox();
        readonly ComboBox _units = new ComboBox();
        readonly ComboBox _scale = new ComboBox();
        readonly CheckBox _frame = new CheckBox { Content = "Chèn khung A3 bao ngoài (tự chọn tỷ lệ khung)",
            Margin = new Thickness(0, 4, 0, 0) };
        /// <summary>
        /// Receives all of Accept's messages joined with "; ", which keeps the window open with the
        /// errors listed.
        /// </summary>
        readonly TextBlock _error = DlgUtil.Error();

        /// <summary>
        /// Fills every control from the settings before building the layout, and calls Fill last,
        /// once the Side controls are in the tree, so the profile lists and info lines start
        /// populated.
        /// </summary>
        JunctionDialog(JunctionSettings s, List<SupportProfile> profiles, string polylineInfo)
        {
            DialogKit.ApplyTheme(this, "Tạo ngã ba", 760);
            _s = s;
            _profiles = profiles;
            _old.Name.Text = s.OldName;
            _new.Name.Text = s.NewName;
            // Example: OldStep 0.7 formats as "0.7" and becomes "0,7", which matches the preset
            // text in the Step list.
            _old.Step.Text = s.OldStep.ToString("0.0#", Inv).Replace('.', ',');
            _new.Step.Text = s.NewStep.ToString("0.0#", Inv).Replace('.', ',');
            _old.Slope.Text = s.OldSlope.ToString("0.##", Inv).Replace('.', ',');
            _new.Slope.Text = s.NewSlope.ToString("0.##", Inv).Replace('.', ',');
            // Any side value of 0 or more selects index 1 ("Phải", value 1); only negative values
            // select "Trái".
            _old.ChuteSide.SelectedIndex = s.OldSide >= 0 ? 1 : 0;
            _new.ChuteSide.SelectedIndex = s.NewSide >= 0 ? 1 : 0;
            // A stored offset of 0 or less shows as an empty box, which the tooltip treats as the
            // default; Off turns an empty box back into 0, so the round trip holds.
            _old.Offset.Text = s.OldOffset > 0 ? s.OldOffset.ToString("0", Inv) : "";
            _new.Offset.Text = s.NewOffset > 0 ? s.NewOffset.ToString("0", Inv) : "";
            _old.Selected = s.OldCode;
            _new.Selected = s.NewCode;
            foreach (var sd in new[] { _old, _new })
            {
                // Each handler captures the Side of its own iteration, so the old and new combo
                // boxes update only their own row.
                var sideRef = sd;
                sd.Profile.SelectionChanged += (_, _) =>
                {
                    // Replacing ItemsSource in Fill clears the selection and raises this event
                    // with nothing selected; without this guard Selected would be reset to null.
                    if (sideRef.Filling) return;
                    // A cleared selection stores null, and Describe then reports that no profile
                    // is chosen.
                    sideRef.Selected = (sd.Profile.SelectedItem as SupportProfile)?.Code;
                    Describe(sideRef);
                };
            }
            _max.Text = s.MaxStep.ToString("0.0#", Inv).Replace('.', ',');
            _inner.Text = s.InnerTurn > 0 ? s.InnerTurn.ToString("0", Inv) : "";
            _half.Text = s.OldHalf > 0 ? s.OldHalf.ToString("0.##", Inv).Replace('.', ',') : "";
            _units.ItemsSource = new[] {
                new Option<int>(0, "Tự nhận"),
                new Option<int>(1, "m"),
                new Option<int>(2, "mm") };
            // Clamps the stored unit mode to the three options: 5 selects index 2 (mm), and -1
            // selects index 0 (auto-detect).
            _units.SelectedIndex = Math.Max(0, Math.Min(2, s.Units));
            var scales = new[] { 50, 75, 100 }.Select(v =>
                new Option<int>(v, $"1:{v}" + (v == 75 ? " (mặc định)" : ""))).ToList();
            _scale.ItemsSource = scales;
            // A stored scale outside 50/75/100 falls back to scales[1], which is 1:75.
            _scale.SelectedItem = scales.FirstOrDefault(o => o.Value == s.Scale) ?? scales[1];
            _scale.ToolTip = "Tờ ngã ba là tờ duy nhất trong bộ khác tỷ lệ: vẽ theo mm thật, "
                           + "các hình xếp thoáng; chữ và kích thước to theo tỷ lệ in chọn ở đây.";
            _frame.IsChecked = s.Frame;
            // The resource reference keeps the check box text colour in step with the dialog
            // theme.
            _frame.SetResourceReference(Control.ForegroundProperty, "Zaldelia.Text");
            _setCode.Text = s.SetCode;
            _sheet.Text = s.SheetNo;
            _lane.Text = s.LaneWidth.ToString("0", Inv);
            _beamSteel.Text = s.BeamSteel;
            _length.Text = s.PlannedLength > 0
                ? s.PlannedLength.ToString("0.##", Inv).Replace('.', ',') : "";
            _max.ToolTip = "Vì quay: chân vì phía ngoài cách đúng số này "
                         + "(không vượt bước chống quy định).";
            // The inner-leg hint depends on the feature gate, which changes what an empty box
            // means in the text.
            _inner.ToolTip = OpeningOpen
                ? "Vì quay: khoảng cách chân vì phía trong (tâm – tâm). "
                  + "Để trống = các chân vì xếp sát nhau như tờ mẫu (CBII-22: 185)."
                : "Vì quay: khoảng cách chân vì phía trong. "
                  + "Để trống = chập sát (bằng bề rộng thép vì).";
            _half.ToolTip = "Để trống = tự lấy đủ chỗ mở + 2 vì mỗi bên.";
            _setCode.ToolTip = "Mã bộ hộ chiếu, vd HC-XV-145B1.V11/26 — ô mã ghi \"mã bộ.số tờ\".";
            _lane.ToolTip = "Luồng đi lại / luồng máng cào mỗi bên lò mới, tính từ tường vào. "
                          + "Cột vì lò cũ nằm trong luồng thì tháo, giữa 2 luồng thì giữ. "
                          + "0 = tháo hết cột trong khoảng mở.";
            _beamSteel.ToolTip = "Tên thép ghi trên ghi chú dầm tăng cường và bảng chỉ tiêu "
                               + "(mặc định CBII-22).";
            _length.ToolTip = "Dòng 1 bảng chỉ tiêu. Để trống = bỏ trống ô.";

            var panel = new StackPanel { Margin = new Thickness(14, 6, 14, 14) };
            panel.Children.Add(DialogKit.Section("NGÃ BA — CHIẾU BẰNG VÀ MẶT CẮT"));
            // The polyline summary line appears only when the caller passes non-blank text.
            if (!string.IsNullOrWhiteSpace(polylineInfo))
            {
                var pl = DialogKit.Hint(polylineInfo);
                pl.FontSize = 11;
                pl.Margin = new Thickness(0, 0, 0, 4);
                panel.Children.Add(pl);
            }
            panel.Children.Add(LaneTable());

            panel.Children.Add(DialogKit.Section("TỜ VẼ"));
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(84) });
            var labelSheet = DialogKit.Label("Số tờ");
            labelSheet.Margin = new Thickness(14, 4, 10, 4);
            Place(row, DialogKit.Label("Mã bộ"), 0, 0);
            Place(row, _setCode, 0, 1);
            Place(row, labelSheet, 0, 2);
            Place(row, _sheet, 0, 3);
            panel.Children.Add(row);
            panel.Children.Add(_frame);

            // The advanced panel starts collapsed; the toggle below flips its visibility and the
            // arrow on its caption.
            var adv = Advanced();
            adv.Visibility = Visibility.Collapsed;
            var toggle = DialogKit.Styled(new Button
            {
                Content = "▸ Nâng cao",
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(-7, 10, 0, 0) }, "Zaldelia.Flat");
            toggle.ToolTip = "Bước chống tối đa, chân trong khi quay, đơn vị polyline, cỡ chữ, "
                           + "phía máng / lệch tim, chỗ mở, danh mục tiết diện.";
            toggle.Click += (_, _) =>
            {
                bool open = adv.Visibility != Visibility.Visible;
                adv.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
                toggle.Content = open ? "▾ Nâng cao" : "▸ Nâng cao";
            };
            panel.Children.Add(toggle);
            panel.Children.Add(adv);

            panel.Children.Add(_error);
            // Only the OK button is wired here; Accept sets DialogResult on success, and that
            // closes the window.
            var (okBtn, _, buttons) = DlgUtil.Buttons("Vẽ ngã ba");
            okBtn.Click += (_, _) => Accept();
            panel.Children.Add(buttons);
            Content = panel;
            // Must run after the Side controls are created and placed, so the catalog loads into
            // the visible combo boxes and the info lines get their text.
            Fill();
        }

        /// <summary>
        /// Sets the grid row and column before adding the element; a column span is applied only
        /// when it is greater than 1.
        /// </summary>
        static void Place(Grid g, UIElement e, int row, int col,
            int colSpan = 1)
        {
            Grid.SetRow(e, row);
            Grid.SetColumn(e, col);
            if (colSpan > 1) Grid.SetColumnSpan(e, colSpan);
            g.Children.Add(e);
        }

        /// <summary>Bảng 2 lò (dòng trên = lò cũ, dòng dưới = lò mới; cột: tên lò, tiết diện,
        /// bước chống, góc dốc). Dòng dưới mỗi lò (row+1) hiện diện tích Sđ.</summary>
        FrameworkElement LaneTable()
        {
            // Five auto-height rows: headers in row 0, old roadway in rows 1–2, new roadway in
            // rows 3–4. Column 0 holds the row titles and has no header.
            var g = new Grid { Margin = new Thickness(0, 4, 0, 0) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.4, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(112) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(84) });
            for (int r = 0; r < 5; r++)
                g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var headers = new[] { "", "Tên lò", "Tiết diện", "Bước chống (m/vì)",
                                  "Góc dốc (°)" };
            for (int c2 = 1; c2 < headers.Length; c2++)
            {
                var hd = DialogKit.Label(headers[c2]);
                hd.FontSize = 11;
                hd.Margin = new Thickness(c2 == 1 ? 0 : 6, 0, 0, 0);
                // The slope column header reuses the slope box tooltip, which explains the sign
                // convention.
                if (c2 == 4) hd.ToolTip = _old.Slope.ToolTip;
                Place(g, hd, 0, c2);
            }
            AddRow(g, 1, "Lò cũ", "Lò có sẵn (tim lò cũ).", _old);
            // Rows 1 and 3 are used because AddRow fills row+1 with the info line.
            AddRow(g, 3, "Lò mới", "Lò mở ra (hướng theo cuối tim lò mới).", _new);
            return g;
        }

        /// <summary>
        /// Places the row title, name, profile, step and slope across columns 0–4, then the info
        /// line on the next row across columns 1–4.
        /// </summary>
        static void AddRow(Grid g, int row, string title, string tip, Side side)
        {
            var hd = DialogKit.Label(title, tip);
            hd.FontWeight = FontWeights.SemiBold;
            hd.SetResourceReference(TextBlock.ForegroundProperty, "Zaldelia.Text");
            Place(g, hd, row, 0);
            Place(g, side.Name, row, 1);
            side.Profile.Margin = new Thickness(6, 2, 0, 2);
            side.Step.Margin = new Thickness(6, 2, 0, 2);
            side.Slope.Margin = new Thickness(6, 2, 0, 2);
            Place(g, side.Profile, row, 2);
            Place(g, side.Step, row, 3);
            Place(g, side.Slope, row, 4);
            side.Info.FontSize = 11;
            side.Info.Margin = new Thickness(0, 0, 0, 6);
            Place(g, side.Info, row + 1, 1, colSpan: 4);
        }

        /// <summary>
        /// Built once in the constructor, so the gated opening section is shown or hidden according
        /// to the gate at that moment.
        /// </summary>
        FrameworkElement Advanced()
        {
            var stack = new StackPanel { Margin = new Thickness(0, 2, 0, 0) };
            var two = new Grid();
            two.ColumnDefinitions.Add(new ColumnDefinition());
            two.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            two.ColumnDefinitions.Add(new ColumnDefinition());
            var left = DialogKit.Form(170,
                ("Bước chống tối đa (m/vì)", _max),
                ("Chân trong khi quay (mm)", _inner),
                ("Lò cũ vẽ về mỗi phía (m)", _half));
            var right = DialogKit.Form(140,
                ("Đơn vị polyline", _units),
                ("Cỡ chữ theo tỷ lệ", _scale));
            Grid.SetColumn(right, 2);
            two.Children.Add(left);
            two.Children.Add(right);
            stack.Children.Add(two);
            stack.Children.Add(DialogKit.Section("MÁNG / BÍCH SẮT"));
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            int r = 0;
            // One row per roadway in the chute grid: the old roadway in row 0 and the new one in
            // row 1.
            foreach (var p in new[] { ("Lò cũ", _old), ("Lò mới", _new) })
            {
                var nm = DialogKit.Label(p.Item1);
                nm.SetResourceReference(TextBlock.ForegroundProperty, "Zaldelia.Text");
                Place(grid, nm, r, 0);
                Place(grid, DialogKit.Label("Phía máng"), r, 1);
                Place(grid, p.Item2.ChuteSide, r, 2);
                // The label carries the offset box tooltip, so hovering either one shows the same
                // defaults.
                var lbl = DialogKit.Label("Lệch tim bích / máng (mm)", p.Item2.Offset.ToolTip as string);
                lbl.Margin = new Thickness(14, 4, 10, 4);
                Place(grid, lbl, r, 3);
                Place(grid, p.Item2.Offset, r, 4);
                r++;
            }
            stack.Children.Add(grid);
            if (OpeningOpen)
            {
                stack.Children.Add(DialogKit.Section("CHỖ MỞ VÀ BẢNG CHỈ TIÊU (LÒ BẰNG)"));
                var pair = new Grid();
                pair.ColumnDefinitions.Add(new ColumnDefinition());
                pair.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
                pair.ColumnDefinitions.Add(new ColumnDefinition());
                var ope = DialogKit.Form(170,
                    ("Luồng mỗi bên lò mới (mm)", _lane),
                    ("Thép dầm tăng cường", _beamSteel));
                var chi = DialogKit.Form(140,
                    ("Chiều dài lò dự kiến (m)", _length));
                Grid.SetColumn(chi, 2);
                pair.Children.Add(ope);
                pair.Children.Add(chi);
                stack.Children.Add(pair);
            }
            var manage = new Button
            {
                Content = "Danh mục tiết diện…",
                Padding = new Thickness(10, 3, 10, 3),
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 8, 0, 0),
                ToolTip = "Thêm / sửa tiết diện vì chống; xong thì 2 ô Tiết diện nạp lại " +
                          "danh mục mới.",
            };
            // After the catalog editor closes, EditCatalog reloads both profile lists.
            manage.Click += (_, _) => EditCatalog();
            stack.Children.Add(manage);
            return stack;
        }

        /// <summary>
        /// Loads the sorted catalog into both combo boxes and selects each row's stored code again.
        /// Sorting is by NominalArea, then by Code.
        /// </summary>
        void Fill()
        {
            var sorted = _profiles.OrderBy(x => x.NominalArea).ThenBy(x => x.Code).ToList();
            foreach (var side in new[] { _old, _new })
            {
                // Matches with PassportCommands.SameCode, so a stored code can find its entry even
                // when spelled differently.
                var pick = sorted.FirstOrDefault(pr => PassportCommands.SameCode(pr.Code, side.Selected));
                // On a match, Selected takes the catalog's spelling of the code; with no match it
                // is left as is, and the combo box shows nothing selected.
                if (pick != null) side.Selected = pick.Code;
                side.Filling = true;
                try
                {
                    side.Profile.ItemsSource = sorted;
                    side.Profile.SelectedItem = pick;
                }
                finally { side.Filling = false; }
                // Refreshes the info line after each row is filled, since SelectionChanged was
                // suppressed during the swap.
                Describe(side);
            }
        }

        /// <summary>Mô tả tiết diện (hoặc lỗi kiểm tra) dưới mỗi lò. Dòng chữ dùng Sđ danh
        /// nghĩa nếu có, tooltip ghi thêm diện tích đào tính ra.</summary>
        void Describe(Side side)
        {
            // This lookup compares codes with ordinal, case-insensitive matching on the stored
            // Selected value.
            var pick = _profiles.FirstOrDefault(x => string.Equals(x.Code, side.Selected,
                StringComparison.OrdinalIgnoreCase));
            if (pick == null)
            {
                side.Info.Text = "Chưa chọn tiết diện.";
                side.Info.ToolTip = null;
                return;
            }
            // ProfileGeometry.Validate returns null for a usable profile; otherwise its message
            // goes into both the info text and the tooltip, and no figures are shown.
            string problem = ProfileGeometry.Validate(pick);
            if (problem != null)
            {
                side.Info.Text = problem;
                side.Info.ToolTip = problem;
                return;
            }
            // The nominal area is used when positive; otherwise the area is computed. Example:
            // NominalArea 0 uses ExcavatedArea(pick) instead.
            double sd = pick.NominalArea > 0 ? pick.NominalArea
                                             : ProfileGeometry.ExcavatedArea(pick);
            side.Info.Text = "Rộng " + pick.Width.ToString("0", Inv) + " · cao "
                + pick.Height.ToString("0", Inv) + " · Sđ " + sd.ToString("0.0", Vi) + " m²";
            // The tooltip adds the usable area, the excavation offset and the computed excavated
            // area, so it can be compared with the nominal Sđ shown in the text.
            side.Info.ToolTip =
                $"Rộng trong vì {pick.Width:0} · cao {pick.Height:0} mm · thép {pick.Steel} · "
                + $"Ssd = {ProfileGeometry.UsableArea(pick):0.00} m² · "
                + $"biên đào cách mặt trong vì {ProfileGeometry.ExcavationOffset(pick):0} mm "
                + $"(Sđ tính {ProfileGeometry.ExcavatedArea(pick):0.00} m²)";
        }

        /// <summary>
        /// A null result means the catalog editor was cancelled, and the current list is kept.
        /// Otherwise Fill matches each row's stored code against the new list.
        /// </summary>
        void EditCatalog()
        {
            var edited = ProfileDialog.Show(_profiles);
            if (edited == null) return;
            _profiles = edited;
            Fill();
        }

        /// <summary>
        /// Text-to-number parsing is delegated to the coordinate dialog's parser, so every numeric
        /// box here follows its rules.
        /// </summary>
        static bool Num(string s, out double v) => CoordSystemDialog.Num(s, out v);

        /// <summary>
        /// Runs every check and collects all failures before returning, so the user sees every
        /// problem at once. The settings are written only when the list is empty.
        /// </summary>
        void Accept()
        {
            var err = new List<string>();
            // Each stored code is resolved against the current catalog, and the catalog's own
            // spelling is what gets saved.
            string oldCode = _profiles.FirstOrDefault(p => PassportCommands.SameCode(p.Code,
                _old.Selected))?.Code;
            string newCode = _profiles.FirstOrDefault(p => PassportCommands.SameCode(p.Code,
                _new.Selected))?.Code;
            if (oldCode == null) err.Add("Chưa chọn tiết diện lò cũ");
            if (newCode == null) err.Add("Chưa chọn tiết diện lò mới");
            double oldStep, newStep, maxStep;
            // Step values must lie in (0, 2] metres; 0 or 2.5 is rejected.
            if (!Num(_old.Step.Text, out oldStep) || oldStep <= 0 || oldStep > 2)
                err.Add("Bước chống lò cũ không hợp lệ (m)");
            if (!Num(_new.Step.Text, out newStep) || newStep <= 0 || newStep > 2)
                err.Add("Bước chống lò mới không hợp lệ (m)");
            // The comparison with the roadway steps runs only when the maximum itself is valid.
            // Example: old step 0.7, new step 0.5 and maximum 0.5 fails, because 0.5 < 0.7.
            if (!Num(_max.Text, out maxStep) || maxStep <= 0 || maxStep > 2)
                err.Add("Bước chống tối đa không hợp lệ (m)");
            else if (maxStep < Math.Max(oldStep, newStep))
                err.Add("Bước chống tối đa phải ≥ bước chống của lò");
            double inner = 0;
            // An empty box keeps 0. Otherwise the value is in mm and must be below the maximum
            // step converted to mm: with a maximum of 0.7 m, 700 or more is rejected.
            if (_inner.Text.Trim().Length > 0
                && (!Num(_inner.Text, out inner) || inner < 0 || inner >= maxStep * 1000))
                err.Add("Chân trong khi quay không hợp lệ (mm, nhỏ hơn bước tối đa)");
            double half = 0;
            // An empty box keeps 0; a filled box must hold a number greater than 0 metres.
            if (_half.Text.Trim().Length > 0 && (!Num(_half.Text, out half) || half <= 0))
                err.Add("Chiều dài lò cũ không hợp lệ (m)");
            if (_old.Name.Text.Trim().Length == 0 || _new.Name.Text.Trim().Length == 0)
                err.Add("Chưa đặt tên lò");
            // Slope and Off add their own messages to the same list and return 0 for an empty or
            // invalid box.
            double oldSlope = Slope(_old, "", err);
            double newSlope = Slope(_new, "", err);
            double oldOffset = Off(_old, "", err);
            double newOffset = Off(_new, "", err);
            // Both values start from the current settings; they are written back only when the
            // gate is open.
            double lane = _s.LaneWidth, plen = _s.PlannedLength;
            if (OpeningOpen)
            {
                // An empty lane box means 1000 mm; a filled one must be between 0 and 5000.
                if (_lane.Text.Trim().Length == 0) lane = 1000;
                else if (!Num(_lane.Text, out lane) || lane < 0 || lane > 5000)
                    err.Add("Luồng mỗi bên không hợp lệ (mm, 0 … 5000)");
                // An empty length box stores 0, and the constructor shows 0 again as an empty box.
                if (_length.Text.Trim().Length == 0) plen = 0;
                else if (!Num(_length.Text, out plen) || plen < 0)
                    err.Add("Chiều dài lò dự kiến không hợp lệ (m)");
            }
            // Returning here leaves the dialog open and the settings unchanged.
            if (err.Count > 0) { _error.Text = string.Join("; ", err); return; }
            _s.OldName = _old.Name.Text.Trim();
            _s.NewName = _new.Name.Text.Trim();
            _s.OldCode = oldCode;
            _s.NewCode = newCode;
            _s.OldStep = oldStep;
            _s.NewStep = newStep;
            _s.MaxStep = maxStep;
            _s.OldSlope = oldSlope;
            _s.NewSlope = newSlope;
            _s.OldOffset = oldOffset;
            _s.NewOffset = newOffset;
            // If no item is selected, the old side falls back to -1 (left) and the new side to +1
            // (right).
            _s.OldSide = (_old.ChuteSide.SelectedItem as Option<int>)?.Value ?? -1;
            _s.NewSide = (_new.ChuteSide.SelectedItem as Option<int>)?.Value ?? +1;
            _s.InnerTurn = inner;
            _s.OldHalf = half;
            _s.Units = (_units.SelectedItem as Option<int>)?.Value ?? 0;
            // With nothing selected the scale falls back to 75, the same default the constructor
            // uses.
            _s.Scale = (_scale.SelectedItem as Option<int>)?.Value ?? 75;
            _s.Frame = _frame.IsChecked == true;
            _s.SetCode = _setCode.Text.Trim();
            _s.SheetNo = _sheet.Text.Trim();
            if (OpeningOpen)
            {
                _s.LaneWidth = lane;
                _s.PlannedLength = plen;
                // An empty steel name is saved as "CBII-22", matching the default named in the
                // tooltip.
                _s.BeamSteel = _beamSteel.Text.Trim().Length > 0 ? _beamSteel.Text.Trim()
                                                                  : "CBII-22";
            }
            // _ok must be set before DialogResult, because setting DialogResult closes the window
            // and Show then reads the flag.
            _ok = true;
            DialogResult = true;
        }

        /// <summary>
        /// An empty box means 0 (level). A filled box must be within ±80°: -80 is accepted and 81
        /// adds an error. An invalid box also returns 0.
        /// </summary>
        static double Slope(Side sd, string who, List<string> err)
        {
            if (sd.Slope.Text.Trim().Length == 0) return 0;
            if (Num(sd.Slope.Text, out var deg) && Math.Abs(deg) <= 80) return deg;
            err.Add("Góc dốc " + who + " không hợp lệ (−80 … 80°)");
            return 0;
        }

        /// <summary>
        /// An empty box returns 0, which means the default offset. A filled box must satisfy 0 ≤ mm
        /// &lt; 3000; 3000 adds an error.
        /// </summary>
        static double Off(Side sd, string who, List<string> err)
        {
            if (sd.Offset.Text.Trim().Length == 0) return 0;
            if (Num(sd.Offset.Text, out var mm) && mm >= 0 && mm < 3000) return mm;
            err.Add("Lệch tim " + who + " không hợp lệ (mm)");
            return 0;
        }

        /// <summary>
        /// Blocks until the window closes. The ref list is always replaced with the dialog's
        /// catalog, so catalog edits are kept even if the junction dialog is cancelled; the return
        /// value is true only after a successful Accept.
        /// </summary>
        public static bool Show(JunctionSettings s, ref List<SupportProfile> profiles,
            string polylineInfo)
        {
            var dlg = new JunctionDialog(s, profiles, polylineInfo);
            Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(dlg);
            // Catalog changes made through EditCatalog are returned here no matter how the dialog
            // closed.
            profiles = dlg._profiles;
            return dlg._ok;
        }
    }
}
