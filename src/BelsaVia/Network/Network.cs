using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BelsaVia.Network
{
    public static class Network
    {
        // Shared HttpClient instance to avoid socket exhaustion
        private static readonly HttpClient _client = CreateClient();

        private static HttpClient CreateClient()
        {
            var handler = new HttpClientHandler();

            // enable automatic decompression if available
            if (handler.SupportsAutomaticDecompression)
                handler.AutomaticDecompression =
                    DecompressionMethods.GZip | DecompressionMethods.Deflate;

            var client = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromMilliseconds(15000)
            };

            return client;
        }

        /// <summary>
        ///     Returns the response body, or null on failure.
        /// </summary>
        private static string send(string uri,
                           HttpContent content,
                           string logPrefix,
                           out HttpStatusCode respCode)
        {
            return send(uri, content, logPrefix, out respCode, out _);
        }

        // overload that also returns the error message
        private static string send(string uri,
                            HttpContent content,
                            string logPrefix,
                            out HttpStatusCode respCode,
                            out string errMessage)
        {
            respCode = HttpStatusCode.MultipleChoices;
            errMessage = "";

            try
            {
                var request = new HttpRequestMessage(HttpMethod.Post, uri)
                {
                    Content = content
                };

                // mirror standard headers
                request.Headers.Add("Cache-Control", "no-cache");
                request.Headers.Add("Accept", "*/*");

                var resp = _client
                          .SendAsync(request)
                          .GetAwaiter().GetResult();
                try
                {
                    respCode = resp.StatusCode;

                    Task<string> asyncStr = resp.Content.ReadAsStringAsync();
                    respCode = resp.StatusCode;

                    var s = asyncStr.GetAwaiter().GetResult();
                    if (!resp.IsSuccessStatusCode)
                    {
                        log.info(log.eApp.BelsaVia,
                                 logPrefix + " exception:" + s);
                    }

                    return s;
                }
                finally
                {
                    resp.Dispose();
                }
            }
            catch (Exception ex)
            {
                errMessage = logPrefix + " failed:" + ex.Message;
                log.warn(log.eApp.BelsaVia, errMessage);
                return null;
            }
        }

        public static string post(string uri,
                            string payload,
                            out HttpStatusCode respCode,
                            bool encodingUTF8 = false)
        {
            return post(uri, payload, out respCode, out _, encodingUTF8);
        }

        public static string post(string  uri,
                           string  payload,
                           out HttpStatusCode respCode,
                           out string errMessage,
                           bool encodingUTF8 = false)
        {
            respCode = HttpStatusCode.MultipleChoices;
            errMessage = "";

            if (Environment.MachineName.Contains("BUILD"))
                return "";

            // pick encoding
            var encoding = encodingUTF8 ? Encoding.UTF8 : Encoding.ASCII;
            var byteArray = encoding.GetBytes(payload);

            var content = new ByteArrayContent(byteArray);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

            return send(uri, content, "Network.post", out respCode, out errMessage);
        }

        public static string postFiles(string                              uri,
                                out HttpStatusCode         respCode,
                                Dictionary<string, string> nvc)
        {
            var mpContent = new MultipartFormDataContent();

            try
            {
                foreach (var key in nvc.Keys)
                {
                    // open each file and attach
                    var stream = File.OpenRead(nvc[key]);
                    var fileContent = new StreamContent(stream);
                    fileContent.Headers.TryAddWithoutValidation("Content-Type", "file");

                    // key = form field name, nvc[key] = local path
                    mpContent.Add(fileContent, key, nvc[key]);
                }

                return send(uri, mpContent, "Network.postFiles", out respCode);
            }
            finally
            {
                mpContent.Dispose();
            }
        }

        public static void postAsync(string uri,
                              string payload)
        {
            new Thread(() =>
                {
                    new BackgroundPost(uri,
                                 payload);
                    return;
                })
               .Start();
        }
    }

    // simple launcher for background post
    public class BackgroundPost
    {
        public BackgroundPost(string  uri,
                 string  payload)
        {
            if (Environment.MachineName.Contains("BUILD"))
                return;

            Network.post(uri,
                         payload,
                         out HttpStatusCode _,
                         encodingUTF8: false);
        }
    }
}
