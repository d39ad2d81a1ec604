/*
 * Hosts a CefSharp page inside a WPF window: a locally stored book opened at browse.html, a popup
 * from that book, or a remote page. The constructor reads shared values from
 * Application.Current.Properties, prepares the options script and the cookie, then builds the
 * browser with handlers chosen by whether the page is local. The LoadError handler turns failed
 * URLs into native actions: closing the window, opening a popup Browser, playing video, toggling
 * audio or switching to another book. Audio may be decrypted to a temporary file, which is tracked
 * in two fields and deleted when the player closes.
 */
using CefSharp;
using CefSharp.WinForms;
using Zalrazo.Utilities;
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shell;

namespace Zalrazo
{
    /// <summary>
    /// Interaction logic for Browser.xaml
    /// </summary>
    public partial class Browser : Window
    {
        /// <summary>
        /// Created in InitializeBrowser, placed in a WinForms host in the grid, and disposed in
        /// Browser_Closed.
        /// </summary>
        public ChromiumWebBrowser browser;

        /// <summary>
        /// Win32 call; passing true raises the cursor display count. It is used before the window
        /// closes from a home link.
        /// </summary>
        [DllImport("User32.dll")]
        private static extern int ShowCursor(bool bShow);

        /// <summary>
        /// Raised through the dispatcher when a loaded frame's URL shows a successful redeem.
        /// </summary>
        public event DataChangedEventHandler DataChanged;

        public delegate void DataChangedEventHandler(object sender, EventArgs e);

        public string appFolderName = Config.GetValue("AppFolderName");

        public string domainUrl = Config.GetValue("CurrentDomainUrl");

        /// <summary>
        /// Address used by reload and by popup and media path building. For books it holds a local
        /// file path to browse.html, possibly with a page fragment, and a book link can replace it.
        /// </summary>
        private string _bookUrl;

        /// <summary>
        /// Null until the constructor finishes, then false; CleanUp sets it to true.
        /// </summary>
        private bool? hasCleanedUp;

        /// <summary>
        /// Folder and file of the current decrypted audio copy, empty when none exists.
        /// GetTempFileUrl sets them, and DeleteTempAudioFile clears them only after a successful
        /// delete.
        /// </summary>
        private string _tempFolderPath = string.Empty;

        private string _tempFilePath = string.Empty;

        /// <summary>
        /// Holds one clip at a time; null when no audio is loaded.
        /// </summary>
        private System.Windows.Media.MediaPlayer _audioPlayer;

        /// <summary>
        /// Play or pause state, so a repeated click on the same audio link toggles it.
        /// </summary>
        private bool _isPlaying;

        /// <summary>
        /// Path of the clip loaded into _audioPlayer, compared with the next audio link.
        /// </summary>
        private string _audioUrl;

        /// <summary>
        /// True when the configured OLF book id exists in the database. It enables the boundAsync
        /// object and olf_open in the options script.
        /// </summary>
        private bool _hasOlf = false;

        /// <summary>
        /// True only when the URL ends with browse.html.
        /// </summary>
        private bool _isBook = false;

        /// <summary>
        /// Popup window opened from this one; set to null when it is auto-closed.
        /// </summary>
        private Browser _popup;

        /// <summary>
        /// 
        /// </summary>
        /// <param name="url"></param>
        /// <param name="cookie"></param>
        public Browser(string url = "about:blank", Cookie cookie = null)
        {
            InitializeComponent();

            // Check if current book is OLF
            using (var context = new ZalrazoEntity(Config.GetValue("EntityName")))
            {
                // Only whether a row exists matters, not its contents.
                var book = context.Books.Where(b => b.BookId == UserSettingsManager.OlfBookId).FirstOrDefault();
                _hasOlf = book != null;
            }

            _bookUrl = url;
            _isBook = _bookUrl.EndsWith(@"browse.html");

            if (_isBook)
            {
                // Page comes from application properties; a null or empty value skips the jump.
                if (!string.IsNullOrEmpty(Config.GetValue("Page")))
                {
                    // Example: Page "12" turns ...\browse.html into ...\browse.html#_pg_pg-12, the
                    // same fragment FrameLoadStart watches.
                    var page = Convert.ToInt32(Config.GetValue("Page"));

                    if (page > 0)
                    {
                        url = url + "#_pg_pg-" + page;
                        _bookUrl = url;
                        // Resetting to "0" stops the next book window from jumping to this page,
                        // since page > 0 then fails.
                        Application.Current.Properties["Page"] = Convert.ToString(0);
                    }
                }

                this.WindowState = WindowState.Maximized;
                this.ShowInTaskbar = true;

                Log.Instance.Info("Reading a book from: " + _bookUrl);

                // Runs after _hasOlf is set, because the script includes olf_open only when it is
                // true.
                InitializeZalrazoOptionsScript();
            }

            // The same folder serves as the CEF cache and the cookie storage path.
            var cachePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\" + appFolderName + "\\browsercache";
            Directory.CreateDirectory(cachePath);

            // Cef.Initialize may run only once per process, so later windows reuse the first
            // settings.
            if (!Cef.IsInitialized)
                InitializeCef(cachePath);

            // Comes after CEF initialization because it uses the global cookie manager.
            InsertCookie(cookie, cachePath);

            if (browser == null)
                InitializeBrowser(url);
            else
                browser.Load(url);

            // The WinForms ChromiumWebBrowser needs a WindowsFormsHost to appear in the WPF grid.
            var browserHost = new CefWindowsFormsHost();
            browserHost.Child = browser;

            // Asset pages get a custom 35-pixel title bar in row 0 with the browser in row 1.
            // Other pages put the host in the grid's single cell.
            if (url.Contains("func=assets"))
            {
                MainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(35) });
                MainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

                browserHost.SetValue(Grid.RowProperty, 1);

                // Caption height matches the top row, so dragging that strip moves the window.
                WindowChrome wc = new WindowChrome();
                wc.CaptionHeight = 35;
                WindowChrome.SetWindowChrome(this, wc);

                var grid = new Grid { Background = Brushes.White };
                // Column 0 stretches; columns 1 to 4 hold the reload, minimize, maximize and close
                // buttons.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(45) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(45) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(45) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(45) });

                var btnReload = new Button();
                // Without this flag the caption area would take the clicks meant for the button.
                btnReload.SetValue(WindowChrome.IsHitTestVisibleInChromeProperty, true);
                btnReload.Content = char.ConvertFromUtf32(0x27F3);
                btnReload.Padding = new Thickness(0, -7, 0, 0);
                btnReload.Margin = new Thickness(0, -5, 0, 0);
                btnReload.Style = Resources["MyButton"] as Style;
                btnReload.FontSize = 27;
                btnReload.Click += BtnReload_Click;
                btnReload.SetValue(Grid.ColumnProperty, 1);
                grid.Children.Add(btnReload);

                var btnMinimum = new Button();
                btnMinimum.SetValue(WindowChrome.IsHitTestVisibleInChromeProperty, true);
                btnMinimum.Content = char.ConvertFromUtf32(0x2581);
                btnMinimum.Margin = new Thickness(0, 7, 0, 0);
                btnMinimum.Style = Resources["MyButton"] as Style;
                btnMinimum.FontSize = 12;
                btnMinimum.Click += BtnMinimum_Click;
                btnMinimum.SetValue(Grid.ColumnProperty, 2);
                grid.Children.Add(btnMinimum);

                var btnMaximum = new Button();
                btnMaximum.SetValue(WindowChrome.IsHitTestVisibleInChromeProperty, true);
                btnMaximum.Content = char.ConvertFromUtf32(0x25FB);
                btnMaximum.Margin = new Thickness(1, -2, 1, 1);
                btnMaximum.Style = Resources["MyButton"] as Style;
                btnMaximum.FontSize = 25;
                btnMaximum.Click += BtnMaximum_Click;
                btnMaximum.SetValue(Grid.ColumnProperty, 3);
                grid.Children.Add(btnMaximum);

                var btnClose = new Button();
                btnClose.SetValue(WindowChrome.IsHitTestVisibleInChromeProperty, true);
                btnClose.Content = char.ConvertFromUtf32(0x2A2F);
                btnClose.Margin = new Thickness(1, -10, 1, 1);
                btnClose.Style = Resources["MyButton"] as Style;
                btnClose.FontSize = 32;
                btnClose.Click += BtnClose_Click;
                btnClose.SetValue(Grid.ColumnProperty, 4);
                grid.Children.Add(btnClose);

                MainGrid.Children.Add(grid);
            }

            MainGrid.Children.Add(browserHost);
            // Marks the window as built; CleanUp later sets it to true.
            hasCleanedUp = false;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BtnReload_Click(object sender, RoutedEventArgs e)
        {
            // Loads _bookUrl, which is the constructor's URL unless a book link replaced it, not
            // the page's current address.
            browser.Load(_bookUrl);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BtnMaximum_Click(object sender, RoutedEventArgs e)
        {
            // Toggles between maximized and normal.
            if (WindowState == WindowState.Maximized)
            {
                WindowState = WindowState.Normal;
                return;
            }

            WindowState = WindowState.Maximized;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BtnMinimum_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.MainWindow.WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// 
        /// </summary>
        private void InitializeZalrazoOptionsScript()
        {
            try
            {
                var localPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\" + appFolderName;
                var jsonProperty = "\"localpath\":\"" + localPath + "\",\"default_language\"";

                jsonProperty = jsonProperty.Replace("\\", "/");
                // Text substitution: localpath is inserted just before the default_language key.
                // If the options string lacks that quoted key, nothing is added.
                var zalrazoOptions = Config.GetValue("ZalrazoOptions").Replace("\"default_language\"", jsonProperty);

                var uuid = Config.GetValue("uuid");
                var appVer = Environment.OSVersion.ToString();
                var bookVer = Config.GetValue("BookVersion");

                // The same substitution for "user": app and book objects are inserted ahead of it,
                // and the OS version string fills app ver.
                jsonProperty = "\"app\":{\"uuid\":\"" + uuid + "\",\"ver\":\"" + appVer + "\"},\"book\":{\"ver\":\"" + bookVer + "\"},\"user\":";
                zalrazoOptions = zalrazoOptions.Replace("\"user\":", jsonProperty);

                // log started
                Log.Instance.Info("Begin executing JavaScript asynchronously to insert ZALRAZO options (in JSON format):" + Environment.NewLine + zalrazoOptions);

                // The guard makes the script do nothing on a page that already defines
                // zalrazo_options with server_path.
                var script = "if (typeof(zalrazo_options) === \"undefined\" || typeof(zalrazo_options[\"server_path\"]) === \"undefined\") {";
                script += "zalrazo_options = " + zalrazoOptions + ";";
                script += "zalrazo_options[\"server_path\"] = \"" + domainUrl + "\"; ";
                
                if (_hasOlf)
                    script += "zalrazo_options.olf_open = boundAsync.openOlf;";

                script += "}";

                // Stored rather than executed here; the flag set below marks it as not yet run.
                Application.Current.Properties["ZalrazoOptionsScript"] = script;
                Application.Current.Properties["BrowserType"] = @"Book";
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex, "Exception at Browser() of Browser.xaml.cs.");
            }

            // Set even when building the script threw.
            Application.Current.Properties["HasRunZalrazoOptionsScript"] = "0";
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="url"></param>
        private void InitializeBrowser(string url)
        {
            var browserSettings = new BrowserSettings();
            // Popup URLs built by OpenPopup contain \OEBPS\, so popups get the local-book
            // settings.
            var isBookPopup = url.Contains("OEBPS");
            // Only a book or its popup, loaded from local files, reads its sibling files and
            // reaches server_path from a file URL; remote pages keep the same-origin policy.
            var isLocalBook = _isBook || isBookPopup;
            browserSettings.FileAccessFromFileUrls = isLocalBook ? CefState.Enabled : CefState.Disabled;
            browserSettings.UniversalAccessFromFileUrls = isLocalBook ? CefState.Enabled : CefState.Disabled;
            browserSettings.WebSecurity = CefState.Enabled;
            browserSettings.Plugins = CefState.Enabled;

            var factory = new MyResourceHandlerFactory(null);

            // Remote pages get only the menu handler. Local books also get request, resource,
            // download and render-process handlers.
            if (!isLocalBook)
            {
                this.browser = new ChromiumWebBrowser(url);
                this.browser.MenuHandler = new MyMenuHandler();
                this.browser.BrowserSettings = browserSettings;
            }
            else
            {
                this.browser = new ChromiumWebBrowser(url);
                this.browser.RequestHandler = new MyRequestHandler();
                this.browser.MenuHandler = new MyMenuHandler();
                this.browser.ResourceHandlerFactory = factory;
                this.browser.DownloadHandler = new MyDownloadHandler();
                this.browser.RenderProcessMessageHandler = new RenderProcessMessageHandler();
                this.browser.BrowserSettings = browserSettings;
            }

            if (_hasOlf)
            {
                // Legacy binding must be on before registering, so that boundAsync is reachable
                // from the options script's olf_open.
                CefSharpSettings.LegacyJavascriptBindingEnabled = true;
                browser.RegisterAsyncJsObject("boundAsync", new BoundObject.AsyncBoundObject());
            }

            browser.IsBrowserInitializedChanged += ChromeBrowser_IsBrowserInitializedChanged;
            browser.LoadError += ChromeBrowser_LoadError;
            browser.FrameLoadEnd += ChromeBrowser_FrameLoadEnd;
            browser.FrameLoadStart += ChromeBrowser_FrameLoadStart;

            // Shared reference; Browser_Closed clears it.
            Application.Current.Properties["CurrentBrowser"] = this;
        }

        private void ChromeBrowser_IsBrowserInitializedChanged(object sender, CefSharp.IsBrowserInitializedChangedEventArgs e)
        {
        }

        private void ChromeBrowser_FrameLoadStart(object sender, CefSharp.FrameLoadStartEventArgs e)
        {
            // A navigation to a page fragment stops and discards audio, so a clip does not keep
            // playing across page turns.
            if (_audioPlayer != null && e.Url.Contains("#_pg_pg-"))
            {
                CloseAudioPlayer();
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="path"></param>
        private void InitializeCef(string path)
        {
            // Applied once per process; LogSeverity.Disable turns off CEF logging.
            var settings = new CefSettings
            {
                CachePath = path,
                UserAgent = "Calmelia Mobile ZALRAZO (Windows NT 10.0; WOW64)",
                LogSeverity = LogSeverity.Disable
            };

            settings.CefCommandLineArgs.Add("disable-pdf-extension", "1");
            // Session cookies are written to the cache path, so they survive a restart.
            settings.PersistSessionCookies = true;

            Cef.Initialize(settings);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="cookie"></param>
        /// <param name="path"></param>
        private void InsertCookie(Cookie cookie, string path)
        {
            // A cookie missing its name or value is skipped without a log entry.
            if (cookie != null && !string.IsNullOrEmpty(cookie.Name) && !string.IsNullOrEmpty(cookie.Value))
            {
                // log started
                Log.Instance.Info("Begin inserting cookie into browser: " + cookie.Name);

                var manager = Cef.GetGlobalCookieManager();
                // Points cookie storage at the cache folder; true also persists session cookies
                // there.
                manager.SetStoragePath(path, true, null);
                manager.SetSupportedSchemes(new string[] { "chrome-devtools", "http", "https" }, null);
                // Scoped to domainUrl; the result is only logged.
                var success = manager.SetCookie(domainUrl, cookie, null);

                // log result
                Log.Instance.Info((success ? "Successfully" : "Failed to") + " insert cookie into browser.");
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ChromeBrowser_FrameLoadEnd(object sender, CefSharp.FrameLoadEndEventArgs e)
        {
            // Only a URL containing the redeem-success fragment raises DataChanged.
            if (IsRedeemBookSuccessful(e.Url))
            {
                try
                {
                    // FrameLoadEnd fires off the UI thread, so the event is raised through the
                    // dispatcher and its handlers may touch WPF objects.
                    Dispatcher.Invoke(() => DataChanged?.Invoke(null, new EventArgs()));
                }
                catch (Exception ex)
                {
                    Log.Instance.Error(ex, "Exception at ChromeBrowser_FrameLoadEnd() of Browser.xaml.cs.");
                }
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ChromeBrowser_LoadError(object sender, LoadErrorEventArgs e)
        {
            Log.Instance.Info("Web page loaded with error. ErrorCode = " + e.ErrorCode.ToString() + ", FailedUrl = " + e.FailedUrl);

            // Checks run in order within Aborted: a home URL closes the window before any popup,
            // media or book scheme is considered.
            switch (e.ErrorCode)
            {
                case CefErrorCode.Aborted:
                    if (IsHomeButtonClicked(e.FailedUrl))
                    {
                        // Audio is closed and the cursor shown first. InvokeAsync queues the close
                        // so this handler returns before the window goes.
                        CloseAudioPlayer();
                        ShowCursor(true);

                        Dispatcher.InvokeAsync(new Action(() => Close()));
                    }
                    else if (IsPopupOrMedia(e.FailedUrl))
                        return;
                    else if (IsLinkToBook(e.FailedUrl))
                    {
                        try
                        {
                            // Switches this window to another book; updating _bookUrl makes reload
                            // and media paths follow it.
                            _bookUrl = GetBookUrl(e.FailedUrl);
                            browser.Load(_bookUrl);
                        }
                        catch (Exception ex)
                        {
                            Log.Instance.Error(ex, "Exception at ChromeBrowser_LoadError() of Browser.xaml.cs. Url = " + e.FailedUrl);
                        }
                    }
                    break;
                // Only a home URL acts on FileNotFound; other error codes are just logged.
                case CefErrorCode.FileNotFound:
                    if (IsHomeButtonClicked(e.FailedUrl))
                    {
                        CloseAudioPlayer();
                        ShowCursor(true);

                        Dispatcher.InvokeAsync(new Action(() => Close()));
                    }
                    return;
                default:
                    return;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="inputUrl"></param>
        /// <returns></returns>
        private string GetBookUrl(string inputUrl)
        {
            // Lowercased so key names match in any case. Because the whole URL is lowered, only
            // the two numbers are taken from it.
            inputUrl = inputUrl.ToLower();

            if (inputUrl.Contains("?") && inputUrl.Contains("bookid=") && inputUrl.Contains("&") && inputUrl.Contains("page="))
            {
                string[] delimeter = { "?" };
                string[] urlParam = inputUrl.Split(delimeter, StringSplitOptions.None);

                delimeter = new string[] { "&" };
                string[] queryParams = urlParam[1].Split(delimeter, StringSplitOptions.None);

                // Throws if bookid is not a number; the caller logs the exception.
                int bookId = Convert.ToInt32(queryParams.First(p => p.StartsWith("bookid=")).Replace("bookid=", ""));
                string bookPage = queryParams.First(p => p.StartsWith("page=")).Replace("page=", "#");

                using (var context = new ZalrazoEntity(Config.GetValue("EntityName")))
                {
                    var siteName = Config.GetValue("CurrentSiteName");
                    var book = context.Books.Find(bookId);

                    // Builds
                    // AppData\appFolderName\siteName\ebatitle\EbaTitle\PreviewDir\browse.html plus
                    // the fragment.
                    return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\" + appFolderName + "\\" + siteName + "\\ebatitle\\" + book.EbaTitle + "\\" + book.PreviewDir + "\\browse.html" + bookPage;
                }
            }

            return _bookUrl;
        }

        private bool IsLinkToBook(string failedUrl)
        {
            // If Rua is unset, the prefix is just ://.
            string rua = (Application.Current.Properties["Rua"] as string) + "://";
            return failedUrl.StartsWith(rua);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="failedUrl"></param>
        /// <returns></returns>
        private bool IsRedeemBookSuccessful(string failedUrl)
        {
            // The parameter holds the loaded frame's URL.
            return failedUrl.Contains(@"/ebook&func=assets&success=1");
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="failedUrl"></param>
        /// <returns></returns>
        private bool IsHomeButtonClicked(string failedUrl)
        {
            // Any of these fragments, or a URL ending in :/, counts as leaving the book.
            return failedUrl.Contains(@"/etitle&func=track_title")
                || failedUrl.Contains(@"mybooks?output=json")
                || failedUrl.EndsWith(":/")
                || failedUrl.EndsWith(@"/TorteNix/all");
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="failedUrl"></param>
        private bool IsPopupOrMedia(string failedUrl)
        {
            // Set before the handler runs, so a matching scheme returns true even when opening or
            // playing throws.
            bool isCustom = false;

            try
            {
                // Is popup?
                if (failedUrl.StartsWith(@"popup://"))
                {
                    isCustom = true;
                    OpenPopup(failedUrl);
                }
                // Is video?
                else if (failedUrl.StartsWith(@"video://"))
                {
                    isCustom = true;
                    PlayVideo(failedUrl);
                }
                // Is audio?
                else if (failedUrl.StartsWith(@"audio://"))
                {
                    isCustom = true;
                    PlayAudio(failedUrl);
                }
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex, "Exception at IsPopupOrMedia() of Browser.xaml.cs.");
            }

            return isCustom;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="failedUrl"></param>
        private void OpenPopup(string failedUrl)
        {
            string[] delimeter = { "\\" };
            string[] split = _bookUrl.Split(delimeter, StringSplitOptions.None);

            string popupUrl = _bookUrl.Replace(split[split.Length - 1], "") + @"\OEBPS\" + failedUrl.Replace("popup://", "").Replace("/", "\\");

            if (string.IsNullOrEmpty(popupUrl))
                return;

            // Lowercased to match the entries in GetFileExtensions.
            string fileExtension = Path.GetExtension(popupUrl).ToLower();

            Dispatcher.Invoke(new Action(() =>
            {
                // Constructed on the UI thread. The new Browser loads popupUrl, which contains
                // OEBPS and so gets the local-book settings.
                _popup = new Browser(popupUrl);
                _popup.Owner = this;
                // While the popup is open, the owner is disabled, borderless and capped to the
                // primary screen's maximized size; Popup_Closed undoes each change.
                this.IsEnabled = false;
                this.WindowStyle = WindowStyle.None;
                this.MaxHeight = System.Windows.SystemParameters.MaximizedPrimaryScreenHeight;
                this.MaxWidth = System.Windows.SystemParameters.MaximizedPrimaryScreenWidth;

                _popup.Closed += Popup_Closed;

                // Popups for the listed document extensions close automatically shortly after
                // their content first renders.
                if (!string.IsNullOrEmpty(fileExtension) && Config.GetFileExtensions().Contains(fileExtension))
                    _popup.ContentRendered += Popup_ContentRendered;

                _popup.Show();
            }));
        }

        private void Popup_ContentRendered(object sender, EventArgs e)
        {
            // Task.Delay continues on a pool thread, so the close goes through the dispatcher.
            System.Threading.Tasks.Task.Delay(500).ContinueWith(t => ClosePopupWithFileExtension());
        }

        private void ClosePopupWithFileExtension()
        {
            Dispatcher.Invoke(new Action(() =>
            {
                if (_popup != null)
                {
                    // Closing fires Popup_Closed, which re-enables this window.
                    _popup.Close();
                    _popup = null;
                }
            }));
        }

        private void Popup_Closed(object sender, EventArgs e)
        {
            this.IsEnabled = true;
            this.WindowStyle = WindowStyle.SingleBorderWindow;
            this.MaxHeight = double.PositiveInfinity;
            this.MaxWidth = double.PositiveInfinity;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="failedUrl"></param>
        private void PlayVideo(string failedUrl)
        {
            string videoUrl = _bookUrl.Split('#')[0].Replace(@"\browse.html", "") + @"\OEBPS\" + failedUrl.Replace("video://", "").Replace("/", "\\");

            Dispatcher.Invoke(new Action(() =>
            {
                var myMediaPlayer = new MyMediaPlayer(videoUrl);
                myMediaPlayer.Owner = this;
                // Modal, so the book window waits until the video window closes.
                myMediaPlayer.ShowDialog();
            }));
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="failedUrl"></param>
        private void PlayAudio(string failedUrl)
        {
            // Same path rule as PlayVideo: the fragment and browse.html are dropped and OEBPS plus
            // the link path is appended.
            string url = _bookUrl.Split('#')[0].Replace(@"\browse.html", "") + @"\OEBPS\" + failedUrl.Replace("audio://", "").Replace("/", "\\");

            // Another audio link replaces the clip that is loaded.
            if (_audioPlayer != null && url != _audioUrl)
                CloseAudioPlayer();

            // A first click or a new clip opens and plays. A repeat click on the same clip toggles
            // between pause and play.
            if (_audioPlayer == null)
            {
                _audioUrl = url;
                _audioPlayer = new System.Windows.Media.MediaPlayer();
                // Plays a decrypted temporary copy when one can be made, otherwise the original
                // file.
                _audioPlayer.Open(new Uri(GetTempFileUrl(url)));
                _audioPlayer.Play();
                _isPlaying = true;
            }
            else
            {
                if (_isPlaying)
                {
                    _audioPlayer.Pause();
                    _isPlaying = false;
                }
                else
                {
                    _audioPlayer.Play();
                    _isPlaying = true;
                }
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="audioUrl"></param>
        /// <returns></returns>
        private string GetTempFileUrl(string audioUrl)
        {
            try
            {
                // Check if spacer file exists
                var tempUrl = audioUrl.Split(new string[] { @"OEBPS\" }, StringSplitOptions.None)[0] + "OEBPS\\spacer8.gif";
                // Whether the spacer file exists in the book's OEBPS folder decides if decryption
                // is attempted. Without it the file plays as is.
                if (!File.Exists(tempUrl))
                    return audioUrl;

                // Get decryption key
                var bookKey = OpenSSLHelper.GetBookKey(tempUrl);

                // Create temporary folder
                var splits = audioUrl.Split(new string[] { @"OEBPS\" }, StringSplitOptions.None)[0].Split(new string[] { "TorteNix" }, StringSplitOptions.None);
                // The temp folder sits at the part of the book path before TorteNix, named with 16
                // hex characters from a GUID. Example: C:\d\TorteNix\x\OEBPS\a.mp3 gives C:\d\
                // plus the random name.
                var random = Guid.NewGuid().ToString().Replace("-", "").Substring(0, 16);
                _tempFolderPath = splits[0] + @"" + random;
                Directory.CreateDirectory(_tempFolderPath);

                // Create temporary file
                var extension = Path.GetExtension(audioUrl);
                // The file name is 8 hex characters from another GUID plus the original extension.
                var randomFileName = Guid.NewGuid().ToString().Replace("-", "").Substring(0, 8) + extension;
                _tempFilePath = _tempFolderPath + @"\" + randomFileName;

                // Falls back to the original path when decryption reports failure or anything
                // throws. DeleteTempAudioFile later acts only if the temp file exists.
                return OpenSSLHelper.DecryptToNewFile(audioUrl, bookKey, _tempFilePath) ? _tempFilePath : audioUrl;
            }
            catch (Exception)
            {
                return audioUrl;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Browser_Closing(object sender, CancelEventArgs e)
        {
            // Stops audio and deletes its temporary copy before the window goes.
            CloseAudioPlayer();
            this.CleanUp();
        }

        private void CloseAudioPlayer()
        {
            // Close is tried on the calling thread, then on the window's dispatcher, then on the
            // player's own dispatcher, because LoadError and FrameLoadStart call this off the UI
            // thread. Every failure is swallowed.
            if (_audioPlayer != null)
            {
                try
                {
                    _audioPlayer.Close();
                }
                catch (Exception)
                {
                    Dispatcher.Invoke(new Action(() =>
                    {
                        try
                        {
                            _audioPlayer.Close();
                        }
                        catch (Exception)
                        {
                            try
                            {
                                _audioPlayer.Dispatcher.Invoke(new Action(() =>
                                {
                                    _audioPlayer.Close();
                                }));
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }));
                }

                // Cleared so the next audio link opens a new player; the temporary file is deleted
                // after the player has been told to close.
                _audioPlayer = null;
                DeleteTempAudioFile();
            }
        }

        private void CleanUp()
        {
            // Runs once; later calls return early.
            if (hasCleanedUp.HasValue && hasCleanedUp.Value)
                return;

            this.hasCleanedUp = true;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Browser_Closed(object sender, EventArgs e)
        {
            // Clears shared values that other code reads while a browser is open.
            Application.Current.Properties["CurrentBrowser"] = null;
            Application.Current.Properties["BookId"] = null;

            if (browser != null)
                browser.Dispose();

            try
            {
                // Re-enables and shows the owner that Window_SourceInitialized hid or OpenPopup
                // disabled. With no owner, the exception is ignored.
                if (!Owner.IsEnabled)
                    Owner.IsEnabled = true;

                Owner.Show();
            }
            catch (Exception)
            {
            }

            // log exited
            Log.Instance.Info("Browser is closed normally.");
        }

        /// <summary>
        /// 
        /// </summary>
        private void DeleteTempAudioFile()
        {
            // Both paths must be set and exist, otherwise nothing is deleted.
            if (!string.IsNullOrEmpty(_tempFolderPath) && Directory.Exists(_tempFolderPath) && !string.IsNullOrEmpty(_tempFilePath) && File.Exists(_tempFilePath))
            {
                var tempPath = _tempFilePath;

                try
                {
                    File.Delete(_tempFilePath);
                    // Short pause between deleting the file and the folder. Directory.Delete
                    // without recursion needs the folder to be empty.
                    System.Threading.Thread.Sleep(250);
                    Directory.Delete(_tempFolderPath);

                    // Cleared only on success, so a failed delete can be retried on the next
                    // close.
                    _tempFolderPath = string.Empty;
                    _tempFilePath = string.Empty;
                }
                catch (Exception ex)
                {
                    Log.Instance.Info("Failed to delete temporary audio file at: " + tempPath);
                    Log.Instance.Error(ex, "Exception at DeleteTempAudioFile() of Browser.xaml.cs.");
                }
            }
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            // Book windows hide the owner; Browser_Closed shows it again.
            if (_bookUrl.Contains(@"browse.html"))
            {
                this.Owner.Hide();
            }
        }

        private void Window_ContentRendered(object sender, EventArgs e)
        {
            // Brings the window to the foreground once it is drawn.
            this.Activate();
        }
    }
}
