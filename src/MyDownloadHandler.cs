/*
 * Intercepts browser download requests for local files and opens them with the program associated
 * with their type instead of saving them. OnBeforeDownload turns the file URL into a Windows path,
 * and GetTempFileUrl decides whether the file is decrypted into a temporary copy first.
 * OnDownloadUpdated only forwards progress to subscribers.
 */
using CefSharp;
using Zalrazo.Utilities;
using System;
using System.IO;

namespace Zalrazo
{
    public class MyDownloadHandler : IDownloadHandler
    {
        public string appFolderName = Config.GetValue("AppFolderName");

        public event EventHandler<DownloadItem> OnBeforeDownloadFired;

        public event EventHandler<DownloadItem> OnDownloadUpdatedFired;

        public void OnBeforeDownload(IBrowser browser, DownloadItem downloadItem, IBeforeDownloadCallback callback)
        {
            string filePath = downloadItem.Url.Replace("file:///", "").Replace("%20", " ").Replace('/', '\\');
            string tempFileUrl = GetTempFileUrl(filePath);
            Helper.GetFileAssociationAndOpenIt(tempFileUrl);

            // The callback is disposed without Continue being called, so the browser does not save
            // the file itself.
            using (callback)
            {
            }
        }

        public void OnDownloadUpdated(IBrowser browser, DownloadItem downloadItem, IDownloadItemCallback callback)
        {
            OnDownloadUpdatedFired?.Invoke(this, downloadItem);
        }

        private string GetTempFileUrl(string docUrl)
        {
            try
            {
                // Text before the first "OEBPS\" is the book root, and its spacer8.gif holds the
                // key; without that file the path is returned unchanged.
                string[] parts = docUrl.Split(new string[] { @"OEBPS\" }, StringSplitOptions.None);
                string spacerGifPath = parts[0] + @"OEBPS\spacer8.gif";
                if (!File.Exists(spacerGifPath)) return docUrl;

                string key = OpenSSLHelper.GetBookKey(spacerGifPath);
                string extension = Path.GetExtension(docUrl);
                string tempFilePath = Config.GetValue("TempDocDir") + @"\" + Guid.NewGuid().ToString() + extension;
                bool isSuccess = OpenSSLHelper.DecryptToNewFile(docUrl, key, tempFilePath);
                // A failed decryption or any exception falls back to the original path.
                return isSuccess ? tempFilePath : docUrl;
            }
            catch (Exception)
            {
                return docUrl;
            }
        }
    }
}
