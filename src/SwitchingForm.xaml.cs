/*
 * Window showing a status message; when message is null or empty, the label keeps the content it
 * was given at initialization.
 */
using Zalrazo.Utilities;
using System.Windows;
using System.Windows.Controls;

namespace Zalrazo
{
  /// <summary>
  /// Interaction logic for SwitchingForm.xaml
  /// </summary>
  public partial class SwitchingForm : Window
  {
    public SwitchingForm(string message = null)
    {
      InitializeComponent();
      if (!string.IsNullOrEmpty(message))
        SwitchingMessage.Content = message;
    }
  }
}
