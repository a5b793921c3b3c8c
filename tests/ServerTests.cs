/*
 * Tests the server tab of MainWindowViewModel. It covers merging the feed's servers.json with the
 * user's own list in the data folder, adding and removing the user's servers, and joining. Server
 * loading goes on after the command returns, so these tests poll with Sandbox.Until instead of
 * Press. Joining writes direct-join.json before starting the game.
 */
using ElteRel.Core;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

namespace ElteRel.Tests
{
    public class ServerTests
    {
        private static Feed Listing()
        {
            var feed = Feed.WithModpack();
            // The first server is online with player counts. The second gives only name, address
            // and port, and the status counts it as offline.
            feed.Files["servers.json"] = Encoding.UTF8.GetBytes(
                "[{\"name\":\"EU\",\"address\":\"127.0.0.1\",\"port\":7210,\"online\":true,\"players\":3,\"maxPlayers\":64}," +
                "{\"name\":\"Down\",\"address\":\"127.0.0.2\",\"port\":7210}]");
            return feed;
        }

        private static async Task ShowServers(MainWindowViewModel model, int count)
        {
            // The command starts loading without being awaited. The helper waits until the
            // expected number of rows exists and a status line has been set.
            model.ShowServersCommand.Execute(null);
            await Sandbox.Until(() => model.Servers.Count == count && model.ServerStatus.Length > 0);
        }

        [Fact]
        public async Task ListMergesTheFeedsServersWithTheUsersOwn()
        {
            using var sandbox = new Sandbox();
            using var feed = Listing();
            // This user server lives in the data folder's servers.json. It is listed after the
            // feed's servers and counted separately in the status.
            File.WriteAllText(sandbox.DataFile("servers.json"), "[{\"name\":\"Mine\",\"address\":\"localhost\",\"port\":7300}]");
            var model = await sandbox.StartAsync(feed);
            Assert.True(model.ShowServerTab);

            await ShowServers(model, 3);
            Assert.Equal(new[] { "EU", "Down", "Mine" }, model.Servers.Select(server => server.Name));
            Assert.Equal("1 of 2 online · 1 added by you", model.ServerStatus);
            // The first row, EU, is selected after loading, so the meta line shows its player
            // counts.
            Assert.Equal("3 of 64 players", model.SelectedMeta);

            // Without servers.json the feed answers 404, so only the user's own server remains and
            // the status explains why.
            feed.Files.TryRemove("servers.json", out _);
            model.RefreshServersCommand.Execute(null);
            await Sandbox.Until(() => model.Servers.Count == 1);
            Assert.StartsWith("Server list unavailable: ", model.ServerStatus);
            Assert.EndsWith("· 1 added by you", model.ServerStatus);
        }

        [Fact]
        public async Task AddedServerIsCheckedKeptAndNotDoubled()
        {
            using var sandbox = new Sandbox();
            var model = await sandbox.StartAsync();
            await ShowServers(model, 0);
            // Each bad input is refused with its own error and nothing is added: no address, an
            // address with spaces and a port above 65535.
            model.AddServerCommand.Execute(null);
            Assert.Equal(UiText.S.ServerError(ServerInputError.AddressMissing), model.Error);
            model.AddAddress = "no such host!";
            model.AddServerCommand.Execute(null);
            Assert.Equal(UiText.S.ServerError(ServerInputError.AddressInvalid), model.Error);
            model.AddAddress = "play.example.org";
            model.AddPort = "70000";
            model.AddServerCommand.Execute(null);
            Assert.Equal(UiText.S.ServerError(ServerInputError.PortInvalid), model.Error);

            // An empty port falls back to 7210, as the endpoint check below shows.
            model.AddPort = "";
            model.AddName = "Mine";
            model.AddServerCommand.Execute(null);
            Assert.Equal("play.example.org:7210", model.SelectedEndpoint);
            // The same host in other letter case with the same port counts as a duplicate, so the
            // list keeps a single entry.
            model.AddAddress = "PLAY.example.org";
            model.AddPort = "7210";
            model.AddServerCommand.Execute(null);
            Assert.Equal(UiText.S.Format("serverExists"), model.Error);
            Assert.Single(model.Servers);

            // A new view model loads the added server back from the data folder.
            model = await sandbox.StartAsync();
            await ShowServers(model, 1);
            Assert.Equal("Mine", model.SelectedTitle);
        }

        [Fact]
        public async Task OnlyTheUsersOwnServerCanBeRemoved()
        {
            using var sandbox = new Sandbox();
            using var feed = Listing();
            File.WriteAllText(sandbox.DataFile("servers.json"), "[{\"name\":\"Mine\",\"address\":\"localhost\",\"port\":7300}]");
            var model = await sandbox.StartAsync(feed);
            await ShowServers(model, 3);

            // With EU selected after loading, the remove does nothing. Only the last row, the
            // user's own server, can be removed.
            model.RemoveServerCommand.Execute(null);
            Assert.Equal(3, model.Servers.Count);
            model.SelectedServer = model.Servers.Last();
            model.RemoveServerCommand.Execute(null);
            Assert.Equal(new[] { "EU", "Down" }, model.Servers.Select(server => server.Name));
            // Removing the user's server also rewrites the local list, which is now empty.
            Assert.Empty(ServerCatalog.LoadLocal());
        }

        [Fact]
        public async Task JoinWritesTheRequestAndStartsTheGameWhenItCan()
        {
            using var sandbox = new Sandbox();
            using var feed = Listing();
            var model = await sandbox.StartAsync(feed);
            await ShowServers(model, 2);
            // The modpack is not installed yet, so joining is blocked and the hint names the
            // feed's version.
            Assert.False(model.CanJoin);
            Assert.Equal("Download modpack 1.0.0 to play.", model.JoinHint);
            model.SelectedServer = null;
            Assert.Equal("Select a server to join.", model.JoinHint);

            await Sandbox.InstalledAsync(model);
            // The second server has no online flag, so it counts as offline and blocks joining
            // even after install.
            model.SelectedServer = model.Servers[1];
            Assert.False(model.CanJoin);
            Assert.Equal("Down is offline.", model.JoinHint);
            model.SelectedServer = model.Servers[0];
            model.JoinPassword = "secret";
            Assert.True(model.CanJoin);

            await Sandbox.Press(model, model.JoinCommand);
            // direct-join.json holds the chosen server and password. The launch log shows the game
            // received the same data.
            var join = JsonDocument.Parse(File.ReadAllText(sandbox.DataFile("direct-join.json"))).RootElement;
            Assert.Equal("EU", join.GetProperty("name").GetString());
            Assert.Equal("127.0.0.1", join.GetProperty("address").GetString());
            Assert.Equal(7210, join.GetProperty("port").GetInt32());
            Assert.Equal("secret", join.GetProperty("password").GetString());
            Assert.Contains("\"password\": \"secret\"", File.ReadAllText(sandbox.LaunchLog));
        }
    }
}
