// Stand-in for CefSharp.Wpf (not served): the browser control that xWebView's window holds, and the
// engine's settings. The control loads no page and runs no script, so its loading state never
// changes.
using System;
using System.Windows.Controls;

namespace CefSharp.Wpf
{
    public class CefSettings : CefSettingsBase
    {
    }

    public class ChromiumWebBrowser : ContentControl, IWebBrowser
    {
        public JavascriptObjectRepository JavascriptObjectRepository { get; } = new JavascriptObjectRepository();
        public BrowserSettings BrowserSettings { get; } = new BrowserSettings();
        public IDownloadHandler DownloadHandler { get; set; }

#pragma warning disable CS0067
        public event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged;
#pragma warning restore CS0067

        public string Address { get; set; }

        // No script engine here: the script is not run.
        public void ExecuteScriptAsync(string script)
        {
        }
    }
}
