using System.Net;
using System.Net.Sockets;
using System.Text;
using vListReports.optimizer;
using vListReports.reports.common;
using Xunit;

namespace vlistreports.Tests
{
    [Collection("database")]
    public class LabelTests
    {
        // The labels job of the hand-made project: its files in the output folder.
        static string labels(Action<Options> set = null)
        {
            string project = Jobs.Project();
            Options.read(Jobs.WriteOptions(project, Options.eReportType.Labels, options => { options.doWeldLabels = 1; options.doThreadLabels = 1; set?.Invoke(options); }));
            vListReports.App.process();
            return Jobs.Output(project) + "Warehouse 7";
        }

        [Fact]
        public void The_labels_job_writes_zebra_labels_previews_and_nice_label_jobs()
        {
            string files = labels();

            string zpl = File.ReadAllText(files + "_wld_labels.lbl");
            Assert.StartsWith("^XA", zpl);
            Assert.Contains("W1.3", zpl);
            Assert.Contains("15' - 0\"", zpl);
            Assert.Contains("^XA", File.ReadAllText(files + "_thd_labels.lbl"));
            Assert.Contains("<!DOCTYPE html>", File.ReadAllText(files + "_wld_lbl_preview.html"));
            Assert.Contains("<!DOCTYPE html>", File.ReadAllText(files + "_thd_lbl_preview.html"));
            Assert.Contains("<variable name='label_type'>welded</variable>", File.ReadAllText(files + "_NICE_W.XML"));
            Assert.Contains("<variable name='label_type'>threaded</variable>", File.ReadAllText(files + "_NICE_T.XML"));
        }

        [Fact]
        public void A_print_range_writes_the_welded_labels_of_that_range()
        {
            string files = labels(options => { options.doWeldRange = 1; options.wFrom = 3; options.wTo = 4; });

            Assert.Equal(2, File.ReadAllText(files + "_wld_labels.lbl").Split("^XZ").Length - 1);
            Assert.Equal(2, File.ReadAllText(files + "_NICE_W.XML").Split("<IT_LABEL_DATA>").Length - 1);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void On_the_company_network_the_nice_label_jobs_are_posted_to_the_label_server(bool fabricationJob)
        {
            labels(options => { if (fabricationJob) { options.source = Options.eSource.vFab; options.vfm_project_gid = Guid.NewGuid(); } });
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            Options.opt.niceLabelServer = "127.0.0.1";
            Options.opt.niceLabelPort = ((IPEndPoint)server.LocalEndpoint).Port;
            var received = Task.Run(() => Enumerable.Range(0, 2).Select(_ => serve(server)).ToList());
            string domain = Environment.GetEnvironmentVariable("USERDNSDOMAIN");
            Environment.SetEnvironmentVariable("USERDNSDOMAIN", "EXAMPLECORP.LOCAL");
            try
            {
                Assert.Equal(0, NiceLabels.print_nice_labels());
            }
            finally
            {
                Environment.SetEnvironmentVariable("USERDNSDOMAIN", domain);
            }

            Assert.True(received.Wait(TimeSpan.FromSeconds(20)));
            server.Stop();
            Assert.StartsWith("POST /endpoint HTTP/1.1", received.Result[0]);
            Assert.Contains("<variable name='label_type'>welded</variable>", received.Result[0]);
            Assert.Contains("<variable name='label_type'>threaded</variable>", received.Result[1]);
        }

        [Fact]
        public void Off_the_company_network_no_label_job_is_sent()
        {
            labels();
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            Options.opt.niceLabelServer = "127.0.0.1";
            Options.opt.niceLabelPort = ((IPEndPoint)server.LocalEndpoint).Port;

            Assert.Equal(-1, NiceLabels.print_nice_labels());

            Thread.Sleep(200);
            Assert.False(server.Pending());
            server.Stop();
        }

        // Reads one request and answers it, as the label server does, closing the connection.
        static string serve(TcpListener server)
        {
            using var client = server.AcceptTcpClient();
            var stream = client.GetStream();
            var request = new StringBuilder();
            var buffer = new byte[8192];
            int read;
            while (!request.ToString().Contains("</NICELABEL_JOB>") && (read = stream.Read(buffer, 0, buffer.Length)) > 0)
                request.Append(Encoding.UTF8.GetString(buffer, 0, read));
            byte[] answer = Encoding.UTF8.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 7\r\nConnection: close\r\n\r\nprinted");
            stream.Write(answer, 0, answer.Length);
            return request.ToString();
        }
    }
}
