/*
 * Lets the user edit the report layout: a title text, plus a font family, size and RGB color for
 * each of six text styles (title, header 1, header 2, normal, grid column header and grid data).
 * When the page loads, the persisted options are loaded and the page reads
 * ElvoLix.ReportLayoutOptions.Current from then on. Labels are localized and every control is
 * filled from that shared object before any change handler is attached, so filling the controls
 * fires none of them. After that, each edit writes its style back into Current at once and
 * refreshes that style's preview. On unload, or through CommitSettings, all control values are
 * copied into Current once more and then saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using configNameSpace;

namespace vCalcReports.frames {
    public partial class frameLayout : Page {
        /// <summary>
        /// Sizes offered by the title, header 1, header 2 and grid column header size boxes. When a
        /// stored size is not in this list, bindControls selects a default for that style instead.
        /// </summary>
        private List<int> availableFontSizes;
        /// <summary>
        /// Holds the same values as availableFontSizes, but it is a separate list that feeds only
        /// the normal and grid data size boxes.
        /// </summary>
        private List<int> availableNormalFontSizes;

        /// <summary>
        /// The size lists are filled here, before any Loaded event, because bindControls reads them
        /// as ItemsSource and for its Contains checks.
        /// </summary>
        public frameLayout() {
            InitializeComponent();
            initializeData();
        }

        private void initializeData() {
            availableFontSizes = new List<int> { 4, 5, 6, 7, 8, 10, 12, 14, 16, 18, 20, 22, 24, 26, 28, 32, 36, 40, 48 };
            availableNormalFontSizes = new List<int> { 4, 5, 6, 7, 8, 10, 12, 14, 16, 18, 20, 22, 24, 26, 28, 32, 36, 40, 48 };
        }

        /// <summary>
        /// The order matters. loadSettings must come before bindControls, which reads Current.
        /// Handlers are attached last, so setting SelectedItem and slider values during binding
        /// does not write half-filled values back into Current. Loaded can run again after
        /// Unloaded, and each time the stored options are reloaded and the controls rebound.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e) {
            loadSettings();
            localize();
            bindControls();
            eventsOn();
        }

        /// <summary>
        /// Saves before detaching, so the last control values reach storage. Detaching stops the
        /// page from writing to the shared Current while it is not shown.
        /// </summary>
        private void Page_Unloaded(object sender, RoutedEventArgs e) {
            saveSettings();
            eventsOff();
        }

        /// <summary>
        /// Lets outside code persist the current control state without waiting for Unloaded. Unlike
        /// unloading, it leaves the handlers attached, so editing can go on afterwards.
        /// </summary>
        public void CommitSettings() {
            saveSettings();
        }

        /// <summary>
        /// Passes the configured report options to Load. Everything else on the page reads and
        /// writes ReportLayoutOptions.Current after this call.
        /// </summary>
        private void loadSettings() {
            ElvoLix.ReportLayoutOptions.Load(configCAA.vCalcReportOptions);
        }

        /// <summary>
        /// Control values are copied into Current before saving, so the saved state matches what
        /// the controls show, even for a change that did not pass through a handler.
        /// </summary>
        private void saveSettings() {
            updateSettingsFromControls();
            ElvoLix.ReportLayoutOptions.Save(configCAA.vCalcReportOptions);
        }

        /// <summary>
        /// Does the same work as the six UpdateLive methods in one pass, but has no null check on
        /// Current. Font and size are written only when a selection exists, so an empty combo keeps
        /// the stored value. The color channels are always written.
        /// </summary>
        private void updateSettingsFromControls() {
            ElvoLix.ReportLayoutOptions.Current.TitleBoxText = txtTitleText.Text;
            if (cbxTitleFont.SelectedItem != null) {
                // The as-cast skips any selected item that is not a FontFamily; only the family's
                // Source name string is stored.
                var fontFamily = cbxTitleFont.SelectedItem as FontFamily;
                if (fontFamily != null) {
                    ElvoLix.ReportLayoutOptions.Current.Title.FontFamily = fontFamily.Source;
                }
            }
            if (cbxTitleSize.SelectedItem != null) {
                // Unboxing to int works because the size boxes are fed from List<int>, so each
                // item is a boxed int.
                ElvoLix.ReportLayoutOptions.Current.Title.FontSize = (int)cbxTitleSize.SelectedItem;
            }
            // The cast to byte drops the fractional part of the slider value: 127.8 becomes 127,
            // the same number updatePreview shows.
            ElvoLix.ReportLayoutOptions.Current.Title.R = (byte)sldTitleRed.Value;
            ElvoLix.ReportLayoutOptions.Current.Title.G = (byte)sldTitleGreen.Value;
            ElvoLix.ReportLayoutOptions.Current.Title.B = (byte)sldTitleBlue.Value;

            if (cbxHeader1Font.SelectedItem != null) {
                var fontFamily = cbxHeader1Font.SelectedItem as FontFamily;
                if (fontFamily != null) {
                    ElvoLix.ReportLayoutOptions.Current.Header1.FontFamily = fontFamily.Source;
                }
            }
            if (cbxHeader1Size.SelectedItem != null) {
                ElvoLix.ReportLayoutOptions.Current.Header1.FontSize = (int)cbxHeader1Size.SelectedItem;
            }
            ElvoLix.ReportLayoutOptions.Current.Header1.R = (byte)sldHeader1Red.Value;
            ElvoLix.ReportLayoutOptions.Current.Header1.G = (byte)sldHeader1Green.Value;
            ElvoLix.ReportLayoutOptions.Current.Header1.B = (byte)sldHeader1Blue.Value;

            if (cbxHeader2Font.SelectedItem != null) {
                var fontFamily = cbxHeader2Font.SelectedItem as FontFamily;
                if (fontFamily != null) {
                    ElvoLix.ReportLayoutOptions.Current.Header2.FontFamily = fontFamily.Source;
                }
            }
            if (cbxHeader2Size.SelectedItem != null) {
                ElvoLix.ReportLayoutOptions.Current.Header2.FontSize = (int)cbxHeader2Size.SelectedItem;
            }
            ElvoLix.ReportLayoutOptions.Current.Header2.R = (byte)sldHeader2Red.Value;
            ElvoLix.ReportLayoutOptions.Current.Header2.G = (byte)sldHeader2Green.Value;
            ElvoLix.ReportLayoutOptions.Current.Header2.B = (byte)sldHeader2Blue.Value;

            if (cbxNormalFont.SelectedItem != null) {
                var fontFamily = cbxNormalFont.SelectedItem as FontFamily;
                if (fontFamily != null) {
                    ElvoLix.ReportLayoutOptions.Current.Normal.FontFamily = fontFamily.Source;
                }
            }
            if (cbxNormalSize.SelectedItem != null) {
                ElvoLix.ReportLayoutOptions.Current.Normal.FontSize = (int)cbxNormalSize.SelectedItem;
            }
            ElvoLix.ReportLayoutOptions.Current.Normal.R = (byte)sldNormalRed.Value;
            ElvoLix.ReportLayoutOptions.Current.Normal.G = (byte)sldNormalGreen.Value;
            ElvoLix.ReportLayoutOptions.Current.Normal.B = (byte)sldNormalBlue.Value;

            if (cbxGridColumnHeaderFont.SelectedItem != null) {
                var fontFamily = cbxGridColumnHeaderFont.SelectedItem as FontFamily;
                if (fontFamily != null) {
                    ElvoLix.ReportLayoutOptions.Current.GridColumnHeader.FontFamily = fontFamily.Source;
                }
            }
            if (cbxGridColumnHeaderSize.SelectedItem != null) {
                ElvoLix.ReportLayoutOptions.Current.GridColumnHeader.FontSize = (int)cbxGridColumnHeaderSize.SelectedItem;
            }
            ElvoLix.ReportLayoutOptions.Current.GridColumnHeader.R = (byte)sldGridColumnHeaderRed.Value;
            ElvoLix.ReportLayoutOptions.Current.GridColumnHeader.G = (byte)sldGridColumnHeaderGreen.Value;
            ElvoLix.ReportLayoutOptions.Current.GridColumnHeader.B = (byte)sldGridColumnHeaderBlue.Value;

            if (cbxGridDataFont.SelectedItem != null) {
                var fontFamily = cbxGridDataFont.SelectedItem as FontFamily;
                if (fontFamily != null) {
                    ElvoLix.ReportLayoutOptions.Current.GridData.FontFamily = fontFamily.Source;
                }
            }
            if (cbxGridDataSize.SelectedItem != null) {
                ElvoLix.ReportLayoutOptions.Current.GridData.FontSize = (int)cbxGridDataSize.SelectedItem;
            }
            ElvoLix.ReportLayoutOptions.Current.GridData.R = (byte)sldGridDataRed.Value;
            ElvoLix.ReportLayoutOptions.Current.GridData.G = (byte)sldGridDataGreen.Value;
            ElvoLix.ReportLayoutOptions.Current.GridData.B = (byte)sldGridDataBlue.Value;
        }

        /// <summary>
        /// Each caption is looked up by its English key through ZenbeRel.res.Str. The "Preview" and
        /// "Color" keys are reused in every group.
        /// </summary>
        private void localize() {
            grpTitle.Header = ZenbeRel.res.Str("Title");
            lblTitleText.Text = ZenbeRel.res.Str("Title Text");
            lblTitlePreview.Text = ZenbeRel.res.Str("Preview");
            lblTitleColor.Text = ZenbeRel.res.Str("Color");

            grpHeader1.Header = ZenbeRel.res.Str("Header 1");
            lblHeader1Preview.Text = ZenbeRel.res.Str("Preview");
            lblHeader1Color.Text = ZenbeRel.res.Str("Color");

            grpHeader2.Header = ZenbeRel.res.Str("Header 2");
            lblHeader2Preview.Text = ZenbeRel.res.Str("Preview");
            lblHeader2Color.Text = ZenbeRel.res.Str("Color");

            grpNormal.Header = ZenbeRel.res.Str("Normal");
            lblNormalPreview.Text = ZenbeRel.res.Str("Preview");
            lblNormalColor.Text = ZenbeRel.res.Str("Color");

            grpGridColumnHeader.Header = ZenbeRel.res.Str("Grid Column Headers");
            lblGridColumnHeaderPreview.Text = ZenbeRel.res.Str("Preview");
            lblGridColumnHeaderColor.Text = ZenbeRel.res.Str("Color");

            grpGridData.Header = ZenbeRel.res.Str("Grid Data");
            lblGridDataPreview.Text = ZenbeRel.res.Str("Preview");
            lblGridDataColor.Text = ZenbeRel.res.Str("Color");
        }

        private void bindControls() {
            // Fills the title text box directly. TextChanged is not yet attached, so this does not
            // write back.
            txtTitleText.Text = ElvoLix.ReportLayoutOptions.Current.TitleBoxText;

            // The list shown is sorted by family name. The lookups below search SystemFontFamilies
            // in its own order, which only matters if two families share the same Source.
            cbxTitleFont.ItemsSource = System.Windows.Media.Fonts.SystemFontFamilies.OrderBy(f => f.Source);
            // The title font falls back in order: the stored title font, then the stored header 1
            // font, then "Arial Unicode MS". If none of them is installed, the result is null and
            // the combo has no selection. In that case updatePreview returns early and the stored
            // title font is left unchanged on save.
            var titleFont = System.Windows.Media.Fonts.SystemFontFamilies.FirstOrDefault(f => f.Source == ElvoLix.ReportLayoutOptions.Current.Title.FontFamily) ??
                           System.Windows.Media.Fonts.SystemFontFamilies.FirstOrDefault(f => f.Source == ElvoLix.ReportLayoutOptions.Current.Header1.FontFamily) ??
                           System.Windows.Media.Fonts.SystemFontFamilies.FirstOrDefault(f => f.Source == "Arial Unicode MS");
            // A null here leaves the title font combo empty.
            cbxTitleFont.SelectedItem = titleFont;

            // Title size falls back the same way: the title size if it is in the list, else the
            // header 1 size, else 16. For example, a stored title size of 15 with a header 1 size
            // of 14 selects 14. The boxed int literal matches a list item by value.
            cbxTitleSize.ItemsSource = availableFontSizes;
            if (availableFontSizes.Contains(ElvoLix.ReportLayoutOptions.Current.Title.FontSize)) {
                cbxTitleSize.SelectedItem = ElvoLix.ReportLayoutOptions.Current.Title.FontSize;
            } else if (availableFontSizes.Contains(ElvoLix.ReportLayoutOptions.Current.Header1.FontSize)) {
                cbxTitleSize.SelectedItem = ElvoLix.ReportLayoutOptions.Current.Header1.FontSize;
            } else {
                cbxTitleSize.SelectedItem = 16;
            }

            // The sliders take the stored channel bytes as they are.
            sldTitleRed.Value = ElvoLix.ReportLayoutOptions.Current.Title.R;
            sldTitleGreen.Value = ElvoLix.ReportLayoutOptions.Current.Title.G;
            sldTitleBlue.Value = ElvoLix.ReportLayoutOptions.Current.Title.B;

            cbxHeader1Font.ItemsSource = System.Windows.Media.Fonts.SystemFontFamilies.OrderBy(f => f.Source);
            // For header 1 the fallback is only "Arial Unicode MS". The same pattern is used for
            // every style except the title.
            var header1Font = System.Windows.Media.Fonts.SystemFontFamilies.FirstOrDefault(f => f.Source == ElvoLix.ReportLayoutOptions.Current.Header1.FontFamily) ??
                             System.Windows.Media.Fonts.SystemFontFamilies.FirstOrDefault(f => f.Source == "Arial Unicode MS");
            cbxHeader1Font.SelectedItem = header1Font;

            // A header 1 size missing from the list is replaced by 14.
            cbxHeader1Size.ItemsSource = availableFontSizes;
            if (availableFontSizes.Contains(ElvoLix.ReportLayoutOptions.Current.Header1.FontSize)) {
                cbxHeader1Size.SelectedItem = ElvoLix.ReportLayoutOptions.Current.Header1.FontSize;
            } else {
                cbxHeader1Size.SelectedItem = 14;
            }

            sldHeader1Red.Value = ElvoLix.ReportLayoutOptions.Current.Header1.R;
            sldHeader1Green.Value = ElvoLix.ReportLayoutOptions.Current.Header1.G;
            sldHeader1Blue.Value = ElvoLix.ReportLayoutOptions.Current.Header1.B;

            // Header 2 falls back to "Arial Unicode MS" for its font and to 12 for its size.
            cbxHeader2Font.ItemsSource = System.Windows.Media.Fonts.SystemFontFamilies.OrderBy(f => f.Source);
            var header2Font = System.Windows.Media.Fonts.SystemFontFamilies.FirstOrDefault(f => f.Source == ElvoLix.ReportLayoutOptions.Current.Header2.FontFamily) ??
                             System.Windows.Media.Fonts.SystemFontFamilies.FirstOrDefault(f => f.Source == "Arial Unicode MS");
            cbxHeader2Font.SelectedItem = header2Font;

            cbxHeader2Size.ItemsSource = availableFontSizes;
            if (availableFontSizes.Contains(ElvoLix.ReportLayoutOptions.Current.Header2.FontSize)) {
                cbxHeader2Size.SelectedItem = ElvoLix.ReportLayoutOptions.Current.Header2.FontSize;
            } else {
                cbxHeader2Size.SelectedItem = 12;
            }

            sldHeader2Red.Value = ElvoLix.ReportLayoutOptions.Current.Header2.R;
            sldHeader2Green.Value = ElvoLix.ReportLayoutOptions.Current.Header2.G;
            sldHeader2Blue.Value = ElvoLix.ReportLayoutOptions.Current.Header2.B;

            // Normal text uses availableNormalFontSizes and falls back to size 10.
            cbxNormalFont.ItemsSource = System.Windows.Media.Fonts.SystemFontFamilies.OrderBy(f => f.Source);
            var normalFont = System.Windows.Media.Fonts.SystemFontFamilies.FirstOrDefault(f => f.Source == ElvoLix.ReportLayoutOptions.Current.Normal.FontFamily) ??
                            System.Windows.Media.Fonts.SystemFontFamilies.FirstOrDefault(f => f.Source == "Arial Unicode MS");
            cbxNormalFont.SelectedItem = normalFont;

            cbxNormalSize.ItemsSource = availableNormalFontSizes;
            if (availableNormalFontSizes.Contains(ElvoLix.ReportLayoutOptions.Current.Normal.FontSize)) {
                cbxNormalSize.SelectedItem = ElvoLix.ReportLayoutOptions.Current.Normal.FontSize;
            } else {
                cbxNormalSize.SelectedItem = 10;
            }

            sldNormalRed.Value = ElvoLix.ReportLayoutOptions.Current.Normal.R;
            sldNormalGreen.Value = ElvoLix.ReportLayoutOptions.Current.Normal.G;
            sldNormalBlue.Value = ElvoLix.ReportLayoutOptions.Current.Normal.B;

            // Grid column headers fall back to size 8 from availableFontSizes.
            cbxGridColumnHeaderFont.ItemsSource = System.Windows.Media.Fonts.SystemFontFamilies.OrderBy(f => f.Source);
            var gridColumnHeaderFont = System.Windows.Media.Fonts.SystemFontFamilies.FirstOrDefault(f => f.Source == ElvoLix.ReportLayoutOptions.Current.GridColumnHeader.FontFamily) ??
                                       System.Windows.Media.Fonts.SystemFontFamilies.FirstOrDefault(f => f.Source == "Arial Unicode MS");
            cbxGridColumnHeaderFont.SelectedItem = gridColumnHeaderFont;

            cbxGridColumnHeaderSize.ItemsSource = availableFontSizes;
            if (availableFontSizes.Contains(ElvoLix.ReportLayoutOptions.Current.GridColumnHeader.FontSize)) {
                cbxGridColumnHeaderSize.SelectedItem = ElvoLix.ReportLayoutOptions.Current.GridColumnHeader.FontSize;
            } else {
                cbxGridColumnHeaderSize.SelectedItem = 8;
            }

            sldGridColumnHeaderRed.Value = ElvoLix.ReportLayoutOptions.Current.GridColumnHeader.R;
            sldGridColumnHeaderGreen.Value = ElvoLix.ReportLayoutOptions.Current.GridColumnHeader.G;
            sldGridColumnHeaderBlue.Value = ElvoLix.ReportLayoutOptions.Current.GridColumnHeader.B;

            // Grid data falls back to size 8 from availableNormalFontSizes.
            cbxGridDataFont.ItemsSource = System.Windows.Media.Fonts.SystemFontFamilies.OrderBy(f => f.Source);
            var gridDataFont = System.Windows.Media.Fonts.SystemFontFamilies.FirstOrDefault(f => f.Source == ElvoLix.ReportLayoutOptions.Current.GridData.FontFamily) ??
                              System.Windows.Media.Fonts.SystemFontFamilies.FirstOrDefault(f => f.Source == "Arial Unicode MS");
            cbxGridDataFont.SelectedItem = gridDataFont;

            cbxGridDataSize.ItemsSource = availableNormalFontSizes;
            if (availableNormalFontSizes.Contains(ElvoLix.ReportLayoutOptions.Current.GridData.FontSize)) {
                cbxGridDataSize.SelectedItem = ElvoLix.ReportLayoutOptions.Current.GridData.FontSize;
            } else {
                cbxGridDataSize.SelectedItem = 8;
            }

            sldGridDataRed.Value = ElvoLix.ReportLayoutOptions.Current.GridData.R;
            sldGridDataGreen.Value = ElvoLix.ReportLayoutOptions.Current.GridData.G;
            sldGridDataBlue.Value = ElvoLix.ReportLayoutOptions.Current.GridData.B;

            // The previews are refreshed here by hand, because no change handler is attached yet
            // to do it.
            updatePreview(txtBlkTitlePreview, borderTitleColorPreview, cbxTitleFont, cbxTitleSize, sldTitleRed, sldTitleGreen, sldTitleBlue, txtBlkTitleRed, txtBlkTitleGreen, txtBlkTitleBlue);
            updatePreview(txtBlkHeader1Preview, borderHeader1ColorPreview, cbxHeader1Font, cbxHeader1Size, sldHeader1Red, sldHeader1Green, sldHeader1Blue, txtBlkHeader1Red, txtBlkHeader1Green, txtBlkHeader1Blue);
            updatePreview(txtBlkHeader2Preview, borderHeader2ColorPreview, cbxHeader2Font, cbxHeader2Size, sldHeader2Red, sldHeader2Green, sldHeader2Blue, txtBlkHeader2Red, txtBlkHeader2Green, txtBlkHeader2Blue);
            updatePreview(txtBlkNormalPreview, borderNormalColorPreview, cbxNormalFont, cbxNormalSize, sldNormalRed, sldNormalGreen, sldNormalBlue, txtBlkNormalRed, txtBlkNormalGreen, txtBlkNormalBlue);
            updatePreview(txtBlkGridColumnHeaderPreview, borderGridColumnHeaderColorPreview, cbxGridColumnHeaderFont, cbxGridColumnHeaderSize, sldGridColumnHeaderRed, sldGridColumnHeaderGreen, sldGridColumnHeaderBlue, txtBlkGridColumnHeaderRed, txtBlkGridColumnHeaderGreen, txtBlkGridColumnHeaderBlue);
            updatePreview(txtBlkGridDataPreview, borderGridDataColorPreview, cbxGridDataFont, cbxGridDataSize, sldGridDataRed, sldGridDataGreen, sldGridDataBlue, txtBlkGridDataRed, txtBlkGridDataGreen, txtBlkGridDataBlue);
        }

        /// <summary>
        /// Detaches first, so a second Loaded does not add duplicate subscriptions. Duplicates
        /// would make each handler run twice per change.
        /// </summary>
        private void eventsOn() {
            eventsOff();
            // Only the title has a text box. Its handler updates Current but no preview.
            txtTitleText.TextChanged += TxtTitleText_TextChanged;
            // For each style, the font combo and the size combo share one selection handler, and
            // the three sliders share one color handler.
            cbxTitleFont.SelectionChanged += Title_SelectionChanged;
            cbxTitleSize.SelectionChanged += Title_SelectionChanged;
            sldTitleRed.ValueChanged += Title_ColorChanged;
            sldTitleGreen.ValueChanged += Title_ColorChanged;
            sldTitleBlue.ValueChanged += Title_ColorChanged;

            cbxHeader1Font.SelectionChanged += Header1_SelectionChanged;
            cbxHeader1Size.SelectionChanged += Header1_SelectionChanged;
            sldHeader1Red.ValueChanged += Header1_ColorChanged;
            sldHeader1Green.ValueChanged += Header1_ColorChanged;
            sldHeader1Blue.ValueChanged += Header1_ColorChanged;

            cbxHeader2Font.SelectionChanged += Header2_SelectionChanged;
            cbxHeader2Size.SelectionChanged += Header2_SelectionChanged;
            sldHeader2Red.ValueChanged += Header2_ColorChanged;
            sldHeader2Green.ValueChanged += Header2_ColorChanged;
            sldHeader2Blue.ValueChanged += Header2_ColorChanged;

            cbxNormalFont.SelectionChanged += Normal_SelectionChanged;
            cbxNormalSize.SelectionChanged += Normal_SelectionChanged;
            sldNormalRed.ValueChanged += Normal_ColorChanged;
            sldNormalGreen.ValueChanged += Normal_ColorChanged;
            sldNormalBlue.ValueChanged += Normal_ColorChanged;

            cbxGridColumnHeaderFont.SelectionChanged += GridColumnHeader_SelectionChanged;
            cbxGridColumnHeaderSize.SelectionChanged += GridColumnHeader_SelectionChanged;
            sldGridColumnHeaderRed.ValueChanged += GridColumnHeader_ColorChanged;
            sldGridColumnHeaderGreen.ValueChanged += GridColumnHeader_ColorChanged;
            sldGridColumnHeaderBlue.ValueChanged += GridColumnHeader_ColorChanged;

            cbxGridDataFont.SelectionChanged += GridData_SelectionChanged;
            cbxGridDataSize.SelectionChanged += GridData_SelectionChanged;
            sldGridDataRed.ValueChanged += GridData_ColorChanged;
            sldGridDataGreen.ValueChanged += GridData_ColorChanged;
            sldGridDataBlue.ValueChanged += GridData_ColorChanged;
        }

        /// <summary>
        /// Removing a handler that is not attached does nothing, so this can run before any
        /// eventsOn. It must list exactly the same subscriptions as eventsOn.
        /// </summary>
        private void eventsOff() {
            txtTitleText.TextChanged -= TxtTitleText_TextChanged;
            cbxTitleFont.SelectionChanged -= Title_SelectionChanged;
            cbxTitleSize.SelectionChanged -= Title_SelectionChanged;
            sldTitleRed.ValueChanged -= Title_ColorChanged;
            sldTitleGreen.ValueChanged -= Title_ColorChanged;
            sldTitleBlue.ValueChanged -= Title_ColorChanged;

            cbxHeader1Font.SelectionChanged -= Header1_SelectionChanged;
            cbxHeader1Size.SelectionChanged -= Header1_SelectionChanged;
            sldHeader1Red.ValueChanged -= Header1_ColorChanged;
            sldHeader1Green.ValueChanged -= Header1_ColorChanged;
            sldHeader1Blue.ValueChanged -= Header1_ColorChanged;

            cbxHeader2Font.SelectionChanged -= Header2_SelectionChanged;
            cbxHeader2Size.SelectionChanged -= Header2_SelectionChanged;
            sldHeader2Red.ValueChanged -= Header2_ColorChanged;
            sldHeader2Green.ValueChanged -= Header2_ColorChanged;
            sldHeader2Blue.ValueChanged -= Header2_ColorChanged;

            cbxNormalFont.SelectionChanged -= Normal_SelectionChanged;
            cbxNormalSize.SelectionChanged -= Normal_SelectionChanged;
            sldNormalRed.ValueChanged -= Normal_ColorChanged;
            sldNormalGreen.ValueChanged -= Normal_ColorChanged;
            sldNormalBlue.ValueChanged -= Normal_ColorChanged;

            cbxGridColumnHeaderFont.SelectionChanged -= GridColumnHeader_SelectionChanged;
            cbxGridColumnHeaderSize.SelectionChanged -= GridColumnHeader_SelectionChanged;
            sldGridColumnHeaderRed.ValueChanged -= GridColumnHeader_ColorChanged;
            sldGridColumnHeaderGreen.ValueChanged -= GridColumnHeader_ColorChanged;
            sldGridColumnHeaderBlue.ValueChanged -= GridColumnHeader_ColorChanged;

            cbxGridDataFont.SelectionChanged -= GridData_SelectionChanged;
            cbxGridDataSize.SelectionChanged -= GridData_SelectionChanged;
            sldGridDataRed.ValueChanged -= GridData_ColorChanged;
            sldGridDataGreen.ValueChanged -= GridData_ColorChanged;
            sldGridDataBlue.ValueChanged -= GridData_ColorChanged;
        }

        /// <summary>
        /// Copies only the title text. Current is checked because handlers can fire while the
        /// shared options object is unset.
        /// </summary>
        private void TxtTitleText_TextChanged(object sender, EventArgs e) {
            if (ElvoLix.ReportLayoutOptions.Current != null) {
                ElvoLix.ReportLayoutOptions.Current.TitleBoxText = txtTitleText.Text;
            }
        }

        /// <summary>
        /// Every selection and color handler follows the same two steps: write the style's controls
        /// into Current, then refresh its preview. The pairs differ only in their event argument
        /// types.
        /// </summary>
        private void Title_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {
            UpdateLiveTitleSettings();
            updatePreview(txtBlkTitlePreview, borderTitleColorPreview, cbxTitleFont, cbxTitleSize, sldTitleRed, sldTitleGreen, sldTitleBlue, txtBlkTitleRed, txtBlkTitleGreen, txtBlkTitleBlue);
        }

        /// <summary>
        /// A slider fires ValueChanged on every step of a drag, so Current is updated continuously
        /// while the user drags.
        /// </summary>
        private void Title_ColorChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
            UpdateLiveTitleSettings();
            updatePreview(txtBlkTitlePreview, borderTitleColorPreview, cbxTitleFont, cbxTitleSize, sldTitleRed, sldTitleGreen, sldTitleBlue, txtBlkTitleRed, txtBlkTitleGreen, txtBlkTitleBlue);
        }

        /// <summary>
        /// Writes header 1's controls into Current and refreshes its preview.
        /// </summary>
        private void Header1_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {
            UpdateLiveHeader1Settings();
            updatePreview(txtBlkHeader1Preview, borderHeader1ColorPreview, cbxHeader1Font, cbxHeader1Size, sldHeader1Red, sldHeader1Green, sldHeader1Blue, txtBlkHeader1Red, txtBlkHeader1Green, txtBlkHeader1Blue);
        }

        private void Header1_ColorChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
            UpdateLiveHeader1Settings();
            updatePreview(txtBlkHeader1Preview, borderHeader1ColorPreview, cbxHeader1Font, cbxHeader1Size, sldHeader1Red, sldHeader1Green, sldHeader1Blue, txtBlkHeader1Red, txtBlkHeader1Green, txtBlkHeader1Blue);
        }

        /// <summary>
        /// Writes header 2's controls into Current and refreshes its preview.
        /// </summary>
        private void Header2_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {
            UpdateLiveHeader2Settings();
            updatePreview(txtBlkHeader2Preview, borderHeader2ColorPreview, cbxHeader2Font, cbxHeader2Size, sldHeader2Red, sldHeader2Green, sldHeader2Blue, txtBlkHeader2Red, txtBlkHeader2Green, txtBlkHeader2Blue);
        }

        private void Header2_ColorChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
            UpdateLiveHeader2Settings();
            updatePreview(txtBlkHeader2Preview, borderHeader2ColorPreview, cbxHeader2Font, cbxHeader2Size, sldHeader2Red, sldHeader2Green, sldHeader2Blue, txtBlkHeader2Red, txtBlkHeader2Green, txtBlkHeader2Blue);
        }

        /// <summary>
        /// Writes the normal style's controls into Current and refreshes its preview.
        /// </summary>
        private void Normal_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {
            UpdateLiveNormalSettings();
            updatePreview(txtBlkNormalPreview, borderNormalColorPreview, cbxNormalFont, cbxNormalSize, sldNormalRed, sldNormalGreen, sldNormalBlue, txtBlkNormalRed, txtBlkNormalGreen, txtBlkNormalBlue);
        }

        private void Normal_ColorChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
            UpdateLiveNormalSettings();
            updatePreview(txtBlkNormalPreview, borderNormalColorPreview, cbxNormalFont, cbxNormalSize, sldNormalRed, sldNormalGreen, sldNormalBlue, txtBlkNormalRed, txtBlkNormalGreen, txtBlkNormalBlue);
        }

        /// <summary>
        /// Writes the grid column header controls into Current and refreshes their preview.
        /// </summary>
        private void GridColumnHeader_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {
            UpdateLiveGridColumnHeaderSettings();
            updatePreview(txtBlkGridColumnHeaderPreview, borderGridColumnHeaderColorPreview, cbxGridColumnHeaderFont, cbxGridColumnHeaderSize, sldGridColumnHeaderRed, sldGridColumnHeaderGreen, sldGridColumnHeaderBlue, txtBlkGridColumnHeaderRed, txtBlkGridColumnHeaderGreen, txtBlkGridColumnHeaderBlue);
        }

        private void GridColumnHeader_ColorChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
            UpdateLiveGridColumnHeaderSettings();
            updatePreview(txtBlkGridColumnHeaderPreview, borderGridColumnHeaderColorPreview, cbxGridColumnHeaderFont, cbxGridColumnHeaderSize, sldGridColumnHeaderRed, sldGridColumnHeaderGreen, sldGridColumnHeaderBlue, txtBlkGridColumnHeaderRed, txtBlkGridColumnHeaderGreen, txtBlkGridColumnHeaderBlue);
        }

        /// <summary>
        /// Writes the grid data controls into Current and refreshes their preview.
        /// </summary>
        private void GridData_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {
            UpdateLiveGridDataSettings();
            updatePreview(txtBlkGridDataPreview, borderGridDataColorPreview, cbxGridDataFont, cbxGridDataSize, sldGridDataRed, sldGridDataGreen, sldGridDataBlue, txtBlkGridDataRed, txtBlkGridDataGreen, txtBlkGridDataBlue);
        }

        private void GridData_ColorChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
            UpdateLiveGridDataSettings();
            updatePreview(txtBlkGridDataPreview, borderGridDataColorPreview, cbxGridDataFont, cbxGridDataSize, sldGridDataRed, sldGridDataGreen, sldGridDataBlue, txtBlkGridDataRed, txtBlkGridDataGreen, txtBlkGridDataBlue);
        }

        /// <summary>
        /// Shared by all six styles: it reads one style's controls and sets the color swatch, the
        /// three channel labels and the sample text's font, size, line height and color.
        /// </summary>
        private void updatePreview(TextBlock previewText, Border colorPreview, ComboBox fontCombo, ComboBox sizeCombo, Slider redSlider, Slider greenSlider, Slider blueSlider, TextBlock redText, TextBlock greenText, TextBlock blueText) {
            // Returns early until both combos have a selection. While one is empty, the swatch and
            // the number labels also stay as they were.
            if (previewText == null || colorPreview == null || fontCombo.SelectedItem == null || sizeCombo.SelectedItem == null) return;
            
            // Truncates the same way the saving code does, so the labels show exactly the bytes
            // that are stored.
            byte red = (byte)redSlider.Value;
            byte green = (byte)greenSlider.Value;
            byte blue = (byte)blueSlider.Value;
            var color = Color.FromRgb(red, green, blue);
            colorPreview.Background = new SolidColorBrush(color);
            
            redText.Text = red.ToString();
            greenText.Text = green.ToString();
            blueText.Text = blue.ToString();
            
            // The boxed int is unboxed and then widened to double for the WPF size properties.
            double size = (int)sizeCombo.SelectedItem;
            previewText.FontFamily = (FontFamily)fontCombo.SelectedItem;
            previewText.FontSize = size;
            // With BlockLineHeight, every line uses exactly LineHeight. That is the size plus 2,
            // and never less than 8: size 4 gives 8, and size 12 gives 14.
            previewText.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
            previewText.LineHeight = Math.Max(size + 2, 8);
            previewText.Foreground = new SolidColorBrush(color);
        }

        /// <summary>
        /// Besides font, size and color, this also copies the title text, so any title edit syncs
        /// the text too. Like the other UpdateLive methods, it does nothing while Current is null.
        /// </summary>
        private void UpdateLiveTitleSettings() {
            if (ElvoLix.ReportLayoutOptions.Current == null) return;
            ElvoLix.ReportLayoutOptions.Current.TitleBoxText = txtTitleText.Text;
            // An empty font combo keeps the stored family name.
            if (cbxTitleFont.SelectedItem != null) {
                var fontFamily = cbxTitleFont.SelectedItem as FontFamily;
                if (fontFamily != null) {
                    ElvoLix.ReportLayoutOptions.Current.Title.FontFamily = fontFamily.Source;
                }
            }
            // An empty size combo keeps the stored size.
            if (cbxTitleSize.SelectedItem != null) {
                ElvoLix.ReportLayoutOptions.Current.Title.FontSize = (int)cbxTitleSize.SelectedItem;
            }
            ElvoLix.ReportLayoutOptions.Current.Title.R = (byte)sldTitleRed.Value;
            ElvoLix.ReportLayoutOptions.Current.Title.G = (byte)sldTitleGreen.Value;
            ElvoLix.ReportLayoutOptions.Current.Title.B = (byte)sldTitleBlue.Value;
        }

        /// <summary>
        /// Same steps as for the title, without the text, applied to header 1.
        /// </summary>
        private void UpdateLiveHeader1Settings() {
            if (ElvoLix.ReportLayoutOptions.Current == null) return;
            if (cbxHeader1Font.SelectedItem != null) {
                var fontFamily = cbxHeader1Font.SelectedItem as FontFamily;
                if (fontFamily != null) {
                    ElvoLix.ReportLayoutOptions.Current.Header1.FontFamily = fontFamily.Source;
                }
            }
            if (cbxHeader1Size.SelectedItem != null) {
                ElvoLix.ReportLayoutOptions.Current.Header1.FontSize = (int)cbxHeader1Size.SelectedItem;
            }
            ElvoLix.ReportLayoutOptions.Current.Header1.R = (byte)sldHeader1Red.Value;
            ElvoLix.ReportLayoutOptions.Current.Header1.G = (byte)sldHeader1Green.Value;
            ElvoLix.ReportLayoutOptions.Current.Header1.B = (byte)sldHeader1Blue.Value;
        }

        /// <summary>
        /// Applies the header 2 controls to Current.Header2. An empty combo keeps the stored value.
        /// </summary>
        private void UpdateLiveHeader2Settings() {
            if (ElvoLix.ReportLayoutOptions.Current == null) return;
            if (cbxHeader2Font.SelectedItem != null) {
                var fontFamily = cbxHeader2Font.SelectedItem as FontFamily;
                if (fontFamily != null) {
                    ElvoLix.ReportLayoutOptions.Current.Header2.FontFamily = fontFamily.Source;
                }
            }
            if (cbxHeader2Size.SelectedItem != null) {
                ElvoLix.ReportLayoutOptions.Current.Header2.FontSize = (int)cbxHeader2Size.SelectedItem;
            }
            ElvoLix.ReportLayoutOptions.Current.Header2.R = (byte)sldHeader2Red.Value;
            ElvoLix.ReportLayoutOptions.Current.Header2.G = (byte)sldHeader2Green.Value;
            ElvoLix.ReportLayoutOptions.Current.Header2.B = (byte)sldHeader2Blue.Value;
        }

        /// <summary>
        /// Applies the normal style controls to Current.Normal.
        /// </summary>
        private void UpdateLiveNormalSettings() {
            if (ElvoLix.ReportLayoutOptions.Current == null) return;
            if (cbxNormalFont.SelectedItem != null) {
                var fontFamily = cbxNormalFont.SelectedItem as FontFamily;
                if (fontFamily != null) {
                    ElvoLix.ReportLayoutOptions.Current.Normal.FontFamily = fontFamily.Source;
                }
            }
            if (cbxNormalSize.SelectedItem != null) {
                ElvoLix.ReportLayoutOptions.Current.Normal.FontSize = (int)cbxNormalSize.SelectedItem;
            }
            ElvoLix.ReportLayoutOptions.Current.Normal.R = (byte)sldNormalRed.Value;
            ElvoLix.ReportLayoutOptions.Current.Normal.G = (byte)sldNormalGreen.Value;
            ElvoLix.ReportLayoutOptions.Current.Normal.B = (byte)sldNormalBlue.Value;
        }

        /// <summary>
        /// Applies the grid column header controls to Current.GridColumnHeader.
        /// </summary>
        private void UpdateLiveGridColumnHeaderSettings() {
            if (ElvoLix.ReportLayoutOptions.Current == null) return;
            if (cbxGridColumnHeaderFont.SelectedItem != null) {
                var fontFamily = cbxGridColumnHeaderFont.SelectedItem as FontFamily;
                if (fontFamily != null) {
                    ElvoLix.ReportLayoutOptions.Current.GridColumnHeader.FontFamily = fontFamily.Source;
                }
            }
            if (cbxGridColumnHeaderSize.SelectedItem != null) {
                ElvoLix.ReportLayoutOptions.Current.GridColumnHeader.FontSize = (int)cbxGridColumnHeaderSize.SelectedItem;
            }
            ElvoLix.ReportLayoutOptions.Current.GridColumnHeader.R = (byte)sldGridColumnHeaderRed.Value;
            ElvoLix.ReportLayoutOptions.Current.GridColumnHeader.G = (byte)sldGridColumnHeaderGreen.Value;
            ElvoLix.ReportLayoutOptions.Current.GridColumnHeader.B = (byte)sldGridColumnHeaderBlue.Value;
        }

        /// <summary>
        /// Applies the grid data controls to Current.GridData. The size items come from
        /// availableNormalFontSizes but unbox the same way.
        /// </summary>
        private void UpdateLiveGridDataSettings() {
            if (ElvoLix.ReportLayoutOptions.Current == null) return;
            if (cbxGridDataFont.SelectedItem != null) {
                var fontFamily = cbxGridDataFont.SelectedItem as FontFamily;
                if (fontFamily != null) {
                    ElvoLix.ReportLayoutOptions.Current.GridData.FontFamily = fontFamily.Source;
                }
            }
            if (cbxGridDataSize.SelectedItem != null) {
                ElvoLix.ReportLayoutOptions.Current.GridData.FontSize = (int)cbxGridDataSize.SelectedItem;
            }
            ElvoLix.ReportLayoutOptions.Current.GridData.R = (byte)sldGridDataRed.Value;
            ElvoLix.ReportLayoutOptions.Current.GridData.G = (byte)sldGridDataGreen.Value;
            ElvoLix.ReportLayoutOptions.Current.GridData.B = (byte)sldGridDataBlue.Value;
        }
    }
}
