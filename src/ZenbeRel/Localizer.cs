/*
 * Provides localized strings, resource images and cursors, and a nesting wait cursor, all read
 * through one lazily created ResourceManager over the embedded resource set. Each resource lookup
 * first makes sure init has run. init builds the manager and takes the starting culture from the
 * language value stored under a local-machine registry key, defaulting to "en". setCulture later
 * replaces that culture, can write it back to the registry, and raises localizationEvent so
 * listeners can refresh. Raw resources flow through rawObj and LoadObject, which turn recognized
 * byte arrays into Icon or Bitmap objects, and the image methods convert those into WPF
 * ImageSource values, trimmed, resized or DPI-normalized as needed. Most lookups swallow failures
 * and return the key or null instead of throwing.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace ZenbeRel
{
    /// <summary>
    /// Static holder for the current lookup culture, the shared ResourceManager and the wait-cursor
    /// nesting count; nothing here needs an explicit setup call because each lookup initializes on
    /// demand.
    /// </summary>
    public static class res
    {
        /// <summary>
        /// Receives the new culture name, exactly as passed to setCulture.
        /// </summary>
        public delegate void localizationEventDelegate(string Name);

        /// <summary>
        /// Raised by setCulture only when its bEvent argument is true, after the culture has
        /// already been switched, so handlers that call Str see the new language.
        /// </summary>
        public static event localizationEventDelegate localizationEvent;

        /// <summary>
        /// Null until init runs; every lookup tests it to decide whether initialization is still
        /// needed.
        /// </summary>
        private static ResourceManager manager_;

        /// <summary>
        /// Culture passed explicitly to string lookups in Str and StrSimple, so it applies
        /// independently of the thread's UI culture.
        /// </summary>
        private static CultureInfo culture_;

        /// <summary>
        /// Nesting depth of waitCursor calls; the override cursor is cleared only when normalCursor
        /// brings it down to zero or below.
        /// </summary>
        private static int waitCursorCount;

        /// <summary>
        /// Cached after the first waitCursor call, including the fallback value, so loading the
        /// custom cursor is attempted only once.
        /// </summary>
        private static System.Windows.Input.Cursor waterDropCursor;

        /// <summary>
        /// Replaces the control's item display with a wrapping TextBlock bound through
        /// TranslateValueExtension.CreateBinding on displayPath.
        /// </summary>
        public static void LocalizeItems(ItemsControl control, string displayPath)
        {
            FrameworkElementFactory frameworkElementFactory = new FrameworkElementFactory(typeof(TextBlock));
            frameworkElementFactory.SetBinding(TextBlock.TextProperty, TranslateValueExtension.CreateBinding(displayPath));
            frameworkElementFactory.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
            // WPF refuses to have both DisplayMemberPath and ItemTemplate set, so the path is
            // cleared before the template is assigned.
            control.DisplayMemberPath = string.Empty;
            control.ItemTemplate = new DataTemplate
            {
                VisualTree = frameworkElementFactory
            };
        }

        /// <summary>
        /// Resource lookups ignore case, so "saveas" and "SaveAs" find the same entry. The first
        /// culture comes from the persisted Language value, which is "en" when nothing is stored or
        /// the registry read fails.
        /// </summary>
        private static void init()
        {
            manager_ = new ResourceManager("ZenbeRel.Resource", typeof(Resource).Assembly);
            manager_.IgnoreCase = true;
            culture_ = new CultureInfo(Language);
        }

        /// <summary>
        /// The single flag controls both raising the event and persisting the choice, so a quiet
        /// switch is also never saved.
        /// </summary>
        public static void setCulture(string c, bool bEvent = true)
        {
            setCulture(c, bEvent, bEvent);
        }

        /// <summary>
        /// An invalid culture name makes the CultureInfo constructor throw before any state
        /// changes. init runs first so a later lookup does not overwrite the culture just set.
        /// </summary>
        public static void setCulture(string c, bool bEvent, bool persist)
        {
            if (manager_ == null)
            {
                init();
            }
            culture_ = new CultureInfo(c);
            resetStringResource();
            if (bEvent)
            {
                // Persisting is nested inside the event branch, so calling with bEvent false and
                // persist true still does not write the registry.
                if (persist)
                {
                    Language = c;
                }
                localizationEvent?.Invoke(c);
            }
        }

        public static string getCulture()
        {
            if (manager_ == null)
            {
                init();
            }
            return culture_.Name;
        }

        public static bool isEnglish()
        {
            if (manager_ == null)
            {
                init();
            }
            // Compares the whole culture name, so a regional culture such as "en-US" returns
            // false.
            return culture_.ToString() == "en";
        }

        /// <summary>
        /// Looks a display string up under up to three key forms and falls back to the key itself
        /// when nothing is found, the found value is empty, or anything throws. A null key, for
        /// example, is caught and returned unchanged.
        /// </summary>
        public static string Str(string key)
        {
            try
            {
                if (manager_ == null)
                {
                    init();
                }
                // Line breaks are unified and spaces and hyphens are dropped. For example, "Save
                // As..." becomes "SaveAs...", and the regex below then yields "SaveAs".
                string name = key.Replace("\r\n", "\n").Replace("\r", "\n").Replace(" ", "").Replace("-", "");
                string normalized = System.Text.RegularExpressions.Regex.Replace(name, @"[(),.{}%#?&]", "");
                // These three words are redirected to other resource names. The redirect touches
                // only name, so normalized still holds the word as typed.
                if (string.Equals(name, "Options", StringComparison.OrdinalIgnoreCase))
                {
                    name = "RibbonOptions";
                }
                if (string.Equals(name, "Undo", StringComparison.OrdinalIgnoreCase))
                {
                    name = "UndoText";
                }
                if (string.Equals(name, "Redo", StringComparison.OrdinalIgnoreCase))
                {
                    name = "RedoText";
                }
                // Lookup order is the "VDesignText"-prefixed name, then the name itself, then the
                // punctuation-free form. For "Save As..." that tries "VDesignTextSaveAs...",
                // "SaveAs..." and "SaveAs", and the first non-null value wins.
                string text = manager_.GetString("VDesignText" + name, culture_) ?? manager_.GetString(name, culture_) ?? manager_.GetString(normalized, culture_);
                if (culture_.Name == "es")
                {
                    if (text == "" || text == null)
                    {
                        addStringResource(normalized, key);
                    }
                }
                if (text == "")
                {
                    return key;
                }
                return text ?? key;
            }
            catch
            {
                return key;
            }
        }

        /// <summary>
        /// Unlike Str, the key is used exactly as given, with no normalization or prefixed lookup.
        /// An empty resource value is returned as-is rather than replaced by the key.
        /// </summary>
        public static string StrSimple(string key)
        {
            try
            {
                if (manager_ == null)
                {
                    init();
                }
                return manager_.GetString(key, culture_) ?? key;
            }
            catch
            {
                return key;
            }
        }

        /// <summary>
        /// Calls nest. Two waitCursor calls need two normalCursor calls before the normal cursor
        /// returns.
        /// </summary>
        public static void waitCursor()
        {
            if (waterDropCursor == null)
            {
                try
                {
                    // cursor throws ArgumentException when the resource is missing, empty or
                    // unreadable, and any such failure falls back to the system wait cursor.
                    waterDropCursor = SpinningWaterDrop();
                }
                catch
                {
                    waterDropCursor = System.Windows.Input.Cursors.Wait;
                }
            }

            // Skips the assignment when the override is already this cursor, so nested calls only
            // bump the count.
            if (Mouse.OverrideCursor != waterDropCursor)
            {
                Mouse.OverrideCursor = waterDropCursor;
            }

            waitCursorCount++;
        }

        /// <summary>
        /// Tracing two nested waits: the count goes 2, then 1 after the first call, which returns
        /// early, then 0, which clears the cursor. With force, the count is zeroed first, so it
        /// drops to -1, the cursor is cleared, and the count is reset to 0.
        /// </summary>
        public static void normalCursor(bool force = false)
        {
            if (force)
            {
                waitCursorCount = 0;
            }
            if (--waitCursorCount > 0)
            {
                return;
            }
            Mouse.OverrideCursor = null;
            // Also repairs the count when normalCursor is called more often than waitCursor, since
            // the decrement can go below zero.
            waitCursorCount = 0;
        }

        private static void addStringResource(string key, string value)
        {
        }

        private static void resetStringResource()
        {
        }

        /// <summary>
        /// Spaces and ampersands become underscores before lookup. For example, "Cut &amp; Paste"
        /// becomes "Cut___Paste". Image results are returned as Bitmap, and anything else, or any
        /// failure, yields null.
        /// </summary>
        public static Bitmap LoadBitmap(string key)
        {
            try
            {
                object obj = ZenbeRel.res.LoadObject(key.Replace(" ", "_").Replace("&", "_"));
                if (obj is Bitmap bitmap)
                {
                    return bitmap;
                }
                if (obj is System.Drawing.Image image)
                {
                    // Wraps a non-Bitmap image in a new Bitmap so callers always get that type.
                    return new Bitmap(image);
                }
                if (obj is byte[] bytes && LooksLikeBitmap(bytes))
                {
                    return bitmapFromBytes(bytes);
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        private static object rawObj(string key)
        {
            if (manager_ == null)
            {
                init();
            }
            // This GetObject overload has no culture argument, so it resolves against the thread's
            // current UI culture rather than culture_.
            return manager_.GetObject(key);
        }

        /// <summary>
        /// Tests only a fixed 4-byte leading pattern; shorter or null arrays return false.
        /// </summary>
        private static bool LooksLikeIcon(byte[] bytes)
        {
            return bytes != null && bytes.Length >= 4 && bytes[0] == 0 && bytes[1] == 0 && bytes[2] == 1 && bytes[3] == 0;
        }

        /// <summary>
        /// Accepts the array when its first bytes match one of several fixed leading-byte patterns.
        /// Arrays under 4 bytes are rejected, and the six-byte pattern is checked only when at
        /// least 6 bytes exist.
        /// </summary>
        private static bool LooksLikeBitmap(byte[] bytes)
        {
            if (bytes == null || bytes.Length < 4)
            {
                return false;
            }
            if (bytes[0] == 137 && bytes[1] == 80 && bytes[2] == 78 && bytes[3] == 71)
            {
                return true;
            }
            if (bytes[0] == 66 && bytes[1] == 77)
            {
                return true;
            }
            if (bytes[0] == 255 && bytes[1] == 216 && bytes[2] == 255)
            {
                return true;
            }
            if (bytes.Length >= 6 && bytes[0] == 71 && bytes[1] == 73 && bytes[2] == 70 && bytes[3] == 56 && (bytes[4] == 55 || bytes[4] == 57) && bytes[5] == 97)
            {
                return true;
            }
            if ((bytes[0] == 73 && bytes[1] == 73 && bytes[2] == 42 && bytes[3] == 0) || (bytes[0] == 77 && bytes[1] == 77 && bytes[2] == 0 && bytes[3] == 42))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Copying into a new Bitmap gives a result that does not depend on the stream or source
        /// image, both of which are disposed on return.
        /// </summary>
        private static Bitmap bitmapFromBytes(byte[] bytes)
        {
            using MemoryStream memoryStream = new MemoryStream(bytes);
            using System.Drawing.Image image = System.Drawing.Image.FromStream(memoryStream, useEmbeddedColorManagement: true, validateImageData: false);
            return new Bitmap(image);
        }

        private static System.Drawing.Icon iconFromBytes(byte[] bytes)
        {
            using MemoryStream memoryStream = new MemoryStream(bytes);
            using System.Drawing.Icon icon = new System.Drawing.Icon(memoryStream);
            // Clones before the using blocks dispose the stream-backed icon, so the caller owns an
            // independent copy.
            return (System.Drawing.Icon)icon.Clone();
        }

        /// <summary>
        /// Returns the raw resource, except that byte arrays matching the icon pattern become Icon
        /// and those matching an image pattern become Bitmap. Other byte arrays and other types
        /// pass through unchanged, and any exception yields null.
        /// </summary>
        public static object LoadObject(string key)
        {
            try
            {
                object obj = ZenbeRel.res.rawObj(key);
                if (obj is byte[] bytes)
                {
                    // The icon test runs before the image test, so an array matching the icon
                    // pattern is never decoded as a Bitmap.
                    if (LooksLikeIcon(bytes))
                    {
                        return iconFromBytes(bytes);
                    }
                    if (LooksLikeBitmap(bytes))
                    {
                        return bitmapFromBytes(bytes);
                    }
                }
                return obj;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Unlike most lookups here, failures throw ArgumentException. This covers a missing
        /// resource, a non-byte-array or empty value, and an unreadable cursor stream, which keeps
        /// the original error as the inner exception.
        /// </summary>
        public static System.Windows.Input.Cursor cursor(string key)
        {
            object resource = rawObj(key);
            if (resource == null)
            {
                throw new ArgumentException("Cursor resource '" + key + "' not found.");
            }
            if (!(resource is byte[] bytes) || bytes.Length == 0)
            {
                throw new ArgumentException("Cursor resource '" + key + "' is empty or not a byte array.");
            }

            using (Stream stream = new MemoryStream(bytes))
            {
                stream.Position = 0L;
                try
                {
                    return new System.Windows.Input.Cursor(stream);
                }
                catch (Exception ex)
                {
                    throw new ArgumentException("Failed to load cursor from resource '" + key + "': " + ex.Message, ex);
                }
            }
        }

        public static System.Windows.Input.Cursor SpinningWaterDrop()
        {
            return ZenbeRel.res.cursor("SpinningWaterDrop48");
        }

        /// <summary>
        /// Returns null unless the resource ends up as an Icon. The icon is disposed once its
        /// handle has been converted to a WPF image.
        /// </summary>
        public static System.Windows.Media.ImageSource imageSourceIcon(string key)
        {
            object obj = ZenbeRel.res.LoadObject(key);
            if (obj is byte[] bytes && LooksLikeIcon(bytes))
            {
                obj = iconFromBytes(bytes);
            }
            if (!(obj is System.Drawing.Icon icon))
            {
                return null;
            }
            using (icon)
            {
                return Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            }
        }

        /// <summary>
        /// Dispatches on what LoadObject returned. Byte arrays that reach this point matched
        /// neither pattern and are handed to the WPF decoder. Icons are reloaded by key through
        /// imageSourceIcon, and images are copied pixel by pixel.
        /// </summary>
        public static System.Windows.Media.ImageSource imageSource(string key)
        {
            object obj;
            try
            {
                obj = ZenbeRel.res.LoadObject(key);
            }
            catch
            {
                return null;
            }
            if (obj == null)
            {
                return null;
            }

            if (obj is byte[] bytes)
            {
                return imageSourceByte(bytes);
            }
            if (obj is System.Drawing.Icon)
            {
                return imageSourceIcon(key);
            }

            Bitmap bitmap = obj as Bitmap;
            if (bitmap == null && obj is System.Drawing.Image image)
            {
                bitmap = new Bitmap(image);
            }
            if (bitmap == null)
            {
                return null;
            }

            System.Drawing.Rectangle rect = new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height);
            // Locking as 32bpp ARGB lays the pixels out in memory in the byte order WPF calls
            // Bgra32, so the buffer can be passed straight to BitmapSource.Create.
            System.Drawing.Imaging.BitmapData bitmapData = bitmap.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            try
            {
                // Buffer size assumes four bytes per pixel. For example, 16×16 gives 1024 bytes.
                int len = rect.Width * rect.Height * 4;
                return BitmapSource.Create(bitmap.Width, bitmap.Height, bitmap.HorizontalResolution, bitmap.VerticalResolution, System.Windows.Media.PixelFormats.Bgra32, null, bitmapData.Scan0, len, bitmapData.Stride);
            }
            finally
            {
                bitmap.UnlockBits(bitmapData);
                bitmap.Dispose();
                (obj as IDisposable)?.Dispose();
            }
        }

        public static System.Windows.Media.ImageSource imageSourceByte(string key)
        {
            // A resource that is not a byte array is passed on as null, which the private overload
            // turns into a null result.
            return imageSourceByte(rawObj(key) as byte[]);
        }

        private static System.Windows.Media.ImageSource imageSourceByte(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0)
            {
                return null;
            }
            using MemoryStream memoryStream = new MemoryStream(bytes);
            memoryStream.Seek(0L, SeekOrigin.Begin);
            BitmapImage bitmapImage = new BitmapImage();
            bitmapImage.BeginInit();
            // OnLoad decodes the whole image during EndInit, which lets the using block dispose
            // the stream right after.
            bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
            bitmapImage.StreamSource = memoryStream;
            bitmapImage.EndInit();
            return normalizeDpi(bitmapImage);
        }

        /// <summary>
        /// Pipeline for 32×32 ribbon icons: load, crop away nearly transparent borders, then fit
        /// and center. A null at any stage passes through as null.
        /// </summary>
        public static System.Windows.Media.ImageSource ribbonLargeImage(string key)
        {
            return resizeImage(trimTransparentEdges(imageSource(key)), 32, 32);
        }

        private static BitmapSource normalizeDpi(BitmapSource source)
        {
            if (source == null)
            {
                return null;
            }

            // Rounds bits up to whole bytes per row. For example, 33 pixels at 32 bits per pixel
            // gives (1056+7)/8 = 132 bytes.
            int stride = (source.PixelWidth * source.Format.BitsPerPixel + 7) / 8;
            byte[] pixels = new byte[stride * source.PixelHeight];
            source.CopyPixels(pixels, stride, 0);
            // Rebuilding the pixels at 96 DPI makes WPF lay the image out at its pixel size
            // whatever DPI the file declared. Freezing lets the result be shared across threads.
            BitmapSource bitmapSource = BitmapSource.Create(source.PixelWidth, source.PixelHeight, 96.0, 96.0, source.Format, source.Palette, pixels, stride);
            bitmapSource.Freeze();
            return bitmapSource;
        }

        private static System.Windows.Media.ImageSource resizeImage(System.Windows.Media.ImageSource source, int width, int height)
        {
            if (source == null)
            {
                return null;
            }

            // Pixel size is preferred for bitmaps so their declared DPI does not change the scale.
            // Other sources use their device-independent size.
            double pixelWidth = source.Width;
            double pixelHeight = source.Height;
            if (source is BitmapSource bs)
            {
                pixelWidth = bs.PixelWidth;
                pixelHeight = bs.PixelHeight;
            }

            if (pixelWidth <= 0 || pixelHeight <= 0)
            {
                return null;
            }

            // Uniform fit keeps the aspect ratio and centers the image. For example, a 32×40 crop
            // into 32×32 gives scale 0.8, a draw size of 25.6×32 and a left offset of 3.2.
            double scale = Math.Min(width / pixelWidth, height / pixelHeight);
            double drawWidth = pixelWidth * scale;
            double drawHeight = pixelHeight * scale;
            double left = (width - drawWidth) / 2.0;
            double top = (height - drawHeight) / 2.0;

            DrawingVisual dv = new DrawingVisual();
            using (DrawingContext dc = dv.RenderOpen())
            {
                dc.DrawImage(source, new Rect(left, top, drawWidth, drawHeight));
            }

            RenderTargetBitmap target = new RenderTargetBitmap(width, height, 96.0, 96.0, System.Windows.Media.PixelFormats.Pbgra32);
            target.Render(dv);
            target.Freeze();
            return target;
        }

        /// <summary>
        /// Crops to the bounding box of pixels whose alpha exceeds 10. Non-bitmap sources and fully
        /// transparent bitmaps are returned unchanged.
        /// </summary>
        private static System.Windows.Media.ImageSource trimTransparentEdges(System.Windows.Media.ImageSource source)
        {
            if (!(source is BitmapSource bitmapSource))
            {
                return source;
            }

            // Converting to Bgra32 guarantees 4 bytes per pixel with alpha at offset 3, which the
            // scan below relies on.
            FormatConvertedBitmap converted = new FormatConvertedBitmap(bitmapSource, System.Windows.Media.PixelFormats.Bgra32, null, 0.0);
            int stride = converted.PixelWidth * 4;
            byte[] pixels = new byte[stride * converted.PixelHeight];
            converted.CopyPixels(pixels, stride, 0);

            // Starting left and top past the far edge and right and bottom at -1 means any opaque
            // pixel narrows the box. If none is found, right stays below left.
            int left = converted.PixelWidth;
            int top = converted.PixelHeight;
            int right = -1;
            int bottom = -1;
            for (int y = 0; y < converted.PixelHeight; y++)
            {
                int rowStart = y * stride;
                for (int x = 0; x < converted.PixelWidth; x++)
                {
                    byte alpha = pixels[rowStart + x * 4 + 3];
                    if (alpha <= 10)
                    {
                        continue;
                    }

                    if (x < left)
                    {
                        left = x;
                    }
                    if (y < top)
                    {
                        top = y;
                    }
                    if (x > right)
                    {
                        right = x;
                    }
                    if (y > bottom)
                    {
                        bottom = y;
                    }
                }
            }

            if (right < left || bottom < top)
            {
                return source;
            }

            // Bounds are inclusive, hence the +1. For example, opaque content spanning columns
            // 8–39 and rows 4–43 crops to (8, 4, 32, 40).
            CroppedBitmap cropped = new CroppedBitmap(converted, new Int32Rect(left, top, right - left + 1, bottom - top + 1));
            cropped.Freeze();
            return cropped;
        }

        /// <summary>
        /// Same registry value as Language, but null when nothing is stored, so callers can tell an
        /// explicit choice from the default.
        /// </summary>
        public static string LanguageNoDefault
        {
            get
            {
                return (string)getKey(regKeyRoot, "language", null);
            }
            set
            {
                setKey(regKeyRoot, "language", value);
            }
        }

        public static string Language
        {
            get
            {
                return (string)getKey(regKeyRoot, "language", "en");
            }
            set
            {
                setKey(regKeyRoot, "language", value);
            }
        }

        /// <summary>
        /// The trailing separator lets getKey and setKey append subKey directly.
        /// </summary>
        private static string regKeyRoot
        {
            get
            {
                return "Software\\Brightwave\\";
            }
        }

        /// <summary>
        /// Reads from HKEY_LOCAL_MACHINE. A missing key, a missing value or any exception all yield
        /// defaultValue.
        /// </summary>
        private static object getKey(string regKey, string key, object defaultValue, string subKey = "")
        {
            try
            {
                using RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(regKey + subKey);
                return registryKey?.GetValue(key) ?? defaultValue;
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Creates the key as needed under HKEY_LOCAL_MACHINE. Any failure is swallowed, so a write
        /// can fail with no sign to the caller.
        /// </summary>
        public static void setKey(string regKey, string key, object o, string subKey = "")
        {
            try
            {
                using RegistryKey registryKey = Registry.LocalMachine.CreateSubKey(regKey + subKey, true);
                registryKey?.SetValue(key, o);
            }
            catch
            {
            }
        }
    }
}
