/*
 * Runs blocking HTTP calls over one shared client and turns every failure into a return value
 * instead of an exception. The string GET returns "" on error. Both downloads return 0 for a
 * non-empty file and 1 for an empty file or any exception. The ETag download also returns 2 when
 * the server reports no change. The client is built once, with gzip and deflate decoding and a 60
 * second timeout.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using BelsaVia;

namespace utilsNameSpace
{
    internal class http
    {
        /// <summary>
        /// A single static client serves every call, so all requests share its handler, connection
        /// pool and timeout.
        /// </summary>
        private static readonly HttpClient _client = CreateClient();

        static private HttpClient CreateClient()
        {
            var handler = new HttpClientHandler();

            // Decoding is turned on only when the handler supports it; compressed bodies are then
            // decoded before they are read as a string or stream.
            if (handler.SupportsAutomaticDecompression)
            {
                handler.AutomaticDecompression =
                    System.Net.DecompressionMethods.GZip |
                    System.Net.DecompressionMethods.Deflate;
            }

            // 60000 ms sets a 60 second limit on each request made through this client.
            var client = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromMilliseconds(60000)
            };

            return client;
        }

        static public string get(string uri)
        {
            // Starts empty, so any failure, including a non-success status, returns "" rather than
            // null; callers cannot tell an empty body from an error.
            var result = "";

            try
            {
                // Blocks the calling thread until the response arrives; by default GetAsync
                // buffers the whole body first.
                using (var response = _client.GetAsync(uri).GetAwaiter().GetResult())
                {
                    // A status such as 404 or 500 throws here and lands in the catch, which logs
                    // the address with the message.
                    response.EnsureSuccessStatusCode();

                    result = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                }
            }
            catch (Exception e)
            {
                var s = "http.get error" + uri + ":" + e.Message;
                log.warn(log.eApp.revit, s);
            }

            return result;
        }
        
        static public int getFile(string uri, string filePath)
        {
            try
            {
                // Any earlier file is removed first, so a failed download cannot leave the
                // previous copy at this path.
                if (File.Exists(filePath))
                    File.Delete(filePath);

                // The token cancels after 10000 ms, and ResponseHeadersRead returns once the
                // headers arrive, so the body is streamed to disk instead of being held in memory.
                using (var cts = new CancellationTokenSource(10000))
                using (var response = _client
                         .GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cts.Token)
                         .GetAwaiter().GetResult())
                {
                    response.EnsureSuccessStatusCode();

                    using (var stream = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                    using (var fs = new FileStream(filePath, FileMode.Create, FileAccess.Write))
                    {
                        stream.CopyTo(fs);
                    }
                }

                var fileInfo = new FileInfo(filePath);
                // A 0-byte result counts as failure and returns 1; any content returns 0.
                return fileInfo.Length == 0 ? 1 : 0;
            }
            catch (Exception e)
            {
                log.fatal(log.eApp.revit, "Could not download file:" + uri, false);
                log.fatal(log.eApp.revit, "Could not download Error:" + e.Message, false);
                // Every exception returns 1 after two log entries, whether from the delete, a
                // cancelled token or a failed copy.
                return 1;
            }
        }


        /// <summary>
        /// The file at filePath is paired with a side file that holds the server's ETag, so an
        /// unchanged file can be skipped on the next call.
        /// </summary>
        static public int DownloadCachedFile(string url, string filePath)
        {
            // The tag lives beside the file, so data.json gets data.json.etag.
            var etagPath = filePath + ".etag";
            string oldETag = null;

            try
            {
                // The stored tag is sent only when both files exist, so a missing data file forces
                // a full download even if a tag remains.
                if (File.Exists(filePath) && File.Exists(etagPath))
                    oldETag = File.ReadAllText(etagPath).Trim();

                using (var req = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    // TryAddWithoutValidation sends the stored text as is, including its quotes
                    // and any W/ prefix.
                    if (!string.IsNullOrEmpty(oldETag))
                        req.Headers.TryAddWithoutValidation("If-None-Match", oldETag);

                    using (var response = _client
                               .SendAsync(req, HttpCompletionOption.ResponseHeadersRead)
                               .GetAwaiter().GetResult())
                    {
                        if (response.StatusCode == System.Net.HttpStatusCode.NotModified)
                        {
                            log.warn(log.eApp.blender,
                                $"File is already up to date, no need to download: {url} | ETag={oldETag}");
                            // On 304 the existing file is left as it is and its size is not
                            // checked.
                            return 2;
                        }

                        response.EnsureSuccessStatusCode();

                        // The old tag is removed before the body and the new tag is written after
                        // it, so a failed copy leaves no tag for a partial file.
                        if (File.Exists(etagPath))
                            File.Delete(etagPath);

                        using (var stream = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                        using (var fs = new FileStream(filePath, FileMode.Create, FileAccess.Write))
                        {
                            stream.CopyTo(fs);
                        }

                        // Without an ETag header no tag is saved, so the next call downloads in
                        // full again; the tag text keeps its quotes, matching what If-None-Match
                        // sends back.
                        if (response.Headers.ETag != null)
                            File.WriteAllText(etagPath, response.Headers.ETag.ToString());
                    }
                }

                var fi = new FileInfo(filePath);
                return fi.Length == 0 ? 1 : 0;
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.blender, "Could not download file: " + url, false);
                log.fatal(log.eApp.blender, "Download error: " + ex.Message, true);
                return 1;
            }
        }
    }
}
