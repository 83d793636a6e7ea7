/*
 * Lets the user edit how report text looks: the title text, plus a font family, a size and an RGB
 * color for six text styles (title, header 1, header 2, normal, grid column headers and grid
 * data). When the page loads, it loads the stored options from configHA.vCalcReportOptions into
 * ReportLayoutOptions.Current, localizes the labels, fills each control group from Current with
 * fallbacks for missing fonts or sizes, draws the previews, and only then attaches the change
 * handlers. From then on, every font, size or color change copies that group's controls into
 * ReportLayoutOptions.Current and redraws its preview. On unload, or when CommitSettings is
 * called, all groups are copied from the controls once more and the options are saved back to
 * configHA.vCalcReportOptions.
 */
using ControlLib;
using configNameSpace;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using vCalcDataReports;
using ZenbeRel;

namespace vCalcReports.frames
{
    /// <summary>
    /// Interaction logic for frameLayout.xaml
    /// </summary>
    public partial class frameLayout : Page
    {
        /// <summary>
        /// Size list used by the title, header 1, header 2 and grid column header size combos; the
        /// combos select by value, so a stored size that is not in this list is replaced by a
        /// fallback in bindControls.
        /// </summary>
        private List<int> availableFontSizes;  // Available font sizes for combo boxes
        /// <summary>
        /// Size list used by the normal and grid data size combos; it currently holds the same
        /// values as availableFontSizes, so the two groups of combos can differ only if these lists
        /// are changed separately.
        /// </summary>
        private List<int> availableNormalFontSizes;  // Available font sizes for normal combo boxes


        /// <summary>
        /// public frameLayout Constructor
        /// </summary>
        public frameLayout()
        {
            // Creates the named controls from the XAML; initializeData only fills the size lists,
            // which must exist before Page_Loaded runs bindControls.
            InitializeComponent();
            // Only the size lists are built here; settings and control contents are deferred to
            // Page_Loaded.
            initializeData();
        }
        

        /// <summary>
        /// Initializes displayed data in frame groups
        /// </summary>
        private void initializeData()
        {
            // Available font sizes
            availableFontSizes = new List<int> { 4, 5, 6, 7, 8, 10, 12, 14, 16, 18, 20, 22, 24, 26, 28, 32, 36, 40, 48 };
            
            // Available font sizes for normal
            availableNormalFontSizes = new List<int> {4, 5, 6, 7, 8, 10, 12, 14, 16, 18, 20, 22, 24, 26, 28, 32, 36, 40, 48 };
        }


        /// <summary>
        /// window loaded event handler
        /// </summary>
        /// <param name="sender"> object</param>
        /// <param name="e"> RoutedEventArgs</param>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // load report settings
            loadSettings();

            // localize controls/text
            localize();

            // bind data to controls
            bindControls();

            // turn on control events
            eventsOn();
        }


        /// <summary>
        /// Saves first, while the controls still hold the user's choices, because saveSettings
        /// reads every control before writing the options out.
        /// </summary>
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            // Save settings when page is unloaded
            saveSettings();

            // Detaches every handler after saving; a later Loaded reattaches them through
            // eventsOn.
            eventsOff();
        }


        /// <summary>
        /// Saves the current settings
        /// </summary>
        public void CommitSettings()
        {
            // Runs the same control-to-settings copy and save as Page_Unloaded, so a caller can
            // persist the page's current choices without unloading it.
            saveSettings();
        }

        
        /// <summary>
        /// Loads report settings and displays it in the controls
        /// </summary>
        private void loadSettings()
        {
            // Everything after this in Page_Loaded reads ReportLayoutOptions.Current, so this call
            // must come before localize and bindControls.
            ReportLayoutOptions.Load(configHA.vCalcReportOptions);
        }


        /// <summary>
        /// Saves settings to persistent storage
        /// </summary>
        private void saveSettings()
        {
            // Update memory settings from controls before saving
            updateSettingsFromControls();

            // save persistent settings
            ReportLayoutOptions.Save(configHA.vCalcReportOptions);
        }

        
        /// <summary>
        /// Copies all six style groups and the title text from the controls into
        /// ReportLayoutOptions.Current in one pass; unlike the UpdateLive methods it does not check
        /// Current for null, so it depends on loadSettings having run.
        /// </summary>
        private void updateSettingsFromControls()
        {
            // When the box still shows the localized form of the default title, the untranslated
            // key is stored instead; bindControls passes TitleBoxText through res.Str, so the
            // default keeps following the current language on later loads.
            // TxtTitleText_TextChanged and UpdateLiveTitleSettings store the raw text, but this
            // mapping runs again just before each save.
            ReportLayoutOptions.Current.TitleBoxText = txtTitleText.Text == ZenbeRel.res.Str("Hydraulic Calculation Summary Sheet") ? "Hydraulic Calculation Summary Sheet" : txtTitleText.Text;

            // A null selection means no font could be matched when binding, even after the
            // fallbacks; the stored family is then left unchanged instead of being cleared.
            if (cbxTitleFont.SelectedItem != null)
            {
                // Only the family name (Source) is stored; bindControls looks it up again by
                // comparing it with Source in SystemFontFamilies.
                ReportLayoutOptions.Current.Title.FontFamily = ((FontFamily)cbxTitleFont.SelectedItem).Source;
            }
            
            if (cbxTitleSize.SelectedItem != null)
            {
                // The size combo is bound to a List<int>, so SelectedItem is a boxed int and
                // unboxes directly.
                ReportLayoutOptions.Current.Title.FontSize = (int)cbxTitleSize.SelectedItem;
            }
            
            // The cast drops the fractional part of the slider value, so 127.9 is stored as 127.
            ReportLayoutOptions.Current.Title.R = (byte)sldTitleRed.Value;
            ReportLayoutOptions.Current.Title.G = (byte)sldTitleGreen.Value;
            ReportLayoutOptions.Current.Title.B = (byte)sldTitleBlue.Value;

            
            // Header1 settings
            if (cbxHeader1Font.SelectedItem != null)
            {
                // Header 1 follows the same rules as the title: the family name is stored only
                // when a font is selected.
                ReportLayoutOptions.Current.Header1.FontFamily = ((FontFamily)cbxHeader1Font.SelectedItem).Source;
            }
            
            if (cbxHeader1Size.SelectedItem != null)
            {
                // A boxed int from availableFontSizes, as for the title.
                ReportLayoutOptions.Current.Header1.FontSize = (int)cbxHeader1Size.SelectedItem;
            }
            
            // Truncated to byte in the same way as the title channels.
            ReportLayoutOptions.Current.Header1.R = (byte)sldHeader1Red.Value;
            ReportLayoutOptions.Current.Header1.G = (byte)sldHeader1Green.Value;
            ReportLayoutOptions.Current.Header1.B = (byte)sldHeader1Blue.Value;

            
            // Header2 settings
            if (cbxHeader2Font.SelectedItem != null)
            {
                // Header 2 uses the same pattern; a null selection keeps the previous family.
                ReportLayoutOptions.Current.Header2.FontFamily = ((FontFamily)cbxHeader2Font.SelectedItem).Source;
            }
            
            if (cbxHeader2Size.SelectedItem != null)
            {
                ReportLayoutOptions.Current.Header2.FontSize = (int)cbxHeader2Size.SelectedItem;
            }
            
            // The color channels are always written, even when the font or size was skipped above.
            ReportLayoutOptions.Current.Header2.R = (byte)sldHeader2Red.Value;
            ReportLayoutOptions.Current.Header2.G = (byte)sldHeader2Green.Value;
            ReportLayoutOptions.Current.Header2.B = (byte)sldHeader2Blue.Value;

            
            // Normal settings
            if (cbxNormalFont.SelectedItem != null)
            {
                // The normal text style takes its size from availableNormalFontSizes, but it is
                // read here the same way.
                ReportLayoutOptions.Current.Normal.FontFamily = ((FontFamily)cbxNormalFont.SelectedItem).Source;
            }
            
            if (cbxNormalSize.SelectedItem != null)
            {
                ReportLayoutOptions.Current.Normal.FontSize = (int)cbxNormalSize.SelectedItem;
            }
            
            // Channels are truncated to byte as in the other groups.
            ReportLayoutOptions.Current.Normal.R = (byte)sldNormalRed.Value;
            ReportLayoutOptions.Current.Normal.G = (byte)sldNormalGreen.Value;
            ReportLayoutOptions.Current.Normal.B = (byte)sldNormalBlue.Value;

            
            // Grid Column Header settings
            if (cbxGridColumnHeaderFont.SelectedItem != null)
            {
                // The grid column header family is kept as a name string, like the others.
                ReportLayoutOptions.Current.GridColumnHeader.FontFamily = ((FontFamily)cbxGridColumnHeaderFont.SelectedItem).Source;
            }
            
            if (cbxGridColumnHeaderSize.SelectedItem != null)
            {
                ReportLayoutOptions.Current.GridColumnHeader.FontSize = (int)cbxGridColumnHeaderSize.SelectedItem;
            }
            
            // Truncation and write behave as in the groups above.
            ReportLayoutOptions.Current.GridColumnHeader.R = (byte)sldGridColumnHeaderRed.Value;
            ReportLayoutOptions.Current.GridColumnHeader.G = (byte)sldGridColumnHeaderGreen.Value;
            ReportLayoutOptions.Current.GridColumnHeader.B = (byte)sldGridColumnHeaderBlue.Value;

            
            // Grid Data settings
            if (cbxGridDataFont.SelectedItem != null)
            {
                // Grid data is the last group; its size combo is bound to
                // availableNormalFontSizes.
                ReportLayoutOptions.Current.GridData.FontFamily = ((FontFamily)cbxGridDataFont.SelectedItem).Source;
            }
            
            if (cbxGridDataSize.SelectedItem != null)
            {
                ReportLayoutOptions.Current.GridData.FontSize = (int)cbxGridDataSize.SelectedItem;
            }
            
            // With this group written, every style in Current matches the controls, ready for the
            // Save call in saveSettings.
            ReportLayoutOptions.Current.GridData.R = (byte)sldGridDataRed.Value;
            ReportLayoutOptions.Current.GridData.G = (byte)sldGridDataGreen.Value;
            ReportLayoutOptions.Current.GridData.B = (byte)sldGridDataBlue.Value;
        }

        
        /// <summary>
        /// localize the control text and tooltips
        /// </summary>
        private void localize()
        {
            // Each group gets the same four labels (Preview, Color, Font, Size) plus its group
            // header and sample text, all looked up through res.Str by their English text.
            grpTitle.Header = ZenbeRel.res.Str("Title");
            lblTitleText.Text = ZenbeRel.res.Str("Title Text");
            lblTitlePreview.Text = ZenbeRel.res.Str("Preview");
            lblTitleColor.Text = ZenbeRel.res.Str("Color");
            lblTitleFont.Text = ZenbeRel.res.Str("Font");
            lblTitleSize.Text = ZenbeRel.res.Str("Size");
            // The sample text is set only here; updatePreview changes its font, size, line height
            // and color but never its text.
            txtBlkTitlePreview.Text = ZenbeRel.res.Str("Title Sample");
            
            grpHeader1.Header = ZenbeRel.res.Str("Header 1");
            lblHeader1Preview.Text = ZenbeRel.res.Str("Preview");
            lblHeader1Color.Text = ZenbeRel.res.Str("Color");
            lblHeader1Font.Text = ZenbeRel.res.Str("Font");
            lblHeader1Size.Text = ZenbeRel.res.Str("Size");
            txtBlkHeader1Preview.Text = ZenbeRel.res.Str("Header 1 Sample");
            
            grpHeader2.Header = ZenbeRel.res.Str("Header 2");
            lblHeader2Preview.Text = ZenbeRel.res.Str("Preview");
            lblHeader2Color.Text = ZenbeRel.res.Str("Color");
            lblHeader2Font.Text = ZenbeRel.res.Str("Font");
            lblHeader2Size.Text = ZenbeRel.res.Str("Size");
            txtBlkHeader2Preview.Text = ZenbeRel.res.Str("Header 2 Sample");

            grpNormal.Header = ZenbeRel.res.Str("Normal");
            lblNormalPreview.Text = ZenbeRel.res.Str("Preview");
            lblNormalColor.Text = ZenbeRel.res.Str("Color");
            lblNormalFont.Text = ZenbeRel.res.Str("Font");
            lblNormalSize.Text = ZenbeRel.res.Str("Size");
            txtBlkNormalPreview.Text = ZenbeRel.res.Str("Normal Sample");

            grpGridColumnHeader.Header = ZenbeRel.res.Str("Grid Column Headers");
            lblGridColumnHeaderPreview.Text = ZenbeRel.res.Str("Preview");
            lblGridColumnHeaderColor.Text = ZenbeRel.res.Str("Color");
            lblGridColumnHeaderFont.Text = ZenbeRel.res.Str("Font");
            lblGridColumnHeaderSize.Text = ZenbeRel.res.Str("Size");
            txtBlkGridColumnHeaderPreview.Text = ZenbeRel.res.Str("Grid Header Sample");

            grpGridData.Header = ZenbeRel.res.Str("Grid Data");
            lblGridDataPreview.Text = ZenbeRel.res.Str("Preview");
            lblGridDataColor.Text = ZenbeRel.res.Str("Color");
            lblGridDataFont.Text = ZenbeRel.res.Str("Font");
            lblGridDataSize.Text = ZenbeRel.res.Str("Size");
            txtBlkGridDataPreview.Text = ZenbeRel.res.Str("Grid Data Sample");
        }
        
        
        /// <summary>
        /// Initializes content for combo boxes
        /// </summary>
        private void bindControls()
        {
            // Set title text box
            txtTitleText.Text = ZenbeRel.res.Str(ReportLayoutOptions.Current.TitleBoxText);
            
            // Title combo boxes
            cbxTitleFont.ItemsSource = System.Windows.Media.Fonts.SystemFontFamilies.OrderBy(f => f.Source);
            // Check if stored font exists, otherwise use Header1 font as fallback, then Arial Unicode MS as final fallback
            FontFamily titleFont = System.Windows.Media.Fonts.SystemFontFamilies
                .FirstOrDefault(f => f.Source == ReportLayoutOptions.Current.Title.FontFamily);
            
            // When the stored title font is not installed, header 1's font is tried next, so the
            // title falls back to the same family as the first header.
            if (titleFont == null)
            {
                titleFont = System.Windows.Media.Fonts.SystemFontFamilies
                    .FirstOrDefault(f => f.Source == ReportLayoutOptions.Current.Header1.FontFamily);
            }
            // Final fallback to Arial Unicode MS
            if (titleFont == null)
            {
                // When this name is not installed either, titleFont stays null; the combo is left
                // with no selection, updatePreview returns early for the title, and saves keep the
                // previously stored family.
                titleFont = System.Windows.Media.Fonts.SystemFontFamilies
                    .FirstOrDefault(f => f.Source == "Arial Unicode MS");
            }
            // Setting SelectedItem now does not reach Title_SelectionChanged, because eventsOn
            // runs only after bindControls.
            cbxTitleFont.SelectedItem = titleFont;
            
            // The title size combo shares availableFontSizes with the header and grid column
            // header combos.
            cbxTitleSize.ItemsSource = availableFontSizes;
            
            // Title size fallback: Title -> Header1 -> default 16
            if (availableFontSizes.Contains(ReportLayoutOptions.Current.Title.FontSize))
            {
                // The stored size is used only if it is exactly one of the list values; for
                // example, 15 is not in the list and falls through.
                cbxTitleSize.SelectedItem = ReportLayoutOptions.Current.Title.FontSize;
            }
            else if (availableFontSizes.Contains(ReportLayoutOptions.Current.Header1.FontSize))
            {
                // Second choice is header 1's size; for example, a title size of 15 with header 1
                // at 14 selects 14.
                cbxTitleSize.SelectedItem = ReportLayoutOptions.Current.Header1.FontSize;
            }
            else
            {
                // Used when neither size is in the list; 16 is a member of availableFontSizes, so
                // the combo finds a matching item.
                cbxTitleSize.SelectedItem = 16;
            }
            
            // The sliders are set after the combos; without handlers attached, these changes do
            // not write back into Current.
            sldTitleRed.Value = ReportLayoutOptions.Current.Title.R;
            sldTitleGreen.Value = ReportLayoutOptions.Current.Title.G;
            sldTitleBlue.Value = ReportLayoutOptions.Current.Title.B;

            
            // Header1 combo boxes
            cbxHeader1Font.ItemsSource = System.Windows.Media.Fonts.SystemFontFamilies.OrderBy(f => f.Source);
            // Check if stored font exists, otherwise fall back to Arial Unicode MS
            FontFamily header1FontToUse = System.Windows.Media.Fonts.SystemFontFamilies
                .FirstOrDefault(f => f.Source == ReportLayoutOptions.Current.Header1.FontFamily);
            
            // Header 1 has no intermediate fallback: a missing font goes straight to the final
            // family name.
            if (header1FontToUse == null)
            {
                header1FontToUse = System.Windows.Media.Fonts.SystemFontFamilies
                    .FirstOrDefault(f => f.Source == "Arial Unicode MS");
            }
            // This can be null when neither font is installed; updatePreview then skips this
            // group.
            cbxHeader1Font.SelectedItem = header1FontToUse;
            
            // The fallback below, 14, is a member of availableFontSizes.
            cbxHeader1Size.ItemsSource = availableFontSizes;
            // Check if stored size exists, otherwise fall back to 14
            if (availableFontSizes.Contains(ReportLayoutOptions.Current.Header1.FontSize))
            {
                cbxHeader1Size.SelectedItem = ReportLayoutOptions.Current.Header1.FontSize;
            }
            else
            {
                // Used when the stored header 1 size, such as 0 or 15, is not in the list.
                cbxHeader1Size.SelectedItem = 14;
            }
            
            // The color comes from Current unchanged; there is no fallback for color channels.
            sldHeader1Red.Value = ReportLayoutOptions.Current.Header1.R;
            sldHeader1Green.Value = ReportLayoutOptions.Current.Header1.G;
            sldHeader1Blue.Value = ReportLayoutOptions.Current.Header1.B;

            
            // Header2 combo boxes
            cbxHeader2Font.ItemsSource = System.Windows.Media.Fonts.SystemFontFamilies.OrderBy(f => f.Source);
            // Check if stored font exists, otherwise fall back to Arial Unicode MS
            FontFamily header2FontToUse = System.Windows.Media.Fonts.SystemFontFamilies
                .FirstOrDefault(f => f.Source == ReportLayoutOptions.Current.Header2.FontFamily);
            
            // The same missing-font fallback applies to header 2.
            if (header2FontToUse == null)
            {
                header2FontToUse = System.Windows.Media.Fonts.SystemFontFamilies
                    .FirstOrDefault(f => f.Source == "Arial Unicode MS");
            }
            cbxHeader2Font.SelectedItem = header2FontToUse;
            
            // The header 2 fallback is 12, which is in availableFontSizes.
            cbxHeader2Size.ItemsSource = availableFontSizes;
            // Check if stored size exists, otherwise fall back to 12
            if (availableFontSizes.Contains(ReportLayoutOptions.Current.Header2.FontSize))
            {
                cbxHeader2Size.SelectedItem = ReportLayoutOptions.Current.Header2.FontSize;
            }
            else
            {
                // Applied when the stored header 2 size is not a list value.
                cbxHeader2Size.SelectedItem = 12;
            }
            
            sldHeader2Red.Value = ReportLayoutOptions.Current.Header2.R;
            sldHeader2Green.Value = ReportLayoutOptions.Current.Header2.G;
            sldHeader2Blue.Value = ReportLayoutOptions.Current.Header2.B;


            
            // Normal combo boxes
            cbxNormalFont.ItemsSource = System.Windows.Media.Fonts.SystemFontFamilies.OrderBy(f => f.Source);
            // Check if stored font exists, otherwise fall back to Arial Unicode MS
            FontFamily normalFontToUse = System.Windows.Media.Fonts.SystemFontFamilies
                .FirstOrDefault(f => f.Source == ReportLayoutOptions.Current.Normal.FontFamily);
            
            // Normal text falls back to the same final family as the headers.
            if (normalFontToUse == null)
            {
                normalFontToUse = System.Windows.Media.Fonts.SystemFontFamilies
                    .FirstOrDefault(f => f.Source == "Arial Unicode MS");
            }
            cbxNormalFont.SelectedItem = normalFontToUse;
            
            // Bound to availableNormalFontSizes; the membership test below uses the same list so
            // that the selected value is always an item of the combo.
            cbxNormalSize.ItemsSource = availableNormalFontSizes;
            // Check if stored size exists, otherwise fall back to 10
            if (availableNormalFontSizes.Contains(ReportLayoutOptions.Current.Normal.FontSize))
            {
                cbxNormalSize.SelectedItem = ReportLayoutOptions.Current.Normal.FontSize;
            }
            else
            {
                // 10 is in availableNormalFontSizes, so the combo finds it.
                cbxNormalSize.SelectedItem = 10;
            }
            
            sldNormalRed.Value = ReportLayoutOptions.Current.Normal.R;
            sldNormalGreen.Value = ReportLayoutOptions.Current.Normal.G;
            sldNormalBlue.Value = ReportLayoutOptions.Current.Normal.B;
            
            // Grid Column Header combo boxes
            cbxGridColumnHeaderFont.ItemsSource = System.Windows.Media.Fonts.SystemFontFamilies.OrderBy(f => f.Source);
            // Check if stored font exists, otherwise fall back to Arial Unicode MS
            FontFamily gridColumnHeaderFontToUse = System.Windows.Media.Fonts.SystemFontFamilies
                .FirstOrDefault(f => f.Source == ReportLayoutOptions.Current.GridColumnHeader.FontFamily);
            
            // Grid column header uses the same final family fallback.
            if (gridColumnHeaderFontToUse == null)
            {
                gridColumnHeaderFontToUse = System.Windows.Media.Fonts.SystemFontFamilies
                    .FirstOrDefault(f => f.Source == "Arial Unicode MS");
            }
            cbxGridColumnHeaderFont.SelectedItem = gridColumnHeaderFontToUse;
            
            // The membership test and the ItemsSource use the same list, availableFontSizes; the
            // fallback of 8 is a member of it.
            cbxGridColumnHeaderSize.ItemsSource = availableFontSizes;
            // Check if stored size exists, otherwise fall back to 8
            if (availableFontSizes.Contains(ReportLayoutOptions.Current.GridColumnHeader.FontSize))
                cbxGridColumnHeaderSize.SelectedItem = ReportLayoutOptions.Current.GridColumnHeader.FontSize;
            else
                cbxGridColumnHeaderSize.SelectedItem = 8;
            
            sldGridColumnHeaderRed.Value = ReportLayoutOptions.Current.GridColumnHeader.R;
            sldGridColumnHeaderGreen.Value = ReportLayoutOptions.Current.GridColumnHeader.G;
            sldGridColumnHeaderBlue.Value = ReportLayoutOptions.Current.GridColumnHeader.B;


            // Grid Data combo boxes
            cbxGridDataFont.ItemsSource = System.Windows.Media.Fonts.SystemFontFamilies.OrderBy(f => f.Source);
            // Check if stored font exists, otherwise fall back to Arial Unicode MS
            FontFamily gridDataFontToUse = System.Windows.Media.Fonts.SystemFontFamilies
                .FirstOrDefault(f => f.Source == ReportLayoutOptions.Current.GridData.FontFamily);
            
            // Grid data uses the same final family fallback.
            if (gridDataFontToUse == null)
            {
                gridDataFontToUse = System.Windows.Media.Fonts.SystemFontFamilies
                    .FirstOrDefault(f => f.Source == "Arial Unicode MS");
            }
            cbxGridDataFont.SelectedItem = gridDataFontToUse;
            
            // Like normal, this combo uses availableNormalFontSizes for both the items and the
            // membership test, with 8 as the fallback.
            cbxGridDataSize.ItemsSource = availableNormalFontSizes;
            // Check if stored size exists, otherwise fall back to 8
            if (availableNormalFontSizes.Contains(ReportLayoutOptions.Current.GridData.FontSize))
                cbxGridDataSize.SelectedItem = ReportLayoutOptions.Current.GridData.FontSize;
            else
                cbxGridDataSize.SelectedItem = 8;
            
            sldGridDataRed.Value = ReportLayoutOptions.Current.GridData.R;
            sldGridDataGreen.Value = ReportLayoutOptions.Current.GridData.G;
            sldGridDataBlue.Value = ReportLayoutOptions.Current.GridData.B;

            // Initialize preview boxes with custom colors
            updatePreview(txtBlkTitlePreview, borderTitleColorPreview, cbxTitleFont, cbxTitleSize, sldTitleRed, sldTitleGreen, sldTitleBlue, txtBlkTitleRed, txtBlkTitleGreen, txtBlkTitleBlue);
            // These calls are made directly because the handlers are attached only afterwards in
            // eventsOn; without them, no preview would reflect the loaded settings until a control
            // changed.
            updatePreview(txtBlkHeader1Preview, borderHeader1ColorPreview, cbxHeader1Font, cbxHeader1Size, sldHeader1Red, sldHeader1Green, sldHeader1Blue, txtBlkHeader1Red, txtBlkHeader1Green, txtBlkHeader1Blue);
            updatePreview(txtBlkHeader2Preview, borderHeader2ColorPreview, cbxHeader2Font, cbxHeader2Size, sldHeader2Red, sldHeader2Green, sldHeader2Blue, txtBlkHeader2Red, txtBlkHeader2Green, txtBlkHeader2Blue);
            updatePreview(txtBlkNormalPreview, borderNormalColorPreview, cbxNormalFont, cbxNormalSize, sldNormalRed, sldNormalGreen, sldNormalBlue, txtBlkNormalRed, txtBlkNormalGreen, txtBlkNormalBlue);
            updatePreview(txtBlkGridColumnHeaderPreview, borderGridColumnHeaderColorPreview, cbxGridColumnHeaderFont, cbxGridColumnHeaderSize, sldGridColumnHeaderRed, sldGridColumnHeaderGreen, sldGridColumnHeaderBlue, txtBlkGridColumnHeaderRed, txtBlkGridColumnHeaderGreen, txtBlkGridColumnHeaderBlue);
            updatePreview(txtBlkGridDataPreview, borderGridDataColorPreview, cbxGridDataFont, cbxGridDataSize, sldGridDataRed, sldGridDataGreen, sldGridDataBlue, txtBlkGridDataRed, txtBlkGridDataGreen, txtBlkGridDataBlue);
        }
        
        
        /// <summary>
        /// events on
        /// </summary>
        private void eventsOn()
        {
            // Remove any existing event handlers first (e.g. TxtTitleText_TextChanged)
            eventsOff();

            // Attach TextChanged event to save title text when it changes
            txtTitleText.TextChanged += TxtTitleText_TextChanged;

            // Title events
            cbxTitleFont.SelectionChanged += Title_SelectionChanged;
            // Font and size combos in a group share one handler, and that handler rereads both
            // combos and all three sliders, so any single change refreshes the whole group.
            // Because eventsOff ran first, a second Loaded without an Unloaded does not attach
            // handlers twice and run each change twice.
            cbxTitleSize.SelectionChanged += Title_SelectionChanged;
            // All three sliders of a group share one ColorChanged handler, which fires for every
            // value change while a slider is dragged.
            sldTitleRed.ValueChanged += Title_ColorChanged;
            sldTitleGreen.ValueChanged += Title_ColorChanged;
            sldTitleBlue.ValueChanged += Title_ColorChanged;

            // Header1 events
            cbxHeader1Font.SelectionChanged += Header1_SelectionChanged;
            // Header 1 handlers are wired in the same font/size and slider pattern.
            cbxHeader1Size.SelectionChanged += Header1_SelectionChanged;
            sldHeader1Red.ValueChanged += Header1_ColorChanged;
            sldHeader1Green.ValueChanged += Header1_ColorChanged;
            sldHeader1Blue.ValueChanged += Header1_ColorChanged;

            // Header2 events
            cbxHeader2Font.SelectionChanged += Header2_SelectionChanged;
            // Header 2 uses the same pattern.
            cbxHeader2Size.SelectionChanged += Header2_SelectionChanged;
            sldHeader2Red.ValueChanged += Header2_ColorChanged;
            sldHeader2Green.ValueChanged += Header2_ColorChanged;
            sldHeader2Blue.ValueChanged += Header2_ColorChanged;

            // Normal events
            cbxNormalFont.SelectionChanged += Normal_SelectionChanged;
            // Normal text uses the same pattern.
            cbxNormalSize.SelectionChanged += Normal_SelectionChanged;
            sldNormalRed.ValueChanged += Normal_ColorChanged;
            sldNormalGreen.ValueChanged += Normal_ColorChanged;
            sldNormalBlue.ValueChanged += Normal_ColorChanged;

                // Grid Column Header events
                cbxGridColumnHeaderFont.SelectionChanged += GridColumnHeader_SelectionChanged;
                // Grid column header handlers follow the same pattern.
                cbxGridColumnHeaderSize.SelectionChanged += GridColumnHeader_SelectionChanged;
                sldGridColumnHeaderRed.ValueChanged += GridColumnHeader_ColorChanged;
                sldGridColumnHeaderGreen.ValueChanged += GridColumnHeader_ColorChanged;
                sldGridColumnHeaderBlue.ValueChanged += GridColumnHeader_ColorChanged;

            // Grid Data events
            cbxGridDataFont.SelectionChanged += GridData_SelectionChanged;
            // Grid data handlers complete the set; eventsOff removes exactly the same list.
            cbxGridDataSize.SelectionChanged += GridData_SelectionChanged;
            sldGridDataRed.ValueChanged += GridData_ColorChanged;
            sldGridDataGreen.ValueChanged += GridData_ColorChanged;
            sldGridDataBlue.ValueChanged += GridData_ColorChanged;
        }

        /// <summary>
        /// events off
        /// </summary>
        private void eventsOff()
        {
            // Remove TextChanged event
            txtTitleText.TextChanged -= TxtTitleText_TextChanged;

            // Title events
            cbxTitleFont.SelectionChanged -= Title_SelectionChanged;
            // Removing a handler that is not attached has no effect in C#, so this method also
            // works on the first load, before eventsOn has attached anything.
            cbxTitleSize.SelectionChanged -= Title_SelectionChanged;
            sldTitleRed.ValueChanged -= Title_ColorChanged;
            sldTitleGreen.ValueChanged -= Title_ColorChanged;
            sldTitleBlue.ValueChanged -= Title_ColorChanged;

            // Header1 events
            cbxHeader1Font.SelectionChanged -= Header1_SelectionChanged;
            // Each removal here mirrors an addition in eventsOn; a handler added there but missing
            // here would stay attached after unload.
            cbxHeader1Size.SelectionChanged -= Header1_SelectionChanged;
            sldHeader1Red.ValueChanged -= Header1_ColorChanged;
            sldHeader1Green.ValueChanged -= Header1_ColorChanged;
            sldHeader1Blue.ValueChanged -= Header1_ColorChanged;

            // Header2 events
            cbxHeader2Font.SelectionChanged -= Header2_SelectionChanged;
            cbxHeader2Size.SelectionChanged -= Header2_SelectionChanged;
            sldHeader2Red.ValueChanged -= Header2_ColorChanged;
            sldHeader2Green.ValueChanged -= Header2_ColorChanged;
            sldHeader2Blue.ValueChanged -= Header2_ColorChanged;

            // Normal events
            cbxNormalFont.SelectionChanged -= Normal_SelectionChanged;
            cbxNormalSize.SelectionChanged -= Normal_SelectionChanged;
            sldNormalRed.ValueChanged -= Normal_ColorChanged;
            sldNormalGreen.ValueChanged -= Normal_ColorChanged;
            sldNormalBlue.ValueChanged -= Normal_ColorChanged;

            // Grid Column Header events
            cbxGridColumnHeaderFont.SelectionChanged -= GridColumnHeader_SelectionChanged;
            cbxGridColumnHeaderSize.SelectionChanged -= GridColumnHeader_SelectionChanged;
            sldGridColumnHeaderRed.ValueChanged -= GridColumnHeader_ColorChanged;
            sldGridColumnHeaderGreen.ValueChanged -= GridColumnHeader_ColorChanged;
            sldGridColumnHeaderBlue.ValueChanged -= GridColumnHeader_ColorChanged;

            // Grid Data events
            cbxGridDataFont.SelectionChanged -= GridData_SelectionChanged;
            cbxGridDataSize.SelectionChanged -= GridData_SelectionChanged;
            sldGridDataRed.ValueChanged -= GridData_ColorChanged;
            sldGridDataGreen.ValueChanged -= GridData_ColorChanged;
            sldGridDataBlue.ValueChanged -= GridData_ColorChanged;
        }

        /// <summary>
        /// Typed with EventArgs, which C# accepts for TextChanged through delegate contravariance;
        /// it stores the raw text, and the default title mapping is applied only when saveSettings
        /// runs.
        /// </summary>
        private void TxtTitleText_TextChanged(object sender, EventArgs e)
        {
            // Current is only guaranteed after loadSettings; this check skips the write if it is
            // null.
            if (ReportLayoutOptions.Current != null)
            {
                ReportLayoutOptions.Current.TitleBoxText = txtTitleText.Text;
            }
        }

        /// <summary>
        /// The settings are written first, then the preview is redrawn from the same controls, so
        /// Current and the preview always show the same values.
        /// </summary>
        private void Title_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // This also stores the title text, so a font change picks up text edits as well.
            UpdateLiveTitleSettings();
            updatePreview(txtBlkTitlePreview, borderTitleColorPreview, cbxTitleFont, cbxTitleSize,
                         sldTitleRed, sldTitleGreen, sldTitleBlue, txtBlkTitleRed, txtBlkTitleGreen, txtBlkTitleBlue);
        }
        /// <summary>
        /// Slider changes for the title follow the same write-then-redraw sequence.
        /// </summary>
        private void Title_ColorChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            UpdateLiveTitleSettings();
            updatePreview(txtBlkTitlePreview, borderTitleColorPreview, cbxTitleFont, cbxTitleSize,
                         sldTitleRed, sldTitleGreen, sldTitleBlue, txtBlkTitleRed, txtBlkTitleGreen, txtBlkTitleBlue);
        }
        /// <summary>
        /// Header 1 selection changes write into Current.Header1 and then redraw the header 1
        /// preview.
        /// </summary>
        private void Header1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateLiveHeader1Settings();
            updatePreview(txtBlkHeader1Preview, borderHeader1ColorPreview, cbxHeader1Font, cbxHeader1Size,
                         sldHeader1Red, sldHeader1Green, sldHeader1Blue, txtBlkHeader1Red, txtBlkHeader1Green, txtBlkHeader1Blue);
        }
        /// <summary>
        /// Header 1 slider changes take the same path.
        /// </summary>
        private void Header1_ColorChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            UpdateLiveHeader1Settings();
            updatePreview(txtBlkHeader1Preview, borderHeader1ColorPreview, cbxHeader1Font, cbxHeader1Size,
                         sldHeader1Red, sldHeader1Green, sldHeader1Blue, txtBlkHeader1Red, txtBlkHeader1Green, txtBlkHeader1Blue);
        }
        /// <summary>
        /// Header 2 selection changes write into Current.Header2, then redraw.
        /// </summary>
        private void Header2_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateLiveHeader2Settings();
            updatePreview(txtBlkHeader2Preview, borderHeader2ColorPreview, cbxHeader2Font, cbxHeader2Size,
                         sldHeader2Red, sldHeader2Green, sldHeader2Blue, txtBlkHeader2Red, txtBlkHeader2Green, txtBlkHeader2Blue);
        }
        /// <summary>
        /// Header 2 slider changes take the same path.
        /// </summary>
        private void Header2_ColorChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            UpdateLiveHeader2Settings();
            updatePreview(txtBlkHeader2Preview, borderHeader2ColorPreview, cbxHeader2Font, cbxHeader2Size,
                         sldHeader2Red, sldHeader2Green, sldHeader2Blue, txtBlkHeader2Red, txtBlkHeader2Green, txtBlkHeader2Blue);
        }
        /// <summary>
        /// Normal selection changes update Current.Normal and the normal preview.
        /// </summary>
        private void Normal_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateLiveNormalSettings();
            updatePreview(txtBlkNormalPreview, borderNormalColorPreview, cbxNormalFont, cbxNormalSize,
                         sldNormalRed, sldNormalGreen, sldNormalBlue, txtBlkNormalRed, txtBlkNormalGreen, txtBlkNormalBlue);
        }
        /// <summary>
        /// Normal slider changes take the same path.
        /// </summary>
        private void Normal_ColorChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            UpdateLiveNormalSettings();
            updatePreview(txtBlkNormalPreview, borderNormalColorPreview, cbxNormalFont, cbxNormalSize,
                         sldNormalRed, sldNormalGreen, sldNormalBlue, txtBlkNormalRed, txtBlkNormalGreen, txtBlkNormalBlue);
        }
        /// <summary>
        /// Grid column header selection changes update Current.GridColumnHeader.
        /// </summary>
        private void GridColumnHeader_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateLiveGridColumnHeaderSettings();
            updatePreview(txtBlkGridColumnHeaderPreview, borderGridColumnHeaderColorPreview, cbxGridColumnHeaderFont, cbxGridColumnHeaderSize,
                         sldGridColumnHeaderRed, sldGridColumnHeaderGreen, sldGridColumnHeaderBlue, txtBlkGridColumnHeaderRed, txtBlkGridColumnHeaderGreen, txtBlkGridColumnHeaderBlue);
        }
        /// <summary>
        /// Grid column header slider changes take the same path.
        /// </summary>
        private void GridColumnHeader_ColorChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            UpdateLiveGridColumnHeaderSettings();
            updatePreview(txtBlkGridColumnHeaderPreview, borderGridColumnHeaderColorPreview, cbxGridColumnHeaderFont, cbxGridColumnHeaderSize,
                         sldGridColumnHeaderRed, sldGridColumnHeaderGreen, sldGridColumnHeaderBlue, txtBlkGridColumnHeaderRed, txtBlkGridColumnHeaderGreen, txtBlkGridColumnHeaderBlue);
        }
        /// <summary>
        /// Grid data selection changes update Current.GridData.
        /// </summary>
        private void GridData_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateLiveGridDataSettings();
            updatePreview(txtBlkGridDataPreview, borderGridDataColorPreview, cbxGridDataFont, cbxGridDataSize,
                         sldGridDataRed, sldGridDataGreen, sldGridDataBlue, txtBlkGridDataRed, txtBlkGridDataGreen, txtBlkGridDataBlue);
        }
        /// <summary>
        /// Grid data slider changes take the same path.
        /// </summary>
        private void GridData_ColorChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            UpdateLiveGridDataSettings();
            updatePreview(txtBlkGridDataPreview, borderGridDataColorPreview, cbxGridDataFont, cbxGridDataSize,
                         sldGridDataRed, sldGridDataGreen, sldGridDataBlue, txtBlkGridDataRed, txtBlkGridDataGreen, txtBlkGridDataBlue);
        }
        /// <summary>
        /// Renders one group's preview from its controls alone, without reading
        /// ReportLayoutOptions, so it is used both after binding and in every change handler. It
        /// paints the color swatch, shows the three channel numbers, and applies the font, size,
        /// line height and color to the sample text.
        /// </summary>
        private void updatePreview(TextBlock previewText, Border colorPreview, ComboBox fontCombo, ComboBox sizeCombo,
                                  Slider redSlider, Slider greenSlider, Slider blueSlider,
                                  TextBlock redText, TextBlock greenText, TextBlock blueText)
        {
            // Returns without drawing when either combo has no selection, which happens when no
            // fallback font was installed; the swatch and channel numbers then also stay as they
            // were.
            if (previewText == null || colorPreview == null || fontCombo.SelectedItem == null || sizeCombo.SelectedItem == null)
                return;

            // Get RGB values
            byte r = (byte)redSlider.Value;
            // Truncated the same way as the stored channels, so the preview matches what is saved.
            byte g = (byte)greenSlider.Value;
            byte b = (byte)blueSlider.Value;
            
            // FromRgb gives a fully opaque color; for example, sliders at 255, 0 and 0 give pure
            // red.
            System.Windows.Media.Color selectedColor = System.Windows.Media.Color.FromRgb(r, g, b);
            // A new brush is created on every call rather than changing the existing one.
            colorPreview.Background = new System.Windows.Media.SolidColorBrush(selectedColor);
            
            // Update RGB value text blocks
            redText.Text = r.ToString();
            // The numbers shown are the truncated byte values, not the raw slider doubles.
            greenText.Text = g.ToString();
            blueText.Text = b.ToString();

            // Update preview text with selected font and size
            int size = (int)sizeCombo.SelectedItem;
            // The combo items come from SystemFontFamilies, so this cast matches the items set in
            // bindControls.
            previewText.FontFamily = (System.Windows.Media.FontFamily)fontCombo.SelectedItem;
            // The line height set below is derived from this size: 12 gives max(14, 8) = 14, and
            // the smallest list size, 4, gives max(6, 8) = 8.
            previewText.FontSize = size;
            // Use FontSize-based spacing instead of hard-coded LineHeight
            previewText.LineStackingStrategy = System.Windows.LineStackingStrategy.BlockLineHeight;
            // Set a reasonable line height based on font size (add 2px for spacing)
            previewText.LineHeight = Math.Max(size + 2, 8);

            // The sample text uses the same color as the swatch, so both always agree.
            previewText.Foreground = new System.Windows.Media.SolidColorBrush(selectedColor);
        }


        /// <summary>
        /// Updates Title settings in memory for live preview
        /// </summary>
        private void UpdateLiveTitleSettings()
        {
            // Returns early when no options object is loaded, so a change before loadSettings has
            // no effect.
            if (ReportLayoutOptions.Current == null) return;

            // Stores the raw text; the default title mapping is done only in
            // updateSettingsFromControls.
            ReportLayoutOptions.Current.TitleBoxText = txtTitleText.Text;

            if (cbxTitleFont.SelectedItem != null)
            {
                // Only the family name is kept, matching what bindControls looks up on the next
                // load.
                ReportLayoutOptions.Current.Title.FontFamily = ((FontFamily)cbxTitleFont.SelectedItem).Source;
            }

            if (cbxTitleSize.SelectedItem != null)
            {
                // Unboxed from the List<int> items bound to the combo.
                ReportLayoutOptions.Current.Title.FontSize = (int)cbxTitleSize.SelectedItem;
            }

            // Truncated to byte as in updateSettingsFromControls.
            ReportLayoutOptions.Current.Title.R = (byte)sldTitleRed.Value;
            ReportLayoutOptions.Current.Title.G = (byte)sldTitleGreen.Value;
            ReportLayoutOptions.Current.Title.B = (byte)sldTitleBlue.Value;
        }

        /// <summary>
        /// Updates Header1 settings in memory for live preview
        /// </summary>
        private void UpdateLiveHeader1Settings()
        {
            // Same null guard as the title updater.
            if (ReportLayoutOptions.Current == null) return;

            // A null selection leaves the stored header 1 family unchanged.
            if (cbxHeader1Font.SelectedItem != null)
            {
                ReportLayoutOptions.Current.Header1.FontFamily = ((FontFamily)cbxHeader1Font.SelectedItem).Source;
            }

            if (cbxHeader1Size.SelectedItem != null)
            {
                ReportLayoutOptions.Current.Header1.FontSize = (int)cbxHeader1Size.SelectedItem;
            }

            // Header 1 channels are written on every call, whatever changed.
            ReportLayoutOptions.Current.Header1.R = (byte)sldHeader1Red.Value;
            ReportLayoutOptions.Current.Header1.G = (byte)sldHeader1Green.Value;
            ReportLayoutOptions.Current.Header1.B = (byte)sldHeader1Blue.Value;
        }

        /// <summary>
        /// Updates Header2 settings in memory for live preview
        /// </summary>
        private void UpdateLiveHeader2Settings()
        {
            // Same guard for header 2.
            if (ReportLayoutOptions.Current == null) return;

            // Skipped when no header 2 font is selected.
            if (cbxHeader2Font.SelectedItem != null)
            {
                ReportLayoutOptions.Current.Header2.FontFamily = ((FontFamily)cbxHeader2Font.SelectedItem).Source;
            }

            if (cbxHeader2Size.SelectedItem != null)
            {
                ReportLayoutOptions.Current.Header2.FontSize = (int)cbxHeader2Size.SelectedItem;
            }

            // Header 2 channels are truncated and written every time.
            ReportLayoutOptions.Current.Header2.R = (byte)sldHeader2Red.Value;
            ReportLayoutOptions.Current.Header2.G = (byte)sldHeader2Green.Value;
            ReportLayoutOptions.Current.Header2.B = (byte)sldHeader2Blue.Value;
        }

        /// <summary>
        /// Updates Normal settings in memory for live preview
        /// </summary>
        private void UpdateLiveNormalSettings()
        {
            // Same guard for normal text.
            if (ReportLayoutOptions.Current == null) return;

            if (cbxNormalFont.SelectedItem != null)
            {
                ReportLayoutOptions.Current.Normal.FontFamily = ((FontFamily)cbxNormalFont.SelectedItem).Source;
            }

            // The normal size comes from availableNormalFontSizes but is read the same way.
            if (cbxNormalSize.SelectedItem != null)
            {
                ReportLayoutOptions.Current.Normal.FontSize = (int)cbxNormalSize.SelectedItem;
            }

            // Normal channels are written every call.
            ReportLayoutOptions.Current.Normal.R = (byte)sldNormalRed.Value;
            ReportLayoutOptions.Current.Normal.G = (byte)sldNormalGreen.Value;
            ReportLayoutOptions.Current.Normal.B = (byte)sldNormalBlue.Value;
        }

        /// <summary>
        /// Updates GridColumnHeader settings in memory for live preview
        /// </summary>
        private void UpdateLiveGridColumnHeaderSettings()
        {
            // Same guard for grid column headers.
            if (ReportLayoutOptions.Current == null) return;

            // Skipped when no grid column header font is selected.
            if (cbxGridColumnHeaderFont.SelectedItem != null)
            {
                ReportLayoutOptions.Current.GridColumnHeader.FontFamily = ((FontFamily)cbxGridColumnHeaderFont.SelectedItem).Source;
            }

            if (cbxGridColumnHeaderSize.SelectedItem != null)
            {
                ReportLayoutOptions.Current.GridColumnHeader.FontSize = (int)cbxGridColumnHeaderSize.SelectedItem;
            }

            // Grid column header channels are written every call.
            ReportLayoutOptions.Current.GridColumnHeader.R = (byte)sldGridColumnHeaderRed.Value;
            ReportLayoutOptions.Current.GridColumnHeader.G = (byte)sldGridColumnHeaderGreen.Value;
            ReportLayoutOptions.Current.GridColumnHeader.B = (byte)sldGridColumnHeaderBlue.Value;
        }

        /// <summary>
        /// Updates GridData settings in memory for live preview
        /// </summary>
        private void UpdateLiveGridDataSettings()
        {
            // Same guard for grid data.
            if (ReportLayoutOptions.Current == null) return;

            // Skipped when no grid data font is selected.
            if (cbxGridDataFont.SelectedItem != null)
            {
                ReportLayoutOptions.Current.GridData.FontFamily = ((FontFamily)cbxGridDataFont.SelectedItem).Source;
            }

            if (cbxGridDataSize.SelectedItem != null)
            {
                ReportLayoutOptions.Current.GridData.FontSize = (int)cbxGridDataSize.SelectedItem;
            }

            // Grid data channels are written every call, matching the other updaters.
            ReportLayoutOptions.Current.GridData.R = (byte)sldGridDataRed.Value;
            ReportLayoutOptions.Current.GridData.G = (byte)sldGridDataGreen.Value;
            ReportLayoutOptions.Current.GridData.B = (byte)sldGridDataBlue.Value;
        }
    }
}
