/*
 * Exposes a nested AsyncBoundObject whose public methods JavaScript can call. They synchronize and
 * download the OLF content, locate its files, open and resize the dashboard window, build bookmark
 * links and open external URLs. Every method except Error catches its own exceptions, logs them
 * and returns a string: a status text, a path, JSON or the exception message. Callers must tell
 * outcomes apart by comparing strings. Each call reads book data through its own short-lived
 * ZalrazoEntity. Window work goes through the WPF dispatcher, and the open dashboard is shared
 * through DashboardManager.dashboard.
 */
using CefSharp;
using Zalrazo.Utilities;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;

namespace Zalrazo
{
    /// <summary>
    /// Class BoundObject
    /// note: this class is only to prevent JS error "type error: object is not an object" when there is no C# method to handle the request comming from JS.
    /// </summary>
    public class BoundObject
    {
        #region isRemove

        public class AsyncBoundObject
        {
            /// <summary>
            /// Read once when the object is created, so GetLatestOlfContentPath does not see later
            /// config changes.
            /// </summary>
            public string appFolderName = Config.GetValue("AppFolderName");
            public string siteName = Config.GetValue("CurrentSiteName");
            public void Error()
            {
                // Always throws and, unlike the other methods, does not catch.
                throw new Exception("This is an exception coming from C#");
            }


            /// <summary>
            /// Returns "" when the OLF book row is absent, "error: …" when a step fails or throws,
            /// and "same" when the download reports no change (nothing is saved). Otherwise it
            /// returns "updated" after saving. patch goes to DownloadLmsDashboard as is, and
            /// inverted to SynchVersionsAndFiles.
            /// </summary>
            public string OlfSynchronize(bool patch = false, string olfmsg = "")
            {
                Log.Instance.Info("Beginning to synchronize / download olf book");
                try
                {
                    using (ZalrazoEntity zalrazo = new ZalrazoEntity(Config.GetValue("EntityName")))
                    {
                        Book book = zalrazo.Books.Where(b => b.BookId == UserSettingsManager.OlfBookId).FirstOrDefault();
                        if (book == null) return "";

                        bool same = false;

                        // The Outpost must already be stored in application properties; without it
                        // the next line throws, and the catch below returns the message.
                        Outpost outpost = (Outpost)Application.Current.Properties["Outpost"];
                        if (!outpost.SynchVersionsAndFiles(!patch)) return "error: Synch outpost failed";
                        if (!outpost.DownloadLmsDashboard(book.BookId, book.Version, olfmsg, out string newTitle, out string newPreviewDir, out same, patch)) return "error: Download failed";
                        if (same) return "same";

                        book.EbaTitle = newTitle;
                        book.PreviewDir = newPreviewDir;
                        book.UpdateDate = DateTime.Now;

                        // Marking the tracked entity Modified makes the save update all its
                        // columns.
                        zalrazo.Entry(book).State = System.Data.Entity.EntityState.Modified;
                        zalrazo.SaveChanges();
                        // Cleared only after SaveChanges succeeds, so a failed save leaves the
                        // flag as it was.
                        Application.Current.Properties["NewLmsVersion"] = "0";

                        Log.Instance.Info("LMS book (book id " + UserSettingsManager.OlfBookId + ") is downloaded successfully");

                        return "updated";
                    }
                }
                catch (Exception ex)
                {
                    string msg = ex.Message;
                    Log.Instance.Error(ex, "Exception at DownloadEpub() of BoundObject.cs");
                    return "error: " + msg;
                }
            }

            public string GetBookmarkUrl()
            {
                try
                {
                    int currentlyViewingBookId = Convert.ToInt32(Config.GetValue("BookId"));
                    // An id of zero or less means no book is open.
                    if (!(currentlyViewingBookId > 0)) return "No book is opened.";

                    // CurrentBrowser must hold a Browser. Otherwise browser is null, and the
                    // resulting exception's message is returned.
                    Browser browser = Application.Current.Properties["CurrentBrowser"] as Browser;
                    CefSharp.WinForms.ChromiumWebBrowser currentPlayer = browser.browser;
                    string url = currentPlayer.GetMainFrame().Url;

                    // retrieve page no
                    string[] pages = url.Split(new[] { "#_pg_pg-" }, StringSplitOptions.None);
                    // Without the page marker the link points to page 1. The text after the first
                    // marker, up to any second one, is taken as it stands.
                    string pageNo = pages.Count() > 1 ? pages[1] : "1";

                    // retrieve book title
                    string bookTitle = "";
                    using (ZalrazoEntity zalrazo = new ZalrazoEntity(Config.GetValue("EntityName")))
                    {
                        Book book = zalrazo.Books.Where(b => b.BookId == currentlyViewingBookId).FirstOrDefault();
                        // Escaping keeps spaces and & in the title from breaking the query; a
                        // missing book leaves the title empty.
                        if (book != null)
                            bookTitle = Uri.EscapeDataString(book.Title);
                    }

                    // generate bookmark url
                    url = "psereader://goto?tid=" + currentlyViewingBookId + "&page=" + pageNo + "&title=" + bookTitle;
                    Log.Instance.Info("Generated bookmark URL = " + url);
                    return url;
                }
                catch (Exception ex)
                {
                    string msg = ex.Message;
                    Log.Instance.Error(ex, "Exception at GetBookmarkUrl() of BoundObject.cs");
                    return msg;
                }
            }

            /// <summary>
            /// The path ends with a backslash. When the book or either folder name is missing, it
            /// returns a fixed "not downloaded" text. GetOlfContentFiles compares against that
            /// exact text, so both must change together.
            /// </summary>
            public string GetLatestOlfContentPath()
            {
                try
                {
                    string filePath = string.Empty;

                    using (ZalrazoEntity zalrazo = new ZalrazoEntity(Config.GetValue("EntityName")))
                    {
                        Book book = zalrazo.Books.Where(b => b.BookId == UserSettingsManager.OlfBookId).FirstOrDefault();

                        // make sure olf content is prepared
                        if (!(book != null && !string.IsNullOrEmpty(book.EbaTitle) && !string.IsNullOrEmpty(book.PreviewDir))) return "Content is not downloaded yet.";

                        filePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\" + appFolderName + "\\" + siteName + "\\ebatitle\\" + book.EbaTitle + "\\" + book.PreviewDir + "\\";

                    }
                    return filePath;
                }
                catch (Exception ex)
                {
                    string msg = ex.Message;
                    Log.Instance.Error(ex, "Exception at GetLatestOlfContentPath() of BoundObject.cs");
                    return msg;
                }
            }

            public string GetOlfContentFiles()
            {
                try
                {
                    string filePath = GetLatestOlfContentPath();

                    if (filePath == "Content is not downloaded yet.") return filePath;

                    // build directory list
                    DirectoryObject directory = new DirectoryObject(filePath, "folder");

                    // Only the root's children are serialized, not the root entry itself.
                    return JsonConvert.SerializeObject(directory.children);
                }
                catch (Exception ex)
                {
                    string msg = ex.Message;
                    Log.Instance.Error(ex, "Exception at GetOlfContentFiles() of BoundObject.cs");
                    return msg;
                }
            }


            /// <summary>
            /// Checks run in order: the olflib package row and the index file must both exist, then
            /// no dashboard may already be open. Only then is a window created.
            /// </summary>
            public string OpenOlf()
            {
                try
                {
                    string indexPath = Config.GetLmsIndexPath();

                    using (ZalrazoEntity zalrazo = new ZalrazoEntity(Config.GetValue("EntityName")))
                    {
                        var package = zalrazo.PackageLibraries.Where(p => p.PackageName == "olflib").FirstOrDefault();
                        if (package == null || !System.IO.File.Exists(indexPath))
                            return "You have not redeemed this feature yet. Access denied.";
                    }

                    if (DashboardManager.dashboard != null)
                        return "OLF is currently opened.";

                    // The window must be created and shown on the UI thread; Invoke blocks until
                    // the dispatcher has done it.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        DashboardManager.dashboard = new Dashboard(indexPath);
                        DashboardManager.dashboard.Topmost = true;
                        // Null when no MainWindow is open, which leaves the dashboard without an
                        // owner.
                        DashboardManager.dashboard.Owner = Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
                        DashboardManager.dashboard.Show();
                    });
                    return "OLF is opened successfully";
                }
                catch (Exception ex)
                {
                    string msg = ex.Message;
                    Log.Instance.Error(ex, "Exception at OpenOlf() of BoundObject.cs");
                    return msg;
                }
            }

            public string OpenWebUrl(string url = "about:blank")
            {
                try
                {
                    if (url.StartsWith("psereader://goto"))
                    {

                        Log.Instance.Info("Is opening bookmark book URL: " + url);

                        try
                        {

                            Uri myUri = new Uri(url);
                            string bookmarkConfig = myUri.Query.Replace("?", "");
                            string[] pairs = bookmarkConfig.Split('&');
                            Dictionary<string, string> configValue = new Dictionary<string, string>();
                            foreach (string p in pairs)
                            {
                                // A pair without = throws on pair[1], and a repeated key throws in
                                // Add. The catch below returns either message.
                                string[] pair = p.Split('=');
                                configValue.Add(pair[0], pair[1]);
                            }

                            if (!configValue.ContainsKey("tid")) return "Invalid book id";

                            int bookId = Convert.ToInt32(configValue["tid"]);

                            using (ZalrazoEntity zalrazo = new ZalrazoEntity(Config.GetValue("EntityName")))
                            {
                                Book book = zalrazo.Books.Where(b => b.BookId == bookId).FirstOrDefault();
                                if (book == null) return "Book not found";

                                if (book.Archived) return "Book is archived";

                                // Expired when ExpiryDate is at or before midnight today; for
                                // example, an expiry of yesterday gives a negative CompareTo.
                                bool isExpired = book.ExpiryDate != null && book.ExpiryDate.Value.CompareTo(DateTime.Today) <= 0;
                                if (isExpired) return "Book is expired";
                            }
                        }

                        catch (Exception ex)
                        {
                            string msg = ex.Message;
                            Log.Instance.Error(ex, "Exception at OpenWebUrl() of BoundObject.cs");
                            return msg;
                        }
                    }

                    // Reached for every URL, including a bookmark link that passed the checks
                    // above.
                    if (!IsOpenableUrl(url)) return "Invalid URL";

                    Process.Start(url);
                    return "URL is opened in default Internet browser successfully.";
                }
                catch (Exception ex)
                {
                    string msg = ex.Message;
                    Log.Instance.Error(ex, "Exception at OpenWebUrl() of BoundObject.cs");
                    return msg;
                }
            }

            private static bool IsOpenableUrl(string url)
            {
                if (url == "about:blank") return true;
                Uri uri;
                if (!Uri.TryCreate(url, UriKind.Absolute, out uri)) return false;
                return uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == "psereader";
            }

            public string Resize(string size = "")
            {
                // An empty size returns "" without touching the window. Otherwise the dashboard
                // from OpenOlf must exist; if it is null, the assignments throw inside Invoke and
                // the message is returned.
                if (size == "") return "";
                try
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        double screenWidth = SystemParameters.PrimaryScreenWidth;
                        double screenHeight = SystemParameters.PrimaryScreenHeight;

                        // Default is 80% of the primary screen. "medium", "big", "full" and
                        // unknown names keep it, while "small" uses a fixed 375×667.
                        double width = screenWidth * 0.8;
                        double height = screenHeight * 0.8;

                        switch (size)
                        {
                            case "small":
                                width = 375; height = 667;
                                break;
                            case "medium":
                                break;
                            case "big":
                                break;
                            case "full":
                                break;
                        }
                        DashboardManager.dashboard.Width = width;
                        DashboardManager.dashboard.Height = height;
                        // Centres the window on the primary screen. On a 1920×1080 screen, "small"
                        // gives Left 960−187.5 = 772.5 and Top 540−333.5 = 206.5.
                        DashboardManager.dashboard.Left = screenWidth / 2 - width / 2;
                        DashboardManager.dashboard.Top = screenHeight / 2 - height / 2;
                    });
                    return "OLF is resized successfully";

                }
                catch (Exception ex)
                {
                    string msg = ex.Message;
                    Log.Instance.Error(ex, "Exception at Resize() of BoundObject.cs");
                    return msg;
                }
            }
        }
        #endregion isRemove
    }
}
