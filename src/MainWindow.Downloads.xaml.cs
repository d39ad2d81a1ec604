/*
 * Handles book-shelf actions in the main window: reading a downloaded book, starting, tracking,
 * cancelling and retrying per-book downloads, opening chapter lists, routing dashboard links, and
 * adding or removing books in collections in the local database. A cover click goes through
 * ImageButton_Click and ReadOrDownloadBook to ReadOrDownloadBookWithBookId, which either opens the
 * stored browse.html in Chromium or calls CreateNewDownloadJobAndRun. Each job is a
 * BackgroundWorker kept in _downloadJobs by book id, together with its CancellationTokenSource and
 * display object. bg_DoWork downloads or extracts the book and saves its folder names to the
 * database; bg_RunWorkerCompleted then either finishes through UpdateDownloadedBookDisplay and
 * CancelDownload or retries after a session timeout, counted in _downloadJobRetryCounts. A BookId
 * of 0 marks a parent entry that groups chapters.
 */
using CefSharp;
using Zalrazo.Utilities;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace Zalrazo
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Adds or removes book links in a named collection, using one database context and one
        /// SaveChanges per call. isDelete chooses removal, and isBookChapters chooses between
        /// handling only bookId or every book whose ChapterCollectionName equals
        /// chapterCollectionName. The collection id comes from the first row with that name; if
        /// none matches, FirstOrDefault gives 0 and new rows are written with CollectionId 0.
        /// </summary>
        private static void AddToRemoveFromCollectionInDatabase(string collectionName, string chapterCollectionName, int bookId, bool isBookChapters, bool isDelete)
        {
            using (ZalrazoEntity db = new ZalrazoEntity(Config.GetValue("EntityName")))
            {
                var collectionId = db.Collections.Where(c => c.CollectionName == collectionName).Select(c => c.CollectionId).FirstOrDefault();
                if (isDelete)
                {
                    if (isBookChapters)
                    {
                        // Chapter removal matches links by CollectionName, not by collectionId, so
                        // it does not depend on the id lookup above. The chapter ids are built
                        // into a list in memory first, so Contains can be sent to the database as
                        // a list of values.
                        var bookIdsOfChapters =
                            db.Books.Where(b => !String.IsNullOrEmpty(b.ChapterCollectionName) && b.ChapterCollectionName == chapterCollectionName)
                                    .OrderBy(b => b.BookId)
                                    .Select(b => b.BookId).ToList();
                        var collectionBooksRange = db.CollectionBooks.Where(c => c.CollectionName == collectionName && bookIdsOfChapters.Contains(c.BookId)).ToList();
                        db.CollectionBooks.RemoveRange(collectionBooksRange);
                        db.SaveChanges();
                        Log.Instance.Info("A book with chapters named " + chapterCollectionName + " is removed from collection " + collectionName + " in local database.");
                    }
                    else
                    {
                        // Single-book removal matches on collectionId and bookId and removes only
                        // the first matching link, so a duplicated link leaves its other copies in
                        // place.
                        var collectionBook = db.CollectionBooks.Where(c => c.CollectionId == collectionId && c.BookId == bookId).FirstOrDefault();
                        db.CollectionBooks.Remove(collectionBook);
                        db.SaveChanges();
                        Log.Instance.Info("A book with book id " + bookId + " is removed from collection " + collectionName + " in local database.");
                    }
                }
                else
                {
                    if (isBookChapters)
                    {
                        // Chapters already linked to the target collection are skipped, so only
                        // the missing ones are added.
                        var existingChapterIds = db.CollectionBooks.Where(b => b.CollectionName == collectionName).Select(b => b.BookId).ToList();
                        // Example: chapters with ids 11, 12 and 13 share the chapter collection
                        // name, and the collection already links 12; newChapterIds is then 11 and
                        // 13, and only those two rows are added. An empty result still calls
                        // SaveChanges and still logs the addition.
                        var newChapterIds =
                            db.Books.Where(b => !String.IsNullOrEmpty(b.ChapterCollectionName) && b.ChapterCollectionName == chapterCollectionName && !existingChapterIds.Contains(b.BookId))
                                    .OrderBy(b => b.BookId)
                                    .Select(b => b.BookId).ToList();
                        var collectionBooks = new List<CollectionBook>();
                        foreach (var chapterId in newChapterIds)
                        {
                            collectionBooks.Add(new CollectionBook { CollectionId = collectionId, CollectionName = collectionName, BookId = chapterId });
                        }
                        db.CollectionBooks.AddRange(collectionBooks);
                        db.SaveChanges();
                        Log.Instance.Info("A book with chapters named " + chapterCollectionName + " is added to collection " + collectionName + " in local database.");
                    }
                    else
                    {
                        // Adding a single book does no existence check, so calling this twice for
                        // the same book and collection writes two links.
                        db.CollectionBooks.Add(new CollectionBook { CollectionId = collectionId, CollectionName = collectionName, BookId = bookId });
                        db.SaveChanges();
                        Log.Instance.Info("A book with book id " + bookId + " is added to collection " + collectionName + " in local database.");
                    }
                }
            }
        }

        /// <summary>
        /// Builds a parent entry for a chapter group from one display object. The display fields
        /// are copied and BookId is set to 0, which ReadOrDownloadBook and OpenChapters treat as
        /// the mark of a parent. The source's Children entries are then added to the new object's
        /// Children list. Properties not named here, such as SizeInKB, are not copied.
        /// </summary>
        private BookInfoObject CloneParentBookObject(BookInfoObject bookObject)
        {
            var parent = new BookInfoObject
            {
                Title = bookObject.Title,
                BookId = 0,
                BlackCoverWidth = bookObject.BlackCoverWidth,
                BlackCoverHeight = bookObject.BlackCoverHeight,
                BlackCoverVisibility = bookObject.BlackCoverVisibility,
                ImageStyle = bookObject.ImageStyle,
                SourceImage = bookObject.SourceImage,
                ImageContextMenu = bookObject.ImageContextMenu,
                CloudBackVisibility = bookObject.CloudBackVisibility,
                CloudDoneStyle = bookObject.CloudDoneStyle,
                CloudDoneVisibility = bookObject.CloudDoneVisibility,
                ProgressBarVisibility = bookObject.ProgressBarVisibility,
                CrossBackVisibility = bookObject.CrossBackVisibility,
                CrossForeVisibility = bookObject.CrossForeVisibility,
                IsButtonEnabled = bookObject.IsButtonEnabled,
                ChapterCount = bookObject.ChapterCount,
                ChapterUivisibility = bookObject.ChapterUivisibility,
                DownloadProgress = bookObject.DownloadProgress,
                DownloadIconVisibility = bookObject.DownloadIconVisibility,
                ExpiredTextVisibility = bookObject.ExpiredTextVisibility
            };
            foreach (var child in bookObject.Children)
            {
                parent.Children.Add(child);
            }
            return parent;
        }

        /// <summary>
        /// Returns the context-menu headers to show for a book. ToggleContextMenuItemsVisibility
        /// matches them against the menu, so each string must equal a MenuItem header exactly.
        /// Example: a locally saved book with a newer version yields "Perbarui", "Baca", "Rincian",
        /// "Hapus unduhan", "Tambahkan ke", "Keluarkan buku"; if its ExpiryDate is today, "Baca" is
        /// then removed.
        /// </summary>
        private List<string> PrepareVisibleMenuItems(Book book, bool isSavedLocally, bool hasNewerVersionToDownload)
        {
            var visibleMenuItems = new List<string>();
            if (isSavedLocally)
            {
                visibleMenuItems = new List<string> { "Baca", "Rincian", "Hapus unduhan", "Tambahkan ke", "Keluarkan buku" };
                if (hasNewerVersionToDownload)
                    visibleMenuItems.Insert(0, "Perbarui");
            }
            else
            {
                visibleMenuItems = new List<string> { "Unduh", "Rincian", "Tambahkan ke", "Keluarkan buku" };
                // For a book not saved locally, the entry inserted at index 1 depends on
                // Bookmarked and lands right after "Unduh".
                if (book.Bookmarked)
                    visibleMenuItems.Insert(1, "Sembunyikan dari Terunduh");
                else
                    visibleMenuItems.Insert(1, "Arsipkan");
            }

            // A book counts as expired on its expiry date itself, not only after it; a null
            // ExpiryDate never expires.
            var isExpired = book.ExpiryDate.HasValue && book.ExpiryDate.Value.CompareTo(DateTime.Today) <= 0;
            if (isExpired)
            {
                if (visibleMenuItems.Contains("Baca"))
                    visibleMenuItems.Remove("Baca");
                if (visibleMenuItems.Contains("Unduh"))
                    visibleMenuItems.Remove("Unduh");
            }

            return visibleMenuItems;
        }

        /// <summary>
        /// Shows only the menu items whose header is in the list and collapses the rest. Every item
        /// in the menu must be a MenuItem, because the foreach cast throws otherwise. An item whose
        /// header is not a string gives null and is collapsed.
        /// </summary>
        private static void ToggleContextMenuItemsVisibility(ContextMenu contextMenu, List<string> visibleMenuItems)
        {
            foreach (MenuItem item in contextMenu.Items)
            {
                item.Visibility = visibleMenuItems.Contains(item.Header as string) ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Handles a click on a cover button whose Tag holds the book id. A Tag of 0 marks a
        /// parent, whose title is read from the TextBlock at index 7 of the button's Grid so that
        /// the entry can be found by title instead of by id. The Grid layout must keep that
        /// TextBlock at that position.
        /// </summary>
        private void ImageButton_Click(object sender, RoutedEventArgs e)
        {
            Log.Instance.Info("Image button or book cover is clicked.");
            var button = sender as Button;
            int? bookId = button.Tag as int?;
            BookInfoObject bookObject;
            // button is a parent or chapter with BookId > 0
            if (bookId == 0)
            {
                var parentPanel = button.Content as Grid;
                var title = (parentPanel.Children[7] as TextBlock).Text;
                bookObject = GetBookObjectByTitle(title);
            }
            else
            {
                bookObject = GetBookObjectById(bookId);
            }
            ReadOrDownloadBook(bookObject);
        }

        /// <summary>
        /// Returns the first entry in CurrentBooksList with that title, or null; with duplicate
        /// titles the earlier entry wins.
        /// </summary>
        private BookInfoObject GetBookObjectByTitle(string bookTitle)
        {
            return CurrentBooksList.Where(b => b.Title == bookTitle).FirstOrDefault();
        }

        /// <summary>
        /// bookId must have a value, because .Value throws on null; returns the first matching
        /// entry or null.
        /// </summary>
        public BookInfoObject GetBookObjectById(int? bookId)
        {
            return CurrentBooksList.Where(b => b.BookId == bookId.Value).FirstOrDefault();
        }

        /// <summary>
        /// The checks run in a fixed order. A disabled entry shows the expiry message, and a parent
        /// entry (BookId 0) opens its chapter list. An entry with SizeInKB of 0 or less shows a
        /// no-content message. Only then is the book read or downloaded by id.
        /// </summary>
        private void ReadOrDownloadBook(BookInfoObject book, bool isUpdateBook = false)
        {
            if (book.IsButtonEnabled == false)
            {
                MessageBox.Show("Buku ini telah kedaluwarsa.");
                return;
            }

            var bookId = book.BookId;
            var isParentBook = bookId == 0;
            if (isParentBook)
            {
                OpenChapters(book.Title);
                return;
            }

            if (book.SizeInKB <= 0)
            {
                MessageBox.Show("This book has no content.");
                return;
            }

            ReadOrDownloadBookWithBookId(bookId, isUpdateBook);
        }

        /// <summary>
        /// Decides between opening a downloaded book and managing its download. A book counts as
        /// pending when its CloudDoneStyle is the same Style object as the "CloudPending" resource.
        /// It is read when no job runs for it, its database row has both folder names, and it is
        /// not a pending book with an update requested. Every other case falls to the download
        /// branch.
        /// </summary>
        public void ReadOrDownloadBookWithBookId(int bookId, bool isUpdateBook = false)
        {
            var bookObject = GetBookObjectById(bookId);
            var isUnlockedBook = bookObject.CloudDoneStyle == Application.Current.Resources["CloudPending"] as Style;

            // Book is already downloaded, read it
            if (!_downloadJobs.ContainsKey(bookId) && BookIsDownloaded(bookId) && (!isUnlockedBook || (isUnlockedBook && !isUpdateBook)))
            {
                Log.Instance.Info("Begin reading book id: " + bookId);
                using (ZalrazoEntity db = new ZalrazoEntity(Config.GetValue("EntityName")))
                {
                    // BookIsDownloaded has just confirmed that this row exists with both folder
                    // names, which the path below uses.
                    var book = db.Books.Find(bookId);
                    _bookUrl = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\" + appFolderName + @"\" + siteName + @"\ebatitle\" + book.EbaTitle + @"\" + book.PreviewDir + @"\browse.html";
                    //IMPORTANT should set book version here before opening a book
                    Application.Current.Properties["BookId"] = bookId.ToString();
                    // The version is stored as a string in the application properties, next to the
                    // BookId set just above.
                    Application.Current.Properties["BookVersion"] = book.Version.ToString();
                    // InitializeChromium receives the local browse.html path, built from the
                    // AppData folder, the app and site folders, and the book's two folder names.
                    InitializeChromium(_bookUrl);
                }
            }
            else
            {
                // isOnline is a field, so this fresh value is also what bg_DoWork reads for a job
                // started below.
                isOnline = IsOnline();

                // Book has not been downloaded
                if (!_downloadJobs.ContainsKey(bookId) && isUnlockedBook)
                {
                    // For a pending book about to download, the cloud icons are hidden and the
                    // download icon is shown. The offline branch below restores them when no
                    // download can start.
                    bookObject.CloudBackVisibility = Visibility.Hidden;
                    bookObject.CloudDoneVisibility = Visibility.Hidden;
                    bookObject.DownloadIconVisibility = Visibility.Visible;
                }

                if (_downloadJobs.ContainsKey(bookId))
                {
                    // A running job is cancelled only after the user confirms and only while its
                    // DownloadProgress is below 48; at or above that value a Yes answer does
                    // nothing. Cancelling also clears the retry count, so a later manual download
                    // starts counting again from 0.
                    var result = MessageBox.Show("Ingin batalkan unduh?", "Konfirmasi Aksi", MessageBoxButton.YesNo, MessageBoxImage.Exclamation);
                    if (result == MessageBoxResult.Yes)
                    {
                        if (bookObject.DownloadProgress < 48)
                        {
                            CancelDownload(bookId);
                            _downloadJobRetryCounts.Remove(bookId);
                        }
                    }
                }
                else
                {
                    int existingVersion;
                    // A packaged copy found by outpost is used before any network download, and
                    // this branch does not check isOnline. bg_DoWork still returns failed when
                    // isOnline is false and the book needs installing.
                    if (outpost.HasLocalEpub(bookId, out existingVersion))
                    {
                        CreateNewDownloadJobAndRun(bookId, true); // Extract packaged ebook from eepubook dir
                    }
                    else if (isOnline)
                    {
                        // CheckSession runs on this thread before the job and its worker are
                        // created.
                        CheckSession();
                        CreateNewDownloadJobAndRun(bookId);
                    }
                    else
                    {
                        // Book is removed from the database, but user can't get online
                        // or book has not been downloaded and we can't go online
                        if (isUnlockedBook)
                        {
                            bookObject.CloudBackVisibility = Visibility.Visible;
                            bookObject.CloudDoneVisibility = Visibility.Visible;
                            bookObject.DownloadIconVisibility = Visibility.Collapsed;
                        }
                        MessageBox.Show("Diperlukan Koneksi Internet");
                    }
                }
            }
        }

        /// <summary>
        /// Keeps at most one dashboard window through DashboardManager.dashboard. An existing one
        /// is only restored to Normal state and does not receive the new url. A new one is
        /// subscribed to DataChanged, kept on top, owned by this window and shown.
        /// </summary>
        private void InitializeDashboard(string url)
        {
            if (DashboardManager.dashboard != null)
            {
                DashboardManager.dashboard.WindowState = WindowState.Normal;
            }
            else
            {
                DashboardManager.dashboard = new Dashboard(url);
                DashboardManager.dashboard.DataChanged += Dashboard_DataChanged;
                DashboardManager.dashboard.Topmost = true;
                DashboardManager.dashboard.Owner = this;
                DashboardManager.dashboard.Show();
            }
        }

        /// <summary>
        /// The dashboard raises DataChanged with the URL itself as sender, so the cast yields the
        /// string to open; any other sender gives null.
        /// </summary>
        private void Dashboard_DataChanged(object sender, EventArgs e)
        {
            var url = sender as string;
            OpenBookFromDashboard(url);
        }

        /// <summary>
        /// Handles a psereader link while a book may already be open. With no open browser, the
        /// link goes to CheckApplicationArguments. Otherwise the tid value is compared with the
        /// configured current book id: the same book only moves to the requested page, while a
        /// different book closes the viewer and passes the link on. All exceptions, including bad
        /// query values, are logged and not rethrown.
        /// </summary>
        private void OpenBookFromDashboard(string url)
        {
            try
            {
                if (Application.Current.Properties["CurrentBrowser"] == null)
                {
                    CheckApplicationArguments(url);
                    return;
                }

                var uri = new Uri(url);
                if (uri.Scheme != "psereader") return;
                Log.Instance.Info("Begin processing internal application arguments = " + uri.AbsoluteUri);


                // The query is split into name=value pairs. Example: "?tid=42&page=3" gives tid 42
                // and page 3. A repeated name makes Dictionary.Add throw, which ends in the catch.
                var queryStr = uri.Query.Replace("?", "");
                var queryArgs = queryStr.Split('&');
                Dictionary<string, string> dictQueryArgs = new Dictionary<string, string>();
                foreach (var queryArg in queryArgs)
                {
                    var parts = queryArg.Split('=');
                    dictQueryArgs.Add(parts[0], parts[1]);
                }

                if (!dictQueryArgs.ContainsKey("tid")) return;
                var tempBookId = Convert.ToInt32(dictQueryArgs["tid"]);
                var currentBookId = Convert.ToInt32(Config.GetValue("BookId"));
                var currentBrowser = Application.Current.Properties["CurrentBrowser"] as Browser;

                // user wants to read the same book
                if (tempBookId == currentBookId)
                {
                    // A missing page argument opens page 0. The page is also stored as a string in
                    // the application properties.
                    var page = 0;
                    if (dictQueryArgs.ContainsKey("page"))
                        page = Convert.ToInt32(dictQueryArgs["page"]);
                    Application.Current.Properties["Page"] = page.ToString();

                    // Just navigate to the correct page
                    var chromiumWebBrowser = currentBrowser.browser;
                    var currentUrl = chromiumWebBrowser.GetMainFrame().Url;
                    // Any page anchor in the current URL is replaced. Example:
                    // ".../browse.html#_pg_pg-4" with page 7 becomes ".../browse.html#_pg_pg-7". A
                    // URL without the anchor simply gets it appended.
                    var parts = currentUrl.Split(new string[] { "#_pg_pg-" }, StringSplitOptions.None);
                    var destinationUrl = parts[0] + @"#_pg_pg-" + page;
                    chromiumWebBrowser.GetMainFrame().LoadUrl(destinationUrl);
                    chromiumWebBrowser.GetMainFrame().LoadUrl(destinationUrl);
                }
                // user wants to read a different book
                else
                {
                    Log.Instance.Info("Closing currently viewing book and attempt to open the right book");
                    // The current viewer is closed first. The link is then handed to the
                    // MainWindow instance kept in the application properties rather than to this
                    // instance.
                    currentBrowser.Close();
                    MainWindow mainWindow = Application.Current.Properties["MainWindow"] as MainWindow;
                    mainWindow.CheckApplicationArguments(url);
                }
            }
            catch (Exception e)
            {
                Log.Instance.Error(e, "Exception at OpenBookFromDashboard() of MainWindow.xaml.cs");
            }
        }

        /// <summary>
        /// Switches the shelf to the chapter view of one parent. The parent's Children are stored
        /// as the chapter list under its title, the current list key is set to the chapters key,
        /// and the title is remembered before UpdateCurrentBooksList rebuilds the view. If no entry
        /// with that title and BookId 0 exists, the null access is logged before any of these
        /// fields change.
        /// </summary>
        private void OpenChapters(string chapterCollectionName)
        {
            Log.Instance.Info("Begin opening a book with chapters in book shelf.");
            try
            {
                // Find the first 'Parent' BookInfoObject entry with the specified book title
                var parent = CurrentBooksList.Where(b => b.BookId == 0 && b.Title == chapterCollectionName).FirstOrDefault();
                DictBooksWithChaptersList[chapterCollectionName] = parent.Children;
                _CurrentBooksListKey = _ChaptersListKey;
                _CurrentChapterTitle = chapterCollectionName;
                UpdateCurrentBooksList();
                Log.Instance.Info("Book with chapters named \"" + chapterCollectionName + "\" is opened successfully in book shelf.");
            }
            catch (Exception e)
            {
                Log.Instance.Error(e, "Exception at OpenChapters() of MainWindows.xaml.cs.");
            }
        }

        /// <summary>
        /// Registers and starts one download job. The token source, book object and extract flag go
        /// to the worker as its argument. The worker, token source and book object are stored in
        /// _downloadJobs under the book id, which must not already be present, because Add throws
        /// on a duplicate key. The shown callers check ContainsKey or remove the old job first.
        /// </summary>
        private void CreateNewDownloadJobAndRun(int bookId, bool isExtractOnly = false)
        {
            Log.Instance.Info("Begin creating a new download job for book id: " + bookId);
            var bookObject = CurrentBooksList.Where(b => b.BookId == bookId).FirstOrDefault();
            var myCts = new CancellationTokenSource();
            var tuple = new Tuple<CancellationTokenSource, BookInfoObject, bool>(myCts, bookObject, isExtractOnly);
            var bg = new System.ComponentModel.BackgroundWorker
            {
                WorkerReportsProgress = true,
                WorkerSupportsCancellation = true
            };
            bg.ProgressChanged += UpdateDownloadProgress;
            bg.DoWork += bg_DoWork;
            bg.RunWorkerCompleted += bg_RunWorkerCompleted;
            var newJob = new Tuple<System.ComponentModel.BackgroundWorker, CancellationTokenSource, BookInfoObject>(bg, myCts, bookObject);
            _downloadJobs.Add(bookId, newJob);
            // The first job for a book records 0 retries, and each later job before the count is
            // cleared adds one. The session-timeout retry in bg_RunWorkerCompleted compares this
            // count with MAX_DOWNLOADJOBRETRY.
            if (_downloadJobRetryCounts.ContainsKey(bookId))
                _downloadJobRetryCounts[bookId]++;
            else
                _downloadJobRetryCounts.Add(bookId, 0);

            // Every job replaces the shared client field with a new HttpClient on the same
            // handler, with a referer header and, when configured, a custom identity header. The
            // timeout is counted after this job was added: a lone job gets 2 minutes (120
            // seconds), and a third concurrent job gets 4 minutes.
            client = new HttpClient(_handler);
            client.DefaultRequestHeaders.Add("referer", domainUrl);
            var customRequestHeader = Config.GetValue("CustomRequestHeader");
            if (!String.IsNullOrEmpty(customRequestHeader))
                client.DefaultRequestHeaders.Add("zalrazo-ident", customRequestHeader);
            // Default timeout = 100 seconds
            client.Timeout = new TimeSpan(0, 1 + _downloadJobs.Count, 0); // Each download will have additional 60 seconds extra timeout
            Log.Instance.Info("Downloading bookId " + bookId + " with timeout = " + client.Timeout.TotalSeconds + " seconds");

            // The download UI is switched before the worker starts, so the progress bar and cancel
            // cross are already visible when the first progress report arrives.
            bookObject.DownloadIconVisibility = Visibility.Collapsed;
            bookObject.ProgressBarVisibility = Visibility.Visible;
            bookObject.CrossBackVisibility = Visibility.Visible;
            bookObject.CrossForeVisibility = Visibility.Visible;
            bg.RunWorkerAsync(tuple);
        }

        /// <summary>
        /// Applies a worker progress report to a ProgressBar carried in UserState; reports with any
        /// other state are ignored.
        /// </summary>
        private void UpdateDownloadProgress(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {
            var progressPercentage = e.ProgressPercentage;
            var pb = e.UserState as ProgressBar;
            if (pb == null) return;
            pb.Value = progressPercentage;
        }

        /// <summary>
        /// Ends a job. With the defaults, the job's token is cancelled and the download icon is
        /// shown again; the failure paths also use the defaults. With isCancel false and
        /// isDownloadCompleted true, the retry count is cleared and the cloud icon is forced
        /// visible. When the job exists, its progress is reset, the progress bar and cross are
        /// hidden, and it is removed from _downloadJobs.
        /// </summary>
        private void CancelDownload(int bookId, bool isCancel = true, bool isDownloadCompleted = false)
        {
            // 1. Cancel download by sending cts.Cancel to the Outpost class
            // 2. Remove bookId and background worker from DownloadJobs dictionary
            // 3. Set visibilities of progressbar, cross and icon for download progress in the animated_grid

            if (isDownloadCompleted)
            {
                Log.Instance.Info("Download is completed for book id " + bookId + " and begin removing the download job.");
                _downloadJobRetryCounts.Remove(bookId);
            }

            if (isCancel)
                Log.Instance.Info("Begin canceling download of book id: " + bookId);
            try
            {
                // A missing job throws KeyNotFoundException here, which the catch logs, so nothing
                // below runs for it.
                var job = _downloadJobs[bookId];
                if (isCancel)
                {
                    var cts = job.Item2;
                    cts.Cancel();
                }
                var bookObject = job.Item3;
                bookObject.DownloadProgress = 0;
                bookObject.ProgressBarVisibility = Visibility.Collapsed;
                if (isCancel)
                    bookObject.DownloadIconVisibility = Visibility.Visible;

                // Start hack to show cloud icon after the download is completed
                var hasNewerVersionToDownload = false;
                // The flag is true only for an installed book whose database row has the
                // newer-version flag set. That case restores the pending cloud style, which
                // ReadOrDownloadBookWithBookId compares to tell update requests apart.
                using (ZalrazoEntity db = new ZalrazoEntity(Config.GetValue("EntityName")))
                {

                    var book = db.Books.Find(bookId);
                    hasNewerVersionToDownload = book != null && !String.IsNullOrEmpty(book.EbaTitle) && !String.IsNullOrEmpty(book.PreviewDir) && book.HasNewerVersionToDownload;
                }
                if (isDownloadCompleted)
                {
                    // Force icon visible just in case the background threads can't catch
                    SetCloudIconVisibility(bookObject, Visibility.Visible);
                }
                else if (hasNewerVersionToDownload)
                {
                    bookObject.CloudBackVisibility = Visibility.Visible;
                    bookObject.CloudDoneStyle = Application.Current.Resources["CloudPending"] as Style;
                    bookObject.CloudDoneVisibility = Visibility.Visible;
                    bookObject.DownloadIconVisibility = Visibility.Collapsed;
                }
                // End of hack

                bookObject.CrossBackVisibility = Visibility.Hidden;
                bookObject.CrossForeVisibility = Visibility.Hidden;
                // The job is removed before the optional reopen below, because
                // ReadOrDownloadBookWithBookId reads a book only when no job is registered for it;
                // otherwise it would offer to cancel the download.
                _downloadJobs.Remove(bookId);

                // A positive "Page" setting means the book was requested at a specific page, so
                // a completed download opens the book right after the job is removed. Any
                // exception, including a missing _downloadJobs entry, is only logged.
                if (isDownloadCompleted && !String.IsNullOrEmpty(Config.GetValue("Page")))
                {
                    var pageInt = Convert.ToInt32(Config.GetValue("Page"));
                    if (pageInt > 0)
                        ReadOrDownloadBookWithBookId(bookId);
                }
                Log.Instance.Info("Download job is cancelled/removed successfully.");
            }
            catch (Exception e)
            {
                Log.Instance.Error(e, "Exception at CancelDownload() of MainWindows.xaml.cs.");
            }
        }

        /// <summary>
        /// Runs after a successful download. It clears the database Bookmarked flag if set, hides
        /// the cancel cross, and puts this object into MyBooksList in place of any entry with the
        /// same id. The cloud icon is forced visible for a formerly bookmarked book or when the
        /// chapter view is open.
        /// </summary>
        private void UpdateDownloadedBookDisplay(BookInfoObject bookObject)
        {
            using (ZalrazoEntity db = new ZalrazoEntity(Config.GetValue("EntityName")))
            {
                var bookId = bookObject.BookId;
                var book = db.Books.Find(bookId);
                var bookmarked = book.Bookmarked;
                if (bookmarked)
                {
                    // Property Bookmarked is set to false if a book is downloaded in Katalog
                    book.Bookmarked = false;
                    book.UpdateDate = DateTime.Now;
                    db.Entry(book).State = EntityState.Modified;
                    db.SaveChanges();
                }

                // Toggle cross symbol's visibility
                bookObject.CrossBackVisibility = Visibility.Hidden;
                bookObject.CrossForeVisibility = Visibility.Hidden;

                var myBooksListItem = MyBooksList.Where(b => b.BookId == bookObject.BookId).FirstOrDefault();
                if (myBooksListItem != null)
                    MyBooksList.Remove(myBooksListItem);
                MyBooksList.Add(bookObject);
                if (bookmarked)
                    SetCloudIconVisibility(bookObject, Visibility.Visible);
                if (_CurrentBooksListKey == _ChaptersListKey)
                    SetCloudIconVisibility(bookObject, Visibility.Visible);
            }
        }

        /// <summary>
        /// A book counts as downloaded when its database row has both EbaTitle and PreviewDir; no
        /// files are checked here. Ids of 0 or less, including parent entries, return false, and so
        /// does a database error.
        /// </summary>
        private bool BookIsDownloaded(int bookId)
        {
            if (bookId <= 0) return false;
            try
            {
                using (ZalrazoEntity db = new ZalrazoEntity(Config.GetValue("EntityName")))
                {
                    var book = db.Books.Find(bookId);
                    return book != null && !String.IsNullOrEmpty(book.EbaTitle) && !String.IsNullOrEmpty(book.PreviewDir);
                }

            }
            catch (Exception e)
            {
                Log.Instance.Error(e, "Exception at BookIsDownloaded() of MainWindows.xaml.cs with book id: " + bookId);
                return false;
            }
        }

        /// <summary>
        /// Runs on the worker thread with its own database context. The result tuple starts as
        /// "failed" and is returned unchanged by every early exit. bg_RunWorkerCompleted therefore
        /// sees either that, or "success" at the end, with the same token, book object and extract
        /// flag.
        /// </summary>
        private void bg_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            using (ZalrazoEntity db = new ZalrazoEntity(Config.GetValue("EntityName")))
            {
                var tuple = e.Argument as Tuple<CancellationTokenSource, BookInfoObject, bool>;
                CancellationTokenSource cts = tuple.Item1;
                BookInfoObject bookObject = tuple.Item2;
                var isExtractOnly = tuple.Item3;
                var bookId = bookObject.BookId;
                var result = new Tuple<CancellationTokenSource, BookInfoObject, string, bool>(cts, bookObject, "failed", isExtractOnly);
                var book = db.Books.Find(bookId);
                if (book == null)
                {
                    e.Result = result;
                    return;
                }

                var eBaTitle = String.Empty;
                var previewDir = book.PreviewDir;
                var version = 0;
                // Download book is needed if we haven't downloaded it before or the downloaded one is a trial version
                if (!(!String.IsNullOrEmpty(book.EbaTitle) && !String.IsNullOrEmpty(book.PreviewDir) && !book.HasNewerVersionToDownload))
                {
                    if (!isOnline)
                    {
                        e.Result = result;
                        return;
                    }

                    if (isExtractOnly)
                    {
                        // The local install also returns the package version. The download path
                        // leaves version at 0, so SaveInstalledBook then keeps the stored version.
                        if (!new Outpost(client).InstallBookFromLocalDrive(bookId, cts, bookObject, out eBaTitle, out previewDir, out version))
                        {
                            e.Result = result;
                            return;
                        }
                    }
                    else
                    {
                        // The download receives the current PreviewDir and returns only the
                        // EbaTitle, so previewDir keeps its database value on this path.
                        if (!new Outpost(client).DownloadBook(bookId, cts, bookObject, previewDir, out eBaTitle))
                        {
                            e.Result = result;
                            return;
                        }
                    }

                    // Book download is completed, update the database
                    SaveInstalledBook(db, book, eBaTitle, previewDir, version);
                }
                // We have downloaded the book before, check the directory
                else
                {
                    eBaTitle = book.EbaTitle;
                    previewDir = book.PreviewDir;
                    var bookFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\" + appFolderName + @"\" + siteName + @"\ebatitle\" + eBaTitle + @"\" + previewDir;
                    var bookIndex = bookFolder + @"\browse.html";
                    // The database says the book is present, but the files may have been deleted.
                    // A missing folder or a missing browse.html causes a reinstall or a
                    // redownload, and the database row then takes the new folder names.
                    if (!Directory.Exists(bookFolder) || !File.Exists(bookIndex)) // Directory doesn't exist, redownload them
                    {
                        if (isExtractOnly)
                        {
                            if (!new Outpost(client).InstallBookFromLocalDrive(bookId, cts, bookObject, out eBaTitle, out previewDir, out version))
                            {
                                e.Result = result;
                                return;
                            }
                        }
                        else if (!new Outpost(client).DownloadBook(bookId, cts, bookObject, previewDir, out eBaTitle))
                        {
                            e.Result = result;
                            return;
                        }
                        SaveInstalledBook(db, book, eBaTitle, previewDir, version);
                    }
                }
                // _bookUrl is set to the installed book's browse.html path, using the same layout
                // as the reading branch.
                _bookUrl = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\" + appFolderName + @"\" + siteName + @"\ebatitle\" + eBaTitle + @"\" + previewDir + @"\browse.html";
                e.Result = new Tuple<CancellationTokenSource, BookInfoObject, string, bool>(cts, bookObject, "success", isExtractOnly);
                // Progress is set to 100 after the success result. The completed handler later
                // resets it to 0 through CancelDownload.
                bookObject.DownloadProgress = 100;
            }
        }

        /// <summary>
        /// Records an installed book: both folder names, the version only when positive, a cleared
        /// newer-version flag and the current time. The row is marked modified and saved at once,
        /// so book must have been loaded by the db passed in.
        /// </summary>
        private static void SaveInstalledBook(ZalrazoEntity db, Book book, string eBaTitle, string previewDir, int version)
        {
            book.EbaTitle = eBaTitle;
            book.PreviewDir = previewDir;
            if (version > 0) book.Version = version;
            book.HasNewerVersionToDownload = false;
            book.UpdateDate = DateTime.Now;
            db.Entry(book).State = EntityState.Modified;
            db.SaveChanges();
        }

        /// <summary>
        /// The argument is read as a nullable bool. Null or any non-bool value gives false, so only
        /// an explicit true is passed to ReloadWindow as its first argument.
        /// </summary>
        private void bgSwitchMode_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            var isManualSwitch = e.Argument as bool?;
            var bootToKatalog = isManualSwitch.HasValue && isManualSwitch.Value;
            ReloadWindow(bootToKatalog, "", false);
        }

        /// <summary>
        /// The argument must be a Tuple of the book object and the block flag. Anything else leaves
        /// tuple null, and the next line throws; the worker then reports that as its error.
        /// </summary>
        private void bgRemoveBook_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            var tuple = e.Argument as Tuple<BookInfoObject, bool>;
            BookInfoObject bookObject = tuple.Item1;
            var isBlockBook = tuple.Item2;
            RemoveBookOrChapters(bookObject, isBlockBook);
        }

        /// <summary>
        /// Runs through the synchronization context captured when the worker started, which is the
        /// UI thread for jobs started from the window. On failure, a user cancel shows nothing,
        /// because CancelDownload already removed the job. A session timeout under the retry limit
        /// logs in again and starts a new job. Any other failure shows a message, removes the job
        /// and clears the retry count. On success, the shelf display is updated and the job is then
        /// removed as completed.
        /// </summary>
        private void bg_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            // A worker that threw has no result to read. Its job, found by the worker, then takes
            // the failed path below; a job that a cancel has already removed needs nothing more.
            Tuple<CancellationTokenSource, BookInfoObject, string, bool> taskResult;
            if (e.Error != null)
            {
                Log.Instance.Error(e.Error, "Exception at bg_DoWork() of MainWindows.xaml.cs.");
                // The worker is matched by reference against the first item of each stored job.
                var failedJob = _downloadJobs.Values.FirstOrDefault(j => j.Item1 == sender);
                if (failedJob == null) return;
                taskResult = new Tuple<CancellationTokenSource, BookInfoObject, string, bool>(failedJob.Item2, failedJob.Item3, "failed", false);
            }
            else
                taskResult = e.Result as Tuple<CancellationTokenSource, BookInfoObject, string, bool>;
            CancellationTokenSource cts = taskResult.Item1;
            BookInfoObject bookObject = taskResult.Item2;
            var taskResultStatus = taskResult.Item3;
            int bookId = bookObject.BookId;
            bookObject.ProgressBarVisibility = Visibility.Collapsed;
            if (taskResultStatus == "failed")
            {
                // Only display the message box if download is manually canceled midway
                if (!cts.IsCancellationRequested)
                {
                    // A retry is taken only while this book's count is below MAX_DOWNLOADJOBRETRY.
                    // Example: the first job has count 0, a timeout starts a job with count 1, and
                    // so on until the limit is reached, when the failure message is shown instead.
                    // The timeout flag is cleared first, so the next failure counts as a timeout
                    // only if it is set again.
                    if (Config.GetValue("IsSessionTimeout") == "1"
                        && _downloadJobRetryCounts[bookId] < MAX_DOWNLOADJOBRETRY)
                    {
                        Application.Current.Properties["IsSessionTimeout"] = "0";
                        bookObject.DownloadProgress = 0;
                        // CancelDownload removes the old job without clearing the retry count.
                        // CreateNewDownloadJobAndRun can then add the new job under the same id
                        // and raise the count. Login and the request run before the new job,
                        // inside Dispatcher.Invoke.
                        CancelDownload(bookId);
                        Dispatcher.Invoke(() =>
                        {
                            Login();
                            SendRuaRequest();
                            CreateNewDownloadJobAndRun(bookId);
                        });
                    }
                    else
                    {
                        MessageBox.Show("Gagal unduh. Coba lagi nanti.");
                        bookObject.DownloadProgress = 0;
                        CancelDownload(bookId);
                        _downloadJobRetryCounts.Remove(bookId);
                    }
                }
            }
            else
            {
                // The display is updated before CancelDownload, which removes the job and, when a
                // positive Page setting exists, reopens the book.
                UpdateDownloadedBookDisplay(bookObject);
                CancelDownload(bookId, false, true);
            }
        }

        /// <summary>
        /// Closes _switchingForm whether the remove worker finished normally or with an error.
        /// </summary>
        private void bgRemoveBook_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            _switchingForm.Close();
        }

        /// <summary>
        /// Disables SynchIcon if it is enabled, then closes _switchingForm.
        /// </summary>
        private void bgSwitchMode_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            if (SynchIcon.IsEnabled)
                SynchIcon.IsEnabled = false;
            _switchingForm.Close();
        }
    }
}
