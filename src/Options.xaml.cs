/*
 * Shows a settings window that works on an OptionsViewModel and keeps a deep copy of it taken when
 * the window opens, so that Cancel can restore the old values and OK can save them. The copy is
 * made by a JSON round trip. The three tab handlers each build their panel control the first time
 * they run. The preference and offline-installation panels receive the same _options instance. OK
 * serializes _options through UserSettingsManager and then raises OptionsChanged. Cancel writes
 * the snapshot back into that same object before closing.
 */
using Zalrazo.Utilities;
using Newtonsoft.Json;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Zalrazo;
using NLog;
using Zalrazo.OptionsControls;

namespace Zalrazo
{
  /// <summary>
  /// Interaction logic for Options.xaml
  /// </summary>
  public partial class Options : Window
  {
    public delegate void OptionsChangedEventHandler(object sender, EventArgs e);
    public event OptionsChangedEventHandler OptionsChanged;

    /// <summary>
    /// _options is the live object handed to the panels; _defaultOptions is a separate copy that
    /// only Cancel reads, to restore values.
    /// </summary>
    private OptionsViewModel _options;
    private OptionsViewModel _defaultOptions;

    private UserAccountOptionsControl _userAccountOptionsControl;
    private PreferenceOptionsControl _preferenceOptionsControl;
    private OfflineBooksInstallationOptionsControl _offlineBooksInstallationOptionsControl;

    public Options(OptionsViewModel options = null)
    {
      InitializeComponent();

      if (options == null)
        LoadOptions();
      else
      {
        // Serializing and deserializing builds an independent object, so later changes made
        // through _options leave the snapshot untouched; keeping only the reference would leave
        // Cancel nothing to restore.
        _defaultOptions = JsonConvert.DeserializeObject<OptionsViewModel>(JsonConvert.SerializeObject(options));
        _options = options;
      }

      // Calling the handler directly with null arguments puts the account panel in place at
      // startup; the handler never reads sender or e.
      AccountInfoTab_PreviewMouseLeftButtonUp(null, null);
      MenuList.SelectedIndex = 0;
      AccountInfoTab.Focus();
    }

    private void LoadOptions()
    {
      _options = UserSettingsManager.GetUserSettings();
      _defaultOptions = JsonConvert.DeserializeObject<OptionsViewModel>(JsonConvert.SerializeObject(_options));
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
      // Writes into the existing _options object, the second argument, instead of swapping the
      // reference, so a caller that passed its own instance to the constructor still holds the
      // object that gets restored.
      Helper.CopyPropertiesTo<OptionsViewModel, OptionsViewModel>(_defaultOptions, _options);
      Close();
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
      SaveOptions();
      Close();
    }

    /// <summary>
    /// A save error is logged and shown to the user. OptionsChanged is then not raised, but OK still
    /// closes the window.
    /// </summary>
    private void SaveOptions()
    {
      try
      {
        string json = JsonConvert.SerializeObject(_options);
        UserSettingsManager.SetUserSettings(json);
        OptionsChanged?.Invoke(null, new EventArgs());
      }
      catch (Exception exc)
      {
        string msg = "Exception at SaveOptions() of Options.xaml.cs.";
        Log.Instance.Error(exc, msg);
        MessageBox.Show("Gagal menyimpan pengaturan. Coba lagi nanti.");
      }
    }

    private void OfflineBooksInstallationTab_PreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
      // Each panel is created once and then reused, so returning to a tab shows the same control
      // instance and whatever state it still holds.
      if (_offlineBooksInstallationOptionsControl == null)
        _offlineBooksInstallationOptionsControl = new OfflineBooksInstallationOptionsControl(_options);

      SettingsContentControl.Content = _offlineBooksInstallationOptionsControl;
    }

    private void AccountInfoTab_PreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
      if (_userAccountOptionsControl == null)
        _userAccountOptionsControl = new UserAccountOptionsControl();

      SettingsContentControl.Content = _userAccountOptionsControl;
    }

    private void PreferenceTab_PreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
      if (_preferenceOptionsControl == null)
        _preferenceOptionsControl = new PreferenceOptionsControl(_options);

      SettingsContentControl.Content = _preferenceOptionsControl;
    }
  }
}
