/*
 * Shows a picking window that lists every PNG in the annotation library folder as a named image
 * row. Clicking a row stores the row's name and closes the window, then hands that name to the
 * symbol manager's changeAnnotation. The add button lets the user choose one or more RFA files and
 * passes them, with this window, to RevitUT.symbolManagerCreatePng. The items class builds each
 * row and loads its image fully into memory. ImageConverter turns a path string into a frozen
 * bitmap for bindings, falling back to the library folder by file name.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

using System.Windows.Forms;

using System.IO;
using System.Globalization;

using Autodesk.Revit.DB;


using RevitNameSpaceUT;
using utilsNameSpace;
using Res = ZenbeRel.res;

namespace xUtiltiesLibrary.Forms
{
    /// <summary>
    /// Interaction logic for xPickSymbol.xaml
    /// </summary>
    public partial class xPickSymbol : Window
    {
        public Dictionary<string, FamilyInstance> Sprinklers { get; }
        /// <summary>
        /// Set only when a row is selected at mouse-up, just before the window closes; it stays
        /// null if the window closes with no row selected.
        /// </summary>
        public string sPickedAnnotation {get; private set; }

        private readonly xSymbolManager xSymManager;

        /// <summary>
        /// False from construction and true once the Closed event fires, so code holding this
        /// window can tell whether it has been closed.
        /// </summary>
        public bool isClosed { get; internal set; }

        public xPickSymbol(xSymbolManager xSymManager)
        {
            this.xSymManager = xSymManager;

            InitializeComponent();
            Icon = Res.imageSourceIcon("zenvizo1");

            dg.MouseUp += Dg_MouseUp;
            btnAddSymbol.Click += BtnAddSymbol_Click;

            Closed += XPickSymbol_Closed;
            isClosed = false;

            // Runs after InitializeComponent because load fills the grid, which must already
            // exist.
            load();
        }

        private void XPickSymbol_Closed(object sender, EventArgs e)
        {
            isClosed = true;
        }

        public void load()
        {
            List<items> list = new List<items>();

            // Searches only the top level of the folder and returns full paths; the row name drops
            // folder and extension, so "...\Head.png" becomes "Head".
            System.String[] fileEntries = System.IO.Directory.GetFiles(config.annotationLibraryFolder, "*.png");
            foreach (System.String fileName in fileEntries)
            {
                items item = new items(
                    System.IO.Path.GetFileNameWithoutExtension(fileName),
                    fileName);
                list.Add(item);
            }

            // Each call assigns a fresh list, so calling load again replaces the rows rather than
            // adding to them.
            dg.ItemsSource = list;
        }

        private void BtnAddSymbol_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog openFileDialog = new OpenFileDialog())
            {
                openFileDialog.InitialDirectory = config.annotationWorkFolder;
                openFileDialog.Filter = ZenbeRel.res.Str("RFA files (*.rfa)|*.rfa");
                openFileDialog.FilterIndex = 1;
                openFileDialog.RestoreDirectory = true;
                openFileDialog.Multiselect = true;

                if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // Multiselect is on, so FileNames may hold several paths, and all of them go
                    // through in a single call.
                    RevitUT.symbolManagerCreatePng(this, openFileDialog.FileNames);
                }
            }
        }

        private void Dg_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // SelectedItem is null when no row is selected, and that case only closes the window.
            items item = (items)dg.SelectedItem;
            try
            {
                if (item != null)
                {
                    sPickedAnnotation = item.Name;
                    // Close runs before changeAnnotation, so the window is already closed, with
                    // isClosed true, while the manager acts on the chosen name.
                    Close(); xSymManager.changeAnnotation(sPickedAnnotation);
                }
                else
                {
                    Close();
                }
            }
            catch (Exception ex)
            {
                // Any failure, including one from changeAnnotation, is logged by message and the
                // window is closed, so the picker never stays open after an error.
                BelsaVia.log.warn(BelsaVia.log.eApp.ASVV, "xPickSymbol.Dg_MouseUp " + ex.Message);
                Close();
            }
        }
    }
}

namespace xUtiltiesLibrary.Forms
{
    /// <summary>
    /// Row model for the grid: ImageFilePath holds the decoded image itself, or null when the file
    /// is missing.
    /// </summary>
    public class items
    {
        public items(string name, string filePath)
        {
            Name = name;
            ImageFilePath = loadBitmap(filePath);
        }

        private static BitmapImage loadBitmap(string filePath)
        {
            if (string.IsNullOrEmpty(filePath) || !System.IO.File.Exists(filePath))
                return null;

            // The whole file is read into memory, and OnLoad decodes during EndInit, so disposing
            // the stream at the end of the using leaves a usable image and no open file handle.
            // Freeze makes it read-only and usable from any thread.
            using (var stream = new MemoryStream(System.IO.File.ReadAllBytes(filePath)))
            {
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                image.Freeze();
                return image;
            }
        }

        public string Name { get; set; }
        public BitmapImage ImageFilePath { get; set; }
    }

    /// <summary>
    /// One-way binding converter from a path string to a bitmap. Null or empty input, or input that
    /// is not a string, gives null.
    /// </summary>
    public class ImageConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string path = value as string;
            if (string.IsNullOrEmpty(path))
                return null;

            // When the given path does not exist, only its file name is kept and looked up in the
            // library folder. For example, "old\dir\Head.png" is tried as
            // annotationLibraryFolder\Head.png.
            if (!System.IO.File.Exists(path))
            {
                string fileName = System.IO.Path.GetFileName(path);
                string fullPath = System.IO.Path.Combine(config.annotationLibraryFolder, fileName);

                if (!System.IO.File.Exists(fullPath))
                    return null;

                path = fullPath;
            }

            try
            {
                using (var stream = new MemoryStream(System.IO.File.ReadAllBytes(path)))
                {
                    var image = new BitmapImage();
                    image.BeginInit();
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.StreamSource = stream;
                    image.EndInit();
                    image.Freeze();
                    return image;
                }
            }
            catch
            {
                return null;
            }
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Only conversion from path to image is supported.
            throw new System.NotImplementedException("Two way conversion is not supported.");
        }
    }
}
