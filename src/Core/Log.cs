using System;
using System.IO;

namespace ElteRel.Core
{
    /// <summary>
    /// Appends timestamped lines to `launcher.log`. Logging never stops the launcher, so a file
    /// that can't be written is skipped.
    /// </summary>
    public static class Log
    {
        private static readonly object Gate = new();

        public static void Info(string message)
        {
            lock (Gate)
            {
                try
                {
                    File.AppendAllText(LauncherSettingsStore.DataFile("launcher.log"),
                        $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
                }
                catch (IOException)
                {
                }
            }
        }

        public static void Error(string context, Exception exception) => Info($"ERROR {context}: {exception}");
    }
}
