/*
 * Static helpers for opening a file with its registered program, deleting files and folders in the
 * background, shrinking images, totalling folder sizes, copying same-named properties between
 * objects, reversing file bytes, checking media files with FFmpeg, and reading disk and processor
 * identifiers through WMI. Most methods catch their own exceptions, log them through Log.Instance
 * and return an empty or false result instead of throwing. KonamiSequence is a small state machine
 * that reports when a fixed key sequence has been typed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;

namespace Zalrazo.Utilities
{
    public static class Helper
    {
        public static List<Task> DeleteDirectoryTasks;

        /// <summary>
        /// Reads the extension's ProgID from HKEY_CLASSES_ROOT, then that ProgID's
        /// shell\open\command, and starts the command's executable with the quoted path. If no
        /// ProgID is registered nothing happens. If the ProgID has no open command, the Windows
        /// Open With dialog is shown, with the path appended unquoted.
        /// </summary>
        public static void GetFileAssociationAndOpenIt(string fileUrl)
        {
            try
            {
                // get the file association
                string extension = System.IO.Path.GetExtension(fileUrl);

                // looks to the registry what application to use to open the file extension
                string regKey = string.Format(@"HKEY_CLASSES_ROOT\{0}", extension);

                // getting the handler by the file identifier
                string handler = Microsoft.Win32.Registry.GetValue(regKey, string.Empty, string.Empty) as string;

                // check if the handler is empty
                if (!string.IsNullOrEmpty(handler))
                {
                    // just create the settings for launching the application to open the file
                    string applicationPath = string.Format(@"HKEY_CLASSES_ROOT\{0}\shell\open\command", handler);

                    // get the application startup path..
                    string startupPath = Microsoft.Win32.Registry.GetValue(applicationPath, string.Empty, string.Empty) as string;

                    // check if the startup path is not empty
                    if (!string.IsNullOrEmpty(startupPath))
                    {
                        // valid results will be here..
                        string[] results = startupPath.Split(new[] { '\"' });

                        // set by default the first index , then we will validate and apply if there is another result...
                        string executableApplication = results.Length == 1 ? results[0] : results[1];

                        // if the executable application still carries its arguments, such as the %1 that is for the file, let's remove them..
                        if (executableApplication.Contains(" %"))
                        {
                            // In an unquoted command such as C:\app.exe %1 the split yields one
                            // element, and this cut leaves C:\app.exe. A quoted command such as
                            // "C:\app.exe" "%1" splits with an empty first element, which is why
                            // index 1 is taken when there are several.
                            executableApplication = executableApplication.Substring(0, executableApplication.IndexOf(" %"));
                        }

                        // surround with qoutes the file url
                        fileUrl = "\"" + fileUrl + "\"";

                        // lets build the arguments that will launch accordingly the target application
                        ProcessStartInfo startInfo = new ProcessStartInfo(executableApplication, fileUrl);

                        // launch the app
                        Process.Start(startInfo);
                    }
                    else
                    {
                        // show the open with dialog
                        string arguments = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "shell32.dll");

                        // add the target file..
                        arguments = arguments + ",OpenAs_RunDLL " + fileUrl;

                        // launch the process
                        Process.Start("rundll32.exe", arguments);
                    }
                }

            }
            catch (Exception e)
            {
                Log.Instance.Error(e, "Exception at GetFileAssociationAndOpenIt() in Helper.cs");
            }
        }

        /// <summary>
        /// Everything before the await, including pruning finished tasks and adding the new one,
        /// runs on the caller's thread, so DeleteDirectoryTasks holds only pending tasks plus this
        /// one. As async void it cannot be awaited. Without recursive, a non-empty folder fails
        /// inside the task and is only logged.
        /// </summary>
        public static async void DeleteDirectoriesAsync(string dirPath, bool recursive = false)
        {
            Log.Instance.Info("Begin deleting a folder" + (recursive ? " and its content" : "") + " asynchronously. dirPath = " + dirPath);
            if (DeleteDirectoryTasks == null)
            {
                DeleteDirectoryTasks = new List<Task>();
            }
            else
            {
                if (DeleteDirectoryTasks.Count > 0)
                {
                    for (int i = DeleteDirectoryTasks.Count - 1; i >= 0; i--)
                    {
                        if (DeleteDirectoryTasks[i].IsCompleted)
                            DeleteDirectoryTasks.RemoveAt(i);
                    }
                }
            }

            var task = Task.Factory.StartNew(() =>
            {
                try
                {
                    Directory.Delete(dirPath, recursive: recursive);
                }
                catch (Exception e)
                {
                    Log.Instance.Error(e, "Exception at DeleteDirectoriesAsync() of Helper.cs in Utilities. dirPath = " + dirPath + ", recursive = " + recursive);
                }
            });

            DeleteDirectoryTasks.Add(task);

            await task;
        }

        /// <summary>
        /// Works like DeleteDirectoriesAsync but keeps no record of the task; File.Delete does not
        /// treat a missing file as an error.
        /// </summary>
        public static async void DeleteFileAsync(string filePath)
        {
            Log.Instance.Info("Begin deleting a file asynchronously. filePath = " + filePath);
            await Task.Run(() =>
            {
                try
                {
                    File.Delete(filePath);
                }
                catch (Exception e)
                {
                    Log.Instance.Error(e, "Exception at DeleteFileAsync() of Helper.cs in Utilities. filePath = " + filePath);
                }
            });
        }

        /// <summary>
        /// Overwrites the file only when it exceeds either limit; smaller images are left as they
        /// are.
        /// </summary>
        public static void ResizeImageFile(string imagePath, int maxWidth, int maxHeight)
        {
            try
            {
                //We need to use dispose here for Image so as not to lock the file.
                using (System.Drawing.Image originalBitmap = System.Drawing.Image.FromFile(imagePath))
                {
                    using (System.Drawing.Image resizedBitmap = ScaleImage(originalBitmap, maxWidth, maxHeight))
                    {
                        //then we need to overwrite the original file. 
                        if (originalBitmap.Width > maxWidth || originalBitmap.Height > maxHeight)
                        {
                            // Image.FromFile keeps the file locked while the image is alive, so
                            // the original is disposed before the delete and the save. In this
                            // branch resizedBitmap is a separate object, because ScaleImage
                            // returns its input only when nothing is oversized.
                            originalBitmap.Dispose();
                            System.IO.File.Delete(imagePath);
                            resizedBitmap.Save(imagePath);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                string log = "Exception at ResizeImageFile() of Helper.cs in Utilities. imagePath = " + imagePath;
                Log.Instance.Error(e, log);
            }
        }

        /// <summary>
        /// Keeps the aspect ratio by applying the smaller of the two ratios to both sides and
        /// truncating to whole pixels. For example, 1000x500 with limits of 400x400 gives ratios
        /// 0.4 and 0.8, so the result is 400x200. An image already within the limits is returned as
        /// the same instance, not a new bitmap.
        /// </summary>
        public static System.Drawing.Image ScaleImage(System.Drawing.Image image, int maxWidth, int maxHeight)
        {
            if (image.Width <= maxWidth && image.Height <= maxHeight)
                return image;

            var ratioX = (double)maxWidth / image.Width;
            var ratioY = (double)maxHeight / image.Height;
            var ratio = Math.Min(ratioX, ratioY);

            var newWidth = (int)(image.Width * ratio);
            var newHeight = (int)(image.Height * ratio);

            var newImage = new System.Drawing.Bitmap(newWidth, newHeight);

            using (var graphics = System.Drawing.Graphics.FromImage(newImage))
            {
                graphics.DrawImage(image, 0, 0, newWidth, newHeight);
            }

            return newImage;
        }

        /// <summary>
        /// Adds up file lengths recursively through every subfolder; an access error anywhere
        /// propagates to the caller.
        /// </summary>
        public static long DirectorySize(DirectoryInfo d)
        {
            long Size = 0;
            // Add file sizes.
            FileInfo[] fis = d.GetFiles();
            foreach (FileInfo fi in fis)
            {
                Size += fi.Length;
            }
            // Add subdirectory sizes.
            DirectoryInfo[] dis = d.GetDirectories();
            foreach (DirectoryInfo di in dis)
            {
                Size += DirectorySize(di);
            }
            return (Size);
        }

        /// <summary>
        /// Copies each readable property of T onto the writable property of TU with the same exact
        /// name. It looks up properties on the compile-time types T and TU, not the runtime types.
        /// A matching name with an incompatible type makes SetValue throw, and nothing here catches
        /// it.
        /// </summary>
        public static void CopyPropertiesTo<T, TU>(this T source, TU dest)
        {
            var sourceProps = typeof(T).GetProperties().Where(x => x.CanRead).ToList();
            var destProps = typeof(TU).GetProperties()
                    .Where(x => x.CanWrite)
                    .ToList();

            foreach (var sourceProp in sourceProps)
            {
                if (destProps.Any(x => x.Name == sourceProp.Name))
                {
                    var p = destProps.First(x => x.Name == sourceProp.Name);
                    if (p.CanWrite)
                    {
                        p.SetValue(dest, sourceProp.GetValue(source, null), null);
                    }
                }

            }
        }

        /// <summary>
        /// Returns the file's bytes in reverse order, or an empty array after logging if the read
        /// fails. DecryptFile applies the same reversal, so each undoes the other.
        /// </summary>
        public static byte[] EncryptFile(string path)
        {
            try
            {
                byte[] bytesRead = File.ReadAllBytes(path);
                byte[] bytesEncrypted = bytesRead.Reverse().ToArray();
                return bytesEncrypted;
            }
            catch (Exception e)
            {
                string log = "Exception at EncryptFile() of Helper.cs in Utilities. path = " + path;
                Log.Instance.Error(e, log);

                return new byte[0];
            }
        }
        public static byte[] DecryptFile(string path)
        {
            try
            {
                byte[] bytesEncrypted = File.ReadAllBytes(path);
                byte[] bytesDecrypted = bytesEncrypted.Reverse().ToArray();
                return bytesDecrypted;
            }
            catch (Exception e)
            {
                string log = "Exception at DecryptFile() of Helper.cs in Utilities. path = " + path;
                Log.Instance.Error(e, log);

                return new byte[0];
            }
        }

        /// <summary>
        /// Points Xabe.FFmpeg at an ffmpeg folder under the current working directory on every
        /// call, then blocks on the probe result. A file counts as valid only if it reports a
        /// positive duration; any probe failure is logged and returns false.
        /// </summary>
        public static bool IsValidMediaFile(string path)
        {
            try
            {
                string binPath = Directory.GetCurrentDirectory() + "\\ffmpeg";
                Xabe.FFmpeg.FFmpeg.SetExecutablesPath(binPath, "ffmpeg", "ffprobe");
                Xabe.FFmpeg.IMediaInfo mediaInfo = Xabe.FFmpeg.FFmpeg.GetMediaInfo(path).Result;

                return mediaInfo.Duration.TotalMilliseconds > 0;
            }
            catch (Exception e)
            {
                string log = "Exception at IsValidMediaFile() of Helper.cs in Utilities. path = " + path;
                Log.Instance.Error(e, log);

                return false;
            }
        }

        /// <summary>
        /// Returns the serial of the first Win32_PhysicalMedia entry, or "None" when that entry has
        /// no serial. With no entries, indexing throws inside the try and an empty string is
        /// returned.
        /// </summary>
        public static string GetMainDiskSerialNumber()
        {
            try
            {
                List<string> hardDriveSerialNumbers = new List<string>();
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PhysicalMedia");
                foreach (ManagementObject wmi_HD in searcher.Get())
                {
                    string serialNumber = (wmi_HD["SerialNumber"] == null) ? "None" : wmi_HD["SerialNumber"].ToString();
                    hardDriveSerialNumbers.Add(serialNumber);
                }
                return hardDriveSerialNumbers[0];
            }
            catch (Exception e)
            {
                string log = "Exception at GetMainDiskSerialNumber() of Helper.cs in Utilities.";
                Log.Instance.Error(e, log);

                return string.Empty;
            }
        }

        /// <summary>
        /// Only the first processor instance is read. With no instances the result stays empty, and
        /// a null ProcessorId throws inside the try, which also gives an empty string.
        /// </summary>
        public static string GetProcessorSerialNumber()
        {
            try
            {
                string cpuId = string.Empty;
                var mc = new System.Management.ManagementClass("win32_processor");
                var moc = mc.GetInstances();

                foreach (System.Management.ManagementObject mo in moc)
                {
                    cpuId = mo.Properties["processorID"].Value.ToString();
                    break;
                }

                return cpuId;
            }
            catch (Exception e)
            {
                string log = "Exception at GetProcessorSerialNumber() of Helper.cs in Utilities.";
                Log.Instance.Error(e, log);

                return string.Empty;
            }
        }
    }

    /// <summary>
    /// Matches Up Up Down Down Left Right Left Right B A from keys fed one at a time; IsCompletedBy
    /// returns true on the final key and then starts over.
    /// </summary>
    public class KonamiSequence
    {
        List<System.Windows.Input.Key> Keys = new List<System.Windows.Input.Key>
        {
            System.Windows.Input.Key.Up,
            System.Windows.Input.Key.Up,
            System.Windows.Input.Key.Down,
            System.Windows.Input.Key.Down,
            System.Windows.Input.Key.Left,
            System.Windows.Input.Key.Right,
            System.Windows.Input.Key.Left,
            System.Windows.Input.Key.Right,
            System.Windows.Input.Key.B,
            System.Windows.Input.Key.A
        };

        public int Position { get { return mPosition; } private set { mPosition = value; } }
        /// <summary>
        /// Holds the index of the last matched key, or -1 when nothing matches. It is reset as soon
        /// as it reaches the last index, so Position + 1 always stays inside Keys.
        /// </summary>
        private int mPosition = -1;

        public bool IsCompletedBy(System.Windows.Input.Key key)
        {
            // Example: after Up, Up, Down (Position 2), pressing Up fails this check but matches
            // Keys[0], so Position becomes 0 and that Up starts a new attempt. Any other wrong key
            // sets Position to -1.
            if (Keys[Position + 1] == key)
            {
                Position++;
            }
            else if (Keys[0] == key)
            {
                Position = Position == 1 ? 1 : 0; // Reset to first key; a third Up after Up, Up keeps two matched.
            }
            else
            {
                Position = -1; // Is not in sequence.
            }

            if (Position == Keys.Count - 1)
            {
                Position = -1;
                return true;
            }
            else
                return false;
        }
    }
}
