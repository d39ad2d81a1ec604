/*
 * Decides whether the server's book list, given as JSON, differs from the local Entity Framework
 * Books table; opens the HTTP session; and fills the shelf lists AllBooksList and MyBooksList from
 * that table. MybooksHasNewChanges turns the JSON into XML and runs a series of checks. It stops
 * at the first one that finds a difference. Login replaces the shared _handler, client and outpost
 * fields, and SendRuaRequest posts through that client, so Login has to run first.
 * InitializeMyBooks builds the shelf through InitializeNormalBooks2 and then
 * InitializeBooksWithChapters2, using one database context. The older InitializeNormalBooks and
 * InitializeBooksWithChapters variants also require the cover image file to exist on disk.
 */
using CefSharp;
using Zalrazo.Utilities;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Xml;

namespace Zalrazo
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns true at the first difference it finds, and false only when the JSON is null or
        /// empty or every check passes. It has a side effect: if it gets past the publisher and
        /// category checks, it clears the Bookmarked flag on every local book and saves that,
        /// whatever the final result. A missing child node or a non-numeric number throws, and
        /// nothing here catches it.
        /// </summary>
        private bool MybooksHasNewChanges(string json)
        {
            Log.Instance.Info("Begin checking for new changes in mybooks.json.");

            if (String.IsNullOrEmpty(json))
            {
                Log.Instance.Info("mybooks.json is empty.");
                return false;
            }

            // Newtonsoft needs a single root property for this conversion, and each element of a
            // JSON array becomes its own repeated element. GetElementsByTagName searches all
            // descendants, so it yields one node per book entry.
            var xmlDoc = JsonConvert.DeserializeXmlNode(json);
            var bookNodeList = xmlDoc.GetElementsByTagName("books").Cast<XmlNode>().ToList();

            using (var db = new ZalrazoEntity(Config.GetValue("EntityName")))
            {
                // Distinct makes duplicate ids count once. For example, entries with ids 5, 5 and
                // 7 give a count of 2. Entries of every status are counted, not only active or
                // pending ones.
                var bookIdsFromJson = bookNodeList.Select(b => Convert.ToInt32(b.SelectSingleNode("_id").InnerText)).Distinct().ToList();
                var bookCountFromJson = bookIdsFromJson.Count;
                var bookCountFromLocalDb = db.Books.Count();
                if (bookCountFromJson != bookCountFromLocalDb)
                {
                    string moreLess = bookCountFromJson > bookCountFromLocalDb ? "more" : "less";
                    Log.Instance.Info($"MybooksHasNewChanges is true because mybooks.json contains {moreLess} books than local db");
                    return true;
                }

                // The table is loaded once, so the per-book lookups in the loop below run in
                // memory.
                var localBooks = db.Books.ToList();

                var bookIdsFoundInJson = new List<int>();
                var pendingBookIds = new List<int>();

                var localBooksWithoutPublisherInfo = localBooks.Where(b => String.IsNullOrEmpty(b.Publisher)).ToList();
                // This fires only when every local book lacks a publisher and at least one book
                // exists. A single book with a publisher set prevents it.
                if (localBooksWithoutPublisherInfo.Count == localBooks.Count && localBooks.Count > 0)
                {
                    Log.Instance.Info($"MybooksHasNewChanges is true because this is the first time for this device to get publisher info for each book");
                    return true;
                }


                var localBooksWithoutCategoryInfo = localBooks.Where(b => String.IsNullOrEmpty(b.Category)).ToList();
                if (localBooksWithoutCategoryInfo.Count == localBooks.Count && localBooks.Count > 0)
                {
                    Log.Instance.Info($"MybooksHasNewChanges is true because this is the first time for this device to get category info for each book");
                    return true;
                }

                // Bookmarks are cleared before the per-book comparison. The save happens even if
                // the method later returns false.
                var bookmarkedBooks = localBooks.Where(b => b.Bookmarked).ToList();
                if (bookmarkedBooks.Count > 0)
                {
                    foreach (var b in bookmarkedBooks)
                    {
                        b.Bookmarked = false;
                        b.UpdateDate = DateTime.Now;
                        db.Entry(b).State = EntityState.Modified;
                    }
                    db.SaveChanges();
                }


                // Only "active" and "pending" entries are recorded as found. An entry with any
                // other status leaves its id out, so the local book with that id is treated as one
                // to delete below.
                foreach (XmlNode bNode in bookNodeList)
                {
                    string status = bNode.SelectSingleNode("status").InnerText;
                    int bookId = Convert.ToInt32(bNode.SelectSingleNode("_id").InnerText);
                    if (status == "active")
                    {
                        // The id is recorded before the null check. A missing active book ends the
                        // method with true straight away.
                        var dbBook = localBooks.Where(b => b.BookId == bookId).FirstOrDefault();
                        bookIdsFoundInJson.Add(bookId);
                        if (dbBook == null)
                        {
                            return true;
                        }

                        int version = Convert.ToInt32(bNode.SelectSingleNode("version").InnerText);
                        // When the local version is equal or higher, the individual fields are
                        // compared. When it is lower, the else branch reports a newer version. For
                        // example, local 3 against JSON 4 returns true.
                        if (dbBook.Version >= version)
                        {
                            int collectionSequence = Convert.ToInt32(bNode.SelectSingleNode("collection_seq").InnerText);
                            if (collectionSequence != dbBook.CollectionSequence)
                            {
                                return true;
                            }
                            int sizeInKb = Convert.ToInt32(bNode.SelectSingleNode("actual_kb").InnerText);
                            // A local size that is null always counts as a change. A local size of
                            // 0 counts only when the JSON now reports a positive size.
                            if ( dbBook.SizeInKB == null || (dbBook.SizeInKB == 0 && sizeInKb > 0) )
                            {
                                return true; // update image and toc if they were not downloaded previously due to book not yet published
                            }
                            string language = bNode.SelectSingleNode("language").InnerText;
                            if (!String.IsNullOrEmpty(language) && (dbBook.Language != language))
                            {
                                return true;
                            }
                            string expiry = bNode.SelectSingleNode("expiry").InnerText;
                            DateTime ed;
                            // An empty or unparseable expiry defaults to midnight today plus one
                            // year. A local ExpiryDate then matches only if it equals exactly that
                            // instant, because DateTime.Compare includes the time of day.
                            if (!DateTime.TryParse(expiry, out ed)) ed = DateTime.Today.AddYears(1);
                            if (dbBook.ExpiryDate == null || DateTime.Compare(dbBook.ExpiryDate.Value, ed) != 0)
                            {
                                return true;
                            }
                            // As with language, an empty value in the JSON never triggers a
                            // change. Only a non-empty value that differs does.
                            string samples = bNode.SelectSingleNode("samples").InnerText;
                            if ( !String.IsNullOrEmpty(samples) && (dbBook.Samples != samples) )
                            {
                                return true;
                            }
                        }
                        else
                        {
                            Log.Instance.Info($"MybooksHasNewChanges is true because mybooks.json contains at least one book that has newer version to update. Book id: {bookId}");
                            return true;
                        }
                    }
                    else if (status == "pending")
                    {
                        pendingBookIds.Add(bookId);
                        bookIdsFoundInJson.Add(bookId);
                    }
                }

                bookIdsFoundInJson.Sort();
                // This queries the database directly. Example: the JSON lists ids 1 and 2 as
                // active and 3 with some other status, and the local ids are 1, 2 and 3. The
                // counts matched earlier, but id 3 is flagged here.
                var bookToDelete = db.Books.Where(b => !bookIdsFoundInJson.Contains(b.BookId)).ToList();
                var idsToDelete = bookToDelete.Select(b => b.BookId).OrderBy(b => b).ToList();
                if (idsToDelete.Count > 0)
                {
                    Log.Instance.Info($"MybooksHasNewChanges is true because local db contains some books that need to be deleted");
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The dashboard button is visible only when all four hold: a package row named "olflib"
        /// exists, the LMS index file exists, the book with OlfBookId exists, and that book is not
        /// expired.
        /// </summary>
        private void SetDashboardButtonVisibility()
        {
            using (var db = new ZalrazoEntity(Config.GetValue("EntityName")))
            {
                var olflib = db.PackageLibraries.Where(p => p.PackageName == "olflib").FirstOrDefault();
                var olfBook = db.Books.Where(b => b.BookId == UserSettingsManager.OlfBookId).FirstOrDefault();
                bool olflibIsNull = olflib == null;
                bool lmsIndexHtmlDoesNotExist = !File.Exists(_LmsIndexPath);
                bool olfBookIsNull = olfBook == null;
                bool olfBookIsExpired = false;
                if (!olfBookIsNull && olfBook.ExpiryDate != null)
                {
                    DateTime today = DateTime.Today;
                    // TimeSpan.Days truncates. An expiry at 18:00 today gives 0 days and counts as
                    // expired, while midnight tomorrow gives 1 and keeps the button visible. A
                    // null ExpiryDate never counts as expired.
                    int remainingLicenseInDays = (olfBook.ExpiryDate.Value - today).Days;
                    olfBookIsExpired = (remainingLicenseInDays <= 0) ? true : false;
                }
                bool shouldHide = olflibIsNull || lmsIndexHtmlDoesNotExist || olfBookIsNull || olfBookIsExpired;

                var str = "LMS button shouldHide = " + shouldHide + Environment.NewLine +
                    "olflibIsNull = " + olflibIsNull + Environment.NewLine +
                    "lmsIndexHtmlDoesNotExist = " + lmsIndexHtmlDoesNotExist + Environment.NewLine +
                    "olfBookIsNull = " + olfBookIsNull + Environment.NewLine +
                    "olfBookId = " + UserSettingsManager.OlfBookId;
                Log.Instance.Info(str);

                // Any exception from the direct set leads to a retry through Dispatcher.Invoke.
                // That call runs the same assignment on the window's UI thread and waits until it
                // finishes.
                try
                {
                    DashboardButton.Visibility = shouldHide ? Visibility.Collapsed : Visibility.Visible;
                }
                catch (Exception ex)
                {
                    this.Dispatcher.Invoke(
                        new Action(
                            delegate ()
                            {
                                DashboardButton.Visibility = shouldHide ? Visibility.Collapsed : Visibility.Visible;
                            }
                        )
                    );
                }

            }
        }

        private void SendRuaRequest()
        {
            // Uses the client created by Login, so Login must run first. The response is only
            // logged and the method returns nothing.
            string url = domainUrl + "/cos/o.x?c=/" + siteName + "/ebook&func=ruarequest&key=1";
            Log.Instance.Info("Sending Rua request to: " + url);
            string response = Web.Post(client, url, null);
            Log.Instance.Info("Rua request sent with response: " + response);
        }

        /// <summary>
        /// Each call replaces _handler, client and outpost, and stores outpost under the key
        /// "Outpost" in the application-wide properties. The handler and outpost.Login share one
        /// CookieContainer, so any cookies the login sets go out with later requests on client.
        /// When offline, no login is tried and the method returns false, but the client is still
        /// built and the header is still added.
        /// </summary>
        private bool Login()
        {
            var cookieContainer = new CookieContainer();
            _handler = new HttpClientHandler
            {
                CookieContainer = cookieContainer
            };

            client = new HttpClient(_handler);
            outpost = new Outpost(client);
            Application.Current.Properties["Outpost"] = outpost;

            var loggedIn = false;
            if (IsOnline())
            {
                loggedIn = outpost.Login(cookieContainer, out cookie);
            }
            // The identity header is made by the login, so it is added after it.
            string ident = Config.GetValue("CustomRequestHeader");
            // The header goes onto a freshly created client, so repeated calls do not stack it. It
            // is added whether or not the login succeeded.
            if (!String.IsNullOrEmpty(ident)) client.DefaultRequestHeaders.Add("zalrazo-ident", ident);
            return loggedIn;
        }

        private bool IsOnline()
        {
            Log.Instance.Info("Begin checking for Internet connection.");

            var status = Web.CheckConnection(domainUrl);

            Log.Instance.Info("Internet is " + (status ? "connected." : "disconnected."));
            return status;
        }

        private void InitializeMyBooks()
        {
            Log.Instance.Info("Begin initializing book shelf.");
            // Resolves to ApplicationData\appFolderName\siteName\mybooks. CreateDirectory does
            // nothing if the folder already exists.
            var folderPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), appFolderName, siteName) + "\\mybooks";
            Directory.CreateDirectory(folderPath);
            var fileList = Directory.GetFiles(folderPath);

            using (var db = new ZalrazoEntity(Config.GetValue("EntityName")))
            {
                // Normal books are added before chapter collections. Both methods use the same
                // context, which is disposed when the block ends.
                InitializeNormalBooks2(folderPath, db);
                InitializeBooksWithChapters2(folderPath, db);
            }

            // While download jobs are queued, the menu selection, collection title and list
            // refresh are skipped.
            if (_downloadJobs.Count <= 0)
            {
                HighlightSelectedMenuItem(AllBooksMenu, "");
                _CurrentBooksListKey = _AllBooksListKey;
                InitializeCollectionTitle();
                UpdateCurrentBooksList(false);
            }

            Log.Instance.Info("Book shelf is initialized.");
        }

        /// <summary>
        /// The first call creates the title object and binds it to the four elements. Later calls
        /// only reset its fields, and the existing bindings keep showing the changes.
        /// </summary>
        private void InitializeCollectionTitle()
        {
            if (CollectionTitleObject != null)
            {
                CollectionTitleObject.Title = _MyBooksListKey;
                CollectionTitleObject.LinkText = _MyBooksListKey;
                CollectionTitleObject.LinkVisibility = Visibility.Collapsed;
            }
            else
            {
                CollectionTitleObject = new CollectionTitle
                {
                    Title = _MyBooksListKey,
                    LinkText = _MyBooksListKey,
                    LinkVisibility = Visibility.Collapsed
                };
                TextToPreviousList.DataContext = CollectionTitleObject;
                LinkToPreviousList.DataContext = CollectionTitleObject;
                DirectSign.DataContext = CollectionTitleObject;
                CurrentCollectionTitle.DataContext = CollectionTitleObject;
            }
        }

        /// <summary>
        /// Groups non-hidden, non-archived books by ChapterCollectionName, sorted by title. A group
        /// of one becomes a standalone chapter item. A larger group becomes a synthetic parent Book
        /// with BookId 0, which uses the first title's cover and holds the chapters as children.
        /// The parent's image path is cleared if the file is missing, but chapter image paths are
        /// not checked.
        /// </summary>
        private void InitializeBooksWithChapters2(string mybooksDir, ZalrazoEntity db)
        {
            try
            {
                var booksWithChapters = db.Books.Where(b => !b.IsHidden && !String.IsNullOrEmpty(b.ChapterCollectionName) && !b.Archived)
                    .OrderBy(b => b.Title).GroupBy(b => b.ChapterCollectionName).ToList();
                foreach (var booksGroupedByChapterCollectionName in booksWithChapters)
                {
                    var books = booksGroupedByChapterCollectionName.OrderBy(b => b.Title).ToList();

                    // The full group size is passed as the parent's chapter count.
                    int chapterCount = books.Count();
                    bool hasOnlyOneChapter = chapterCount == 1;

                    var bookWithChaptersTitle = books.FirstOrDefault().ChapterCollectionName;
                    var menu = CreateBookContextMenu();
                    string imagePath = string.IsNullOrEmpty(books.FirstOrDefault().ImageUrl) ? "" : mybooksDir + "\\" + books.FirstOrDefault().ImageUrl;
                    if ( !String.IsNullOrEmpty(imagePath) && !File.Exists(imagePath) ) imagePath = "";
                    var bookWithChapters = new Book { Title = bookWithChaptersTitle, BookId = 0, HasNewerVersionToDownload = true };
                    BookInfoObject bookWithChaptersObject = PrepareBookObject(bookWithChapters, menu, imagePath, false, true, chapterCount);

                    foreach (var book in books)
                    {
                        var chapterMenu = CreateBookContextMenu();
                        string chapterImagePath = string.IsNullOrEmpty(book.ImageUrl) ? "" : mybooksDir + "\\" + book.ImageUrl;

                        bool isExpired = book.ExpiryDate != null && book.ExpiryDate.Value.CompareTo(DateTime.Today) <= 0;
                        bool isPreviewOnly = !String.IsNullOrEmpty(book.EbaTitle) && !String.IsNullOrEmpty(book.PreviewDir);

                        var bookObject = PrepareBookObject(book, chapterMenu, chapterImagePath, isExpired, !isPreviewOnly, 0);

                        if (hasOnlyOneChapter)
                        {
                            bookObject.IsChapter = true;
                            bookObject.ParentBookTitle = bookWithChaptersTitle;

                            // The duplicate check by BookId runs only while download jobs exist.
                            if (_downloadJobs.Count > 0 && AllBooksList.Where(a => a.BookId == bookObject.BookId).FirstOrDefault() != null) continue;

                            AllBooksList.Add(bookObject);

                            // A single chapter is added to MyBooksList when it is preview-only or
                            // bookmarked.
                            if (!isPreviewOnly && !book.Bookmarked) continue;
                            MyBooksList.Add(bookObject);
                        }
                        else
                        {
                            if (book.Archived) continue;
                            bookWithChaptersObject.Children.Add(bookObject);
                        }
                    }

                    // The parent is added only when it has at least one child. While downloads are
                    // pending, an existing item with the same title is matched and the parent is
                    // skipped.
                    if (bookWithChaptersObject.Children.Any())
                    {
                        bookWithChaptersObject.Initialize();

                        if (_downloadJobs.Count > 0 && AllBooksList.Where(a => a.Title == bookWithChaptersObject.Title).FirstOrDefault() != null) continue;

                        AllBooksList.Add(bookWithChaptersObject);
                        MyBooksList.Add(bookWithChaptersObject);
                    }

                }
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex, "Exception at InitializeBooksWithChapters() of MainWindow.xaml.cs.");
            }
        }

        /// <summary>
        /// Same as InitializeBooksWithChapters2, except missing covers drop items. A group is
        /// skipped when its first book has no image or the image file is missing, and any chapter
        /// whose file is missing is skipped too. For example, in a group of 3 with one missing
        /// chapter image, the parent shows 2 children but keeps a chapter count of 3.
        /// </summary>
        private void InitializeBooksWithChapters(string mybooksDir, ZalrazoEntity db)
        {
            try
            {
                var booksWithChapters = db.Books.Where(b => !b.IsHidden && !String.IsNullOrEmpty(b.ChapterCollectionName) && !b.Archived)
                    .OrderBy(b => b.Title).GroupBy(b => b.ChapterCollectionName).ToList();
                foreach (var booksGroupedByChapterCollectionName in booksWithChapters)
                {
                    var books = booksGroupedByChapterCollectionName.OrderBy(b => b.Title).ToList();

                    if (String.IsNullOrEmpty(books.FirstOrDefault().ImageUrl)) continue;

                    int chapterCount = books.Count();
                    bool hasOnlyOneChapter = chapterCount == 1;

                    var bookWithChaptersTitle = books.FirstOrDefault().ChapterCollectionName;
                    var menu = CreateBookContextMenu();
                    string imagePath = mybooksDir + "\\" + books.FirstOrDefault().ImageUrl;
                    if (!File.Exists(imagePath)) continue;
                    var bookWithChapters = new Book { Title = bookWithChaptersTitle, BookId = 0, HasNewerVersionToDownload = true };
                    BookInfoObject bookWithChaptersObject = PrepareBookObject(bookWithChapters, menu, imagePath, false, true, chapterCount);

                    foreach (var book in books)
                    {
                        var chapterMenu = CreateBookContextMenu();
                        string chapterImagePath = mybooksDir + "\\" + book.ImageUrl;
                        if (!File.Exists(chapterImagePath)) continue;

                        bool isExpired = book.ExpiryDate != null && book.ExpiryDate.Value.CompareTo(DateTime.Today) <= 0;
                        bool isPreviewOnly = !String.IsNullOrEmpty(book.EbaTitle) && !String.IsNullOrEmpty(book.PreviewDir);

                        var bookObject = PrepareBookObject(book, chapterMenu, chapterImagePath, isExpired, !isPreviewOnly, 0);

                        if (hasOnlyOneChapter)
                        {
                            bookObject.IsChapter = true;
                            bookObject.ParentBookTitle = bookWithChaptersTitle;

                            if (_downloadJobs.Count > 0 && AllBooksList.Where(a => a.BookId == bookObject.BookId).FirstOrDefault() != null) continue;

                            AllBooksList.Add(bookObject);

                            if (!isPreviewOnly && !book.Bookmarked) continue;
                            MyBooksList.Add(bookObject);
                        }
                        else
                        {
                            if (book.Archived) continue;
                            bookWithChaptersObject.Children.Add(bookObject);
                        }
                    }

                    if (bookWithChaptersObject.Children.Any())
                    {
                        bookWithChaptersObject.Initialize();

                        if (_downloadJobs.Count > 0 && AllBooksList.Where(a => a.Title == bookWithChaptersObject.Title).FirstOrDefault() != null) continue;

                        AllBooksList.Add(bookWithChaptersObject);
                        MyBooksList.Add(bookWithChaptersObject);
                    }

                }
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex, "Exception at InitializeBooksWithChapters() of MainWindow.xaml.cs.");
            }
        }

        /// <summary>
        /// Normal books are those that are not hidden, have no chapter collection and are not the
        /// OlfBookId book. Each non-archived book goes into AllBooksList unless its BookId is
        /// already there. It also goes into MyBooksList when it is preview-only, meaning EbaTitle
        /// and PreviewDir are both set, or when it is bookmarked.
        /// </summary>
        private void InitializeNormalBooks2(string mybooksDir, ZalrazoEntity db)
        {
            try
            {
                var normalBooks = db.Books.Where(b => !b.IsHidden && String.IsNullOrEmpty(b.ChapterCollectionName) && b.BookId != UserSettingsManager.OlfBookId).ToList();
                foreach (var b in normalBooks)
                {
                    if (b.Archived) continue;

                    bool isPreviewOnly = !String.IsNullOrEmpty(b.EbaTitle) && !String.IsNullOrEmpty(b.PreviewDir);
                    var menu = CreateBookContextMenu();
                    // A book whose expiry falls today or earlier counts as expired, and one with a
                    // null expiry never does.
                    bool isExpired = b.ExpiryDate != null && b.ExpiryDate.Value.CompareTo(DateTime.Today) <= 0;
                    bool isAvailableForTrial =  isPreviewOnly || b.Bookmarked;
                    // The path is empty when ImageUrl is empty. Whether the file exists is not
                    // checked here.
                    string imagePath = string.IsNullOrEmpty(b.ImageUrl) ? "" : mybooksDir + "\\" + b.ImageUrl;
                    var bookObject = PrepareBookObject(b, menu, imagePath, isExpired, !isPreviewOnly, 0);

                    if (this.AllBooksList.Where(a => a.BookId == bookObject.BookId).FirstOrDefault() != null) continue;

                    this.AllBooksList.Add(bookObject);
                    if (!isAvailableForTrial) continue;
                    MyBooksList.Add(bookObject);
                }
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex, "Exception at InitializeNormalBooks() of MainWindow.xaml.cs.");
            }
        }

        /// <summary>
        /// Loads only books whose ImageUrl matches a file name in the folder, and uses the full
        /// file path as the image. If two such books share an ImageUrl, ToDictionary throws
        /// ArgumentException. The catch then logs it, and no normal books are added.
        /// </summary>
        private void InitializeNormalBooks(string[] fileList, ZalrazoEntity db)
        {
            try
            {
                var fileNames = fileList.Select(p => Path.GetFileName(p)).ToList();
                var normalBooks = db.Books.Where(b => !b.IsHidden && String.IsNullOrEmpty(b.ChapterCollectionName) && fileNames.Contains(b.ImageUrl) && b.BookId != UserSettingsManager.OlfBookId).ToDictionary(b => b.ImageUrl);

                foreach (var filePathWithName in fileList)
                {
                    var fileName = Path.GetFileName(filePathWithName);
                    bool fileFound = normalBooks.ContainsKey(fileName);
                    if (!fileFound) continue;
                    var book = normalBooks[fileName];
                    if (book.Archived) continue;

                    bool isPreviewOnly = fileFound && !String.IsNullOrEmpty(book.EbaTitle) && !String.IsNullOrEmpty(book.PreviewDir);
                    var menu = CreateBookContextMenu();
                    bool isExpired = book.ExpiryDate != null && book.ExpiryDate.Value.CompareTo(DateTime.Today) <= 0;
                    bool isAvailableForTrial = isPreviewOnly || (fileFound && book.Bookmarked);
                    var bookObject = PrepareBookObject(book, menu, filePathWithName, isExpired, !isPreviewOnly, 0);

                    // Books whose BookId is already in AllBooksList are skipped, so they are added
                    // to neither list.
                    if (this.AllBooksList.Where(a => a.BookId == bookObject.BookId).FirstOrDefault() != null) continue;

                    this.AllBooksList.Add(bookObject);
                    if (!isAvailableForTrial) continue;
                    MyBooksList.Add(bookObject);
                }
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex, "Exception at InitializeNormalBooks() of MainWindow.xaml.cs.");
            }
        }
    }
}
