/*
 * CefSharp render-process callbacks: logs uncaught JavaScript exceptions with the frame URL,
 * injects a configured script into each newly created V8 context, and writes focus changes to the
 * console. The script comes from LmsZalrazoOptionsScript when BrowserType is "LMS", and from
 * ZalrazoOptionsScript for "Book" or any other value.
 */
using System;
using CefSharp;
using Zalrazo.Utilities;

namespace Zalrazo
{
  public class RenderProcessMessageHandler : IRenderProcessMessageHandler
  {
    /// <summary>
    /// Called when an uncaught exception occurs in a V8 context.
    /// </summary>
    /// <param name="browserControl">The ChromiumWebbrowser control</param>
    /// <param name="browser"></param>
    /// <param name="frame">The frame</param>
    /// <param name="exception">The exception</param>
    public void OnUncaughtException(IWebBrowser browserControl, IBrowser browser, IFrame frame,
    JavascriptException exception)
    {
      // Logged at Info level: the frame URL, then the exception message on a new line.
      string msg = "Exception when rendering." +
        " URL = " + frame.Url +
        Environment.NewLine + exception.Message;
      Log.Instance.Info(msg);
    }

    void IRenderProcessMessageHandler.OnContextCreated(IWebBrowser browserControl, IBrowser browser, IFrame frame)
    {
      string jsCode = null;
      switch (Config.GetValue("BrowserType"))
      {
        case "LMS":
          jsCode = Config.GetValue("LmsZalrazoOptionsScript");
          // A null or empty setting means nothing is injected into this context.
          if (!string.IsNullOrEmpty(jsCode))
          {
            // The second argument is the script URL that CefSharp attaches to the code when
            // running it; the same value is used in both branches.
            frame.ExecuteJavaScriptAsync(jsCode, "about:blank");
          }
          break;
        case "Book":
        default:
          jsCode = Config.GetValue("ZalrazoOptionsScript");
          if (!string.IsNullOrEmpty(jsCode))
          {
            frame.ExecuteJavaScriptAsync(jsCode, "about:blank");
          }
          break;
      }
    }

    /// <summary>
    /// Releasing a context needs no cleanup here.
    /// </summary>
    void IRenderProcessMessageHandler.OnContextReleased(IWebBrowser browserControl, IBrowser browser, IFrame frame)
    {
    }

    void IRenderProcessMessageHandler.OnFocusedNodeChanged(IWebBrowser browserControl, IBrowser browser, IFrame frame, IDomNode node)
    {
      // A null node means focus left any node, so a fixed text is written instead of the node.
      string nodeDescription = (node == null ? "lost focus" : node.ToString());
      Console.WriteLine("OnFocusedNodeChanged() - " + nodeDescription);
    }
  }
}
