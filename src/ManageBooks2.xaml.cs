/*
 * Shows archived books in a tree and lets the user restore the checked ones to the unarchived
 * state. The constructor loads archived books from the database. Books without a
 * ChapterCollectionName become top-level items, and books that share a ChapterCollectionName are
 * gathered under a parent item that has BookId 0. Select All and Unselect All set IsChecked on the
 * top-level items. The Unarchive button writes Archived = false for checked books, raises
 * DataChanged for each restored book, and removes it from ArchivedBooks so the tree drops it.
 */
using Zalrazo.Utilities;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Zalrazo
{
    /// <summary>
    /// Interaction logic for ManageBooks2.xaml
    /// </summary>
    public partial class ManageBooks2 : Window
    {
        /// <summary>
        /// Top-level items bound to MainTreeView; removals from this collection update the tree
        /// directly.
        /// </summary>
        public ObservableCollection<ArchivedBookObject> ArchivedBooks;

        public ManageBooks2()
        {
            InitializeComponent();

            // The context lives only while loading; every query result is materialized with ToList
            // before it is disposed.
            using (ZalrazoEntity ZalrazoCtx = new ZalrazoEntity(Config.GetValue("EntityName")))
            {
                // 'Normal' books (or books with no chapter)
                var NormalBookQuery = from b in ZalrazoCtx.Books
                                      where string.IsNullOrEmpty(b.ChapterCollectionName)
                                      && b.Archived
                                      select new ArchivedBookObject { BookId = b.BookId, Title = b.Title };

                // Materialized into a list so the chapter parents can be appended below.
                var _archivedBooks = NormalBookQuery.ToList();

                // Books with chapters
                var AllBooksWithChapters = (from b in ZalrazoCtx.Books
                                            where !string.IsNullOrEmpty(b.ChapterCollectionName)
                                            && b.Archived
                                            orderby b.Title
                                            group b by b.ChapterCollectionName).ToList();

                // Each grouping holds the archived books of one chapter collection; three archived
                // books with collection "X" yield one parent titled "X" with three children.
                foreach (var bookGrouping in AllBooksWithChapters)
                {
                    // Every book in a grouping shares the key, so the first one's name serves; a
                    // grouping from GroupBy is never empty.
                    string chapterCollectionName = bookGrouping.FirstOrDefault().ChapterCollectionName;

                    // BookId 0 marks an item with no database row of its own; IsBookWithChapters
                    // lets the unarchive step handle it apart from normal books.
                    var parentBookObject = new ArchivedBookObject { BookId = 0, Title = chapterCollectionName, IsBookWithChapters = true };
                    foreach (Book b in bookGrouping.OrderBy(b => b.Title))
                    {
                        parentBookObject.Children.Add(new ArchivedBookObject { BookId = b.BookId, Title = b.Title });
                    }

                    // Called only after every child has been added.
                    parentBookObject.Initialize();
                    _archivedBooks.Add(parentBookObject);
                }

                // Normal books and chapter parents are sorted together by title, so the parent for
                // collection "B" sits between books "A" and "C".
                ArchivedBooks = new ObservableCollection<ArchivedBookObject>(_archivedBooks.OrderBy(a => a.Title).ToList());
                MainTreeView.ItemsSource = ArchivedBooks;
            }
        }

        public delegate void DataChangedEventHandler(object sender, EventArgs e);
        /// <summary>
        /// Raised once per restored book, with that ArchivedBookObject as sender, after the
        /// database change has been saved.
        /// </summary>
        public event DataChangedEventHandler DataChanged;

        private void UnselectAllButton_Click(object sender, RoutedEventArgs e)
        {
            // Only top-level items are iterated here; children are not visited directly.
            foreach (ArchivedBookObject book in ArchivedBooks)
            {
                book.IsChecked = false;
            }
        }

        private void SelectAllButton_Click(object sender, RoutedEventArgs e)
        {
            foreach (ArchivedBookObject book in ArchivedBooks)
            {
                book.IsChecked = true;
            }
        }

        private void UnarchiveButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                using (ZalrazoEntity ZalrazoCtx = new ZalrazoEntity(Config.GetValue("EntityName")))
                {
                    // A null IsChecked counts as well as true, so a parent is visited in either
                    // state; its children must be explicitly true to be restored.
                    List<ArchivedBookObject> BookWithChaptersToBeUnarchived = ArchivedBooks.Where(a => a.IsBookWithChapters && (!a.IsChecked.HasValue || a.IsChecked.Value)).ToList();

                    foreach (ArchivedBookObject parentBook in BookWithChaptersToBeUnarchived)
                    {
                        // Update children books in each parent book
                        List<ArchivedBookObject> childrenBookToBeUnarchived = parentBook.Children.Where(c => (c.IsChecked.HasValue && c.IsChecked.Value)).ToList();
                        List<int> childrenBookIdsToBeUnarchived = childrenBookToBeUnarchived.Select(c => c.BookId).ToList();

                        // Loads all selected chapter books of this parent in one query by ID list.
                        List<Book> childrenBooksInDB = ZalrazoCtx.Books.Where(b => childrenBookIdsToBeUnarchived.Contains(b.BookId)).ToList();
                        foreach (Book b in childrenBooksInDB)
                        {
                            b.Archived = false;
                            b.UpdateDate = DateTime.Now;
                            ZalrazoCtx.Entry(b).State = System.Data.Entity.EntityState.Modified;
                        }
                        // Saved before listeners hear of it and the chapters leave the view.
                        ZalrazoCtx.SaveChanges();

                        // Iterates the copied list, so removing from Children inside the loop does
                        // not disturb enumeration.
                        foreach (ArchivedBookObject b in childrenBookToBeUnarchived)
                        {
                            DataChanged?.Invoke(b, new EventArgs());
                            parentBook.Children.Remove(b);
                        }

                        // A parent left with no children is dropped; with both of two children
                        // checked it disappears, with one of two it stays and shows the other.
                        if (!parentBook.Children.Any())
                            ArchivedBooks.Remove(parentBook);
                    }

                    // Update 'normal' books (or books with no chapter)
                    List<ArchivedBookObject> NormalBookToBeUnarchived = ArchivedBooks.Where(a => !a.IsBookWithChapters && a.IsChecked.HasValue && a.IsChecked.Value).ToList();
                    // Iterates a copied list, so removing from ArchivedBooks inside the loop is
                    // allowed.
                    foreach (ArchivedBookObject normalBookToBeUnarchived in NormalBookToBeUnarchived)
                    {
                        Book bookInDB = ZalrazoCtx.Books.Where(b => b.BookId == normalBookToBeUnarchived.BookId).FirstOrDefault();
                        bookInDB.Archived = false;
                        bookInDB.UpdateDate = DateTime.Now;
                        ZalrazoCtx.Entry(bookInDB).State = System.Data.Entity.EntityState.Modified;
                        // Each book is saved on its own, so if a later one throws, the earlier
                        // ones stay unarchived in the database and removed from the tree.
                        ZalrazoCtx.SaveChanges();

                        DataChanged?.Invoke(normalBookToBeUnarchived, new EventArgs());
                        ArchivedBooks.Remove(normalBookToBeUnarchived);
                    }

                    ZalrazoCtx.SaveChanges();
                }                
            }
            catch (Exception ex)
            {
                // Any exception while querying or saving is logged and the user sees a message;
                // the window stays open.
                Log.Instance.Error(ex, "Exception at " + MethodBase.GetCurrentMethod().Name + "() of ManageBooks2.xaml.cs.");
                MessageBox.Show("Gagal mengeluarkan buku dari arsip. Coba lagi nanti.");
            }
        }
    }
}
