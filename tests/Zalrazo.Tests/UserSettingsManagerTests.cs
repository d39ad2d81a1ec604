/*
 * Round-trips options through UserSettingsManager. A saved OptionsViewModel must read back with
 * the same view and demo flag, and stored text that is JSON null or not JSON must give grid view
 * with demo books shown.
 */
using Newtonsoft.Json;
using Xunit;
using Zalrazo.Enums;
using Zalrazo.Utilities;

namespace Zalrazo.Tests
{
    // One class, so the tests that share the stored settings never run at the same time.
    public class UserSettingsManagerTests
    {
        [Fact]
        public void SavedOptionsReadBack()
        {
            UserSettingsManager.SetUserSettings(JsonConvert.SerializeObject(new OptionsViewModel { LastUsedBookShelfView = BookShelfView.ListView, ShowDemoBooks = false }));

            var options = UserSettingsManager.GetUserSettings();

            Assert.Equal(BookShelfView.ListView, options.LastUsedBookShelfView);
            Assert.False(options.ShowDemoBooks);
        }

        /// <summary>
        /// Neither case deserializes to an options object, and GetUserSettings must not throw on
        /// either.
        /// </summary>
        [Theory]
        [InlineData("null")]
        [InlineData("{ not json")]
        public void StoredTextThatIsNotOptionsGivesDefaults(string stored)
        {
            UserSettingsManager.SetUserSettings(stored);

            var options = UserSettingsManager.GetUserSettings();

            Assert.Equal(BookShelfView.GridView, options.LastUsedBookShelfView);
            Assert.True(options.ShowDemoBooks);
        }
    }
}
