/*
 * Shows the text passed to the constructor in a window whose OK button simply closes it.
 */
using System.Windows;
using System.Windows.Controls;

namespace Zalrazo {
    /// <summary>
    /// Interaction logic for BookExpiryMessageBox.xaml
    /// </summary>
    public partial class BookExpiryMessageBox : Window {
        public BookExpiryMessageBox(string message) {
            InitializeComponent();
            Message.Text = message;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e) {
            Close();
        }
    }
}
