/*
 * Holds the launcher's English texts in one keyed table and turns them into display strings.
 * Format looks a key up and fills its numbered placeholders using the invariant culture;
 * LocateError and ServerError map failure enums to fixed messages. A single shared instance S
 * serves all callers, and nothing here changes after construction.
 */
using System.Collections.Generic;
using System.Globalization;

namespace ElteRel.Core
{
    /// <summary>
    /// Every text the launcher shows, in English. The view model asks for them by key.
    /// </summary>
    public sealed class UiText
    {
        /// <summary>
        /// One instance for the whole launcher, created on first use of the class.
        /// </summary>
        public static UiText S { get; } = new();

        /// <summary>
        /// Keys use the default ordinal, case-sensitive comparer, so "FeedMissing" would not find
        /// "feedMissing". Texts with {0} or {1} need that many arguments in Format. Some keys share
        /// a text, such as starting and startingGame, so headlines can match while their detail
        /// keys differ.
        /// </summary>
        private readonly Dictionary<string, string> _texts = new()
        {
            ["cancel"] = "CANCEL",
            ["cancelled"] = "Cancelled. Nothing was changed in the game folder.",
            ["checking"] = "Checking the modpack",
            ["checkingDetail"] = "Reading the feed and your game folder.",
            ["checkingFiles"] = "Checking installed files",
            ["cleaning"] = "Cleaning up",
            ["closingGame"] = "Closing Bannerlord",
            ["closingGameDetail"] = "The game holds the module files open, so it is closed before the update.",
            ["copying"] = "Copying into the game folder",
            ["download"] = "DOWNLOAD",
            ["downloadFailed"] = "Download failed: {0}",
            ["downloading"] = "Downloading the modpack",
            ["enterFeed"] = "ENTER FEED",
            ["extracting"] = "Unpacking modules",
            ["feedMissing"] = "No modpack feed",
            ["feedMissingDetail"] = "Enter the feed address in the settings to check for the modpack.",
            ["feedTimeout"] = "The feed did not answer in time. Check your connection and try again.",
            ["filesChanged"] = "Files changed",
            ["filesChangedDetail"] = "Some modpack files are missing or changed. Repair puts them back.",
            ["filesChangedOffline"] = "Files changed",
            ["filesChangedOfflineDetail"] = "Some modpack files are missing or changed, and the feed can't be reached to repair them.",
            ["folderLocked"] = "A file in the game folder is in use or locked. Close the game and try again.",
            ["foundNotInstalled"] = "Bannerlord found. The modpack is not installed yet.",
            ["foundTick"] = "✓ Bannerlord found with the modpack.",
            ["gameClosed"] = "Bannerlord closed right after it started. Check the game's own files in Steam.",
            ["gameInstall"] = "GAME INSTALL",
            ["gameOpen"] = "Bannerlord is open",
            ["gameOpenDetail"] = "Close the game to update or start it again.",
            ["installMismatch"] = "The install did not complete: the game folder reads {0}. Try Repair.",
            ["joinGoes"] = "Starts Bannerlord and joins {0}.",
            ["joinLocked"] = "Checking before joining the server.",
            ["joinOffline"] = "{0} is offline.",
            ["joinSelect"] = "Select a server to join.",
            ["noModpack"] = "no modpack",
            ["notInstalled"] = "Modpack not installed",
            ["notInstalledDetail"] = "Download modpack {0} to play.",
            ["notSelected"] = "Not selected",
            ["offline"] = "Feed offline",
            ["offlineFallback"] = "The feed could not be checked.",
            ["play"] = "PLAY",
            ["playLocked"] = "Checking before starting the game.",
            ["pleaseWait"] = "PLEASE WAIT",
            ["ready"] = "Ready to play",
            ["readyDetail"] = "Modpack {0} is installed and up to date.",
            ["readyOffline"] = "Ready to play offline",
            ["readyOfflineDetail"] = "Modpack {0} is installed; the feed could not be checked.",
            ["removingOld"] = "Removing old files",
            ["repair"] = "REPAIR",
            ["retry"] = "RETRY",
            ["selectSteam"] = "Select your game folder",
            ["selectSteamDetail"] = "Choose the Bannerlord folder, or your Steam folder or library.",
            ["selectSteamBtn"] = "SELECT FOLDER",
            ["selectSteamFirst"] = "Select the game folder first.",
            ["serverExists"] = "That server is already in the list.",
            ["serversAdded"] = "· {0} added by you",
            ["serversEmpty"] = "No servers listed.",
            ["serversFailDetail"] = "Server list unavailable: {0}",
            ["serversOnline"] = "{0} of {1} online",
            ["serversPending"] = "Loading servers…",
            ["startedJoinDetail"] = "Joining {0} with modpack {1}.",
            ["startedPlayDetail"] = "Bannerlord is starting with modpack {0}.",
            ["starting"] = "Starting Bannerlord",
            ["startingDetail"] = "The game is starting.",
            ["startingGame"] = "Starting Bannerlord",
            ["startingJoinDetail"] = "Starting the game to join {0}.",
            ["startingPlayDetail"] = "Starting the game with the modpack.",
            ["statusAction"] = "ACTION NEEDED",
            ["statusBlocked"] = "BLOCKED",
            ["statusReady"] = "READY",
            ["statusWorking"] = "WORKING",
            ["timeLeft"] = " · {0} left",
            ["unpackingModules"] = "Installing modules",
            ["update"] = "UPDATE",
            ["updateAvailableDetail"] = "A module of the modpack has changed. Update to play.",
            ["updateRequired"] = "Update required",
            ["updateRequiredDetail"] = "Modpack {0} is installed; {1} is current. Update to play.",
            ["working"] = "Working",
            ["workingDetail"] = "Please wait."
        };

        /// <summary>
        /// The invariant culture keeps formatted arguments the same on every machine; for example,
        /// 1234.5 prints as "1234.5" even where the system uses a decimal comma.
        /// </summary>
        public CultureInfo Culture => CultureInfo.InvariantCulture;

        /// <summary>
        /// An unknown key throws KeyNotFoundException, and too few arguments for the placeholders
        /// throw FormatException. For example, Format("notInstalledDetail", "1.0.0") gives
        /// "Download modpack 1.0.0 to play.".
        /// </summary>
        public string Format(string key, params object[] args) => string.Format(Culture, _texts[key], args);

        /// <summary>
        /// NoFolder and FolderMissing have their own messages; every other LocateFailure value
        /// shows the not-found text.
        /// </summary>
        public string LocateError(LocateFailure failure) => failure switch
        {
            LocateFailure.NoFolder => "Choose a folder first.",
            LocateFailure.FolderMissing => "That folder does not exist.",
            _ => "Bannerlord is not in that folder. Choose the game folder, or your Steam folder or library."
        };

        /// <summary>
        /// The two address errors have their own messages; every other value, PortInvalid included,
        /// gets the port range text.
        /// </summary>
        public string ServerError(ServerInputError error) => error switch
        {
            ServerInputError.AddressMissing => "Enter the server's address.",
            ServerInputError.AddressInvalid => "That is not a valid server address.",
            _ => "The port must be a number from 1 to 65535."
        };
    }
}
