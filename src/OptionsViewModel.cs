/*
 * Holds user settings as properties that raise PropertyChanged only when a setter receives a value
 * different from the stored one, so bound views refresh on real changes only. Options serializes
 * an instance to JSON to save it and round-trips it through JSON to take a snapshot, so every
 * public property here takes part in both. The field initializers supply the starting values: grid
 * view; ascending order for bookshelf, collection and chapter; view type "big"; automatic update,
 * demo books and expired books all true. The folder path starts as null.
 */
using System.ComponentModel;
using Zalrazo.Enums;
using Zalrazo.Utilities;

namespace Zalrazo {
  public class OptionsViewModel : INotifyPropertyChanged {
    /// <summary>
    /// The field and property names keep their spelling as it stands; the string passed to
    /// NotifyPropertyChanged must match the property name exactly, or bindings on it never refresh.
    /// </summary>
    private string offlineBooksIntallationsFolderPath;
    public string OfflineBooksIntallationsFolderPath {
      get => offlineBooksIntallationsFolderPath;
      set {
        // String inequality here compares values, so assigning the same text again, or null over
        // null, raises no notification.
        if (offlineBooksIntallationsFolderPath != value) {
          offlineBooksIntallationsFolderPath = value;
          NotifyPropertyChanged("OfflineBooksIntallationsFolderPath");
        }
      }
    }

    private BookShelfView lastUsedBookShelfView = BookShelfView.GridView;
    public BookShelfView LastUsedBookShelfView {
      get => lastUsedBookShelfView;
      set {
        if (lastUsedBookShelfView != value) {
          lastUsedBookShelfView = value;
          NotifyPropertyChanged("LastUsedBookShelfView");
        }
      }
    }

    private bool lastSortingOrderIsAscendingBookshelf = true;
    public bool LastSortingOrderIsAscendingBookshelf {
      get => lastSortingOrderIsAscendingBookshelf;
      set {
        if (lastSortingOrderIsAscendingBookshelf != value) {
          lastSortingOrderIsAscendingBookshelf = value;
          NotifyPropertyChanged("LastSortingOrderIsAscendingBookshelf");
        }
      }
    }

    private bool lastSortingOrderIsAscendingCollection = true;
    public bool LastSortingOrderIsAscendingCollection {
      get => lastSortingOrderIsAscendingCollection;
      set {
        if (lastSortingOrderIsAscendingCollection != value) {
          lastSortingOrderIsAscendingCollection = value;
          NotifyPropertyChanged("LastSortingOrderIsAscendingCollection");
        }
      }
    }

    private bool lastSortingOrderIsAscendingChapter = true;
    public bool LastSortingOrderIsAscendingChapter {
      get => lastSortingOrderIsAscendingChapter;
      set {
        if (lastSortingOrderIsAscendingChapter != value) {
          lastSortingOrderIsAscendingChapter = value;
          NotifyPropertyChanged("LastSortingOrderIsAscendingChapter");
        }
      }
    }

    /// <summary>
    /// ViewType is free text; nothing in this class limits it to particular values.
    /// </summary>
    private string viewType = "big";
    public string ViewType {
      get => viewType;
      set {
        if (viewType != value) {
          viewType = value;
          NotifyPropertyChanged("ViewType");
        }
      }
    }

    private bool automaticUpdateIsEnabled = true;
    public bool AutomaticUpdateIsEnabled {
      get => automaticUpdateIsEnabled;
      set {
        if (automaticUpdateIsEnabled != value) {
          automaticUpdateIsEnabled = value;
          NotifyPropertyChanged("AutomaticUpdateIsEnabled");
        }
      }
    }

    private bool showDemoBooks = true;
    public bool ShowDemoBooks {
      get => showDemoBooks;
      set {
        if (showDemoBooks != value) {
          showDemoBooks = value;
          NotifyPropertyChanged("ShowDemoBooks");
        }
      }
    }

    private bool showExpiredBooks = true;
    public bool ShowExpiredBooks {
      get => showExpiredBooks;
      set {
        if (showExpiredBooks != value) {
          showExpiredBooks = value;
          NotifyPropertyChanged("ShowExpiredBooks");
        }
      }
    }

    public event PropertyChangedEventHandler PropertyChanged;
    /// <summary>
    /// Public, so other code can raise a notification for any name; with no subscribers the
    /// null-conditional call does nothing.
    /// </summary>
    public void NotifyPropertyChanged(string propName) {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
    }

  }
}
