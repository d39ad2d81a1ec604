/*
 * A media player window that plays one file, decrypting it first when it lies inside an encrypted
 * book. The constructor picks the source, starts a one-second timer that keeps the progress slider
 * in step with playback, and starts playing. The Open, Play, Pause and Stop command handlers
 * update mediaPlayerIsPlaying, which enables Pause and Stop. The slider drag handlers suspend that
 * syncing and then seek. On closing, the timer and player are stopped and the decrypted temporary
 * file and its folder are removed.
 */
using Zalrazo.Utilities;
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace Zalrazo
{
    /// <summary>
    /// Interaction logic for MyMediaPlayer.xaml
    /// </summary>
    public partial class MyMediaPlayer : Window
    {
        /// <summary>
        /// Set by Play and cleared only by Stop, so after Pause it stays true and Pause and Stop
        /// remain enabled.
        /// </summary>
        private bool mediaPlayerIsPlaying = false;
        /// <summary>
        /// Keeps timer_Tick from moving the thumb while the user drags it.
        /// </summary>
        private bool userIsDraggingSlider = false;
        /// <summary>
        /// These two are set only when decryption ran; closing uses both to find what to delete.
        /// </summary>
        string tempFolderPath = string.Empty;
        string tempFilePath = string.Empty;
        DispatcherTimer timer;

        public MyMediaPlayer(string mediaUrl)
        {
            InitializeComponent();

            // If the media URL is inside an encrypted ebook (in OEBPS folder)
            string decryptedMediaUrl = mediaUrl.Contains("OEBPS") ? GetTempFileUrl(mediaUrl) : mediaUrl;
            mePlayer.Source = new Uri(decryptedMediaUrl);

            // Create a timer that will update the counters and the time slider
            timer = new DispatcherTimer();
            // One second matches the hh:mm:ss resolution of the progress label.
            timer.Interval = TimeSpan.FromSeconds(1);
            timer.Tick += timer_Tick;
            timer.Start();

            // Start playing the media.
            mePlayer.Play();
            mediaPlayerIsPlaying = true;
        }

        private string GetTempFileUrl(string mediaUrl)
        {
            try
            {
                // Everything before the first "OEBPS\" is the book root, where spacer8.gif is
                // looked for.
                string[] parts = mediaUrl.Split(new string[] { @"OEBPS\" }, StringSplitOptions.None);
                string spacerGifPath = parts[0] + @"OEBPS\spacer8.gif";
                if (!File.Exists(spacerGifPath)) return mediaUrl;

                // Get the key needed for decryption from spacer8.gif file
                string key = OpenSSLHelper.GetBookKey(spacerGifPath);

                // The part before the first "TorteNix" is where the temporary folder is created;
                // if that text is absent, the whole root is used.
                string[] appFolderParts = parts[0].Split(new string[] { "TorteNix" }, StringSplitOptions.None);

                // The temporary folder path created is the same to the path where the file is going to be decrypted
                // This temporary folder path will be deleted when the media player is closed
                string tempFilename = Guid.NewGuid().ToString().Replace("-", "").Substring(0, 16);
                // The 16 hex characters are appended with no separator, so the folder name
                // continues the last path segment.
                tempFolderPath = appFolderParts[0] + tempFilename;
                Directory.CreateDirectory(tempFolderPath);

                string extension = Path.GetExtension(mediaUrl);                
                string fileName = Guid.NewGuid().ToString().Replace("-", "").Substring(0, 8);
                tempFilePath = tempFolderPath + @"\" + fileName + extension;
                // If decryption fails, the new folder stays and tempFilePath names a file that may
                // not exist, so closing skips cleanup.
                bool isSuccess = OpenSSLHelper.DecryptToNewFile(mediaUrl, key, tempFilePath);
                return isSuccess ? tempFilePath : mediaUrl;
            }
            catch (Exception)
            {
                return mediaUrl;
            }
        }

        /// <summary>
        /// Occurs when the timer interval has elpased
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void timer_Tick(object sender, EventArgs e)
        {
            // Making sure that the slider is being updated only when the user is not dragging it
            if (mePlayer.Source != null && mePlayer.NaturalDuration.HasTimeSpan && !userIsDraggingSlider)
            {
                // Updating the Slider to show the current position
                sliProgress.Minimum = 0;
                // Set on every tick because NaturalDuration has a TimeSpan only once the media has
                // opened.
                sliProgress.Maximum = mePlayer.NaturalDuration.TimeSpan.TotalSeconds;
                sliProgress.Value = mePlayer.Position.TotalSeconds;
            }
        }

        // Play, Pause and Stop buttons

        private void Open_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void Open_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog();
            openFileDialog.Filter = "Media files (*.mp3;*.mpg;*.mpeg)|*.mp3;*.mpg;*.mpeg|All files (*.*)|*.*";
            if (openFileDialog.ShowDialog() == true)
                mePlayer.Source = new Uri(openFileDialog.FileName);
        }

        private void Play_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = mePlayer != null && mePlayer.Source != null;
        }

        private void Play_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            mePlayer.Play();
            mediaPlayerIsPlaying = true;
        }

        private void Pause_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = mediaPlayerIsPlaying;
        }

        private void Pause_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            mePlayer.Pause();
        }

        private void Stop_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = mediaPlayerIsPlaying;
        }

        private void Stop_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            mePlayer.Stop();
            mediaPlayerIsPlaying = false;
        }

        // Progress with Time Slider

        private void sliProgress_DragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
        {
            userIsDraggingSlider = true;
        }

        private void sliProgress_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            userIsDraggingSlider = false;
            // Seeking happens only on release; during the drag ValueChanged still updates the
            // label.
            mePlayer.Position = TimeSpan.FromSeconds(sliProgress.Value);
        }

        private void sliProgress_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // A value of 3725 seconds shows "01:02:05".
            lblProgressStatus.Text = TimeSpan.FromSeconds(sliProgress.Value).ToString(@"hh\:mm\:ss");
        }

        private void Grid_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Each wheel event moves the volume by 0.1 regardless of how far the wheel turned.
            mePlayer.Volume += (e.Delta > 0) ? 0.1 : -0.1;
        }

        private void MyMediaPlayer_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            timer.Stop();
            // The player is closed before deleting, so it no longer holds the decrypted file.
            mePlayer.Close();

            // Delete temporary folder
            if (!string.IsNullOrEmpty(tempFolderPath) && Directory.Exists(tempFolderPath) && !string.IsNullOrEmpty(tempFilePath) && File.Exists(tempFilePath))
            {
                try
                {
                    File.Delete(tempFilePath);
                    // Directory.Delete without recursion removes only an empty folder, so the file
                    // goes first and a short pause follows.
                    System.Threading.Thread.Sleep(250);
                    Directory.Delete(tempFolderPath);
                }
                catch (Exception exc)
                {
                    string message = "Exception at " + MethodBase.GetCurrentMethod().Name + "() of MyMediaPlayer.xaml.cs. " +
                        "Failed to delete temporary file. File path = " + tempFilePath;
                    // Failures are only logged; the window still closes.
                    Zalrazo.Utilities.Log.Instance.Error(exc, message);
                }
            }
        }
    }
}
