/*
 * Tests starting the game from MainWindowViewModel. It covers the command line, a pending
 * direct-join request, saved launch-mod choices and a game that is already running. The executable
 * in the copied stub tree writes its arguments to launch.log, and the tests read them back from
 * its first line.
 */
using ElteRel.Core;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace ElteRel.Tests
{
    public class PlayTests
    {
        [Fact]
        public async Task PlayStartsTheGameWithTheModpackOrReportsThatItClosed()
        {
            using var sandbox = new Sandbox();
            using var feed = Feed.WithModpack();
            var model = await sandbox.InstalledAsync(feed);
            // This is a join request left over from before; pressing Play without joining must
            // delete it.
            File.WriteAllText(sandbox.DataFile("direct-join.json"), "{}");

            await Sandbox.Press(model, model.PrimaryCommand);
            Assert.Equal("Starting Bannerlord", model.Headline);
            // After a start the button reads RETRY instead of PLAY, and the headline names the
            // start.
            Assert.Equal("RETRY", model.PrimaryLabel);
            Assert.False(File.Exists(sandbox.DataFile("direct-join.json")));
            // Ids come from each SubModule.xml Id, so the Armory appears as DraleTra.Armory, not
            // by its folder name Draletra_Armory.
            Assert.Equal("args: /multiplayer _MODULES_*Native*Multiplayer*DraleTra.Armory*DraleTra_Roleplay*_MODULES_",
                File.ReadLines(sandbox.LaunchLog).First());

            // The running game is closed so the next start is not blocked as already open.
            await GameLauncher.CloseGameAsync(default);
            // The executable is replaced by a script that exits with status 1, which the launcher
            // reports as gameClosed.
            File.WriteAllText(sandbox.Bin("Bannerlord.exe"), "#!/bin/sh\nexit 1\n");
            await Sandbox.Press(model, model.RefreshAllCommand);
            await Sandbox.Press(model, model.PrimaryCommand);
            Assert.Equal(UiText.S.Format("gameClosed"), model.Error);
        }

        [Fact]
        public async Task TickedLaunchModsAreSavedSortedAndLaunched()
        {
            using var sandbox = new Sandbox();
            using var feed = Feed.WithModpack();
            var extra = Path.Combine(sandbox.Game, "Modules", "AlphaMaps");
            Directory.CreateDirectory(extra);
            File.WriteAllText(Path.Combine(extra, "SubModule.xml"), "<Module><Name value=\"Alpha Maps\"/><Id value=\"AlphaMaps\"/></Module>");
            var model = await sandbox.InstalledAsync(feed);
            // The modpack's modules are left out of LaunchMods; only AlphaMaps and CameraTweaks
            // from outside the modpack are listed.
            Assert.Equal(new[] { "AlphaMaps", "CameraTweaks" }, model.LaunchMods.Select(mod => mod.Id));

            var camera = model.LaunchMods[1];
            // Marking it a favourite moves it to the front. Ticking it saves its id in both
            // settings lists at once.
            camera.Favourite = true;
            camera.Selected = true;
            Assert.Same(camera, model.LaunchMods[0]);
            Assert.Equal(new[] { "CameraTweaks" }, LauncherSettingsStore.Load().SelectedModuleIds);
            Assert.Equal(new[] { "CameraTweaks" }, LauncherSettingsStore.Load().FavouriteModuleIds);

            await Sandbox.Press(model, model.PrimaryCommand);
            Assert.EndsWith("*DraleTra_Roleplay*CameraTweaks*_MODULES_", File.ReadLines(sandbox.LaunchLog).First());
            // Duplicates are removed without regard to case, both against the fixed Native entry
            // and between a and A. One A is left after Multiplayer.
            Assert.Equal("/multiplayer _MODULES_*Native*Multiplayer*A*_MODULES_", LaunchSelection.Build(new[] { "a", "Native" }, new[] { "A" }));
        }

        [Fact]
        public async Task RunningGameBlocksPlayAndIsClosedBeforeAnUpdate()
        {
            using var sandbox = new Sandbox();
            using var feed = Feed.WithModpack();
            var model = await sandbox.InstalledAsync(feed);
            var exe = sandbox.Bin("Bannerlord.exe");
            // The game runs only while the refresh is pressed, and the refresh reports it as open.
            using (Process.Start(exe))
                await Sandbox.Press(model, model.RefreshAllCommand);
            Assert.Equal("Bannerlord is open", model.Headline);
            Assert.Equal("RETRY", model.PrimaryLabel);

            await GameLauncher.CloseGameAsync(default);
            feed.AddModule("DraleTra_Roleplay", "Draletra_Roleplay", "v1.0.0", "<roleplay fixed=\"true\"/>");
            await Sandbox.Press(model, model.RefreshAllCommand);
            Assert.Equal("UPDATE", model.PrimaryLabel);
            // An update pressed while the game runs closes it first, so no game process is left
            // afterwards.
            using (Process.Start(exe))
                await Sandbox.InstalledAsync(model);
            Assert.False(GameLauncher.IsBannerlordRunning());
        }
    }
}
