/*
 * Shows a progress dialog for a cancellable background operation: the caller passes in the
 * CancellationTokenSource, and progress reports feed UpdateProgress, which fills the bar. The
 * cancel button hands control back to the main window, then signals the token.
 */
using System.Windows;
using System.Threading;
using System.ComponentModel;
using Zalrazo.Utilities;

namespace Zalrazo
{
    /// <summary>
    /// Interaction logic for LoadingWindow.xaml
    /// </summary>
    public partial class LoadingWindow : Window
    {
        private CancellationTokenSource _ct;

        public LoadingWindow(CancellationTokenSource ct, string message = null)
        {
            _ct = ct;

            InitializeComponent();

            if (!string.IsNullOrEmpty(message)) LoadingMessage.Content = message;
        }


        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Topmost = false;
            // The main window is brought forward, reinitialized and checked before the token is
            // cancelled, so it is ready while the background work winds down.
            Application.Current.MainWindow.Topmost = true;
            ((MainWindow)Application.Current.MainWindow).InitializeMainWindow();
            ((MainWindow)Application.Current.MainWindow).CheckBookExpiry();
            _ct.Cancel();
            Log.Instance.Info("Button to cancel downloading latest app setup is clicked.");
        }

        public void UpdateProgress(object sender, ProgressChangedEventArgs e)
        {
            LoadingProgressBar.Value = e.ProgressPercentage;

            // Only a report of exactly 90 triggers this; the row-count check stops the third row
            // from being removed twice if 90 is reported again.
            if (e.ProgressPercentage == 90)
            {
                if (LoadingGrid.RowDefinitions.Count > 2)
                {
                    LoadingGrid.RowDefinitions.RemoveAt(2);
                    CancelButton.Visibility = Visibility.Collapsed;
                    Height = 80;
                }
            }
        }
    }
}
