using Newtonsoft.Json;
using PDFCommon;
using TestSupport;
using UglyToad.PdfPig;
using vListReports.reports.common;

namespace vlistreports.Tests
{
    // The hand-made project "Warehouse 7" (Data/*.sql) and a report run on it as the report
    // manager starts one: the sheets chosen in the report dialog (its defaults), the options file
    // written, read back, and the report process run.
    static class Jobs
    {
        public static string Project(params string[] extra)
        {
            string project = Databases.Create("Warehouse 7.vlist", "components.sql", "project.sql");
            foreach (var sql in extra)
                Databases.Execute(project, sql);
            return project;
        }

        public static string Output(string project) => Path.Combine(Path.GetDirectoryName(project), Path.GetFileNameWithoutExtension(project) + " out") + Path.DirectorySeparatorChar;

        public static void ChooseSheets(string project, ReportOptions.eReportType sheets)
        {
            table.open(project, false);
            ReportOptions.initialize_report_options(sheets);
            ReportOptions.load_default_options(sheets);
            ReportOptions.report_selection = ReportOptions.report_defaults;
            ReportOptions.save_user_options(sheets);
            table.close();
        }

        public static string WriteOptions(string project, Options.eReportType type, Action<Options> set = null)
        {
            Directory.CreateDirectory(Output(project));
            var options = new Options
            {
                source = Options.eSource.vList, reportType = type, projectFullPath = project, outputPathName = Output(project),
                doWelded = 1, doThreaded = 1, doHangers = 1, do_optimization = type == Options.eReportType.LooseOnly ? 0 : 1,
            };
            set?.Invoke(options);
            string json = Path.ChangeExtension(project, ".json");
            File.WriteAllText(json, JsonConvert.SerializeObject(options));
            return json;
        }

        /// <summary>Runs a report and gives the text of the PDF it wrote, or null when it wrote none.</summary>
        public static string Report(string project, Options.eReportType type, ReportOptions.eReportType sheets, string pdf)
        {
            ChooseSheets(project, sheets);
            Options.read(WriteOptions(project, type));
            vListReports.App.process();
            string path = Path.Combine(Path.GetDirectoryName(project), Path.GetFileNameWithoutExtension(project) + " - " + pdf + ".pdf");
            return File.Exists(path) ? Text(path) : null;
        }

        /// <summary>The words of each page that lie on it: a word drawn off the page is not read.</summary>
        public static string Text(string pdf)
        {
            using var document = PdfDocument.Open(pdf);
            return string.Join("\n", document.GetPages().Select(page => string.Join(" ", page.GetWords()
                .Where(word => word.BoundingBox.Bottom >= 0 && word.BoundingBox.Top <= page.Height && word.BoundingBox.Left >= 0 && word.BoundingBox.Right <= page.Width)
                .Select(word => word.Text))));
        }

        /// <summary>The text of the one page that carries the title.</summary>
        public static string Page(string text, string title) => text.Split('\n').Single(page => page.Contains(title));
    }
}
