/*
 * Registers the add-in's administrative commands with the host. Each handler passes its own
 * command name and a lambda to CommandGuard.Run, and the lambda's argument is the editor used for
 * command-line output. Most handlers only open or toggle a window. ZALDELIA_HELP and ZALDELIA_INFO first
 * print text to the command line and then open a tab of the guide window. OpenUrl is a shared
 * static helper that hands a URL to the shell and turns any launch failure into a UserException.
 */
using System;
using Exception = System.Exception;
using System.Linq;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.UI;

namespace DraneVik.Plugin
{
    /// <summary>Các lệnh hành chính của ZALDELIA (hướng dẫn, cổng, giới thiệu...).</summary>
    public class PluginCommands
    {
        /// <summary>Phiên bản plugin.</summary>
        public const string Version = "2.19.1";

        /// <summary>Trang gốc ZALDELIA.</summary>
        public const string Website = "https://author-site.example/thgcad/";
        public const string AccountPage = "https://author-site.example/tai-khoan/";
        public const string Copyright = "© 2026 Trần Minh Khoa. Bảo lưu mọi quyền.";
        public const string BuildName = "bản AutoCAD 2022 / 2023 / 2024 (.NET Framework 4.8)";

        /// <summary>
        /// Mở trình duyệt hệ thống — dùng chung cho mọi nút URL trong plugin.
        /// Không mở được (trình duyệt mặc định chưa đặt) thì báo lỗi cho người dùng kèm địa chỉ để mở tay.
        /// </summary>
        public static void OpenUrl(string url)
        {
            try
            {
                // With UseShellExecute set, the shell opens the URL with its registered handler,
                // usually the default browser, rather than running it as an executable.
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // Every exception is rewrapped, whatever its type. The new message keeps the
                // original error text and the full address, so the user can still open the page by
                // hand.
                throw new UserException($"Không mở được trình duyệt ({ex.Message}). Mở tay: {url}");
            }
        }

        [CommandMethod("ZALDELIA_CAPNHAT")]
        public void UpdateCommand()
        {
            // The string passed to CommandGuard.Run repeats the CommandMethod name. Keep the two
            // in step when renaming a command.
            CommandGuard.Run("ZALDELIA_CAPNHAT", _ => UpdateWindow.Run(false));
        }

        [CommandMethod("ZALDELIA_COGIMOI")]
        public void WhatsNewCommand()
        {
            CommandGuard.Run("ZALDELIA_COGIMOI", _ => WhatsNewWindow.Open(null));
        }

        [CommandMethod("ZALDELIA_HOC")]
        public void LearnCommand()
        {
            // Passes the ribbon's current title so the learning view opens against it; the value
            // is read at the moment the command runs.
            CommandGuard.Run("ZALDELIA_HOC", _ => GuideWindow.OpenLearn(RibbonBuilder.CurrentTitle));
        }

        [CommandMethod("ZALDELIA_NOIBAT")]
        public void SpotlightCommand()
        {
            CommandGuard.Run("ZALDELIA_NOIBAT", _ => SpotlightWindow.OpenAll());
        }

        [CommandMethod("ZALDELIA_CANCU")]
        public void ReferenceCommand()
        {
            // ZALDELIA_CANCU and ZALDELIA_CHIDAN call the same Toggle, so a second call from either command
            // reverses the first.
            CommandGuard.Run("ZALDELIA_CANCU", _ => ReferenceGuide.Toggle());
        }

        [CommandMethod("ZALDELIA_CHIDAN")]
        public void GuideBarCommand()
        {
            CommandGuard.Run("ZALDELIA_CHIDAN", _ => ReferenceGuide.Toggle());
        }

        [CommandMethod("ZALDELIA_HUONGDAN")]
        public void GuideCommand()
        {
            CommandGuard.Run("ZALDELIA_HUONGDAN", _ => GuideWindow.Open(null));
        }

        [CommandMethod("ZALDELIA_HELP")]
        public void HelpCommand()
        {
            CommandGuard.Run("ZALDELIA_HELP", ed =>
            {
                ed.WriteMessage("\n--- ZALDELIA CAD: DANH SÁCH LỆNH ---");
                foreach (var topic in GuideRegistry.All)
                {
                    // Only topics whose domain exactly matches this label are listed, and the
                    // check is case-sensitive.
                    if (topic.Domain != "Danh sách lệnh")
                        continue;

                    var cmds = topic.Blocks.Where(b => b.Kind == GuideKind.Command).ToList();
                    // A topic with no Command blocks prints no header at all, so empty sections
                    // never appear.
                    if (cmds.Count > 0)
                    {
                        ed.WriteMessage($"\n[{topic.Title}]");
                        foreach (var cmd in cmds)
                        {
                            // The alignment -20 left-pads the command into a 20-character column.
                            // For example, ZALDELIA_HELP gets 12 trailing spaces. Longer names are not
                            // cut and push the text further right.
                            ed.WriteMessage($"\n  {cmd.Command,-20} {cmd.Text}");
                        }
                    }
                }
                // The footer is printed even when no topic matched.
                ed.WriteMessage("\n---------------------------\n");

                // Mở hướng dẫn để xem chi tiết
                GuideWindow.OpenTab("Danh sách lệnh");
            });
        }

        [CommandMethod("ZALDELIA_INFO")]
        public void InfoCommand()
        {
            CommandGuard.Run("ZALDELIA_INFO", ed =>
            {
                // Combines the plugin's own version and build label with the host application's
                // reported version.
                ed.WriteMessage($"\n[ZALDELIA CAD] Phiên bản: {Version} ({BuildName}) — AutoCAD {Autodesk.AutoCAD.ApplicationServices.Core.Application.Version}");
                ed.WriteMessage($"\n[ZALDELIA CAD] Bản quyền: {Core.Licensing.LicenseManager.Describe()}");
                ed.WriteMessage($"\n[ZALDELIA CAD] {Copyright}\n");

                GuideWindow.OpenTab("Thông tin");
            });
        }

        [CommandMethod("ZALDELIA_RIBBON")]
        public void RibbonTabsCommand()
        {
            CommandGuard.Run("ZALDELIA_RIBBON", _ => RibbonTabsDialog.Open());
        }

        [CommandMethod("ZALDELIA_DIEUKHOAN")]
        public void TermsCommand()
        {
            CommandGuard.Run("ZALDELIA_DIEUKHOAN", _ => TermsWindow.Open());
        }

        [CommandMethod("ZALDELIA_LIENHE")]
        public void ContactCommand()
        {
            CommandGuard.Run("ZALDELIA_LIENHE", _ => ContactWindow.Open());
        }

        [CommandMethod("ZALDELIA_TRANGWEB")]
        public void WebsiteCommand()
        {
            CommandGuard.Run("ZALDELIA_TRANGWEB", _ =>
            {
                // Any failure comes back from OpenUrl as the UserException built there.
                PluginCommands.OpenUrl(PluginCommands.Website);
            });
        }
    }
}
