using BelsaVia.NampedPipe;
using Xunit;

namespace xWebView.Tests
{
    public class PipeTests
    {
        // The page's events reach the add-in's pipe server, each under its message id; a selection
        // that repeats the last one is not sent again, a catalogue pick always is, and other events
        // send nothing.
        [Fact]
        public void Page_events_reach_the_add_in_as_pipe_messages()
        {
            var received = new List<string>();
            var server = new NamedPipeServer();
            var serving = Task.Run(() => server.server((id, json) => received.Add(id + json)));
            var client = new NamedPipeClient();
            Assert.True(client.connect(server.ProcessId));

            var page = new AsyncJavascriptBindingClass(client);
            var sprinkler = new Dictionary<string, object> { { "partnumber", "VK102" }, { "type", "Dry" } };
            page.raiseEvent("loadFamily", sprinkler);
            page.raiseEvent("loadFamily", sprinkler);
            page.raiseEvent("cynotorCatalog", new { serial = "S-1" });
            page.raiseEvent("cynotorCatalog", new { serial = "S-1" });
            page.raiseEvent("numberevent", 3);
            page.raiseEvent("textevent", new { summary = new[] { new { description = "Valve Type", name = "Deluge" } } });
            page.raiseEvent("showFamilies", new { category = "Valves", rfa = "" });
            page.raiseEvent("showFamilies", new { category = "Valves", rfa = "" });
            client.send("clo", "FormClosing"); // as the window does when it closes

            Assert.True(serving.Wait(10000));
            Assert.Equal(new[]
            {
                "shs{\"partnumber\":\"VK102\",\"type\":\"Dry\"}",
                "cynotor{\"serial\":\"S-1\"}",
                "cynotor{\"serial\":\"S-1\"}",
                "vc {\"summary\":[{\"description\":\"Valve Type\",\"name\":\"Deluge\"}]}",
                "pl {\"category\":\"Valves\",\"rfa\":\"\"}",
                "cloFormClosing",
            }, received);
        }
    }
}
