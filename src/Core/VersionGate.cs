/*
 * Decides whether Play is allowed. The caller gathers launcher state into a GateInput, and
 * VersionGate.Decide tests its conditions in a fixed order. It returns the first matching
 * PlayBlock in a GateDecision, whose CanPlay is true only for None.
 */
namespace ElteRel.Core
{
    /// <summary>
    /// Why the game can't be started now; None means it can.
    /// </summary>
    public enum PlayBlock
    {
        None,
        Busy,
        NoGame,
        AlreadyRunning,
        Checking,
        NoFeed,
        Offline,
        NotInstalled,
        GameVersionMismatch,
        UpdateRequired,
        FilesChanged
    }

    public sealed class GateInput
    {
        public bool FeedConfigured { get; init; }
        public bool GameFound { get; init; }
        public bool CheckCompleted { get; init; }
        public bool CheckSucceeded { get; init; }
        public string? CheckError { get; init; }
        public bool RequireOnlineCheck { get; init; }
        public string? InstalledVersion { get; init; }
        public string? RemoteVersion { get; init; }
        public bool UpdateAvailable { get; init; }
        /// <summary>
        /// Null when there is nothing to check the files against.
        /// </summary>
        public bool? FilesIntact { get; init; }
        public string? InstalledGameVersion { get; init; }
        public string? RequiredGameVersion { get; init; }
        public bool Busy { get; init; }
        public bool GameRunning { get; init; }
        public bool JustLaunched { get; init; }
    }

    public sealed class GateDecision
    {
        public GateDecision(PlayBlock block)
        {
            Block = block;
        }

        public PlayBlock Block { get; }
        public bool CanPlay => Block == PlayBlock.None;
    }

    public static class VersionGate
    {
        /// <summary>
        /// The first rule that matches wins. Without a successful check an installed modpack may
        /// still be played, unless the user requires the online check.
        /// </summary>
        public static GateDecision Decide(GateInput input)
        {
            // Any non-empty InstalledVersion counts as installed; null and empty both mean not
            // installed.
            var installed = !string.IsNullOrEmpty(input.InstalledVersion);
            PlayBlock block;
            // Busy is tested first, so a running operation hides every other reason, even a
            // missing game.
            if (input.Busy)
                block = PlayBlock.Busy;
            else if (!input.GameFound)
                block = PlayBlock.NoGame;
            else if (input.GameRunning)
                block = PlayBlock.AlreadyRunning;
            else if (!input.CheckCompleted)
                block = PlayBlock.Checking;
            else if (!input.FeedConfigured || !input.CheckSucceeded)
                block = input.RequireOnlineCheck || !installed
                    ? input.FeedConfigured ? PlayBlock.Offline : PlayBlock.NoFeed
                    : input.FilesIntact == false ? PlayBlock.FilesChanged : PlayBlock.None;
            else if (!installed)
                block = PlayBlock.NotInstalled;
            else if (!string.IsNullOrEmpty(input.InstalledGameVersion) && !string.IsNullOrEmpty(input.RequiredGameVersion) &&
                     input.InstalledGameVersion != input.RequiredGameVersion)
                block = PlayBlock.GameVersionMismatch;
            else if (input.InstalledVersion != input.RemoteVersion || input.UpdateAvailable)
                block = PlayBlock.UpdateRequired;
            else if (input.FilesIntact == false)
                block = PlayBlock.FilesChanged;
            else
                block = PlayBlock.None;
            return new GateDecision(block);
        }
    }
}
