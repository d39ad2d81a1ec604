/*
 * Reads and writes string values in the application's Properties.Settings store, converting or
 * deserializing them as they enter and leave. Each setter assigns one setting and then saves and
 * reloads the store. Any exception is logged and swallowed, so a failed write gives the caller no
 * sign. OlfBookId keeps an int as text. GetUserSettings turns the UserSettings JSON back into an
 * OptionsViewModel, and it falls back to a fresh model whenever the text is missing, null or
 * unreadable.
 */
using System;
using Newtonsoft.Json;

namespace Zalrazo.Utilities
{
    public static class UserSettingsManager
    {
        public static int OlfBookId
        {
            get
            {
                try
                {
                    string value = Properties.Settings.Default.OlfBookId;
                    // Convert.ToInt32 gives 0 for a null string. It throws for text such as "abc"
                    // or a value above int.MaxValue, which sends the read to the fallback below.
                    return Convert.ToInt32(value);
                }
                catch (Exception ex)
                {
                    string message = "Exception at OlfBookId get() of UserSettingsManager.cs in Utilities.";
                    Log.Instance.Error(ex, message);
                    // A read or parse failure never reaches the caller; it always yields this
                    // fixed id.
                    return 28; // Default book
                }
            }
            set
            {
                try
                {
                    string newValue = value.ToString();
                    Properties.Settings.Default.OlfBookId = newValue;
                    // Save persists the change, and Reload then rereads the stored values so that
                    // later reads see exactly what was written.
                    Properties.Settings.Default.Save();
                    Properties.Settings.Default.Reload();
                }
                catch (Exception ex)
                {
                    string message = "Exception at  OlfBookId set() of UserSettingsManager.cs in Utilities. value = " + value;
                    Log.Instance.Error(ex, message);
                }
            }
        }

        public static void SetBit(string newValue)
        {
            try
            {
                // The value is stored as given, with no check on its content.
                Properties.Settings.Default.Bit = newValue;
                Properties.Settings.Default.Save();
                Properties.Settings.Default.Reload();
            }
            catch (Exception ex)
            {
                string message = "Exception at SetBit() of UserSettingsManager.cs in Utilities. newValue = " + newValue;
                Log.Instance.Error(ex, message);
            }
        }

        public static void SetOptions(string newValue)
        {
            try
            {
                // As with SetBit, the text is stored as given and a failure is only logged.
                Properties.Settings.Default.Options = newValue;
                Properties.Settings.Default.Save();
                Properties.Settings.Default.Reload();
            }
            catch (Exception ex)
            {
                string message = "Exception at SetOptions() of UserSettingsManager.cs in Utilities. newValue = " + newValue;
                Log.Instance.Error(ex, message);
            }
        }

        public static void SetUserSettings(string userSettings)
        {
            try
            {
                Properties.Settings.Default.UserSettings = userSettings;
                Properties.Settings.Default.Save();
                Properties.Settings.Default.Reload();
            }
            catch (Exception ex)
            {
                string message = "Exception at SetUserSettings() of UserSettingsManager.cs. userSettings (in JSON format): " + Environment.NewLine + userSettings;
                Log.Instance.Error(ex, message);
            }
        }

        /// <summary>
        /// Never returns an exception, and on the paths shown it always returns a model.
        /// </summary>
        public static OptionsViewModel GetUserSettings()
        {
            string userSettings = string.Empty;
            try
            {
                userSettings = Properties.Settings.Default.UserSettings;
            }
            catch (Exception ex)
            {
                string message = "Exception at GetUserSettings() of UserSettingsManager.cs before deserialization.";
                Log.Instance.Error(ex, message);
            }

            // JsonConvert serializes a null object as the literal text null, and deserializing
            // that text would return null. So it is treated like an empty setting.
            if (string.IsNullOrEmpty(userSettings) || userSettings == "null")
                return new OptionsViewModel();

            try
            {
                // Unknown JSON properties are ignored by default. Malformed text or mismatched
                // types throw and reach the fallback below.
                return JsonConvert.DeserializeObject<OptionsViewModel>(userSettings);
            }
            catch (Exception ex)
            {
                string message = "Exception at GetUserSettings() of UserSettingsManager.cs during deserialization.";
                Log.Instance.Error(ex, message);

                // Create new options
                return new OptionsViewModel();
            }
        }
    }
}
