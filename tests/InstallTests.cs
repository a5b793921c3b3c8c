/*
 * Tests the modpack download, update, repair, cancel and checksum paths of MainWindowViewModel
 * against a local Feed. Each test drives the primary command through Sandbox.Press. It then checks
 * the files under the sandboxed game folder, the requests the feed logged and the label the button
 * ends on.
 */
using ElteRel.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace ElteRel.Tests
{
    public class InstallTests
    {
        /// <summary>
        /// This is the data file inside the Armory module as unpacked from its zip;
        /// Feed.WithModpack writes &lt;armory/&gt; into it.
        /// </summary>
        private static string Armory(Sandbox sandbox) => Path.Combine(sandbox.Game, "Modules", "Draletra_Armory", "ModuleData", "data.xml");
        /// <summary>
        /// This is the loose manifest file that WithModpack places at
        /// bin/Win64_Shipping_Client/draletra.cfg with the text join=direct.
        /// </summary>
        private static string Config(Sandbox sandbox) => sandbox.Bin("draletra.cfg");

        [Fact]
        public async Task DownloadInstallsTheModpackWithProgress()
        {
            using var sandbox = new Sandbox();
            using var feed = Feed.WithModpack();
            // The 300 ms delay on every answer keeps downloads open long enough to overlap, so
            // MostAtOnce can reach the limit of 2 set on the next line.
            feed.Delay = TimeSpan.FromMilliseconds(300);
            sandbox.Settings(s => s.DownloadConcurrency = 2);
            var model = await sandbox.StartAsync(feed);
            var changed = new HashSet<string?>();
            // Change events can arrive from worker threads during the install, so each add is
            // locked.
            model.PropertyChanged += (_, e) => { lock (changed) changed.Add(e.PropertyName); };

            await Sandbox.InstalledAsync(model);
            Assert.All(model.RequiredModules, row => Assert.Equal("INSTALLED · v1.0.0", row.BadgeText));
            Assert.Equal("<armory/>", File.ReadAllText(Armory(sandbox)));
            Assert.Equal("join=direct", File.ReadAllText(Config(sandbox)));
            Assert.True(File.Exists(Path.Combine(sandbox.Game, "ElteRel.install.json")));
            // There are three downloads: two zips and one file. DownloadConcurrency caps the
            // overlap at exactly 2.
            Assert.Equal(2, feed.MostAtOnce);
            Assert.Subset(changed, new HashSet<string?> { "ShowProgress", "ProgressValue", "ProgressText" });
        }

        [Fact]
        public async Task UpdateFetchesOnlyWhatChangedAndRemovesWhatWentAway()
        {
            using var sandbox = new Sandbox();
            using var feed = Feed.WithModpack();
            var model = await sandbox.InstalledAsync(feed);
            // Re-adding Roleplay with new content changes its size and hash. Clearing Files drops
            // draletra.cfg from the manifest. The refresh then sees one changed module and one
            // removed file.
            feed.AddModule("DraleTra_Roleplay", "Draletra_Roleplay", "v1.0.0", "<roleplay fixed=\"true\"/>");
            feed.Manifest.Files.Clear();
            await Sandbox.Press(model, model.RefreshAllCommand);
            Assert.Equal("UPDATE", model.PrimaryLabel);

            // Requests are cleared so the checks below see only what the update fetched.
            feed.Requests.Clear();
            await Sandbox.InstalledAsync(model);
            Assert.DoesNotContain("Draletra_Armory.zip", feed.Requests);
            Assert.Contains("Draletra_Roleplay.zip", feed.Requests);
            Assert.Equal("<roleplay fixed=\"true\"/>", File.ReadAllText(Path.Combine(sandbox.Game, "Modules", "Draletra_Roleplay", "ModuleData", "data.xml")));
            // The cfg left the manifest above, so the update deletes it from the game folder.
            Assert.False(File.Exists(Config(sandbox)));
        }

        [Fact]
        public async Task RepairPutsAChangedFileBack()
        {
            using var sandbox = new Sandbox();
            using var feed = Feed.WithModpack();
            var model = await sandbox.InstalledAsync(feed);
            // A hand edit makes the file's hash differ from the manifest, which the refresh
            // reports as REPAIR rather than PLAY.
            File.WriteAllText(Armory(sandbox), "<armory edited=\"by hand\"/>");
            await Sandbox.Press(model, model.RefreshAllCommand);
            Assert.Equal("REPAIR", model.PrimaryLabel);

            await Sandbox.InstalledAsync(model);
            Assert.Equal("<armory/>", File.ReadAllText(Armory(sandbox)));
        }

        [Fact]
        public async Task CancelStopsTheDownloadAndLeavesNothingBehind()
        {
            using var sandbox = new Sandbox();
            using var feed = Feed.WithModpack();
            // Holding the Armory zip makes the feed send one byte and wait, so that download is
            // still in flight when the second press cancels.
            feed.HoldPath = "Draletra_Armory.zip";
            feed.Hold = new TaskCompletionSource();
            var model = await sandbox.StartAsync(feed);

            // This is executed directly, not through Press, because Press would wait for the whole
            // install to end.
            model.PrimaryCommand.Execute(null);
            await Sandbox.Until(() => feed.Requests.Contains(feed.HoldPath));
            await Sandbox.Press(model, model.PrimaryCommand);
            // The held answer is released only after the cancel has completed.
            feed.Hold.SetResult();
            Assert.Equal(UiText.S.Format("cancelled"), model.Detail);
            Assert.Equal("DOWNLOAD", model.PrimaryLabel);
            // Only the two module folders from the stub tree remain: no partly unpacked module is
            // kept, and the work folder is removed as well.
            Assert.Equal(new[] { "CameraTweaks", "Native" }, Directory.GetDirectories(Path.Combine(sandbox.Game, "Modules")).Select(Path.GetFileName).Order());
            Assert.False(Directory.Exists(Path.Combine(sandbox.Game, ".elterel-work")));
        }

        [Fact]
        public async Task DownloadThatFailsItsChecksumInstallsNothing()
        {
            using var sandbox = new Sandbox();
            using var feed = Feed.WithModpack();
            // This hash differs from the Armory zip's real one, so its check fails after download.
            feed.Manifest.Modules[0].Sha256 = new string('0', 64);
            var model = await sandbox.StartAsync(feed);

            await Sandbox.Press(model, model.PrimaryCommand);
            Assert.True(model.ShowLauncherError);
            Assert.Contains("Draletra_Armory does not match the manifest", model.Error);
            Assert.Equal("DOWNLOAD", model.PrimaryLabel);
            // Roleplay is not installed either, so one failed module stops the whole install.
            Assert.False(Directory.Exists(Path.Combine(sandbox.Game, "Modules", "Draletra_Roleplay")));
        }
    }
}
