/*
 * Compares the manifest with the previous install record, then downloads into a work folder under
 * the game root every archive or loose file that is not already intact. Each download is checked
 * against size and SHA-256, and archives are unpacked there. Only then are the modules and files
 * the manifest dropped deleted, the new content moved into place and a fresh record saved.
 * DownloadAllAsync runs the fetches in parallel and throttles progress, while InstallAsync drives
 * the phases in sequence and reports each through the optional IProgress.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace ElteRel.Core
{
    /// <summary>
    /// InstallAsync reports these in declaration order, except that Downloading and Extracting only
    /// report when something needs fetching.
    /// </summary>
    public enum InstallPhase
    {
        Scanning,
        Downloading,
        Extracting,
        Cleaning,
        Installing
    }

    /// <summary>
    /// `Fraction` is the share of the current phase that is done.
    /// </summary>
    public sealed class InstallProgress
    {
        public InstallPhase Phase { get; init; }
        public string Detail { get; init; } = "";
        public double Fraction { get; init; }
        public long CompletedBytes { get; init; }
        public long TotalBytes { get; init; }
        public int CompletedFiles { get; init; }
        public int TotalFiles { get; init; }
        /// <summary>
        /// Only filled during Downloading, as the bytes received so far divided by the elapsed
        /// seconds.
        /// </summary>
        public double BytesPerSecond { get; init; }
    }

    public sealed class InstallResult
    {
        public int DownloadedFiles { get; init; }
        public long DownloadedBytes { get; init; }
        /// <summary>
        /// Counts manifest entries kept as they were, not single files: 3 modules and 2 loose files
        /// with 1 download give 4.
        /// </summary>
        public int ReusedFiles { get; init; }
        /// <summary>
        /// Dropped modules add the file count from their record; dropped loose files count only
        /// when they still existed on disk.
        /// </summary>
        public int RemovedFiles { get; init; }
    }

    /// <summary>
    /// Installs, updates or repairs the modpack. Everything is downloaded and unpacked in a work
    /// folder first; the game folder is only changed once all of it has arrived and verified, so a
    /// cancel or a failed download leaves the installed modules as they were.
    /// </summary>
    public sealed class ModpackInstaller
    {
        /// <summary>
        /// Kept inside the game root so the final moves stay on one volume, since Directory.Move
        /// cannot cross volumes.
        /// </summary>
        private const string WorkFolder = ".elterel-work";
        /// <summary>
        /// Supplied by the caller and not disposed here.
        /// </summary>
        private readonly HttpClient _http;

        public ModpackInstaller(HttpClient http)
        {
            _http = http;
        }

        /// <summary>
        /// One archive or loose file to fetch; `Module` is null for a loose file.
        /// </summary>
        private sealed record Download(string Name, string Url, long Size, string Sha256, ManifestModule? Module, ManifestFile? File)
        {
            /// <summary>
            /// Set by FetchAsync before the download starts, and read later to unpack the archive
            /// or move the loose file.
            /// </summary>
            public string WorkPath { get; set; } = "";
        }

        public async Task<InstallResult> InstallAsync(ModpackManifest manifest, Uri manifestUri, InstallTarget target,
            int concurrency, IProgress<InstallProgress>? progress, CancellationToken cancellationToken)
        {
            var root = target.Root;
            // Null on a first install or an unreadable record; every use below allows for that.
            var old = InstallRecordStore.TryLoad(root);
            var record = new InstallRecord { Version = manifest.Version };
            var downloads = new List<Download>();
            // Counts manifest entries, used as the Scanning total and to work out ReusedFiles.
            var items = manifest.Modules.Count + manifest.Files.Count;

            // What is intact is kept as it is and recorded again.
            foreach (var module in manifest.Modules)
            {
                progress?.Report(new InstallProgress { Phase = InstallPhase.Scanning, Detail = module.Folder, TotalFiles = items });
                // Intact means the recorded archive has the manifest's size and hash and every
                // extracted file still exists with its recorded size; file contents are not hashed
                // again.
                if (InstallRecordStore.IsModuleIntact(root, module, old))
                    record.Modules.Add(InstallRecordStore.FindRecordedModule(old, module)!);
                else
                    downloads.Add(new Download(module.Name, module.Url, module.Size, module.Sha256, module, null));
            }

            foreach (var file in manifest.Files)
            {
                // Paths match ignoring case and slash direction, through SamePath.
                var recorded = old?.Files.FirstOrDefault(f => SamePath(f.Path, file.Path));
                // A loose file is kept only when its recorded hash equals the manifest's and the
                // file on disk still has the recorded size.
                if (recorded != null && string.Equals(recorded.Sha256, file.Sha256, StringComparison.OrdinalIgnoreCase) &&
                    InstallRecordStore.FileMatches(root, recorded))
                    record.Files.Add(recorded);
                else
                    downloads.Add(new Download(file.Path, file.Url, file.Size, file.Sha256, null, file));
            }

            var work = Path.Combine(root, WorkFolder);
            try
            {
                Directory.CreateDirectory(work);
                await DownloadAllAsync(downloads, manifestUri, work, concurrency, progress, cancellationToken).ConfigureAwait(false);
                // Only archives are unpacked; loose files stay as .part files until the moves
                // below.
                var modules = downloads.Where(d => d.Module != null).ToList();
                var unpacked = 0;
                foreach (var download in modules)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var module = download.Module!;
                    // With 4 archives and 2 unpacked, Fraction is 0.5 and CompletedBytes is the
                    // manifest size of the first two.
                    progress?.Report(new InstallProgress
                    {
                        Phase = InstallPhase.Extracting, Detail = module.Folder, Fraction = (double)unpacked / modules.Count,
                        CompletedBytes = modules.Take(unpacked).Sum(d => d.Size), TotalBytes = modules.Sum(d => d.Size),
                        CompletedFiles = unpacked, TotalFiles = modules.Count
                    });
                    var folder = Path.Combine(work, "Modules", module.Folder);
                    // The archive's contents become the module folder itself, still inside the
                    // work folder.
                    ZipFile.ExtractToDirectory(download.WorkPath, folder);
                    // The file list comes from the extracted tree, with paths relative to the game
                    // root and forward slashes, such as "Modules/Foo/bin/a.dll"; these sizes
                    // decide IsModuleIntact on the next run.
                    record.Modules.Add(new RecordedModule
                    {
                        Id = module.Id,
                        Folder = module.Folder,
                        Version = module.Version,
                        Sha256 = download.Sha256,
                        Size = download.Size,
                        Files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories)
                            .Select(path => new RecordedFile
                            {
                                Path = Path.Combine("Modules", module.Folder, Path.GetRelativePath(folder, path)).Replace('\\', '/'),
                                Size = new FileInfo(path).Length
                            })
                            .ToList()
                    });
                    unpacked++;
                }

                // A cancel up to this point leaves the game folder untouched, and the finally
                // still removes the work folder.
                cancellationToken.ThrowIfCancellationRequested();
                // From here on the game folder changes, so the rest runs to its end.
                progress?.Report(new InstallProgress { Phase = InstallPhase.Cleaning, Detail = "Removing old files" });
                var removed = 0;
                // Modules whose Id no longer appears in the manifest are deleted as whole folders.
                foreach (var gone in old?.Modules.Where(m => !manifest.Modules.Any(n => string.Equals(n.Id, m.Id, StringComparison.OrdinalIgnoreCase)))
                                     ?? Enumerable.Empty<RecordedModule>())
                {
                    var folder = Path.Combine(root, "Modules", gone.Folder);
                    if (Directory.Exists(folder))
                        Directory.Delete(folder, true);
                    removed += gone.Files.Count;
                }

                foreach (var gone in old?.Files.Where(f => !manifest.Files.Any(n => SamePath(n.Path, f.Path))) ?? Enumerable.Empty<RecordedFile>())
                {
                    var path = Path.Combine(root, gone.Path);
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                        removed++;
                    }
                }

                progress?.Report(new InstallProgress { Phase = InstallPhase.Installing, Detail = "Copying into the game folder" });
                // Entries kept as intact are not in downloads, so they are neither moved nor
                // touched.
                foreach (var download in downloads)
                {
                    if (download.Module != null)
                    {
                        // The old module folder is replaced whole, so files the new archive no
                        // longer contains don't remain.
                        var destination = Path.Combine(root, "Modules", download.Module.Folder);
                        if (Directory.Exists(destination))
                            Directory.Delete(destination, true);
                        // Directory.Move needs the parent Modules folder to exist.
                        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                        Directory.Move(Path.Combine(work, "Modules", download.Module.Folder), destination);
                    }
                    else
                    {
                        var destination = Path.Combine(root, download.File!.Path);
                        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                        File.Move(download.WorkPath, destination, true);
                        // Loose files enter the record here, while modules were recorded during
                        // extraction.
                        record.Files.Add(new RecordedFile { Path = download.File.Path, Size = download.Size, Sha256 = download.Sha256 });
                    }
                }

                // Written only after every move has succeeded; if anything before throws, the old
                // record file is left as it was.
                InstallRecordStore.Save(root, record);
                return new InstallResult
                {
                    DownloadedFiles = downloads.Count,
                    DownloadedBytes = downloads.Sum(d => d.Size),
                    ReusedFiles = items - downloads.Count,
                    RemovedFiles = removed
                };
            }
            finally
            {
                // Runs on success, failure and cancel alike, removing leftover .part files and
                // unpacked folders.
                if (Directory.Exists(work))
                    Directory.Delete(work, true);
            }
        }

        /// <summary>
        /// At most `concurrency` downloads run at once. Each is checked against the manifest's
        /// size and SHA-256 before anything is unpacked.
        /// </summary>
        private async Task DownloadAllAsync(IReadOnlyList<Download> downloads, Uri manifestUri, string work, int concurrency,
            IProgress<InstallProgress>? progress, CancellationToken cancellationToken)
        {
            // The total comes from the manifest sizes, not from the server's Content-Length.
            var totalBytes = downloads.Sum(d => d.Size);
            long completedBytes = 0;
            var completedFiles = 0;
            var clock = Stopwatch.StartNew();
            var lastReport = TimeSpan.Zero;
            var gate = new object();
            // A concurrency of zero or below still allows one download at a time.
            using var slots = new SemaphoreSlim(Math.Max(1, concurrency));

            // Parallel fetches share lastReport and the counters, so the lock keeps each snapshot
            // consistent; unforced reports come at most once per 100 ms.
            void Report(string detail, bool force)
            {
                lock (gate)
                {
                    if (!force && clock.Elapsed - lastReport < TimeSpan.FromMilliseconds(100))
                        return;
                    lastReport = clock.Elapsed;
                    var done = Interlocked.Read(ref completedBytes);
                    progress?.Report(new InstallProgress
                    {
                        Phase = InstallPhase.Downloading, Detail = detail,
                        Fraction = totalBytes > 0 ? (double)done / totalBytes : 0,
                        CompletedBytes = done, TotalBytes = totalBytes,
                        CompletedFiles = completedFiles, TotalFiles = downloads.Count,
                        BytesPerSecond = clock.Elapsed.TotalSeconds > 0 ? done / clock.Elapsed.TotalSeconds : 0
                    });
                }
            }

            // Select starts every fetch at once, and each then waits for a free slot before it
            // opens a connection.
            async Task FetchAsync(Download download, int index)
            {
                await slots.WaitAsync(cancellationToken).ConfigureAwait(false);
                try
                {
                    // Named by index, such as "0.part" and "1.part", so two downloads with the
                    // same name cannot collide.
                    download.WorkPath = Path.Combine(work, index + ".part");
                    using var response = await _http.GetAsync(new Uri(manifestUri, download.Url), HttpCompletionOption.ResponseHeadersRead,
                        cancellationToken).ConfigureAwait(false);
                    response.EnsureSuccessStatusCode();
                    // The hash is built while writing, so the file is never read back to check it.
                    using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                    long size = 0;
                    await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
                    await using (var file = File.Create(download.WorkPath))
                    {
                        var buffer = new byte[81920];
                        int read;
                        while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                        {
                            await file.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                            hash.AppendData(buffer, 0, read);
                            size += read;
                            Interlocked.Add(ref completedBytes, read);
                            Report(download.Name, false);
                        }
                    }

                    var sha = Convert.ToHexString(hash.GetHashAndReset());
                    // ToHexString gives upper-case hex, so the comparison with the manifest
                    // ignores case.
                    if (size != download.Size || !string.Equals(sha, download.Sha256, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException(
                            $"The download of {download.Name} does not match the manifest (size or SHA-256 differs), so it was not installed.");
                    // A file counts as completed only after it has passed verification.
                    Interlocked.Increment(ref completedFiles);
                    Report(download.Name, true);
                }
                finally
                {
                    // Released in finally, so a failing or cancelled download still frees its
                    // slot.
                    slots.Release();
                }
            }

            // WhenAll waits for every fetch, and awaiting it rethrows the first failure; other
            // downloads keep going unless the token is cancelled.
            await Task.WhenAll(downloads.Select(FetchAsync)).ConfigureAwait(false);
        }

        /// <summary>
        /// "Modules\Foo.txt" and "modules/foo.txt" count as the same path.
        /// </summary>
        private static bool SamePath(string a, string b) =>
            string.Equals(a.Replace('\\', '/'), b.Replace('\\', '/'), StringComparison.OrdinalIgnoreCase);
    }
}
