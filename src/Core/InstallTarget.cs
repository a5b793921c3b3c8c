namespace ElteRel.Core
{
    /// <summary>
    /// Where the modpack goes: module folders under `Root/Modules`, loose files under `Root`.
    /// </summary>
    public sealed class InstallTarget
    {
        private InstallTarget(string root)
        {
            Root = root;
        }

        public string Root { get; }

        public static InstallTarget Game(string path) => new(path);
    }
}
