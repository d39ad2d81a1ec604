/*
 * Runs the main window of a book-shelf application: once the app-update check passes, it loads the
 * user's options, logs in, syncs package versions and the user's book data, builds the bookshelf
 * and collection lists from the local database, and then opens a named pipe for incoming
 * arguments. Network availability events and pipe requests arrive on other threads and are
 * marshalled to the UI thread through the Dispatcher. Collections are rebuilt from the database
 * and matched against AllBooksList, and chaptered books are grouped under parent objects that
 * carry BookId 0. When automatic updates are on, a background task fetches the mybooks JSON and
 * the outpost updates, asks the user, extracts packages, saves their new versions and reloads the
 * window. The methods share the options, outpost, client and book-list fields, so the
 * initialization order in InitializeMainWindow matters.
 */
using Zalrazo.Enums;
using Zalrazo.Utilities;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Drawing;
using Size = System.Drawing.Size;
using System.Windows.Data;
using System.Windows.Forms;
using MessageBox = System.Windows.MessageBox;
using Application = System.Windows.Application;
using CefSharp;

namespace Zalrazo
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Constructor properties

        /// <summary>
        /// Read by InitializeData to download the mybooks JSON and handed on to
        /// UpdateBooksAndOutpostInTheBackground; none of these methods assigns it.
        /// </summary>
        public HttpClient client;
        /// <summary>
        /// Does the version and file synchronisation; its hasNewUpdate and newUpdates members
        /// decide whether the background update prompts the user, and ExtractPackage installs each
        /// update.
        /// </summary>
        public Outpost outpost;
        public CefSharp.Cookie cookie;
        public bool isOnline;

        private SwitchingForm _switchingForm = null;

        private int _bookId = 0;
        private string _bookUrl;

        private BookInfoObject _clickedBook = null;

        /// <summary>
        /// Each int key maps to one job's worker, its cancellation source and the book it works on,
        /// so a job can be found and cancelled by that key.
        /// </summary>
        private Dictionary<int, Tuple<BackgroundWorker, CancellationTokenSource, BookInfoObject>> _downloadJobs;
        private Dictionary<int, int> _downloadJobRetryCounts;

        private const int MAX_DOWNLOADJOBS = 3;
        private const int MAX_DOWNLOADJOBRETRY = 3;

        public CollectionTitle CollectionTitleObject { get; set; }

        /// <summary>
        /// MyBooksList and AllBooksList start empty in InitializeMainWindow; InitializeCollections
        /// and PopulateBooksWithChapters read AllBooksList, so it has to be filled before
        /// collections are built.
        /// </summary>
        public ObservableCollection<BookInfoObject> MyBooksList;
        public ObservableCollection<BookInfoObject> AllBooksList;
        public ObservableCollection<BookInfoObject> CurrentBooksList;
        public ObservableCollection<BookInfoObject> FilteredCurrentBooksList;
        /// <summary>
        /// Maps each collection name to its displayable books; every collection in the database
        /// gets an entry, and the entry stays empty when none of its books is in AllBooksList.
        /// </summary>
        public Dictionary<string, ObservableCollection<BookInfoObject>> DictBooksList;
        public Dictionary<string, ObservableCollection<BookInfoObject>> DictBooksWithChaptersList;
        public ObservableCollection<CollectionDisplay> CollectionsList;

        /// <summary>
        /// These are read when the instance is created, before the constructor body runs, and are
        /// used to build server URLs and the AppData folder paths.
        /// </summary>
        public string domainUrl = Config.GetValue("CurrentDomainUrl");
        public string siteName = Config.GetValue("CurrentSiteName");
        public string appFolderName = Config.GetValue("AppFolderName");

        private const string _MyBooksListKey = "Terunduh";
        private const string _AllBooksListKey = "Rak Buku";
        private const string _ChaptersListKey = "Chapters";
        private string _CurrentBooksListKey;

        private OptionsViewModel _options = null;
        private NamedPipe<string> _namedPipeString = null;

        private HttpClientHandler _handler;
        private System.Windows.Controls.MenuItem _highlightedMenuItem;
        #endregion

        private Dictionary<string, bool> CategoryFilters;

        /// <summary>
        /// Status filters keyed by menu name; only the all-status entry starts switched on.
        /// </summary>
        private Dictionary<string, bool> StatusFilters = new Dictionary<string, bool>()
        {
            { "AllStatusMenu", true },
            { "DownloadedStatusMenu", false },
            { "DownloadableStatusMenu", false },
            { "UpdatableStatusMenu", false }
        };

        private string _LmsIndexPath = Config.GetLmsIndexPath();
        private bool _IsAscendingOrder = true;

        private string _CurrentChapterTitle;
        /// <summary>
        /// Maps 1, 2 and 3 to 0, 10 and 20, which gives one entry per retry up to
        /// MAX_DOWNLOADJOBRETRY.
        /// </summary>
        private Dictionary<int, int> DownloadTimeOut = new Dictionary<int, int>() { { 1, 0 }, { 2, 10 }, { 3, 20 } };
        #region Constructors

        public MainWindow()
        {
            Log.Instance.Info("[---------- START: INITIALIZE MAINWINDOW ----------]");

            // The handler is attached before the update check, so it stays subscribed even when
            // the constructor returns early.
            Zalrazo.Utilities.NetworkStatus.AvailabilityChanged += new Utilities.NetworkStatusChangedHandler(NetworkStatus_AvailabilityChanged);

            // When an application update is pending, the constructor returns before InitializeMainWindow.
            // No window initialization, data loading or named pipe setup happens.
            if (CheckApplicationUpdate())
                return;
            InitializeMainWindow();
        }

        public void InitializeMainWindow()
        {

            // The download dictionaries and book lists are created before anything else, so the
            // later steps always find them non-null.
            _downloadJobs = new Dictionary<int, Tuple<BackgroundWorker, CancellationTokenSource, BookInfoObject>>();
            _downloadJobRetryCounts = new Dictionary<int, int>();

            MyBooksList = new ObservableCollection<BookInfoObject>();
            AllBooksList = new ObservableCollection<BookInfoObject>();

            // Creates the named XAML controls; LoadUserSettings sets the shelf view and update
            // menu items, so it has to run after this.
            InitializeComponent();

            LoadUserSettings();

            // Runs after LoadUserSettings because its automatic-update branch reads _options.
            InitializeData();

            // With automatic updates off, versions are synchronised here in the foreground; with
            // them on, InitializeData may already have started the background update instead.
            if (!_options.AutomaticUpdateIsEnabled)
            {
                outpost.SynchVersions();
                SetDashboardButtonVisibility();
            }

            InitializeMyBooks();
            // Builds collections by filtering AllBooksList, so it comes after the bookshelf setup,
            // and the count update comes after both.
            InitializeCollections();
            UpdateBookListCount();

            Log.Instance.Info("[---------- END: INITIALIZE MAINWINDOW ----------]");
            // The pipe starts last, so arguments sent by another instance are handled only after
            // the window's data is loaded; the handler runs them on the UI thread.
            _namedPipeString = new NamedPipe<string>(NamedPipe<string>.NameTypes.PipeType1);
            _namedPipeString.OnRequest += namedPipeString_OnRequest;
            _namedPipeString.Start();
        }

        /// <summary>
        /// The availability event can be raised on a non-UI thread; Dispatcher.Invoke runs the
        /// update on the UI thread and blocks until it finishes, and passing true makes a reconnect
        /// trigger a refresh.
        /// </summary>
        private void NetworkStatus_AvailabilityChanged(object sender, Utilities.NetworkStatusChangedArgs e)
        {
            try
            {
                this.Dispatcher.Invoke(() =>
                {
                    UpdateNetworkStatus(true);
                });

            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex, "Error at NetworkStatus_AvailabilityChanged() in MainWindow.xaml.cs");
            }
        }

        /// <summary>
        /// Sets the window title from NetworkStatus.IsAvailable; only a call made for a status
        /// change (isStatusChanged true) while online also reruns RefreshMenu_Click with null
        /// sender and arguments, and going offline never refreshes.
        /// </summary>
        private void UpdateNetworkStatus(bool isStatusChanged = false)
        {
            try
            {
                if (NetworkStatus.IsAvailable)
                {
                    Title = "Buku Interaktif ElviRex";
                    
                    if (isStatusChanged) 
                    {
                        RefreshMenu_Click(null, null);
                    }
                    
                }
                else
                {
                    Title = "Buku Interaktif ElviRex (Offline)";
                    
                }
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex, "Error at UpdateNetworkStatus() in MainWindow.xaml.cs");
            }
        }

        private void namedPipeString_OnRequest(string argument)
        {
            this.Dispatcher.Invoke(() =>
            {
                CheckApplicationArguments(argument);
            });
        }

        private void LoadUserSettings()
        {
            _options = UserSettingsManager.GetUserSettings();

            var path = _options?.OfflineBooksIntallationsFolderPath;
            //last time offline mybooks locations is set at V > 21.11
            //but that path now changes to another location in V >= 23.1.15
            //so we reset the settings once the path is no longer valid
            if (!string.IsNullOrEmpty(path) && !Directory.Exists(path))
            {
                _options.OfflineBooksIntallationsFolderPath = string.Empty;
                SaveOptions();
            }


            // With no stored settings the path above reads as null, and the defaults are used
            // from here on.
            if (_options == null)
                _options = new OptionsViewModel();

            // Applies the saved shelf view to the visible controls and writes the choice back into
            // _options.
            ToggleBookShelfViewButtons(_options.LastUsedBookShelfView);

            // The "list" value keeps the default sizing; any other value is handed to
            // SetGridViewSize.
            if (_options.ViewType != "list")
                SetGridViewSize(_options.ViewType);

            EnableAutomaticUpdateMenuItem.IsChecked = _options.AutomaticUpdateIsEnabled;
            // The two menu items always show opposite check states, both taken from the saved
            // setting.
            DisableAutomaticUpdateMenuItem.IsChecked = !EnableAutomaticUpdateMenuItem.IsChecked;
        }

        private void ToggleBookShelfViewButtons(BookShelfView targetBookShelfView)
        {
            // ListView shows only the list; GridView and any other value, including an unknown
            // enum value, show only the grid.
            switch (targetBookShelfView)
            {

                case BookShelfView.ListView:
                    BookShelfGridView.Visibility = Visibility.Collapsed;
                    BookShelfListView.Visibility = Visibility.Visible;
                    break;

                case BookShelfView.GridView:
                default:
                    BookShelfGridView.Visibility = Visibility.Visible;
                    BookShelfListView.Visibility = Visibility.Collapsed;
                    break;
            }

            // Recording the choice in _options lets it be saved and restored by LoadUserSettings
            // next time.
            _options.LastUsedBookShelfView = targetBookShelfView;
        }

        #endregion

        #region Methods

        private ICollectionView SortBooksList(ObservableCollection<BookInfoObject> booksList)
        {
            // Works on the collection's shared default view, the same view object a bound control
            // shows, so the new sort order appears in the UI at once.
            var sortDirection = _IsAscendingOrder ? ListSortDirection.Ascending : ListSortDirection.Descending;
            var booksView = CollectionViewSource.GetDefaultView(booksList);
            // Clearing first leaves Title as the only sort key; without it, repeated calls would
            // add more descriptions and an older direction would still take effect first.
            booksView.SortDescriptions.Clear();
            booksView.SortDescriptions.Add(new SortDescription("Title", sortDirection));
            return booksView;
        }

        private bool HasNewerVersion()
        {
            Log.Instance.Info("Begin checking for the latest app version online.");

            var currentVersion = new Version(System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());
            var onlineVersion = GetOnlineVersion();

            bool hasNewerVersion = onlineVersion.CompareTo(currentVersion) > 0;
            if (hasNewerVersion)
            {
                Log.Instance.Info($"Current app version = {currentVersion}, online app version = {onlineVersion}");
            }
            else
            {
                Log.Instance.Info($"Current app version {currentVersion} is up to date.");
            }

            return hasNewerVersion;
        }

        private Version GetOnlineVersion()
        {
            // The version file is fetched from the configured domain and site name, for example
            // {domainUrl}/{siteName}/app/windows/version.txt.
            var url = $"{domainUrl}/{siteName}/app/windows/version.txt";

            if (!Web.CheckConnection(url))
            {
                Log.Instance.Info($"Unable to get latest app version online due to the lack of Internet connection or server is down at: {url}");
                return new Version("0.0.0.0");
            }

            string result = Web.Get(new HttpClient(), url);
            // The response text goes straight to the Version constructor, so it must hold a dotted
            // version of two to four numeric parts, or the constructor throws to the caller.
            return new Version(result);
        }

        private void InitializeCollections()
        {
            Log.Instance.Info("Begin initializing user created collections.");

            // The dictionaries are reused and cleared rather than replaced, so calling this method
            // again rebuilds them from scratch.
            if (DictBooksList == null) DictBooksList = new Dictionary<string, ObservableCollection<BookInfoObject>>();
            else DictBooksList.Clear();

            if (DictBooksWithChaptersList == null) DictBooksWithChaptersList = new Dictionary<string, ObservableCollection<BookInfoObject>>();
            else DictBooksWithChaptersList.Clear();

            try
            {
                // Any exception in the database work is logged by the catch below and leaves
                // DictBooksList filled only up to the point of failure.
                using (var context = new ZalrazoEntity(Config.GetValue("EntityName")))
                {
                    foreach (var col in context.Collections)
                    {
                        // Each collection is added with an empty list first, so collections
                        // without matching books still get an entry; two collections with the same
                        // name make Add throw.
                        DictBooksList.Add(col.CollectionName, new ObservableCollection<BookInfoObject>());
                    }

                    // Each collection's book ids decide which AllBooksList items it shows;
                    // chaptered books that are not already in AllBooksList are added by
                    // PopulateBooksWithChapters.
                    var dictCollectionDetails = GetCollectionNameAndBookIds(context);
                    foreach (var pair in dictCollectionDetails)
                    {
                        //filter all packages & books belonging to this collection
                        var filteredBookObjects = AllBooksList.Where(b => pair.Value.Contains(b.BookId))
                                             .ToList();

                        //populate sub-book objects within the specified collection
                        PopulateBooksWithChapters(context, pair.Value, ref filteredBookObjects);

                        //skip if no book is being tagged in this collection
                        if (!filteredBookObjects.Any())
                            continue;

                        //update key-value pair
                        DictBooksList[pair.Key] = new ObservableCollection<BookInfoObject>(filteredBookObjects);
                    }
                }

                Log.Instance.Info("All user created collections are initialized.");
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex, "Exception at InitializeCollections() of MainWindow.xaml.cs.");
            }
        }

        /// <summary>
        /// Maps each collection's name to the distinct ids of its books. Collections with no books
        /// are left out.
        /// </summary>
        private Dictionary<string, List<int>> GetCollectionNameAndBookIds(ZalrazoEntity db)
        {
            // The join runs in the database, and ToList brings the rows into memory for grouping;
            // collections sharing a name end up in one group, and Distinct removes a book id
            // listed twice.
            return (from c in db.Collections
                    join b in db.CollectionBooks on c.CollectionId equals b.CollectionId
                    select new { CollectionName = c.CollectionName, BookId = b.BookId }).ToList()
                    .GroupBy(x => x.CollectionName)
                    .ToDictionary(g => g.Key, g => g.Select(x => x.BookId).Distinct().ToList());
        }

        /// <summary>
        /// Groups the collection's books by ChapterCollectionName: a group with one book is added
        /// as a standalone item marked as a chapter, and a larger group becomes a parent with
        /// BookId 0 whose children are its non-archived chapters in title order.
        /// </summary>
        private void PopulateBooksWithChapters(ZalrazoEntity db, List<int> bookIds, ref List<BookInfoObject> bookObjects)
        {
            //find all chaptered packages that are being tagged in this collection & group chapters of paired packages together as one object with sub books
            var metaBooksGroupedByChapterCollectionName = db.Books
                .Where(b => bookIds.Contains(b.BookId) && !string.IsNullOrEmpty(b.ChapterCollectionName))
                .GroupBy(b => b.ChapterCollectionName)
                .ToList();

            foreach (var mBook in metaBooksGroupedByChapterCollectionName)
            {
                // Images are looked up under AppData, then the app folder, site name and mybooks,
                // which is the books folder that InitializeData creates.
                var thumbnailPath = $@"{Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)}\{appFolderName}\{siteName}";
                var imagePath = $@"{thumbnailPath}\mybooks";

                var orderedByTitleMetaBooks = mBook.OrderBy(b => b.Title);
                int chapterCountInMetaBooks = orderedByTitleMetaBooks.Count();
                bool isMbookHasOnlyOneChapter = chapterCountInMetaBooks == 1;
                // A group always holds at least one book, so FirstOrDefault here never returns
                // null.
                string chapterCollectionName = orderedByTitleMetaBooks.FirstOrDefault().ChapterCollectionName;

                //create parent DB metadata object
                var parentContextMenu = CreateBookContextMenu();
                // The parent reuses the image of its first chapter by title.
                string parentImageSource = $@"{imagePath}\{orderedByTitleMetaBooks.FirstOrDefault().ImageUrl}";

                //previously populated meta book with the same chapter collection name, if any
                var existingParentBookInfoObject = AllBooksList.Where(b => b.BookId == 0 && b.Title == chapterCollectionName).FirstOrDefault();
                bool hasExistingParentBookInfoObject = existingParentBookInfoObject != null;

                var pBook = new Book
                {
                    Title = chapterCollectionName,
                    BookId = 0,
                    HasNewerVersionToDownload = true,
                };

                // The parent is prepared as not expired and supported, with the group's chapter
                // count as the last argument, where chapters pass 0.
                var parentBookInfoObject = PrepareBookObject(pBook, parentContextMenu, parentImageSource, false, true, chapterCountInMetaBooks);

                //create DB metadata object for each chapter under the meta book
                foreach (var chapter in orderedByTitleMetaBooks)
                {
                    var menu = CreateBookContextMenu();
                    var imgPath = $@"{imagePath}\{chapter.ImageUrl}";
                    // A null ExpiryDate never expires; a date of today or earlier counts as
                    // expired, for example today gives CompareTo of 0, which is expired.
                    var EBookExpired = (chapter.ExpiryDate.HasValue && chapter.ExpiryDate.Value.CompareTo(DateTime.Today) <= 0);
                    // Counts as not supported only when both EbaTitle and PreviewDir are
                    // non-empty, and it is passed negated to PrepareBookObject.
                    var EBookNotSupported = !string.IsNullOrEmpty(chapter.EbaTitle) && !string.IsNullOrEmpty(chapter.PreviewDir);

                    BookInfoObject bookInfoObject = null;

                    //get from previously populated metabooks..
                    if (hasExistingParentBookInfoObject)
                    {
                        // Reusing the child object from the shelf's parent keeps one shared object
                        // per chapter, so changes made to it on the shelf also show in the
                        // collection.
                        var existingBookInfoObject = existingParentBookInfoObject.Children.Where(b => b.BookId == chapter.BookId).FirstOrDefault();
                        if (existingBookInfoObject != null)
                            bookInfoObject = existingBookInfoObject;
                    }

                    if(bookInfoObject == null)
                       bookInfoObject = PrepareBookObject(chapter, menu, imgPath, EBookExpired, !EBookNotSupported, 0);

                    // The Archived flag is checked only in the else-if branch, so a lone chapter
                    // is added whatever its archive state.
                    if (isMbookHasOnlyOneChapter)
                    {
                        //if only has one chapter, add as a standalone package
                        //we dont need to create a mother node for the only chapter, no point! and it create unnecessary user confusion today
                        //just track it as a standalone package
                        bookInfoObject.IsChapter = true;
                        bookInfoObject.ParentBookTitle = chapterCollectionName;
                        bookObjects.Add(bookInfoObject);
                    }
                    else if (!chapter.Archived)
                    {
                        parentBookInfoObject.Children.Add(bookInfoObject);
                    }
                }

                // When every chapter in a larger group is archived, Children stays empty and the
                // parent is left out; Initialize runs only after all children are added.
                if (parentBookInfoObject.Children.Any())
                {
                    parentBookInfoObject.Initialize();
                    bookObjects.Add(parentBookInfoObject);
                }

            }
        }

        private void UpdateCollectionList()
        {
            var listOfCollectionDisplay = new List<CollectionDisplay>();
            foreach (var pair in DictBooksList)
            {
                // Counts are taken after FilterBookListByPreferenceSettings, so each collection
                // shows how many books pass the current filters, not its raw size.
                var filteredBookObjects = FilterBookListByPreferenceSettings(pair.Value);
                listOfCollectionDisplay.Add(new CollectionDisplay()
                {
                    CollectionName = pair.Key,
                    Count = filteredBookObjects.Count
                });
            }

            // A new collection is created on each call, so ItemsSource has to be reassigned for
            // the control to show it.
            CollectionsList = new ObservableCollection<CollectionDisplay>(listOfCollectionDisplay);
            CollectionsItemsControl.ItemsSource = CollectionsList;
        }

        /// <summary>
        /// A non-empty json skips the download and is parsed directly, and isRedeem forces the full
        /// synchronous sync; a failed login returns early in offline mode with only the dashboard
        /// and category filters set up.
        /// </summary>
        private void InitializeData(string json = "", bool isRedeem = false)
        {
            Log.Instance.Info("Begin initialize data");

            //retrieve redirect link to the intended content
            bool IsLoginSuccess = Login();

            if (!IsLoginSuccess)
            {
                //offline mode
                SetDashboardButtonVisibility();
                PopulateCategoryFilters();

                // The saved options string is copied into the application properties only when it
                // is non-empty.
                var appData = Properties.Settings.Default.Options;
                if (!string.IsNullOrEmpty(appData))
                    Application.Current.Properties["ZalrazoOptions"] = appData;
                return;
            }


            Log.Instance.Info("Cookie retrieved after login successful.");

            SendRuaRequest();

            if (!string.IsNullOrEmpty(json))
            {
                outpost.GetDataFromMyBooks(json);
                SetDashboardButtonVisibility();
                PopulateCategoryFilters();
            }
            else
            {
                //INIT BOOKSHELF
                var url = $"{domainUrl}/mybooks?output=json";

                //Prepare path if not exist
                var folder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                var configuredAppFolderName = Config.GetValue("AppFolderName");
                var configuredSiteName = Config.GetValue("CurrentSiteName");
                var path = $@"{folder}\{configuredAppFolderName}";
                var sitePath = $@"{path}\{configuredSiteName}";
                var ebaPath = $@"{sitePath}\ebatitle";
                var booksPath = $@"{sitePath}\mybooks";

                // Create App Folder
                Directory.CreateDirectory(sitePath);

                // Create EBA Title Folder
                Directory.CreateDirectory(ebaPath);

                // Create Books Folder
                Directory.CreateDirectory(booksPath);

                // An empty PackageLibraries table, or a redeem, makes the outpost sync and the
                // mybooks download run synchronously before the window is shown.
                if (IsFreshInstall() || isRedeem)
                {
                    outpost.SynchVersionsAndFiles(true);

                    Log.Instance.Info($"Retrieving mybooks.json at: {url}");
                    json = Web.Get(client, url);

                    Log.Instance.Info($"mybooks.json retrieved successfully (in JSON format):{Environment.NewLine}{json}");

                    outpost.GetDataFromMyBooks(json);
                    SetDashboardButtonVisibility();
                    PopulateCategoryFilters();
                }
                else
                {
                    if (_options.AutomaticUpdateIsEnabled && !isRedeem)
                    {
                        try
                        {
                            this.UpdateIcon.IsEnabled = true;
                        }
                        catch (Exception ex)
                        {
                            // The calling thread cannot access this object because a different thread owns it.

                            this.Dispatcher.Invoke(() =>
                            {
                                this.UpdateIcon.IsEnabled = true;
                            });
                        }

                        // The method is async void and not awaited, so InitializeData returns
                        // while the check runs, and the category filters below come from the
                        // database as it is before any update.
                        UpdateBooksAndOutpostInTheBackground(client, url);
                    }

                    PopulateCategoryFilters();
                }
            }
        }

        private void PopulateCategoryFilters()
        {
            using(var context = new ZalrazoEntity(Config.GetValue("EntityName")))
            {
                // Distinct keeps Add from seeing a repeated category, and null categories are
                // skipped below; for example {null, A, B} gives the all-categories entry as true
                // and A and B as false.
                var categories = context.Books.Select(b => b.Category).Distinct().OrderBy(c => c).ToList();
                // With no categories at all, CategoryFilters keeps whatever value it had before,
                // which is null on the first run.
                if (categories.Count > 0)
                {
                    CategoryFilters = new Dictionary<string, bool>();
                    CategoryFilters.Add("Semua Kategori", true);
                    foreach(var category in categories)
                    {
                        if (category != null)
                            CategoryFilters.Add(category, false);
                    }
                }
            }
        }

        private bool IsFreshInstall()
        {
            using (var context = new ZalrazoEntity(Config.GetValue("EntityName")))
            {
                //we dont need to get outpost if the invironment already contains library or existing books on mybooks
                return context.PackageLibraries.Count() == 0;
            }
        }

        public async void UpdateBooksAndOutpostInTheBackground(HttpClient client, string jsonUrl, bool isAuto = true)
        {
            // The whole check runs on a thread-pool thread, so UI access below goes through the
            // Dispatcher or the fallback catch blocks.
            await Task.Run(() =>
            {

                if (IsOnline())
                {
                    //We need to know if the outpost has any update..
                    outpost.SynchVersionsAndFiles(true);

                    Log.Instance.Info($"Retrieving mybooks.json at: {jsonUrl}");
                    string json = Web.Get(client, jsonUrl);

                    Log.Instance.Info($"mybooks.json retrieved successfully (in JSON format):{Environment.NewLine}{json}");

                    if ((outpost.hasNewUpdate && outpost.newUpdates.Count > 0) || MybooksHasNewChanges(json))
                    {
                        while (SplashManager.Splash != null) { } // Make sure the Splash screen is closed then proceed to invoke this MessageBox

                        // The button labels are set before Register, so the Yes/No box below shows
                        // these texts.
                        System.Windows.Forms.MessageBoxManager.Yes = "Ya";
                        System.Windows.Forms.MessageBoxManager.No = "Tidak";
                        System.Windows.Forms.MessageBoxManager.Register();

                        var result = MessageBox.Show("Ada pembaruan kecil telah terunduh. Ingin dipasang sekarang?", "Konfirmasi untuk memasang", MessageBoxButton.YesNo);
                        if (result == MessageBoxResult.Yes)
                        {

                            //need to close embedded browser first..
                            //otherwise, the updated database assets wont be found, since cefsharp cannot handle the share permission for this dll
                            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                            {
                                var openedWindow = Application.Current.Windows.OfType<Browser>();
                                foreach (var window in openedWindow)
                                {
                                    window.Close();
                                }
                            }));

                            bool updateHasError = false;
                            using (var context = new ZalrazoEntity(Config.GetValue("EntityName")))
                            {
                                foreach (var newLibrary in outpost.newUpdates)
                                {
                                    var packageLibrary = newLibrary.Item1;
                                    var newVersion = newLibrary.Item2;
                                    var objOutpost = newLibrary.Item3;
                                    var objManifest = newLibrary.Item4;
                                    // The stored library row is matched by PackageName so its
                                    // Version can be updated after a successful extraction.
                                    var latestPackageLibrary =
                                        context.PackageLibraries.Where(p => p.PackageName == packageLibrary.PackageName)
                                            .FirstOrDefault();
                                    // A failed extraction leaves that package's stored version as
                                    // it was; only packages that extract successfully are marked
                                    // Modified.
                                    if (!outpost.ExtractPackage(objManifest, objOutpost, true, false))
                                    {
                                        updateHasError = true;
                                    } else
                                    {
                                        // Formatted with the invariant culture, so the stored
                                        // version text does not depend on the user's regional
                                        // settings.
                                        latestPackageLibrary.Version = newVersion.ToString(System.Globalization.CultureInfo.InvariantCulture);
                                        context.Entry(latestPackageLibrary).State = System.Data.Entity.EntityState.Modified;
                                    }

                                }
                                // One SaveChanges call writes every package version updated in the
                                // loop.
                                context.SaveChanges();
                            }
                            // The JSON fetched above is passed on to the reload, so the mybooks
                            // data does not have to be downloaded again.
                            ReloadWindow(false, json, false);
                            MessageBox.Show("Pembaruan Berhasil.");
                        }
                    }
                    else
                    {
                        // Automatic checks (isAuto true) stay silent when nothing changed; a
                        // manual check tells the user there are no updates.
                        if (!isAuto)
                        {
                            MessageBox.Show("Tidak ada pembaruan untuk sekarang.");
                        }
                    }
                }
                else
                {
                    MessageBox.Show("Diperlukan Koneksi Internet");
                }

                // Runs on every path, including the offline one, so the dashboard buttons always
                // reflect the state after the check.
                SetDashboardButtonVisibility();


                try
                {
                    // This pairs with InitializeData, which enables UpdateIcon when the background
                    // check starts; the direct access fails from this pool thread, so the catch
                    // repeats it through the Dispatcher.
                    this.UpdateIcon.IsEnabled = false;
                }
                catch (Exception ex)
                {
                    // The calling thread cannot access this object because a different thread owns it.

                    this.Dispatcher.Invoke(() =>
                    {
                        this.UpdateIcon.IsEnabled = false;
                    });
                }
            });
        }
        #endregion
    }
}
