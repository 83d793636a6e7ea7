/*
 * Shows the licence terms in a resizable window. A read-only rich text box on a white page fills
 * the window above a close button. The box's content is loaded once, during construction, from an
 * RTF resource embedded in the plugin assembly. If that resource is missing or cannot be parsed,
 * the error is logged and the box gets a one-paragraph fallback text, so the window always opens
 * with something to read.
 */
using System;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using DraneVik.Plugin.Core;
using WpfApp = System.Windows.Application;
using WpfButton = System.Windows.Controls.Button;
using WpfControl = System.Windows.Controls.Control;
using WpfDock = System.Windows.Controls.Dock;
using WpfDockPanel = System.Windows.Controls.DockPanel;
using WpfParagraph = System.Windows.Documents.Paragraph;
using WpfRichTextBox = System.Windows.Controls.RichTextBox;
using WpfTextBlock = System.Windows.Controls.TextBlock;
using WpfFontFamily = System.Windows.Media.FontFamily;
using WpfMediaBrushes = System.Windows.Media.Brushes;
using WpfResourceDictionary = System.Windows.ResourceDictionary;
using WpfSizeToContent = System.Windows.SizeToContent;
using WpfStackPanel = System.Windows.Controls.StackPanel;
using WpfTextRange = System.Windows.Documents.TextRange;
using WpfThickness = System.Windows.Thickness;
using WpfUri = System.Uri;
using WpfUriKind = System.UriKind;
using WpfScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility;
using WpfFlowDocument = System.Windows.Documents.FlowDocument;
using WpfBorder = System.Windows.Controls.Border;
using WpfCorner = System.Windows.CornerRadius;
using WpfDataFormats = System.Windows.DataFormats;
using WpfInline = System.Windows.Documents.Inline;
using WpfRun = System.Windows.Documents.Run;
using WpfWindow = System.Windows.Window;

namespace DraneVik.Plugin.UI
{
    /// <summary>
    /// Cửa sổ Điều khoản sử dụng: hiển thị văn bản RTF nhúng trong assembly
    /// (ZALDELIA.License.rtf). Không đọc được thì hiện thông báo thay thế.
    /// </summary>
    public sealed class TermsWindow : WpfWindow
    {
        /// <summary>
        /// Manifest resource names must match exactly, including their prefix and case. A mismatch
        /// makes GetManifestResourceStream return null.
        /// </summary>
        private const string Resource = "ZALDELIA.License.rtf";

        public TermsWindow()
        {
            Title = "ZALDELIA CAD - Điều khoản sử dụng";
            // The window has a fixed starting size rather than SizeToContent, because the text
            // scrolls inside the box. The window can still be resized down to 520 by 400.
            Width = 760;
            Height = 720;
            MinWidth = 520;
            MinHeight = 400;
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
            ShowInTaskbar = false;
            FontFamily = new WpfFontFamily("Segoe UI");
            FontSize = 13;
            Resources.MergedDictionaries.Add(new WpfResourceDictionary
            {
                Source = new WpfUri("/DraneVik.Plugin;component/UI/Theme.xaml", WpfUriKind.Relative),
            });
            SetResourceReference(BackgroundProperty, "Zaldelia.Bg");

            var box = new WpfRichTextBox
            {
                IsReadOnly = true,
                IsDocumentEnabled = true,
                BorderThickness = new WpfThickness(0),
                Background = WpfMediaBrushes.White,
                Foreground = WpfMediaBrushes.Black,
                Padding = new WpfThickness(36, 28, 36, 28),
                VerticalScrollBarVisibility = WpfScrollBarVisibility.Auto,
            };
            Load(box);

            var page = new WpfBorder
            {
                Child = box,
                CornerRadius = new WpfCorner(4),
                Margin = new WpfThickness(16, 16, 16, 0),
                Background = WpfMediaBrushes.White,
            };

            var close = new WpfButton
            {
                Content = "Đóng", IsCancel = true, IsDefault = true, MinWidth = 90,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new WpfThickness(16, 12, 16, 14),
            };
            close.Click += (_, _) => Close();

            var dock = new WpfDockPanel();
            // The close button is docked at the bottom and added first, so the page, added last,
            // fills the rest of the window.
            WpfDockPanel.SetDock(close, WpfDock.Bottom);
            dock.Children.Add(close);
            dock.Children.Add(page);
            Content = dock;
            ZaldeliaPalette.ReturnFocusOnLeave(this);
        }

        /// <summary>
        /// A TextRange spanning the whole document replaces its contents with the parsed RTF. A
        /// null stream becomes FileNotFoundException, so a missing resource and unreadable RTF
        /// share one catch path. The using declaration disposes the stream when the method leaves
        /// the try block.
        /// </summary>
        private static void Load(WpfRichTextBox box)
        {
            try
            {
                using var stream = typeof(TermsWindow).Assembly.GetManifestResourceStream(Resource)
                    ?? throw new FileNotFoundException(Resource);
                new WpfTextRange(box.Document.ContentStart, box.Document.ContentEnd)
                    .Load(stream, WpfDataFormats.Rtf);
            }
            catch (Exception ex)
            {
                Log.Error("Không đọc được Điều khoản sử dụng", ex);
                // Replacing the whole Document, rather than adding text to it, discards anything a
                // failed load may have left behind.
                box.Document = new WpfFlowDocument(new WpfParagraph(new WpfRun(
                    "© 2026 QuadeRo. Bảo lưu mọi quyền.\nKhông mở được bản Điều khoản đi kèm — xem tệp LICENSE.txt trong thư mục cài ZALDELIA CAD.")));
            }
        }

        /// <summary>
        /// Shows the window modally through the AutoCAD application, so the call returns only after
        /// the window has closed.
        /// </summary>
        public static void Open() => Application.ShowModalWindow(new TermsWindow());
    }
}
