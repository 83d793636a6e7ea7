using configNameSpace;
using ElvoLix;
using TestSupport;
using UglyToad.PdfPig;
using xReportsNamespace;
using Xunit;

namespace rendaDex.Tests
{
    [Collection("project")]
    public class SubmittalTests
    {
        [Fact]
        public void The_PDF_submittal_holds_the_projects_values_under_the_company_address()
        {
            string path = Project.Open();
            File.WriteAllText(configCAA.CompanyInfoFilePath, "{\"Company\": \"Fireside Engineering\", \"City\": \"Springfield\", \"State\": \"IL\"}");

            submittalPDF.create(path);

            using var pdf = PdfDocument.Open(Path.ChangeExtension(path, ".pdf"));
            string text = string.Join("\n", pdf.GetPages().Select(p => string.Join(" ", p.GetWords().Select(w => w.Text))));
            Assert.Contains("Fireside Engineering", text);
            Assert.Contains("Springfield, IL", text);
            Assert.Contains("Harbour Data Ltd", text);
            Assert.Contains("Server Hall North", text);
            // The room's part with its volume in cubic feet and its agent in pounds, the cylinders
            Assert.Contains("Hall A | Main space", text);
            Assert.Contains("8,828.75", text);
            Assert.Contains("265.66", text);
            Assert.Contains("4001080", text);
            Assert.Contains("Image: Riser view", text);
        }

        [Fact]
        public void The_PDF_zone_table_heads_the_required_then_the_requested_containers_as_its_rows_give_them()
        {
            string path = Project.Open("INSERT INTO selneRix VALUES (2, 'Zone 2', 100.0, 50.0, 50.0, 18, 2, 50.0, 0.0, '', '', NULL);");

            submittalPDF.create(path);

            using var pdf = PdfDocument.Open(Path.ChangeExtension(path, ".pdf"));
            string text = string.Join("\n", pdf.GetPages().Select(p => string.Join(" ", p.GetWords().Select(w => w.Text))));
            // The labels' first line, then zone 2's row: 18 containers required, 2 requested.
            Assert.Contains("Id Zone Volume Required Required Requested Calculated", text);
            Assert.Contains("2 Zone 2 3,531.50 110.23 18 2 ", text);
        }

        [Fact]
        public void The_HTML_submittal_fills_the_templates_sections_with_the_projects_values()
        {
            string path = Project.Open();

            submittalHtml.create(path, false);

            string html = File.ReadAllText(Path.ChangeExtension(path, ".html"));
            Assert.DoesNotMatch("%[A-Z_]+%", html);
            Assert.Contains("<td>Harbour Data Ltd</td>", html);
            Assert.Contains("<td>P-4711</td>", html);
            Assert.Contains("<tr><td>Hall A | Main space</td><td>32.81</td><td>26.25</td><td>10.25</td><td>8,828.75</td>", html);
            Assert.Contains("<tr><td>1</td><td>2</td><td>2</td><td>9.84</td><td>+X</td><td>Manifold</td>", html);
            Assert.Contains("<h3> Image name: Riser view</h3>", html);
        }

        [Fact]
        public void In_metric_units_the_HTML_submittal_names_a_pipe_by_its_nominal_diameter()
        {
            string path = Project.Open("INSERT INTO Rohrnetz VALUES (2, 4, 50, 1.0, 903, 1003, 0, 2.0, 'Sch40', 0, 60.0, 0.0005);" +
                "INSERT INTO RohrnetzEx VALUES (2, 4, 6);");
            ConvertMetricImperialCAA.convertMetricImperialCAA.setImperialMetric(false, false);
            try
            {
                submittalHtml.create(path, false);
            }
            finally
            {
                ConvertMetricImperialCAA.convertMetricImperialCAA.setImperialMetric(true, false);
            }
            // The pipe and fitting list names the capped pipe of DN 50 by that size.
            Assert.Contains("<tr><td>2</td><td>4</td><td> 50</td><td>1</td>", File.ReadAllText(Path.ChangeExtension(path, ".html")));
        }

        [Fact]
        public void The_unit_system_set_in_the_settings_gives_the_HTML_submittal_its_units()
        {
            string path = Project.Open();
            table.config.massSystem = (int)ConvertMetricImperialCAA.convertMetricImperialCAA.eMassSystemType.Metric;
            try
            {
                submittalHtml.create(path, false);
            }
            finally
            {
                table.config.massSystem = (int)ConvertMetricImperialCAA.convertMetricImperialCAA.eMassSystemType.Imperial;
            }
            string html = File.ReadAllText(Path.ChangeExtension(path, ".html"));
            // The room's part in metres and cubic metres.
            Assert.Contains("<tr><td>Hall A | Main space</td><td>10</td><td>8</td><td>3.12</td><td>250</td>", html);
        }

        [Fact]
        public void The_HTML_submittal_names_a_pipe_end_without_a_nozzle_a_cap()
        {
            string path = Project.Open("INSERT INTO Rohrnetz VALUES (2, 4, 25, 1.0, 903, 1003, 0, 2.0, 'Sch40', 0, 60.0, 0.0005);" +
                "INSERT INTO RohrnetzEx VALUES (2, 4, 6);");

            submittalHtml.create(path, false);

            string html = File.ReadAllText(Path.ChangeExtension(path, ".html"));
            Assert.Matches("<tr><td>2</td><td>4</td>(<td>[^<]*</td>){4}<td>Cap</td>", html);
        }

        [Fact]
        public void The_HTML_submittal_lists_a_room_that_no_zone_holds()
        {
            string path = Project.Open("INSERT INTO Raeume VALUES (2, 'Store', 40.0, NULL);" +
                "INSERT INTO Raumteile VALUES (2, 'Store', 'Main space', 5.0, 4.0, 2.0, 40.0, 0.0, 0.0, 0.0, 0.0, 40.0);" +
                "INSERT INTO Druckausgleich VALUES ('Store', 10, 500.0, 500.0, 40.0, 50.0, 60.0, 70.0, 0.6, 12.0, 58.5, 30.0);");

            submittalHtml.create(path, false);

            Assert.Contains("<tr><td>Store | Main space</td>", File.ReadAllText(Path.ChangeExtension(path, ".html")));
        }

        [Fact]
        public void Without_its_template_the_HTML_submittal_is_not_written_and_the_user_is_told()
        {
            string path = Project.Open();
            string template = configCAA.zenvizoDesignManagerTemplates + "submittal2.html";
            int shown = Screen.Shown.Count;
            File.Move(template, template + ".away");
            try
            {
                submittalHtml.create(path, false);
            }
            finally
            {
                File.Move(template + ".away", template);
            }

            Assert.False(File.Exists(Path.ChangeExtension(path, ".html")));
            Assert.Equal(new[] { "The report template was not found :" + template }, Screen.Shown.Skip(shown));
        }

        // The hydraulic program's direction codes are printed as the same axis in both reports.
        [Theory]
        [InlineData(6, "+X")]
        [InlineData(4, "-X")]
        [InlineData(8, "+Y")]
        [InlineData(2, "-Y")]
        [InlineData(9, "+Z")]
        [InlineData(3, "-Z")]
        [InlineData(5, "")]
        public void Both_reports_name_a_pipe_direction_alike(long code, string axis)
        {
            Assert.Equal(axis, submittalHtml.getDirectionString(code));
            Assert.Equal(axis, submittalPDF.getDirectionString(code));
        }

        [Fact]
        public void The_manifold_list_replaces_superseded_parts_lists_pipe_last_and_doubles_for_a_connected_reserve()
        {
            Project.Open();
            var lines = ManifoldBomRules.build();

            Assert.Equal(new[] { "28634", "Pipe", "24196W/B" }, lines.Select(l => l.PartNumber));
            // two brackets a cylinder
            Assert.Equal(new[] { 1.0, 2.0, 4.0 }, lines.Select(l => l.Quantity));

            Project.Open("UPDATE viking SET bom_reserve = 1;");
            Assert.Equal(new[] { 2.0, 4.0, 8.0 }, ManifoldBomRules.build().Select(l => l.Quantity));
        }

        [Fact]
        public void The_bill_of_materials_suffixes_a_reducer_with_its_orifice_in_thousandths_of_an_inch()
        {
            // A 2.5 mm orifice feeding a DN 50 pipe is 0.098 in.
            Project.Open("INSERT INTO Rohrnetz VALUES (3, 4, 25, 2.5, 906, 1020, 0, 2.0, 'Sch40', 0, 60.0, 0.0);" +
                "INSERT INTO Rohrnetz VALUES (4, 5, 50, 1.0, 903, 1003, 0, 2.0, 'Sch40', 0, 60.0, 0.0);");
            EvraRen.ProductCatalog.init("OXEO");
            EvraRen.ProductCatalog.productCatalog.createBillOfMaterial();
            Assert.Contains("25012-0098", EvraRen.ProductCatalog.productCatalog.bom.Select(b => b.partNumber));
        }

        [Fact]
        public void A_manual_lockout_valve_is_not_taken_for_the_pilot_line_lockout()
        {
            Project.Open("UPDATE viking SET bom_lockout_valve = 2;");
            Assert.True(table.velriRix.mechanicalLockoutRequired);
            Assert.False(table.velriRix.usePilotLineLockout);
        }
    }
}
