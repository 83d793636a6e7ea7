/*
 * Hosts a CefSharp Chromium browser in a WPF window that is set up from command-line arguments.
 * The first argument names both the named pipe and a per-channel cache folder, the second sets the
 * window title, and the third sets the page URL. The constructor initializes Cef. The Loaded
 * handler then connects the pipe, exposes it to page script, loads the page, may inject a script
 * after each load, and restores a saved size and position chosen by URL substrings. Closing the
 * window sends a message over the pipe and saves the position. A nested handler shows a save
 * dialog for downloads.
 */
using System;
using System.Windows;
using System.Windows.Forms;
using CefSharp;
using CefSharp.Wpf;
using BelsaVia;
using BelsaVia.NampedPipe;
using ZenbeRel;
using static BelsaVia.log;
using utilsNameSpace;
using static vDesignData.Messages;

namespace xWebView
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public Window mainWindow;
        string title="Viking ";
        string url = "https://portal.example/";
        /// <summary>
        /// Any channel name containing the substring "no", not only this default, skips the pipe
        /// connection in MainWindow_Loaded.
        /// </summary>
        string serverChannel="no";      // communcation channel with calling application

        public NamedPipeClient client =new NamedPipeClient(); // named pipe to native app

        public MainWindow()
        {
            // Reads the same argument that MainWindow_Loaded later uses as the pipe name, so each
            // channel gets its own cache folder; for example, channel 7 gives a folder name ending
            // in 7.
            string[] args=Environment.GetCommandLineArgs();
            string chanNumber="0";
            if(args.Length>1) chanNumber = args[1];

            CefSettings cefSettings = new CefSettings();
            cefSettings.CachePath = Environment.GetFolderPath(Environment.SpecialFolder
                                     .LocalApplicationData) + @"\VikingCEF" + chanNumber;
            cefSettings.CefCommandLineArgs.Add("enable-webgl", "1");
            cefSettings.CefCommandLineArgs.Add("ignore-gpu-blacklist", "1");
            // Must run before InitializeComponent, because the XAML creates the ChromiumWebBrowser
            // control named Browser.
            Cef.Initialize(cefSettings);

            InitializeComponent();
            
            log.init("xWebView");
            Icon = res.imageSourceIcon("viking1");
            // Connecting the pipe, loading the URL and restoring the position are deferred until
            // the window has loaded.
            Loaded += MainWindow_Loaded;
            log.info(eApp.xWebView, "xWebView initialized");
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            log.info(eApp.xWebView, "xWebView Window_Loaded start");

            try
            {
                string[] args=Environment.GetCommandLineArgs();
                log.info(eApp.xWebView, "xWebView args:" +string.Join(",",args) );
                // Missing arguments leave the field defaults in place, so running with no
                // arguments shows the default URL without a pipe.
                if(args.Length>1) serverChannel = args[1];   // Name of the Named Pipe
                if(args.Length>2) title = args[2];
                if(args.Length>3) url = args[3];         // Web Page to show
                this.Title = title;

                if(!serverChannel.Contains("no"))
                { // pipe to native only on call
                    // A failed connect closes the window before any page is loaded.
                    if(!client.connect(serverChannel))
                    {
                        log.info(eApp.xWebView, "client.connect timeout");
                        Close();
                        return;
                    }
                    log.info(eApp.xWebView, "JavascriptObjectRepository.Register channel:"+ serverChannel);
                    // Registered only after a successful connect, so page script sees this binding
                    // only when a pipe exists; the final true registers it as an async binding.
                    Browser.JavascriptObjectRepository.Register("vikingInsertEventHandler", new AsyncJavascriptBindingClass(client), true);
                }
                log.info(eApp.xWebView, "URL:"+url);
                Browser.BrowserSettings.WebGl = CefState.Enabled;
                Browser.Address = url;
                if(title.Contains("Related Products"))
                {
                    // The handler fires on every loading-state change. It reads the script file
                    // each time but runs it only once loading has finished, so it runs again after
                    // every navigation.
                    Browser.LoadingStateChanged += (object sender_,LoadingStateChangedEventArgs args_) =>
                    { 
                        try
                        {
                            string support=@".\data\viking.js";
                            if(title.Contains("ASC Related Products")) support = config.zenvizoSupportDataASC;
                            log.info(eApp.xWebView, "Using script:" + support);
                            // A missing file throws here and is reported through msgBox by the
                            // catch below, while an empty file is logged as fatal.
                            string script = System.IO.File.ReadAllText(support);
                            if(script.Length==0) { log.fatal(eApp.xWebView, "Could not load :"+ support,true); return; }
                            if(!args_.IsLoading) Browser.ExecuteScriptAsync(script);
                        }
                        catch(Exception ex) { new msgBox("Error loading:" + ex.Message, MessageBoxButtons.OK, MessageBoxIcon.Asterisk); }
                    };
                }

                // Runs after url has been assigned, because the saved-position key is chosen from
                // URL substrings.
                getWindowPosition();
                Visibility = Visibility.Visible;
                WindowStyle = System.Windows.WindowStyle.SingleBorderWindow;
                var handler = new DownloadHandler(this);
                Browser.DownloadHandler = handler;
            }
            catch(Exception ex)
            {
                // Timeout errors close the window with only a log entry, and other errors are
                // shown to the user before closing.
                if(ex.Message.Contains("time out") || ex.Message.Contains("timeout"))
                {
                    log.info(eApp.xWebView, "xWebView error:" + ex.Message);
                    Close();
                    return;
                }
                System.Windows.MessageBox.Show("xWebView error:" + ex.Message);
                Close();
            }
        }

        private void saveWindowPosition()
        {
            // Skips saving while minimized, so the minimized bounds never overwrite the last
            // normal bounds.
            if(WindowState == WindowState.Minimized) return;
            string name="viking";
            // Later matches override earlier ones; for example, a URL containing both "sprinkler"
            // and "product" is saved under ProductLibrary.
            if(url.Contains("valve")) name = "ValveConfig";
            if(url.Contains("sprinkler")) name = "SprinklerHeadSelector";
            if(url.Contains("product"))  name = "ProductLibrary";
            if(url.Contains("VikingToolsForRevit")) name = "VikingToolsForRevit";
            if(url.Contains("vsncatalog")) name = "vsncatalog";

            config.setKeyLU("Top",Top,@"pos\"+name);   // LU - local user appData/Roaming
            config.setKeyLU("Left",Left,@"pos\"+name);
            config.setKeyLU("Height",Height,@"pos\" + name);
            config.setKeyLU("Width",Width,@"pos\" + name);
        }
        private void getWindowPosition()
        {
            log.info(eApp.xWebView, "getWindowPosition start:");
            string name="viking";
            // Valve pages are always maximized and return before any stored position is read, even
            // though saveWindowPosition stores one under ValveConfig.
            if(url.Contains("valve"))
            {
                WindowState=WindowState.Maximized;
                return;
            }
            if(url.Contains("sprinkler")) name = "SprinklerHeadSelector";
            if(url.Contains("product"))  name = "ProductLibrary";
            if(url.Contains("vsncatalog")) name = "vsncatalog";
            if(url.Contains("VikingToolsForRevit"))
            {
                Height=400; Width=400;
                return;
            }
            // The Top key serves as the marker for a saved position; a null value means nothing
            // has been saved for this name, so the window gets a height of 800 and a width of
            // 1100.
            string v = (string) config.getKeyLU("Top",null,@"pos\"+name);
            if(v==null)     // first time screen location
            {
                if(url.Contains("valve"))
                {
                    Height=990;
                    Width=1400;
                    return;
                }
                Height=800;                // first time screen size
                Width=1100;
                return;
            }
            if(Height<100 || Width<100)
            {
                Height = 500;                 // in case we have closed window minimized
                Width = 500;
            }
            // Each line converts the value read before it and then reuses v to read the next key.
            Top = Convert.ToDouble(v);     v= (string) config.getKeyLU("Left",100,@"pos\"+name);
            Left = Convert.ToDouble(v);    v= (string) config.getKeyLU("Height",100,@"pos\"+name);
            Height= Convert.ToDouble(v);   v= (string) config.getKeyLU("Width",100,@"pos\"+name);
            Width= Convert.ToDouble(v);
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            log.info(eApp.xWebView,"xWebView Window_Closing");
            // Runs on every close, including the early Close calls in MainWindow_Loaded, and
            // saveWindowPosition follows.
            client.send("clo","FormClosing");     // tell the application so it can Hide us.
            saveWindowPosition();
        }

        /// <summary>
        /// Allows every download, asks the user where to save it, and closes popup browsers that
        /// exist only for a finished download.
        /// </summary>
        public class DownloadHandler : IDownloadHandler
        {
            private readonly MainWindow mainForm;

            public DownloadHandler(MainWindow form)
            {
                mainForm = form;
            }

            public bool CanDownload(IWebBrowser chromiumWebBrowser, IBrowser browser, string url, string requestMethod)
            {
                return true;
            }

            public bool OnBeforeDownload(IWebBrowser chromiumWebBrowser, IBrowser browser, DownloadItem downloadItem, IBeforeDownloadCallback callback)
            {
                if(!callback.IsDisposed)
                {
                    // The using block disposes the callback once Continue has been called, and
                    // returning true marks the download as handled.
                    using(callback)
                    {
                        callback.Continue(downloadItem.SuggestedFileName, true);   // show the save dialog
                    }
                }
                return true;
            }

            public void OnDownloadUpdated(IWebBrowser chromiumWebBrowser, IBrowser browser, DownloadItem downloadItem, IDownloadItemCallback callback)
            {
                // Only popup browsers are closed, so the main page stays open after a download
                // finishes or is cancelled.
                if((downloadItem.IsComplete || downloadItem.IsCancelled) && browser.IsPopup) browser.CloseBrowser(true);
            }
        }
    }
}
