/*
 * Hosts a Chromium browser inside a WPF window to show a book dashboard page, and prepares the
 * JavaScript options that page reads. The constructor first builds an options script from
 * configuration and the local database and stores it in application properties. It then
 * initializes CEF once per process with a cache folder under the user's roaming AppData, creates
 * the browser with custom handlers and a bound object named boundAsync, and places it in the
 * window's grid. A load error whose URL uses the configured book scheme is raised as DataChanged,
 * and closing the window notifies DashboardManager.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using CefSharp;
using CefSharp.WinForms;
using Zalrazo.Properties;
using Zalrazo.Utilities;
using System.Linq;
using System.Net.NetworkInformation;
using System.Data.SqlClient;
using System.Data;
using System.Data.SqlTypes;

namespace Zalrazo
{
    /// <summary>
    /// Interaction logic for Dashboard.xaml
    /// </summary>
    public partial class Dashboard : Window
    {
        ChromiumWebBrowser browser;
        private string _bookUrl;

        /// <summary>
        /// Raised on the UI thread with the failed book URL passed as the sender, not the window.
        /// </summary>
        public event DataChangedEventHandler DataChanged;
        public delegate void DataChangedEventHandler(object sender, EventArgs e);

        /// <summary>
        /// These three config values are read by field initializers, so they are ready before the
        /// constructor body calls the helpers that use them.
        /// </summary>
        public string appFolderName = Zalrazo.Utilities.Config.GetValue("AppFolderName");
        public string siteName = Zalrazo.Utilities.Config.GetValue("CurrentSiteName");
        public string domainUrl = Zalrazo.Utilities.Config.GetValue("CurrentDomainUrl");

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="url"></param>
        public Dashboard(string url = "http://www.bookshelf.example/")
        {
            InitializeComponent();

            // Prepare LmsZalrazoOptionsScript for this Browser Instance
            InitializeLmsZalrazoOptionsScript();

            // Setup Cef storage
            string localFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\" + appFolderName;
            string storageFolder = localFolder + @"\browsercache";
            // CreateDirectory does nothing when the folder already exists, so reopening the
            // dashboard is harmless.
            Directory.CreateDirectory(storageFolder);
            // CEF can be initialized only once per process, so a second Dashboard reuses the first
            // one's settings and cache path.
            if (!Cef.IsInitialized)
                InitializeCef(storageFolder);

            // Setup browser
            url = url.Replace("browse.html", @"OEBPS\zalrazo_layer\divvy\index.html");
            _bookUrl = url;
            InitializeBrowser(url);

            // Setup WpfHost
            CefWindowsFormsHost wpfHost = new CefWindowsFormsHost();
            // The browser is a WinForms control, so it needs a WindowsFormsHost wrapper before it
            // can sit in the WPF grid.
            wpfHost.Child = browser;

            DashboardGrid.Children.Add(wpfHost);
        }

        private void InitializeCef(string path)
        {
            var settings = new CefSettings()
            {
                CachePath = path,
                UserAgent = "Calmelia Mobile ZALRAZO (Windows NT 10.0; WOW64)"
            };
            // Session cookies are written to CachePath, so logins survive an application restart.
            settings.PersistSessionCookies = true;
            CefSharp.Cef.Initialize(settings);
        }

        private void InitializeLmsZalrazoOptionsScript()
        {
            try
            {
                string localFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\" + appFolderName;
                
                // JSON string: Used by /apps/olf_core/media/main.js to write JSON object at /apps/olf_core/media/addition.js
                string _zalrazoJsonOptions = "\"localpath\":\"" + localFolder + "\",\"default_language\"";

                _zalrazoJsonOptions = _zalrazoJsonOptions.Replace(@"\", @"/");

                // The configured template must contain the "default_language" key; the replace
                // puts "localpath":"C:/.../App", directly in front of it.
                string zalrazoOptions = Zalrazo.Utilities.Config.GetValue("ZalrazoOptions").Replace("\"default_language\"", _zalrazoJsonOptions);

                string uuid = Zalrazo.Utilities.Config.GetValue("uuid");
                string osVer = Environment.OSVersion.ToString();
                string olfbookVer = "0.00";
                string olfbookLocalPath = string.Empty;

                using (ZalrazoEntity context = new ZalrazoEntity(Zalrazo.Utilities.Config.GetValue("EntityName")))
                {
                    // When no "olflib" package row exists, the book version stays "0.00".
                    PackageLibrary _OlfApp = context.PackageLibraries.Where(p => p.PackageName == "olflib").FirstOrDefault();
                    if (_OlfApp != null)
                        olfbookVer = _OlfApp.Version;
                    Book _OlfBook = context.Books.Where(b => b.BookId == UserSettingsManager.OlfBookId).FirstOrDefault();
                    if (_OlfBook != null)
                    {
                        // The content path is built only when both EbaTitle and PreviewDir are
                        // filled; otherwise olf_content_path is sent as an empty string.
                        if (!string.IsNullOrEmpty(_OlfBook.EbaTitle) && !string.IsNullOrEmpty(_OlfBook.PreviewDir))
                        {
                            // E.g. localFolder\siteName\ebatitle\T1\preview\ with a trailing
                            // separator, which the next line turns into forward slashes.
                            olfbookLocalPath = localFolder + @"\" + siteName + @"\ebatitle\" + _OlfBook.EbaTitle + @"\" + _OlfBook.PreviewDir + @"\";
                            olfbookLocalPath = olfbookLocalPath.Replace(@"\", @"/");
                        }
                    }
                }

                _zalrazoJsonOptions = "\"app\":{\"uuid\":\"" + uuid + "\",\"ver\":\"" + osVer + "\"},\"book\":{\"ver\":\"" + olfbookVer + "\"},\"user\":";
                // Inserts the "app" and "book" objects just before the template's "user": key; a
                // template without that key gets neither.
                zalrazoOptions = zalrazoOptions.Replace("\"user\":", _zalrazoJsonOptions);

                Log.Instance.Info("Begin executing JavaScript asynchronously to insert ZALRAZO options (in JSON format):" + Environment.NewLine + zalrazoOptions);

                // The guard skips the assignment when the page already has zalrazo_options with an
                // olf_content_path, so running the script twice does not overwrite it.
                string script = @"if (typeof(zalrazo_options) === ""undefined"" || typeof(zalrazo_options[""olf_content_path""]) === ""undefined"") {";
                script = script + "zalrazo_options = " + zalrazoOptions + "; ";
                script += "zalrazo_options.olf_synchronize = boundAsync.olfSynchronize; ";
                script += "zalrazo_options.get_current_loc = boundAsync.getBookmarkUrl; ";
                script += "zalrazo_options.get_latest_olf_content_path = boundAsync.getLatestOlfContentPath; ";
                script += "zalrazo_options.olf_content_files = boundAsync.getOlfContentFiles; ";
                script += "zalrazo_options.open_web_url = boundAsync.openWebUrl; ";
                script = script + "zalrazo_options[\"olf_content_path\"] = \"" + olfbookLocalPath + "\"; ";
                script = script + "zalrazo_options[\"server_path\"] = \"" + domainUrl + "\"; ";
                script += "}";
                Log.Instance.Info("Generated Lms Zalrazo Options script: " + Environment.NewLine + script);

                // The script is only stored here, not executed; the browser does not exist yet
                // when the constructor calls this method.
                Application.Current.Properties["LmsZalrazoOptionsScript"] = script;
                Application.Current.Properties["BrowserType"] = "LMS";
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex, $"Exception at Browser() of Browser.xaml.cs.");
            }

            // Set even after an exception, so each new Dashboard starts with the flag at "0".
            Application.Current.Properties["HasRunLmsZalrazoOptionsScript"] = "0";
        }

        private void InitializeBrowser(string url)
        {
            var browserSettings = new BrowserSettings();
            // Only the local OLF dashboard reads its own and the OLF book's files and reaches
            // server_path from a file URL; a remote page keeps the same-origin policy.
            var isLocalPage = Uri.TryCreate(url, UriKind.Absolute, out Uri uri) && uri.IsFile;
            // A relative or malformed URL fails TryCreate and is treated like a remote page, so
            // file access stays disabled.
            browserSettings.FileAccessFromFileUrls = isLocalPage ? CefState.Enabled : CefState.Disabled;
            browserSettings.UniversalAccessFromFileUrls = isLocalPage ? CefState.Enabled : CefState.Disabled;
            browserSettings.WebSecurity = CefState.Enabled;
            browserSettings.Plugins = CefState.Enabled;

            var resourceHandlerFactory = new MyResourceHandlerFactory(null);

            // All handlers and settings are attached in the initializer, before the browser starts
            // loading the URL.
            browser = new ChromiumWebBrowser(url)
            {
                RequestHandler = new MyRequestHandler(),
                MenuHandler = new MyMenuHandler(),
                ResourceHandlerFactory = resourceHandlerFactory,
                DownloadHandler = new MyDownloadHandler(),
                RenderProcessMessageHandler = new RenderProcessMessageHandler(),
                BrowserSettings = browserSettings
            };

            // Legacy binding lets page scripts use boundAsync directly without first asking
            // CefSharp to bind it.
            CefSharp.CefSharpSettings.LegacyJavascriptBindingEnabled = true;
            // The name must match the boundAsync.* references in the stored options script.
            browser.RegisterAsyncJsObject("boundAsync", new BoundObject.AsyncBoundObject());

            // Handle error loading web page if anything?
            browser.LoadError += ChromeBrowser_LoadError;
        }

        // Handle error loading web page if anything?
        private void ChromeBrowser_LoadError(object sender, LoadErrorEventArgs e)
        {
            // Log Error URL and ErrorText

            Log.Instance.Info($"Web page loaded with error. ErrorCode = {e.ErrorCode.ToString()}, FailedUrl = {e.FailedUrl}");

            // A book link is cancelled by MyRequestHandler and ends here; MainWindow opens it.
            if (IsLinkToBook(e.FailedUrl))
                Dispatcher.Invoke(() => DataChanged?.Invoke(e.FailedUrl, EventArgs.Empty));
        }

        // Check if error url is a link to a book
        private bool IsLinkToBook(string failedUrl)
        {
            string rua = ((Application.Current.Properties["Rua"] as string) + "://");

            return failedUrl.StartsWith(rua);
        }

        private void Window_Closed(object sender, System.EventArgs e)
        {
            // Lets DashboardManager release its reference so a later request opens a new
            // dashboard.
            DashboardManager.CloseDashboard();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {

        }
    }
}
