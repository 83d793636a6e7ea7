/*
 * Provides the two practice-lesson commands and the load-time hook. Initialize hands the guide its
 * lesson-page builder and defers the first build of the lesson list and step panel to the first
 * Idle event. ZALDELIA_HOC_BAI asks for a lesson key and builds a new demo drawing through
 * StartLesson, which records fresh progress in LearningStore and refreshes the guide.
 * ZALDELIA_HOC_TIEP reopens the newest recorded demo file of that lesson and falls back to
 * StartLesson when none exists on disk.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Learning.Lessons;
using DraneVik.Plugin.Features.Learning.Logic;
using DraneVik.Plugin.Features.Printing;
using DraneVik.Plugin.Features.Printing.Logic;
using DraneVik.Plugin.UI;

#pragma warning disable CA1416

namespace DraneVik.Plugin.Features.Learning
{
    /// <summary>
    /// Các lệnh tương tác của phần Học thực hành (ZALDELIA_HOC_BAI, ZALDELIA_HOC_TIEP). Mỗi bài dựng một tệp demo
    /// riêng; tiến độ lưu theo tệp (<see cref="LearningStore"/>) để học tiếp đúng tệp đang dở.
    /// </summary>
    public class LearningCommands
    {
        /// <summary>Thư mục tệp demo cố định trong thư mục Tài liệu của người dùng.</summary>
        public static string DemoFolder =>
            System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "ZALDELIA CAD Demo");

        /// <summary>Khởi tạo lúc nạp: gắn việc dựng danh sách bài cho cửa sổ Hướng dẫn, rồi ở lần Idle đầu
        /// dựng danh sách bài và bảng các bước.</summary>
        public static void Initialize()
        {
            // Lets the guide window rebuild the lesson pages on demand, in addition to the
            // Idle-time build below.
            GuideWindow.EnsureLearn = LessonRegistry.RefreshGuide;
            Application.Idle += OnIdle;
        }

        internal static void OnIdle(object sender, EventArgs e)
        {
            // Unsubscribing before doing any work makes this handler run only once, on the first
            // Idle after loading, whatever the body does.
            Application.Idle -= OnIdle;
            Core.UiGuard.Run("khởi động học thực hành", () =>
            {
                LessonRegistry.RefreshGuide();
                LessonTracker.Initialize();
            });
        }

        [CommandMethod("ZALDELIA_HOC_BAI", CommandFlags.Session)]
        public void Start() => Core.CommandGuard.Run("ZALDELIA_HOC_BAI", (doc, ed) =>
        {
            var rt = AskLesson(ed);
            if (rt == null) return;
            // With ask true the confirmation dialog is shown, and cancelling it ends the command
            // with nothing created.
            StartLesson(rt, ask: true);
        });

        [CommandMethod("ZALDELIA_HOC_TIEP", CommandFlags.Session)]
        public void Resume() => Core.CommandGuard.Run("ZALDELIA_HOC_TIEP", (doc, ed) =>
        {
            var rt = AskLesson(ed);
            if (rt == null) return;
            GuideWindow.CloseIfOpen();
            var current = DemoDrawingBuilder.ReadInfo(doc.Database);
            // The active drawing is already a demo of the chosen lesson, so only the step panel is
            // brought forward and no file is switched.
            if (current is { LessonKey: var key } && key == rt.Lesson.Key)
            {
                LessonTracker.Show(doc);        // đang mở đúng bài này: đưa bảng lên
                return;
            }
            // Latest is null both when the lesson never had a file and when the recorded file is
            // gone, so both cases lead to a new demo.
            var latest = LearningStore.Latest(rt.Lesson.Key);
            if (latest == null)
            {
                // chưa có tệp (hoặc tệp đã bị xóa): nói thẳng và tạo tệp mới
                ed.WriteMessage($"\n[ZALDELIA] Chưa có tệp demo nào của bài \"{rt.Lesson.FullTitle}\" (hoặc tệp đã bị xóa) — tạo tệp mới.\n");
                StartLesson(rt, ask: true);
                return;
            }
            // Names are compared as full paths ignoring case, so an already open copy is activated
            // instead of being opened a second time.
            var open = Application.DocumentManager.Cast<Document>().FirstOrDefault(d =>
                string.Equals(System.IO.Path.GetFullPath(d.Name), System.IO.Path.GetFullPath(latest.Value.Path), StringComparison.OrdinalIgnoreCase));
            if (open != null) Application.DocumentManager.MdiActiveDocument = open;
            else DemoDrawingBuilder.Open(latest.Value.Path);
        });

        /// <summary>Hỏi MÃ BÀI rồi trả về bài runtime; mặc định là bài đầu danh sách.</summary>
        private static ILessonRuntime? AskLesson(Editor ed)
        {
            string fallback = LessonRegistry.Lessons[0].Lesson.Key;
            var keys = string.Join(" / ", LessonRegistry.Lessons.Select(l => l.Lesson.Key));
            // With AllowSpaces off, a space ends the input like Enter, so a guide button that
            // sends the command name, a space and a lesson key answers this prompt in one go.
            var res = ed.GetString(new PromptStringOptions($"\nMã bài ({keys}) <{fallback}>: ") { AllowSpaces = false });
            if (res.Status != PromptStatus.OK) return null;
            // An empty reply (plain Enter) picks the first unlocked lesson; keys of locked lessons
            // are rejected by the lookup below and reported as unknown.
            string key = string.IsNullOrWhiteSpace(res.StringResult) ? fallback : res.StringResult.Trim();
            var rt = LessonRegistry.Get(key, includeLocked: false);
            if (rt is null) ed.WriteMessage($"\n[ZALDELIA] Không có bài \"{key}\".\n");
            return rt;
        }

        /// <summary>Dựng bản vẽ demo của bài rồi mở; trả null khi bị hủy. Tệp tạo ở
        /// <paramref name="folder"/> (mặc định thư mục demo cố định).</summary>
        public static DemoFiles? StartLesson(ILessonRuntime rt, bool ask, string? folder = null)
        {
            var lesson = rt.Lesson;
            folder ??= DemoFolder;
            if (ask && !Dialogs.Confirm(
                    $"Học thực hành — {lesson.FullTitle}\n\nZALDELIA CAD sẽ tạo một tệp demo mới (moong lộ thiên giả lập, 2 kỳ đo) trong\n{folder}\n" +
                    "và hướng dẫn anh/chị thao tác từng bước.\n\nBản vẽ đang mở không bị thay đổi.", "ZALDELIA CAD - Học thực hành"))
                return null;
            GuideWindow.CloseIfOpen();
            var files = DemoDrawingBuilder.Create(folder, lesson.Key);
            // A fresh LessonState replaces any progress stored under this path and makes this file
            // the lesson's latest, which ZALDELIA_HOC_TIEP resumes.
            LearningStore.Save(files.DwgPath, new LessonState { Lesson = lesson.Key });
            // Rebuilt now so the lesson list shows the new file's status and the Tiếp tục and Làm
            // lại buttons.
            LessonRegistry.RefreshGuide();
            Core.Log.Info($"Học thực hành {lesson.Key}: tạo {files.DwgPath}");
            // Mở tệp vừa dựng rồi phóng tới khung quanh moong demo.
            var doc = DemoDrawingBuilder.Open(files.DwgPath);
            UiGuard.Run("phóng tới moong demo", () =>
            {
                // The zoom window is the extent of the generated terrain, passed as min easting,
                // min northing, max easting, max northing.
                var ext = DemoTerrain.Generate().Extents;
                ViewHelper.ZoomTo(doc.Editor, Rect2.FromPoints(ext.MinE, ext.MinN, ext.MaxE, ext.MaxN));
            });
            return files;
        }
    }
}
