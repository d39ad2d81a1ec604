/*
 * Keeps this desktop client's local state in step with the remote site: it prepares the per-user
 * AppData folder, ties the device to an account row and a registry UUID, logs in, pulls options
 * and the book list, and downloads, extracts and checks book packages. The constructor must run
 * first, because it sets _name and _password, which Login sends, and the Account row, which
 * GenerateIdentityHeader reads. GetDataFromMyBooks and GetDataFromMyBooksAsync bring the Books
 * table in line with a JSON book list through the shared helpers UnhideBook, UpdateBookInfo,
 * PrepareTempBook, UpdateDatabase, HidePendingBooks and DeleteSavedBooksNotFoundInJson. The
 * download and install methods all end in ExtractPackage, whose progress handlers report through
 * the instance fields _unzipBookObject and _ct. On disk the layout is AppData\<app
 * folder>\<site>\mybooks for covers and ...\ebatitle\<two chars>\<previewDir> for extracted books.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Management;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Xml;
using System.Data.Entity;
using System.Linq;
using System.IO;
using System.Drawing;
using System.Windows.Media;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using Ionic.Zip;
using Newtonsoft.Json;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Net;
using CefSharp;
using Zalrazo.Properties;

namespace Zalrazo.Utilities
{
    public partial class Outpost
    {
        /// <summary>
        /// Set by SynchVersions to the untyped object Json.NET builds from the version reply.
        /// </summary>
        object _versionInfoObject;

        /// <summary>
        /// Run in list order inside one transaction by ClearDatabase. The two ALTER statements
        /// reset the identity seed to 1 with step 1, so Collections and CollectionBooks rows added
        /// after a wipe are numbered from 1 again.
        /// </summary>
        static List<string> ClearDatabaseScripts = new List<string> {
            "DELETE FROM PackageLibraries;",
            "DELETE FROM Accounts;",
            "DELETE FROM Books;",
            "DELETE FROM Collections;",
            "ALTER TABLE Collections ALTER COLUMN CollectionId IDENTITY (1,1);",
            "DELETE FROM CollectionBooks;",
            "ALTER TABLE CollectionBooks ALTER COLUMN CollectionBookId IDENTITY (1,1);"
        };

        /// <summary>
        /// Shared HttpClient handed in by the caller. Every Web.* call in this class goes through
        /// it.
        /// </summary>
        private HttpClient _client;
        /// <summary>
        /// Account credentials. The constructor loads them from the stored Account row, or
        /// RegisterDevice sets them, and Login posts them. They stay null if registration throws.
        /// </summary>
        private string _name;
        private string _password;
        /// <summary>
        /// Base URL. Every request path in this class is appended straight to it, for example
        /// "/cos/o.x?c=/&lt;site&gt;/...".
        /// </summary>
        private string _domainUrl = Config.GetValue("CurrentDomainUrl");
        /// <summary>
        /// Roaming AppData plus the configured folder name. Site folders such as mybooks and
        /// ebatitle are built under "&lt;this&gt;\&lt;site&gt;".
        /// </summary>
        private string _appdataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\" + Config.GetValue("AppFolderName");
        private string _siteName = Config.GetValue("CurrentSiteName");
        private string _epubPassword = Config.GetValue("EpubPassword");
        /// <summary>
        /// The last login cookie, converted to the CefSharp cookie type. Login sets it only when
        /// the server returned a cookie.
        /// </summary>
        private CefSharp.Cookie _cookie;
        /// <summary>
        /// Progress target for the extract-progress handlers. ExtractPackage resets it on each book
        /// extraction, so the handlers always write to the book passed to the most recent book
        /// extraction.
        /// </summary>
        private BookInfoObject _unzipBookObject;
        /// <summary>
        /// Token checked by Zip_ExtractProgressCancellable. ExtractPackage sets it only when a book
        /// object and a token are both supplied.
        /// </summary>
        private CancellationTokenSource _ct;

        /// <summary>
        /// Pending package updates as (package, new version, zip path, extract path). SynchOutpost
        /// extracts each entry and writes Item2 to the matching PackageLibraries row.
        /// </summary>
        public List<Tuple<PackageLibrary, decimal, string, string>> newUpdates;
        public int updateSize = 0;
        public int expandedSize = 0;
        /// <summary>
        /// SynchOutpost prompts the user only when this flag is true and newUpdates is non-empty.
        /// </summary>
        public bool hasNewUpdate = false;

        /// <summary>
        /// Order matters here: the folder check, then the HttpClient assignment, then account
        /// resolution, which may call the server through _client, and last the newUpdates list.
        /// </summary>
        public Outpost(HttpClient client)
        {
            Log.Instance.Info("Initializing Outpost.");
            try
            {
                // For diagnostics only: the ACL rules of an existing AppData folder are serialized
                // to JSON and logged.
                if (Directory.Exists(_appdataPath))
                {
                    Log.Instance.Info("AppData folder is already exists at: " + _appdataPath);
                    Log.Instance.Info("Getting permissions info.");
                    var security = Directory.GetAccessControl(_appdataPath);
                    var rules = security.GetAccessRules(true, true, typeof(NTAccount));
                    Log.Instance.Info("Permissions info in JSON format:" + Environment.NewLine + JsonConvert.SerializeObject(rules));
                }
                else
                {
                    // When the folder is missing, the ACL of the user's Documents folder is logged
                    // before the AppData folder is created. Any exception in this block is only
                    // logged, so construction goes on even if the folder could not be created.
                    var path = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                    Log.Instance.Info("Getting permissions info.");
                    var security = Directory.GetAccessControl(path);
                    var rules = security.GetAccessRules(true, true, typeof(NTAccount));
                    Log.Instance.Info("Permissions info in JSON format:" + Environment.NewLine + JsonConvert.SerializeObject(rules));
                    Directory.CreateDirectory(_appdataPath);
                    Log.Instance.Info("AppData folder is created at: " + _appdataPath);
                }
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex, "Error while creating AppData folder at: " + _appdataPath);
            }

            _client = client;

            using (var db = new ZalrazoEntity(Config.GetValue("EntityName")))
            {
                // DeviceIdMatched has a side effect: on a mismatch it has already wiped the
                // database before this branch falls through to RegisterDevice. An empty Accounts
                // table skips the check because of short-circuit evaluation.
                if (db.Accounts.Any() && DeviceIdMatched(db.Accounts.FirstOrDefault()))
                {
                    var account = db.Accounts.FirstOrDefault();
                    // IsBadUUID returns false when the domain is unreachable, so an offline start
                    // always keeps the stored account.
                    if (IsBadUUID(account.MachineGuid))
                    {
                        // A blacklisted UUID resets everything in this order: empty the tables,
                        // delete the extracted books, then register a fresh device, which sets
                        // _name and _password.
                        ClearDatabase();
                        ClearBooks();
                        RegisterDevice();
                    }
                    else
                    {
                        _name = account.MachineGuid;
                        _password = account.Password;
                    }
                }
                else
                {
                    // With no account, or after a mismatch, a new account is registered. If
                    // RegisterDevice fails, _name stays null and null is stored under "uuid".
                    Log.Instance.Info("No existing user account is found.");
                    RegisterDevice();
                }
                // Publishes the current account name for other parts of the app. Login writes the
                // same key again after a successful response.
                Application.Current.Properties["uuid"] = _name;
            }

            newUpdates = new List<Tuple<PackageLibrary, decimal, string, string>>();
            Log.Instance.Info("Outpost is initialized.");
        }

        /// <summary>
        /// Empties ebatitle by deleting it recursively and creating it again. When the folder does
        /// not exist, nothing is created. Errors are logged and swallowed.
        /// </summary>
        private void ClearBooks()
        {
            Log.Instance.Info("Begin clearing previous books.");
            try
            {
                string ebatitlePath = _appdataPath + "\\" + _siteName + "\\ebatitle";
                if (System.IO.Directory.Exists(ebatitlePath))
                {
                    System.IO.Directory.Delete(ebatitlePath, true);
                    System.IO.Directory.CreateDirectory(ebatitlePath);
                }
                Log.Instance.Info("Previous books were cleared successfully.");
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex, "Exception at ClearBooks() of Outpost.cs.");
            }
        }

        /// <summary>
        /// GetUUID returns the registry UUID, or creates and stores one from account.MachineGuid.
        /// For example, a stored guid "abc" and registry "abc" match; registry "xyz" does not
        /// match, so the database is cleared here and false is returned.
        /// </summary>
        private bool DeviceIdMatched(Account account)
        {
            var uuid = GetUUID(account.MachineGuid);
            var matched = uuid == account.MachineGuid;
            if (!matched) ClearDatabase();
            return matched;
        }

        /// <summary>
        /// Each script runs inside one transaction. The first statement that fails is logged, the
        /// transaction is rolled back and the method returns, so either every table is emptied or
        /// none. A failed Commit is only logged.
        /// </summary>
        private void ClearDatabase()
        {
            using (var db = new ZalrazoEntity(Config.GetValue("EntityName")))
            {
                using (var dbtransaction = db.Database.BeginTransaction())
                {
                    foreach (var sql in ClearDatabaseScripts)
                    {
                        try
                        {
                            db.Database.ExecuteSqlCommand(sql);
                        }
                        catch (Exception ex)
                        {
                            var message = "SQL error. SQL = " + sql + "; Exception = " + ex;
                            Log.Instance.Error(ex, message);
                            dbtransaction.Rollback();
                            return;
                        }
                    }

                    try
                    {
                        dbtransaction.Commit();
                    }
                    catch (Exception ex)
                    {
                        var message = "Commit database error. Exception = " + ex;
                        Log.Instance.Error(ex, message);
                    }
                }
            }
        }

        public string GetName()
        {
            return _name;
        }

        /// <summary>
        /// Returns true only when the verify call returns non-empty JSON that holds a user element
        /// with an _id child. Before returning it stores the login cookie in the CefSharp format
        /// used by the embedded browser.
        /// </summary>
        public bool Login(CookieContainer cookies, out CefSharp.Cookie cookie)
        {
            string url = _domainUrl + "/cos/o.x?c=/" + _siteName + "/user&func=verify&output=json";
            Dictionary<string, string> values = new Dictionary<string, string> {
                { "name", _name },
                { "password", _password }
            };
            Log.Instance.Info("Begin attempting to login.");

            System.Net.Cookie webCookie;
            // Web.Login fills the cookie container and hands back the session cookie separately. A
            // null cookie still lets the JSON decide the result.
            string json = Web.Login(_client, url, values, cookies, out webCookie);

            if (webCookie == null)
            {
                cookie = null;
            }
            else
            {
                cookie = new CefSharp.Cookie()
                {
                    Name = webCookie.Name,
                    Value = webCookie.Value,
                    Path = webCookie.Path,
                    Expires = webCookie.Expires
                };
                this._cookie = cookie;
            }

            // An empty reply means the login failed. In that case none of the Application
            // properties below are written.
            var result = !string.IsNullOrEmpty(json);

            if (result)
            {
                Application.Current.Properties["uuid"] = _name;
                // The reply is turned into XML so the user element can be found by tag name
                // wherever it sits. The parse needs a single root object.
                var xml = JsonConvert.DeserializeXmlNode(json);
                var user = xml.GetElementsByTagName("user").Cast<XmlNode>().ToList().FirstOrDefault();
                var uidNode = user.SelectSingleNode("_id");
                // Success now also depends on the _id node. When it exists, its text becomes
                // LoginUserId and feeds the identity header.
                result = (uidNode != null);
                if (result)
                {
                    Application.Current.Properties["LoginUserId"] = uidNode.InnerText;
                    // This reads Accounts.First(), so an Account row must already exist. The
                    // constructor or RegisterDevice makes sure of that.
                    GenerateIdentityHeader(uidNode.InnerText);
                    var role = user.SelectSingleNode("role").InnerText;
                    Application.Current.Properties["LoginUserRole"] = role;
                }
            }

            Log.Instance.Info(result == true ? "Login successful." : "Login failed.");
            return result;
        }

        /// <summary>
        /// Builds "uuid=&lt;stored MachineGuid&gt;&amp;uid=&lt;server user id&gt;", for example
        /// "uuid=ABC&amp;uid=42", encrypts it with OpenSSLHelper and stores it as
        /// CustomRequestHeader for later requests. First() throws when Accounts is empty.
        /// </summary>
        private void GenerateIdentityHeader(string uid)
        {
            using (var db = new ZalrazoEntity(Config.GetValue("EntityName")))
            {
                string machineGuid = db.Accounts.First().MachineGuid;
                string identHeaderStr = "uuid=" + machineGuid + "&uid=" + uid;
                var encodedStr = OpenSSLHelper.OpenSSLEncrypt(identHeaderStr, "YOUR_IDENTITY_HEADER_KEY");
                Application.Current.Properties["CustomRequestHeader"] = encodedStr;
            }
        }

        /// <summary>
        /// An async void method: the caller cannot await it or catch its exceptions. All work runs
        /// on a thread pool thread through Task.Run.
        /// </summary>
        public async void SynchOutpost(bool deleteExtractPath = true)
        {
            await Task.Run(() =>
            {
                // Runs the version and file sync first. The prompt below depends on the
                // hasNewUpdate and newUpdates state after that call.
                SynchVersionsAndFiles(deleteExtractPath);
                if (hasNewUpdate && newUpdates.Count > 0)
                {
                    // Loops without sleeping until SplashManager.Splash is null. The prompt is
                    // shown only after that point.
                    while (SplashManager.Splash != null) { }

                    // Relabels the Yes and No buttons, then calls Register so MessageBoxManager
                    // applies the labels to the message box shown next.
                    System.Windows.Forms.MessageBoxManager.Yes = "Ya";
                    System.Windows.Forms.MessageBoxManager.No = "Tidak";
                    System.Windows.Forms.MessageBoxManager.Register();
                    var result = MessageBox.Show("There are new files downloaded. Would you like to unpack them now?", "Confirm To Unpack", MessageBoxButton.YesNo);
                    if (result == MessageBoxResult.Yes)
                    {
                        // The Browser windows belong to the UI thread, so they are closed through
                        // the Dispatcher, because this code runs on a worker thread.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            var windows = Application.Current.Windows.OfType<Browser>();
                            foreach (var w in windows)
                            {
                                w.Close();
                            }
                        });


                        var hasFailure = false;
                        using (var db = new ZalrazoEntity(Config.GetValue("EntityName")))
                        {
                            foreach (var update in newUpdates)
                            {
                                var packageLibrary = update.Item1;
                                var version = update.Item2;
                                var zipPath = update.Item3;
                                var extractPath = update.Item4;

                                var packageInDb = db.PackageLibraries.Where(p => p.PackageName == packageLibrary.PackageName).FirstOrDefault();

                                // Each package zip is extracted with deleteZip true and isBook
                                // false, so it is extracted entry by entry and its zip is deleted
                                // only after success.
                                var unzipSuccessful = ExtractPackage(extractPath, zipPath, true, false, deleteExtractPath);
                                if (!unzipSuccessful)
                                {
                                    // A failed package keeps its old version in the database. The
                                    // loop moves on to the other packages and reports the failure
                                    // at the end.
                                    hasFailure = true;
                                    continue;
                                }
                                else
                                {
                                    // The invariant culture keeps the decimal separator a dot, so
                                    // version 1.5 is stored as "1.5" on any locale.
                                    packageInDb.Version = version.ToString(System.Globalization.CultureInfo.InvariantCulture);
                                    db.Entry(packageInDb).State = System.Data.Entity.EntityState.Modified;
                                }
                            }

                            // Saves all version changes together after the loop.
                            db.SaveChanges();

                            if (hasFailure) MessageBox.Show("Unpack is completed with some failures. Please try again in a place with steady Internet connection if you face any problem.");
                            else MessageBox.Show("Unpack is completed successfully.");
                        }
                    }
                }

            });
        }

        /// <summary>
        /// Files are synced only when SynchVersions succeeds, because &amp;&amp; stops at the first
        /// false result.
        /// </summary>
        public bool SynchVersionsAndFiles(bool deleteExtractPath = true)
        {
            return SynchVersions() && SynchFiles(deleteExtractPath);
        }

        /// <summary>
        /// Returns false when the reply is empty, or when storing the options or reading
        /// root/olf/bid throws. A missing olf or bid node therefore counts as a failure, not as a
        /// default.
        /// </summary>
        public bool SynchVersions()
        {
            Log.Instance.Info("Begin syncing outpost's version.");

            string url = _domainUrl + "/cos/o.x?c=/" + _siteName + "/outpost&func=update&rua=" + Config.GetValue("Rua");
            Log.Instance.Info("Retrieving outpost's version info from: " + url);

            // Posts with no body to the update endpoint. The configured "Rua" value goes in the
            // query string.
            string json = Web.Post(_client, url, null);

            Log.Instance.Info("Outpost's version info retrieved successfully (in JSON format):" + Environment.NewLine + json);

            var result = !string.IsNullOrEmpty(json);
            if (result)
            {
                try
                {
                    // The raw options JSON is handed to UserSettingsManager and also kept in
                    // Application properties under "ZalrazoOptions".
                    UserSettingsManager.SetOptions(json);
                    Application.Current.Properties["ZalrazoOptions"] = json;

                    _versionInfoObject = JsonConvert.DeserializeObject(json);

                    // The "root" wrapper lets a reply with several top-level properties become
                    // valid XML. For example, {"olf":{"bid":"31"}} is read as root/olf/bid = 31.
                    XmlDocument xmlDoc = JsonConvert.DeserializeXmlNode(json, "root");
                    var olfBookIdStr = xmlDoc.SelectSingleNode("root").SelectSingleNode("olf").SelectSingleNode("bid").InnerText;
                    int olfBookId = 0;
                    // A bid that is not an integer, for example "abc", falls back to 28.
                    if (!int.TryParse(olfBookIdStr, out olfBookId))
                        olfBookId = 28;
                    UserSettingsManager.OlfBookId = olfBookId;
                }
                catch (Exception ex) { result = false; }
            }

            // Logs "up to date" or "outdated" from the same result that is returned.
            Log.Instance.Info("Outpost is " + (result == true ? "up to date." : "outdated."));
            return result;
        }

        /// <summary>
        /// Derives a device UUID, asks the server to register it, and stores the returned password
        /// with the UUID as a new Account row. _name and _password change only after the row is
        /// saved. Any exception is logged and leaves them as they were.
        /// </summary>
        private void RegisterDevice()
        {
            Log.Instance.Info("Begin registering a new user account based on device id.");
            try
            {
                var localUuid = GetMachineGuid();
                // A blacklisted machine guid gets a fresh random UUID through GetUUID with
                // overrideIsNew. Otherwise the machine guid goes through CreateUUID, which may add
                // the processor id or return a UUID already stored in the registry.
                var uuid = IsBadUUID(localUuid) ? GetUUID("", true) : MapLocalUuidToZalrazo(localUuid);

                var accountJson = GetAccountInfoInJson(uuid);
                // Wrapping the reply under "Response" gives DeserializeXmlNode the single root
                // object it needs, whatever shape the reply has.
                accountJson = "{\"Response\":" + accountJson + "}";

                XmlDocument xmlDoc = JsonConvert.DeserializeXmlNode(accountJson);
                XmlNodeList targetNodelist = xmlDoc.GetElementsByTagName("password");
                // Takes the first password element in the document. An empty or failed reply makes
                // this throw, and the catch below handles it.
                string password = targetNodelist.Item(0).InnerText;

                using (var db = new ZalrazoEntity(Config.GetValue("EntityName")))
                {
                    var account = new Account { MachineGuid = uuid, Password = password };
                    db.Accounts.Add(account);
                    db.SaveChanges();
                }

                Log.Instance.Info("A new user account is created with device id.");
                _name = uuid;
                _password = password;
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex, "Exception at RegisterDevice() of Outpost.cs.");
            }
        }

        /// <summary>
        /// Thin wrapper: the mapping is whatever CreateUUID returns.
        /// </summary>
        private string MapLocalUuidToZalrazo(string localUUID)
        {
            return CreateUUID(localUUID);
        }

        /// <summary>
        /// Returns true only when the server's list of bad UUIDs holds an exact, case-sensitive
        /// match. When the domain is unreachable it returns false without asking.
        /// </summary>
        private bool IsBadUUID(string localUUID)
        {
            if (!Web.CheckConnection(_domainUrl))
                return false;

            string url = _domainUrl + "/cos/o.x?c=/" + _siteName + "/user&func=baduid&output=json";
            string json = Web.Get(_client, url);
            // Wraps the reply as {"baduuid": reply}. With writeArrayAttribute on, an array such as
            // ["a","b"] becomes two baduuid elements whose texts are "a" and "b".
            json = "{\"baduuid\":" + json + "}";

            var xml = JsonConvert.DeserializeXmlNode(json, "root", true);
            var nodes = xml.GetElementsByTagName("baduuid").Cast<XmlNode>().ToList();
            List<String> baduuids = new List<String>();
            foreach (var n in nodes)
            {
                baduuids.Add(n.InnerText);
            }

            // With the reply ["a","b"], "b" gives true and "B" gives false.
            return baduuids.Contains(localUUID);

        }

        /// <summary>
        /// True only when the server answers exactly "1". Being offline, an exception or any other
        /// reply gives false, so CreateUUID treats the UUID as new.
        /// </summary>
        private bool AccountAlreadyExists(string localUUID)
        {
            if (!Web.CheckConnection(_domainUrl))
                return false;

            try
            {
                string url = _domainUrl + "/cos/o.x?c=/" + _siteName + "/user&func=checkexist&output=json";
                Dictionary<string, string> valuesDict = new Dictionary<string, string> {
                    { "name", localUUID },
                };

                // The request is built by hand so the User-Agent and CTX-APP headers can be added.
                // The name goes in a form-encoded body.
                var request = new HttpRequestMessage
                {
                    RequestUri = new Uri(url),
                    Method = HttpMethod.Post,
                };
                request.Headers.Add("User-Agent", "Contoso Mobile ZALRAZO (Windows NT 10.0)");
                request.Headers.Add("CTX-APP", "CTX");
                request.Content = new FormUrlEncodedContent(valuesDict);

                Log.Instance.Info("Begin checking an account is already exists with UUID: " + localUUID);
                string result = Web.Post(_client, request);
                return result == "1";
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex, "Exception at AccountAlreadyExists() of Outpost.cs.");
                return false;
            }
        }
        
        /// <summary>
        /// Posts the UUID to the appreg endpoint and returns the raw reply. On an exception it
        /// returns an empty string, which makes RegisterDevice fail when it looks for the password.
        /// </summary>
        private string GetAccountInfoInJson(string machineGuid)
        {
            try
            {
                string url = _domainUrl + "/cos/o.x?c=/" + _siteName + "/ebook&func=appreg&output=json";
                Dictionary<string, string> valuesDict = new Dictionary<string, string> {
                    { "name", machineGuid },
                };

                var request = new HttpRequestMessage
                {
                    RequestUri = new Uri(url),
                    Method = HttpMethod.Post,
                };
                request.Headers.Add("User-Agent", "Contoso Mobile ZALRAZO (Windows NT 10.0)");
                request.Headers.Add("CTX-APP", "CTX");
                request.Content = new FormUrlEncodedContent(valuesDict);

                Log.Instance.Info("Begin registering a new user account.");
                return Web.Post(_client, request);
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex, "Exception at GetAccountInfoInJson() of Outpost.cs.");
                return string.Empty;
            }
        }

        /// <summary>
        /// Reads HKCU\SOFTWARE\Zalrazo\UUID. A missing key, or overrideIsNew, makes it create one
        /// through CreateUUID. A missing UUID value or a missing SOFTWARE key throws here, and the
        /// catch also falls back to CreateUUID.
        /// </summary>
        private string GetUUID(string machineGuid = "", bool overrideIsNew = false)
        {
            try
            {
                RegistryKey key, sub;
                key = Registry.CurrentUser;
                sub = key.OpenSubKey("SOFTWARE").OpenSubKey("Zalrazo");
                return sub == null || overrideIsNew ? CreateUUID(machineGuid) : sub.GetValue("UUID").ToString();
            }
            catch (Exception ex)
            {
                return CreateUUID(machineGuid);
            }
        }

        /// <summary>
        /// An empty input becomes a new random Guid. A UUID the server does not know gets "-" and
        /// the processor serial appended. The result is stored in the registry unless a usable UUID
        /// is already there, in which case the stored one wins.
        /// </summary>
        private string CreateUUID(string uuid = "")
        {
            if (string.IsNullOrEmpty(uuid))
                uuid = System.Guid.NewGuid().ToString();

            // For example, "abc" that is unknown to the server becomes "abc-<processor serial>". A
            // known UUID is kept as it is.
            if (!AccountAlreadyExists(uuid))
            {
                var processorId = Helper.GetProcessorSerialNumber();
                uuid = uuid + "-" + processorId;
            }

            try
            {
                RegistryKey softwareKey;
                // CreateSubKey makes sure the Zalrazo key exists. It is then opened writable,
                // because CreateSubKey's return value is not used.
                softwareKey = Registry.CurrentUser.OpenSubKey("Software", true);
                softwareKey.CreateSubKey("Zalrazo");

                softwareKey = softwareKey.OpenSubKey("Zalrazo", true);
                var currentValue = softwareKey.GetValue("UUID");
                var storedUUID = currentValue == null ? "" : currentValue.ToString();

                // The registry value is overwritten only when it is empty or blacklisted. A good
                // stored value is returned in place of the computed uuid, so the first UUID
                // written stays in use.
                if (string.IsNullOrEmpty(storedUUID) || IsBadUUID(storedUUID))
                {
                    softwareKey.SetValue("UUID", uuid);
                }
                else
                {
                    return storedUUID;
                }
            }
            catch (Exception ex)
            {
            }

            // Reached after the value is written, or when registry access threw. In the second
            // case the computed uuid is returned without being stored.
            return uuid;
        }

        /// <summary>
        /// Returns the Windows cryptography MachineGuid with hyphens removed. If reading it throws,
        /// a new random hyphen-free Guid is returned, which differs on every call.
        /// </summary>
        private static string GetMachineGuid()
        {
            try
            {
                var key32 = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography\MachineGuid";
                // Splits the registry path at its last backslash: the key is
                // HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography and the value name is
                // MachineGuid.
                var keyName = Path.GetDirectoryName(key32);
                var subKeyName = Path.GetFileName(key32);

                var defaultValue = "NA";
                // Registry.GetValue returns the default "NA" when the value is absent, and null
                // when the key is absent. A null here throws at the Replace below and reaches the
                // catch.
                var machineGuid = (string)Microsoft.Win32.Registry.GetValue(keyName, subKeyName, defaultValue);

                if (machineGuid == defaultValue)
                {

                    // The fallback reads through the 64-bit registry view, so a 32-bit process can
                    // still read the value that its redirected view does not show.
                    var localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                    localKey = localKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                    if (localKey != null)
                    {
                        machineGuid = localKey.GetValue(subKeyName).ToString(); //machine id
                    }
                }
                // For example, "1a2b-3c4d" becomes "1a2b3c4d".
                machineGuid = machineGuid.Replace("-", "");
                return machineGuid;
            }
            catch (Exception ex)
            {
                return System.Guid.NewGuid().ToString().Replace("-", "");
            }
        }

        /// <summary>
        /// Returns true when every entry was extracted, and false on any exception. It does not
        /// remove a partly filled target; callers clean up on false. Book mode passes the password
        /// and progress reporting, and package mode extracts entry by entry.
        /// </summary>
        public bool ExtractPackage(string extractPath, string zipPath, bool deleteZip, bool isBook, bool deleteExtractPath = false, string password = null, BookInfoObject bookObject = null, CancellationTokenSource ct = null)
        {
            Log.Instance.Info("Begin unzipping " + (isBook ? "epub" : "ZIP package") + " from: " + zipPath + ", to: " + extractPath);
            try
            {
                // deleteExtractPath wipes the target recursively first. The directory is then
                // always created, so extraction has a place to write.
                if (deleteExtractPath && Directory.Exists(extractPath))
                    Directory.Delete(extractPath, true);

                Directory.CreateDirectory(extractPath);

                // The \\?\ prefix lets paths pass the classic MAX_PATH limit. Paths that already
                // start with \\, whether UNC or prefixed, are left as they are. The prefixed zip
                // path is also the one deleted later.
                if (!zipPath.StartsWith(@"\\"))
                    zipPath = @"\\?\" + zipPath;

                if (!extractPath.StartsWith(@"\\"))
                    extractPath = @"\\?\" + extractPath;

                // The password applies to every entry. A null or empty password leaves the
                // archive's default.
                using (var zip = ZipFile.Read(zipPath))
                {
                    if (!string.IsNullOrEmpty(password))
                        zip.Password = password;

                    if (isBook)
                    {
                        // Clears the progress target from any earlier book, so a call without
                        // bookObject reports nowhere instead of to a stale book.
                        if (_unzipBookObject != null)
                            _unzipBookObject = null;

                        if (bookObject != null)
                            _unzipBookObject = bookObject;

                        // Handlers are attached only when there is a book object. A token selects
                        // the cancellable 0–98 handler; no token selects the 50–95 handler.
                        if (_unzipBookObject != null)
                        {
                            if (ct != null)
                            {
                                _ct = ct;
                                zip.ExtractProgress += new EventHandler<ExtractProgressEventArgs>(Zip_ExtractProgressCancellable);
                            }
                            else
                                zip.ExtractProgress += new EventHandler<ExtractProgressEventArgs>(Zip_ExtractProgress);
                        }

                        // Any entry error throws out of ExtractAll, so the method returns false
                        // instead of going on with a partial book.
                        zip.ZipErrorAction = ZipErrorAction.Throw;

                        zip.ExtractAll(extractPath, ExtractExistingFileAction.OverwriteSilently);
                    }
                    else
                    {
                        // Package mode extracts each entry on its own with overwrite and reports
                        // no progress.
                        foreach (var entry in zip)
                        {
                            entry.Extract(extractPath, ExtractExistingFileAction.OverwriteSilently);
                        }
                    }
                }
                // Runs only after extraction succeeded, so a failed extraction keeps the zip file.
                if (deleteZip) Helper.DeleteFileAsync(zipPath);
                Log.Instance.Info("Unzip is completed successfully.");
                return true;
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex, "Exception at ExtractPackage() of Outpost.cs in Utilities.");
                return false;
            }
        }

        /// <summary>
        /// Checks the token on every progress event. On cancellation it sets Cancel and throws,
        /// which ends ExtractAll; ExtractPackage then catches it and returns false.
        /// </summary>
        private void Zip_ExtractProgressCancellable(object sender, ExtractProgressEventArgs e)
        {
            if (_ct != null && _ct.IsCancellationRequested)
            {
                e.Cancel = true;
                throw new Exception("Cancel unzip");
            }
            if (e.EventType == Ionic.Zip.ZipProgressEventType.Extracting_AfterExtractEntry)
            {
                // Maps entry progress onto 0–98, leaving the rest for the caller's final step. For
                // example, 49 of 100 entries gives 0.49 × 98 = 48.02, which becomes 48.
                var downloadProgress = Convert.ToInt32((double)e.EntriesExtracted / e.EntriesTotal * 98);
                _unzipBookObject.DownloadProgress = downloadProgress;
            }
        }

        /// <summary>
        /// Used when no token is given. It maps extraction onto 50–95, so the lower half of the bar
        /// stays with the download.
        /// </summary>
        private void Zip_ExtractProgress(object sender, ExtractProgressEventArgs e)
        {
            if (e.EventType == Ionic.Zip.ZipProgressEventType.Extracting_AfterExtractEntry)
            {
                // For example, 10 of 20 entries gives 0.5 × 45 = 22.5. Convert.ToInt32 rounds half
                // to even, so this becomes 22 and the progress becomes 72.
                var downloaded = Convert.ToInt32((double)e.EntriesExtracted / e.EntriesTotal * 45);
                var downloadProgress = 50 + downloaded;
                _unzipBookObject.DownloadProgress = downloadProgress;
            }
        }

        /// <summary>
        /// Runs synchronously on the caller's thread. It brings the Books table in line with the
        /// "books" elements of the book-list JSON, without the category, publisher, preview and
        /// sample handling of GetDataFromMyBooks. An empty string returns early, and any failure
        /// outside the per-book loop is logged and swallowed.
        /// </summary>
        public void GetDataFromMyBooksAsync(string json)
        {
            Log.Instance.Info("Begin extracting book info from mybooks.json.");

            try
            {
                if (string.IsNullOrEmpty(json))
                {
                    Log.Instance.Info("mybooks.json is empty.");
                    return;
                }

                XmlDocument xmlDoc = JsonConvert.DeserializeXmlNode(json);

                // Each "books" element is treated as one book record.
                List<XmlNode> roots = xmlDoc.GetElementsByTagName("books").Cast<XmlNode>().ToList();

                if (roots.Count > 0)
                {
                    using (var db = new ZalrazoEntity(Config.GetValue("EntityName")))
                    {
                        // The saved books are loaded once, and each book is looked up in this
                        // in-memory list by id.
                        List<Book> savedBooks = db.Books.ToList();

                        List<int> bookIdsFoundInJson = new List<int>();

                        List<int> pendingBookIds = new List<int>();

                        string mybookspath = _appdataPath + "\\" + _siteName + "\\mybooks";

                        // Book ids recorded in bookIdsFoundInJson survive the final delete.
                        // Pending ids are also hidden. Ids with any other inactive status are
                        // never recorded, so those saved books are deleted.
                        foreach (XmlNode book in roots)
                        {
                            String status = book.SelectSingleNode("status").InnerText;

                            int bookId = Convert.ToInt32(book.SelectSingleNode("_id").InnerText);
                            // A later entry with an id already seen is skipped, so the first
                            // occurrence of each id wins.
                            if (bookIdsFoundInJson.Contains(bookId)) continue;

                            #region Downloading logic for each book

                            // Inactive books skip all download logic. Only "pending" ones are
                            // kept, and they are hidden at the end.
                            if (status != "active")
                            {
                                if (status == "pending")
                                {
                                    pendingBookIds.Add(bookId);
                                    bookIdsFoundInJson.Add(bookId);
                                }

                                continue;
                            }

                            try
                            {
                                var bookInDb = savedBooks.Where(b => b.BookId == bookId).FirstOrDefault<Book>();

                                // if this book is found in DB, unhide it
                                UnhideBook(db, bookInDb);

                                // record this book is found from the json
                                bookIdsFoundInJson.Add(bookId);

                                var version = Convert.ToInt32(book.SelectSingleNode("version").InnerText);

                                var isBookInDb = bookInDb != null;

                                var expiry = book.SelectSingleNode("expiry").InnerText;
                                DateTime expiryDate;
                                // An expiry that cannot be parsed becomes one year from today.
                                if (!DateTime.TryParse(expiry, out expiryDate))
                                    expiryDate = DateTime.Today.AddYears(1);

                                // if book exists in DB but expiry date is different, we will only update the expiry date
                                var hasDifferentExpiryDate = isBookInDb && (!bookInDb.ExpiryDate.HasValue || DateTime.Compare(bookInDb.ExpiryDate.Value, expiryDate) != 0);
                                // Only an existing row whose expiry is missing or different goes
                                // through UpdateBookInfo. That call saves at once and may download
                                // a new cover.
                                if (isBookInDb && hasDifferentExpiryDate)
                                {
                                    Log.Instance.Info("Begin updating book details of book id: " + bookId);

                                    UpdateBookInfo(db, bookInDb, mybookspath, book, expiryDate);

                                    Log.Instance.Info(bookId + " is updated successfully.");
                                }

                                // get the version of local epub and compare it with the version from zalraZo JSON data
                                int localEpubVersion = 0;
                                bool hasLocalEpub = HasLocalEpub(bookInDb, out localEpubVersion);
                                // hasLocalEpub is true only for a non-null bookInDb. A newer local
                                // epub raises the target version. For example, DB 3, JSON 4 and
                                // local 5 give 5.
                                if (hasLocalEpub && localEpubVersion > bookInDb.Version)
                                {
                                    version = localEpubVersion;
                                }

                                bool bookCoverIsSaved = BookCoverIsSaved(book, mybookspath);
                                // Nothing newer: the row exists, its cover file is present and
                                // valid, and its version already reaches the target, so the book
                                // is skipped.
                                if (isBookInDb && bookCoverIsSaved && bookInDb.Version >= version)
                                    continue;

                                // When the book is the one named by OlfBookId and needs updating,
                                // its new version is published as NewLmsVersion.
                                if (bookId == UserSettingsManager.OlfBookId)
                                    Application.Current.Properties["NewLmsVersion"] = version.ToString();

                                // The category comes from the cname node only when
                                // IsFromReaderToInteraktif is "1". Otherwise it is empty.
                                string bookCategory = Config.GetValue("IsFromReaderToInteraktif") == "1" ? book.SelectSingleNode("cname").InnerText : "";
                                Book tempBook = PrepareTempBook(mybookspath, book, bookId, version, expiryDate, bookCategory);

                                // UpdateDatabase only changes tracked entities. The SaveChanges
                                // after the loop persists them together with the hides and
                                // deletes.
                                UpdateDatabase(db, tempBook, bookInDb);
                            }
                            catch (Exception ex)
                            {
                                Log.Instance.Error(ex, "Exception in the for loop of GetDataFromMyBooks() in Outpost.cs in Utilities. bookId = " + bookId);

                                if (pendingBookIds.Contains(bookId)) pendingBookIds.Remove(bookId);
                                continue;
                            }

                            #endregion
                        }

                        // hide pending books
                        HidePendingBooks(db, pendingBookIds);

                        // delete books that exist in DB but not found in the JSON
                        DeleteSavedBooksNotFoundInJson(db, bookIdsFoundInJson);

                        // A single save for the new rows, the updates, the hidden pending books
                        // and the deleted books.
                        db.SaveChanges();
                    }
                }

                Log.Instance.Info("Extraction is completed successfully.");
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex, "Exception at GetDataFromMyBooks() in Outpost.cs in Utilities.");
            }
        }

        /// <summary>
        /// Brings the Books table in line with the book-list JSON, using "cats" for category names
        /// and "pubs" for publisher names. It follows the same rules for duplicates, status, hiding
        /// and deleting as GetDataFromMyBooksAsync, and also keeps publisher, preview folder,
        /// samples and metadata current. An empty string returns early.
        /// </summary>
        public void GetDataFromMyBooks(string json)
        {
            Log.Instance.Info("Begin extracting book info from mybooks.json.");

            try
            {
                if (string.IsNullOrEmpty(json))
                {
                    Log.Instance.Info("mybooks.json is empty.");
                    return;
                }

                XmlDocument xmlDoc = JsonConvert.DeserializeXmlNode(json);

                List<XmlNode> categoryRoots = xmlDoc.GetElementsByTagName("cats").Cast<XmlNode>().ToList();
                // Category id to name. It is used below with "Other" as the fallback name.
                Dictionary<string, string> cats = GetBookCategories(categoryRoots);

                List<XmlNode> publisherRoots = xmlDoc.GetElementsByTagName("pubs").Cast<XmlNode>().ToList();

                List<XmlNode> roots = xmlDoc.GetElementsByTagName("books").Cast<XmlNode>().ToList();

                if (roots.Count > 0)
                {
                    // Reset before the loop, so it stays "0" unless the OlfBookId book needs a new
                    // version in this pass.
                    Application.Current.Properties["NewLmsVersion"] = "0";

                    using (var db = new ZalrazoEntity(Config.GetValue("EntityName")))
                    {
                        var foundInDbBooks = db.Books.ToList();

                        List<int> bookIdsFoundInJson = new List<int>();

                        List<int> pendingBookIds = new List<int>();

                        string mybookspath = _appdataPath + "\\" + _siteName + "\\mybooks";

                        foreach (XmlNode book in roots)
                        {
                            var status = book.SelectSingleNode("status").InnerText;
                            var bookId = Convert.ToInt32(book.SelectSingleNode("_id").InnerText);

                            // Duplicate ids after the first occurrence are ignored.
                            if (bookIdsFoundInJson.Contains(bookId)) continue;

                            // Inactive books: pending ones are recorded and hidden later, and
                            // every other status is left unrecorded so the final step deletes it.
                            if (status != "active")
                            {
                                if (status == "pending")
                                {
                                    pendingBookIds.Add(bookId);
                                    bookIdsFoundInJson.Add(bookId);
                                }

                                continue;
                            }

                            #region Downloading logic for each book

                            try
                            {
                                // if this book is found in DB, unhide it
                                var bookInDb = foundInDbBooks.Where(b => b.BookId == bookId).FirstOrDefault();
                                UnhideBook(db, bookInDb);

                                // record this book is found from the json
                                bookIdsFoundInJson.Add(bookId);

                                var version = Convert.ToInt32(book.SelectSingleNode("version").InnerText);

                                var isBookInDb = bookInDb != null;

                                var expiry = book.SelectSingleNode("expiry").InnerText;
                                DateTime expiryDate;
                                if (!DateTime.TryParse(expiry, out expiryDate))
                                    expiryDate = DateTime.Today.AddYears(1);

                                // if book exists in DB but expiry date is different, we will only update the expiry date
                                var hasDifferentExpiryDate = isBookInDb && (!bookInDb.ExpiryDate.HasValue || DateTime.Compare(bookInDb.ExpiryDate.Value, expiryDate) != 0);
                                if (isBookInDb && hasDifferentExpiryDate)
                                {
                                    Log.Instance.Info("Begin updating book details of book id: " + bookId);

                                    UpdateBookInfo(db, bookInDb, mybookspath, book, expiryDate);

                                    Log.Instance.Info(bookId + " is updated successfully.");
                                }

                                if (isBookInDb && string.IsNullOrEmpty(bookInDb.Publisher))
                                {
                                    // A missing publisher is filled from the pubs entry whose _id
                                    // equals pub__id. A pub__id of 0 or less leaves it empty.
                                    var pubId = Convert.ToInt32(book.SelectSingleNode("pub__id").InnerText);
                                    if (pubId > 0)
                                    {
                                        // The publisher name is set before UpdateBookInfo, so the
                                        // SaveChanges inside that call also persists it.
                                        bookInDb.Publisher = publisherRoots.Where(n => Convert.ToInt32(n.SelectSingleNode("_id").InnerText) == pubId).FirstOrDefault().SelectSingleNode("name").InnerText;

                                        Log.Instance.Info("Begin updating book details of book id: " + bookId);

                                        UpdateBookInfo(db, bookInDb, mybookspath, book, expiryDate);

                                        Log.Instance.Info(bookId + " is updated successfully.");
                                    }
                                }

                                // get the version of local epub and compare it with the version from zalraZo JSON data
                                int localEpubVersion = 0;
                                bool hasLocalEpub = HasLocalEpub(bookInDb, out localEpubVersion);
                                if (hasLocalEpub && localEpubVersion > bookInDb.Version)
                                {
                                    version = localEpubVersion;
                                }

                                // For example, cat__id "7" with cats {"7":"Science"} gives
                                // "Science". An id that is not in cats gives "Other".
                                var bookCategory = cats.ContainsKey(book.SelectSingleNode("cat__id").InnerText) ? cats[book.SelectSingleNode("cat__id").InnerText] : "Other";
                                var previewDir = book.SelectSingleNode("cname").InnerText;

                                // PreviewDir is filled only when empty. An existing value is never
                                // replaced here, and it is saved at once.
                                if (isBookInDb && string.IsNullOrEmpty(bookInDb.PreviewDir))
                                {
                                    bookInDb.PreviewDir = previewDir;
                                    bookInDb.UpdateDate = DateTime.Now;
                                    db.Entry(bookInDb).State = EntityState.Modified;
                                    db.SaveChanges();
                                }

                                // Samples is always kept in sync for an existing row, including a
                                // change to an empty value. It is saved at once.
                                var newSample = book.SelectSingleNode("samples").InnerText;
                                if (isBookInDb && bookInDb.Samples != newSample)
                                {
                                    bookInDb.Samples = newSample;
                                    bookInDb.UpdateDate = DateTime.Now;
                                    db.Entry(bookInDb).State = EntityState.Modified;
                                    db.SaveChanges();
                                }

                                bool bookCoverIsSaved = BookCoverIsSaved(book, mybookspath);
                                // This branch handles up-to-date books that need no download: only
                                // changed metadata is written, and the book is skipped afterwards.
                                if (isBookInDb && bookCoverIsSaved && bookInDb.Version >= version)
                                {
                                    // book is already saved, as long as some data from the JSON is different then need to update the database
                                    var dataChanged = false;

                                    var title = book.SelectSingleNode("title").InnerText;
                                    if (!string.IsNullOrEmpty(title) && bookInDb.Title != title)
                                    {
                                        bookInDb.Title = title;
                                        dataChanged = true;
                                    }

                                    var description = book.SelectSingleNode("description").InnerText;
                                    if (!string.IsNullOrEmpty(description) && bookInDb.Description != description)
                                    {
                                        bookInDb.Description = description;
                                        dataChanged = true;
                                    }

                                    var author = book.SelectSingleNode("author").InnerText;
                                    if (!string.IsNullOrEmpty(author) && bookInDb.Author != author)
                                    {
                                        bookInDb.Author = author;
                                        dataChanged = true;
                                    }

                                    var isbn = book.SelectSingleNode("isbn").InnerText;
                                    if (!string.IsNullOrEmpty(isbn) && bookInDb.Isbn != isbn)
                                    {
                                        bookInDb.Isbn = isbn;
                                        dataChanged = true;
                                    }

                                    // Page count and collection sequence are always taken from the
                                    // JSON, even when they are zero. The text fields above are
                                    // taken only when non-empty.
                                    var pageCount = Convert.ToInt32(book.SelectSingleNode("pg_cnt").InnerText);
                                    if (bookInDb.PageCount != pageCount)
                                    {
                                        bookInDb.PageCount = pageCount;
                                        dataChanged = true;
                                    }

                                    var chapterCollectionName = book.SelectSingleNode("collection").InnerText;
                                    if (!string.IsNullOrEmpty(chapterCollectionName) && bookInDb.ChapterCollectionName != chapterCollectionName)
                                    {
                                        bookInDb.ChapterCollectionName = chapterCollectionName;
                                        dataChanged = true;
                                    }

                                    if (!string.IsNullOrEmpty(bookCategory) && bookInDb.Category != bookCategory)
                                    {
                                        bookInDb.Category = bookCategory;
                                        dataChanged = true;
                                    }

                                    var collectionSequence = Convert.ToInt32(book.SelectSingleNode("collection_seq").InnerText);
                                    if (bookInDb.CollectionSequence != collectionSequence)
                                    {
                                        bookInDb.CollectionSequence = collectionSequence;
                                        dataChanged = true;
                                    }

                                    var sizeInKB = Convert.ToInt32(book.SelectSingleNode("actual_kb").InnerText);
                                    // The size is filled only when it is missing, or when it is 0
                                    // or less and the new value is positive. For example, stored 0
                                    // and new 120 gives 120, stored 80 and new 120 stays 80, and a
                                    // missing size takes even 0.
                                    if (!bookInDb.SizeInKB.HasValue || (bookInDb.SizeInKB.Value <= 0 && sizeInKB > 0))
                                    {
                                        bookInDb.SizeInKB = sizeInKB;
                                        dataChanged = true;
                                    }

                                    var language = book.SelectSingleNode("language").InnerText;
                                    if (!string.IsNullOrEmpty(language) && bookInDb.Language != language)
                                    {
                                        bookInDb.Language = language;
                                        dataChanged = true;
                                    }

                                    // Saved only when at least one field changed, so an unchanged
                                    // book costs no database write.
                                    if (dataChanged)
                                    {
                                        bookInDb.UpdateDate = DateTime.Now;
                                        db.Entry(bookInDb).State = EntityState.Modified;
                                        db.SaveChanges();
                                    }

                                    continue;
                                }

                                // Reached only for new books, books with a newer version or books
                                // without a valid cover.
                                if (bookId == UserSettingsManager.OlfBookId)
                                    Application.Current.Properties["NewLmsVersion"] = version.ToString();

                                // previewDir is passed here, so PrepareTempBook sets PreviewDir
                                // and possibly EbaTitle.
                                Book tempBook = PrepareTempBook(mybookspath, book, bookId, version, expiryDate, bookCategory, previewDir);

                                UpdateDatabase(db, tempBook, bookInDb);
                            }
                            catch (Exception ex)
                            {

                                Log.Instance.Error(ex, "Exception in the for loop of GetDataFromMyBooks() in Outpost.cs in Utilities. bookId = " + bookId);

                                if (pendingBookIds.Contains(bookId)) pendingBookIds.Remove(bookId);
                                continue;
                            }

                            #endregion
                        }

                        // hide pending books
                        HidePendingBooks(db, pendingBookIds);

                        // delete books that exist in DB but not found in the JSON
                        DeleteSavedBooksNotFoundInJson(db, bookIdsFoundInJson);

                        // A single save for the new rows, the upserts, the hidden pending books
                        // and the deleted books. The per-book saves above have already written
                        // their own changes.
                        db.SaveChanges();
                    }
                }

                Log.Instance.Info("Extraction is completed successfully.");
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex, "Exception at GetDataFromMyBooks() in Outpost.cs in Utilities.");
            }
        }

        /// <summary>
        /// Removes duplicate book nodes from the list it is given and returns that same list. For
        /// each _id it keeps the node with the latest expiry that is not before today. On an
        /// exception no node is removed, because the removals happen only after the loop.
        /// </summary>
        private List<XmlNode> FilterOutDuplicates(List<XmlNode> books)
        {
            try
            {
                // group by book id
                List<IGrouping<string, XmlNode>> groupsByid = books.GroupBy(b => b.SelectSingleNode("_id").InnerText).ToList<IGrouping<string, XmlNode>>();

                // get the groups that have at least 2 nodes
                List<IGrouping<string, XmlNode>> groupsWithAtLeastTwoNodes = groupsByid.Where(g => g.Count() > 1).ToList<IGrouping<string, XmlNode>>();

                // no duplicates
                if (groupsWithAtLeastTwoNodes.Count == 0) return books;

                // prepare for a list of duplicate nodes to be removed later
                List<XmlNode> deleteBooks = new List<XmlNode>();

                // looping all groups with at least 2 nodes
                foreach (IGrouping<string, XmlNode> groupById in groupsWithAtLeastTwoNodes)
                {
                    // for each group (same id), find the one with the most future expiry date
                    DateTime maxExpDate = DateTime.Today;
                    // Trace with expiries yesterday, today+10 and today+5: yesterday is dropped
                    // because it is before today; today+10 becomes the max; today+5 is dropped. If
                    // every expiry is past, every node of the id is dropped.
                    XmlNode maxExpDateNode = null;
                    foreach (XmlNode book in groupById)
                    {
                        // An expiry that cannot be parsed always gets the node dropped.
                        var expireDateStr = book.SelectSingleNode("expiry").InnerText;
                        DateTime expiryDate;
                        if (!DateTime.TryParse(expireDateStr, out expiryDate))
                        {
                            deleteBooks.Add(book);
                        }
                        else
                        {
                            // A strictly earlier date is dropped. An equal or later date takes
                            // over, and the node held before is dropped, so among equal dates the
                            // last one wins.
                            if (DateTime.Compare(maxExpDate, expiryDate) > 0)
                            {
                                deleteBooks.Add(book);
                            }
                            else
                            {
                                maxExpDate = expiryDate;
                                if (maxExpDateNode != null) deleteBooks.Add(maxExpDateNode);
                                maxExpDateNode = book;
                            }
                        }
                    }
                }

                foreach (XmlNode node in deleteBooks)
                {
                    books.Remove(node);
                }
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex, "Exception at FilterOutDuplicates() in Outpost.cs in Utilities.");
            }
            
            return books;
        }

        /// <summary>
        /// Builds a category id to name dictionary. A repeated id makes Add throw; the catch logs
        /// it and returns only the categories read before the repeat.
        /// </summary>
        private Dictionary<string, string> GetBookCategories(List<XmlNode> categoryNodes)
        {
            Dictionary<string, string> cats = new Dictionary<string, string>();
            try
            {
                foreach (XmlNode n in categoryNodes)
                {
                    var catid = n.SelectSingleNode("_id").InnerText;
                    var catname = n.SelectSingleNode("name").InnerText;
                    cats.Add(catid, catname);
                }
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex, "Exception at GetBookCategories() in Outpost.cs in Utilities");
            }

            return cats;
        }

        /// <summary>
        /// Clears IsHidden on a found, hidden book and marks it modified without saving. A null or
        /// visible book is left alone.
        /// </summary>
        private void UnhideBook(ZalrazoEntity db, Book book)
        {
            if (book == null || !book.IsHidden) return;
            book.IsHidden = false;
            db.Entry(book).State = EntityState.Modified;
        }

        /// <summary>
        /// Copies title, collection, text fields, page count, cover and expiry from the JSON node
        /// onto the tracked row, then saves at once. This SaveChanges also persists any pending
        /// change on the same context, such as an unhide.
        /// </summary>
        private void UpdateBookInfo(ZalrazoEntity db, Book bookInDb, String mybookspath, XmlNode book, DateTime expiryDate)
        {
            var title = book.SelectSingleNode("title").InnerText;
            if (bookInDb.Title != title)
                bookInDb.Title = title;

            var chapterCollectionName = book.SelectSingleNode("collection").InnerText;
            if (bookInDb.ChapterCollectionName != chapterCollectionName)
                bookInDb.ChapterCollectionName = chapterCollectionName;

            var description = book.SelectSingleNode("description").InnerText;
            // The condition is true whenever the new value is empty or different, so an empty
            // value in the JSON clears the stored description. Author and ISBN below follow the
            // same pattern.
            if (string.IsNullOrEmpty(description) || bookInDb.Description != description)
                bookInDb.Description = description;

            var author = book.SelectSingleNode("author").InnerText;
            if (string.IsNullOrEmpty(author) || bookInDb.Author != author)
                bookInDb.Author = author;

            var isbn = book.SelectSingleNode("isbn").InnerText;
            if (string.IsNullOrEmpty(isbn) || bookInDb.Isbn != isbn)
                bookInDb.Isbn = isbn;

            var pageCount = Convert.ToInt32(book.SelectSingleNode("pg_cnt").InnerText);
            if (bookInDb.PageCount != pageCount)
                bookInDb.PageCount = pageCount;

            var cover_slot = book.SelectSingleNode("cover_slot").InnerText;
            // cover_slot takes priority over thumbnail. The cover's file name is the last "/"
            // segment, for example "/img/b/c12.png" gives "c12.png".
            var thumbnail = String.IsNullOrEmpty(cover_slot) ? book.SelectSingleNode("thumbnail").InnerText : cover_slot;
            var thumbnailArray = thumbnail.Split('/');
            var fileName = thumbnailArray[thumbnailArray.Length - 1];
            // A new cover is downloaded only when the name is a plain file name and differs from
            // the stored ImageUrl. Unlike PrepareTempBook, this downloads the thumbnail URL
            // itself, not the mid-size variant.
            if (IsPlainFileName(fileName) && bookInDb.ImageUrl != fileName)
            {
                var url = _domainUrl + thumbnail;
                var bookCoverDownloadPath = mybookspath + "\\" + fileName;

                Web.DownloadFile(_client, url, bookCoverDownloadPath);

                // delete old cover if it exists
                var oldBookCoverDownloadPath = mybookspath + "\\" + bookInDb.ImageUrl;
                // An empty ImageUrl points this path at the mybooks folder itself. File.Exists is
                // false for a directory, so nothing is deleted.
                if (File.Exists(oldBookCoverDownloadPath))
                {
                    try
                    {
                        File.Delete(oldBookCoverDownloadPath);
                    }
                    catch (Exception ex) { }
                }

                bookInDb.ImageUrl = fileName;
            }

            // The expiry is assigned when it was missing or differs.
            if (!bookInDb.ExpiryDate.HasValue || DateTime.Compare(bookInDb.ExpiryDate.Value, expiryDate) != 0)
                bookInDb.ExpiryDate = expiryDate;

            db.Entry(bookInDb).State = EntityState.Modified;
            db.SaveChanges();
        }

        /// <summary>
        /// Removes from the context every saved book whose id is not in bookIdsFoundInJson,
        /// together with its extracted folder and cover file. The caller must call SaveChanges
        /// afterwards.
        /// </summary>
        private static void DeleteSavedBooksNotFoundInJson(ZalrazoEntity db, List<int> bookIdsFoundInJson)
        {
            // Built from the same config keys as _appdataPath and _siteName, because this static
            // method cannot read the instance fields.
            string sitePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\" + Config.GetValue("AppFolderName") + "\\" + Config.GetValue("CurrentSiteName");
            bookIdsFoundInJson.Sort();
            // The list's Contains is translated into a query filter, so the selection happens in
            // the database.
            List<Book> removingBooks = db.Books.Where(b => !bookIdsFoundInJson.Contains(b.BookId)).ToList<Book>();
            
            var removingBookIds = removingBooks.Select<Book, int>(b => b.BookId).OrderBy<int, int>(b => b).ToList<int>();
            Log.Instance.Info("Book ids found in local database but not in mybooks.json to be deleted: " + string.Join(", ", removingBookIds));

            foreach (Book book in removingBooks)
            {
                // Only books that have an EbaTitle have a title folder to remove.
                bool deleteEbaTitle = !string.IsNullOrEmpty(book.EbaTitle);

                // This is the two-character folder, so deleting it removes every preview directory
                // stored under that folder name.
                string ebatitlePath = sitePath + "\\ebatitle\\" + book.EbaTitle;

                string coverPath = sitePath + "\\mybooks\\" + book.ImageUrl;
                var coverFileExists = File.Exists(coverPath);

                if (deleteEbaTitle && Directory.Exists(ebatitlePath))
                    Helper.DeleteDirectoriesAsync(ebatitlePath, true);

                if (coverFileExists)
                {
                    try
                    {
                        File.Delete(coverPath);
                    }
                    catch (Exception ex) { }
                }

                // Only marks the row for deletion. The caller's SaveChanges removes it.
                db.Books.Remove(book);
            }
            Log.Instance.Info("Books found in local database but not in mybooks.json are deleted successfully.");
        }

        /// <summary>
        /// Marks every saved book whose id is pending as hidden and stamps UpdateDate without
        /// saving. Pending ids with no row are ignored.
        /// </summary>
        private static void HidePendingBooks(ZalrazoEntity db, List<int> pendingBookIds)
        {
            pendingBookIds.Sort();
            Log.Instance.Info("Begin hiding pending book with ids: " + string.Join(", ", pendingBookIds));
            
            // Pending ids are sorted before logging. Selection uses Contains, so the order has no
            // effect on which rows match.
            List<Book> pendingBooks = db.Books.Where(b => pendingBookIds.Contains(b.BookId)).ToList<Book>();
            foreach (Book book in pendingBooks)
            {
                book.IsHidden = true;
                book.UpdateDate = DateTime.Now;
                db.Entry(book).State = EntityState.Modified;
            }
            Log.Instance.Info("Pending books are hidden successfully.");
        }

        /// <summary>
        /// True only when the cover file exists in mybooks and IsValidImage accepts it. That check
        /// may replace an oversized file. Any exception gives false, which makes the book be
        /// prepared and downloaded again.
        /// </summary>
        private bool BookCoverIsSaved(XmlNode book, string mybookspath)
        {
            var result = false;
            try
            {
                var cover_slot = book.SelectSingleNode("cover_slot").InnerText;
                var thumbnail = String.IsNullOrEmpty(cover_slot) ? book.SelectSingleNode("thumbnail").InnerText : cover_slot;
                // Path.GetFileName on the URL path, for example "/img/c12.png" gives "c12.png".
                // This matches the file name PrepareTempBook saves under.
                var fileName = Path.GetFileName(thumbnail);
                var downloadPath = mybookspath + "\\" + fileName;
                result = File.Exists(downloadPath) && IsValidImage(thumbnail, downloadPath, fileName);
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex, "Exception at BookCoverIsSaved() of Outpost.cs.");
            }
            return result;
        }

        /// <summary>
        /// Accepts a local cover of at most 500×500 pixels. A larger image is deleted and replaced
        /// with the server's mid-size variant. A file that cannot be loaded as an image gives
        /// false.
        /// </summary>
        private bool IsValidImage(string thumbnail, string downloadPath, string fileName)
        {
            try
            {
                using (System.Drawing.Image image = System.Drawing.Image.FromFile(downloadPath))
                {
                    // The image is disposed when the using block ends, which releases the file so
                    // it can be deleted below.
                    if (image.Width <= 500 && image.Height <= 500)
                        return true;
                }
                File.Delete(downloadPath);

                var url = _domainUrl + thumbnail;
                var postfix = ".tn." + fileName + ".mid.jpg";
                // For example, thumbnail "/img/c12.png" becomes
                // "<domain>/img/.tn.c12.png.mid.jpg". String.Replace changes every occurrence of
                // the file name in the URL.
                var midUrl = url.Replace(fileName, postfix);

                Web.DownloadFile(_client, midUrl, downloadPath);

                // Returns true after the download without checking the size of the new file.
                return true;
            }
            catch (Exception ex)
            {
                // A load or download error counts as a missing cover, so the caller rebuilds the
                // book.
                return false;
            }
        }

        /// <summary>
        /// Builds a detached Book from the JSON node and downloads its cover as a side effect.
        /// Publisher, Bookmarked, HasNewerVersionToDownload, IsHidden and the dates are left for
        /// UpdateDatabase.
        /// </summary>
        private Book PrepareTempBook(string mybookspath, XmlNode book, int bookId, int version, DateTime expiryDate, string bookCategory, string previewDir = "")
        {
            var title = book.SelectSingleNode("title").InnerText;

            var chapterCollectionName = book.SelectSingleNode("collection").InnerText;

            var description = book.SelectSingleNode("description").InnerText;

            var cover_slot = book.SelectSingleNode("cover_slot").InnerText;
            var author = book.SelectSingleNode("author").InnerText;
            var isbn = book.SelectSingleNode("isbn").InnerText;

            var pageCount = Convert.ToInt32(book.SelectSingleNode("pg_cnt").InnerText);

            var collectionSequence = Convert.ToInt32(book.SelectSingleNode("collection_seq").InnerText);

            var sizeInKB = Convert.ToInt32(book.SelectSingleNode("actual_kb").InnerText);

            var samples = book.SelectSingleNode("samples").InnerText;

            // cover_slot takes priority over thumbnail, the same rule as in BookCoverIsSaved and
            // UpdateBookInfo.
            var thumbnail = String.IsNullOrEmpty(cover_slot) ? book.SelectSingleNode("thumbnail").InnerText : cover_slot;
            var fileName = Path.GetFileName(thumbnail);
            var url = _domainUrl + thumbnail;
            var postfix = ".tn." + fileName + ".mid.jpg";
            // The mid-size variant is requested, and the file is saved under the plain name, which
            // is also stored in ImageUrl. An empty file name downloads the bare URL.
            var midUrl = String.IsNullOrEmpty(fileName) ? url : url.Replace(fileName, postfix);
            var downloadPath = mybookspath + "\\" + fileName;
            Web.DownloadFile(_client, midUrl, downloadPath);

            Book tempBook = new Book()
            {
                BookId = bookId,
                Title = title,
                ImageUrl = fileName,
                Version = version,
                PageCount = pageCount,
                ExpiryDate = expiryDate,
                ChapterCollectionName = chapterCollectionName,
                Category = bookCategory,
                CollectionSequence = collectionSequence,
                SizeInKB = sizeInKB,
                Samples = samples
            };

            // The first two characters of previewDir name the folder under ebatitle, for example
            // "ab1234" gives ebatitle\ab\ab1234. A previewDir shorter than two characters makes
            // Substring throw, and the caller's per-book catch handles it.
            if (!string.IsNullOrEmpty(previewDir))
            {
                var ebaTitle = previewDir.Substring(0, 2);
                var ebaPath = _appdataPath + "\\" + _siteName + "\\ebatitle\\" + ebaTitle + "\\" + previewDir;
                var browseFilePath = ebaPath + "\\" + "browse.html";

                // EbaTitle is set only when the book's browse.html is already on disk. PreviewDir
                // is set either way.
                if (Directory.Exists(ebaPath) && File.Exists(browseFilePath))
                {
                    tempBook.PreviewDir = previewDir;
                    tempBook.EbaTitle = ebaTitle;
                }
                else
                {
                    tempBook.PreviewDir = previewDir;
                }
            }

            // An empty description, author or ISBN is left null, so UpdateDatabase does not copy
            // an empty value over the stored one.
            if (!String.IsNullOrEmpty(description)) tempBook.Description = description;
            if (!String.IsNullOrEmpty(author)) tempBook.Author = author;
            if (!String.IsNullOrEmpty(isbn)) tempBook.Isbn = isbn;

            return tempBook;
        }

        /// <summary>
        /// Adds a new row, or copies tempBook onto the tracked row while keeping CreateDate and
        /// Publisher. Nothing is saved here, and errors are logged together with tempBook as JSON.
        /// </summary>
        private static void UpdateDatabase(ZalrazoEntity db, Book tempBook, Book bookInDb)
        {
            try
            {
                var timeNow = DateTime.Now;

                // A new row starts visible, not bookmarked and without a newer-version flag, with
                // CreateDate and UpdateDate set to the same moment.
                if (bookInDb == null)
                {
                    tempBook.Bookmarked = false;
                    tempBook.HasNewerVersionToDownload = false;
                    tempBook.IsHidden = false;
                    tempBook.CreateDate = timeNow;
                    tempBook.UpdateDate = timeNow;
                    db.Books.Add(tempBook);
                }
                else
                {
                    // PrepareTempBook never sets Publisher, so the else branch copies the stored
                    // publisher into tempBook. The property copy below then keeps it.
                    if (!string.IsNullOrEmpty(tempBook.Publisher) && bookInDb.Publisher != tempBook.Publisher) bookInDb.Publisher = tempBook.Publisher;
                    else if (!string.IsNullOrEmpty(bookInDb.Publisher) && string.IsNullOrEmpty(tempBook.Publisher)) tempBook.Publisher = bookInDb.Publisher;

                    // update book in DB, need to keep its creation date though
                    tempBook.CreateDate = bookInDb.CreateDate;
                    // CreateDate is copied from bookInDb before this call, so the copy writes back
                    // the original value.
                    Helper.CopyPropertiesTo<Book, Book>(tempBook, bookInDb);
                    // Set after the copy so these values are the ones that stay on bookInDb. An
                    // updated row is always flagged as having a newer version to download.
                    bookInDb.HasNewerVersionToDownload = true;
                    bookInDb.UpdateDate = timeNow;
                    db.Entry(bookInDb).State = EntityState.Modified;
                }
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex, "Exception at UpdateDatabase() of Outpost.cs. tempBook (in JSON format):" + JsonConvert.SerializeObject(tempBook));
            }
        }

        /// <summary>
        /// Loads the book by id in a new context and applies the rules of the Book overload. An
        /// unknown id gives false and version 0.
        /// </summary>
        public bool HasLocalEpub(int bookId, out int maxFileVersion)
        {
            using (var db = new ZalrazoEntity(Config.GetValue("EntityName")))
            {
                Book book = db.Books.Find(bookId);
                return HasLocalEpub(book, out maxFileVersion);
            }
        }

        /// <summary>
        /// Looks in the offline books folder for
        /// "&lt;folder&gt;\&lt;bookId&gt;-&lt;version&gt;-&lt;role&gt;.epub3", falling back to
        /// "-all.epub3" when no file for the role exists. maxFileVersion is the highest version
        /// found. Returns true when it is not below the installed version. A missing folder
        /// setting, a missing folder or a null book gives false.
        /// </summary>
        public bool HasLocalEpub(Book book, out int maxFileVersion)
        {
            maxFileVersion = 0;

            var optionsVm = UserSettingsManager.GetUserSettings();
            bool hasOfflineBooksIntallationsFolderPathSet = optionsVm != null && !string.IsNullOrEmpty(optionsVm.OfflineBooksIntallationsFolderPath);
            // maxFileVersion is already 0 on these early returns.
            if (!hasOfflineBooksIntallationsFolderPathSet || book == null)
                return false;

            var currentInstalledVersion = book.Version;

            var userRole = Config.GetValue("LoginUserRole");

            var offlineBooksIntallationsFolderPath = optionsVm.OfflineBooksIntallationsFolderPath;
            if (string.IsNullOrEmpty(offlineBooksIntallationsFolderPath))
                return false;

            if (!Directory.Exists(offlineBooksIntallationsFolderPath))
                return false;

            // The "-" after the id keeps book 12 from matching files of book 120.
            var prefix = offlineBooksIntallationsFolderPath + "\\" + book.BookId + "-";
            // The role is read from Config. No role gives the suffix "-all.epub3".
            var suffix = (string.IsNullOrEmpty(userRole) ? "-all" : "-" + userRole) + ".epub3";

            var files = new List<string>(Directory.GetFiles(offlineBooksIntallationsFolderPath));
            var filesForUser = files.Where(f => f.StartsWith(prefix) && f.EndsWith(suffix)).ToList();
            // For example, role "teacher" with only 12-5-all.epub3 on disk: no "-teacher" file
            // matches, so the search runs again with "-all.epub3" and finds it.
            if (filesForUser.Any() == false && suffix != "-all.epub3")
            {
                suffix = "-all.epub3";
                filesForUser = files.Where(f => f.StartsWith(prefix) && f.EndsWith(suffix)).ToList();
            }

            maxFileVersion = GetMaxFileVersion(prefix, suffix, filesForUser);

            // For example, files 12-3 and 12-5 with installed version 4 give max 5 and true. With
            // no files, max is 0 and the result is true only when the installed version is 0 or
            // less.
            return maxFileVersion >= currentInstalledVersion;
        }

        /// <summary>
        /// Returns the largest integer found between prefix and suffix in the paths. Names that do
        /// not parse, and negative numbers, are skipped. An empty list gives 0.
        /// </summary>
        private static int GetMaxFileVersion(string prefix, string suffix, List<string> filePaths)
        {
            int maxFileVersion = 0;

            foreach (var f in filePaths)
            {
                int ver;
                // For example, "D:\b\12-5-all.epub3" with prefix "D:\b\12-" and suffix
                // "-all.epub3" leaves "5".
                var verStr = f.Replace(prefix, "").Replace(suffix, "");
                if (!int.TryParse(verStr, out ver))
                    continue;

                // Equal or larger versions replace the current max, so the result is the largest
                // one.
                if (ver < maxFileVersion)
                    continue;

                maxFileVersion = ver;
            }

            return maxFileVersion;
        }

        /// <summary>
        /// Installs a book from the offline folder instead of downloading it. The server supplies
        /// only the expected file name and the browse page. The highest matching local epub3 is
        /// extracted with the book password, checked, and browse.html is written. The out values
        /// describe where the book went.
        /// </summary>
        public bool InstallBookFromLocalDrive(int bookId, CancellationTokenSource ct, BookInfoObject bookObject, out string ebatitle, out string previewDir, out int version)
        {
            ebatitle = string.Empty;
            previewDir = string.Empty;
            version = 0;

            Log.Instance.Info("Begin installing book from local drive. Book id = " + bookId);

            try
            {
                string urlGetDownloadFile = _domainUrl + "/cos/o.x?c=/" + _siteName + "/ebook&func=download&bid=" + bookId;
                // Only the name of the file the server would send is fetched. It decides
                // previewDir and the two-character folder.
                string downloadedZipFileName = Web.GetDownloadFileName(_client, urlGetDownloadFile);
                if (string.IsNullOrEmpty(downloadedZipFileName))
                    return false;

                if (!IsPlainFileName(downloadedZipFileName))
                {
                    Log.Instance.Info("Download file name is invalid: " + downloadedZipFileName);
                    return false;
                }

                var optionsVm = UserSettingsManager.GetUserSettings();
                var userRole = Config.GetValue("LoginUserRole");

                var offlineBooksIntallationsFolderPath = optionsVm.OfflineBooksIntallationsFolderPath;

                var prefix = offlineBooksIntallationsFolderPath + "\\" + bookId + "-";
                var suffix = (string.IsNullOrEmpty(userRole) ? "-all" : "-" + userRole) + ".epub3";

                var files = Directory.GetFiles(offlineBooksIntallationsFolderPath);
                var filesForUser = files.Where(f => f.StartsWith(prefix) && f.EndsWith(suffix)).ToList();
                if (filesForUser.Any() == false && suffix != "-all.epub3")
                {
                    suffix = "-all.epub3";
                    filesForUser = files.Where(f => f.StartsWith(prefix) && f.EndsWith(suffix)).ToList();
                }

                // The out version is the highest local file version. With no matching file it is
                // 0, and the path below names a file that does not exist, so extraction fails.
                version = GetMaxFileVersion(prefix, suffix, filesForUser);

                // For example, prefix "D:\b\12-", version 5 and suffix "-all.epub3" give
                // "D:\b\12-5-all.epub3".
                string srcDownloadedZipFile = prefix + version + suffix;

                // The preview folder is the server's file name without ".epub3", for example
                // "ab1234.epub3" gives "ab1234".
                previewDir = downloadedZipFileName.Replace(".epub3", "");
                if (!IsPlainFileName(previewDir))
                {
                    Log.Instance.Info("Preview folder name is invalid: " + previewDir);
                    return false;
                }

                string urlGetBrowse = _domainUrl + "/book/id/" + bookId;
                string browseHtml = Web.DownloadHtml(_client, urlGetBrowse);
                if (string.IsNullOrEmpty(browseHtml))
                {
                    Log.Instance.Info("browse.html is empty");
                    return false;
                }

                // The browse page must mention previewDir. This ties the local file to the book
                // the server describes.
                if (!browseHtml.Contains(previewDir))
                {
                    Log.Instance.Info("browse.html is wrong");
                    return false;
                }

                // IsPlainFileName already accepted previewDir, so these two characters cannot
                // contain a path separator. A previewDir shorter than two characters throws and
                // reaches the catch.
                ebatitle = previewDir.Substring(0, 2);
                if (!IsPlainFileName(ebatitle))
                {
                    Log.Instance.Info("Title folder name is invalid: " + ebatitle);
                    return false;
                }

                string ebaTitlePath = _appdataPath + "\\" + _siteName + "\\ebatitle\\" + ebatitle;
                Directory.CreateDirectory(ebaTitlePath);

                // deleteZip is false, so the source epub3 in the offline folder stays. The token
                // selects the cancellable progress handler (0–98).
                bool unzipSuccessful = ExtractPackage(ebaTitlePath, srcDownloadedZipFile, false, true, false, _epubPassword, bookObject, ct);
                if (!unzipSuccessful)
                {
                    // On an extraction failure, including cancellation, the whole two-character
                    // folder is removed.
                    if (Directory.Exists(ebaTitlePath))
                    {
                        try
                        {
                            Directory.Delete(ebaTitlePath, true);
                        }
                        catch (Exception ex)
                        {
                            Log.Instance.Error(ex, "Failed to delete the directory when failed to extract epub.");
                        }
                    }

                    return false;
                }

                // When the check fails, the source epub3 in the offline folder and the extracted
                // preview folder are deleted.
                if (!ValidateEpubFiles(ebaTitlePath + "\\" + previewDir))
                {
                    if (Directory.Exists(ebaTitlePath))
                    {
                        try
                        {
                            if (File.Exists(srcDownloadedZipFile)) File.Delete(srcDownloadedZipFile);
                            var ebaTitleEpubPath = ebaTitlePath + "\\" + previewDir;
                            if (Directory.Exists(ebaTitleEpubPath)) Directory.Delete(ebaTitleEpubPath, true);
                        }
                        catch (Exception ex)
                        {
                            Log.Instance.Error(ex, "Failed to delete the directory when failed to validate epub files.");
                        }
                    }

                    return false;
                }

                // Adds a script defining doc_origin as an empty string just before </head>. A page
                // without </head> is saved unchanged.
                string replaced = browseHtml.Replace("</head>", "<script>var doc_origin = \"\";</script></head>");

                string browsePath = ebaTitlePath + "\\" + previewDir + "\\browse.html";

                File.WriteAllText(browsePath, replaced);

                Log.Instance.Info("Book is installed successfully from local drive. Book id = " + bookId);
                // Progress is set to 100 only after browse.html has been written.
                bookObject.DownloadProgress = 100;
                return true;
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex, "Exception at InstallBookFromLocalDrive() of Outpost.cs. Book id = " + bookId);
                return false;
            }
        }

        #region OLF

        /// <summary>
        /// Downloads the book named by bookId, sending the caller's version and olfmsg. When the
        /// server answers with "same.txt", only that file is fetched and isSameVersion is set.
        /// Otherwise the package is downloaded, extracted with the book password, checked, and
        /// browse.html is written. patch true keeps the existing title folder, and extraction
        /// overwrites files in it.
        /// </summary>
        public bool DownloadLmsDashboard(int bookId, int version, string olfmsg, out string ebatitle, out string previewDir, out bool isSameVersion, bool patch = false)
        {
            ebatitle = string.Empty;
            previewDir = string.Empty;
            isSameVersion = false;

            try
            {
                // The same URL that reports the file name is used below to download the file.
                string urlGetDownloadFile = _domainUrl + "/cos/o.x?c=/" + _siteName + "/ebook&func=download&bid=" + bookId + "&myver=" + version + "&olfmsg=" + olfmsg;
                string downloadedZipFileName = Web.GetDownloadFileName(_client, urlGetDownloadFile);
                if (string.IsNullOrEmpty(downloadedZipFileName))
                    return false;

                if (!IsPlainFileName(downloadedZipFileName))
                {
                    Log.Instance.Info("Download file name is invalid: " + downloadedZipFileName);
                    return false;
                }

                // "same.txt" marks an unchanged version. The folder name then comes from the
                // book's regular download name, because same.txt itself has no useful first two
                // characters.
                if (downloadedZipFileName == "same.txt")
                {
                    Log.Instance.Info("Same version of LMS book is detected. Begin downloading same.txt");
                    string urlGetBookDownloadFile = _domainUrl + "/cos/o.x?c=/" + _siteName + "/ebook&func=download&bid=" + bookId;
                    string bookDownloadedZipFileName = Web.GetDownloadFileName(_client, urlGetBookDownloadFile);
                    // A null or one-character name throws here, and the outer catch returns false.
                    ebatitle = bookDownloadedZipFileName.Substring(0, 2);
                    if (!IsPlainFileName(ebatitle))
                    {
                        Log.Instance.Info("Title folder name is invalid: " + ebatitle);
                        ebatitle = string.Empty;
                        return false;
                    }

                    string sameEbaTitlePath = _appdataPath + "\\" + _siteName + "\\ebatitle\\" + ebatitle;
                    string sameFilePath = sameEbaTitlePath + "\\" + downloadedZipFileName;

                    if (!Directory.Exists(sameEbaTitlePath)) Directory.CreateDirectory(sameEbaTitlePath);

                    // The marker is saved as ebatitle\<folder>\same.txt. previewDir stays empty in
                    // this case.
                    Web.DownloadFile(_client, urlGetDownloadFile, sameFilePath);

                    Log.Instance.Info("same.txt is downloaded successfully.");

                    isSameVersion = true;
                    return true;
                }

                Log.Instance.Info("Begin downloading LMS book (book id " + UserSettingsManager.OlfBookId + @")");

                // Only the last extension is removed, for example "ab1234.epub" gives "ab1234".
                previewDir = Path.GetFileNameWithoutExtension(downloadedZipFileName);

                string urlGetBrowse = _domainUrl + "/book/id/" + bookId;
                string browseHtml = Web.DownloadHtml(_client, urlGetBrowse);
                if (string.IsNullOrEmpty(browseHtml))
                {
                    Log.Instance.Info("browse.html is empty");
                    return false;
                }

                if (!browseHtml.Contains(previewDir))
                {
                    Log.Instance.Info("browse.html is wrong");
                    return false;
                }

                // The folder is the first two characters of the file name, matching the two
                // characters of previewDir.
                ebatitle = downloadedZipFileName.Substring(0, 2);
                if (!IsPlainFileName(ebatitle) || !IsPlainFileName(previewDir))
                {
                    Log.Instance.Info("Title folder name is invalid: " + downloadedZipFileName);
                    return false;
                }

                string ebaTitlePath = _appdataPath + "\\" + _siteName + "\\ebatitle\\" + ebatitle;
                string downloadedZipFile = ebaTitlePath + "\\" + downloadedZipFileName;
                // Without patch, the whole title folder is replaced. With patch, existing files
                // stay and extraction overwrites them.
                if (!patch && Directory.Exists(ebaTitlePath))
                    Directory.Delete(ebaTitlePath, true);

                if (!Directory.Exists(ebaTitlePath)) Directory.CreateDirectory(ebaTitlePath);

                // The package is saved inside the title folder itself. ExtractPackage deletes it
                // after a successful extraction.
                Web.DownloadFile(_client, urlGetDownloadFile, downloadedZipFile);

                // unzip downloaded zip file
                bool unzipSuccessful = ExtractPackage(ebaTitlePath, downloadedZipFile, true, true, false, _epubPassword);
                // No book object is passed, so this extraction reports no progress and cannot be
                // cancelled. On failure the package and the preview folder are removed, and the
                // title folder stays.
                if (!unzipSuccessful)
                {
                    if (Directory.Exists(ebaTitlePath))
                    {
                        try
                        {
                            if (File.Exists(downloadedZipFile)) File.Delete(downloadedZipFile);
                            var ebaTitleEpubPath = ebaTitlePath + "\\" + previewDir;
                            if (Directory.Exists(ebaTitleEpubPath)) Directory.Delete(ebaTitleEpubPath, true);
                        }
                        catch (Exception ex)
                        {
                            Log.Instance.Error(ex, "Failed to delete the directory when failed to extract epub.");
                        }
                    }

                    return false;
                }

                if (!ValidateEpubFiles(ebaTitlePath + "\\" + previewDir))
                {
                    if (Directory.Exists(ebaTitlePath))
                    {
                        try
                        {
                            if (File.Exists(downloadedZipFile)) File.Delete(downloadedZipFile);
                            var ebaTitleEpubPath = ebaTitlePath + "\\" + previewDir;
                            if (Directory.Exists(ebaTitleEpubPath)) Directory.Delete(ebaTitleEpubPath, true);
                        }
                        catch (Exception ex)
                        {
                            Log.Instance.Error(ex, "Failed to delete the directory when failed to validate epub files.");
                        }
                    }

                    return false;
                }

                // The same doc_origin script injection as in the other install paths.
                string replaced = browseHtml.Replace("</head>", "<script>var doc_origin = \"\";</script></head>");

                string browsePath = ebaTitlePath + "\\" + previewDir + "\\browse.html";

                File.WriteAllText(browsePath, replaced);

                return true;
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex, "Exception at DownloadLmsDashboard() of Outpost.cs. Book id = " + bookId);
                return false;
            }
        }
        #endregion

        /// <summary>
        /// Downloads "&lt;previewDir&gt;.epub" for bookId into the title folder, then extracts it,
        /// encrypts its media, checks it and writes browse.html. bookObject must not be null,
        /// because it receives the progress updates. The out ebatitle is the two-character folder
        /// name, or empty when a step fails early.
        /// </summary>
        public bool DownloadBook(int bookId, CancellationTokenSource ct, BookInfoObject bookObject, string previewDir, out string ebatitle)
        {
            ebatitle = string.Empty;

            try
            {
                string url = _domainUrl + "/cos/o.x?c=/" + _siteName + "/ebook&func=download&bid=" + bookId;
                // The server file name is not asked for. The caller's previewDir decides the name,
                // for example "ab1234" gives "ab1234.epub".
                string downloadedZipFileName = previewDir + ".epub";
                if (string.IsNullOrEmpty(downloadedZipFileName))
                    return false;

                if (!IsPlainFileName(previewDir))
                {
                    Log.Instance.Info("Preview folder name is invalid: " + previewDir);
                    return false;
                }

                string urlGetBrowse = _domainUrl + "/book/id/" + bookId;
                string browseHtml = Web.DownloadHtml(_client, urlGetBrowse);
                if (string.IsNullOrEmpty(browseHtml))
                {
                    Log.Instance.Info("browse.html is empty");
                    return false;
                }

                if (!browseHtml.Contains(previewDir))
                {
                    Log.Instance.Info("browse.html is wrong");
                    return false;
                }

                // The same two characters as the first two of previewDir.
                ebatitle = downloadedZipFileName.Substring(0, 2);
                if (!IsPlainFileName(ebatitle))
                {
                    Log.Instance.Info("Title folder name is invalid: " + ebatitle);
                    ebatitle = string.Empty;
                    return false;
                }

                string ebaTitlePath = _appdataPath + "\\" + _siteName + "\\ebatitle\\" + ebatitle;
                if (!Directory.Exists(ebaTitlePath)) Directory.CreateDirectory(ebaTitlePath);

                string downloadedZipFile = ebaTitlePath + "\\" + downloadedZipFileName;
                // A leftover file with the same name is deleted through the async helper before
                // the new download is written.
                if (File.Exists(downloadedZipFile))
                {
                    Helper.DeleteFileAsync(downloadedZipFile);
                }

                // Blocks on the download task. The token and bookObject go to DownloadEpub, which
                // receives both.
                bool downloadSuccessful = Web.DownloadEpub(_client, url, downloadedZipFile, ct, bookObject).Result;
                if (!downloadSuccessful) return false;
                
                // No token is passed, so extraction uses the non-cancellable handler and moves
                // progress from 50 to 95. Cancellation applies only to the download step.
                bool unzipSuccessful = ExtractPackage(ebaTitlePath, downloadedZipFile, true, true, false, _epubPassword, bookObject);
                if (!unzipSuccessful)
                {
                    if (Directory.Exists(ebaTitlePath))
                    {
                        try
                        {
                            if (File.Exists(downloadedZipFile)) File.Delete(downloadedZipFile);
                            var ebaTitleEpubPath = ebaTitlePath + "\\" + previewDir;
                            if (Directory.Exists(ebaTitleEpubPath)) Directory.Delete(ebaTitleEpubPath, true);
                        }
                        catch (Exception ex)
                        {
                            Log.Instance.Error(ex, "Failed to delete the directory when failed to extract epub.");
                        }
                    }

                    return false;
                }

                // Media files are encrypted in place before the check. The check reads only
                // content.opf items and the spacer key.
                EncryptMediaFiles(ebaTitlePath);

                // 98 marks the end of extraction and encryption. 100 is set after browse.html is
                // written.
                bookObject.DownloadProgress = 98;

                // On a failed check, the epub file and the extracted preview folder are deleted,
                // and false is returned.
                var valid = ValidateEpubFiles(ebaTitlePath + "\\" + previewDir);
                if (!valid)
                {
                    if (Directory.Exists(ebaTitlePath))
                    {
                        try
                        {
                            if (File.Exists(downloadedZipFile)) File.Delete(downloadedZipFile);
                            var ebaTitleEpubPath = ebaTitlePath + "\\" + previewDir;
                            if (Directory.Exists(ebaTitleEpubPath)) Directory.Delete(ebaTitleEpubPath, true);
                        }
                        catch (Exception ex)
                        {
                            Log.Instance.Error(ex, "Failed to delete the directory when failed to validate epub files.");
                        }
                    }

                    return false;
                }

                // The same doc_origin script injection as in the other install paths.
                string replaced = browseHtml.Replace("</head>", "<script>var doc_origin = \"\";</script></head>");

                string browsePath = ebaTitlePath + "\\" + previewDir + "\\browse.html";

                File.WriteAllText(browsePath, replaced);

                bookObject.DownloadProgress = 100;
                return true;
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex, "Exception at DownloadBook() of Outpost.cs. Book id = " + bookId);
                return false;
            }
        }

        /// <summary>
        /// True for a single file name: not null or empty, with no character invalid in file names
        /// (this includes \ and /), and not "." or "..". For example, "ab" passes, while "..",
        /// "a/b" and "..\x" fail. Names are checked before they become path segments.
        /// </summary>
        private static bool IsPlainFileName(string name)
        {
            return !string.IsNullOrEmpty(name)
                && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
                && name != "."
                && name != "..";
        }

        /// <summary>
        /// Replaces each audio or video file under path with the bytes from Helper.EncryptFile. The
        /// first exception ends the loop and is logged, so files after it keep their original
        /// bytes.
        /// </summary>
        private void EncryptMediaFiles(string path)
        {
            try
            {                
                // The extension match is case-sensitive, so ".MP3" or ".Mp4" files are not picked
                // up.
                var files = Directory.EnumerateFiles(path, "*.*", SearchOption.AllDirectories)
                    .Where(s => s.EndsWith(".mp3") || s.EndsWith(".aac") || s.EndsWith(".ogg") || s.EndsWith(".mp4") || s.EndsWith(".ogv") || s.EndsWith(".webm")).ToList();

                for (int i = 0; i < files.Count; i++)
                {
                    var encryptedBytes = Helper.EncryptFile(files[i]);
                    File.WriteAllBytes(files[i], encryptedBytes);
                }
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex, "Exception at EncryptMediaFiles() of Outpost.cs. path = " + path);
            }
        }

        /// <summary>
        /// True when content.opf exists, decrypts with the key read from spacer8.gif, parses as
        /// XML, and every item href inside it names an existing non-empty file under OEBPS. Any
        /// exception gives false.
        /// </summary>
        private bool ValidateEpubFiles(string bookContentPath)
        {
            var opfPath = bookContentPath + @"\OEBPS\content.opf";
            if (!File.Exists(opfPath)) return false;

            try
            {
                var spacerPath = bookContentPath + @"\OEBPS\spacer8.gif";
                // The key is derived from spacer8.gif, so a book without that file fails inside
                // the try and returns false.
                var key = OpenSSLHelper.GetBookKey(spacerPath);

                var opfBytes = File.ReadAllBytes(opfPath);
                var base64Str = Convert.ToBase64String(opfBytes);
                // The opf file's raw bytes are Base64-encoded before the decrypt call, which takes
                // a Base64 string.
                var decrypted = OpenSSLHelper.OpenSSLDecrypt(base64Str, key);

                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(decrypted);
                List<XmlNode> itemNodes = xmlDoc.GetElementsByTagName("item").Cast<XmlNode>().ToList();

                var bookIndex = bookContentPath + @"\OEBPS\";
                foreach (var n in itemNodes)
                {
                    // For example, href "text/ch1.xhtml" is checked as
                    // "<book>\OEBPS\text/ch1.xhtml". A missing or zero-length file fails the whole
                    // book.
                    var file = bookIndex + n.Attributes["href"].Value;
                    if (File.Exists(file))
                    {
                        FileInfo info = new FileInfo(file);
                        if (info.Length > 0)
                        {
                            continue;
                        }
                    }

                    return false;
                }

                // An opf with no item elements passes.
                return true;
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex, "Exception at ValidateEpubFiles(). bookContentPath = " + bookContentPath);
                return false;
            }
        }

        /// <summary>
        /// Decrypts every file under bookContentPath in place with the key from OEBPS\spacer8.gif.
        /// Without that file nothing is changed.
        /// </summary>
        private void DecryptBookContent(string bookContentPath)
        {
            var spacerPath = bookContentPath + @"\OEBPS\spacer8.gif";
            if (!File.Exists(spacerPath)) return;

            var key = OpenSSLHelper.GetBookKey(spacerPath);

            // All subfolders are included, so every file of the extracted book is decrypted.
            var files = Directory.GetFiles(bookContentPath, "*", SearchOption.AllDirectories);

            foreach (var file in files)
            {
                // The key file is skipped, as is any other file whose name ends in "spacer8.gif".
                if (file.EndsWith("spacer8.gif"))
                {
                    continue;
                }

                OpenSSLHelper.DecryptFile(file, key);
            }
        }
    }
}
