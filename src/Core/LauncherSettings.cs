using System;
using System.Collections.Generic;
using System.IO;

namespace ElteRel.Core
{
    /// <summary>
    /// What the launcher remembers between starts, kept in `settings.json`.
    /// </summary>
    public sealed class LauncherSettings
    {
        public string? GamePath { get; set; }
        public string? SteamPath { get; set; }
        public string? ManifestUrl { get; set; }
        public bool RequireOnlineCheck { get; set; }
        public int DownloadConcurrency { get; set; } = 4;
        public List<string>? SelectedModuleIds { get; set; }
        public List<string>? FavouriteModuleIds { get; set; }
    }

    public static class LauncherSettingsStore
    {
        /// <summary>
        /// A missing or unreadable file gives new settings, so a damaged file never stops the start.
        /// </summary>
        public static LauncherSettings Load() => JsonFile.TryRead<LauncherSettings>(DataFile("settings.json")) ?? new LauncherSettings();

        public static void Save(LauncherSettings settings) => JsonFile.Write(DataFile("settings.json"), settings);

        /// <summary>
        /// The launcher's own folder. `Create` matters: without it an absent folder reads as "".
        /// The environment is read at each call, so tests can move it.
        /// </summary>
        internal static string DataFile(string name)
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
                Environment.SpecialFolderOption.Create), "ElteRel");
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, name);
        }
    }
}
