/*
 * Receives events raised from the page's JavaScript, serializes each event argument to JSON and
 * forwards it over the named pipe under a short channel tag chosen by event name; unlisted event
 * names are only logged.
 */
using System.Windows.Forms;
using Newtonsoft.Json;
using BelsaVia;
using BelsaVia.NampedPipe;

namespace xWebView
{
    class AsyncJavascriptBindingClass
    {
        private NamedPipeClient client;

        public AsyncJavascriptBindingClass(NamedPipeClient client)
        {
            log.info(log.eApp.xWebView, "AsyncJavascriptBindingClass construct");
            this.client=client;
        }
        /// <summary>
        /// Shared by all instances and by the loadFamily, textevent and showFamilies branches, so a
        /// payload is skipped only when it equals the last one recorded by any of those three.
        /// </summary>
        static string lastJson = "";

        public void raiseEvent(string eventName, dynamic eventArg1)
        {
            log.info(log.eApp.xWebView, "Recieved event :"+eventName);

            if(eventName == "numberevent") { return; }
            if(eventName == "loadFamily")
            {
                string json = JsonConvert.SerializeObject(eventArg1);
                if(json!=lastJson) client.send("shs",json);    // shared parameter shortcut json
                lastJson = json;
            }
            if(eventName == "cynotorCatalog")
            {
                string json = JsonConvert.SerializeObject(eventArg1);
                // Always sent and never recorded in lastJson.
                client.send("cynotor",json );    // valve serial number selected
            }

            if(eventName == "textevent" )
            {
                string json = JsonConvert.SerializeObject(eventArg1);
                // The tag includes a trailing space.
                if(json != lastJson) client.send("vc ", json);    // valve config json
                lastJson=json;
            }
            if(eventName == "showFamilies")
            {
                string json = JsonConvert.SerializeObject(eventArg1);
                if(json != lastJson) client.send("pl ", json);     // product library json
                lastJson=json;
            }
        }
    }
}
