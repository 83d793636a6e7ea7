/*
 * Keeps one lesson attached to whichever sample drawing is active. On activation it reads the
 * drawing's lesson key, loads the saved progress, binds the shared panel and hooks the drawing's
 * command events. A finished, cancelled or failed command queues one check for the next Idle
 * event. That check merges the runtime's step results into the state, saves the state when it
 * changed, redraws the panel and moves the ribbon highlight to the new current step. The help,
 * prepare and skip actions change the drawing or the state and then run the same check. All
 * tracking state lives in static fields, so only one drawing is tracked at a time.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Learning.Lessons;
using DraneVik.Plugin.Features.Learning.Logic;
using DraneVik.Plugin.Features.Learning.UI;

namespace DraneVik.Plugin.Features.Learning
{
    // Theo dõi bài đang học: bài học gắn theo hồ sơ đang mở, mỗi hồ sơ giữ tiến độ
    // riêng. Khi người dùng đổi việc khác, bảng tự lui sang một bên chứ không đóng hẳn.
    public static class LessonTracker
    {
        /// <summary>
        /// The drawing being tracked, or null when the active drawing has no lesson; _rt and _state
        /// are set and cleared together with it.
        /// </summary>
        static Document _doc;
        static ILessonRuntime _rt;
        static LessonState _state;
        static LessonPanel _panel;
        /// <summary>
        /// Step results from the last check, keyed by step key; HelpOne reads them right after its
        /// own Recheck.
        /// </summary>
        static Dictionary<string, bool> _check = new Dictionary<string, bool>();
        /// <summary>
        /// Key of the step being done by help; it is handed to Merge for one check and then
        /// cleared.
        /// </summary>
        static string _helping;
        /// <summary>
        /// True while an Idle handler is subscribed, so a burst of command events leads to a single
        /// check.
        /// </summary>
        static bool _queued;
        static bool _started;
        static bool _userClosed;          // khi người dùng bấm ✕, giữ đóng cho đến khi tự bấm lại

        // Người dùng bấm ✕ → giữ đóng đến khi tự bấm lại.
        public static void UserClosed() => _userClosed = true;

        // Lắng nghe các sự kiện của DocumentCollection một lần. Mở hồ sơ mẫu thì
        // bài học của hồ sơ đó bám theo ngay.
        public static void Initialize()
        {
            // Repeated calls return here, so the handlers are never attached twice.
            if (_started) return;
            _started = true;

            var dm = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
            dm.DocumentActivated += (_, e) => UiGuard.Run("theo dõi bài học", () =>
                Follow(e.Document));
            dm.DocumentToBeDeactivated += (_, e) => UiGuard.Run("ẩn bảng bài học", () =>
            {
                // Only the tracked drawing hides the panel, and its state is kept, so switching
                // back goes through Follow's same-drawing branch and just shows the panel again.
                if (e.Document != _doc) return;
                _panel?.Hide();  // chuyển sang hồ sơ khác: cất bảng và bỏ vùng tô
                RibbonPointer.Clear();
            });
            dm.DocumentToBeDestroyed += (_, e) => UiGuard.Run("đóng bài học", () =>
            {
                if (e.Document == _doc) Detach(true);
            });

            // A drawing that is already active when this runs is followed directly, without
            // waiting for an activation event.
            var active = dm.MdiActiveDocument;
            if (active != null)
                UiGuard.Run("theo dõi bài học", () => Follow(active));
        }

        // Bám theo hồ sơ mở: hồ sơ mẫu thì gắn bài học, hồ sơ thường thì thôi.
        // Gọi lại cho chính hồ sơ đang theo dõi thì chỉ hiện lại bảng (trừ khi người
        // dùng đã đóng), không nạp lại trạng thái.
        public static void Follow(Document doc)
        {
            if (doc == null) return;
            if (doc == _doc)
            {
                if (!_userClosed) _panel?.ShowNear();
                return;
            }

            _userClosed = false;                                          // hồ sơ mới thì bảng tự quyết lại
            var info = DemoDrawingBuilder.ReadInfo(doc.Database);
            // A missing or empty lesson key marks an ordinary drawing and leaves rt null.
            ILessonRuntime rt = info?.LessonKey is { Length: > 0 } key
                ? LessonRegistry.Get(key, false)
                : null;

            // The previous drawing is always unhooked; the panel is hidden only when the new
            // drawing has no lesson, and otherwise it is rebound below.
            Detach(rt == null);  // hồ sơ không phải hồ sơ mẫu: cất bảng đi (lần sau mở hồ sơ mẫu là bảng tự bật lại)
            if (rt == null) return;
            _doc = doc;
            _rt = rt;
            // Progress is looked up by drawing name together with lesson key.
            _state = LearningStore.For(doc.Name, rt.Lesson.Key);

            doc.CommandEnded += OnCommand;
            doc.CommandCancelled += OnCommand;
            doc.CommandFailed += OnCommand;

            // One panel instance is reused for every drawing.
            _panel ??= new LessonPanel();
            _panel.Bind(rt.Lesson);
            _panel.ShowNear();

            Recheck();
            // hồ sơ vừa mở: chưa làm bước nào thì chỉ ngay lệnh đầu tiên. Hồ sơ đã có
            // tiến độ thì không chỉ lại, tránh giục người dùng chạy lệnh ngay khi vừa mở.
            if (_state.Done.Count == 0) PointToCurrent();
        }

        // Bấm lại nút trên Ribbon: bảng hiện đúng của hồ sơ đang mở, cùng tiến độ đã lưu.
        public static void Show(Document doc) => UiGuard.Run("hiện bảng bài học", () =>
        {
            _userClosed = false;                                          // bấm nút Ribbon là ý muốn mở lại
            if (doc != _doc) Follow(doc);
            else
            {
                _panel?.ShowNear();
                Recheck();
                PointToCurrent();
            }
        });

        static void Detach(bool hidePanel)
        {
            if (_doc != null)
            {
                _doc.CommandEnded -= OnCommand;
                _doc.CommandCancelled -= OnCommand;
                _doc.CommandFailed -= OnCommand;
            }
            _doc = null;
            _rt = null;
            _state = null;
            RibbonPointer.Clear();
            if (hidePanel) _panel?.Hide();
        }

        static void OnCommand(object sender, CommandEventArgs e)
        {
            if (_queued) return;
            _queued = true;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnIdle;
        }

        static void OnIdle(object sender, EventArgs e)
        {
            // Unsubscribes before checking, so the handler runs once per queued batch.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnIdle;
            _queued = false;
            Recheck();
        }

        public static void Recheck() => UiGuard.Run("kiểm bước bài học", () =>
        {
            if (_doc == null || _rt == null || _state == null || _doc.IsDisposed) return;

            // The current step index is read before and after the merge, and a negative index
            // counts as the whole lesson being done. For example, before 2 and after 3 calls
            // Entered with Steps[3] and highlights that step's command.
            int before = LessonProgress.Current(_state, _rt.Lesson);

            _check = _rt.Check(_doc);
            // Progress is saved and the guide refreshed only when Merge returns true.
            if (LessonProgress.Merge(_state, _rt.Lesson, _check, _helping))
            {
                LearningStore.Save(_doc.Name, _state);
                LessonRegistry.RefreshGuide();  // Tài liệu đang mở sẵn cũng theo
            }
            _helping = null;

            int after = LessonProgress.Current(_state, _rt.Lesson);
            _panel?.Render(_state, _check);
            if (after != before && after >= 0)
            {
                _rt.Entered(_doc, _rt.Lesson.Steps[after]);
                PointToCurrent();  // bước sau: tô luôn lệnh cần dùng, không để người dùng rà lại
            }
            if (after < 0) RibbonPointer.Clear();  // xong cả bài thì bỏ mọi vùng tô, nút Ribbon trả lại bình thường
        });

        // Trạng thái bài học đang theo dõi.
        public static LessonState State => _state;
        public static ILessonRuntime Runtime => _rt;
        public static Document Document => _doc;

        // Tô nút Ribbon của bước hiện tại để người dùng tự tìm và bấm.
        public static void PointToCurrent()
        {
            if (_rt == null || _state == null) return;

            int idx = LessonProgress.Current(_state, _rt.Lesson);
            if (idx >= 0) PointTo(_rt.Lesson.Steps[idx]);
        }

        public static void PointTo(LessonStep s) => UiGuard.Run("chỉ nút Ribbon", () =>
        {
            // When the button can't be highlighted, the status gives the ribbon path instead;
            // PathOf returns an empty string when the command isn't found.
            if (!RibbonPointer.Show(s.Command))
                _panel?.Status("Không tô nổi được nút trên Ribbon — bấm theo đường: "
                    + LessonText.PathOf(s.Command) + ", hoặc bấm \"Chạy lệnh\".");
        });

        // "Chạy lệnh": gửi lệnh của bước qua AcadCommand.
        public static void Run(LessonStep s) => AcadCommand.Send(s.Command);

        // ---- làm giúp các bước -------------------------------------------

        public static void Help(LessonStep s) => Do("làm giúp \"" + s.Title + "\"", () => HelpOne(s));

        // Làm giúp lần lượt các bước cần có trước bước được chọn.
        public static void Prepare(int index) => Do("dựng sẵn các bước trước", () =>
        {
            if (_rt == null || _state == null) return;

            // Steps are helped in order. A step that throws ends the loop, so later steps are not
            // tried and Do reports the error.
            foreach (var step in LessonProgress.ToPrepare(_state, _rt.Lesson, index))
            {
                _panel?.Status("Đang làm giúp: " + step.Title + "…");
                HelpOne(step);
            }
        });

        // Làm giúp một bước; nếu làm xong mà bước vẫn chưa được nhận là xong thì ném
        // UserException để Do() báo lên bảng.
        static void HelpOne(LessonStep s)
        {
            if (_doc == null || _rt == null) return;

            _helping = s.Key;
            _rt.Help(_doc, s);
            Recheck();

            // A step missing from the check results does not throw; only a step reported as false
            // does.
            if (_check.TryGetValue(s.Key, out var ok) && !ok)
                throw new UserException("Đã làm giúp \"" + s.Title + "\" nhưng chưa nhận là xong — xem lại các bước trước.");
        }

        // Bỏ qua một bước không bắt buộc (cờ Optional) và lưu lại tiến độ.
        public static void Skip(LessonStep s)
        {
            // Calls for non-optional steps, or with nothing tracked, change nothing.
            if (_doc == null || _rt == null || _state == null || !s.Optional) return;

            // The Contains check keeps each key only once in Skipped.
            if (!_state.Skipped.Contains(s.Key)) _state.Skipped.Add(s.Key);
            LearningStore.Save(_doc.Name, _state);
            Recheck();
            PointToCurrent();
        }

        // Những điều cần nhớ của bài học trên hồ sơ đang mở.
        public static List<string> Summary() => _doc == null || _rt == null
            ? new List<string>()
            : UiGuard.Run("tổng kết bài học", () => _rt.Summary(_doc), new List<string>());

        // ---- thao tác dùng chung ------------------------------------------

        // Nút bấm không được văng lỗi: lỗi được ghi nhật ký và báo lên bảng.
        static void Do(string what, Action action)
        {
            // The panel stays busy for the whole action. The finally block always clears busy,
            // drops any leftover help key and rechecks, even after an error.
            _panel?.Busy(true);
            try
            {
                action();
                _panel?.Status("");
            }
            catch (UserException ex)
            {
                // UserException messages are meant for the user, so they are logged as info and
                // shown as they are; other exceptions are logged as errors and shown with the log
                // file path.
                Log.Info(what + ": " + ex.Message);
                _panel?.Status(ex.Message);
            }
            catch (Exception ex)
            {
                Log.Error("Lỗi " + what, ex);
                _panel?.Status("Lỗi khi " + what + ": " + ex.Message + " (chi tiết trong nhật ký " + Log.FilePath + ")");
            }
            finally
            {
                _helping = null;
                _panel?.Busy(false);
                Recheck();
            }
        }
    }
}
