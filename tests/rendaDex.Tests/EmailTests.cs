using System.Net;
using System.Text;
using configNameSpace;
using Newtonsoft.Json.Linq;
using TestSupport;
using xReportsNamespace;
using Xunit;

namespace rendaDex.Tests
{
    // The e-mail and quote requests go to the mail service that the settings name; here a listener
    // on this machine takes them and answers as the service would.
    [Collection("project")]
    public class EmailTests
    {
        sealed class MailService : IDisposable
        {
            readonly HttpListener listener = new HttpListener();
            readonly HttpStatusCode answer;
            readonly string answerBody;
            public string Path, Body;

            public MailService(HttpStatusCode answer, string answerBody = "")
            {
                this.answer = answer;
                this.answerBody = answerBody;
                var free = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
                free.Start();
                int port = ((IPEndPoint)free.LocalEndpoint).Port;
                free.Stop();
                listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                listener.Start();
                configCommon.baseURL = "http://127.0.0.1:" + port + "/";
                Task.Run(serve);
            }

            async Task serve()
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await listener.GetContextAsync(); }
                    catch { return; }
                    string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    bool mail = context.Request.Url.AbsolutePath == "/mail/sendCAAMail";
                    if (mail)
                    {
                        Path = context.Request.Url.AbsolutePath;
                        Body = body;
                    }
                    // Usage statistics that the request sends on the side are taken and answered OK.
                    context.Response.StatusCode = (int)(mail ? answer : HttpStatusCode.OK);
                    byte[] bytes = Encoding.UTF8.GetBytes(mail ? answerBody : "");
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            }

            public void Dispose()
            {
                listener.Stop();
                configCommon.baseURL = Project.NoServer;
            }
        }

        [Fact]
        public void The_e_mail_to_self_posts_the_project_as_JSON_and_keeps_a_copy_beside_it()
        {
            string path = Project.Open();
            int shown = Screen.Shown.Count;
            using var service = new MailService(HttpStatusCode.OK);

            BuildForEmail.create(path, true);

            Assert.Equal("/mail/sendCAAMail", service.Path);
            Assert.Equal(service.Body, File.ReadAllText(System.IO.Path.ChangeExtension(path, ".json")));
            var payload = JObject.Parse(service.Body);
            Assert.True((bool)payload["selfOnly"]);
            Assert.Equal("Harbour Data Ltd", (string)payload["project"]["Customer"]);
            Assert.Equal("Hall A | Main space", (string)payload["roomPayload"]["1"]["Room"]);
            Assert.Equal(265.66, (double)payload["roomPayload"]["-1"]["totQ"]);
            Assert.Equal(4001080L, (long)payload["container"]["0"]["FlaschenArtikelnummer"]);
            Assert.Equal("889040", (string)payload["nozzles"]["0"]["PartNumber"]);
            Assert.Equal("Riser view", (string)payload["imagePayload"]["1"]["name"]);
            Assert.Equal(new[] { "E-mail request processed." }, Screen.Shown.Skip(shown));
        }

        [Fact]
        public void A_quote_that_the_service_refuses_shows_each_field_error()
        {
            string path = Project.Open();
            int shown = Screen.Shown.Count;
            using var service = new MailService((HttpStatusCode)422,
                "{\"options.0.email\": [\"options.0. Email is required\"], \"options.0.branch\": [\"options.0. Branch is required\", \"Unknown branch\"]}");

            BuildForEmail.create(path, false);

            Assert.False((bool)JObject.Parse(service.Body)["selfOnly"]);
            string nl = Environment.NewLine;
            Assert.Equal(new[] { "Email is required" + nl + "Branch is required" + nl + "Unknown branch" + nl }, Screen.Shown.Skip(shown));
        }

        [Fact]
        public void Any_other_answer_is_reported_with_the_service_text()
        {
            string path = Project.Open();
            int shown = Screen.Shown.Count;
            using var service = new MailService(HttpStatusCode.InternalServerError, "mail queue down");

            BuildForEmail.create(path, true);

            Assert.Equal(new[] { "Unexpected response from server: mail queue down" }, Screen.Shown.Skip(shown));
        }
    }
}
