using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Newtonsoft.Json;

using configNameSpace;

namespace BelsaVia.Network
{
    public static class http // single shared client for this type
    {
        private static HttpClient CreateClient()
        {
            var handler = new HttpClientHandler();

            // Enables gzip/deflate decompression automatically
            if (handler.SupportsAutomaticDecompression)
                handler.AutomaticDecompression =
                    System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate;

            var client = new HttpClient(handler)
            {
                // default timeout; you still specify per-call in your wrapper if needed
                Timeout = TimeSpan.FromMilliseconds(60000)
            };

            return client;
        }

        // One client per process, reused safely for many requests.
        private static readonly HttpClient _client = CreateClient();
        
        

        // ---- your public API ----

        public static string get(string uri)
        {
            var retStr = "";
            try
            {
                retStr = _client.GetStringAsync(uri).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                string str = "http.get error" + uri + ":" + ex.Message;
                log.warn(log.eApp.BelsaVia, str);
            }

            return retStr;
        }

        public static int getFile(string uri, string filePath)
        {
            try
            {
                if (System.IO.File.Exists(filePath))
                {
                    System.IO.File.Delete(filePath);
                }

                var wc = new WebDownload(10000);
                wc.DownloadFile(uri, filePath);
                if (new System.IO.FileInfo(filePath).Length == 0)
                {
                    return 1;
                }

                return 0;
            }
            catch (System.Exception ex)
            {
                log.fatal(log.eApp.BelsaVia, "Count not download file:" + uri, false);
                log.fatal(log.eApp.BelsaVia,
                          "Count not download Error:Type=" + ex.GetType().FullName
                                                           + ", StackTrace=" + ex.StackTrace
                                                           + (ex.InnerException != null
                                                                  ? ", InnerException=" + ex.InnerException
                                                                  : ""), false);
                return 1;
            }
        }

        public static int getFileFromEnvOrDownload(string envVarName,
                                                   string  fileName,
                                                   string  serverUri,
                                                   string  destFilePath)
        {
            // Check for environment variable override
            string envPath = Environment.GetEnvironmentVariable(envVarName);
            if (envPath != null)
            {
                var envPathUpper = envPath.ToUpper();
                // Strip file:/// prefix if present (used for network/mapped paths)
                var normalizedPath = envPathUpper.StartsWith("FILE:///") && envPathUpper.EndsWith("//")
                                         ? envPath.Substring("file:///".Length)
                                         : envPath;

                // Normalize forward slashes to backslashes (Windows path format)
                try
                {
                    normalizedPath = System.IO.Path.GetFullPath(normalizedPath.Replace('/', '\\'));
                }
                catch (Exception pathEx)
                {
                    log.warn(log.eApp.BelsaVia,
                             "Could not normalize env override path: " + normalizedPath + ". Error: " + pathEx.Message);
                }

                // Validate directory exists to prevent crashes with invalid paths
                if (DirectoryExistsTimeout(normalizedPath, 10))
                {
                    var sourcePath = System.IO.Path.Combine(normalizedPath, fileName);
                    if (FileExistsTimeout(sourcePath, 10))
                    {
                        try
                        {
                            if (System.IO.File.Exists(destFilePath))
                            {
                                System.IO.File.Delete(destFilePath);
                            }
                            System.IO.File.Copy(sourcePath, destFilePath);
                            return 0;
                        }
                        catch (Exception ex)
                        {
                            log.fatal(log.eApp.BelsaVia,
                                     "Could not copy file from env override path:" + sourcePath + " Error:" + ex.Message,
                                     false);
                            return 1;
                        }
                    }
                }
                else
                {
                    log.fatal(log.eApp.BelsaVia,
                              envVarName + " evironment variable is not a valid directory\n"
                              + envVarName + " =" + envPath + "\n"
                              + envVarName + " must either be a valid existing directory path, or of the form file:///c://temp// \nEnsure all of the '/' are correct.\nNo changes will be applied.",
                              true);
                    return 3;
                }
            }

            // Fall back to download
            return getFile(serverUri, destFilePath);
        }

        private static bool DirectoryExistsTimeout(string path, int timeoutSeconds = 15)
        {
            try
            {
                var task = Task.Run(() => Directory.Exists(path));
                if (task.Wait(TimeSpan.FromSeconds(timeoutSeconds)))
                {
                    return task.Result;
                }
                
                log.warn(log.eApp.BelsaVia, $"Directory existence check timed out after {timeoutSeconds} seconds for path: {path}. Assuming directory does NOT exist.");
                return false;
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.BelsaVia, $"Directory existence check failed for path: {path}. Error: {ex.Message}. Assuming directory does NOT exist.");
                return false;
            }
        }

        private static bool FileExistsTimeout(string path, int timeoutSeconds = 15)
        {
            try
            {
                var task = Task.Run(() => File.Exists(path));
                if (task.Wait(TimeSpan.FromSeconds(timeoutSeconds)))
                {
                    return task.Result;
                }

                log.warn(log.eApp.BelsaVia, $"File existence check timed out after {timeoutSeconds} seconds for path: {path}. Assuming file does NOT exist.");
                return false;
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.BelsaVia, $"File existence check failed for path: {path}. Error: {ex.Message}. Assuming file does NOT exist.");
                return false;
            }
        }

        public static int downloadFile(string uri, string filePath)
        {
            try
            {
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }

                var info = new FileInfo(filePath);
                uri = uri + "?file=" + Uri.EscapeDataString(info.Name);
                using (var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(30000)))
                using (var resp = _client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cts.Token)
                                .GetAwaiter().GetResult())
                {
                    resp.EnsureSuccessStatusCode();
                    using (var stream = resp.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                    using (var fs = File.Create(filePath))
                    {
                        stream.CopyTo(fs);
                    }
                }

                if (new System.IO.FileInfo(filePath).Length == 0)
                {
                    return 1;
                }

                return 0;
            }
            catch (System.Exception ex)
            {
                log.fatal(log.eApp.vListImportPdf, "Could not download file:" + uri, true);
                log.fatal(log.eApp.vListImportPdf, "Could not download Error:" + ex.Message, true);
                return 1;
            }
        }

        public class WebDownload
        {
            public int Timeout { get; set; }

            public WebDownload()
                : this(60000) { }

            public WebDownload(int timeout)
            {
                Timeout = timeout;
            }

            public void DownloadFile(string address, string fileName)
            {
                using (var cts = new CancellationTokenSource(Timeout))
                {
                    // strictly GET, reads headers first, then streams content
                    using (var req = new HttpRequestMessage(HttpMethod.Get, address))
                    using (var resp = http._client
                                             .SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token)
                                             .GetAwaiter()
                                             .GetResult())
                    {
                        resp.EnsureSuccessStatusCode(); // throws if !IsSuccessStatusCode

                        using (var stream = resp.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                        using (var fs = new FileStream(fileName,
                                                       FileMode.Create,
                                                       FileAccess.Write,
                                                       FileShare.None))
                        {
                            stream.CopyTo(fs);
                        }
                    }
                }
            }
        }

        public static int uploadFileW(string uri, string filePath, out string path, out string errMsg)
        {
            errMsg = "";
            path   = "";
            try
            {
                var info = new System.IO.FileInfo(filePath);
                if (info.Length == 0)
                {
                    errMsg = "File is empty. Please select a .fab file.";
                    return 1;
                }
                byte[] responseBytes;

                using (var content = new MultipartFormDataContent())
                {
                    var fileBytes = new ByteArrayContent(System.IO.File.ReadAllBytes(filePath));
                    fileBytes.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                    content.Add(fileBytes, "file", info.Name);

                    using (var resp = _client.PostAsync(uri, content).GetAwaiter().GetResult())
                    {
                        resp.EnsureSuccessStatusCode();
                        responseBytes = resp.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                    }
                }

                path = Encoding.Default.GetString(responseBytes);
                return 0;
            }
            catch (System.Exception ex)
            {
                log.fatal(log.eApp.vListImportPdf, "Could not upload file:" + uri, true);
                log.fatal(log.eApp.vListImportPdf, "Could not upload Error:" + ex.Message, true);
                errMsg = "Error:" + ex.Message;
                return 1;
            }
        }

        public static int uploadFile(string uri, string filePath, out string path, out string errMsg)
        {
            return uploadMultipart(uri, filePath, out path, out errMsg);
        }

        public static int uploadFile_slic(string uri, string filePath, out string path, out string errMsg)
        {
            return uploadMultipart(uri, filePath, out path, out errMsg);
        }

        private static int uploadMultipart(string uri, string filePath, out string path, out string errMsg)
        {
            errMsg = "";
            path = "";

            try
            {
                var info = new System.IO.FileInfo(filePath);
                if (info.Length == 0)
                {
                    errMsg = "File is empty. Please select a .pdf file.";
                    return 1;
                }

                string boundary = "----WebKitFormBoundary" + DateTime.Now.Ticks.ToString("x");
                byte[] beginBytes = Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");
                byte[] endBytes = Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n");

                string headerTemplate = string.Format(
                    "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\n" +
                    "Content-Type: application/pdf\r\n\r\n",
                    "filename", info.Name);

                byte[] header = Encoding.UTF8.GetBytes(headerTemplate);
                byte[] fileBytes = System.IO.File.ReadAllBytes(filePath);

                byte[] payload;
                using (var ms = new System.IO.MemoryStream())
                {
                    ms.Write(beginBytes, 0, beginBytes.Length);
                    ms.Write(header, 0, header.Length);
                    ms.Write(fileBytes, 0, fileBytes.Length);
                    ms.Write(endBytes, 0, endBytes.Length);
                    payload = ms.ToArray();
                }

                using (var content = new ByteArrayContent(payload))
                {
                    content.Headers.ContentType =
                        MediaTypeHeaderValue.Parse("multipart/form-data; boundary=" + boundary);

                    using (var resp = _client.PostAsync(uri, content).GetAwaiter().GetResult())
                    {
                        resp.EnsureSuccessStatusCode();
                        path = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    }
                }

                return 0;
            }
            catch (System.Exception ex)
            {
                log.fatal(log.eApp.vListImportPdf, "Could not upload file:" + uri, true);
                log.fatal(log.eApp.vListImportPdf, "Could not upload Error:" + ex.Message, true);
                errMsg = "Error:" + ex.Message;
                return 1;
            }
        }
    }
}
