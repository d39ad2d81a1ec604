using CefSharp;
using Zalrazo.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;

namespace Zalrazo
{
    /// <summary>
    /// Serves the files of a book decrypted, with the key from the book's OEBPS\spacer8.gif.
    /// spacer8.gif itself, browse.html (beside OEBPS, written plain) and files with no spacer8.gif
    /// above them are left to the browser (null).
    /// </summary>
    public class MyResourceHandlerFactory : ResourceHandlerFactory
    {
        public MyResourceHandlerFactory(IEqualityComparer<string> comparer = null) : base(comparer)
        {
        }

        public override IResourceHandler GetResourceHandler(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request)
        {
            try
            {
                var uri = new Uri(request.Url);
                if (!uri.IsFile || Path.GetFileName(uri.LocalPath) == "spacer8.gif")
                    return null;

                var dir = Directory.GetParent(uri.LocalPath);
                while (dir != null && dir.Name != "OEBPS")
                    dir = dir.Parent;

                string spacerGifPath = dir == null ? null : Path.Combine(dir.FullName, "spacer8.gif");
                if (spacerGifPath == null || !File.Exists(spacerGifPath))
                    return null;

                byte[] data = OpenSSLHelper.DecryptFileBytes(uri.LocalPath, OpenSSLHelper.GetBookKey(spacerGifPath));
                return ResourceHandler.FromByteArray(data, MimeMapping.GetMimeMapping(uri.LocalPath));
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex, "Exception at GetResourceHandler() of MyResourceHandlerFactory.cs. Url = " + request.Url);
                return null;
            }
        }
    }
}
