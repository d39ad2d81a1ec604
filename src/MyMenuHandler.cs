/*
 * Replaces the browser's context menu. The default items are cleared, a Reload item is added when
 * the IsActivation setting is "1", and DevTools show and close items are added only when
 * CurrentDomainUrl differs from DomainUrl. OnContextMenuCommand acts on the two DevTools ids, and
 * RunContextMenu returns false so the default menu runner shows the model.
 */
using CefSharp;

using CefSharp.WinForms;

using Zalrazo.Utilities;
using System.Windows.Forms;

namespace Zalrazo
{
    public class MyMenuHandler : IContextMenuHandler
    {
        /// <summary>
        /// Custom command ids added to the menu and matched by value in OnContextMenuCommand.
        /// </summary>
        private const int ShowDevTools = 26501;
        private const int CloseDevTools = 26502;

        public void OnBeforeContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model)
        {
            model.Clear();

            if (Config.GetValue("IsActivation") == "1") model.AddItem(CefMenuCommand.Reload, "Reload");
            // Returning here leaves at most the Reload item in the menu.
            if (Config.GetValue("CurrentDomainUrl") == Config.GetValue("DomainUrl")) return;

            model.AddItem((CefMenuCommand)ShowDevTools, "Show DevTools");
            model.AddItem((CefMenuCommand)CloseDevTools, "Close DevTools");
        }

        public bool OnContextMenuCommand(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, CefMenuCommand commandId, CefEventFlags eventFlags)
        {
            if ((int)commandId == ShowDevTools)
            {
                browser.ShowDevTools();
            }

            if ((int)commandId == CloseDevTools)
            {
                browser.CloseDevTools();
            }

            // Returning false leaves every command to default handling as well, which is how the
            // built-in Reload command still runs.
            return false;
        }

        public void OnContextMenuDismissed(IWebBrowser browserControl, IBrowser browser, IFrame frame)
        {
        }

        public bool RunContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model, IRunContextMenuCallback callback)
        {
            return false;
        }
    }
}
