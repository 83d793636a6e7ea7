// Stand-in for CefSharp (not served): the start of the browser engine, its settings, the page's
// loading state, the objects bound for the page's script and the download handler, as xWebView
// calls them. No Chromium stands behind it.
using System;
using System.Collections.Generic;

namespace CefSharp
{
    public enum CefState { Default, Enabled, Disabled }

    public static class Cef
    {
        public static bool IsInitialized { get; private set; }

        // The engine can start once in a process.
        public static bool Initialize(CefSettingsBase settings)
        {
            if (IsInitialized) return false;
            IsInitialized = true;
            return true;
        }
    }

    public class CefSettingsBase
    {
        public string CachePath { get; set; }
        public IDictionary<string, string> CefCommandLineArgs { get; } = new Dictionary<string, string>();
    }

    public class BrowserSettings
    {
        public CefState WebGl { get; set; }
    }

    public class LoadingStateChangedEventArgs : EventArgs
    {
        public LoadingStateChangedEventArgs(bool isLoading) { IsLoading = isLoading; }
        public bool IsLoading { get; }
    }

    // The objects that the page's script reaches by name.
    public class JavascriptObjectRepository
    {
        public Dictionary<string, object> Objects { get; } = new Dictionary<string, object>();

        public void Register(string name, object objectToBind, bool isAsync = false) => Objects[name] = objectToBind;
    }

    public interface IWebBrowser
    {
        string Address { get; set; }
    }

    public interface IBrowser
    {
        bool IsPopup { get; }
        void CloseBrowser(bool forceClose);
    }

    public class DownloadItem
    {
        public string SuggestedFileName { get; set; }
        public bool IsComplete { get; set; }
        public bool IsCancelled { get; set; }
    }

    public interface IBeforeDownloadCallback : IDisposable
    {
        bool IsDisposed { get; }
        void Continue(string downloadPath, bool showDialog);
    }

    public interface IDownloadItemCallback : IDisposable
    {
    }

    public interface IDownloadHandler
    {
        bool CanDownload(IWebBrowser chromiumWebBrowser, IBrowser browser, string url, string requestMethod);
        bool OnBeforeDownload(IWebBrowser chromiumWebBrowser, IBrowser browser, DownloadItem downloadItem, IBeforeDownloadCallback callback);
        void OnDownloadUpdated(IWebBrowser chromiumWebBrowser, IBrowser browser, DownloadItem downloadItem, IDownloadItemCallback callback);
    }
}
