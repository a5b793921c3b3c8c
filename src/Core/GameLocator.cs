using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace ElteRel.Core
{
    public enum LocateFailure
    {
        None,
        NoFolder,
        FolderMissing,
        NoGame
    }

    public sealed class GameLocation
    {
        public string GamePath { get; init; } = "";
        /// <summary>
        /// The folder that holds `steamapps`, when there is one.
        /// </summary>
        public string? SteamPath { get; init; }
        public string PlatformLabel { get; init; } = "PC";
        public IReadOnlyList<InstalledModule> Modules { get; init; } = Array.Empty<InstalledModule>();
    }

    public sealed class LocateResult
    {
        public bool Ok => Location != null;
        public GameLocation? Location { get; init; }
        public LocateFailure Error { get; init; }
    }

    /// <summary>
    /// A module folder with a readable `SubModule.xml`.
    /// </summary>
    public sealed class InstalledModule
    {
        public string Id { get; init; } = "";
        public string Name { get; init; } = "";
        public string? Version { get; init; }
        public bool Official { get; init; }
        public string Path { get; init; } = "";
        public string Display => Name;
    }

    /// <summary>
    /// An old Steam Workshop copy of a required module, which the game would load beside the
    /// launcher's own.
    /// </summary>
    public sealed class WorkshopConflict
    {
        public string ModuleName { get; init; } = "";
        public string Path { get; init; } = "";
    }

    /// <summary>
    /// Finds the game, reads its modules and the Steam Workshop folders beside it.
    /// </summary>
    public static class GameLocator
    {
        private const string GameFolder = "Mount & Blade II Bannerlord";
        private const string WorkshopAppId = "261550";

        /// <summary>
        /// The modpack's own modules and their folders, used while no manifest lists them.
        /// </summary>
        private static readonly (string Id, string Folder)[] DefaultRequired =
        {
            ("DraleTra.Armory", "Draletra_Armory"),
            ("DraleTra_Roleplay", "Draletra_Roleplay")
        };

        public static IReadOnlyList<string> DefaultRequiredModuleIds { get; } = DefaultRequired.Select(m => m.Id).ToList();

        public static bool IsGameRoot(string? path) =>
            !string.IsNullOrWhiteSpace(path) &&
            File.Exists(Path.Combine(path, "bin", "Win64_Shipping_Client", "Bannerlord.exe"));

        /// <summary>
        /// Accepts the game folder itself, a Steam folder or a Steam library, and the libraries
        /// that a Steam folder lists in `libraryfolders.vdf`.
        /// </summary>
        public static LocateResult Locate(string? path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return new LocateResult { Error = LocateFailure.NoFolder };
            if (!Directory.Exists(path))
                return new LocateResult { Error = LocateFailure.FolderMissing };

            var root = Path.GetFullPath(path);
            var candidates = new List<string> { root, Path.Combine(root, "steamapps", "common", GameFolder) };
            candidates.AddRange(ReadLibraries(root).Select(library => Path.Combine(library, "steamapps", "common", GameFolder)));
            var game = candidates.FirstOrDefault(IsGameRoot);
            if (game == null)
                return new LocateResult { Error = LocateFailure.NoGame };

            var library = LibraryOf(game);
            return new LocateResult
            {
                Location = new GameLocation
                {
                    GamePath = game,
                    SteamPath = Directory.Exists(Path.Combine(root, "steamapps")) ? root : library,
                    PlatformLabel = library != null ? "Steam" : "PC",
                    Modules = ReadModules(Path.Combine(game, "Modules")).ToList()
                }
            };
        }

        /// <summary>
        /// Steam's folder as Steam itself records it in the Windows registry; null elsewhere.
        /// </summary>
        public static string? TryReadSteamInstall()
        {
            if (!OperatingSystem.IsWindows())
                return null;
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
            return (key?.GetValue("SteamPath") as string)?.Replace('/', '\\');
        }

        public static GameLocation? TryFind()
        {
            var steam = TryReadSteamInstall();
            return steam == null ? null : Locate(steam).Location;
        }

        public static string? ReadNativeVersion(string game) => ReadModule(Path.Combine(game, "Modules", "Native"))?.Version;

        public static InstalledModule? FindInstalledModule(string game, string id, string folder)
        {
            var module = ReadModule(Path.Combine(game, "Modules", folder));
            return module != null && string.Equals(module.Id, id, StringComparison.OrdinalIgnoreCase) ? module : null;
        }

        /// <summary>
        /// The record's version only while every module it lists is still there; otherwise the
        /// version that the first installed required module gives itself.
        /// </summary>
        public static string? EvaluateInstalledModpackVersion(string game, ModpackManifest? manifest, InstallRecord? record)
        {
            var installed = RequiredModules(manifest)
                .Select(m => FindInstalledModule(game, m.Id, m.Folder))
                .Where(m => m != null)
                .ToList();
            if (installed.Count == 0)
                return null;
            if (record != null && record.Modules.All(m => FindInstalledModule(game, m.Id, m.Folder) != null))
                return record.Version;
            return installed[0]!.Version ?? "local";
        }

        /// <summary>
        /// Modules the user may add to a launch: neither the game's own nor required ones, from the
        /// game's `Modules` and the Workshop folders, once per Id.
        /// </summary>
        public static IReadOnlyList<InstalledModule> ListLaunchModules(string game, string? steamPath, ISet<string> required) =>
            ReadModules(Path.Combine(game, "Modules"))
                .Concat(WorkshopFolders(game, steamPath).SelectMany(ReadModules))
                .Where(m => !m.Official && !required.Contains(m.Id))
                .DistinctBy(m => m.Id, StringComparer.OrdinalIgnoreCase)
                .ToList();

        public static IReadOnlyList<WorkshopConflict> FindStaleWorkshopConflicts(string game, string? steamPath, ModpackManifest? manifest)
        {
            var required = new HashSet<string>(RequiredModules(manifest).Select(m => m.Id), StringComparer.OrdinalIgnoreCase);
            return WorkshopFolders(game, steamPath)
                .SelectMany(ReadModules)
                .Where(m => required.Contains(m.Id))
                .Select(m => new WorkshopConflict { ModuleName = m.Name, Path = m.Path })
                .ToList();
        }

        public static int RemoveStaleWorkshopConflicts(string game, string? steamPath, ModpackManifest? manifest)
        {
            var conflicts = FindStaleWorkshopConflicts(game, steamPath, manifest);
            foreach (var conflict in conflicts)
                Directory.Delete(conflict.Path, true);
            return conflicts.Count;
        }

        /// <summary>
        /// The manifest's modules, or the default ones while it lists none.
        /// </summary>
        private static IEnumerable<(string Id, string Folder)> RequiredModules(ModpackManifest? manifest) =>
            manifest is { Modules.Count: > 0 } ? manifest.Modules.Select(m => (m.Id, m.Folder)) : DefaultRequired;

        /// <summary>
        /// The Workshop content of the Steam folder and of the library the game sits in.
        /// </summary>
        private static IEnumerable<string> WorkshopFolders(string game, string? steamPath) =>
            new[] { steamPath, LibraryOf(game) }
                .Where(folder => !string.IsNullOrWhiteSpace(folder))
                .Select(folder => Path.GetFullPath(Path.Combine(folder!, "steamapps", "workshop", "content", WorkshopAppId)))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(Directory.Exists);

        /// <summary>
        /// The library above a `steamapps` folder that holds the game, or null.
        /// </summary>
        private static string? LibraryOf(string game)
        {
            for (var folder = Directory.GetParent(game); folder?.Parent != null; folder = folder.Parent)
            {
                if (string.Equals(folder.Name, "steamapps", StringComparison.OrdinalIgnoreCase))
                    return folder.Parent.FullName;
            }

            return null;
        }

        private static IEnumerable<string> ReadLibraries(string steam)
        {
            var file = Path.Combine(steam, "steamapps", "libraryfolders.vdf");
            if (!File.Exists(file))
                return Array.Empty<string>();
            return Regex.Matches(File.ReadAllText(file), "\"path\"\\s+\"([^\"]+)\"")
                .Select(match => match.Groups[1].Value.Replace("\\\\", "\\"));
        }

        private static IEnumerable<InstalledModule> ReadModules(string folder) =>
            Directory.Exists(folder)
                ? Directory.GetDirectories(folder).OrderBy(d => d, StringComparer.OrdinalIgnoreCase).Select(ReadModule).OfType<InstalledModule>()
                : Enumerable.Empty<InstalledModule>();

        /// <summary>
        /// Null when the folder has no readable `SubModule.xml` with an Id.
        /// </summary>
        private static InstalledModule? ReadModule(string folder)
        {
            var file = Path.Combine(folder, "SubModule.xml");
            if (!File.Exists(file))
                return null;
            XElement root;
            try
            {
                root = XDocument.Load(file).Root!;
            }
            catch (System.Xml.XmlException)
            {
                return null;
            }

            string? Value(string name) => root.Element(name)?.Attribute("value")?.Value;
            var id = Value("Id");
            if (string.IsNullOrWhiteSpace(id))
                return null;
            return new InstalledModule
            {
                Id = id,
                Name = Value("Name") ?? id,
                Version = Value("Version"),
                Official = string.Equals(Value("Official"), "true", StringComparison.OrdinalIgnoreCase),
                Path = folder
            };
        }
    }
}
