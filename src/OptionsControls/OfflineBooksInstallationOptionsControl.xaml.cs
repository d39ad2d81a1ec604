/*
 * Options page for choosing and opening the folder whose path is kept in
 * OfflineBooksIntallationsFolderPath on a shared OptionsViewModel. The constructor binds the path
 * text box to that model. The browse button shows a Windows Forms folder picker that starts at the
 * current path, and it writes the chosen path back only when the user confirms with OK. The view
 * button hands the stored path to Process.Start, and it logs and reports any failure instead of
 * throwing.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Zalrazo.OptionsControls
{
    /// <summary>
    /// Interaction logic for OfflineBooksInstallationOptionsControl.xaml
    /// </summary>
    public partial class OfflineBooksInstallationOptionsControl : UserControl
    {
        /// <summary>
        /// Shared with the caller, so a path chosen here is seen by anything else holding the same
        /// model.
        /// </summary>
        OptionsViewModel _options;

        public OfflineBooksInstallationOptionsControl(OptionsViewModel options)
        {
            InitializeComponent();

            _options = options;            
            FolderPathTextBox.DataContext = _options;
        }

        private void BrowserFolderButton_Click(object sender, RoutedEventArgs e)
        {
            OpenFolderBrowseDialog();
        }

        private void OpenFolderBrowseDialog()
        {
            System.Windows.Forms.FolderBrowserDialog viewFolderDialog = new System.Windows.Forms.FolderBrowserDialog();
            viewFolderDialog.Description = "Select a folder.";

            string currentPath = _options.OfflineBooksIntallationsFolderPath;
            // A null or empty path leaves the dialog at its default starting folder.
            if (!string.IsNullOrEmpty(currentPath))
                viewFolderDialog.SelectedPath = currentPath;

            if (viewFolderDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                return;

            _options.OfflineBooksIntallationsFolderPath = viewFolderDialog.SelectedPath;
        }

        private void ViewFolderButton_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_options.OfflineBooksIntallationsFolderPath))
            {
                MessageBox.Show("Please select a folder.");
                return;
            }

            try
            {
                // Process.Start opens the folder through the shell. A path that doesn't exist
                // throws and is handled below.
                System.Diagnostics.Process.Start(_options.OfflineBooksIntallationsFolderPath);
            }
            catch (Exception ex)
            {
                string message = "Exception at ViewFolderButton_Click() of OfflineBooksInstallationOptionsControl.cs.";
                Utilities.Log.Instance.Error(ex, message);

                MessageBox.Show("Failed to view folder. Please provide a valid folder path.");
            }
        }
    }
}
