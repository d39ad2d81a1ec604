/*
 * Dialog that tells the user how many days remain before LMS access expires and asks whether to
 * extend it with a license code. The OK button raises OnExtend and then closes. The No button only
 * closes, so the owner learns of a choice to extend only through the event.
 */
using Zalrazo;
using Zalrazo.Utilities;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Net.NetworkInformation;
using Newtonsoft.Json;

namespace Zalrazo
{
  /// <summary>
  /// Interaction logic for PodsExpiryMessage.xaml
  /// </summary>
  public partial class PodsExpiryMessage : Window
  {
    public event OnExtendEventHandler OnExtend;
    public delegate void OnExtendEventHandler(object sender, EventArgs e);
    public PodsExpiryMessage(int days)
    {
      InitializeComponent();

      // days is inserted into the text as given; zero or negative values are not checked.
      string msg = "Akses ke LMS akan kedaluwarsa dalam " + days + " hari." + Environment.NewLine + Environment.NewLine;
      msg += "Apakah Anda ingin memperpanjang akses dengan kode lisensi?";
      Message.Text = msg;
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
      OnExtend?.Invoke(null, new EventArgs());
      Close();
    }

    private void NoButton_Click(object sender, RoutedEventArgs e)
    {
      Close();
    }
  }
}
