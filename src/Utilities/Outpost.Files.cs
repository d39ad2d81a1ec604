using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Zalrazo.Utilities
{
    public partial class Outpost
    {
        /// <summary>
        /// Walks the packages of the outpost JSON that SynchVersions read. A package that is not
        /// installed (no PackageLibraries row, or its folder is gone) is downloaded, unpacked and
        /// recorded. An installed package whose server version is newer is downloaded and queued in
        /// newUpdates (Item3 = zip path, Item4 = extract folder) for the caller to unpack. A stored
        /// version that does not read as a number counts as older. False when a download, the JSON,
        /// an unpack or the database fails.
        /// </summary>
        public bool SynchFiles(bool deleteExtractPath = true)
        {
            Log.Instance.Info("Begin syncing outpost's files.");

            newUpdates.Clear();
            hasNewUpdate = false;
            updateSize = 0;
            expandedSize = 0;
            bool result = true;

            try
            {
                var packages = ((JObject)_versionInfoObject)["packages"].ToObject<Dictionary<string, Package>>();

                using (var db = new ZalrazoEntity(Config.GetValue("EntityName")))
                {
                    foreach (var pair in packages)
                    {
                        var package = pair.Value;
                        decimal version = decimal.Parse(package.ver, CultureInfo.InvariantCulture);
                        string extractPath = _appdataPath + "\\" + package.root.Trim('/').Replace('/', '\\');
                        string zipPath = _appdataPath + "\\" + pair.Key + ".zip";

                        var packageLibrary = db.PackageLibraries.Where(p => p.PackageName == pair.Key).FirstOrDefault();
                        bool isInstalled = packageLibrary != null && Directory.Exists(extractPath);
                        decimal.TryParse(packageLibrary?.Version, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal installedVersion);
                        if (isInstalled && installedVersion >= version)
                            continue;

                        Log.Instance.Info("Begin downloading package " + pair.Key + " version " + package.ver + " to: " + zipPath);
                        if (!Web.DownloadFile(_client, _domainUrl + package.package, zipPath))
                        {
                            result = false;
                            continue;
                        }

                        if (isInstalled)
                        {
                            newUpdates.Add(Tuple.Create(packageLibrary, version, zipPath, extractPath));
                            hasNewUpdate = true;
                            updateSize += package.size;
                            expandedSize += package.expanded;
                            continue;
                        }

                        if (!ExtractPackage(extractPath, zipPath, true, false, deleteExtractPath))
                        {
                            result = false;
                            continue;
                        }

                        if (packageLibrary == null)
                            db.PackageLibraries.Add(new PackageLibrary { PackageName = pair.Key, Version = version.ToString(CultureInfo.InvariantCulture) });
                        else
                            packageLibrary.Version = version.ToString(CultureInfo.InvariantCulture);
                        db.SaveChanges();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.Error(ex, "Exception at SynchFiles() of Outpost.cs in Utilities.");
                return false;
            }

            Log.Instance.Info("Outpost's files are " + (result ? "synced." : "synced with failures."));
            return result;
        }
    }
}
