using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ElteRel.Core
{
    public sealed class LaunchSpec
    {
        public string Arguments { get; init; } = "";
    }

    /// <summary>
    /// The server the DraleTra module joins as soon as the game has started.
    /// </summary>
    public sealed class DirectJoinRequest
    {
        public string Name { get; init; } = "";
        public string Address { get; init; } = "";
        public int Port { get; init; }
        public string? Password { get; init; }
    }

    /// <summary>
    /// `direct-join.json` in the launcher's folder, which the DraleTra module reads when the game
    /// starts. A plain start clears it, so an old request never joins by surprise.
    /// </summary>
    public static class DirectJoin
    {
        public static void Write(DirectJoinRequest request) => JsonFile.Write(LauncherSettingsStore.DataFile("direct-join.json"), request);

        public static void Clear() => File.Delete(LauncherSettingsStore.DataFile("direct-join.json"));
    }

    public static class LaunchSelection
    {
        /// <summary>
        /// The game's own multiplayer modules first, then the required ones, then the extras, each
        /// once.
        /// </summary>
        public static string Build(IEnumerable<string> extraIds, IEnumerable<string> requiredIds)
        {
            var modules = new[] { "Native", "Multiplayer" }
                .Concat(requiredIds)
                .Concat(extraIds)
                .Distinct(StringComparer.OrdinalIgnoreCase);
            return "/multiplayer _MODULES_*" + string.Join("*", modules) + "*_MODULES_";
        }
    }

    public static class GameLauncher
    {
        public static Process Launch(string game, LaunchSpec spec, DirectJoinRequest? join)
        {
            if (join != null)
                DirectJoin.Write(join);
            else
                DirectJoin.Clear();
            var folder = Path.Combine(game, "bin", "Win64_Shipping_Client");
            return Process.Start(new ProcessStartInfo(Path.Combine(folder, "Bannerlord.exe"), spec.Arguments)
            {
                WorkingDirectory = folder,
                UseShellExecute = false
            })!;
        }

        public static bool IsBannerlordRunning()
        {
            var processes = FindGame();
            foreach (var process in processes)
                process.Dispose();
            return processes.Count > 0;
        }

        /// <summary>
        /// Asks the game to close, then ends what is still open after a few seconds, or at once when it
        /// shows no window to close.
        /// </summary>
        public static async Task CloseGameAsync(CancellationToken cancellationToken)
        {
            foreach (var process in FindGame())
            {
                using (process)
                {
                    if (process.CloseMainWindow())
                    {
                        using var grace = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                        grace.CancelAfter(TimeSpan.FromSeconds(5));
                        try
                        {
                            await process.WaitForExitAsync(grace.Token).ConfigureAwait(false);
                        }
                        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                        {
                        }
                    }

                    if (!process.HasExited)
                    {
                        process.Kill(true);
                        await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
                    }
                }
            }
        }

        private static List<Process> FindGame()
        {
            var found = new List<Process>();
            foreach (var process in Process.GetProcesses())
            {
                if (process.ProcessName.StartsWith("Bannerlord", StringComparison.OrdinalIgnoreCase))
                    found.Add(process);
                else
                    process.Dispose();
            }

            return found;
        }
    }
}
