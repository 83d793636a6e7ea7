/*
 * Builds a modal window with one checkbox for each ribbon tab definition. Each box starts ticked
 * from the builder's current visibility for that tab's key. A click on a box immediately asks the
 * builder to show or hide that tab and logs the change. If the change fails, the error is logged
 * and shown in a note line under the list, and the window stays open.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using DraneVik.Plugin.Core;
using WpfApp = System.Windows.Application;
using WpfButton = System.Windows.Controls.Button;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfFontFamily = System.Windows.Media.FontFamily;
using WpfResourceDictionary = System.Windows.ResourceDictionary;
using WpfSizeToContent = System.Windows.SizeToContent;
using WpfStackPanel = System.Windows.Controls.StackPanel;
using WpfTextBlock = System.Windows.Controls.TextBlock;
using WpfUri = System.Uri;
using WpfUriKind = System.UriKind;
using WpfWindow = System.Windows.Window;

namespace DraneVik.Plugin.UI
{
    /// <summary>
    /// Dialog 'ZALDELIA CAD › Ẩn/hiện tab' — bỏ tick để tắt tab Ribbon không dùng
    /// (giảm rối). Có hiệu lực ngay, không cần mở lại.
    /// </summary>
    public sealed class RibbonTabsDialog : WpfWindow
    {
        public RibbonTabsDialog()
        {
            Title = "ZALDELIA CAD - Ẩn / hiện tab Ribbon";
            Width = 430;
            SizeToContent = WpfSizeToContent.Height;
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
            ShowInTaskbar = false;
            ResizeMode = System.Windows.ResizeMode.NoResize;
            FontSize = 12.5;
            FontFamily = new WpfFontFamily("Segoe UI");
            // The merged theme dictionary supplies the style and brush keys that the resource
            // references below look up. These references are dynamic, so they resolve against this
            // dictionary whenever it provides the key.
            Resources.MergedDictionaries.Add(new WpfResourceDictionary
            {
                Source = new WpfUri("/DraneVik.Plugin;component/UI/Theme.xaml", WpfUriKind.Relative),
            });
            SetResourceReference(BackgroundProperty, "Zaldelia.Bg");

            var root = new WpfStackPanel { Margin = new System.Windows.Thickness(16, 14, 16, 14) };
            root.Children.Add(Styled(new WpfTextBlock { Text = "Tab ZALDELIA trên Ribbon" }, "Zaldelia.Section"));
            root.Children.Add(Styled(new WpfTextBlock
            {
                Text = "Bỏ tick để tắt tab không dùng — có hiệu lực ngay, lần mở AutoCAD "
                     + "sau vẫn nhớ. Lệnh gõ (ZALDELIA_...) vẫn chạy khi tab đã tắt. "
                     + "Tab ZALDELIA CAD (hướng dẫn, phiên bản, góp ý) luôn hiện.",
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new System.Windows.Thickness(0, 2, 0, 10),
            }, "Zaldelia.Hint"));

            var boxes = new List<WpfCheckBox>();
            // The label joins the tab title with its domain titles. For example, tab "A" with
            // domains "X" and "Y" reads "A  —  X · Y". The key is kept in Tag so the click handler
            // can tell which tab the box belongs to.
            foreach (var tab in RibbonBuilder.TabDefs)
            {
                var box = new WpfCheckBox
                {
                    Content = $"{tab.Title}  —  {string.Join(" · ", tab.Domains.Select(d => d.Title))}",
                    IsChecked = RibbonBuilder.TabVisible(tab.Key),
                    Margin = new System.Windows.Thickness(0, 4, 0, 4),
                    Tag = tab.Key,
                };
                boxes.Add(box);
                root.Children.Add(box);
            }

            // The note starts empty and only the click handlers write to it, so it takes no
            // visible space until a change fails.
            var note = Styled(new WpfTextBlock
            {
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new System.Windows.Thickness(0, 6, 0, 0),
            }, "Zaldelia.Hint");
            root.Children.Add(note);

            // Handlers are attached after the note exists, because each closure captures its own
            // box and the shared note.
            foreach (var box in boxes)
            {
                box.Click += (_, _) =>
                {
                    var key = (string)box.Tag;
                    // Clearing the note first removes an error left by an earlier click, so a
                    // successful toggle leaves no stale message.
                    note.Text = "";
                    try
                    {
                        // IsChecked is a nullable bool. Comparing it with true treats anything
                        // other than a tick as "hide".
                        RibbonBuilder.SetTabVisible(key, box.IsChecked == true);
                        Log.Info($"Ribbon: {(box.IsChecked == true ? "hiện" : "tắt")} tab {key}");
                    }
                    catch (System.Exception ex)
                    {
                        // The exception is caught here so it never leaves the WPF click handler;
                        // the user sees its message in the note instead.
                        Log.Error($"Không đổi được tab {key}", ex);
                        note.Text = "Không đổi được tab: " + ex.Message;
                    }
                };
            }

            // IsCancel and IsDefault are both set, so Escape and Enter both activate this button.
            var close = new WpfButton
            {
                Content = "Đóng", IsCancel = true, IsDefault = true, MinWidth = 90,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new System.Windows.Thickness(0, 12, 0, 0),
            };
            close.Click += (_, _) => Close();
            root.Children.Add(close);

            Content = root;
            ZaldeliaPalette.ReturnFocusOnLeave(this);
        }

        /// <summary>
        /// Binds the element's Style to a theme key by dynamic reference and returns the same
        /// element, so creating and styling fit in one expression inside Children.Add.
        /// </summary>
        private static T Styled<T>(T element, string key) where T : System.Windows.FrameworkElement
        {
            element.SetResourceReference(StyleProperty, key);
            return element;
        }

        /// <summary>
        /// Shows the dialog modally through the AutoCAD application, so the call returns only after
        /// the window has closed.
        /// </summary>
        public static void Open() => Application.ShowModalWindow(new RibbonTabsDialog());
    }
}
