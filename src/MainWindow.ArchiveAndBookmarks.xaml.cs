/*
 * Keeps the window's in-memory book lists in step with the database when books, single chapters or
 * whole chapter groups are archived, unarchived, bookmarked or unbookmarked, and builds each
 * book's context menu. A chapter group shows as a parent BookInfoObject with BookId 0, whose Title
 * is the chapter collection name and whose Children are the chapters. The same book can sit in
 * AllBooksList, MyBooksList, each DictBooksList collection list, DictBooksWithChaptersList and
 * FilteredCurrentBooksList, so every change walks all of them. The context menu handlers read the
 * book from the menu's PlacementTarget, store it in _clickedBook or _bookId, and then call the
 * shared helpers that read those fields.
 */
using Zalrazo.Utilities;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Data.Entity;

namespace Zalrazo
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Common Methods

        /// <summary>
        /// Removes a book from every in-memory list and refreshes the views; it does not write to
        /// the database, and uses db only to look up collection membership. When isChapter is true
        /// and no top-level entry has the id, ArchiveChapter searches the chapter groups in that
        /// list instead. Any exception is logged and swallowed, so some lists may already have
        /// changed when a later step fails.
        /// </summary>
        private void ArchiveBook(int bookId, ZalrazoEntity db, bool isChapter)
        {
            Log.Instance.Info($"Begin archiving a " + (isChapter ? "chapter" : "book") + " with book id: " + bookId);
            try
            {
                // Check if the book exists in MyBooksList.
                var bookObject = MyBooksList.Where(b => b.BookId == bookId).FirstOrDefault();
                // A top-level entry takes priority. The chapter fallback runs only when the book
                // is not listed directly.
                if (bookObject != null)
                {
                    MyBooksList.Remove(bookObject);
                }
                else if (isChapter) ArchiveChapter(bookId, MyBooksList);

                bookObject = AllBooksList.Where(b => b.BookId == bookId).FirstOrDefault();
                if (bookObject != null)
                {
                    AllBooksList.Remove(bookObject);
                }
                else if (isChapter) ArchiveChapter(bookId, AllBooksList);

                // Runs one join query per collection to get the ids of the books stored under that
                // collection name.
                foreach (var pair in DictBooksList)
                {
                    var bookIdCollectionIds = db.Collections
                                .Join(db.CollectionBooks,
                                      c => c.CollectionId,
                                      b => b.CollectionId,
                                      (c, b) => new { c, b })
                                .Where(h => h.c.CollectionName == pair.Key).Select(h => h.b.BookId)
                                .ToList();

                    // Skipping collections that do not hold the book keeps ArchiveChapter from
                    // changing chapter groups in unrelated collection lists.
                    if (!bookIdCollectionIds.Contains(bookId)) continue;

                    bookObject = pair.Value.Where(b => b.BookId == bookId).FirstOrDefault();
                    if (bookObject != null)
                    {
                        pair.Value.Remove(bookObject);
                    }
                    else if (isChapter) ArchiveChapter(bookId, pair.Value);
                }

                // These lists have no chapter fallback, so only direct entries with the id are
                // removed.
                foreach (var pair in DictBooksWithChaptersList)
                {
                    bookObject = pair.Value.Where(b => b.BookId == bookId).FirstOrDefault();
                    if (bookObject != null)
                    {
                        pair.Value.Remove(bookObject);
                    }
                }
                // The filtered list may be null, so it is only changed when it is set.
                if (FilteredCurrentBooksList != null)
                {
                    bookObject = FilteredCurrentBooksList.Where(b => b.BookId == bookId).FirstOrDefault();
                    if (bookObject != null)
                    {
                        FilteredCurrentBooksList.Remove(bookObject);
                    }
                    else if (isChapter) ArchiveChapter(bookId, FilteredCurrentBooksList);
                }

                // Both refreshes run after every list has been changed, so the views rebuild from
                // the final state.
                UpdateCollectionList();
                UpdateCurrentBooksList(false);

                Log.Instance.Info($"Book id " + bookId + " is archived successfully.");
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex, "Exception at ArchiveBook() of MainWindows.xaml.cs.");
            }
        }

        /// <summary>
        /// Finds the first chapter group (BookId 0) in booksList that holds a child with bookId,
        /// removes that child, and stops after the first group it changes. For example, a group
        /// with chapters A, B and C loses B and is re-initialised with A and C. A group with A and
        /// B loses B, is taken out of the list, and A is added as a top-level item.
        /// </summary>
        private void ArchiveChapter(int bookId, ObservableCollection<BookInfoObject> booksList)
        {
            // ToList takes a snapshot, so booksList can be changed inside the loop without
            // breaking the enumeration.
            var existingBooksWithChapters = booksList.Where(b => b.BookId == 0).ToList();
            foreach (var existingBookWithChapters in existingBooksWithChapters)
            {
                var chapter = existingBookWithChapters.Children.Where(c => c.BookId == bookId).FirstOrDefault();
                if (chapter == null) continue;

                existingBookWithChapters.Children.Remove(chapter);
                // Only a group left with exactly one child collapses. A group emptied from one
                // child to zero goes through Initialize and stays in the list.
                if (existingBookWithChapters.Children.Count == 1)
                {
                    // Add the other chapter to TreeView and remove the parent.
                    var chapterToAdd = existingBookWithChapters.Children.FirstOrDefault();
                    booksList.Remove(existingBookWithChapters);
                    booksList.Add(chapterToAdd);
                    // After a group collapses, the current view switches to the all-books list and
                    // is refreshed.
                    _CurrentBooksListKey = _AllBooksListKey;
                    UpdateCurrentBooksList(false);
                }
                else
                {
                    existingBookWithChapters.Initialize();
                }
                break;
            }
        }

        /// <summary>
        /// Loads every chapter whose ChapterCollectionName matches, ordered by Title. Downloaded
        /// chapters have their extracted folder deleted, EbaTitle cleared and cloud icon hidden.
        /// Each chapter's Archived flag and UpdateDate are set, and one SaveChanges writes them
        /// all. Only after that are the in-memory lists changed, by removal when archiving or by
        /// rebuilding the group when unarchiving. Exceptions are logged and not rethrown.
        /// </summary>
        private void ToggleArchiveForBookWithChapters(string chapterCollectionName, bool archived, BookInfoObject selectedBookObject = null)
        {
            Log.Instance.Info("Begin " + (archived ? "archiving" : "unarchiving") + " a book with chapters named: " + chapterCollectionName);
            try
            {
                using (var db = new ZalrazoEntity(Config.GetValue("EntityName")))
                {
                    // The Title ordering becomes the order of children when the group is rebuilt
                    // on unarchive, and it decides which chapter's image is used as the cover.
                    var chapters = db.Books.Where(b => !string.IsNullOrEmpty(b.ChapterCollectionName) && b.ChapterCollectionName == chapterCollectionName)
                                           .OrderBy(b => b.Title).ToList();
                    foreach (var chapter in chapters)
                    {
                        // A chapter counts as downloaded only when both EbaTitle and PreviewDir
                        // are set. Clearing EbaTitle below is enough to make later checks treat it
                        // as not downloaded.
                        var isChapterDownloaded = !string.IsNullOrEmpty(chapter.EbaTitle) && !string.IsNullOrEmpty(chapter.PreviewDir);
                        if (isChapterDownloaded)
                        {
                            var ebatitle = chapter.EbaTitle;
                            // The extracted content lives under the roaming AppData folder, inside
                            // appFolderName, then siteName, then ebatitle, then the chapter's
                            // EbaTitle.
                            var appDataDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\" + appFolderName + @"\" + siteName;
                            var extractedFolder = appDataDir + @"\ebatitle\" + ebatitle;
                            if (Directory.Exists(extractedFolder))
                            {
                                Directory.Delete(extractedFolder, true);
                            }
                            chapter.EbaTitle = null;
                            // The cloud icon is only updated when the group is present in
                            // DictBooksWithChaptersList.
                            if (DictBooksWithChaptersList.ContainsKey(chapterCollectionName))
                                SetCloudIconVisibility(DictBooksWithChaptersList[chapterCollectionName], chapter.BookId,
                                                   System.Windows.Visibility.Hidden);
                        }
                        chapter.Archived = archived;
                        chapter.UpdateDate = DateTime.Now;
                        db.Entry(chapter).State = System.Data.Entity.EntityState.Modified;
                    }
                    // If saving throws, the catch is reached before any list is touched, so the
                    // lists keep their earlier state.
                    db.SaveChanges();

                    if (archived)
                    {
                        // Remove the book with chapters, and then removes its chapter if only has one, from the listview/treeview
                        ArchiveOverlappingChapters(AllBooksList, chapterCollectionName, selectedBookObject);
                        ArchiveOverlappingChapters(MyBooksList, chapterCollectionName, selectedBookObject);
                        // Unlike ArchiveBook, every collection list is processed without checking
                        // collection membership in the database.
                        foreach (var booksByCollectionName in DictBooksList.Values)
                        {
                            ArchiveOverlappingChapters(booksByCollectionName, chapterCollectionName, selectedBookObject);
                        }
                        if (FilteredCurrentBooksList != null)
                        {
                            ArchiveOverlappingChapters(FilteredCurrentBooksList, chapterCollectionName, selectedBookObject);
                        }
                        UpdateCollectionList();

                        Log.Instance.Info(chapterCollectionName + " is archived successfully.");
                    }
                    else
                    {
                        // Create a Book Object with Chapters as Children based on chaptersByCollectionName,
                        // and add it to relevant UI components.
                        UnarchiveBooksWithChapters(chapterCollectionName, db, chapters);

                        Log.Instance.Info(chapterCollectionName + " is unarchived successfully.");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex, "Exception at ToggleArchiveForBookWithChapters() of MainWindows.xaml.cs.");
            }
        }

        /// <summary>
        /// Rebuilds the chapter group for the unarchived chapters. If a parent with this title is
        /// already in AllBooksList it is reused; otherwise a new one is built. The cover image
        /// comes from the first chapter. If chapters is empty, reading ImageUrl from that first
        /// chapter throws, and the caller's catch logs the exception.
        /// </summary>
        private void UnarchiveBooksWithChapters(string chapterCollectionName, ZalrazoEntity db, List<Book> chapters)
        {
            var appDataDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\" + appFolderName + @"\" + siteName;
            var mybooksDir = appDataDir + @"\mybooks";

            var chapterNo = chapters.Count;
            var isOneChapterOnly = chapterNo == 1;

            var contextMenu = CreateBookContextMenu();
            var imagePath = mybooksDir + @"\" + chapters.FirstOrDefault().ImageUrl;

            // This Book is not loaded from the database. It only carries the title and BookId 0
            // that mark the object as a chapter group.
            var newBook = new Book { Title = chapterCollectionName, BookId = 0, HasNewerVersionToDownload = true };
            var parentBookObject = AllBooksList.Where(b => b.BookId == 0 && b.Title == chapterCollectionName).FirstOrDefault();
            if(parentBookObject == null) parentBookObject = PrepareBookObject(newBook, contextMenu, imagePath, false, true, chapterNo);

            PopulateBookWithChaptersToBeUnarchived(db, chapters, mybooksDir, isOneChapterOnly, ref parentBookObject);

            // With a single chapter, the populate step adds that chapter straight to the lists and
            // leaves the parent with no children, so only the collection list is refreshed and no
            // group is added.
            if (!parentBookObject.Children.Any())
            {
                UpdateCollectionList();
            }
            else AddParentBookObjectToRelevantBooksList(db, parentBookObject);
        }

        /// <summary>
        /// Re-initialises the parent and adds it to AllBooksList and MyBooksList if they do not
        /// contain it. For each collection that holds any of its children in CollectionBooks, the
        /// collection list gets the chapters that belong to that collection as separate items. The
        /// parent itself is added only when none of its chapters are found in that collection.
        /// </summary>
        private void AddParentBookObjectToRelevantBooksList(ZalrazoEntity db, BookInfoObject parentBookObject)
        {
            parentBookObject.Initialize();
            if (!AllBooksList.Contains(parentBookObject)) AllBooksList.Add(parentBookObject);
            if (!MyBooksList.Contains(parentBookObject)) MyBooksList.Add(parentBookObject);

            var bookIdsOfChildren = parentBookObject.Children.Select(c => c.BookId).ToList();
            var collectionNamesOfChildren = db.CollectionBooks.Where(c => bookIdsOfChildren.Contains(c.BookId))
                                                              .Select(c => c.CollectionName)
                                                              .Distinct().ToList();
            foreach (var collectionName in collectionNamesOfChildren)
            {
                // The indexer throws KeyNotFoundException when a collection name from the database
                // has no list in DictBooksList. The exception reaches the caller's catch.
                var listBooks = DictBooksList[collectionName];
                if (!listBooks.Contains(parentBookObject))
                {
                    var chapterIdsInObject = parentBookObject.Children.Select(b => b.BookId).ToList();
                    var chapterIdsInDb = db.CollectionBooks.Where(b => chapterIdsInObject.Contains(b.BookId) && b.CollectionName == collectionName)
                                                                      .Select(b => b.BookId).ToList();
                    if (chapterIdsInDb.Any()) // Child book(s) is existed in other collections.
                    {
                        foreach (var chapterId in chapterIdsInDb)
                        {
                            var chapter = parentBookObject.Children.Where(b => b.BookId == chapterId).FirstOrDefault();
                            listBooks.Add(chapter);
                        }
                    }
                    else listBooks.Add(parentBookObject);
                }
            }

            UpdateCollectionList();
        }

        /// <summary>
        /// Turns each chapter that is not already a child of the parent into a BookInfoObject. When
        /// there are several chapters, they become children of the parent. A lone chapter is
        /// instead added as a top-level item to AllBooksList, to each of its collection lists, and
        /// to the filtered list when the search matches; it is not added to MyBooksList here.
        /// </summary>
        private void PopulateBookWithChaptersToBeUnarchived(ZalrazoEntity db, List<Book> chapters, string mybooksDir, bool isOneChapterOnly, ref BookInfoObject parentBookObject)
        {
            var chapterIdsInObject = parentBookObject.Children.OrderBy(b => b.BookId).Select(b => b.BookId).ToList();
            foreach (var chapter in chapters)
            {
                if (chapterIdsInObject.Contains(chapter.BookId)) continue;

                var contextMenu = CreateBookContextMenu();
                var imagePath = mybooksDir + @"\" + chapter.ImageUrl;
                // A chapter counts as expired when ExpiryDate is not later than midnight today. An
                // ExpiryDate of today at 00:00 compares as 0, so the chapter is expired. A date of
                // tomorrow compares as 1, so it is not.
                var isExpired = chapter.ExpiryDate != null && !(chapter.ExpiryDate.Value.CompareTo(DateTime.Today) > 0);
                var isDownloaded = !string.IsNullOrEmpty(chapter.EbaTitle) && !string.IsNullOrEmpty(chapter.PreviewDir);
                var bookObject = PrepareBookObject(chapter, contextMenu, imagePath, isExpired, !isDownloaded);
                if (!isOneChapterOnly)
                {
                    parentBookObject.Children.Add(bookObject);
                }
                else
                {
                    AllBooksList.Add(bookObject);
                    var collectionNames = db.CollectionBooks
                                    .Where(c => c.BookId == bookObject.BookId)
                                    .Select(c => c.CollectionName)
                                    .ToList();
                    foreach (var collectionName in collectionNames)
                    {
                        DictBooksList[collectionName].Add(bookObject);
                    }

                    // Filtered book list always contains only one collection list inside.
                    if (FilteredCurrentBooksList != null && bookObject.Title.ToLower().Contains(SearchBox.Text.ToLower()))
                    {
                        FilteredCurrentBooksList.Add(bookObject);
                    }
                }
            }
        }

        /// <param name="selectedBookObject">The item that is selected prior to triggering
        /// archive/unarchive action on one of its chapters.</param>
        private void ArchiveOverlappingChapters(ObservableCollection<BookInfoObject> booksList, string chapterCollectionName, BookInfoObject selectedBookObject)
        {
            var chapterObjectInAllList = booksList.Where(b => b.IsChapter && b.ParentBookTitle == chapterCollectionName).FirstOrDefault();
            if (chapterObjectInAllList != null)
            {
                booksList.Remove(chapterObjectInAllList);
            }
            else if (booksList.Contains(selectedBookObject))
            {
                booksList.Remove(selectedBookObject);
            }
            else
            {
                var parentBookObjectInAllList = booksList.Where(b => b.BookId == 0 && b.Title == chapterCollectionName).FirstOrDefault();
                if (parentBookObjectInAllList == null) return;

                // Intersect is deferred, so each Count and Contains call evaluates it again
                // against the parent's current Children.
                var intersectedChildren = parentBookObjectInAllList.Children.Intersect(selectedBookObject.Children);
                if (!intersectedChildren.Any()) return;

                // For example, 4 children with 2 shared leaves 2, so the shared ones are removed
                // and the group stays. 3 children with 2 shared leaves 1, so the group is replaced
                // by its one remaining chapter.
                if (parentBookObjectInAllList.Children.Count - intersectedChildren.Count() > 1)
                {
                    // Walking backwards keeps the indices that are still to be visited valid after
                    // each RemoveAt.
                    for (var index = parentBookObjectInAllList.Children.Count - 1; index >= 0; index--)
                    {
                        if (intersectedChildren.Contains(parentBookObjectInAllList.Children[index])) parentBookObjectInAllList.Children.RemoveAt(index);
                    }
                    parentBookObjectInAllList.Initialize();
                }
                else // Remove collectionBookInAllList and add the remaining chapter to book list.
                {
                    var chapterRemained = parentBookObjectInAllList.Children.Except(selectedBookObject.Children).FirstOrDefault();
                    booksList.Remove(parentBookObjectInAllList);
                    // When no child remains outside the selection, the group is removed and
                    // nothing is added in its place.
                    if (chapterRemained != null) booksList.Add(chapterRemained);
                }
            }
        }

        #endregion

        #region Context Menu Event Handlers

        /// <summary>
        /// Follows the menu item to its parent ContextMenu and then to the PlacementTarget, which
        /// is a book image or a list item. It resolves the book from there and stores it in
        /// _clickedBook before calling ToggleBookmark(false).
        /// </summary>
        private void UnbookmarkMenuItem_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Log.Instance.Info("Unbookmark menu item is clicked.");
            try
            {
                MenuItem menuItem = sender as MenuItem;
                var parent = menuItem.Parent;
                var contextMenu = parent as System.Windows.Controls.ContextMenu;
                var bookId = GetBookIdFromClickedContextMenu(contextMenu.PlacementTarget);
                _clickedBook = GetBookObjectById(bookId);
                ToggleBookmark(bookmarked: false);
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex, "Exception at UnbookmarkMenuItem_Click() of MainWindows.xaml.cs.");
            }
        }

        /// <summary>
        /// Uses the same lookup path as unbookmarking, but writes no opening log entry.
        /// </summary>
        private void BookmarkMenuItem_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                MenuItem menuItem = sender as MenuItem;
                var parent = menuItem.Parent;
                var contextMenu = parent as System.Windows.Controls.ContextMenu;
                var bookId = GetBookIdFromClickedContextMenu(contextMenu.PlacementTarget);
                _clickedBook = GetBookObjectById(bookId);
                ToggleBookmark(bookmarked: true);
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex, "Exception at BookmarkMenuItem_Click() of MainWindows.xaml.cs.");
            }
        }

        /// <summary>
        /// Uses _clickedBook, so the caller must set it first. The database is updated before the
        /// lists, and bookmarking adds the entry to search results that do not hold it yet.
        /// </summary>
        private void ToggleBookmark(bool bookmarked)
        {
            try
            {
                _bookId = _clickedBook.BookId;
                Log.Instance.Info((bookmarked ? "Bookmarking" : "Unbookmarking") + " book with id: " + _bookId);
                using (ZalrazoEntity db = new ZalrazoEntity(Config.GetValue("EntityName")))
                {
                    // Find returns null for an unknown id, and setting Bookmarked then throws,
                    // which the catch logs.
                    var book = db.Books.Find(_bookId);
                    book.Bookmarked = bookmarked;
                    book.UpdateDate = DateTime.Now;
                    db.Entry(book).State = System.Data.Entity.EntityState.Modified;
                    db.SaveChanges();

                    if (bookmarked)
                    {
                        // MyBooksList gets the book with no presence check, while the filtered
                        // list is checked first.
                        MyBooksList.Add(_clickedBook);
                        if (FilteredCurrentBooksList != null && !FilteredCurrentBooksList.Contains(_clickedBook)) FilteredCurrentBooksList.Add(_clickedBook);
                    }
                    else
                    {
                        // Entries are matched by BookId, so an object that is a different instance
                        // but has the same id is still removed.
                        var bookInMyBooksList = MyBooksList.Where(b => b.BookId == _bookId).FirstOrDefault();
                        if (bookInMyBooksList != null) MyBooksList.Remove(bookInMyBooksList);

                        if (FilteredCurrentBooksList != null)
                        {
                            var bookInFilteredList = FilteredCurrentBooksList.Where(b => b.BookId == _bookId).FirstOrDefault();
                            if (bookInFilteredList != null) FilteredCurrentBooksList.Remove(bookInFilteredList);
                        }
                    }
                }

                Log.Instance.Info($"Book id: {_bookId} is " + (bookmarked ? $"bookmarked" : "unbookmarked") + " successfully.");
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex, "Exception at ToggleBookmark() of MainWindows.xaml.cs.");
            }
        }

        /// <summary>
        /// Opens the BookInfoObject bound to the double-clicked list item.
        /// </summary>
        private void ListBoxItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            Log.Instance.Info($"A book is double-clicked in list view.");
            try
            {
                ListBoxItem item = sender as ListBoxItem;
                BookInfoObject clickedBook = item.Content as BookInfoObject;
                ReadOrDownloadBook(clickedBook);
            }
            catch (Exception ex)
            {
                string message = $"Exception at ListBoxItem_MouseDoubleClick() of MainWindow.xaml.cs.";
                Log.Instance.Error(ex, message);
            }
        }

        /// <summary>
        /// Resolves the book the same way as the bookmark handlers and passes it to
        /// ReadOrDownloadBook with the default second argument.
        /// </summary>
        private void ReadBookMenuItem_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Log.Instance.Info("Read book menu item is clicked.");
            try
            {
                MenuItem menuItem = sender as MenuItem;
                var parent = menuItem.Parent;
                var contextMenu = parent as System.Windows.Controls.ContextMenu;
                var bookId = GetBookIdFromClickedContextMenu(contextMenu.PlacementTarget);
                var clickedBook = GetBookObjectById(bookId);
                ReadOrDownloadBook(clickedBook);
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex, "Exception at ReadBookMenuItem_Click() of MainWindows.xaml.cs.");
            }
        }

        /// <summary>
        /// Same path as the read handler, but passes true as the second argument of
        /// ReadOrDownloadBook.
        /// </summary>
        private void DownloadBookMenuItem_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Log.Instance.Info("Download book menu item is clicked.");
            try
            {
                MenuItem menuItem = sender as MenuItem;
                var parent = menuItem.Parent;
                var contextMenu = parent as System.Windows.Controls.ContextMenu;
                var bookId = GetBookIdFromClickedContextMenu(contextMenu.PlacementTarget);
                var clickedBook = GetBookObjectById(bookId);
                ReadOrDownloadBook(clickedBook, true);
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex, "Exception at DownloadBookMenuItem_Click() of MainWindows.xaml.cs.");
            }
        }

        /// <summary>
        /// All chapter groups share BookId 0, so for id 0 the title is also read to tell them
        /// apart. bookId.Value throws when the id cannot be resolved, and the catch logs it.
        /// </summary>
        private void BookContextMenu_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            try
            {
                var bookId = GetBookIdFromClickedContextMenu(sender);
                var bookTitle = string.Empty;
                if (bookId.Value == 0) bookTitle = GetBookTitleFromClickedContextMenu(sender);
                PrepareContextMenu(bookId.Value, bookTitle);
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex, "Exception at BookContextMenu_ContextMenuOpening() of MainWindows.xaml.cs.");
            }
        }

        /// <summary>
        /// For the image view, the title is read from the TextBlock at index 7 of the outer Grid's
        /// children. This depends on the fixed layout of the item template: image, inside an inner
        /// Grid, inside an outer Grid.
        /// </summary>
        private string GetBookTitleFromClickedContextMenu(object sender)
        {
            string bookTitle;
            Image image = sender as Image;
            if (image == null)
            {
                ListBoxItem item = sender as ListBoxItem;
                BookInfoObject book = item.Content as BookInfoObject;
                bookTitle = book.Title;
            }
            else
            {
                Grid innerGrid = image.Parent as Grid;
                Grid outerGrid = innerGrid.Parent as Grid;
                bookTitle = (outerGrid.Children[7] as TextBlock).Text;
            }
            return bookTitle;
        }

        /// <summary>
        /// For the image view, the id comes from the Tag of the Button that wraps the outer Grid.
        /// If the Tag is not an int, the result is null. For the list view, the id comes from the
        /// item's bound BookInfoObject.
        /// </summary>
        private static int? GetBookIdFromClickedContextMenu(object sender)
        {
            int? bookId;
            Image image = sender as Image;
            if (image == null)
            {
                ListBoxItem item = sender as ListBoxItem;
                BookInfoObject book = item.Content as BookInfoObject;
                bookId = book.BookId;
            }
            else
            {
                Grid innerGrid = image.Parent as Grid;
                Grid outerGrid = innerGrid.Parent as Grid;
                Button button = outerGrid.Parent as Button;
                bookId = button.Tag as int?;
            }
            return bookId;
        }

        /// <summary>
        /// Sets which context menu items are visible and rebuilds the add-to and remove-from
        /// collection entries. Chapter groups (id 0) are looked up by title, get a fixed set of
        /// headers, and the method returns early. Other books get headers from
        /// PrepareVisibleMenuItems, based on their database row, download state and pending state.
        /// </summary>
        private void PrepareContextMenu(int bookId, string bookTitle = "")
        {
            var clickedBook = GetBookObjectById(bookId);
            var contextMenu = clickedBook.ImageContextMenu;
            var isChapterCollection = bookId == 0;
            // _bookId is stored before the database lookup below, which reads it.
            _bookId = bookId;
            using (ZalrazoEntity db = new ZalrazoEntity(Config.GetValue("EntityName")))
            {
                List<string> menuItemHeaders;
                if (isChapterCollection)
                {
                    clickedBook = GetBookObjectByTitle(bookTitle);
                    contextMenu = clickedBook.ImageContextMenu;
                    menuItemHeaders = new List<string> { "Arsipkan", "Tambahkan ke", "Keluarkan buku" };
                    // "Arsipkan" is hidden while the current view is one of the collection lists
                    // in DictBooksList.
                    if (DictBooksList.ContainsKey(_CurrentBooksListKey) && menuItemHeaders.Contains("Arsipkan"))
                        menuItemHeaders.Remove("Arsipkan");
                    var chapterCollectionName = clickedBook.Title;
                    // "Hapus unduhan" is offered only when at least one chapter in the group has
                    // both EbaTitle and PreviewDir set.
                    var hasDownload = HasAtLeastOneChapterDownloaded(chapterCollectionName);
                    if (hasDownload) menuItemHeaders.Add("Hapus unduhan");
                    ToggleContextMenuItemsVisibility(contextMenu, menuItemHeaders);
                    CreateAddToCollectionMenuItems(contextMenu, db, chapterCollectionName);
                    CreateRemoveFromCollectionMenuItems(contextMenu, db, chapterCollectionName);
                    return;
                }

                var bookObject = GetBookObjectById(bookId);
                // Pending is detected by reference comparison of the item's CloudDoneStyle with
                // the application resource "CloudPending".
                var isPending = bookObject.CloudDoneStyle == Application.Current.Resources["CloudPending"] as Style;
                var book = db.Books.Find(_bookId);
                // A book with no database row is passed as null and counts as not downloaded.
                var isBookExist = book != null;
                var isBookDownloaded = isBookExist &&
                                       !string.IsNullOrEmpty(book.EbaTitle) &&
                                       !string.IsNullOrEmpty(book.PreviewDir);
                menuItemHeaders = PrepareVisibleMenuItems(book, isBookDownloaded, isPending);
                ToggleContextMenuItemsVisibility(contextMenu, menuItemHeaders);
                CreateAddToCollectionMenuItems(contextMenu, db);
                CreateRemoveFromCollectionMenuItems(contextMenu, db);
            }
        }

        /// <summary>
        /// Opens its own database context and returns true when any book in the named group has
        /// both EbaTitle and PreviewDir set. All matching rows are loaded before Any is checked.
        /// </summary>
        private bool HasAtLeastOneChapterDownloaded(string chapterCollectionName)
        {
            using (ZalrazoEntity db = new ZalrazoEntity(Config.GetValue("EntityName")))
            {
                var chapters = db.Books.Where(b => !string.IsNullOrEmpty(b.EbaTitle) && !string.IsNullOrEmpty(b.PreviewDir) &&
                                                   !string.IsNullOrEmpty(b.ChapterCollectionName) &&
                                                   b.ChapterCollectionName == chapterCollectionName).ToList();
                return chapters.Any();
            }
        }

        #endregion
    }
}
