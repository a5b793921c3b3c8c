/*
 * Shared fixtures: Sandbox gives each test its own data and game folders, and Feed serves a
 * modpack over HTTP on the loopback address. Sandbox points XDG_DATA_HOME at its data folder, so
 * LauncherSettingsStore and the view model read and write there. Its helpers start a view model,
 * press commands and poll until the launcher is idle. Feed builds module zips in memory, records
 * their size and SHA-256 in its manifest and answers each request on its own task. Tests run one
 * at a time because they share environment variables and the game process.
 */
using ElteRel.Core;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElteRel.Tests
{
    /// <summary>
    /// A launcher data folder and a copy of `stubs/steam` in a temporary folder. The game stand-in
    /// is ended when the test ends.
    /// </summary>
    public sealed class Sandbox : IDisposable
    {
        public Sandbox()
        {
            // A new folder is created under the system temp folder for each sandbox; Dispose
            // deletes it with everything below.
            Root = Directory.CreateTempSubdirectory("elterel-").FullName;
            // Pointing XDG_DATA_HOME here puts the launcher's data in Root/data/ElteRel, the
            // folder DataFile builds paths in.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            Directory.CreateDirectory(DataFile(""));
            Environment.SetEnvironmentVariable("DRALETRA_MANIFEST_URL", null);
            var stubs = AppContext.BaseDirectory;
            // This walks up from the test binaries folder until it reaches the folder holding
            // ElteRel.slnx, where stubs/steam lives.
            while (!File.Exists(Path.Combine(stubs, "ElteRel.slnx")))
                stubs = Path.GetDirectoryName(stubs)!;
            Copy(Path.Combine(stubs, "stubs", "steam"), Steam);
        }

        public string Root { get; }
        public string Steam => Path.Combine(Root, "steam");
        public string Game => Path.Combine(Steam, "steamapps", "common", "Mount & Blade II Bannerlord");
        public string DataFile(string name) => Path.Combine(Root, "data", "ElteRel", name);
        public string Bin(string name) => Path.Combine(Game, "bin", "Win64_Shipping_Client", name);
        public string LaunchLog => Bin("launch.log");

        /// <summary>
        /// It loads, changes and saves at once, so later Load calls and new view models see the
        /// change.
        /// </summary>
        public void Settings(Action<LauncherSettings> change)
        {
            var settings = LauncherSettingsStore.Load();
            change(settings);
            LauncherSettingsStore.Save(settings);
        }

        /// <summary>
        /// A started view model with the game found and the feed set.
        /// </summary>
        public async Task<MainWindowViewModel> StartAsync(Feed? feed = null)
        {
            // ??= keeps a GamePath or ManifestUrl the test already saved. With no feed,
            // ManifestUrl stays null and the model starts without one.
            Settings(s => { s.GamePath ??= Game; s.ManifestUrl ??= feed?.Url; });
            var model = new MainWindowViewModel();
            await model.StartAsync();
            return model;
        }

        public async Task<MainWindowViewModel> InstalledAsync(Feed feed)
        {
            var model = await StartAsync(feed);
            await InstalledAsync(model);
            return model;
        }

        /// <summary>
        /// Presses Download, Update or Repair and expects Play after it.
        /// </summary>
        public static async Task InstalledAsync(MainWindowViewModel model)
        {
            // Press returns once idle. The empty Error and the PLAY label confirm the install
            // ended without a failure.
            await Press(model, model.PrimaryCommand);
            Assert.Equal("", model.Error);
            Assert.Equal("PLAY", model.PrimaryLabel);
        }

        public void Dispose()
        {
            // This closes any game a test started before its folders are deleted.
            GameLauncher.CloseGameAsync(CancellationToken.None).GetAwaiter().GetResult();
            Directory.Delete(Root, true);
        }

        private static void Copy(string from, string to)
        {
            foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                // Each file keeps its path relative to from, and its folders are created first.
                var target = Path.Combine(to, Path.GetRelativePath(from, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(file, target);
            }
        }

        /// <summary>
        /// Presses a command as the window does and waits until the launcher is idle again.
        /// </summary>
        public static async Task Press(MainWindowViewModel model, ICommand command)
        {
            command.Execute(null);
            // Idle means the side panel is enabled again and the button no longer reads CANCEL.
            await Until(() => model.SideEnabled && model.PrimaryLabel != "CANCEL");
        }

        public static async Task Until(Func<bool> condition)
        {
            // It polls every 20 ms and throws TimeoutException once more than 30000 ms have
            // passed, about 30 seconds.
            for (var waited = 0; !condition(); waited += 20)
            {
                if (waited > 30000)
                    throw new TimeoutException("condition not met");
                await Task.Delay(20);
            }
        }
    }

    /// <summary>
    /// A modpack feed on 127.0.0.1: a manifest, its module zips and loose files, and servers.json.
    /// `Hold` makes requests for a path wait until the test lets them go.
    /// </summary>
    public sealed class Feed : IDisposable
    {
        /// <summary>
        /// _open counts answers in progress; it and MostAtOnce change only under the Requests lock.
        /// </summary>
        private readonly HttpListener _listener = new();
        private int _open;

        public Feed()
        {
            // Port 0 lets the system pick a free port. It is read and released so HttpListener can
            // bind the same number.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            Url = $"http://127.0.0.1:{port}/feed/manifest.json";
            // Serving runs in the background until Dispose closes the listener.
            _ = ServeAsync();
        }

        public string Url { get; }
        public ModpackManifest Manifest { get; } = new() { Version = "1.0.0", PublishedAt = DateTimeOffset.Parse("2026-12-01T18:00:00Z"), Notes = "First release" };
        public ConcurrentDictionary<string, byte[]> Files { get; } = new();
        public ConcurrentBag<string> Requests { get; } = new();
        public int MostAtOnce { get; private set; }
        public TimeSpan Delay { get; set; }
        public TaskCompletionSource? Hold { get; set; }
        public string? HoldPath { get; set; }

        /// <summary>
        /// The two modpack modules and one loose file.
        /// </summary>
        public static Feed WithModpack()
        {
            var feed = new Feed();
            feed.AddModule("DraleTra.Armory", "Draletra_Armory", "v1.0.0", "<armory/>");
            feed.AddModule("DraleTra_Roleplay", "Draletra_Roleplay", "v1.0.0", "<roleplay/>");
            feed.AddFile("bin/Win64_Shipping_Client/draletra.cfg", "join=direct");
            return feed;
        }

        /// <summary>
        /// A module zip with a SubModule.xml and one data file whose text is `content`.
        /// </summary>
        public ManifestModule AddModule(string id, string folder, string version, string content)
        {
            var zip = new MemoryStream();
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            {
                Write(archive, "SubModule.xml", $"<Module><Name value=\"{folder}\"/><Id value=\"{id}\"/><Version value=\"{version}\"/></Module>");
                Write(archive, "ModuleData/data.xml", content);
            }

            // The Url is relative, for example Draletra_Armory.zip, and is served under /feed/
            // beside the manifest.
            var module = new ManifestModule { Id = id, Folder = folder, Version = version, Url = folder + ".zip" };
            // Size and hash are taken from the served bytes, so the manifest matches them unless a
            // test edits them.
            Put(module.Url, zip.ToArray(), (size, sha) => { module.Size = size; module.Sha256 = sha; });
            // Re-adding an id replaces its entry, which is how tests publish a new version of a
            // module.
            Manifest.Modules.RemoveAll(m => m.Id == id);
            Manifest.Modules.Add(module);
            return module;
        }

        public void AddFile(string path, string content)
        {
            // The file is served at files/ plus its file name, for example files/draletra.cfg.
            var file = new ManifestFile { Path = path, Url = "files/" + Path.GetFileName(path) };
            Put(file.Url, Encoding.UTF8.GetBytes(content), (size, sha) => { file.Size = size; file.Sha256 = sha; });
            Manifest.Files.RemoveAll(f => f.Path == path);
            Manifest.Files.Add(file);
        }

        public void Dispose() => _listener.Close();

        private void Put(string url, byte[] data, Action<long, string> describe)
        {
            Files[url] = data;
            // The hash is upper-case hex, as Convert.ToHexString produces.
            describe(data.Length, Convert.ToHexString(SHA256.HashData(data)));
        }

        private static void Write(ZipArchive archive, string name, string text)
        {
            using var writer = new StreamWriter(archive.CreateEntry(name).Open());
            writer.Write(text);
        }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // GetContextAsync throws once the listener is closed, which ends the loop.
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }

                // Each request gets its own task so several downloads can be open at the same
                // time.
                _ = Task.Run(() => AnswerAsync(context));
            }
        }

        private async Task AnswerAsync(HttpListenerContext context)
        {
            // Stripping /feed/ leaves keys such as manifest.json or Draletra_Armory.zip to look up
            // in Files.
            var path = context.Request.Url!.AbsolutePath.Substring("/feed/".Length);
            Requests.Add(path);
            lock (Requests)
                MostAtOnce = Math.Max(MostAtOnce, ++_open);
            try
            {
                // Unless a test stored its own manifest.json, the manifest is serialized on every
                // request with web naming, so edits to Manifest show on the next fetch.
                var body = path == "manifest.json" && !Files.ContainsKey(path)
                    ? JsonSerializer.SerializeToUtf8Bytes(Manifest, new JsonSerializerOptions(JsonSerializerDefaults.Web))
                    : Files.GetValueOrDefault(path);
                await Task.Delay(Delay);
                // A path not in Files gets 404 and no body.
                context.Response.StatusCode = body == null ? 404 : 200;
                // For the held path the full length is declared, but only the first byte is sent
                // and flushed. The download stays in progress until Hold completes, then the rest
                // follows.
                if (body != null && path == HoldPath && Hold != null)
                {
                    context.Response.ContentLength64 = body.Length;
                    await context.Response.OutputStream.WriteAsync(body.AsMemory(0, 1));
                    await context.Response.OutputStream.FlushAsync();
                    await Hold.Task;
                    body = body[1..];
                }

                if (body != null)
                    await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
            catch (Exception)
            {
                // If writing fails, for example after the client cancelled, the connection is
                // dropped.
                context.Response.Abort();
            }
            finally
            {
                lock (Requests)
                    _open--;
            }
        }
    }
}
