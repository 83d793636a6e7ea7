using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using configNameSpace;
using BelsaVia;
using BelsaVia.NampedPipe;


namespace xUtiltiesLibrary.Common
{
    /// <summary>
    /// Thread-safe singleton manager that ensures only one xWebView process runs globally.
    /// </summary>
    public static class XWebViewHost
    {
        #region Thread-Safe Fields

        /// <summary>Synchronization object for thread safety</summary>
        private static readonly object lockObject = new object();

        /// <summary>Named mutex to enforce single instance across all processes</summary>
        private static Mutex? instanceMutex = null;

        /// <summary>Current xWebView process</summary>
        private static Process? process = null;

        /// <summary>Current parent window reference</summary>
        private static Window? parentWindow = null;

        /// <summary>Current message handler</summary>
        private static Action<string, string>? messageHandler = null;

        #endregion


        /// <summary>
        /// Create/Start a WebView UI.
        /// Acts as a singleton:
        /// If a previous process is still running, it is killed and restarted.
        /// Uses a named Mutex to guard against a second instance across processes.
        /// </summary>
        /// <param name="owner">Parent window for ownership</param>
        /// <returns>true if window was launched, false if another instance owns the mutex</returns>
        public static bool Start(Window owner, Action<string, string> msgHandler, string windowTitle, string url, string? trackingCode = null, string trackingAction = "R", string revitMutexId = "0")
        {
            // Everything that touches process, mutex, owner or handler runs under this lock, so a
            // restart cannot interleave with CloseProcess.
            lock (lockObject)
            {
                // If process is already running, terminate it to 'restart'
                if (process != null && !process.HasExited)
                {
                    // A running instance is killed and awaited before the mutex is recreated, so
                    // the name can be taken again by this call.
                    process.Kill();
                    process.WaitForExit();
                }

                // The old mutex is dropped here, whether or not the process was still running (it
                // may have exited on its own); otherwise the new Mutex below would be a second
                // handle in this process.
                instanceMutex?.Dispose();
                instanceMutex = null;

                // Try to acquire the mutex
                instanceMutex = new Mutex(true, "Global\\XWebViewHost_SingleInstance"+ (configCommon.revitYear+ revitMutexId), out bool createdNew);

                // createdNew false means another holder of this name exists, in this or another
                // process; this handle is then not the owner.
                if (!createdNew && instanceMutex != null)
                {
                    log.info(log.eApp.vDesign, "XWebViewHost  instanceMutex.Dispose();");
                    instanceMutex.Dispose();
                    instanceMutex = null;

                    //try again
                    instanceMutex = new Mutex(true, "Global\\XWebViewHost_SingleInstance"+ (configCommon.revitYear + revitMutexId), out bool createdNew2);

                    // This branch is taken only when the second attempt also finds the name
                    // already held.
                    if (!createdNew2 && instanceMutex != null)
                    {
                        log.info(log.eApp.vDesign, "XWebViewHost 2nd attempt to instanceMutex.Dispose() failed;");
                        instanceMutex.Dispose();
                        instanceMutex = null;

                        // The handle is disposed before returning, so a later call starts again
                        // from a null mutex.
                        return false; // Cannot start, another instance owns the mutex
                    }
                }

                // Set parent window and message handler
                if (parentWindow != null)
                {
                    parentWindow.Closing -= ParentWindow_Closing;
                }
                XWebViewHost.parentWindow = owner;
                // The owner and handler are set under the lock because MsgRecieved reads them from
                // the pipe thread.
                XWebViewHost.messageHandler = msgHandler;
            }

            // Track usage
            if (!string.IsNullOrEmpty(trackingCode))
            {
                // The object is created only for the side effect of its constructor; the reference
                // is discarded.
                _ = new BelsaVia.Network.Tracking(trackingCode, trackingAction, "Start");
            }

            // Start async server
            NamedPipeServer server = new();
            // The pipe server runs on a thread-pool thread so Start returns without waiting for
            // the first message.
            Task.Run(() =>
            {
                // Each message is routed through MsgRecieved, which re-reads the current owner and
                // handler every time.
                server.server(MsgRecieved);
            });

            // Launch process
            LaunchProcess(server.ProcessId, windowTitle, url);

            // Register cleanup on owner closing
            if (parentWindow != null)
            {
                // The handler is attached once per Start; CloseProcess detaches it, so Start after
                // a close does not add it twice.
                parentWindow.Closing += ParentWindow_Closing;
            }

            // True only means the process was launched; its exit is not watched here.
            return true;
        }

        /// <summary>
        /// Thread-safe process launch.
        /// </summary>
        private static void LaunchProcess(string serverChannel, string windowTitle, string url)
        {
            // Assigning process under the lock keeps IsRunning and WebViewWindowHandle from seeing
            // a half-built Process.
            lock (lockObject)
            {
                process = new Process();

                process.StartInfo.FileName = Path.Combine(configCommon.vikingExePath, "xWebView.exe");
                // Arguments are the pipe id, then quoted title and URL; quotes inside become ' in
                // the title and %22 in the URL so they cannot end the quoted argument early.
                process.StartInfo.Arguments = $" {serverChannel} \"{windowTitle?.Replace("\"", "'")}\" \"{url?.Replace("\"", "%22")}\"";
                process.StartInfo.ErrorDialog = true;
                process.StartInfo.WorkingDirectory = configCommon.vikingExePath;
                process.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
                // UseShellExecute true is needed for ErrorDialog to show a dialog when the exe
                // cannot be started.
                process.StartInfo.UseShellExecute = true;

                log.info(log.eApp.vDesign, "Start  " + process.StartInfo.FileName + process.StartInfo.Arguments);
                // Start throws if the exe is missing; the unstarted process is dropped and the
                // exception is passed on, so the lock is released by unwinding.
                try
                {
                    process.Start();
                }
                catch
                {
                    process = null;
                    throw;
                }
            }
        }

        /// <summary>
        /// Thread-safe message receipt.
        /// </summary>
        private static void MsgRecieved(string msgId, string msgJson)
        {
            Action<string, string>? handler;
            Window? window;

            // Owner and handler are copied under the lock and called outside it, so a handler that
            // calls CloseProcess does not run while the lock is held.
            lock (lockObject)
            {
                window = parentWindow;
                handler = messageHandler;
            }

            if (window != null)
            {
                // Invoke blocks the pipe thread until the handler finishes on the UI thread, so
                // messages are handled one at a time in order.
                window.Dispatcher.Invoke(() =>
                {
                    handler?.Invoke(msgId, msgJson);
                });
            }
            else
            {
                // With no owner, the handler runs on the pipe thread itself.
                handler?.Invoke(msgId, msgJson);
            }
        }

        /// <summary>
        /// Cleanup handler for parent window closing.
        /// </summary>
        private static void ParentWindow_Closing(object? sender, CancelEventArgs e)
        {
            // Closing the owner also closes the web view and releases the mutex.
            CloseProcess();
        }


        /// <summary>
        /// Thread-safe process app close with proper cleanup.
        /// </summary>
        public static void CloseProcess()
        {
            lock (lockObject)
            {

                if (process != null && !process.HasExited)
                {
                    // CloseMainWindow only asks the window to close; it does not wait or kill.
                    process.CloseMainWindow();
                }

                if (parentWindow != null)
                {
                    parentWindow.Closing -= ParentWindow_Closing;
                    parentWindow = null;
                }

                messageHandler = null;

                // Release domain mutex
                if (instanceMutex != null)
                {
                    // ReleaseMutex throws if the current thread does not own the mutex, so this
                    // must run on the thread that created it in Start.
                    instanceMutex.ReleaseMutex();
                    instanceMutex.Dispose();
                    instanceMutex = null;
                }

                // The reference is cleared even if the process is still shutting down, so
                // IsRunning reports false immediately.
                process = null;
            }
        }

        /// <summary>
        /// Thread-safe process app close with proper cleanup.
        /// </summary>
        private static void ForceCloseProcess()
        {
            lock (lockObject)
            {
                if (process != null && !process.HasExited)
                {
                    try
                    {
                        // A polite close is tried first; Kill follows only if the process has not
                        // exited after one second.
                        process.CloseMainWindow();

                        // Give it a moment to close gracefully
                        if (!process.WaitForExit(1000))
                        {
                            // If it doesn't close, kill it
                            process.Kill();
                            log.info(log.eApp.vDesign, "XWebView process forcefully terminated");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure while closing is logged and swallowed so the rest of the
                        // cleanup still runs.
                        log.info(log.eApp.vDesign, "Error closing XWebView process: " + ex.Message);
                    }
                }

                if (parentWindow != null)
                {
                    parentWindow.Closing -= ParentWindow_Closing;
                    parentWindow = null;
                }

                messageHandler = null;

                // Release domain mutex
                if (instanceMutex != null)
                {
                    // Release can fail when called from a thread that does not own the mutex;
                    // Dispose is then skipped too.
                    try
                    {
                        instanceMutex.ReleaseMutex();
                        instanceMutex.Dispose();
                    }
                    catch
                    {
                        // Mutex might be owned by another thread, ignore
                    }
                    // The field is cleared whether or not release succeeded.
                    instanceMutex = null;
                }

                process = null;
            }
        }


        /// <summary>
        /// Gets the current window handle (thread-safe)
        /// </summary>
        public static nint WebViewWindowHandle
        {
            get
            {
                lock (lockObject)
                {
                    if (process is not null && !process.HasExited)
                        return process.MainWindowHandle;
                    // Zero is returned when nothing runs; MainWindowHandle is also zero while the
                    // window is not created yet.
                    return (nint)0;
                }
            }
        }

        /// <summary> Check if the WebView UI is currently running (thread-safe).</summary>
        public static bool IsRunning
        {
            get
            {
                lock (lockObject)
                {
                    // A process that failed to start is not kept, so HasExited is only read on a
                    // started process.
                    return process is not null && !process.HasExited;
                }
            }
        }

        /// <summary>
        /// Deserialize JSON message to specified type
        /// </summary>
        public static T? DeserializeMessage<T>(string msgJson) where T : class
        {
            // ExpandoObjectConverter lets object-typed members in T come back as ExpandoObject
            // instead of JObject.
            var converter = new ExpandoObjectConverter();
            return JsonConvert.DeserializeObject<T>(msgJson, converter);
        }

    }
}// end namespace
