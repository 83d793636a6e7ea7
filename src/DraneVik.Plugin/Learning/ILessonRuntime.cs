/*
 * What a practice lesson does at run time, on the demo drawing it was built for: check which steps
 * the drawing shows done, react when a step is reached, do a step for the learner, and sum up.
 * A lesson that adds its own objects and files to the demo implements ILessonDemo; one that can
 * grade its own result, step by step, implements ILessonVerify (its Verify method names its result
 * columns in its own words, so the interface only marks it).
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using DraneVik.Plugin.Features.Learning.Logic;

namespace DraneVik.Plugin.Features.Learning
{
    public interface ILessonRuntime
    {
        LessonDef Lesson { get; }

        /// <summary>Mỗi bước (theo khóa) đã xong trên bản vẽ hay chưa.</summary>
        Dictionary<string, bool> Check(Document doc);

        /// <summary>Người học vừa tới bước này.</summary>
        void Entered(Document doc, LessonStep step);

        /// <summary>Làm giúp bước này.</summary>
        void Help(Document doc, LessonStep step);

        /// <summary>Các dòng của trang tổng kết.</summary>
        List<string> Summary(Document doc);
    }

    public interface ILessonDemo
    {
        /// <summary>Vẽ thêm đối tượng riêng của bài vào tệp demo.</summary>
        void DrawExtras(Database db, DemoData data);

        /// <summary>Ghi các tệp số liệu riêng của bài cạnh tệp demo; trả về đường dẫn đã ghi.</summary>
        IReadOnlyList<string> WriteFiles(string folder, string baseName, DemoData data);
    }

    public interface ILessonVerify
    {
    }
}
