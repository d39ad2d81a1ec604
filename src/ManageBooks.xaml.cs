/*
 * Lists archived books ordered by title and lets the user take one out of the archive. The change
 * is saved through a new context, DataChanged is raised with the book so subscribers can refresh,
 * and the book is then removed from the bound collection.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Zalrazo.Utilities;

namespace Zalrazo
{
    /// <summary>
    /// Interaction logic for ManageBooks.xaml
    /// </summary>
    public partial class ManageBooks : Window
    {
        public ObservableCollection<Book> ArchivedBooks { get; set; }

        public event DataChangedEventHandler DataChanged;
        public delegate void DataChangedEventHandler(object sender, EventArgs e);

        public ManageBooks()
        {
            InitializeComponent();
            
            using (var db = new ZalrazoEntity(Config.GetValue("EntityName")))
            {
                // The query is enumerated into the collection inside the using block, before the
                // context is disposed.
                ArchivedBooks = new ObservableCollection<Book>(
                    db.Books.Where(b => b.Archived).OrderBy(b => b.Title));

                ArchivedBooksListBox.ItemsSource = ArchivedBooks;
            }
        }

        private void RemoveFromArchiveMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var selectedIndex = ArchivedBooksListBox.SelectedIndex;
            // An index of -1 means nothing is selected.
            if (selectedIndex < 0) return;

            try
            {
                var book = ArchivedBooksListBox.SelectedItem as Book;

                using (var db = new ZalrazoEntity(Config.GetValue("EntityName")))
                {
                    book.Archived = false;
                    book.UpdateDate = DateTime.Now;
                    // The book was loaded by an earlier, disposed context, so marking it Modified
                    // attaches it here and all its columns are written.
                    db.Entry(book).State = System.Data.Entity.EntityState.Modified;
                    db.SaveChanges();
                }

                // If saving throws, the event is not raised, the book stays in the list and the
                // user sees the error message.
                DataChanged?.Invoke(book, new EventArgs());
                ArchivedBooks.RemoveAt(selectedIndex);
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex, "Exception at RemoveFromArchiveMenuItem_Click() of ManageBooks.xaml.cs.");
                MessageBox.Show("Gagal mengeluarkan buku dari arsip. Coba lagi nanti.");
            }
        }
    }
}
