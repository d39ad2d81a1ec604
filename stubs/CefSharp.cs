// Stand-in for CefSharp (CefSharp, CefSharp.WinForms), the embedded Chromium browser, which no registry here serves.
// Chromium is a renderer and is not rebuilt: ChromiumWebBrowser is a plain WinForms control that keeps its address,
// handlers and settings, asks its request handler before a load and raises its load events; scripts run nowhere.
// Only the types and members that the program's code uses are here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace CefSharp
{
    public static class Cef
    {
        private static readonly CookieManager cookieManager = new CookieManager();

        public static bool IsInitialized { get; private set; }

        /// <summary>
        /// This stub ignores the settings, always returns true and may be called again after
        /// Shutdown; CefSharp starts Chromium, returns false when that fails and allows one
        /// initialization per process.
        /// </summary>
        public static bool Initialize(CefSettings settings)
        {
            IsInitialized = true;
            return true;
        }

        public static void Shutdown()
        {
            IsInitialized = false;
        }

        public static CookieManager GetGlobalCookieManager()
        {
            return cookieManager;
        }
    }

    public static class CefSharpSettings
    {
        public static bool LegacyJavascriptBindingEnabled { get; set; }
    }

    public class CefSettings
    {
        public string CachePath { get; set; }
        public string UserAgent { get; set; }
        public LogSeverity LogSeverity { get; set; }
        public bool PersistSessionCookies { get; set; }
        public IDictionary<string, string> CefCommandLineArgs { get; } = new Dictionary<string, string>();
    }

    public enum LogSeverity { Default, Disable }

    public enum CefState { Default, Enabled, Disabled }

    public interface IBrowserSettings { }

    public class BrowserSettings : IBrowserSettings
    {
        public CefState FileAccessFromFileUrls { get; set; }
        public CefState UniversalAccessFromFileUrls { get; set; }
        public CefState WebSecurity { get; set; }
        public CefState Plugins { get; set; }
    }

    public class Cookie
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public string Path { get; set; }
        public DateTime? Expires { get; set; }
    }

    public interface ICompletionCallback { }

    /// <summary>Keeps the cookies set on it, by URL.</summary>
    public class CookieManager
    {
        private readonly Dictionary<string, List<Cookie>> cookies = new Dictionary<string, List<Cookie>>();

        public string StoragePath { get; private set; }

        /// <summary>
        /// The stub only records the path; CefSharp also stores cookies on disk there.
        /// </summary>
        public bool SetStoragePath(string path, bool persistSessionCookies, ICompletionCallback callback)
        {
            StoragePath = path;
            return true;
        }

        /// <summary>
        /// The stub does nothing with the schemes.
        /// </summary>
        public bool SetSupportedSchemes(string[] schemes, ICompletionCallback callback)
        {
            return true;
        }

        /// <summary>
        /// The stub keys cookies by the exact URL string and does no URL check; CefSharp validates
        /// the URL, returns false when the cookie cannot be set and sets it asynchronously.
        /// </summary>
        public bool SetCookie(string url, Cookie cookie, ICompletionCallback callback)
        {
            lock (cookies)
            {
                if (!cookies.TryGetValue(url, out var list))
                    cookies[url] = list = new List<Cookie>();
                list.RemoveAll(c => c.Name == cookie.Name);
                list.Add(cookie);
            }
            return true;
        }
    }

    public interface IWebBrowser { }

    public interface IBrowser
    {
        void ShowDevTools();
        void CloseDevTools();
    }

    public interface IFrame
    {
        string Url { get; }
        void LoadUrl(string url);
        void ExecuteJavaScriptAsync(string code, string scriptUrl);
    }

    public interface IRequest
    {
        string Url { get; set; }
    }

    public interface IResponse { }
    public interface IResponseFilter { }
    public interface ISslInfo { }
    public interface IDomNode { }
    public interface IContextMenuParams { }
    public interface IRunContextMenuCallback { }
    public interface IPopupFeatures { }
    public interface IWindowInfo { }
    public interface IDownloadItemCallback { }
    public interface IAuthCallback : IDisposable { }
    public interface IRequestCallback : IDisposable { }
    public interface ISelectClientCertificateCallback : IDisposable { }
    public interface IBeforeDownloadCallback : IDisposable { }

    public interface IMenuModel
    {
        bool Clear();
        bool AddItem(CefMenuCommand commandId, string label);
    }

    public enum CefMenuCommand { Reload = 100 }
    public enum CefEventFlags { None }
    public enum WindowOpenDisposition { Unknown }
    public enum CefReturnValue { Cancel, Continue }
    public enum CefTerminationStatus { AbnormalTermination }
    public enum UrlRequestStatus { Unknown }
    public enum CefErrorCode { None = 0, Aborted = -3, FileNotFound = -6 }

    public class IsBrowserInitializedChangedEventArgs : EventArgs { }

    public class LoadErrorEventArgs : EventArgs
    {
        public LoadErrorEventArgs(CefErrorCode errorCode, string failedUrl)
        {
            ErrorCode = errorCode;
            FailedUrl = failedUrl;
        }

        public CefErrorCode ErrorCode { get; }
        public string FailedUrl { get; }
    }

    public class FrameLoadStartEventArgs : EventArgs
    {
        public FrameLoadStartEventArgs(string url) { Url = url; }
        public string Url { get; }
    }

    public class FrameLoadEndEventArgs : EventArgs
    {
        public FrameLoadEndEventArgs(string url) { Url = url; }
        public string Url { get; }
    }

    public class DownloadItem
    {
        public string Url { get; set; }
    }

    public class JavascriptException
    {
        public string Message { get; set; }
    }

    public interface IResourceHandler { }

    public class ResourceHandler : IResourceHandler
    {
        public Stream Stream { get; private set; }
        public string MimeType { get; private set; }

        public static ResourceHandler FromStream(Stream stream, string mimeType)
        {
            return new ResourceHandler { Stream = stream, MimeType = mimeType };
        }

        public static ResourceHandler FromByteArray(byte[] data, string mimeType)
        {
            return FromStream(new MemoryStream(data, false), mimeType);
        }
    }

    public interface IResourceHandlerFactory
    {
        bool HasHandlers { get; }
        IResourceHandler GetResourceHandler(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request);
    }

    public class ResourceHandlerFactory : IResourceHandlerFactory
    {
        public ResourceHandlerFactory(IEqualityComparer<string> comparer = null) { }

        /// <summary>
        /// This is always true in the stub; CefSharp's ResourceHandlerFactory gives true only while
        /// it has registered handlers.
        /// </summary>
        public virtual bool HasHandlers => true;

        /// <summary>
        /// The stub has no registered handlers and always returns null; CefSharp looks up the
        /// handler registered for the request's URL.
        /// </summary>
        public virtual IResourceHandler GetResourceHandler(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request)
        {
            return null;
        }
    }

    public interface IRequestHandler
    {
        bool GetAuthCredentials(IWebBrowser browserControl, IBrowser browser, IFrame frame, bool isProxy, string host, int port, string realm, string scheme, IAuthCallback callback);
        bool OnBeforeBrowse(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, bool isRedirect);
        IResponseFilter GetResourceResponseFilter(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IResponse response);
        bool OnCertificateError(IWebBrowser browserControl, IBrowser browser, CefErrorCode errorCode, string requestUrl, ISslInfo sslInfo, IRequestCallback callback);
        bool OnOpenUrlFromTab(IWebBrowser browserControl, IBrowser browser, IFrame frame, string targetUrl, WindowOpenDisposition targetDisposition, bool userGesture);
        void OnPluginCrashed(IWebBrowser browserControl, IBrowser browser, string pluginPath);
        bool OnProtocolExecution(IWebBrowser browserControl, IBrowser browser, string url);
        bool OnQuotaRequest(IWebBrowser browserControl, IBrowser browser, string originUrl, long newSize, IRequestCallback callback);
        void OnRenderProcessTerminated(IWebBrowser browserControl, IBrowser browser, CefTerminationStatus status);
        void OnRenderViewReady(IWebBrowser browserControl, IBrowser browser);
        void OnResourceLoadComplete(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IResponse response, UrlRequestStatus status, long receivedContentLength);
        void OnResourceRedirect(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, ref string newUrl);
        void OnResourceRedirect(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IResponse response, ref string newUrl);
        bool OnResourceResponse(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IResponse response);
        bool OnSelectClientCertificate(IWebBrowser browserControl, IBrowser browser, bool isProxy, string host, int port, X509Certificate2Collection certificates, ISelectClientCertificateCallback callback);
        CefReturnValue OnBeforeResourceLoad(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IRequestCallback callback);
        bool CanGetCookies(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request);
        bool CanSetCookie(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, Cookie cookie);
    }

    public interface IContextMenuHandler
    {
        void OnBeforeContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model);
        bool OnContextMenuCommand(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, CefMenuCommand commandId, CefEventFlags eventFlags);
        void OnContextMenuDismissed(IWebBrowser browserControl, IBrowser browser, IFrame frame);
        bool RunContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model, IRunContextMenuCallback callback);
    }

    public interface ILifeSpanHandler
    {
        bool DoClose(IWebBrowser browserControl, IBrowser browser);
        void OnAfterCreated(IWebBrowser browserControl, IBrowser browser);
        void OnBeforeClose(IWebBrowser browserControl, IBrowser browser);
        bool OnBeforePopup(IWebBrowser browserControl, IBrowser browser, IFrame frame, string targetUrl, string targetFrameName, WindowOpenDisposition targetDisposition, bool userGesture, IPopupFeatures popupFeatures, IWindowInfo windowInfo, IBrowserSettings browserSettings, ref bool noJavascriptAccess, out IWebBrowser newBrowser);
    }

    public interface IDownloadHandler
    {
        void OnBeforeDownload(IBrowser browser, DownloadItem downloadItem, IBeforeDownloadCallback callback);
        void OnDownloadUpdated(IBrowser browser, DownloadItem downloadItem, IDownloadItemCallback callback);
    }

    public interface IRenderProcessMessageHandler
    {
        void OnContextCreated(IWebBrowser browserControl, IBrowser browser, IFrame frame);
        void OnContextReleased(IWebBrowser browserControl, IBrowser browser, IFrame frame);
        void OnFocusedNodeChanged(IWebBrowser browserControl, IBrowser browser, IFrame frame, IDomNode node);
        void OnUncaughtException(IWebBrowser browserControl, IBrowser browser, IFrame frame, JavascriptException exception);
    }
}

namespace CefSharp.WinForms
{
    public class ChromiumWebBrowser : System.Windows.Forms.Control, IWebBrowser
    {
        private readonly Frame mainFrame;
        private readonly Dictionary<string, object> jsObjects = new Dictionary<string, object>();

        public ChromiumWebBrowser(string address)
        {
            mainFrame = new Frame(this) { Url = address };
        }

        public IContextMenuHandler MenuHandler { get; set; }
        public IRequestHandler RequestHandler { get; set; }
        public IResourceHandlerFactory ResourceHandlerFactory { get; set; }
        public IDownloadHandler DownloadHandler { get; set; }
        public IRenderProcessMessageHandler RenderProcessMessageHandler { get; set; }
        public BrowserSettings BrowserSettings { get; set; }

        public event EventHandler<IsBrowserInitializedChangedEventArgs> IsBrowserInitializedChanged;
        public event EventHandler<LoadErrorEventArgs> LoadError;
        public event EventHandler<FrameLoadStartEventArgs> FrameLoadStart;
        public event EventHandler<FrameLoadEndEventArgs> FrameLoadEnd;

        public IFrame GetMainFrame()
        {
            return mainFrame;
        }

        /// <summary>
        /// The stub only stores the object, and since no script runs here it is never reachable
        /// from a page.
        /// </summary>
        public void RegisterAsyncJsObject(string name, object objectToBind)
        {
            jsObjects[name] = objectToBind;
        }

        /// <summary>
        /// Takes the address, asks the request handler as a browser does before it loads, then
        /// raises LoadError (Aborted) for a cancelled request, else the frame load events.
        /// </summary>
        public void Load(string url)
        {
            var request = new Request { Url = url };
            mainFrame.Url = url;
            // The stub raises these events synchronously on the calling thread, while CefSharp
            // raises them later from its own threads.
            FrameLoadStart?.Invoke(this, new FrameLoadStartEventArgs(url));
            // Only the request handler is asked. ResourceHandlerFactory is never consulted here,
            // whereas CefSharp asks it for each resource request.
            if (RequestHandler != null && RequestHandler.OnBeforeResourceLoad(this, null, mainFrame, request, null) == CefReturnValue.Cancel)
            {
                LoadError?.Invoke(this, new LoadErrorEventArgs(CefErrorCode.Aborted, url));
                return;
            }
            mainFrame.Url = request.Url;
            FrameLoadEnd?.Invoke(this, new FrameLoadEndEventArgs(request.Url));
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            IsBrowserInitializedChanged?.Invoke(this, new IsBrowserInitializedChangedEventArgs());
            Load(mainFrame.Url);
        }

        private class Request : IRequest
        {
            public string Url { get; set; }
        }

        private class Frame : IFrame
        {
            private readonly ChromiumWebBrowser owner;

            public Frame(ChromiumWebBrowser owner)
            {
                this.owner = owner;
            }

            public string Url { get; set; }

            public void LoadUrl(string url)
            {
                owner.Load(url);
            }

            public void ExecuteJavaScriptAsync(string code, string scriptUrl)
            {
            }
        }
    }
}
