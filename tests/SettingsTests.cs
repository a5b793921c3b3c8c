/*
 * Tests that the feed URL entered in settings is saved when the page is closed with true, so the
 * next start reads it. A later close with false leaves the saved URL unchanged.
 */
using ElteRel.Core;
using System.Threading.Tasks;
using Xunit;

namespace ElteRel.Tests
{
    public class SettingsTests
    {
        [Fact]
        public async Task SavedFeedIsWhatTheNextStartChecks()
        {
            using var sandbox = new Sandbox();
            using var feed = Feed.WithModpack();
            var model = await sandbox.StartAsync();
            Assert.Equal("ENTER FEED", model.PrimaryLabel);
            // EditSettings is replaced so pressing ENTER FEED only opens the settings page within
            // the model.
            model.EditSettings = () => { model.ShowSettingsPage(); return Task.CompletedTask; };
            await Sandbox.Press(model, model.PrimaryCommand);
            Assert.True(model.ShowSettings);

            model.Settings.ManifestUrl = feed.Url;
            model.HideSettingsPage();
            await model.SettingsClosedAsync(true);
            Assert.Equal("DOWNLOAD", model.PrimaryLabel);

            var next = new MainWindowViewModel();
            await next.StartAsync();
            Assert.Equal("DOWNLOAD", next.PrimaryLabel);
            next.Settings.ManifestUrl = "elsewhere.example";
            await next.SettingsClosedAsync(false);
            Assert.Equal(feed.Url, LauncherSettingsStore.Load().ManifestUrl);
        }
    }
}
