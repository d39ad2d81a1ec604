/*
 * Options page whose constructor makes the shared OptionsViewModel the data context of both the
 * demo-books and expired-books check boxes, so their bindings read and write that model.
 */
using System.Windows;
using System.Windows.Controls;

namespace Zalrazo.OptionsControls
{
    /// <summary>
    /// Interaction logic for PreferenceOptionsControl.xaml
    /// </summary>
    public partial class PreferenceOptionsControl : UserControl
    {
        OptionsViewModel _options;

        public PreferenceOptionsControl(OptionsViewModel options)
        {
            InitializeComponent();

            _options = options;
            ShowDemoBooksCheckbox.DataContext = _options;
            ShowExpiredBooksCheckbox.DataContext = _options;
        }
    }
}
