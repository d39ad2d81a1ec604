/*
 * Browser lifespan handler whose hooks do nothing beyond fixed return values: DoClose returns
 * true, and OnBeforePopup returns false with no replacement browser, leaving popups to CefSharp's
 * default handling.
 */
using CefSharp;

using CefSharp.WinForms;


namespace Zalrazo
{
    public class MyLifeSpanHandler : ILifeSpanHandler
    {
        public bool DoClose(IWebBrowser browserControl, IBrowser browser)
        {
            return true;
        }

        public void OnAfterCreated(IWebBrowser browserControl, IBrowser browser)
        {
        }

        public void OnBeforeClose(IWebBrowser browserControl, IBrowser browser)
        {
        }

        public bool OnBeforePopup(IWebBrowser browserControl, IBrowser browser, IFrame frame, string targetUrl, string targetFrameName, WindowOpenDisposition targetDisposition, bool userGesture, IPopupFeatures popupFeatures, IWindowInfo windowInfo, IBrowserSettings browserSettings, ref bool noJavascriptAccess, out IWebBrowser newBrowser)
        {
            // The out parameter must be assigned; null means no custom browser hosts the popup.
            newBrowser = null;
            return false;
        }
    }
}
