/*
 * Window that lists every book from the entity context sorted by title, with each book's ImageUrl
 * changed into a full path under the user's application data folder.
 */
using Zalrazo.Utilities;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Zalrazo
{
  /// <summary>
  /// Interaction logic for RegisterLicense.xaml
  /// </summary>
  public partial class RegisterLicense : Window
  {
    public ObservableCollection<Book> Books { get; set; }
    public RegisterLicense()
    {
      InitializeComponent();

      using (ZalrazoEntity entity = new ZalrazoEntity(Config.GetValue("EntityName")))
      {
        // Building the ObservableCollection runs the query while the context is still open inside
        // the using block.
        Books = new ObservableCollection<Book>(entity.Books.OrderBy(b => b.Title));

        string imgFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\" + Config.GetValue("AppFolderName") + @"\" + Config.GetValue("CurrentSiteName") + @"\mybooks";
        // Prefixes in place, e.g. "a.jpg" becomes
        // AppData\AppFolderName\CurrentSiteName\mybooks\a.jpg, using the configured folder names.
        foreach (Book book in Books)
          book.ImageUrl = imgFolder + @"\" + book.ImageUrl;

        BooksListBox.ItemsSource = Books;
      }

    }
  }
}
