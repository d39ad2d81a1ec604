/*
 * Handles the main window's toolbar and menu actions: it downloads and launches an app update on a
 * background worker, switches the shelf between list and grid cover styles, filters books by
 * status and category, and opens the options, license, book-management, dashboard and feedback
 * windows. The update runs in two halves: bgUpdateApp_DoWork downloads the setup file and passes
 * the loading window, token source and folder paths to bgUpdateApp_RunWorkerCompleted through
 * e.Result. That second half either restores the splash and window, or starts the installer and
 * shuts down. The status and category handlers share the StatusFilters and CategoryFilters
 * dictionaries, and each handler ends by rebuilding the visible list through
 * UpdateCurrentBooksList. The options object is saved as JSON when the window closes.
 */
using Zalrazo.Enums;
using Zalrazo.Utilities;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data.Entity;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Zalrazo
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Runs on the worker thread and unpacks the seven-item tuple passed as the worker
        /// argument. Any other argument type makes input null, so the first Item read throws, and
        /// RunWorkerCompleted then sees that exception as e.Error.
        /// </summary>
        private void bgUpdateApp_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = sender as BackgroundWorker;
            Tuple<LoadingWindow, CancellationTokenSource, string, string, string, string, string> input = e.Argument as Tuple<LoadingWindow, CancellationTokenSource, string, string, string, string, string>;
            LoadingWindow loadingWindow = input.Item1;
            CancellationTokenSource cancellationTokenSource = input.Item2;
            string link = input.Item3;
            string downloadPath = input.Item4;
            string updaterUrl = input.Item5;
            string updaterPath = input.Item6;
            string setupFolderPath = input.Item7;
            // The result is set before the download starts. A cancelled run therefore still hands
            // RunWorkerCompleted the loading window, token source and folder paths it needs for
            // cleanup.
            e.Result = new Tuple<LoadingWindow, CancellationTokenSource, string, string>(loadingWindow, cancellationTokenSource, updaterPath, setupFolderPath);
            byte[] setupFileBytes;
            // The download blocks this background thread through .Result until the bytes arrive,
            // and the worker and token source are passed along with the link.
            using (var httpClient = new HttpClient())
                setupFileBytes = Web.GetBytes(httpClient, link, cancellationTokenSource, worker, 0, 100, 100).Result;
            // When cancellation was requested, nothing is written to downloadPath, and
            // RunWorkerCompleted reads the same flag and takes its cancel branch.
            if (cancellationTokenSource.IsCancellationRequested)
                return;
            // File.WriteAllBytes creates the file or overwrites an existing file of the same name
            // with the whole download.
            File.WriteAllBytes(downloadPath, setupFileBytes);
        }

        /// <summary>
        /// Runs after the worker ends and chooses between two outcomes: restoring the app after a
        /// cancel or error, or starting the downloaded update.exe and exiting.
        /// </summary>
        private void bgUpdateApp_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // A worker that threw has no result to read. The update then ends as a cancelled one
            // does, with the loading window found among the open windows.
            if (e.Error != null)
                Log.Instance.Error(e.Error, "Exception at bgUpdateApp_DoWork() of MainWindows.xaml.cs.");
            // e.Result is read only when e.Error is null, because reading Result on a run that
            // threw rethrows that exception.
            Tuple<LoadingWindow, CancellationTokenSource, string, string> result = e.Error == null ? e.Result as Tuple<LoadingWindow, CancellationTokenSource, string, string> : null;
            // Without a result tuple, the first open LoadingWindow is closed instead; if none is
            // open, loadingWindow stays null and the ?. below skips the close.
            LoadingWindow loadingWindow = result != null ? result.Item1 : Application.Current.Windows.OfType<LoadingWindow>().FirstOrDefault();
            CancellationTokenSource cancellationTokenSource = result?.Item2;
            string updaterPath = result?.Item3;
            string setupFolderPath = result?.Item4;
            loadingWindow?.Close();

            // When result is null, cancellationTokenSource is also null, but the short-circuit ||
            // keeps it from being dereferenced. setupFolderPath is null then too, and
            // Directory.Exists(null) returns false, so nothing is deleted in the error case.
            if (result == null || cancellationTokenSource.IsCancellationRequested)
            {
                // The recursive delete removes the setup folder and everything the cancelled
                // download left in it.
                if (Directory.Exists(setupFolderPath))
                    Directory.Delete(setupFolderPath, true);

                // The splash gets a fresh thread, which must be set to STA before Start because
                // WPF windows need a single-threaded apartment. After that the main window is
                // shown again.
                SplashManager.SplashThread = new Thread(SplashManager.ShowSplash);
               
                SplashManager.SplashThread.SetApartmentState(ApartmentState.STA);
                SplashManager.SplashThread.Start();
                this.Visibility = Visibility.Visible;
            }
            else
            {
                try
                {
                    string setupPath = Path.Combine(setupFolderPath, "update.exe");
                    // If update.exe is missing from the setup folder, no installer starts, but the
                    // app still shuts down with code 1.
                    if (File.Exists(setupPath))
                    {
                        string commonPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                        string biblioteca = Path.Combine(commonPath, "DrabeRo", "Welrorio Digital Book");

                        // When the folder under the common application data does not exist yet, an
                        // older per-user data folder under roaming application data is renamed to
                        // its Backup name before the installer starts. Directory.Move throws if
                        // backupPath already exists; the catch below then logs, shuts down, and
                        // update.exe is not started.
                        if (!Directory.Exists(biblioteca))
                        {
                            string appdataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

                            string oldPath = Path.Combine(appdataPath, "WelrorioEduReader");
                            string backupPath = Path.Combine(appdataPath, "WelrorioEduReaderBackup");

                            if (Directory.Exists(oldPath))
                            {
                                Directory.Move(oldPath, backupPath);
                            }
                        }
                        // Process.Start runs update.exe as a separate process, so it keeps running
                        // after Shutdown ends this app.
                        Process.Start(setupPath);
                    }

                    // Shutdown receives exit code 1 both here and in the catch, so the exit code
                    // does not tell the two outcomes apart.
                    Application.Current.Shutdown(1);
                }
                catch (Exception ex)
                {
                    Log.Instance.Error(ex, "Exception at bgUpdateApp_RunWorkerCompleted() of MainWindows.xaml.cs.");
                    Application.Current.Shutdown(1);
                }
            }
        }

        /// <summary>
        /// Closes the splash only after it has reported, in this order, that its GIF is loaded and
        /// that it may close. Both checks spin on the thread raising SourceInitialized until the
        /// flags turn true.
        /// </summary>
        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            while (!SplashManager.Splash.IsGifLoaded) { }
            while (!SplashManager.Splash.CanClose) { }
            SplashManager.CloseSplash();
        }

        /// <summary>
        /// The key is the text of the hyperlink's first inline, which must be a Run. It becomes
        /// _CurrentBooksListKey, and the visible list is then rebuilt from that key.
        /// </summary>
        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            Hyperlink hyperlink = sender as Hyperlink;
            Run inline = hyperlink.Inlines.FirstInline as Run;
            string key = inline.Text;
            _CurrentBooksListKey = key;
            UpdateCurrentBooksList();
        }

        private void OpenFolderBrowseDialog()
        {
            System.Windows.Forms.FolderBrowserDialog fbd = new System.Windows.Forms.FolderBrowserDialog();
            fbd.Description = "Select a folder.";
            if (fbd.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                return;

            string pusakaPathBackup = fbd.SelectedPath;
        }

        /// <summary>
        /// Minimizes the dashboard, then opens the options dialog modally on the current _options
        /// instance, owned by this window. Its OptionsChanged event is wired before ShowDialog, so
        /// changes raised while the dialog is open reach OptionsChanged.
        /// </summary>
        private void OptionsButton_Click(object sender, RoutedEventArgs e)
        {
            HideLmsDashboard();
            Options _options_window = new Options(_options);
            _options_window.OptionsChanged += new Options.OptionsChangedEventHandler(OptionsChanged);
            _options_window.Owner = this;
            _options_window.ShowDialog();
        }

        /// <summary>
        /// Refreshes the count and the collection list first, then rebuilds the visible list, so
        /// both reflect the new preference settings.
        /// </summary>
        private void OptionsChanged(object sender, EventArgs e)
        {
            UpdateBookListCount();
            UpdateCurrentBooksList();
        }

        /// <summary>
        /// The count text's DataContext is the whole book list after the expired and demo
        /// preference filters and the sort, not the currently visible list.
        /// </summary>
        private void UpdateBookListCount()
        {
            ObservableCollection<BookInfoObject> allBookList = FilterBookListByPreferenceSettings(AllBooksList);
            AllBooksCountText.DataContext = SortBooksList(allBookList);

            UpdateCollectionList();
        }

        /// <summary>
        /// Applies two independent filters, and each one builds a new collection only when its
        /// option is off. With both options on, the input collection itself is returned, not a
        /// copy. Expired books are recognized only by an ImageStyle equal to one of the two expired
        /// cover styles that ChangeViewMenu_Click assigns. Demo books are those whose Samples
        /// contains "default"; null Samples counts as not demo. Example: A is expired, B has
        /// Samples "default", C has neither; with both options off, only C remains.
        /// </summary>
        private ObservableCollection<BookInfoObject> FilterBookListByPreferenceSettings(ObservableCollection<BookInfoObject> bookList)
        {
            ObservableCollection<BookInfoObject> resultsInOC = bookList;
            if (!_options.ShowExpiredBooks)
            {
                List<BookInfoObject> filteredBooks = resultsInOC.Where(b => b.ImageStyle != Application.Current.Resources["BookCoverExpired"] as Style && b.ImageStyle != Application.Current.Resources["BookCoverExpiredListView"] as Style).ToList();
                resultsInOC = new ObservableCollection<BookInfoObject>(filteredBooks);
            }

            ObservableCollection<BookInfoObject> filteredResult = resultsInOC;
            if (!_options.ShowDemoBooks)
            {
                List<BookInfoObject> filteredBooks = filteredResult.Where(b => b.Samples == null
                                    || !b.Samples.Contains("default")).ToList();
                filteredResult = new ObservableCollection<BookInfoObject>(filteredBooks);
            }

            return filteredResult;
        }

        private void ListViewButton_Click(object sender, RoutedEventArgs e)
        {
            ToggleBookShelfViewButtons(BookShelfView.ListView);
        }

        private void GridViewButton_Click(object sender, RoutedEventArgs e)
        {
            ToggleBookShelfViewButtons(BookShelfView.GridView);
        }

        /// <summary>
        /// Options are saved on every close attempt, before the named-pipe object is disposed; a
        /// null pipe is skipped.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            SaveOptions();
            if (_namedPipeString != null)
                _namedPipeString.Dispose();
        }

        /// <summary>
        /// Serializes the whole _options object to JSON with Newtonsoft and hands the string to
        /// UserSettingsManager. Any exception is logged and swallowed, so a failed save does not
        /// stop the window from closing.
        /// </summary>
        private void SaveOptions()
        {
            try
            {
                UserSettingsManager.SetUserSettings(JsonConvert.SerializeObject(_options));
            }
            catch (Exception ex)
            {
                string log = "Exception at " + "SaveOptions() of " + "MainWindow.xaml.cs.";
                Zalrazo.Utilities.Log.Instance.Error(ex, log);
            }
        }

        /// <summary>
        /// Acts on the list view's current selection, which is null when nothing is selected.
        /// </summary>
        private void DownloadIcon_PreviewMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            BookInfoObject book = ListViewItemsControl.SelectedItem as BookInfoObject;
            ReadOrDownloadBook(book, false);
        }

        /// <summary>
        /// A No answer returns at once. After a Yes, the download of the selected book is cancelled
        /// only while its DownloadProgress is below 48; at 48 or above, the confirmed click does
        /// nothing.
        /// </summary>
        private void CancelDownloadIcon_PreviewMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {

            if (System.Windows.MessageBox.Show("Ingin batalkan unduh?", "Konfirmasi Aksi", System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Exclamation) == MessageBoxResult.No)
                return;

            BookInfoObject book = ListViewItemsControl.SelectedItem as BookInfoObject;
            if (book.DownloadProgress < 48)
                CancelDownload(book.BookId, true, false);
        }

        /// <summary>
        /// Hit-tests the window at the click point. Unless the exact type of the visual hit is
        /// ListBoxItem, the list view's selection is cleared.
        /// </summary>
        private void Window_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            HitTestResult hitTestResult = VisualTreeHelper.HitTest(this, e.GetPosition(this));
            if (hitTestResult.VisualHit.GetType() != typeof(ListBoxItem))
                ListViewItemsControl.UnselectAll();
        }

        /// <summary>
        /// Each click flips the sort direction, and the list is rebuilt with true passed to
        /// UpdateCurrentBooksList.
        /// </summary>
        private void SortByAlphabetButton_Click(object sender, RoutedEventArgs e)
        {
            _IsAscendingOrder = !_IsAscendingOrder;
            UpdateCurrentBooksList(true);
        }

        private void DashboardButton_Click(object sender, RoutedEventArgs e)
        {
            LaunchDashboard();
        }

        /// <summary>
        /// Opens the dashboard only when the database holds a PackageLibrary row named "olflib" and
        /// the index file exists on disk; otherwise a message box is shown. The context, built from
        /// the "EntityName" config value, is disposed before InitializeDashboard runs, including on
        /// the early return.
        /// </summary>
        private void LaunchDashboard()
        {
            string lmsFile = _LmsIndexPath;
            using (ZalrazoEntity current = new ZalrazoEntity(Config.GetValue("EntityName")))
            {
                PackageLibrary packageLibrary = (from p in current.PackageLibraries
                                                 where p.PackageName == "olflib"
                                                 select p).FirstOrDefault();
                if (packageLibrary == null || !File.Exists(lmsFile))
                {
                    System.Windows.MessageBox.Show("You have not redeemed this feature yet. Access denied.");
                    return;
                }
            }
            InitializeDashboard(lmsFile);
        }

        /// <summary>
        /// Only spaces in the OS version string are encoded, each as %20; a value such as "A B C"
        /// becomes "A%20B%20C". The URL carries domainUrl, siteName, that OS string and
        /// outpost.GetName() as uuid, and is passed to InitializeChromium.
        /// </summary>
        private void FeedbackButton_Click(object sender, RoutedEventArgs e)
        {
            HideLmsDashboard();
            string osVersion = Environment.OSVersion.ToString().Replace(" ", "%20");
            string feedbackUrl = this.domainUrl + "/cos/o.x?c=/" + this.siteName + "/ebook&func=feedback&formloc=bookshelf&os=" + osVersion + "&uuid=" + outpost.GetName();
            InitializeChromium(feedbackUrl);
        }

        /// <summary>
        /// Minimizes the dashboard only when it exists and is in the Normal state; a maximized or
        /// already minimized dashboard is left as it is.
        /// </summary>
        private static void HideLmsDashboard()
        {
            if (DashboardManager.dashboard != null && DashboardManager.dashboard.WindowState == WindowState.Normal)
                DashboardManager.dashboard.WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Opens the button's context menu below the button by hand, then checks the item whose
        /// Name equals _options.ViewType. The menu item names must therefore match the stored view
        /// type values.
        /// </summary>
        private void ChangeViewButton_Click(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            button.ContextMenu.IsEnabled = true;
            button.ContextMenu.PlacementTarget = button;
            button.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            button.ContextMenu.IsOpen = true;

            ItemCollection items = button.ContextMenu.Items;
            foreach (MenuItem child in items)
                child.IsChecked = child.Name == _options.ViewType;
        }

        /// <summary>
        /// The clicked item's Name becomes _options.ViewType; "list" selects the list view and any
        /// other name selects the grid view. Every book in the four lists then gets the cover style
        /// for that view, with the expired variant when ExpiredTextVisibility is Visible.
        /// FilterBookListByPreferenceSettings later relies on these styles to detect expired books.
        /// </summary>
        private void ChangeViewMenu_Click(object sender, RoutedEventArgs e)
        {
            MenuItem menuitem = sender as MenuItem;
            _options.ViewType = menuitem.Name;
            if (menuitem.Name == "list")
            {
                ToggleBookShelfViewButtons(BookShelfView.ListView);
                // Null or empty lists are skipped, and so are the other three lists in both
                // branches.
                if (MyBooksList != null && MyBooksList.Count > 0)
                {
                    foreach (BookInfoObject book in MyBooksList)
                              book.ImageStyle = (book.ExpiredTextVisibility == Visibility.Visible)
                                   ? Application.Current.Resources["BookCoverExpiredListView"] as Style
                                   : Application.Current.Resources["BookCoverListView"] as Style;
                }

                if (AllBooksList != null && AllBooksList.Count > 0)
                {
                    foreach (BookInfoObject book in AllBooksList)
                              book.ImageStyle = (book.ExpiredTextVisibility == Visibility.Visible)
                                   ? Application.Current.Resources["BookCoverExpiredListView"] as Style
                                   : Application.Current.Resources["BookCoverListView"] as Style;
                }

                if (CurrentBooksList != null && CurrentBooksList.Count > 0)
                {
                    foreach (BookInfoObject book in CurrentBooksList)
                              book.ImageStyle = (book.ExpiredTextVisibility == Visibility.Visible)
                                   ? Application.Current.Resources["BookCoverExpiredListView"] as Style
                                   : Application.Current.Resources["BookCoverListView"] as Style;
                }

                if (FilteredCurrentBooksList != null && FilteredCurrentBooksList.Count > 0)
                {
                    foreach (BookInfoObject book in FilteredCurrentBooksList)
                              book.ImageStyle = (book.ExpiredTextVisibility == Visibility.Visible)
                                   ? Application.Current.Resources["BookCoverExpiredListView"] as Style
                                   : Application.Current.Resources["BookCoverListView"] as Style;
                }
            }
            else
            {
                // Any name other than "list" lands here, so names such as "big", "medium" and
                // "small" all show the grid view with the grid cover styles.
                ToggleBookShelfViewButtons(BookShelfView.GridView);
                if (MyBooksList != null && MyBooksList.Count > 0)
                {
                    foreach (BookInfoObject book in MyBooksList)
                              book.ImageStyle = (book.ExpiredTextVisibility == Visibility.Visible)
                                   ? Application.Current.Resources["BookCoverExpired"] as Style
                                   : Application.Current.Resources["BookCover"] as Style;
                }
                
                if (AllBooksList != null && AllBooksList.Count > 0)
                {
                    foreach (BookInfoObject book in AllBooksList)
                              book.ImageStyle = (book.ExpiredTextVisibility == Visibility.Visible)
                                   ? Application.Current.Resources["BookCoverExpired"] as Style
                                   : Application.Current.Resources["BookCover"] as Style;
                }

                if (CurrentBooksList != null && CurrentBooksList.Count > 0)
                {
                    foreach (BookInfoObject book in CurrentBooksList)
                              book.ImageStyle = (book.ExpiredTextVisibility == Visibility.Visible)
                                   ? Application.Current.Resources["BookCoverExpired"] as Style
                                   : Application.Current.Resources["BookCover"] as Style;
                }

                if (FilteredCurrentBooksList != null && FilteredCurrentBooksList.Count > 0)
                {
                    foreach (BookInfoObject book in FilteredCurrentBooksList)
                              book.ImageStyle = (book.ExpiredTextVisibility == Visibility.Visible)
                                   ? Application.Current.Resources["BookCoverExpired"] as Style
                                   : Application.Current.Resources["BookCover"] as Style;
                }
            }

            // The panel size is set even for "list", which falls to the default case and loads the
            // big-cover templates. Both shelves then re-run layout so the new styles and templates
            // show at once.
            SetGridViewSize(menuitem.Name);
            BookShelfGridView.UpdateLayout();
            BookShelfListView.UpdateLayout();
        }

        /// <summary>
        /// Selects a matching pair of items panel and container style from GridViewItemsControl's
        /// resources. An unknown name, including "list", takes the default case that it shares with
        /// "big".
        /// </summary>
        private void SetGridViewSize(string size)
        {
            switch (size)
            {
                default:
                case "big":
                    GridViewItemsControl.ItemsPanel = GridViewItemsControl.Resources["BigCoverTemplate"] as ItemsPanelTemplate;
                    GridViewItemsControl.ItemContainerStyle = GridViewItemsControl.Resources["BigCoverContainerStyle"] as Style;
                    break;
                case "medium":
                    GridViewItemsControl.ItemsPanel = GridViewItemsControl.Resources["MediumCoverTemplate"] as ItemsPanelTemplate;
                    GridViewItemsControl.ItemContainerStyle = GridViewItemsControl.Resources["MediumCoverContainerStyle"] as Style;
                    break;
                case "small":
                    GridViewItemsControl.ItemsPanel = GridViewItemsControl.Resources["SmallCoverTemplate"] as ItemsPanelTemplate;
                    GridViewItemsControl.ItemContainerStyle = GridViewItemsControl.Resources["SmallCoverContainerStyle"] as Style;
                    break;
            }
        }

        private void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            // UpdateIcon.IsEnabled serves as a busy flag: a click while it is already enabled
            // returns without starting a second refresh.
            if (UpdateIcon.IsEnabled)
                return;

            UpdateIcon.IsEnabled = true;
            // Starts the background refresh of the user's books, using the JSON form of the
            // mybooks page on domainUrl and the shared client.
            string mybooksLink = domainUrl + "/mybooks?output=json";
            UpdateBooksAndOutpostInTheBackground(client, mybooksLink, false);
        }

        /// <summary>
        /// Keeps the two menu items mutually exclusive and sets the option, which is written to
        /// disk on window close through SaveOptions.
        /// </summary>
        private void EnableAutomaticUpdateMenuItem_Click(object sender, RoutedEventArgs e)
        {
            EnableAutomaticUpdateMenuItem.IsChecked = true;
            DisableAutomaticUpdateMenuItem.IsChecked = false;
            _options.AutomaticUpdateIsEnabled = true;
        }

        /// <summary>
        /// The mirror of the enable handler: it unchecks enable, checks disable and turns the
        /// option off.
        /// </summary>
        private void DisableAutomaticUpdateMenuItem_Click(object sender, RoutedEventArgs e)
        {
            EnableAutomaticUpdateMenuItem.IsChecked = false;
            DisableAutomaticUpdateMenuItem.IsChecked = true;
            _options.AutomaticUpdateIsEnabled = false;
        }

        /// <summary>
        /// DataChanged is wired before the modal ShowDialog, so changes raised while the dialog is
        /// open reach ManageBooks2_DataChanged.
        /// </summary>
        private void ManageBooksMenu_Click(object sender, RoutedEventArgs e)
        {
            Log.Instance.Info("Manage books menu is clicked.");
            HideLmsDashboard();
            ManageBooks2 manageBooks = new ManageBooks2();
            manageBooks.Owner = this;
            manageBooks.DataChanged += new ManageBooks2.DataChangedEventHandler(ManageBooks2_DataChanged);
            manageBooks.ShowDialog();
        }

        /// <summary>
        /// Minimizes the dashboard and opens the license dialog modally, owned by this window;
        /// nothing is wired to its result.
        /// </summary>
        private void RegisterLicenseMenu_Click(object sender, RoutedEventArgs e)
        {
            Log.Instance.Info("Register license or book expiry list menu is clicked.");
            HideLmsDashboard();
            RegisterLicense _options_window = new RegisterLicense();
            _options_window.Owner = this;
            _options_window.ShowDialog();
        }

        /// <summary>
        /// Toggles one status filter and keeps the "all" entry consistent with the others.
        /// Switching "all" on clears every other entry, while switching it off leaves the others
        /// untouched. When three non-"all" entries are on, they collapse into "all". Example: two
        /// statuses are on and the third is clicked, so the count reaches 3, the three are cleared
        /// and AllStatusMenu becomes true.
        /// </summary>
        private void SetStatusMenu_Click(object sender, RoutedEventArgs e)
        {
            MenuItem menuitem = sender as MenuItem;

            if (menuitem.Name == "AllStatusMenu")
            {
                bool newFilters = !StatusFilters["AllStatusMenu"];
                if (newFilters)
                { // set false the rest
                    // The keys are copied first, because setting a dictionary value while
                    // enumerating its Keys collection throws InvalidOperationException.
                    List<string> copyOfKeys = StatusFilters.Keys.ToList();
                    foreach (string key in copyOfKeys)
                    {
                        StatusFilters[key] = false;
                    }
                }

                StatusFilters["AllStatusMenu"] = newFilters;
            }
            else
            { // set Status filter
                StatusFilters[menuitem.Name] = !StatusFilters[menuitem.Name];

                var status = StatusFilters.Where(c => c.Key != "AllStatusMenu" && c.Value).ToList();

                if (status.Count == 3)
                { // if 3 than set all false n true
                    List<string> copyOfKeys = StatusFilters.Keys.ToList();
                    foreach (string key in copyOfKeys)
                    {
                        StatusFilters[key] = false;
                    }

                    StatusFilters["AllStatusMenu"] = true;
                }
                else
                {
                    StatusFilters["AllStatusMenu"] = false;
                }
            }

            // The icon turns white while "all" is active and takes the RGB 197,162,51 brush while
            // any narrower status filter is set.
            StatusFilterIcon.Fill = StatusFilters["AllStatusMenu"]
                   ? new SolidColorBrush(Colors.White)
                   : new SolidColorBrush(Color.FromRgb(197, 162, 51));

            UpdateCurrentBooksList();

            // Reopening the menu with null args keeps it on screen after the click and refreshes
            // its check marks from StatusFilters.
            StatusFilterButton_Click(StatusFilterButton, null);
        }

        /// <summary>
        /// Opens the status menu below the button and keeps it open. Every menu item's Name must be
        /// a key in StatusFilters, or the lookup throws KeyNotFoundException.
        /// </summary>
        private void StatusFilterButton_Click(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            button.ContextMenu.IsEnabled = true;
            button.ContextMenu.PlacementTarget = button;
            button.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            button.ContextMenu.IsOpen = true;
            button.ContextMenu.StaysOpen = true;

            ItemCollection items = button.ContextMenu.Items;

            foreach (MenuItem child in items)
                child.IsChecked = StatusFilters[child.Name];
        }

        /// <summary>
        /// The category menu is built from CategoryFilters keys only on its first opening, using
        /// each key as the item Header; later openings just refresh the check marks. Keys added
        /// afterwards get no menu item, and a Header missing from the dictionary throws on lookup.
        /// </summary>
        private void CategoryFilterButton_Click(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            button.ContextMenu.IsEnabled = true;
            button.ContextMenu.PlacementTarget = button;
            button.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            button.ContextMenu.IsOpen = true;
            button.ContextMenu.StaysOpen = true;

            if (button.ContextMenu.Items == null || button.ContextMenu.Items.Count == 0)
            {
                foreach (string category in CategoryFilters.Keys)
                {
                    MenuItem mainMenu = new MenuItem();
                    mainMenu.StaysOpenOnClick = true;
                    mainMenu.Header = category;
                    mainMenu.IsChecked = CategoryFilters[category];
                    mainMenu.Click += SetCategoryMenu_Click;
                    button.ContextMenu.Items.Add(mainMenu);
                }
            }
            else
            {
                ItemCollection items = button.ContextMenu.Items;
                foreach (MenuItem child in items)
                    child.IsChecked = CategoryFilters[child.Header as string];
            }
        }

        /// <summary>
        /// Works like SetStatusMenu_Click, keyed by the item's Header and with "Semua Kategori" as
        /// the "all" entry. The collapse happens when every other category is selected, rather than
        /// at a fixed count. Example: with four categories and three selected, selecting the fourth
        /// clears all four and turns "Semua Kategori" on.
        /// </summary>
        private void SetCategoryMenu_Click(object sender, RoutedEventArgs e)
        {
            MenuItem menuitem = sender as MenuItem;
            string category = menuitem.Header as string;

            if (category == "Semua Kategori")
            {
                bool newFilters = !CategoryFilters["Semua Kategori"];
                if (newFilters)
                { // set false the rest
                    List<string> copyOfKeys = CategoryFilters.Keys.ToList();
                    foreach (string key in copyOfKeys)
                    {
                        CategoryFilters[key] = false;
                    }
                }

                CategoryFilters["Semua Kategori"] = newFilters;
            }
            else
            { // set category filter
                CategoryFilters[category] = !CategoryFilters[category];
                // categories counts every key except "Semua Kategori", and selectedCategories
                // counts only those switched on; equal counts mean every category is selected.
                var categories = CategoryFilters.Where(c => c.Key != "Semua Kategori").ToList();
                var selectedCategories = CategoryFilters.Where(c => c.Key != "Semua Kategori" && c.Value).ToList();

                if (selectedCategories.Count == categories.Count)
                {
                    List<string> copyOfKeys = CategoryFilters.Keys.ToList();
                    foreach (string key in copyOfKeys)
                    {
                        CategoryFilters[key] = false;
                    }

                    CategoryFilters["Semua Kategori"] = true;
                }
                else
                {
                    CategoryFilters["Semua Kategori"] = false;
                }
            }

            CategoryFilterIcon.Fill = CategoryFilters["Semua Kategori"]
                   ? new SolidColorBrush(Colors.White)
                   : new SolidColorBrush(Color.FromRgb(197, 162, 51));

            // The list is rebuilt with the new filters, and the menu is then reopened through the
            // button handler so it stays visible with updated check marks.
            UpdateCurrentBooksList();
            CategoryFilterButton_Click(CategoryFilterButton, null);
        }
    }
}
