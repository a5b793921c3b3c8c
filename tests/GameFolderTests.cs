/*
 * Tests how MainWindowViewModel finds the game folder at start-up and from a folder the user
 * picks, what it reports about the found install, and how it deletes a leftover workshop folder.
 * Each test builds a fresh Sandbox. Settings go through LauncherSettingsStore in the sandbox's
 * data folder, and every new view model reads them again in StartAsync.
 */
using ElteRel.Core;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace ElteRel.Tests
{
    public class GameFolderTests
    {
        [Fact]
        public async Task StartFindsTheGameFromWhatWasSavedOrShowsTheSetupGuide()
        {
            using var sandbox = new Sandbox();
            // Saving the Steam root rather than the game folder as GamePath is not accepted as a
            // game folder. Start-up therefore shows the setup guide and offers sandbox.Steam as
            // the suggested Steam folder.
            sandbox.Settings(s => s.GamePath = sandbox.Steam);
            var model = new MainWindowViewModel();
            await model.StartAsync();
            Assert.True(model.ShowSetup);
            Assert.Equal(sandbox.Steam, model.SuggestedSteamText);
            // Accepting the suggestion resolves the game folder below that Steam root and saves
            // that folder, not the Steam root, as GamePath.
            await Sandbox.Press(model, model.UseSuggestedSteamCommand);
            Assert.False(model.ShowSetup);
            Assert.Equal(sandbox.Game, LauncherSettingsStore.Load().GamePath);

            // With only SteamPath saved, start-up alone resolves the game folder and saves it,
            // with no command pressed.
            sandbox.Settings(s => { s.GamePath = null; s.SteamPath = sandbox.Steam; });
            await new MainWindowViewModel().StartAsync();
            Assert.Equal(sandbox.Game, LauncherSettingsStore.Load().GamePath);

            // With neither path saved, the guide shows again and offers no Steam suggestion.
            sandbox.Settings(s => { s.GamePath = null; s.SteamPath = null; });
            model = new MainWindowViewModel();
            await model.StartAsync();
            Assert.True(model.ShowSetup);
            Assert.False(model.HasSuggestedSteam);
        }

        [Fact]
        public async Task ChosenFolderIsAcceptedThroughASteamLibraryOrExplained()
        {
            using var sandbox = new Sandbox();
            // This is a second Steam root whose libraryfolders.vdf lists sandbox.Steam as a
            // library. Picking it must reach the game through that library entry.
            var steam = Path.Combine(sandbox.Root, "other");
            Directory.CreateDirectory(Path.Combine(steam, "steamapps"));
            File.WriteAllText(Path.Combine(steam, "steamapps", "libraryfolders.vdf"),
                $"\"libraryfolders\"\n{{\n\t\"1\"\n\t{{\n\t\t\"path\"\t\t\"{sandbox.Steam}\"\n\t}}\n}}\n");
            var model = new MainWindowViewModel();
            await model.StartAsync();

            // The sandbox root is neither a Steam root nor a game folder, so it gives the NoGame
            // message in SetupError and the guide stays open.
            await model.SetSelectedDirectoryAsync(sandbox.Root);
            Assert.Equal(UiText.S.LocateError(LocateFailure.NoGame), model.SetupError);
            await model.SetSelectedDirectoryAsync(steam);
            Assert.False(model.ShowSetup);
            Assert.Equal(sandbox.Game, LauncherSettingsStore.Load().GamePath);

            // A folder that does not exist is reported in Error as a launcher error, unlike the
            // NoGame case above, which used SetupError.
            await model.SetSelectedDirectoryAsync(Path.Combine(sandbox.Root, "missing"));
            Assert.True(model.ShowLauncherError);
            Assert.Equal(UiText.S.LocateError(LocateFailure.FolderMissing), model.Error);
        }

        [Fact]
        public async Task CheckShowsTheGameItsModulesAndLaunchMods()
        {
            using var sandbox = new Sandbox();
            // This is a workshop item folder whose SubModule.xml declares BannerTweaks. The test
            // expects it in LaunchMods after CameraTweaks from the copied stub tree.
            var workshop = Path.Combine(sandbox.Steam, "steamapps", "workshop", "content", "261550", "2880000002");
            Directory.CreateDirectory(workshop);
            File.WriteAllText(Path.Combine(workshop, "SubModule.xml"), "<Module><Name value=\"Banner Tweaks\"/><Id value=\"BannerTweaks\"/></Module>");
            var model = await sandbox.StartAsync();

            // The version, path and header come from the copied stub tree. Both required module
            // rows read NOT INSTALLED because nothing has been downloaded yet.
            Assert.Equal("v1.2.12", model.GameVersionText);
            Assert.Equal(sandbox.Game, model.GamePathText);
            Assert.Equal("GAME INSTALL · STEAM", model.GameInstallHeader);
            Assert.Equal(new[] { "NOT INSTALLED", "NOT INSTALLED" }, model.RequiredModules.Select(row => row.BadgeText));
            Assert.Equal(new[] { "CameraTweaks", "BannerTweaks" }, model.LaunchMods.Select(mod => mod.Id));
        }

        [Fact]
        public async Task OldWorkshopCopyIsReportedAndRemoved()
        {
            using var sandbox = new Sandbox();
            var model = await sandbox.StartAsync();
            // The copied stub tree already holds workshop item 2880000001. The test expects its
            // module to be named in the warning and the folder to be deleted by
            // CleanWorkshopCommand.
            Assert.True(model.HasWorkshopWarning);
            Assert.Contains("DraleTra Armory", model.WorkshopWarningText);

            await Sandbox.Press(model, model.CleanWorkshopCommand);
            Assert.False(model.HasWorkshopWarning);
            Assert.False(Directory.Exists(Path.Combine(sandbox.Steam, "steamapps", "workshop", "content", "261550", "2880000001")));
        }
    }
}
