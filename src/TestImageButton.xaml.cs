using System.Windows;
using System.Windows.Controls;

namespace Zalrazo
{
  /// <summary>
  /// Interaction logic for TestImageButton.xaml
  /// </summary>
  public partial class TestImageButton : Window
  {
    /// <summary>
    /// Window with an empty grid; the constructor only loads the XAML.
    /// </summary>
    public TestImageButton()
    {
      InitializeComponent();
    }
  }
}
