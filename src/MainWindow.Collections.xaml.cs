/*
 * Builds the two collection submenus of a book's context menu from the database's Collections,
 * CollectionBooks and Books tables, and handles their clicks. "Tambahkan ke" lists collections
 * that do not yet hold the book (or all its chapters). "Keluarkan buku" is shown only when the
 * current collection holds it. A click first updates the database through
 * AddToRemoveFromCollectionInDatabase and then mirrors the change in the in-memory DictBooksList.
 * There, chapters of one book are grouped under a parent object whose BookId is 0 and whose Title
 * is the chapter collection name. The code relies on shared window state such as
 * _CurrentBooksListKey, _CurrentChapterTitle, _bookId, CollectionTitleObject and AllBooksList.
 */
using CefSharp;
using Zalrazo.Utilities;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq.Expressions;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Resources;
using File = System.IO.File;
using MessageBox = System.Windows.MessageBox;
using SystemEnvironment = System.Environment;
using System.Data.Entity;
using System.Linq;
using System.Reflection.Emit;

namespace Zalrazo
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Create Add to or Remove from collection menu items
        /// <summary>
        /// Fills the "Tambahkan ke" submenu each time the context menu is prepared; a non-empty
        /// chapterCollectionName means the menu belongs to a parent entry that groups chapters.
        /// </summary>
        private void CreateAddToCollectionMenuItems(ContextMenu contextMenu, ZalrazoEntity db, string chapterCollectionName = "")
        {
            MenuItem myMenuItem = contextMenu.Items.Cast<MenuItem>().Where(i => (i.Header as string) == "Tambahkan ke").FirstOrDefault();
            bool isBookChaptersContextMenu = !string.IsNullOrEmpty(chapterCollectionName);
            // The submenu is emptied and hidden before any check, so every early return below
            // leaves it collapsed instead of showing items from an earlier opening.
            myMenuItem.Items.Clear();
            myMenuItem.Visibility = Visibility.Collapsed;

            // No add submenu while the list on screen has its own entry in DictBooksList.
            if (DictBooksList.Keys.Contains(_CurrentBooksListKey))
                return;
            // Also hidden when the shown title is the current chapter title, unless the link text
            // is one of the two main list keys.
            if (CollectionTitleObject.Title == _CurrentChapterTitle && !new string[] { _MyBooksListKey, _AllBooksListKey }.Contains(CollectionTitleObject.LinkText))
                    return;

            // One unchecked item per collection, keyed by name; IsChecked false is what the click
            // handler later reads as "add" (isDelete false). ToDictionary throws if two
            // collections share a name.
            var menuItems = db.Collections.Select(c => new MenuItem { Header = c.CollectionName, IsChecked = false}).ToDictionary(t => t.Header as string);

            if (!menuItems.Any())
                return;

            // Removes, in place, every collection that already holds the book or all of its
            // chapters.
            FilterAddToCollectionMenuItems(db, chapterCollectionName, isBookChaptersContextMenu, ref menuItems);

            if (!menuItems.Any())
                return;

            foreach (var item in menuItems)
            {
                // Items are created fresh on every call, so attaching the handler here never
                // stacks subscriptions.
                item.Value.Click += AddToRemoveFromCollectionMenuItem_Click;
                myMenuItem.Items.Add(item.Value);
            }
            myMenuItem.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Prunes menuItems by membership; collections without any books produce no join group, so
        /// they are never removed and stay offered.
        /// </summary>
        private void FilterAddToCollectionMenuItems(ZalrazoEntity db, string chapterCollectionName, bool isBookChapters, ref Dictionary<string, MenuItem> menuItems)
        {
            // The join is materialized with ToList before GroupBy, so the grouping of
            // (CollectionName, BookId) pairs happens in memory.
            var groups = (from c in db.Collections
                          join b in db.CollectionBooks on  c.CollectionId equals b.CollectionId
                          select new { CollectionName = c.CollectionName, BookId = b.BookId } into bx
                          select bx).ToList().GroupBy(c => c.CollectionName).ToList();

            foreach (var group in groups)
            {

                var collectionName = group.FirstOrDefault().CollectionName;
                if (!menuItems.ContainsKey(collectionName))
                    continue;
                else if (collectionName == _CurrentBooksListKey)
                {
                    // The collection currently shown is never offered as an add target.
                    menuItems.Remove(collectionName);
                    continue;
                }

                var booksInCollection = group.Select(c => c.BookId).Distinct().ToList();

                if (isBookChapters)
                {
                    // Ids of all books whose ChapterCollectionName matches, i.e. the chapters of
                    // the clicked parent entry.
                    var childBooks = db.Books.Where(b => !string.IsNullOrEmpty(b.ChapterCollectionName) && b.ChapterCollectionName == chapterCollectionName).OrderBy(b => b.BookId).Select(b => b.BookId).ToList();
                    var interSection = booksInCollection.Intersect(childBooks);
                    // The collection is dropped only when it already has every chapter. Example:
                    // chapters {5,6,7}, collection {5,6} gives an intersection of 2, not 3, so it
                    // stays offered. With no matching chapters, 0 equals 0 and it is dropped.
                    if (interSection.Count() == childBooks.Count)
                        menuItems.Remove(collectionName);
                }
                else
                    if (booksInCollection.Contains(_bookId))
                    menuItems.Remove(collectionName);
            }
        }

        /// <summary>
        /// Decides whether the single "Keluarkan buku" item is shown. Unlike the add menu it gets
        /// no subitems; clicking it removes the book from _CurrentBooksListKey.
        /// </summary>
        private void CreateRemoveFromCollectionMenuItems(ContextMenu contextMenu, ZalrazoEntity db, string chapterCollectionName = "")
        {
            MenuItem myMenuItem = contextMenu.Items.Cast<MenuItem>().Where(i => (i.Header as string) == "Keluarkan buku").FirstOrDefault();
            bool isBookChaptersContextMenu = !string.IsNullOrEmpty(chapterCollectionName);//buku yg ada chapter
            myMenuItem.Items.Clear();
            myMenuItem.Visibility = Visibility.Collapsed;

            // Hidden when the shown list has no entry in DictBooksList and the link text is one of
            // the two main list keys.
            if (!DictBooksList.Keys.Contains(_CurrentBooksListKey) && new string[] { _MyBooksListKey, _AllBooksListKey }.Contains(CollectionTitleObject.LinkText))
                    return;

            // Items are marked checked (remove). Only whether any survive filtering matters here.
            var menuItems = db.Collections.Select(c => new MenuItem { Header = c.CollectionName, IsChecked = true}).ToDictionary(t => t.Header as string);

            if (!menuItems.Any())
                return;

            // The returned dictionary is used purely as a gate for visibility; its items are not
            // attached to the menu.
            var menuItemsToBeDisplayed = FilterRemoveFromCollectionMenuItems(db, menuItems, isBookChaptersContextMenu, chapterCollectionName);

            if (!menuItemsToBeDisplayed.Any())
                return;

            // Unsubscribing before subscribing keeps exactly one handler on this reused item
            // across repeated openings.
            myMenuItem.Click -= RemoveFromCollectionMenuItem_Click;
            myMenuItem.Click += RemoveFromCollectionMenuItem_Click;
            myMenuItem.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Returns, as a new dictionary, the collections from which the clicked book could be
        /// removed.
        /// </summary>
        private Dictionary<string, MenuItem> FilterRemoveFromCollectionMenuItems(ZalrazoEntity db, Dictionary<string,MenuItem> menuItems, bool isBookChapters, string chapterCollectionName)
        {
            var resultDict = new Dictionary<string, MenuItem>();

            var groups = (from c in db.Collections
                          join b in db.CollectionBooks on c.CollectionId equals b.CollectionId
                          select new { CollectionName = c.CollectionName, BookId = b.BookId } into bx
                          select bx).ToList().GroupBy(c => c.CollectionName).ToList();

            if (groups.Count == 0)
                return resultDict;

            foreach (var group in groups)
            {
                var collectionName = group.FirstOrDefault().CollectionName;

                if (!menuItems.ContainsKey(collectionName))
                    continue;

                // Any collection other than the shown one is dropped. The exception is when the
                // chapters list is shown from a link that is not a main list. Example: shown list
                // "A", group "B" gives a drop, while group "A" goes on to the membership check.
                if (collectionName != _CurrentBooksListKey)
                {
                    if (_CurrentBooksListKey == _ChaptersListKey)
                    {
                        if (new string[] { _MyBooksListKey, _AllBooksListKey }.Contains(CollectionTitleObject.LinkText))
                        {
                            menuItems.Remove(collectionName);
                            continue;
                        }
                    }
                    else
                    {
                        menuItems.Remove(collectionName);
                        continue;
                    }
                }

                var booksInCollection = group.Select(c => c.BookId).Distinct().ToList();

                if (isBookChapters)
                {
                    var childBooks = db.Books.Where(b => !string.IsNullOrEmpty(b.ChapterCollectionName) && b.ChapterCollectionName == chapterCollectionName).OrderBy(b => b.BookId).Select(b => b.BookId).ToList();
                    var interSection = booksInCollection.Intersect(childBooks);
                    // For a parent entry, one chapter in the collection is enough to keep it; the
                    // add filter instead requires all chapters.
                    if (!interSection.Any())
                    {
                        menuItems.Remove(collectionName);
                        continue;
                    }
                }
                else
                    if (!booksInCollection.Contains(_bookId))
                {
                    menuItems.Remove(collectionName);
                    continue;
                }

                resultDict[collectionName] = menuItems[collectionName];
            }

            return resultDict;
        }
        #endregion
        #region Menu item Add to/ Remove from "Koleksi saya" Events
        /// <summary>
        /// Handles a click on a collection item inside "Tambahkan ke"; the item's checked state
        /// decides add or remove.
        /// </summary>
        private void AddToRemoveFromCollectionMenuItem_Click(object sender, RoutedEventArgs e)
        {
            Log.Instance.Info("Add to or remove from a user created collection menu item is clicked.");

            try
            {
                MenuItem menuItem = sender as MenuItem;
                string collectionName = menuItem.Header as string;
                // The sender sits two levels below the ContextMenu (item, then "Tambahkan ke",
                // then menu). PlacementTarget is the element the menu was opened on.
                MenuItem parent = menuItem.Parent as MenuItem;
                ContextMenu contextMenu = parent.Parent as ContextMenu;
                int? bookId = GetBookIdFromClickedContextMenu(contextMenu.PlacementTarget);
                string bookTitle = GetBookTitleFromClickedContextMenu(contextMenu.PlacementTarget);
                // BookId 0 marks a parent grouping entry, which has no row of its own, so it is
                // looked up by title instead.
                bool isBookChapters = bookId.Value == 0;
                BookInfoObject bookObject = isBookChapters ? GetBookObjectByTitle(bookTitle) : GetBookObjectById(bookId);
                string parentBookTitle = bookObject.ParentBookTitle;
                // A real book that names a parent title is a single chapter.
                bool isOneChapter = !isBookChapters && !String.IsNullOrEmpty(parentBookTitle);
                bool isDelete = menuItem.IsChecked;

                // The database is changed before the in-memory lists; the two views are refreshed
                // last so they show both changes.
                AddToRemoveFromCollectionInDatabase(collectionName, bookObject.Title, bookId.Value, isBookChapters, isDelete);
                AddToRemoveFromCollectionInBooksLists(collectionName, bookId.Value, bookTitle, isBookChapters, isOneChapter, isDelete);

                // The book list is rebuilt only when the affected collection is the one on screen.
                if (_CurrentBooksListKey == collectionName)
                    UpdateCurrentBooksList(false);
                UpdateCollectionList();
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex, "Exception at AddToRemoveFromCollectionMenuItem_Click() of MainWindows.xaml.cs");
            }
        }
        private void RemoveFromCollectionMenuItem_Click(object sender, RoutedEventArgs e)
        {
            Log.Instance.Info("Remove from a user created collection menu item is clicked.");
            try
            {
                MenuItem menuItem = sender as MenuItem;
                string collectionName = _CurrentBooksListKey;
                // Here the sender is "Keluarkan buku" itself, a direct child of the ContextMenu,
                // and the target collection is always the one shown.
                ContextMenu contextMenu = menuItem.Parent as ContextMenu;
                int? bookId = GetBookIdFromClickedContextMenu(contextMenu.PlacementTarget);
                string bookTitle = GetBookTitleFromClickedContextMenu(contextMenu.PlacementTarget);
                bool isBookChapters = bookId.Value == 0;
                BookInfoObject bookObject = isBookChapters ? GetBookObjectByTitle(bookTitle) : GetBookObjectById(bookId);
                string parentBookTitle = bookObject.ParentBookTitle;
                bool isOneChapter = !isBookChapters && !String.IsNullOrEmpty(parentBookTitle);
                bool isDelete = true;

                AddToRemoveFromCollectionInDatabase(collectionName, bookObject.Title, bookId.Value, isBookChapters, isDelete);
                AddToRemoveFromCollectionInBooksLists(collectionName, bookId.Value, bookTitle, isBookChapters, isOneChapter, isDelete);

                UpdateCurrentBooksList(false);
                UpdateCollectionList();
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex, "Exception at RemoveFromCollectionMenuItem_Click() of MainWindows.xaml.cs");
            }
        }
        #endregion
        #region Add to or Remove from collection in Books Lists
        /// <summary>
        /// Mirrors an add or remove in DictBooksList[collectionName], choosing between chapter,
        /// parent-entry and plain-book handling.
        /// </summary>
        private void AddToRemoveFromCollectionInBooksLists(string collectionName, int bookId, string bookTitle, bool isBookChapters, bool isOneChapter, bool isDelete)
        {
            if (isDelete)
            {
                RemoveFromCollectionInBooksLists(collectionName, bookId, bookTitle, isBookChapters, isOneChapter);
                return;
            }

            var bookObjectToBeAdded = GetBookObjectToBeAddedInBooksLists(bookId, bookTitle, isBookChapters, isOneChapter);
            
            if(isOneChapter)
            {
                AddAchapterInBooksLists(collectionName, bookId, bookObjectToBeAdded);
            }
            else if(isBookChapters)
            {
                AddParentBookInBooksLists(collectionName, bookTitle, bookObjectToBeAdded);
            }
            else
                if (!DictBooksList[collectionName].Contains(bookObjectToBeAdded))
                DictBooksList[collectionName].Add(bookObjectToBeAdded);
        }

        /// <summary>
        /// Finds the AllBooksList object to insert: the book by id, or for chapter cases the BookId
        /// 0 parent whose title is the chapter collection name.
        /// </summary>
        private BookInfoObject GetBookObjectToBeAddedInBooksLists(int bookId, string bookTitle, bool isBookChapters, bool isOneChapter)
        {
            if (!(isBookChapters || isOneChapter))
                return AllBooksList.Where(b => b.BookId == bookId).FirstOrDefault();
            BookInfoObject bookInfoObject = null;
            // A single chapter's parent title comes from _CurrentChapterTitle; for a parent entry
            // the clicked title is already the parent's.
            var chapterCollectionName = isOneChapter ? _CurrentChapterTitle : bookTitle;

            bookInfoObject = AllBooksList.Where(b => b.BookId ==0 && b.Title == chapterCollectionName).FirstOrDefault();
            if(bookInfoObject==null)
                bookInfoObject = AllBooksList.Where(b => b.BookId == bookId).FirstOrDefault();
            return bookInfoObject;
        }

        /// <summary>
        /// Adds a parent entry to a collection, merging with a parent of the same title that is
        /// already there.
        /// </summary>
        private void AddParentBookInBooksLists(string collectionName, string bookTitle, BookInfoObject bookObjectToBeAdded)
        {
            try
            {
                var similarParentBook = DictBooksList[collectionName].Where(b => b.BookId == 0 && b.Title == bookTitle).FirstOrDefault();
                if (similarParentBook != null)
                {
                    // Only chapters the existing parent lacks are appended (Except uses the
                    // objects' equality); Initialize then runs on the changed children.
                    var NotYetAddedChapters = bookObjectToBeAdded.Children.Except(similarParentBook.Children);
                    foreach (var chapter in NotYetAddedChapters)
                    {
                        similarParentBook.Children.Add(chapter);
                    }
                    similarParentBook.Initialize();
                }
                else
                {
                    // When no such parent exists, a clone made by CloneParentBookObject is added
                    // instead of the AllBooksList object.
                    BookInfoObject parentCloneObject = CloneParentBookObject(bookObjectToBeAdded);
                    DictBooksList[collectionName].Add(parentCloneObject);
                }
            }
            catch(Exception ex)
            {
                // The inputs are serialized to JSON into the error log, and the exception is not
                // rethrown.
                var input = new { collectionName, bookTitle, bookObjectToBeAdded };
                var logMessage = "Exception at AddParentBookInBooksLists() in MainWindow.xaml.cs. Input (in JSON):" + Environment.NewLine + JsonConvert.SerializeObject(input);
                Log.Instance.Error(ex, logMessage);
            }
        }

        /// <summary>
        /// Places one chapter in a collection: under its parent if present, beside nothing if
        /// alone, or merged with a lone sibling into a new parent.
        /// </summary>
        private void AddAchapterInBooksLists(string collectionName, int bookId, BookInfoObject bookObjectToBeAdded)
        {
            string chapterCollectionName = _CurrentChapterTitle;
            // Null when bookObjectToBeAdded is the chapter itself rather than a parent holding it.
            BookInfoObject bookChild = bookObjectToBeAdded.Children.Where(b => b.BookId == bookId).FirstOrDefault();
            BookInfoObject parentBook = DictBooksList[collectionName].Where(b => b.BookId == 0 && b.Title == chapterCollectionName).FirstOrDefault();
            if (parentBook != null)//parentny sudah ada di list
            {
                parentBook.Children.Add(bookChild);
                parentBook.Initialize();
            }
            else
            {
                // No parent yet, so the code looks for a sibling chapter sitting alone in the
                // collection.
                var firstChildParent = DictBooksList[collectionName].Where(b => b.IsChapter && !string.IsNullOrEmpty(b.ParentBookTitle) && b.ParentBookTitle == chapterCollectionName).FirstOrDefault();
                if (firstChildParent == null)
                {
                    // With no sibling, the chapter itself is added standalone.
                    if (bookChild == null && bookObjectToBeAdded.BookId == bookId)
                        bookChild = bookObjectToBeAdded;
                    DictBooksList[collectionName].Add(bookChild);
                }
                else
                    CombineWithSimilarChildUnderSameParent(collectionName, chapterCollectionName, bookChild, firstChildParent);
            }
        }

        /// <summary>
        /// Turns two standalone chapters of the same parent into one synthetic parent entry holding
        /// both.
        /// </summary>
        private void CombineWithSimilarChildUnderSameParent(string collectionName, string chapterCollectionName, BookInfoObject childToBeAdded, BookInfoObject similarChildBook)
        {
            //combine when there are 2 child under same parent, but no parent
            DictBooksList[collectionName].Remove(similarChildBook);

            // Cover path is ApplicationData\appFolderName\siteName\mybooks\ followed by the
            // ImageUrl of the chapter whose title sorts first.
            string parentfolderPath = SystemEnvironment.GetFolderPath(SystemEnvironment.SpecialFolder.ApplicationData) + "\\" + appFolderName + "\\" + siteName;
            string myBooksFolder = parentfolderPath + "\\mybooks";

            var chapters = new List<BookInfoObject>() { childToBeAdded, similarChildBook };
            int numberOfChaptersInCollection = chapters.Count();
            ContextMenu bookContextMenu = CreateBookContextMenu();
            BookInfoObject topChapter = chapters.OrderBy(b => b.Title).FirstOrDefault();            

            using (ZalrazoEntity db = new ZalrazoEntity(Config.GetValue("EntityName")))
            {
                myBooksFolder = myBooksFolder + "\\" + db.Books.Where(b => b.BookId == topChapter.BookId).FirstOrDefault().ImageUrl;
            }

            // BookId 0 with the chapter collection name as Title is the key that later lookups use
            // to find this parent.
            Book book = new Book { Title = chapterCollectionName, BookId = 0, HasNewerVersionToDownload = true };
            BookInfoObject bookObject = PrepareBookObject(book, bookContextMenu, myBooksFolder, false, true, numberOfChaptersInCollection);
            // Children are added in title order and Initialize runs once after all are in place.
            foreach (var chapter in chapters.OrderBy(b => b.Title))
            {
                bookObject.Children.Add(chapter);
            }
            bookObject.Initialize();
            DictBooksList[collectionName].Add(bookObject);
        }

        /// <summary>
        /// Removes a book, a chapter or a parent entry from one collection's list.
        /// </summary>
        private void RemoveFromCollectionInBooksLists(string collectionName, int bookId, string bookTitle, bool isBookChapters, bool isOneChapter)
        {
            BookInfoObject bookObject;
            if (isBookChapters || isOneChapter)
            {
                var chapterCollectionName = isOneChapter ? _CurrentChapterTitle : bookTitle;
                // Parent entries are found by BookId 0 and title, falling back to the book's id
                // when the chapter stands alone.
                bookObject = DictBooksList[collectionName].Where(b => b.BookId == 0 && b.Title == chapterCollectionName).FirstOrDefault();
                if (bookObject == null)
                    bookObject = DictBooksList[collectionName].Where(b => b.BookId == bookId).FirstOrDefault();
            }
            else
                bookObject = DictBooksList[collectionName].Where(b => b.BookId == bookId).FirstOrDefault();

            if (isOneChapter)//remove one chapter
            {
                // A matched object without children is a standalone chapter and is removed
                // outright.
                if (!bookObject.Children.Any()) //not chapter
                    DictBooksList[collectionName].Remove(bookObject);
                else
                {
                    BookInfoObject bookObjectChild = bookObject.Children.Where(b => b.BookId == bookId).FirstOrDefault();
                    bookObject.Children.Remove(bookObjectChild);
                    // A parent left with one chapter is replaced by that chapter, undoing
                    // CombineWithSimilarChildUnderSameParent. Example: parent with chapters 5 and
                    // 6, remove 6; chapter 5 then stands alone.
                    if (bookObject.Children.Count == 1 && DictBooksList[collectionName].Contains(bookObject))
                    {
                        BookInfoObject singleChild = bookObject.Children.FirstOrDefault();

                        DictBooksList[collectionName].Remove(bookObject);
                        DictBooksList[collectionName].Add(singleChild);
                    }
                    else
                        bookObject.Initialize();
                }
            }
            else
                DictBooksList[collectionName].Remove(bookObject);
        }
        #endregion
    }
}
