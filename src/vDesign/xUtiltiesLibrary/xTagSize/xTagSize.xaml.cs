/*
 * Lists the tag family types of the open Revit document in a WPF window, offers base text sizes,
 * and passes the chosen tag type on to a size-changing routine. The constructor that takes Revit
 * info sets up the Revit context, fills a proxy options object with the tag types and makes it the
 * data context for the XAML bindings. Loading the window sets the icon and builds the size choices
 * with metric or imperial labels. While the window is loaded, the label text follows localization
 * events. Clicking create hides the window and passes the "family - type" name of the tag family
 * held in the static options.
 */
using System;
using System.Windows;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;


using xUtiltiesLibrary;
using ZenbeRel;
using BelsaVia;
using FenmeRia;

namespace xUtiltiesLibrary.xTagSize
{
    /// <summary>
    /// Interaction logic for xTagSize.xaml
    /// </summary>
    public partial class xTagSize : Window
    {
        /// <summary>
        /// Only the text-size label is rewritten, chosen by the current unit setting; the language
        /// argument is not read, so callers pass an empty string.
        /// </summary>
        void RefreshTranslations(String language) { // on translationChange
            Dispatcher.Invoke(new Action(() => // dispatcher must be used in an event
            {
                lblTextSize.Text = ZenbeRel.res.Str(utilsNameSpace.convertMetricImperial.isMetric ? "Tag Base Text Size (mm)" : "Tag Base Text Size (in)");


            }));
        }



        /// <summary>
        /// Shared with the XAML through DataContext; holds the tag list, the selected tag and the
        /// size choices.
        /// </summary>
        private readonly ZaldeTia.UtilitiesLibrary.xTagSize.ProxyTagSizeOptions proxyTagSize = new ZaldeTia.UtilitiesLibrary.xTagSize.ProxyTagSizeOptions();

        public xTagSize()
        {
            InitializeComponent();



            Loaded += (sender, args) =>
            {
                // Removing before adding leaves a single subscription even if Loaded fires more
                // than once.
                ZenbeRel.res.localizationEvent -= RefreshTranslations;
                ZenbeRel.res.localizationEvent += RefreshTranslations;
                RefreshTranslations("");
            };

            // Unsubscribing here stops the static event from holding this window and updating it
            // after unload.
            Unloaded += (sender, args) =>
            {
                ZenbeRel.res.localizationEvent -= RefreshTranslations;
            };



        }

        public xTagSize(RevitCmdNameSpace.RevitInfo rt)
        {
            InitializeComponent();
        
            Loaded += (sender, args) =>
            {
                ZenbeRel.res.localizationEvent -= RefreshTranslations;
                ZenbeRel.res.localizationEvent += RefreshTranslations;
                RefreshTranslations("");
            };

            Unloaded += (sender, args) =>
            {
                ZenbeRel.res.localizationEvent -= RefreshTranslations;
            };

            // Must run before loadTags, which reads the document from RevitUT.revitInfo.
            RevitNameSpaceUT.RevitUT.init(this, rt);

            loadTags();


            DataContext = proxyTagSize;

            FrameUtils.setVideoFrame(frameHelpVideo, utilsNameSpace.config.title, 1900);
        }

        private void loadTags()
        {
            // Keeps FamilySymbol element types whose category matches one of four fixed category
            // ids; symbols without a category are dropped before their Id is read.
            var fC = new Autodesk.Revit.DB.FilteredElementCollector(RevitNameSpaceUT.RevitUT.revitInfo.doc);
            var tags = fC
                      .OfClass(typeof(Autodesk.Revit.DB.FamilySymbol))
                      .WhereElementIsElementType()
                      .Where(x => x.Category != null && (x.Category.Id.getElementId() == -2008047L || x.Category.Id.getElementId() == -2008100L || x.Category.Id.getElementId() == -2008056L || x.Category.Id.getElementId() == -2008060L))
                      .Cast<Autodesk.Revit.DB.FamilySymbol>();

            proxyTagSize.Tags = new ObservableCollection<Autodesk.Revit.DB.FamilySymbol>(tags);
            // Keeps the previous selection when a tag with the same Id is still present; otherwise
            // picks the first tag, or null when the list is empty.
            if (proxyTagSize.SelectedTag != null && proxyTagSize.Tags.Any(x => x.Id == proxyTagSize.SelectedTag.Id))
                proxyTagSize.SelectedTag = proxyTagSize.Tags.First(x => x.Id == proxyTagSize.SelectedTag.Id);
            else
                proxyTagSize.SelectedTag = proxyTagSize.Tags.FirstOrDefault();
        }

        public void localize()
        {
            // Both tables use the same keys and differ only in labels: key .0625 shows as "1/16\""
            // or "1.6 mm", the inch value times 25.4 rounded to one decimal (1.5875 → 1.6).
            if (utilsNameSpace.convertMetricImperial.isMetric)
            {
                lblTextSize.Text = ZenbeRel.res.Str("Tag Base Text Size (mm)");
                proxyTagSize.Sizes = new System.Collections.Generic.Dictionary<double, string> { { .015625, "0.4 mm" }, { .03125, "0.8 mm" }, { .046875, "1.2 mm" }, { .0625, "1.6 mm" }, { .078125, "2.0 mm" }, { .09375, "2.4 mm" }, { .109375, "2.8 mm" }, { .125, "3.2 mm" }, { .15625, "4.0 mm" }, { .1875, "4.8 mm" } };
            }
            else // imperial
            {
                lblTextSize.Text = ZenbeRel.res.Str("Tag Base Text Size (in)");
                proxyTagSize.Sizes = new System.Collections.Generic.Dictionary<double, string> { { .015625, "1/64\"" }, { .03125, "1/32\"" }, { .046875, "3/64\"" }, { .0625, "1/16\"" }, { .078125, "5/64\"" }, { .09375, "3/32\"" }, { .109375, "7/64\"" }, { .125, "1/8\"" }, { .15625, "5/32\"" }, { .1875, "3/16\"" } };
            }
        }

        /// <summary>
        /// Size choices are rebuilt on each load from the unit setting at that moment.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Icon = res.imageSourceIcon("viking1");
            localize();
        }

        private void BtnCreate_Click(object sender, System.EventArgs e)
        {
            // A model without tag types leaves nothing selected, and there is nothing to resize.
            if (ZaldeTia.UtilitiesLibrary.xTagSize.TagSizeOptions.TagFamily == null) return;
            // Hiding rather than closing keeps the window and its state alive while changeTagSize
            // runs.
            Hide();
            Topmost = false;

            // Builds "Family - Type": for example, family "Door Tag" with type "Standard" gives
            // "Door Tag - Standard".
            RevitNameSpaceUT.RevitUT.changeTagSize(ZaldeTia.UtilitiesLibrary.xTagSize.TagSizeOptions.TagFamily.FamilyName + " - " + ZaldeTia.UtilitiesLibrary.xTagSize.TagSizeOptions.TagFamily.Name);
        }
    }
}
