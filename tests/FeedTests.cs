/*
 * Exercises the feed path through the Sandbox and Feed test helpers. It covers the main view
 * model's texts for a fresh, failing, slow or installed feed, and an activation refresh that
 * rereads files without network requests. It also covers address and manifest validation and
 * VersionGate's rule order. Each test builds its own sandbox and feed and disposes them at the
 * end.
 */
using ElteRel.Core;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace ElteRel.Tests
{
    public class FeedTests
    {
        [Fact]
        public async Task CheckShowsTheFeedsModpackAndChecksAgainOnRefresh()
        {
            using var sandbox = new Sandbox();
            using var feed = Feed.WithModpack();
            sandbox.Settings(s => s.ManifestUrl = "unused.example");
            // The model shows this feed's modpack although the saved setting names another
            // address, so these assertions depend on the environment variable taking precedence.
            Environment.SetEnvironmentVariable("DRALETRA_MANIFEST_URL", feed.Url);
            var model = await sandbox.StartAsync();

            Assert.Equal("Modpack not installed", model.Headline);
            Assert.Equal("Download modpack 1.0.0 to play.", model.Detail);
            Assert.Equal("ACTION NEEDED", model.StatusLabel);
            Assert.Equal("DOWNLOAD", model.PrimaryLabel);
            Assert.Equal(MainWindowViewModel.FormatBytes(feed.Files.Values.Sum(data => (long)data.Length)), model.PackSizeText);
            Assert.Contains("Dec 2026", model.PublishedText);
            Assert.Equal("First release", model.Notes);
            // Both required modules start uninstalled, so each badge asks for a download of its
            // own version.
            Assert.Equal(new[] { "DOWNLOAD · v1.0.0", "DOWNLOAD · v1.0.0" }, model.RequiredModules.Select(row => row.BadgeText));

            // The module added to the served feed shows up, as the last row, only after the
            // refresh command checks again.
            feed.AddModule("DraleTra_Roleplay", "Draletra_Roleplay", "v1.1.0", "<roleplay/>");
            await Sandbox.Press(model, model.RefreshAllCommand);
            Assert.Equal("DOWNLOAD · v1.1.0", model.RequiredModules.Last().BadgeText);
        }

        [Fact]
        public async Task FeedProblemsAreExplainedAndAnInstalledModpackStillPlaysOffline()
        {
            using var sandbox = new Sandbox();
            using var feed = Feed.WithModpack();
            // Disposed before use, so checks against its address fail and the headline reads Feed
            // offline.
            var gone = new Feed();
            gone.Dispose();
            sandbox.Settings(s => s.ManifestUrl = gone.Url);
            var model = await sandbox.StartAsync();
            Assert.Equal("Feed offline", model.Headline);
            Assert.Contains("could not be reached", model.Detail);
            Assert.Equal("RETRY", model.PrimaryLabel);

            // A non-JSON body reaches ManifestClient's JsonException path, and its message appears
            // as the detail word for word.
            feed.Files["manifest.json"] = Encoding.UTF8.GetBytes("<html>maintenance</html>");
            sandbox.Settings(s => s.ManifestUrl = feed.Url);
            model = await sandbox.StartAsync();
            Assert.Equal($"The feed at {feed.Url} did not return a modpack manifest.", model.Detail);

            feed.Files.TryRemove("manifest.json", out _);
            await sandbox.InstalledAsync(feed);
            sandbox.Settings(s => s.ManifestUrl = gone.Url);
            // With the modpack installed and the feed unreachable, the gate's offline branch
            // allows play; requiring the online check blocks the same state as Offline.
            model = await sandbox.StartAsync();
            Assert.Equal("Ready to play offline", model.Headline);
            Assert.Equal("PLAY", model.PrimaryLabel);
            sandbox.Settings(s => s.RequireOnlineCheck = true);
            model = await sandbox.StartAsync();
            Assert.Equal("RETRY", model.PrimaryLabel);

            // The assertion expects the launcher to stop waiting before this 30 second delay ends
            // and to show the feedTimeout text.
            feed.Delay = TimeSpan.FromSeconds(30);
            sandbox.Settings(s => s.ManifestUrl = feed.Url);
            model = await sandbox.StartAsync();
            Assert.Equal(UiText.S.Format("feedTimeout"), model.Detail);
        }

        [Fact]
        public async Task ActivationRereadsTheFilesWithoutTheNetwork()
        {
            using var sandbox = new Sandbox();
            using var feed = Feed.WithModpack();
            var model = await sandbox.InstalledAsync(feed);
            // The request count before the refresh is kept to prove that activation makes no HTTP
            // call.
            var asked = feed.Requests.Count;
            File.Delete(Path.Combine(sandbox.Game, "Modules", "Draletra_Armory", "ModuleData", "data.xml"));

            // Rereading the files finds the deleted data.xml, so the gate's FilesChanged block
            // offers Repair.
            model.RefreshOnActivated();
            Assert.Equal("REPAIR", model.PrimaryLabel);
            Assert.Equal(asked, feed.Requests.Count);
        }

        [Fact]
        public async Task FeedAddressAndManifestAreChecked()
        {
            // Resolve trims the input and adds an https scheme. A blank address gives null, and
            // Parse rejects a non-http scheme with ManifestException.
            Assert.Equal("https://feed.example/manifest.json", FeedAddress.Resolve("  feed.example/manifest.json "));
            Assert.Null(FeedAddress.Resolve(" "));
            Assert.Throws<ManifestException>(() => FeedAddress.Parse("ftp://feed.example/manifest.json"));
            using var feed = Feed.WithModpack();
            // An empty module url must fail ManifestClient's per-module check rather than load.
            feed.Manifest.Modules[0].Url = "";
            var error = await Assert.ThrowsAsync<ManifestException>(() => new ManifestClient(new HttpClient()).GetAsync(new Uri(feed.Url), default));
            Assert.Contains("without an id, folder or url", error.Message);
        }

        [Fact]
        public void GateTakesTheFirstRuleThatMatches()
        {
            // The defaults describe a ready state, so each assertion changes only the inputs it
            // names. Each case also sets a condition for a later rule, to show that the earlier
            // rule wins.
            static PlayBlock Decide(bool busy = false, bool game = true, bool running = false, bool completed = true,
                bool feed = true, bool succeeded = true, bool requireOnline = false, string? installed = "1",
                string? remote = "1", bool update = false, bool? intact = true, string? gameVersion = null, string? requiredGame = null) =>
                VersionGate.Decide(new GateInput
                {
                    Busy = busy, GameFound = game, GameRunning = running, CheckCompleted = completed, FeedConfigured = feed,
                    CheckSucceeded = succeeded, RequireOnlineCheck = requireOnline, InstalledVersion = installed,
                    RemoteVersion = remote, UpdateAvailable = update, FilesIntact = intact,
                    InstalledGameVersion = gameVersion, RequiredGameVersion = requiredGame
                }).Block;

            Assert.Equal(PlayBlock.Busy, Decide(busy: true, game: false));
            Assert.Equal(PlayBlock.NoGame, Decide(game: false, running: true));
            Assert.Equal(PlayBlock.AlreadyRunning, Decide(running: true, completed: false));
            Assert.Equal(PlayBlock.Checking, Decide(completed: false, feed: false));
            Assert.Equal(PlayBlock.NoFeed, Decide(feed: false, installed: null));
            Assert.Equal(PlayBlock.NoFeed, Decide(feed: false, requireOnline: true));
            Assert.Equal(PlayBlock.Offline, Decide(succeeded: false, installed: null));
            Assert.Equal(PlayBlock.Offline, Decide(succeeded: false, requireOnline: true));
            // A failed check never reaches the version comparison, so remote "2" is ignored and
            // the changed files block.
            Assert.Equal(PlayBlock.FilesChanged, Decide(succeeded: false, intact: false, remote: "2"));
            // No feed, an installed modpack and an unknown file state still allow play offline.
            Assert.Equal(PlayBlock.None, Decide(feed: false, remote: null, intact: null));
            Assert.Equal(PlayBlock.NotInstalled, Decide(installed: null, intact: false));
            Assert.Equal(PlayBlock.GameVersionMismatch, Decide(gameVersion: "v1.2", requiredGame: "v1.3", remote: "2"));
            // A missing required game version skips that comparison.
            Assert.Equal(PlayBlock.None, Decide(gameVersion: "v1.2", requiredGame: null));
            Assert.Equal(PlayBlock.UpdateRequired, Decide(remote: "2", intact: false));
            Assert.Equal(PlayBlock.UpdateRequired, Decide(update: true, intact: false));
            Assert.Equal(PlayBlock.FilesChanged, Decide(intact: false));
            // A null FilesIntact is not false, so it does not block.
            Assert.Equal(PlayBlock.None, Decide(intact: null));
        }
    }
}
