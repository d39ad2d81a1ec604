/*
 * Window that only loads its XAML; the rectangle preview-mouse-up handler has an empty body and
 * returns without acting.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;

namespace Zalrazo
{
  /// <summary>
  /// Interaction logic for TestListView.xaml
  /// </summary>
  public partial class TestListView : Window
  {
    #region [-------Public Methods-------]
    public TestListView()
    {
      InitializeComponent();
    }

    private void Rectangle_PreviewMouseUp(object sender, MouseButtonEventArgs e)
    {

    }
    #endregion
  }
}
