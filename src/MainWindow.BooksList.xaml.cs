/*
 * Builds and maintains the bookshelf shown in the main window. UpdateCurrentBooksList picks a
 * source collection from _CurrentBooksListKey, narrows it by category, download status,
 * FilterBookListByPreferenceSettings and the search box, and binds a sorted copy to both the grid
 * view and the list view. PrepareBookObject turns a database Book row into the BookInfoObject
 * those views bind to, with styles and visibilities derived from expiry and download state. The
 * context menu handlers find the clicked book through the menu's PlacementTarget and then remove
 * its download, show its details or archive it. Removal and unarchiving first change the Book row
 * and then patch the in-memory lists (MyBooksList, AllBooksList, DictBooksList,
 * DictBooksWithChaptersList) so icons and membership match the database, before the view is
 * refreshed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Zalrazo.Utilities;

namespace Zalrazo
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Methods

        /// <summary>
        /// Updates the current book list based on the future _CurrentBooksListKey value
        /// </summary>
        private void UpdateCurrentBooksList(bool isTogglingSortingOrder = false)
        {
            // The title is captured before the switch overwrites it, so the chapters case can tell
            // which list the user came from.
            var currentTitle = CollectionTitleObject.Title;

            // The back link is hidden by default, and only the chapters case makes it visible
            // again.
            CollectionTitleObject.LinkVisibility = Visibility.Collapsed;
            var shouldHighlighSelectedMenuItem = false;

            // When the user toggles the order, the new _IsAscendingOrder is stored in the options.
            // Otherwise the stored value is restored, so switching lists keeps the last chosen
            // order.
            if (isTogglingSortingOrder)
                _options.LastSortingOrderIsAscendingBookshelf = _IsAscendingOrder;
            else _IsAscendingOrder = _options.LastSortingOrderIsAscendingBookshelf;

            switch (_CurrentBooksListKey)
            {
                case _MyBooksListKey:
                    CurrentBooksList = MyBooksList;
                    CollectionTitleObject.Title = _MyBooksListKey;
                    break;
                case _AllBooksListKey:
                    CurrentBooksList = AllBooksList;
                    CollectionTitleObject.Title = _AllBooksListKey;
                    break;
                case _ChaptersListKey:
                    // The chapter group's own list is looked up by _CurrentChapterTitle, which
                    // must already be a key of DictBooksWithChaptersList.
                    CurrentBooksList = DictBooksWithChaptersList[_CurrentChapterTitle];
                    // Coming from My Books or All Books, the previous title becomes the link text
                    // and the group name becomes the title. From anywhere else, the title and link
                    // text are left as they were.
                    if (currentTitle == _MyBooksListKey || currentTitle == _AllBooksListKey)
                    {
                        CollectionTitleObject.LinkText = currentTitle;
                        CollectionTitleObject.Title = _CurrentChapterTitle;
                    }

                    CollectionTitleObject.LinkVisibility = Visibility.Visible;
                    break;
                default:
                    // Any other key is treated as a user collection, and only this case highlights
                    // the matching side menu item.
                    shouldHighlighSelectedMenuItem = true;
                    CurrentBooksList = DictBooksList[_CurrentBooksListKey];
                    CollectionTitleObject.Title = _CurrentBooksListKey;
                    break;
            }

            if (shouldHighlighSelectedMenuItem)
                HighlightSelectedMenuItem(null, _CurrentBooksListKey);

            var filteredBooks = CurrentBooksList;
            // Category filtering is skipped when there are no filters or the all-categories flag
            // is set. Example: with {Semua Kategori: false, A: true, B: false}, only books whose
            // Category is A remain.
            if (CategoryFilters != null && !CategoryFilters["Semua Kategori"])
            {
                var includedCategories = CategoryFilters
                    .Where(p => p.Value == true)
                    .Select(p => p.Key)
                    .ToList();

                var categoryFilteredBooks = filteredBooks
                    .Where(c => includedCategories.Contains(c.Category))
                    .ToList();

                // A new collection is built so the source list behind CurrentBooksList is not
                // changed by filtering.
                filteredBooks = new ObservableCollection<BookInfoObject>(categoryFilteredBooks);
            }

            var currentCategoryOrderedBooks = filteredBooks;
            // A book is kept if it matches any checked status. Downloaded means the cloud is
            // visible with the done icon, and updatable means it is visible with the pending icon.
            // Downloadable means the cloud is hidden and the cover has neither expired style. Both
            // expired styles are checked because PrepareBookObject picks one by the current view.
            if (!StatusFilters["AllStatusMenu"])
            {
                var hasDownloaded = StatusFilters["DownloadedStatusMenu"];
                var hasDownloadedable = StatusFilters["DownloadableStatusMenu"];
                var hasUpdatable = StatusFilters["UpdatableStatusMenu"];
                var result = currentCategoryOrderedBooks.Where(
                        b => (hasDownloaded && b.CloudDoneVisibility == Visibility.Visible && b.CloudDoneIcon == @"Images\cloudDone.png") ||
                        (hasDownloadedable && b.CloudDoneVisibility == Visibility.Hidden && b.ImageStyle != Application.Current.Resources["BookCoverExpired"] as Style && b.ImageStyle != Application.Current.Resources["BookCoverExpiredListView"] as Style) ||
                        (hasUpdatable && b.CloudDoneVisibility == Visibility.Visible && b.CloudDoneIcon == @"Images\cloudPending.png"))
                    .ToList();


                currentCategoryOrderedBooks = new ObservableCollection<BookInfoObject>(result);
            }

            // Despite its name, this result has passed category, status and preference filtering.
            var statusFilteredBooks = FilterBookListByPreferenceSettings(currentCategoryOrderedBooks);

            // With no search text, FilteredCurrentBooksList is set to null. AddBookToAllBooksLists
            // reads that null as "no search active". Each view gets its own result from
            // SortBooksList.
            if (string.IsNullOrEmpty(SearchBox.Text))
            {
                FilteredCurrentBooksList = null;
                GridViewItemsControl.ItemsSource = SortBooksList(statusFilteredBooks);
                ListViewItemsControl.ItemsSource = SortBooksList(statusFilteredBooks);
                return;
            }

            Log.Instance.Info("Searching with keyword: " + SearchBox.Text);
            // The search text is lowercased to match the lowercased book title and the
            // lowercased chapter titles that ChildrenTitles returns.
            var searchText = SearchBox.Text.ToLower();
            // A book matches when its title contains the text, or when any of its chapter titles
            // does.
            FilteredCurrentBooksList = new ObservableCollection<BookInfoObject>(
                statusFilteredBooks.Where(b =>
                    b.Title.ToLower().Contains(searchText)
                    || b.ChildrenTitles().Any(c => c.Contains(searchText))
                )
            );

            GridViewItemsControl.ItemsSource = SortBooksList(FilteredCurrentBooksList);
            ListViewItemsControl.ItemsSource = SortBooksList(FilteredCurrentBooksList);
        }

        private BookInfoObject PrepareBookObject(
            Book book,
            ContextMenu contextMenu,
            String imagePath,
            bool isExpired,
            bool isHidden,
            int chapterCount = 0
        )
        {
            // BookId 0 marks a chapter group entry rather than a real book (AddChapterToBooksList
            // builds groups with BookId 0), and only such entries show the chapter UI.
            var isChapter = (book.BookId == 0);

            // Without an image path, the bundled default cover is used as a pack URI.
            if (string.IsNullOrEmpty(imagePath))
                imagePath = @"pack://application:,,,/Images/bookcover.png";

            // The path is turned into a Uri, so it must be absolute; the mybooks paths built in
            // UnarchiveBook start from the ApplicationData folder.
            var imageSource = new BitmapImage(new Uri(imagePath));

            // isExpired drives the expired style, the expired text, the disabled button and the
            // 0.5 opacity. isHidden means not downloaded: both cloud images are hidden and the
            // download icon is shown. HasNewerVersionToDownload picks the pending style and icon,
            // and missing CollectionSequence and SizeInKB values become 0.
            return
                new BookInfoObject
                {
                    Title = book.Title,
                    BookId = book.BookId,
                    Category = book.Category,
                    CollectionSequence = (book.CollectionSequence.HasValue) ? book.CollectionSequence.Value : 0,
                    BlackCoverWidth = 0,
                    BlackCoverHeight = 0,
                    BlackCoverVisibility = Visibility.Collapsed,
                    ImageStyle = (isExpired) 
                        ? _options.LastUsedBookShelfView == Zalrazo.Enums.BookShelfView.GridView 
                            ? Application.Current.Resources["BookCoverExpired"] as Style
                            : Application.Current.Resources["BookCoverExpiredListView"] as Style
                        : _options.LastUsedBookShelfView == Zalrazo.Enums.BookShelfView.GridView
                        ? Application.Current.Resources["BookCover"] as Style
                        : Application.Current.Resources["BookCoverListView"] as Style,
                    ExpiredTextVisibility = (isExpired) ? Visibility.Visible : Visibility.Hidden,
                    SourceImage = imageSource,
                    ImageContextMenu = contextMenu,
                    CloudBackVisibility = (isHidden) ? Visibility.Hidden : Visibility.Visible,
                    CloudDoneStyle = (book.HasNewerVersionToDownload
                        ? Application.Current.Resources["CloudPending"] as Style
                        : Application.Current.Resources["CloudDone"] as Style),
                    CloudDoneVisibility = (isHidden) ? Visibility.Hidden : Visibility.Visible,
                    ProgressBarVisibility = Visibility.Collapsed,
                    CrossBackVisibility = Visibility.Hidden,
                    CrossForeVisibility = Visibility.Hidden,
                    IsButtonEnabled = (!isExpired),
                    ChapterCount = chapterCount,
                    ChapterUivisibility = (isChapter) ? Visibility.Visible : Visibility.Collapsed,
                    DownloadIconVisibility = (isHidden) ? Visibility.Visible : Visibility.Collapsed,
                    CloudDoneIcon = (book.HasNewerVersionToDownload ? @"Images\cloudPending.png" : @"Images\cloudDone.png"),
                    ListBoxItemOpacity = (isExpired ? 0.5 : 1),
                    Publisher = (string.IsNullOrEmpty(book.Publisher)) ? "" : book.Publisher,
                    SizeInKB = (book.SizeInKB.HasValue) ? book.SizeInKB.Value : 0,
                    Samples = book.Samples,
                };
        }

        /// <summary>
        /// Fits a cover into a 180x225 box while keeping its aspect ratio. A 300x400 image has
        /// ratio 0.75 and 225*0.75 = 168.75, which becomes 168 and fits, giving 168x225. A 400x300
        /// image gives 225*1.333 = 300, which is over 180, so the result is 180 wide and 180/1.333
        /// = 135 high.
        /// </summary>
        private static void GetResizedDimentions
            (BitmapImage image, out int resizedWidth, out int resizedHeight)
        {
            var gridViewWidth = 180;
            var gridViewHeight = 225;

            resizedWidth = 0;
            resizedHeight = 0;

            var ratio = image.Width / image.Height;
            // The int cast truncates before the comparison, so a width of 180.9 counts as fitting.
            if ((int)(gridViewHeight * ratio) <= gridViewWidth)
            {
                resizedHeight = gridViewHeight;
                resizedWidth = (int)(gridViewHeight * ratio);
            }
            else
            {
                resizedHeight = (int)(gridViewWidth / ratio);
                resizedWidth = gridViewWidth;
            }
        }

        /// <summary>
        /// Each call builds a new menu with its own items and handlers. The handlers find the book
        /// through the menu's PlacementTarget, not through anything stored in the menu.
        /// </summary>
        private ContextMenu CreateBookContextMenu()
        {
            var imageContextMenu = new ContextMenu();

            var downloadBookMenuItem = new MenuItem();
            downloadBookMenuItem.Header = "Unduh";
            downloadBookMenuItem.Click += DownloadBookMenuItem_Click;

            imageContextMenu.Items.Add(downloadBookMenuItem);

            var updateBookMenuItem = new MenuItem();
            updateBookMenuItem.Header = "Perbarui";
            updateBookMenuItem.Click += UpdateBookMenuItem_Click;

            imageContextMenu.Items.Add(updateBookMenuItem);

            var readBookMenuItem = new MenuItem();
            readBookMenuItem.Header = "Baca";
            readBookMenuItem.Click += ReadBookMenuItem_Click;

            imageContextMenu.Items.Add(readBookMenuItem);

            var unbookmarkMenuItem = new MenuItem();
            unbookmarkMenuItem.Header = "Sembunyikan dari Terunduh";
            unbookmarkMenuItem.Click += UnbookmarkMenuItem_Click;

            imageContextMenu.Items.Add(unbookmarkMenuItem);

            var archiveMenuItem = new MenuItem();
            archiveMenuItem.Header = "Arsipkan";
            archiveMenuItem.Click += ArchiveMenuItem_Click;

            imageContextMenu.Items.Add(archiveMenuItem);
            
            var removeBookMenuItem = new MenuItem();
            removeBookMenuItem.Header = "Hapus unduhan";
            removeBookMenuItem.Click += RemoveBookMenuItem_Click;

            imageContextMenu.Items.Add(removeBookMenuItem);

            var detailsMenuItem = new MenuItem();
            detailsMenuItem.Header = "Rincian";
            detailsMenuItem.Click += DetailsMenuItem_Click;

            imageContextMenu.Items.Add(detailsMenuItem);

            // This item and the next get only a header here and no Click handler.
            var addUserCollectionObject = new MenuItem();
            addUserCollectionObject.Header = "Tambahkan ke";

            imageContextMenu.Items.Add(addUserCollectionObject);

            var moveUserCollectionObject = new MenuItem();
            moveUserCollectionObject.Header = "Keluarkan buku";

            imageContextMenu.Items.Add(moveUserCollectionObject);

            return imageContextMenu;
        }

        /// <summary>
        /// Resolves the book the menu was opened on and passes it to ReadOrDownloadBook with true
        /// as the second argument.
        /// </summary>
        private void UpdateBookMenuItem_Click(object sender, RoutedEventArgs e)
        {
            Log.Instance.Info("Update book menu item is clicked.");

            // Any exception, including a null from the as-casts, is logged and not rethrown.
            try
            {
                var menuItem = sender as MenuItem;
                var contextMenu = menuItem.Parent as ContextMenu;

                var bookId = GetBookIdFromClickedContextMenu(contextMenu.PlacementTarget);
                var selectedObject = GetBookObjectById(bookId);

                ReadOrDownloadBook(selectedObject, true);
            }
            catch (Exception ex)
            {
                Log.Instance.Error
                    (ex, "Exception at UpdateBookMenuItem_Click() of MainWindows.xaml.cs.");
            }
        }

        private void RemoveBookMenuItem_Click(object sender, RoutedEventArgs e)
        {
            Log.Instance.Info("Remove book menu item is clicked.");

            try
            {
                var menuItem = sender as MenuItem;
                var contextMenu = menuItem.Parent as ContextMenu;

                // bookId is nullable, and .Value throws if the placement target gives no id; that
                // exception lands in the catch.
                var bookId = GetBookIdFromClickedContextMenu(contextMenu.PlacementTarget);
                var bookTitle = GetBookTitleFromClickedContextMenu(contextMenu.PlacementTarget);
                // All chapter groups share id 0, so a group is found by its title and a single
                // book by its id.
                var isBookChapters = bookId.Value == 0;
                var selectedObject = isBookChapters ? GetBookObjectByTitle(bookTitle) : GetBookObjectById(bookId);

                var result = MessageBox.Show("Anda yakin ingin menghapus unduhan dari buku berikut?",
                    "Konfirmasi Aksi", MessageBoxButton.YesNo, MessageBoxImage.Warning);

                // YesNo offers only Yes or No, so anything that is not No goes on to remove the
                // download.
                if (result == MessageBoxResult.No) return;

                RemoveBookOrChapters(selectedObject, isBookChapters);
            }
            catch (Exception ex)
            {
                Log.Instance.Error
                    (ex, "Exception at RemoveBookMenuItem_Click() of MainWindows.xaml.cs.");
            }
        }

        private void RemoveBookOrChapters(BookInfoObject book, bool isBookChapters)
        {
            if (isBookChapters)
                RemoveBookChapters(book.Title);
            else
                RemoveBook(book);
        }

        /// <summary>
        /// Clears the download state of every downloaded book in the named chapter group. Each
        /// book's whole ebatitle folder is deleted, whereas RemoveBook deletes only the PreviewDir
        /// subfolder.
        /// </summary>
        private void RemoveBookChapters(string chapterCollectionName)
        {
            Log.Instance.Info("Begin deleting a book with chapters named: " + chapterCollectionName);

            try
            {
                using (var db = new ZalrazoEntity(Config.GetValue("EntityName")))
                {
                    // Only rows with both EbaTitle and PreviewDir set count as downloaded, which
                    // is the same test UnarchiveBook uses.
                    var books =
                        db.Books.Where(
                            b =>
                                !string.IsNullOrEmpty(b.EbaTitle) && !string.IsNullOrEmpty(b.PreviewDir) &&
                                !string.IsNullOrEmpty(b.ChapterCollectionName) &&
                                b.ChapterCollectionName == chapterCollectionName)
                            .ToList();

                    foreach (var b in books)
                    {
                        var ebaTitleFolderName = b.EbaTitle;
                        var ebaTitleFolderPath =
                            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) +
                            "\\" + appFolderName + "\\" + siteName + "\\ebatitle\\" +
                            ebaTitleFolderName;
                        if (Directory.Exists(ebaTitleFolderPath))
                            Helper.DeleteDirectoriesAsync(ebaTitleFolderPath, true);

                        // A null EbaTitle marks the row as not downloaded.
                        b.EbaTitle = null;
                        b.UpdateDate = DateTime.Now;
                        db.Entry(b).State = EntityState.Modified;

                        // The cloud icon is updated only in the group's own list, when it has been
                        // opened. The changes are saved together after the loop.
                        if (DictBooksWithChaptersList.ContainsKey(chapterCollectionName))
                            SetCloudIconVisibility(DictBooksWithChaptersList[chapterCollectionName],
                                                    b.BookId, Visibility.Hidden);
                    }

                    // All row changes are committed in one SaveChanges, so an exception before
                    // this point saves none of them.
                    db.SaveChanges();
                }

                Log.Instance.Info(chapterCollectionName + " is deleted successfully.");
            }
            catch (Exception ex)
            {
                Log.Instance.Error
                    (ex, "Exception at RemoveBookChapters() of MainWindows.xaml.cs.");
            }
        }

        /// <summary>
        /// Removes one book's or chapter's downloaded preview and marks the row as not downloaded.
        /// It then drops the book from My Books and shows the download icon wherever the book is
        /// still listed.
        /// </summary>
        private void RemoveBook(BookInfoObject selectedObject)
        {
            try
            {
                WindowsHelper.CloseBrowserWindows();
                // _bookId is a field shared with other handlers. It is set here so the log lines,
                // including the one in the catch, can report it.
                _bookId = selectedObject.BookId;
                var isChapter = selectedObject.IsChapter;
                Log.Instance.Info("Begin deleting a " + ((isChapter) ? "chapter" : "book") + " with book id: " + _bookId);

                using (var db = new ZalrazoEntity(Config.GetValue("EntityName")))
                {
                    // Find returns null for an unknown id. The next line then throws, and the
                    // exception is logged by the catch.
                    var book = db.Books.Find(_bookId);
                    var ebaTitleFolderName = book.EbaTitle;
                    var previewDirName = book.PreviewDir;
                    // The path ends in PreviewDir, so only that subfolder is deleted and the rest
                    // of the EbaTitle folder stays.
                    var ebaTitleFolderPath =
                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) +
                        "\\" + appFolderName + "\\" + siteName + "\\ebatitle\\" + ebaTitleFolderName +
                        "\\" + previewDirName;
                    if (Directory.Exists(ebaTitleFolderPath))
                        Helper.DeleteDirectoriesAsync(ebaTitleFolderPath, true);

                    book.EbaTitle = null;
                    book.UpdateDate = DateTime.Now;
                    db.Entry(book).State = EntityState.Modified;
                    db.SaveChanges();

                    // The book leaves My Books entirely. In All Books it stays, with its icon
                    // switched to "download".
                    var bookObject = MyBooksList
                        .Where(b => b.BookId == _bookId)
                        .FirstOrDefault();

                    if (bookObject != null)
                        MyBooksList.Remove(bookObject);

                    SetCloudIconVisibility(AllBooksList, _bookId, Visibility.Hidden);

                    // The open chapter list and the current user collection are patched too,
                    // because they hold their own entries. A user collection key is recognised by
                    // its presence in DictBooksList.
                    if (_CurrentBooksListKey == _ChaptersListKey)
                        SetCloudIconVisibility(DictBooksWithChaptersList[_CurrentChapterTitle], _bookId, Visibility.Hidden);

                    if (DictBooksList.ContainsKey(_CurrentBooksListKey))
                        SetCloudIconVisibility(DictBooksList[_CurrentBooksListKey], _bookId, Visibility.Hidden);

                    // A chapter is also patched inside its parent group's list, if that group's
                    // list exists.
                    if (isChapter && DictBooksWithChaptersList.ContainsKey(selectedObject.ParentBookTitle))
                        SetCloudIconVisibility(DictBooksWithChaptersList[selectedObject.ParentBookTitle], _bookId, Visibility.Hidden);
                }

                Log.Instance.Info("Book id " + _bookId + " is deleted successfully.");
            }
            catch (Exception ex)
            {
                Log.Instance.Info("Failed to delete book id " + _bookId);
                Log.Instance.Error
                    (ex, "Exception at RemoveBook() of MainWindows.xaml.cs.");
            }
        }

        /// <summary>
        /// Does nothing when no book in the list has the id.
        /// </summary>
        private void SetCloudIconVisibility(ObservableCollection<BookInfoObject> booksList, int bookId, Visibility visibility)
        {
            var bookObject = booksList.Where(b => b.BookId == bookId).FirstOrDefault();

            if (bookObject == null) return;

            SetCloudIconVisibility(bookObject, visibility);
        }

        /// <summary>
        /// The two cloud images follow the requested visibility, and the download icon is the
        /// opposite. Example: Hidden gives a Visible download icon and leaves CloudDoneStyle as it
        /// was. The icon path is reset to the done icon in every case, so a removed book no longer
        /// matches the updatable status filter.
        /// </summary>
        private void SetCloudIconVisibility(BookInfoObject bookObject, Visibility visibility)
        {
            bookObject.CloudBackVisibility = visibility;
            bookObject.CloudDoneVisibility = visibility;
            bookObject.DownloadIconVisibility = (visibility == Visibility.Visible) ? Visibility.Collapsed : Visibility.Visible;
            if (bookObject.CloudDoneVisibility == Visibility.Visible)
                bookObject.CloudDoneStyle = Application.Current.Resources["CloudDone"] as Style;
            if (bookObject.CloudDoneIcon != @"Images\cloudDone.png")
                bookObject.CloudDoneIcon = @"Images\cloudDone.png";
        }

        /// <summary>
        /// Opens the modal details dialog for the clicked book. The dialog reuses the cover image
        /// already loaded for the shelf.
        /// </summary>
        private void DetailsMenuItem_Click(object sender, RoutedEventArgs e)
        {
            Log.Instance.Info("Book details menu item is clicked.");

            try
            {
                var menuItem = sender as MenuItem;
                var contextMenu = menuItem.Parent as ContextMenu;

                var bookId = GetBookIdFromClickedContextMenu(contextMenu.PlacementTarget);
                var bookObject = GetBookObjectById(bookId);

                // The context stays open while the dialog is shown, because ShowDialog runs inside
                // the using block.
                _bookId = bookId.Value;
                Log.Instance.Info("Begin opening book details of book id: " + bookId);
                using (var db = new ZalrazoEntity(Config.GetValue("EntityName")))
                {
                    var book = db.Books.Find(_bookId);
                    var bookDetails = new BookDetails(book, bookObject.SourceImage);
                    bookDetails.Owner = this;
                    bookDetails.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                Log.Instance.Error
                    (ex, "Exception at DetailsMenuItem_Click() of MainWindows.xaml.cs.");
            }
        }

        private void ArchiveMenuItem_Click(object sender, RoutedEventArgs e)
        {
            Log.Instance.Info("Archive menu item is clicked.");

            try
            {
                var menuItem = sender as MenuItem;
                var contextMenu = menuItem.Parent as ContextMenu;

                var bookId = GetBookIdFromClickedContextMenu(contextMenu.PlacementTarget);
                var bookTitle = GetBookTitleFromClickedContextMenu(contextMenu.PlacementTarget);
                var isBookChapters = bookId.Value == 0;
                // An id of 0 is a chapter group found by title; any other id is a single book or
                // chapter.
                var selectedObject = isBookChapters
                    ? GetBookObjectByTitle(bookTitle)
                    : GetBookObjectById(bookId);

                // Reached for both groups and single books. isChapter is true for a lone chapter
                // shown on its own and for a chapter inside an opened chapter list.
                var chapterCollectionName = selectedObject.Title;
                var isChapter = selectedObject.IsChapter;
                if (isBookChapters)
                {
                    // The group is searched only in CurrentBooksList, and FirstOrDefault yields
                    // null when it is not there.
                    var chapters = CurrentBooksList.Where(b => b.BookId == bookId.Value && b.Title == chapterCollectionName).FirstOrDefault();
                    ToggleArchiveForBookWithChapters(chapterCollectionName, true, chapters);
                }
                else
                {
                    ToggleArchive(bookId.Value, true, isChapter);
                }
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex, "Exception at ArchiveMenuItem_Click() of MainWindows.xaml.cs.");
            }
        }

        /// <summary>
        /// Saves the Archived flag first and then updates the in-memory lists through the same
        /// context. Exceptions are not caught here, so ArchiveMenuItem_Click's catch logs them.
        /// </summary>
        private void ToggleArchive(int bookId, bool archived, bool isChapter, ArchivedBookObject bookObjectToBeUnarchived = null)
        {
            using (var db = new ZalrazoEntity(Config.GetValue("EntityName")))
            {
                var book = db.Books.Find(bookId);
                book.Archived = archived;
                book.UpdateDate = DateTime.Now;
                db.Entry(book).State = EntityState.Modified;
                db.SaveChanges();

                if (archived)
                {
                    ArchiveBook(bookId, db, isChapter);
                }
                else
                {
                    UnarchiveBook(bookId, db, book, bookObjectToBeUnarchived);
                }
            }
        }

        /// <summary>
        /// Rebuilds the shelf object from the Book row and puts it back into every list it belongs
        /// to. A chapter is regrouped with its siblings; a book is added directly. Finally the
        /// collection list and the current view are refreshed.
        /// </summary>
        private void UnarchiveBook(int bookId, ZalrazoEntity db, Book book, ArchivedBookObject bookObjectToBeUnarchived = null)
        {
            try
            {
                var siteDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) +
                              "\\" + appFolderName + "\\" + siteName;
                var mybooksDir = siteDir + "\\mybooks";

                // A book counts as downloaded when both EbaTitle and PreviewDir are set, and its
                // object is then built with visible cloud icons.
                var isDownloaded = !string.IsNullOrEmpty(book.EbaTitle) && !string.IsNullOrEmpty(book.PreviewDir);
                var contextMenu = CreateBookContextMenu();
                var imagePath = mybooksDir + "\\" + book.ImageUrl;
                // A book is expired on or after its expiry date. An ExpiryDate equal to today
                // compares as 0 and already counts as expired.
                var isExpired = book.ExpiryDate.HasValue && book.ExpiryDate.Value.CompareTo(DateTime.Today) <= 0;
                var bookObject = PrepareBookObject(book, contextMenu, imagePath, isExpired, !isDownloaded);

                // Only an archived object passed in and flagged as a chapter makes this a chapter;
                // a call without one always unarchives as a book.
                var isChapter = (bookObjectToBeUnarchived != null && bookObjectToBeUnarchived.IsChapter);
                bookObject.IsChapter = isChapter;

                Log.Instance.Info("Begin unarchiving a " + 
                    (isChapter ? "chapter" : "book") + " with book id: " + bookId);

                if (isChapter)
                {
                    var chapterCollectionName = bookObjectToBeUnarchived.Parent.Title;
                    bookObject.ParentBookTitle = chapterCollectionName;
                    // A chapter goes into both All Books and My Books whether or not it is
                    // downloaded, and then into each user collection recorded for its id in
                    // CollectionBooks.
                    AddChapterToBooksList(AllBooksList, db, bookObjectToBeUnarchived, mybooksDir, bookObject, chapterCollectionName);
                    AddChapterToBooksList(MyBooksList, db, bookObjectToBeUnarchived, mybooksDir, bookObject, chapterCollectionName);

                    var userCollectionNames =
                        db.CollectionBooks.Where(c => c.BookId == bookId)
                            .Select(c => c.CollectionName)
                            .ToList();

                    foreach (var collectionName in userCollectionNames)
                    {
                        AddChapterToBooksList(DictBooksList[collectionName], db, bookObjectToBeUnarchived, mybooksDir, bookObject, chapterCollectionName);
                    }
                }
                else
                {
                    AddBookToAllBooksLists(bookId, db, bookObject);
                }                

                // The collection list and the current view are refreshed only after every list has
                // been patched, so the filters see the final membership.
                UpdateCollectionList();
                UpdateCurrentBooksList();

                Log.Instance.Info("Book id " + bookId + " is unarchived successfully.");
            }
            catch (Exception ex)
            {
                Log.Instance.Info("Failed to unarchive " + bookId);
                Log.Instance.Error(ex, "Exception at UnarchiveBook() of MainWindows.xaml.cs.");
            }
        }

        /// <summary>
        /// Puts an unarchived chapter into one list. If the chapter's group entry exists, the
        /// chapter joins its children unless already present. If a single sibling stands alone, the
        /// two are merged into a new group entry. Otherwise the chapter is added on its own. The
        /// same bookObject instance is placed in every list, so later icon changes on it show
        /// everywhere.
        /// </summary>
        private void AddChapterToBooksList(ObservableCollection<BookInfoObject> booksList,
            ZalrazoEntity db, ArchivedBookObject bookObjectToBeUnarchived, string mybooksDir, 
            BookInfoObject bookObject, string chapterCollectionName)
        {
            var chapters = booksList
                .Where(b => b.BookId == 0 && b.Title == chapterCollectionName).FirstOrDefault();

            if (chapters != null)
            {
                var chapterExists = chapters.Children
                    .Where(b => b.BookId == bookObject.BookId)
                    .FirstOrDefault();

                if (chapterExists == null)
                {
                    chapters.Children.Add(bookObject);
                    // Initialize is called on the group after its children change.
                    chapters.Initialize();
                }
            }
            else
            {
                // This branch handles the case where no group entry exists yet but a sibling of
                // the same parent is listed alone.
                var anotherChapter = booksList.Where(b => b.IsChapter && b.ParentBookTitle ==
                                                        bookObject.ParentBookTitle).FirstOrDefault();
                if (anotherChapter == null)
                {
                    if (!booksList.Contains(bookObject)) booksList.Add(bookObject);
                }
                else
                {
                    // Exactly two children go into the new group, which is why the count is 2.
                    // Example: a lone "Bab 2" of parent X plus the unarchived "Bab 1" becomes
                    // group X with children Bab 1 and Bab 2, and the cover comes from Bab 1.
                    var siblings = new List<BookInfoObject> { anotherChapter, bookObject };
                    var siblingIds = siblings.Select(b => b.BookId).ToList();
                    int chapterCount = 2;

                    var chapterContextMenu = CreateBookContextMenu();
                    // The cover comes from the child whose title sorts first, read from its Book
                    // row's ImageUrl.
                    var topChapter = siblings.OrderBy(b => b.Title).FirstOrDefault();
                    var topChapterImagePath = mybooksDir + "\\" +
                                              db.Books.Where(b => b.BookId == topChapter.BookId)
                                                  .FirstOrDefault()
                                                  .ImageUrl;

                    // The group entry is built from an unsaved Book with BookId 0.
                    // HasNewerVersionToDownload selects the pending style, and isHidden true hides
                    // its cloud icons.
                    var tempBook = new Book
                    {
                        Title = bookObjectToBeUnarchived.Parent.Title,
                        BookId = 0,
                        HasNewerVersionToDownload = true
                    };
                    var chapterBookObject = PrepareBookObject(tempBook, chapterContextMenu,
                        topChapterImagePath, false, true, chapterCount);

                    foreach (var sibling in siblings.OrderBy(b => b.Title))
                    {
                        chapterBookObject.Children.Add(sibling);
                    }

                    chapterBookObject.Initialize();
                    // The lone sibling is replaced by the group, which now holds it as a child.
                    booksList.Remove(anotherChapter);
                    booksList.Add(chapterBookObject);
                    UpdateCollectionList();
                }
            }            
        }

        private void AddBookToAllBooksLists(int bookId, ZalrazoEntity db, BookInfoObject bookObject)
        {
            // Only a downloaded book goes back to My Books on this path.
            if (bookObject.CloudDoneVisibility == Visibility.Visible && !MyBooksList.Contains(bookObject)) MyBooksList.Add(bookObject);
            // Adds the rebuilt book to All Books and to each user collection recorded in
            // CollectionBooks. The Contains checks stop a second add of the same entry.
            if (!AllBooksList.Contains(bookObject)) AllBooksList.Add(bookObject);
            var userCollectionNames = db.CollectionBooks.Where(c => c.BookId == bookId)
                               .Select(c => c.CollectionName)
                               .ToList();

            foreach (var collectionName in userCollectionNames)
            {
                if (!DictBooksList[collectionName].Contains(bookObject)) DictBooksList[collectionName].Add(bookObject);
            }

            // The book is added to the search results only while a search is active. Only its
            // title is matched here, not its chapter titles.
            if (FilteredCurrentBooksList != null &&
                bookObject.Title.ToLower().Contains(SearchBox.Text.ToLower()))
            {
                if (!FilteredCurrentBooksList.Contains(bookObject)) FilteredCurrentBooksList.Add(bookObject);
            }

            UpdateCollectionList();
        }
        #endregion
    }
}
