/*
 * Shows a grid of annotation symbol previews built from the PNG files in the configured annotation
 * library folder, and reports the one the user clicks. The constructor wires the grid and button
 * handlers, then calls load, which wraps each PNG in an items object whose bitmap is decoded up
 * front. Clicking a row stores its name in sPickedAnnotation, closes the window and passes the
 * name to the xSymbolManager given at construction. The add button lets the user pick RFA files
 * and hands them, with this window, to RevitUT.symbolManagerCreatePng. ImageConverter turns a path
 * string into a frozen bitmap and falls back to the library folder when the path is missing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using FamilyInstance = Autodesk.Revit.DB.FamilyInstance;

namespace xUtiltiesLibrary.Forms
{
    /// <summary>
    /// Interaction logic for xPickSymbol.xaml
    /// </summary>
    public partial class xPickSymbol : Window
    {
        public string? sPickedAnnotation { get; private set; }
        /// <summary>
        /// Set to false in the constructor and to true by the Closed handler, so code holding the
        /// window can test whether it has been closed.
        /// </summary>
        public bool isClosed { get; internal set; }
        public Dictionary<string, FamilyInstance> Sprinklers { get;}   // name and object
        private readonly xSymbolManager xSymManager;
        public xPickSymbol(xSymbolManager xSymManager)
        {
            this.xSymManager = xSymManager;
            InitializeComponent();

            Icon = ZenbeRel.res.imageSourceIcon("viking1");
            dg.MouseUp += Dg_MouseUp;

            btnAddSymbol.Click += BtnAddSymbol_Click;
            Closed += XPickSymbol_Closed;
            isClosed = false;
            // load runs after InitializeComponent because it assigns dg.ItemsSource, and dg exists
            // only once the XAML has been loaded.
            load();
        }
        private void XPickSymbol_Closed(object sender, EventArgs e)
        {
            isClosed = true;
        }
        public void load()
        {
            List<items> item = new List<items>();
            // Only files directly in the folder with a .png extension are listed;
            // Directory.GetFiles throws if the folder does not exist, and an empty folder leaves
            // the grid with no rows.
            string[] files = Directory.GetFiles(utilsNameSpace.config.annotationLibraryFolder, "*.png");
            foreach (var file in files)
            {
                // The row name is the file name without its extension, so valve.png becomes
                // "valve"; that name is what a click later reports.
                items items = new items(Path.GetFileNameWithoutExtension(file), file);
                item.Add(items);
            }
            dg.ItemsSource = item;
        }
        private void BtnAddSymbol_Click(object sender, EventArgs e)
        {
            using (System.Windows.Forms.OpenFileDialog openFileDialog1 = new System.Windows.Forms.OpenFileDialog())
            {
                openFileDialog1.InitialDirectory = utilsNameSpace.config.annotationWorkFolder;
                openFileDialog1.Filter = ZenbeRel.res.Str("RFA files (*.rfa)|*.rfa");
                openFileDialog1.FilterIndex = 1;
                openFileDialog1.RestoreDirectory = true;
                openFileDialog1.Multiselect = true;

                if (openFileDialog1.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    RevitNameSpaceUT.RevitUT.symbolManagerCreatePng(this, openFileDialog1.FileNames);
                    
                }
            }
        }
        private void Dg_MouseUp(object sender, MouseButtonEventArgs e)
        {
            items item = (items)dg.SelectedItem;
            try
            {
                if (item != null)
                {
                    // The name is stored before Close, so sPickedAnnotation is already set when
                    // Closed fires and isClosed turns true.
                    sPickedAnnotation = item.Name;
                    Close();
                    xSymManager.changeAnnotation(sPickedAnnotation);
                }
                else
                {
                    Close();
                }
            }
            catch (Exception ex)
            {
                // A failure anywhere in the block, including inside changeAnnotation, is logged as
                // a warning and the window is still closed.
                BelsaVia.log.warn(BelsaVia.log.eApp.PmRevit, "xPickSymbol.Dg_MouseUp " + ex.Message);
                Close();
            }
        }
    }
    //=====   support
    public class items
    {
        public items(string name, string filePath)
        {
            Name = name;
            ImageFilePath = loadBitmap(filePath);
        }
        /// <summary>
        /// Returns null for an empty or missing path. The file is read fully into memory, and
        /// OnLoad caching makes EndInit decode at once, so the stream can be disposed and the file
        /// is not kept open; Freeze makes the bitmap immutable and usable from other threads.
        /// </summary>
        private static BitmapImage loadBitmap(string filePath)
        {
            if (string.IsNullOrEmpty(filePath) || !System.IO.File.Exists(filePath))
                return null;

            using (var stream = new MemoryStream(System.IO.File.ReadAllBytes(filePath)))
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = stream;
                bitmap.EndInit();
                bitmap.Freeze();
                return bitmap;
            }
        }
        public string Name { get; set; }
        public BitmapImage ImageFilePath { get; set; }
    }
    public class ImageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string filePath = value as string;

            if (string.IsNullOrEmpty(filePath))
                return null;

            // Try the exact path first.
            // If it doesn't exist, try the library folder instead.
            if (!File.Exists(filePath))
            {
                // Only the file name survives the fallback, so C:\old\pump.png is retried as
                // pump.png inside annotationLibraryFolder.
                string fileName = Path.GetFileName(filePath);
                string libraryPath = Path.Combine(utilsNameSpace.config.annotationLibraryFolder, fileName);

                if (!File.Exists(libraryPath))
                    return null;

                filePath = libraryPath;
            }

            try
            {
                using (var stream = new MemoryStream(File.ReadAllBytes(filePath)))
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.StreamSource = stream;
                    bitmap.EndInit();
                    bitmap.Freeze();
                    return bitmap;
                }
            }
            catch
            {
                // A file that exists but cannot be read or decoded yields null, so the binding
                // shows no image instead of raising an error.
                return null;
            }
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The converter is one-way; a binding that writes back to its source will throw.
            throw new NotImplementedException("Two way conversion is not supported.");
        }
    }
}
