/*
 * Handles the application's lifetime events. Startup first moves old AppData folders into place,
 * then logs session details and takes a named mutex to allow one running instance. A second
 * instance forwards its first command-line argument over a named pipe and exits. The first
 * instance shows a splash screen on its own thread, fills Application.Current.Properties, resets
 * the temp folder, relabels message box buttons and brings both the live and the dev databases up
 * to date. On exit it shuts down CefSharp and waits for pending directory deletions. Activation
 * and deactivation switch the dashboard's Topmost flag.
 */
using Zalrazo;
using Zalrazo.Utilities;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Zalrazo
{
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Held in a field so the mutex stays reachable, and therefore owned, for as long as the
        /// app runs.
        /// </summary>
        private Mutex mutex;

        /// <summary>
        /// Setting Handled keeps the dispatcher running after an exception on the UI thread, so the
        /// error is logged and the app does not terminate.
        /// </summary>
        private void Application_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            Log.Instance.Error(e.Exception, e.Exception.StackTrace);
            e.Handled = true;

            return;
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            //TeacherMasterApp are launched to replace documents by Wix (Setup) as Elevated Admin
            //PesonaReaderSetup replace all app data after Wix (Setup) as Elevated Admin
            // Move them here so that file deletion is not throw like " UnauthorizedAccessException"
            CheckReaderToInteraktifChanges();
            // Order matters here: the Reader-folder move runs first, and a PseTemp folder, if
            // present, then replaces whatever that move produced.
            CheckPreWixAppData();

            // The blank lines set each new session apart in the log file.
            Log.Instance.Info("");
            Log.Instance.Info("<< NEW SESSION >>");
            Log.Instance.Info("");
            Log.Instance.Info("[---------- START: APPLICATION STARTUP ----------]");
            LogCriticalInfo();
            // Check if requested app is already running.
            // If app is already running, send the launch argument then exit.
            // If no active app is detected, proceed with normal launch.
            Log.Instance.Info("Begin checking for app instance.");
            bool createdNew;
            // initiallyOwned is true, and createdNew comes back false when another process already owns
            // this name.
            mutex = new Mutex(true, "PSE3BC52CA7296446DAA25CC27F26E0BE1C", out createdNew);

            if (!createdNew)
            {
                // Check launch argument to pass
                string[] args = Environment.GetCommandLineArgs();
                // args[0] is the executable path, so a length above 1 means at least one user
                // argument; only args[1] is forwarded and any later ones are dropped.
                if (args.Length > 1)
                {
                    Log.Instance.Info("Found new launch argument. Sending it to the existing app instance.");
                    NamedPipe<string>.Send(NamedPipe<string>.NameTypes.PipeType1, args[1]);
                }
                Log.Instance.Info("Existing app instance is found. Begin exiting app.");
                // Environment.Exit ends this process at once, while the existing instance keeps
                // running.
                Environment.Exit(0);
            }
            else
            {
                Log.Instance.Info("No existing app instance is found. Proceeding.");

                // Show Splash Screen
                ShowAnimatedSplashScreen();
                // Initialize app properties
                Log.Instance.Info("Begin initializing application properties.");
                // This must run before ClearTempFolder, because it sets the TempDocDir key that
                // ClearTempFolder looks up.
                InitializeAppProperties();
                // Clear temporary folder
                ClearTempFolder();
                // Initialize Message Box
                InitializeMessageBoxManager();
                // Check and update local database (live/production mode)
                CheckAndUpdateLiveDatabaseVersion();
                // Check and update local database (dev mode)
                CheckAndUpdateDevDatabaseVersion();

                Log.Instance.Info("[---------- END: APPLICATION STARTUP ----------]");
            }
        }

        private static void LogCriticalInfo()
        {
            Log.Instance.Info("> Critical Logs Start <");

            try
            {
                string personalFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                string appDataFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

                Log.Instance.Info("Document path: " + personalFolderPath);
                Log.Instance.Info("AppData path: " + appDataFolderPath);

                // The lookup only checks and logs whether the file exists. Any exception is
                // caught, so this logging never stops startup.
                string dbPath = personalFolderPath + @"\Buku Interaktif ElviRex\database.sdf";
                string isFoundText = System.IO.File.Exists(dbPath) ? "found" : "not found";

                Log.Instance.Info("Database is " + isFoundText + " at: " + dbPath);
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex, "Exception at LogCriticalInfo() of App.xaml.cs");
            }

            Log.Instance.Info("> Critical Logs End <");
        }

        private void ClearTempFolder()
        {
            // An existing directory is deleted recursively and then recreated, so each session
            // starts with an empty temp folder.
            string tempDocDir = Config.GetValue("TempDocDir");
            if (System.IO.Directory.Exists(tempDocDir))
                System.IO.Directory.Delete(tempDocDir, true);
            System.IO.Directory.CreateDirectory(tempDocDir);
        }

        //Temporarily added to change ElviRex Reader to ElviRex Interaktif by PRODUCTION after WiX (Setup) uninstall Admin Elevated App
        private void CheckPreWixAppData()
        {
            // When PseTemp exists it replaces PesonaEduInteraktif. The old folder is deleted first
            // because Directory.Move fails if the destination already exists.
            string appDataTempPath = System.Environment.GetFolderPath(
                                    System.Environment.SpecialFolder.ApplicationData) + @"\PseTemp";
            string appDataInteraktifPath = System.Environment.GetFolderPath(
                                    System.Environment.SpecialFolder.ApplicationData) + @"\PesonaEduInteraktif";

            if (Directory.Exists(appDataTempPath))
            {
                if (Directory.Exists(appDataInteraktifPath))
                    Directory.Delete(appDataInteraktifPath, true);
                Directory.Move(appDataTempPath, appDataInteraktifPath);

                Application.Current.Properties["IsFromReaderToInteraktif"] = "1";
            }
        }

        //Temporarily added to change ElviRex Reader to ElviRex Interaktif after WiX (Setup) uninstall Reader
        private void CheckReaderToInteraktifChanges()
        {
            string appDataReaderPath = System.Environment.GetFolderPath(
                                    System.Environment.SpecialFolder.ApplicationData) + @"\PesonaEduReader";
            string appDataInteraktifPath = System.Environment.GetFolderPath(
                                    System.Environment.SpecialFolder.ApplicationData) + @"\PesonaEduInteraktif";

            // This acts only when both folders exist. If only the Reader folder is present,
            // nothing is moved and no flag is set.
            if (!Directory.Exists(appDataReaderPath) || !Directory.Exists(appDataInteraktifPath))
                return;

            Directory.Delete(appDataInteraktifPath, true);
            Directory.Move(appDataReaderPath, appDataInteraktifPath);

            // The flag is stored as the string "1", not a bool.
            Application.Current.Properties["IsFromReaderToInteraktif"] = "1";
        }

        private static void ShowAnimatedSplashScreen()
        {
            SplashManager.SplashThread = new Thread(new ThreadStart(SplashManager.ShowSplash));
            // STA is needed so WPF windows can be created on the splash thread.
            SplashManager.SplashThread.SetApartmentState(ApartmentState.STA);
            SplashManager.SplashThread.Start();
        }

        private static void InitializeAppProperties()
        {
            // Data Directory
            var domain = AppDomain.CurrentDomain;
            // DataDirectory points to the Documents folder, so |DataDirectory| in connection
            // strings resolves there, next to the database path logged at startup.
            domain.SetData("DataDirectory", System.Environment.GetFolderPath(Environment.SpecialFolder.Personal));

            // Initialize App Properties (dynamically)
            Current.Properties["AppFolderName"] = "TorteNix";

            // Initialize App Properties (static)
            Current.Properties["DevDomainUrl"] = "https://dev.ereader.example";
            Current.Properties["DomainUrl"] = "https://ereader.example";
            Current.Properties["DevSiteName"] = "example_site";
            Current.Properties["SiteName"] = "example_site";
            Current.Properties["Rua"] = "psereader";
            Current.Properties["EpubPassword"] = "EPUB_PASSWORD_PLACEHOLDER";

            Current.Properties["TempDocDir"] = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) 
                + @"\PesonaEduInteraktif\Temp";

            Current.Properties["BrowserType"] = "Book";

            // initialize these as default, according to user preferences
            switch (Zalrazo.Properties.Settings.Default.Bit)
            {
                case "1":
                    Log.Instance.Info("App is now in Development Mode.");

                    Current.Properties["EntityName"] = "ZalrazoDevEntity";
                    Current.Properties["CurrentDomainUrl"] = "https://dev.ereader.example";
                    Current.Properties["CurrentSiteName"] = "example_site";
                    break;
                default:
                    Log.Instance.Info("App is now in Production Mode.");

                    Current.Properties["EntityName"] = "ZalrazoEntity";
                    Current.Properties["CurrentDomainUrl"] = "https://ereader.example";
                    Current.Properties["CurrentSiteName"] = "example_site";
                    break;
            }

            // Upgrade carries settings over from a previous version. IsFirstRun is then saved as
            // false, so this runs once until a new settings version resets it to its default.
            if (Zalrazo.Properties.Settings.Default.IsFirstRun)
            {
                Zalrazo.Properties.Settings.Default.Upgrade();
                Zalrazo.Properties.Settings.Default.IsFirstRun = false;
                Zalrazo.Properties.Settings.Default.Save();
            }

            // DefaultConnectionLimit applies to each host endpoint separately.
            System.Net.ServicePointManager.DefaultConnectionLimit = 3; // limit to 3 simultaneous HTTP connections only
        }

        private static void InitializeMessageBoxManager()
        {
            System.Windows.Forms.MessageBoxManager.Yes = "Ya";
            System.Windows.Forms.MessageBoxManager.No = "Tidak";

            // Enable MessageBoxManager
            System.Windows.Forms.MessageBoxManager.Register();
        }

        private void CheckAndUpdateLiveDatabaseVersion()
        {
            int latestLocalDbVersion = 0;

            // The version is read from the first DatabaseVersions row. For example, a row with
            // Version 5 leads to UpdateToVersion("live", 5). A missing row or any exception, such
            // as an unreadable database, passes 0.
            using (var context = new ZalrazoEntity("ZalrazoEntity"))
            {
                try
                {
                    var curDbVersion = context.DatabaseVersions.FirstOrDefault();
                    if (curDbVersion != null)
                        latestLocalDbVersion = curDbVersion.Version;
                }
                catch
                {
                    latestLocalDbVersion = 0;
                }
            }
            Log.Instance.Info("Begin checking and updating local database in Production Mode.");
            DatabaseVersionHelper.UpdateToVersion("live", latestLocalDbVersion);
        }

        private void CheckAndUpdateDevDatabaseVersion()
        {
            int latestLocalDbVersion = 0;

            // This is the same as the live check but uses the dev entity name. Both checks run on
            // every startup, whatever the mode setting.
            using (var context = new ZalrazoEntity("ZalrazoDevEntity"))
            {
                try
                {
                    var curDbVersion = context.DatabaseVersions.FirstOrDefault();
                    if (curDbVersion != null)
                        latestLocalDbVersion = curDbVersion.Version;
                }
                catch
                {
                    latestLocalDbVersion = 0;
                }
            }
            Log.Instance.Info("Begin checking and updating local database in Development Mode.");
            DatabaseVersionHelper.UpdateToVersion("dev", latestLocalDbVersion);
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            // Shutdown is called only when CefSharp was initialized, so sessions that never opened
            // a browser skip it.
            if (CefSharp.Cef.IsInitialized)
                CefSharp.Cef.Shutdown();

            // Exit blocks until every unfinished deletion task ends, so folders being removed are
            // not left half-deleted when the process stops.
            if (Helper.DeleteDirectoryTasks != null && Helper.DeleteDirectoryTasks.Count > 0)
                Task.WaitAll(Helper.DeleteDirectoryTasks.Where(t => !t.IsCompleted).ToArray());

            Log.Instance.Info("Application exited normally.");
        }

        private void Application_Deactivated(object sender, EventArgs e)
        {
            // The dashboard drops Topmost while another application is active, so other windows
            // can cover it.
            if (DashboardManager.dashboard != null)
                DashboardManager.dashboard.Topmost = false;
        }

        private void Application_Activated(object sender, EventArgs e)
        {
            // Topmost is restored when the app regains focus; both handlers do nothing while no
            // dashboard exists.
            if (DashboardManager.dashboard != null)
                DashboardManager.dashboard.Topmost = true;
        }
    }
}
