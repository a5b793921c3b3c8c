/*
 * Describes the feed's manifest as JSON-bound classes and loads it. ManifestClient fetches the
 * manifest over HTTP and deserializes it with the shared JsonFile options into a ModpackManifest
 * with its module and file lists, then checks the fields the rest of the launcher relies on. A
 * body that is not JSON, that parses to null, or that lacks a version, or a module or file's
 * required fields, ends as ManifestException. HTTP failures surface as the client's own
 * exceptions.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ElteRel.Core
{
    /// <summary>
    /// The feed's `manifest.json`: which modpack version is current and where its parts are.
    /// </summary>
    public sealed class ModpackManifest
    {
        public string Version { get; set; } = "";
        public DateTimeOffset? PublishedAt { get; set; }
        public string? Notes { get; set; }
        public List<ManifestModule> Modules { get; set; } = new();
        public List<ManifestFile> Files { get; set; } = new();
    }

    /// <summary>
    /// A module zip. `Version` is the one its `SubModule.xml` gives; `Url` is relative to the
    /// manifest.
    /// </summary>
    public sealed class ManifestModule
    {
        /// <summary>
        /// Holds whatever the JSON gave for the name, possibly null or blank; Name reads it through
        /// the fallback below.
        /// </summary>
        private string? _name;

        public string Id { get; set; } = "";
        /// <summary>
        /// Falls back to Folder when the stored name is null, empty or whitespace, so a module with
        /// no name and Folder "Armory" shows as "Armory".
        /// </summary>
        public string Name { get => string.IsNullOrWhiteSpace(_name) ? Folder : _name; set => _name = value; }
        public string Folder { get; set; } = "";
        public string Version { get; set; } = "";
        public string Url { get; set; } = "";
        public long Size { get; set; }
        public string Sha256 { get; set; } = "";
        public bool LiveOverridden { get; set; }
    }

    /// <summary>
    /// A loose file; `Path` is under the game folder.
    /// </summary>
    public sealed class ManifestFile
    {
        public string Path { get; set; } = "";
        public string Url { get; set; } = "";
        public long Size { get; set; }
        public string Sha256 { get; set; } = "";
    }

    public sealed class ManifestException : Exception
    {
        public ManifestException(string message) : base(message)
        {
        }
    }

    public sealed class ManifestClient
    {
        /// <summary>
        /// Supplied by the caller; this class neither creates nor disposes it.
        /// </summary>
        private readonly HttpClient _http;

        public ManifestClient(HttpClient http)
        {
            _http = http;
        }

        /// <summary>
        /// A body that is not a manifest throws `ManifestException`, whose message the launcher
        /// shows as it is.
        /// </summary>
        public async Task<ModpackManifest> GetAsync(Uri uri, CancellationToken cancellationToken)
        {
            using var response = await _http.GetAsync(uri, cancellationToken).ConfigureAwait(false);
            // Throws for a non-success status before the body is read, so an HTTP error never
            // becomes a ManifestException.
            response.EnsureSuccessStatusCode();
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            ModpackManifest? manifest;
            try
            {
                // Returns null when the body is the JSON literal null, which the version check
                // below turns into a ManifestException.
                manifest = JsonSerializer.Deserialize<ModpackManifest>(body, JsonFile.Options);
            }
            catch (JsonException)
            {
                // Only JSON syntax or type errors are translated here, and the message names the
                // requested address.
                throw new ManifestException($"The feed at {uri} did not return a modpack manifest.");
            }

            if (manifest == null || string.IsNullOrWhiteSpace(manifest.Version))
                throw new ManifestException($"The manifest at {uri} gives no modpack version.");
            foreach (var module in manifest.Modules)
            {
                // Id, Folder and Url are required for every module, while Name, Version, Size and
                // Sha256 are not checked. The first bad entry stops the whole load.
                if (string.IsNullOrWhiteSpace(module.Id) || string.IsNullOrWhiteSpace(module.Folder) || string.IsNullOrWhiteSpace(module.Url))
                    throw new ManifestException($"The manifest at {uri} lists a module without an id, folder or url.");
            }

            foreach (var file in manifest.Files)
            {
                // The same all-or-nothing rule applies to loose files: both Path and Url must be
                // non-blank.
                if (string.IsNullOrWhiteSpace(file.Path) || string.IsNullOrWhiteSpace(file.Url))
                    throw new ManifestException($"The manifest at {uri} lists a file without a path or url.");
            }

            return manifest;
        }
    }
}
