/*
 * Acts as the CefSharp request handler for an embedded browser, and almost all of its real work
 * happens in OnBeforeResourceLoad. That method repairs a doubled "//OEBPS" slash and cancels loads
 * for the custom popup, video, audio and link-to-book schemes and for home or my-books links. It
 * also redirects local file URLs that point outside the application's data folder into that
 * folder. The URL prefixes are instance fields computed once when the handler is built and shared
 * by the private matchers. Most other callbacks decline or do nothing, which leaves CEF's default
 * behaviour in place.
 */
using System;
using CefSharp;
using Zalrazo.Utilities;
using Newtonsoft.Json;

namespace Zalrazo
{
    public class MyRequestHandler : IRequestHandler
    {

        public string onlineDomainUrl = "http:/";
        public string originalDomainUrl = "file:///";
        /// <summary>
        /// A UNC network path such as "\\srv\share" makes this true, which switches
        /// IncorrentLocalDomainUrl and the rewrite to the server-path rules.
        /// </summary>
        public bool isServerPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData).StartsWith("\\\\");
        public string newDomainUrl = "file:///" + (Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\" + Config.GetValue("AppFolderName")).Replace('\\', '/').Replace(" ", "%20");
        public string popupDomainUrl = "popup://";
        public string videoDomainUrl = "video://";
        public string audioDomainUrl = "audio://";
        public string protocolUrl = "psereader://";
        /// <summary>
        /// If the "Rua" property is missing or not a string, the cast yields null and the prefix
        /// becomes just "://".
        /// </summary>
        public string linkToBookDomainUrl = (System.Windows.Application.Current.Properties["Rua"] as string) + "://";
        public string homeButtonUrl = "/etitle&func=track_title";
        public string myBooksUrl = "mybooks?output=json";
        public string redeemBooksUrl = "/ebook&func=assets&success=1";

        /// <summary>
        /// Disposing the callback without using it and returning false supplies no credentials; the
        /// certificate, quota and client-certificate handlers below follow the same pattern.
        /// </summary>
        public bool GetAuthCredentials(IWebBrowser browserControl, IBrowser browser, IFrame frame, bool isProxy, string host, int port, string realm, string scheme, IAuthCallback callback)
        {
            callback.Dispose();
            return false;
        }

        public bool OnBeforeBrowse(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, bool isRedirect)
        {
            return false;
        }

        public IResponseFilter GetResourceResponseFilter(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IResponse response)
        {
            return null;
        }

        public bool OnCertificateError(IWebBrowser browserControl, IBrowser browser, CefErrorCode errorCode, string requestUrl, ISslInfo sslInfo, IRequestCallback callback)
        {
            callback.Dispose();
            return false;
        }

        public bool OnOpenUrlFromTab(IWebBrowser browserControl, IBrowser browser, IFrame frame, string targetUrl, WindowOpenDisposition targetDisposition, bool userGesture)
        {
            return false;
        }

        public void OnPluginCrashed(IWebBrowser browserControl, IBrowser browser, string pluginPath)
        {
        }

        /// <summary>
        /// Returning true lets CEF hand "mailto" links and the app's own protocol to the operating
        /// system's registered handler; any other unknown scheme is not executed.
        /// </summary>
        public bool OnProtocolExecution(IWebBrowser browserControl, IBrowser browser, string url)
        {
            return url.StartsWith("mailto") || url.StartsWith(protocolUrl);
        }

        public bool OnQuotaRequest(IWebBrowser browserControl, IBrowser browser, string originUrl, long newSize, IRequestCallback callback)
        {
            callback.Dispose();
            return false;
        }

        public void OnRenderProcessTerminated(IWebBrowser browserControl, IBrowser browser, CefTerminationStatus status)
        {
        }

        public void OnRenderViewReady(IWebBrowser browserControl, IBrowser browser)
        {
        }

        public void OnResourceLoadComplete(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IResponse response, UrlRequestStatus status, long receivedContentLength)
        {
        }

        public void OnResourceRedirect(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, ref string newUrl)
        {
        }

        public bool OnResourceResponse(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IResponse response)
        {
            return false;
        }

        public bool OnSelectClientCertificate(IWebBrowser browserControl, IBrowser browser, bool isProxy, string host, int port, System.Security.Cryptography.X509Certificates.X509Certificate2Collection certificates, ISelectClientCertificateCallback callback)
        {
            callback.Dispose();
            return false;
        }

        public void OnResourceRedirect(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IResponse response, ref string newUrl)
        {
        }

        /// <summary>
        /// Runs before every resource request, and the request may be modified here because
        /// request.Url is written back.
        /// </summary>
        public CefReturnValue OnBeforeResourceLoad(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IRequestCallback callback)
        {
            // Collapses a doubled slash, e.g. ".../book//OEBPS/ch1.html" becomes
            // ".../book/OEBPS/ch1.html", before any other check reads the URL.
            if (request.Url.Contains("//OEBPS"))
            { 
                request.Url = request.Url.Replace("//OEBPS", "/OEBPS");
            }

            var url = request.Url;

            // These two resources only decide whether diagnostic lines are logged; they are not
            // treated differently otherwise.
            var isMainCss = url.Contains("ca7/style/ca7_eba/main_bs.css");
            var isLoadbookJs = url.Contains("ca7/ebook/loadbook.js");
            if(isMainCss || isLoadbookJs)
            {
                Log.Instance.Info("URL 1: " + url);
                Log.Instance.Info("ApplicationData: " + Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
                Log.Instance.Info("AppFolderName: " + Config.GetValue("AppFolderName"));
                Log.Instance.Info("newDomainUrl: " + newDomainUrl);
            }


            // Custom-scheme and navigation URLs are cancelled first, so they are never rewritten
            // as local files.
            if (isPopup(url) || isVideo(url) || isAudio(url) 
                || isHomeButtonOrMyBooksUrl(url) || isLinkToBookUrl(url))
                return CefReturnValue.Cancel;
            
            if (IncorrentLocalDomainUrl(url))
            {
                if (isMainCss || isLoadbookJs) Log.Instance.Info("Incorrect local domain URL: " + url);

                var urlParts = url.Split('/');
                var incorrectDomainUrl = isServerPath ? "file://" + urlParts[2] : originalDomainUrl + urlParts[3];
                if (isMainCss || isLoadbookJs) Log.Instance.Info("str: " + incorrectDomainUrl);

                // The result is newDomainUrl followed by the rest of the path, e.g.
                // ".../Roaming/X/Other/a.css". Replace affects every occurrence of the prefix in
                // the URL.
                url = url.Replace(incorrectDomainUrl, newDomainUrl);

                if (isMainCss || isLoadbookJs) Log.Instance.Info("Corrected URL 1 local domain URL: " + url);

                request.Url = url;
            }

            return CefReturnValue.Continue;
        }

        /// <summary>
        /// Decides whether a URL is a file URL that lies outside the app folder; browse.html pages
        /// are never treated as incorrect.
        /// </summary>
        private bool IncorrentLocalDomainUrl(string url)
        {
            if(url.EndsWith("browse.html"))
                return false;
            if (isServerPath)
            {
                var isMainCss = url.Contains("ca7/style/ca7_eba/main_bs.css");
                var isLoadbookJs = url.Contains("ca7/ebook/loadbook.js");
                // AppData is converted to URL form (forward slashes, "%20" for spaces) so it can
                // be compared against the request URL.
                var appdataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData).Replace('\\', '/').Replace(" ", "%20");

                if (isMainCss || isLoadbookJs)
                {
                    Log.Instance.Info("appdataPath = " + appdataPath);
                    Log.Instance.Info("url = " + url);
                    Log.Instance.Info("newDomainUrl = " + newDomainUrl);
                }
               
                // On a server path, a file URL counts as incorrect only if it neither starts with
                // newDomainUrl nor contains the AppData path, compared case-insensitively.
                return !url.StartsWith(newDomainUrl, StringComparison.OrdinalIgnoreCase) 
                    && url.StartsWith("file://", StringComparison.OrdinalIgnoreCase)
                    && !url.ToLower().Contains(appdataPath.ToLower());
            }
            else
            {
                return !url.StartsWith(newDomainUrl, StringComparison.OrdinalIgnoreCase) && url.StartsWith(originalDomainUrl, StringComparison.OrdinalIgnoreCase);
            }
        }

        private bool isRedeemBooksUrl(string url)
        {
            return url.Contains(redeemBooksUrl);
        }

        private bool isHomeButtonOrMyBooksUrl(string url)
        {
            // The ":/" suffix also matches a bare scheme such as "http:/" with nothing after it.
            return url.Contains(homeButtonUrl) || url.Contains(myBooksUrl) || url.EndsWith(":/");
        }

        private bool isAudio(string url)
        {
            return url.StartsWith(audioDomainUrl);
        }

        private bool isVideo(string url)
        {
            return url.StartsWith(videoDomainUrl);
        }

        private bool isBookUrl(string url)
        {
            // Matches browse.html pages only when the URL carries no "#" fragment.
            return url.Contains("browse.html") && !url.Contains("#");
        }

        private bool isPopup(string url)
        {
            return url.StartsWith(popupDomainUrl);
        }

        private bool isLinkToBookUrl(string url)
        {
            return url.StartsWith(linkToBookDomainUrl);
        }

        private bool IsOnlineDomainUrl(string url)
        {
            return url.StartsWith(onlineDomainUrl, StringComparison.OrdinalIgnoreCase) && !url.Contains("bookmark") && !url.Contains("/ebook&func=assets");
        }


        /// <summary>
        /// Cookies are read and written for every request without filtering.
        /// </summary>
        public bool CanGetCookies(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request)
        {
            return true;
        }

        public bool CanSetCookie(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, Cookie cookie)
        {
            return true;
        }
    }
}
