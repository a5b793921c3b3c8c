using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ElteRel.Core
{
    /// <summary>
    /// What the launcher installed, kept in `ElteRel.install.json` in the game folder. File paths
    /// are relative to the game folder.
    /// </summary>
    public sealed class InstallRecord
    {
        public string Version { get; set; } = "";
        public List<RecordedModule> Modules { get; set; } = new();
        public List<RecordedFile> Files { get; set; } = new();
    }

    public sealed class RecordedModule
    {
        public string Id { get; set; } = "";
        public string Folder { get; set; } = "";
        public string Version { get; set; } = "";
        /// <summary>
        /// The archive the module came from, so a changed archive is seen as an update.
        /// </summary>
        public string Sha256 { get; set; } = "";
        public long Size { get; set; }
        public List<RecordedFile> Files { get; set; } = new();
    }

    /// <summary>
    /// `Sha256` is kept for loose files only, which are downloaded as they are.
    /// </summary>
    public sealed class RecordedFile
    {
        public string Path { get; set; } = "";
        public long Size { get; set; }
        public string? Sha256 { get; set; }
    }

    public static class InstallRecordStore
    {
        private const string FileName = "ElteRel.install.json";

        public static InstallRecord? TryLoad(string root) => JsonFile.TryRead<InstallRecord>(Path.Combine(root, FileName));

        public static void Save(string root, InstallRecord record) => JsonFile.Write(Path.Combine(root, FileName), record);

        public static RecordedModule? FindRecordedModule(InstallRecord? record, ManifestModule module) =>
            record?.Modules.FirstOrDefault(m => string.Equals(m.Id, module.Id, StringComparison.OrdinalIgnoreCase));

        public static bool ArchiveMatchesExpected(ManifestModule module, RecordedModule? recorded) =>
            recorded != null && recorded.Size == module.Size &&
            string.Equals(recorded.Sha256, module.Sha256, StringComparison.OrdinalIgnoreCase);

        public static bool IsModuleIntact(string root, ManifestModule module, InstallRecord? record)
        {
            var recorded = FindRecordedModule(record, module);
            return recorded != null && ArchiveMatchesExpected(module, recorded) && recorded.Files.All(file => FileMatches(root, file));
        }

        public static bool FilesMatchSizes(string root, InstallRecord record) =>
            record.Modules.SelectMany(m => m.Files).Concat(record.Files).All(file => FileMatches(root, file));

        internal static bool FileMatches(string root, RecordedFile file)
        {
            var info = new FileInfo(Path.Combine(root, file.Path));
            return info.Exists && info.Length == file.Size;
        }
    }
}
