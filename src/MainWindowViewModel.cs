/*
 * Runs the launcher window: it finds the game folder, fetches a modpack manifest from a feed, and
 * asks VersionGate whether the player may play or must download, update, repair or fix setup. It
 * also drives installs, game launches and a server list. Every long operation goes through
 * RunAsync, which allows one run at a time, provides a cancellation token, turns exceptions into
 * the Error text, and ends with ApplyGate so headline, status flags and the primary button match
 * the new state. RefreshAsync fills the shared fields _manifest, _manifestUri, _record,
 * _checkSucceeded and _filesIntact; CurrentDecision, Describe and RefreshModules read them later.
 * StartAsync is the entry point, and the view must assign Browse and EditSettings before those
 * commands do anything.
 */
using ElteRel.Core;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace ElteRel
{
    public sealed class MainWindowViewModel : Observable
    {
        /// <summary>
        /// The action the primary button performs. ApplyChrome sets Cancel while an operation runs,
        /// ApplyDecision maps the gate's block to one of the others, and PrimaryAsync dispatches on
        /// it. None means the button stays disabled and a press does nothing.
        /// </summary>
        private enum UiAction
        {
            None,
            Play,
            Update,
            Check,
            Settings,
            Browse,
            Cancel
        }

        private readonly HttpClient _http;
        private readonly ManifestClient _manifests;
        private readonly ModpackInstaller _installer;
        /// <summary>
        /// RunAsync creates a new source at the start of every run. Cancel signals whichever source
        /// is current, so a cancel between runs hits a finished run's source and does not affect
        /// the next run.
        /// </summary>
        private CancellationTokenSource? _operation;
        /// <summary>
        /// Interlocked 0/1 guard that makes RunAsync refuse overlapping runs. _busy mirrors it for
        /// the UI checks, and RunAsync clears both in its finally block.
        /// </summary>
        private int _running;
        private string _headline = "";
        private string _detail = "";
        private string _statusLabel = "";
        private string _gameVersionText = "—";
        private string _gamePathText = "Not selected";
        private string _gameInstallHeader = "GAME FOLDER";
        private string _packSizeText = "—";
        private string _publishedText = "—";
        private string _notes = "";
        private string _progressText = "";
        private string _error = "";
        private string _primaryLabel = "PLEASE WAIT";
        private UiAction _action;
        private ModpackManifest? _manifest;
        private Uri? _manifestUri;
        private InstallRecord? _record;
        /// <summary>
        /// False while RefreshAsync is in progress and true once it ends, whether it succeeded or
        /// failed. The gate and RefreshOnActivated use it to tell "still checking" from a finished
        /// check.
        /// </summary>
        private bool _checkCompleted;
        private bool _checkSucceeded;
        private string? _checkError;
        /// <summary>
        /// Three states: true when files match, false when something differs, and null when nothing
        /// can be judged (no game target, or no manifest modules and no install record).
        /// </summary>
        private bool? _filesIntact;
        /// <summary>
        /// Set right after a launch so that a running game is described as "starting" rather than
        /// "already open". CheckAsync clears it.
        /// </summary>
        private bool _justLaunched;
        private double _progressValue;
        private bool _showProgress;
        private bool _hasNotes;
        private bool _hasError;
        private bool _primaryEnabled;
        private bool _sideEnabled = true;
        private bool _isOk;
        private bool _isWarn;
        private bool _isBad;
        private bool _isIdle = true;
        private bool _busy;
        private bool _showFound;
        private bool _hasExtraLaunchMods;
        private bool _hasWorkshopWarning;
        private string _workshopWarningText = "";
        private string _foundText = "";
        private string _unpackPathText = "";
        private bool _showModpack = true;
        private bool _showServerTab;
        private bool _showServers;
        private bool _showSettings;
        private bool _showSetup;
        private bool _hasSuggestedSteam;
        private string _suggestedSteamText = "";
        private bool _hasSetupError;
        private string _setupError = "";
        /// <summary>
        /// Separates a feed timeout from other network failures, so Describe can pick the timeout
        /// text for the Offline block.
        /// </summary>
        private bool _feedTimedOut;
        private string _serverStatus = "";
        /// <summary>
        /// _serverOnline, _serverTotal, _serverAdded, _serverFail and _serversLoaded are the inputs
        /// PublishServerStatus turns into the ServerStatus line.
        /// </summary>
        private int _serverOnline;
        private int _serverTotal;
        private int _serverAdded;
        private string? _serverFail;
        private bool _serversLoaded;
        private string _addName = "";
        private string _addAddress = "";
        private string _addPort = "";
        private string _addPassword = "";
        private string _joinPassword = "";
        private ServerEntry? _selectedServer;
        /// <summary>
        /// Separate 0/1 guard so that only one server list refresh runs at a time, independent of
        /// the main RunAsync guard.
        /// </summary>
        private int _refreshingServers;
        /// <summary>
        /// Remembers whether the settings page was opened from the servers tab, so HideSettingsPage
        /// can return there.
        /// </summary>
        private bool _settingsFromServers;

        public MainWindowViewModel()
        {
            FeedAddress.ConfigureNetworkDefaults();

            // The client-wide timeout is disabled, because the 100-second HttpClient default would
            // cut off long downloads. Limits come from tokens instead: RefreshAsync links a
            // 25-second timeout, and installs stop only through the operation token.
            _http = new HttpClient(new HttpClientHandler
            {
                AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate
            }) { Timeout = Timeout.InfiniteTimeSpan };
            _http.DefaultRequestHeaders.UserAgent.ParseAdd("ElteRel/1.0 (+https://launcher-home.example)");
            // Manifest fetches, installs and the server catalog share this one HttpClient,
            // including its decompression and User-Agent settings.
            _manifests = new ManifestClient(_http);
            _installer = new ModpackInstaller(_http);
            // Every button is an AsyncCommand. The add and remove server handlers are synchronous
            // and wrapped to return a completed task.
            PrimaryCommand = new AsyncCommand(PrimaryAsync);
            SettingsCommand = new AsyncCommand(OpenSettingsAsync);
            BrowseCommand = new AsyncCommand(OpenBrowseAsync);
            RefreshAllCommand = new AsyncCommand(RefreshAllAsync);
            CleanWorkshopCommand = new AsyncCommand(CleanWorkshopAsync);
            ShowModpackCommand = new AsyncCommand(() => SelectTabAsync(false));
            ShowServersCommand = new AsyncCommand(() => SelectTabAsync(true));
            RefreshServersCommand = new AsyncCommand(RefreshServersAsync);
            AddServerCommand = new AsyncCommand(() => { AddServer(); return Task.CompletedTask; });
            RemoveServerCommand = new AsyncCommand(() => { RemoveServer(); return Task.CompletedTask; });
            JoinCommand = new AsyncCommand(JoinAsync);
            UseSuggestedSteamCommand = new AsyncCommand(UseSuggestedFolderAsync);
        }

        /// <summary>
        /// The view assigns these delegates to open the folder picker and the settings dialog.
        /// While either is null, the matching command returns without doing anything.
        /// </summary>
        public Func<Task>? Browse { get; set; }
        public Func<Task>? EditSettings { get; set; }
        public ICommand PrimaryCommand { get; }
        public ICommand SettingsCommand { get; }
        public ICommand BrowseCommand { get; }
        public ICommand RefreshAllCommand { get; }
        public ICommand CleanWorkshopCommand { get; }
        public ICommand ShowModpackCommand { get; }
        public ICommand ShowServersCommand { get; }
        public ICommand RefreshServersCommand { get; }
        public ICommand AddServerCommand { get; }
        public ICommand RemoveServerCommand { get; }
        public ICommand JoinCommand { get; }
        public ICommand UseSuggestedSteamCommand { get; }
        public LauncherSettings Settings { get; private set; } = new();
        public ObservableCollection<RequiredModuleRow> RequiredModules { get; } = new();
        public ObservableCollection<LaunchModChoice> LaunchMods { get; } = new();
        public ObservableCollection<ServerEntry> Servers { get; } = new();

        public string Headline { get => _headline; private set => Set(ref _headline, value); }
        public string Detail { get => _detail; private set => Set(ref _detail, value); }
        public string StatusLabel { get => _statusLabel; private set => Set(ref _statusLabel, value); }
        public string GameVersionText { get => _gameVersionText; private set => Set(ref _gameVersionText, value); }
        public string GamePathText { get => _gamePathText; private set => Set(ref _gamePathText, value); }
        public string GameInstallHeader { get => _gameInstallHeader; private set => Set(ref _gameInstallHeader, value); }
        public string PackSizeText { get => _packSizeText; private set => Set(ref _packSizeText, value); }
        public string PublishedText { get => _publishedText; private set => Set(ref _publishedText, value); }
        public string Notes { get => _notes; private set => Set(ref _notes, value); }
        public string ProgressText { get => _progressText; private set => Set(ref _progressText, value); }
        public string Error { get => _error; private set => Set(ref _error, value); }
        public string PrimaryLabel { get => _primaryLabel; private set => Set(ref _primaryLabel, value); }
        public double ProgressValue { get => _progressValue; private set => Set(ref _progressValue, value); }
        public bool ShowProgress { get => _showProgress; private set => Set(ref _showProgress, value); }
        public bool HasNotes { get => _hasNotes; private set => Set(ref _hasNotes, value); }
        /// <summary>
        /// ShowLauncherError depends on _hasError, so this setter raises a change notification for
        /// it as well.
        /// </summary>
        public bool HasError { get => _hasError; private set { Set(ref _hasError, value); Notify(nameof(ShowLauncherError)); } }
        /// <summary>
        /// The launcher error banner is hidden while the settings page is open, even when an error
        /// is pending.
        /// </summary>
        public bool ShowLauncherError => _hasError && !_showSettings;
        public bool PrimaryEnabled { get => _primaryEnabled; private set => Set(ref _primaryEnabled, value); }
        public bool SideEnabled { get => _sideEnabled; private set => Set(ref _sideEnabled, value); }
        public bool IsOk { get => _isOk; private set => Set(ref _isOk, value); }
        public bool IsWarn { get => _isWarn; private set => Set(ref _isWarn, value); }
        public bool IsBad { get => _isBad; private set => Set(ref _isBad, value); }
        public bool IsIdle { get => _isIdle; private set => Set(ref _isIdle, value); }
        public bool ShowFound { get => _showFound; private set => Set(ref _showFound, value); }
        public bool HasExtraLaunchMods { get => _hasExtraLaunchMods; private set => Set(ref _hasExtraLaunchMods, value); }
        public bool HasWorkshopWarning { get => _hasWorkshopWarning; private set => Set(ref _hasWorkshopWarning, value); }
        public string WorkshopWarningText { get => _workshopWarningText; private set => Set(ref _workshopWarningText, value); }
        public string FoundText { get => _foundText; private set => Set(ref _foundText, value); }
        public string UnpackPathText { get => _unpackPathText; private set => Set(ref _unpackPathText, value); }
        public bool ShowModpack { get => _showModpack; private set => Set(ref _showModpack, value); }
        public bool ShowServerTab { get => _showServerTab; private set => Set(ref _showServerTab, value); }
        public bool ShowServers { get => _showServers; private set => Set(ref _showServers, value); }
        /// <summary>
        /// ShowLauncherError and ShowPlayFooter both depend on this flag, so the setter notifies
        /// them too.
        /// </summary>
        public bool ShowSettings
        {
            get => _showSettings;
            private set
            {
                Set(ref _showSettings, value);
                Notify(nameof(ShowLauncherError), nameof(ShowPlayFooter));
            }
        }

        public bool ShowSetup
        {
            get => _showSetup;
            private set
            {
                Set(ref _showSetup, value);
                Notify(nameof(ShowPlayFooter));
            }
        }

        /// <summary>
        /// The play footer appears only when neither the settings page nor the setup guide is open.
        /// </summary>
        public bool ShowPlayFooter => !_showSettings && !_showSetup;

        public bool HasSuggestedSteam { get => _hasSuggestedSteam; private set => Set(ref _hasSuggestedSteam, value); }
        public bool HasSetupError { get => _hasSetupError; private set => Set(ref _hasSetupError, value); }
        public string SuggestedSteamText { get => _suggestedSteamText; private set => Set(ref _suggestedSteamText, value); }
        public string SetupError { get => _setupError; private set => Set(ref _setupError, value); }

        /// <summary>
        /// The origin tab is recorded only when the page is first opened. A second call while it is
        /// open would read ShowServers as false (this method clears it) and lose the origin.
        /// </summary>
        public void ShowSettingsPage()
        {
            if (!ShowSettings)
                _settingsFromServers = ShowServers;
            ShowSettings = true;
            ShowModpack = false;
            ShowServers = false;
        }

        /// <summary>
        /// Returns to the servers tab only if settings was opened from it and the tab is still
        /// offered. If the game folder stopped being valid meanwhile, the modpack tab is shown
        /// instead.
        /// </summary>
        public void HideSettingsPage()
        {
            ShowSettings = false;
            var restoreServers = _settingsFromServers && ShowServerTab;
            ShowServers = restoreServers;
            ShowModpack = !restoreServers;
        }
        public string ServerStatus { get => _serverStatus; private set => Set(ref _serverStatus, value); }
        public string AddName { get => _addName; set => Set(ref _addName, value); }
        public string AddAddress { get => _addAddress; set => Set(ref _addAddress, value); }
        public string AddPort { get => _addPort; set => Set(ref _addPort, value); }
        public string AddPassword { get => _addPassword; set => Set(ref _addPassword, value); }
        public string JoinPassword { get => _joinPassword; set => Set(ref _joinPassword, value); }
        public bool HasSelectedServer => SelectedServer != null;
        public string SelectedTitle => SelectedServer?.Name ?? "";
        public string SelectedEndpoint => SelectedServer?.Endpoint ?? "";
        public string SelectedMeta => SelectedServer?.Meta ?? "";
        public bool HasSelectedMeta => SelectedMeta.Length > 0;
        /// <summary>
        /// Joining needs a selected server, no running operation, a gate that allows play, and a
        /// server that is either local or reported online. This value is not recomputed on its own:
        /// ApplyChrome, ApplyDecision and the SelectedServer setter raise the notification.
        /// </summary>
        public bool CanJoin => SelectedServer != null && !_busy && CurrentDecision().CanPlay &&
                               (SelectedServer.Local || SelectedServer.Online);
        /// <summary>
        /// Only user-added (Local) entries can be removed, and not while an operation runs.
        /// </summary>
        public bool CanRemoveServer => SelectedServer is { Local: true } && !_busy;
        /// <summary>
        /// Checked in a fixed order: no selection, then the gate's own blocking reason, then a
        /// remote server that is offline, and only then the "join goes to" text.
        /// </summary>
        public string JoinHint
        {
            get
            {
                if (SelectedServer == null)
                    return T("joinSelect");
                var decision = CurrentDecision();
                if (!decision.CanPlay)
                    return Describe(decision).Detail;
                if (!SelectedServer.Local && !SelectedServer.Online)
                    return T("joinOffline", SelectedServer.Name);
                return T("joinGoes", SelectedServer.Name);
            }
        }
        public ServerEntry? SelectedServer
        {
            get => _selectedServer;
            set
            {
                // Assigning the same instance does nothing. Otherwise the entry's saved password
                // is copied into the backing field, and every dependent property is notified in a
                // single call.
                if (ReferenceEquals(_selectedServer, value))
                    return;
                _selectedServer = value;
                _joinPassword = value?.Password ?? "";
                Notify(nameof(SelectedServer), nameof(JoinPassword), nameof(HasSelectedServer),
                    nameof(SelectedTitle), nameof(SelectedEndpoint), nameof(SelectedMeta),
                    nameof(HasSelectedMeta), nameof(CanJoin), nameof(CanRemoveServer), nameof(JoinHint));
            }
        }

        /// <summary>
        /// Prefers the saved GamePath when that directory exists, then a detected game folder, then
        /// the detected Steam install. The result can be null or a missing folder, so callers check
        /// before using it.
        /// </summary>
        public string SuggestedGameOrSteamFolder
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(Settings.GamePath) && Directory.Exists(Settings.GamePath))
                    return Settings.GamePath!;
                return GameLocator.TryFind()?.GamePath ?? GameLocator.TryReadSteamInstall();
            }
        }

        /// <summary>
        /// An environment variable, trimmed, overrides the feed address from settings. Without it,
        /// FeedAddress.ResolveOrDefault decides from Settings.ManifestUrl.
        /// </summary>
        private string EffectiveManifestUrl()
        {
            var env = Environment.GetEnvironmentVariable("DRALETRA_MANIFEST_URL");
            if (!string.IsNullOrWhiteSpace(env))
                return env.Trim();
            return FeedAddress.ResolveOrDefault(Settings.ManifestUrl);
        }

        /// <summary>
        /// Loads settings and, when the saved game path is not a valid game root, tries to find the
        /// game from the saved SteamPath and then by automatic search. A found location is saved
        /// and a check follows. Otherwise the setup guide is shown, the side buttons are disabled,
        /// and no check runs.
        /// </summary>
        public Task StartAsync()
        {
            Settings = LauncherSettingsStore.Load();
            if (!GameLocator.IsGameRoot(Settings.GamePath))
            {
                // Locate can return a result without a Location, so a failed lookup from the saved
                // SteamPath falls through to TryFind.
                var locate = !string.IsNullOrWhiteSpace(Settings.SteamPath)
                    ? GameLocator.Locate(Settings.SteamPath!).Location
                    : null;
                locate ??= GameLocator.TryFind();

                if (locate != null)
                {
                    Settings.GamePath = locate.GamePath;
                    // Keeps the previously saved SteamPath when detection reports none.
                    Settings.SteamPath = locate.SteamPath ?? Settings.SteamPath;
                    LauncherSettingsStore.Save(Settings);
                }
                else
                {
                    ShowSetup = true;
                    SideEnabled = false;
                    RefreshSetupOffer();
                    Log.Info("setup guide (Bannerlord not auto-detected)");
                    return Task.CompletedTask;
                }
            }

            Log.Info("launcher start; game=" + Settings.GamePath);
            return CheckAsync();
        }

        /// <summary>
        /// Offers the suggested folder only when it is non-blank and exists on disk. Otherwise the
        /// suggestion button is hidden.
        /// </summary>
        private void RefreshSetupOffer()
        {
            var suggested = SuggestedGameOrSteamFolder;
            var has = !string.IsNullOrWhiteSpace(suggested) && Directory.Exists(suggested);
            HasSuggestedSteam = has;
            SuggestedSteamText = has ? suggested : "";
        }

        /// <summary>
        /// When there is nothing usable to suggest, this falls back to the folder picker instead of
        /// failing.
        /// </summary>
        private Task UseSuggestedFolderAsync()
        {
            if (_busy)
                return Task.CompletedTask;
            var path = SuggestedGameOrSteamFolder;
            if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
                return OpenBrowseAsync();
            return SetSelectedDirectoryAsync(path);
        }

        /// <summary>
        /// Accepts a game or Steam folder chosen by the user. A failure shows on the setup page
        /// while setup is open, or in the main error banner otherwise. On success it leaves setup,
        /// clears the setup error, saves both paths and runs a full check.
        /// </summary>
        public Task SetSelectedDirectoryAsync(string path)
        {
            var located = GameLocator.Locate(path);
            if (!located.Ok || located.Location == null)
            {
                if (ShowSetup)
                {
                    SetupError = UiText.S.LocateError(located.Error);
                    HasSetupError = true;
                    return Task.CompletedTask;
                }

                Error = UiText.S.LocateError(located.Error);
                HasError = true;
                return Task.CompletedTask;
            }

            ShowSetup = false;
            SetupError = "";
            HasSetupError = false;
            Settings.SteamPath = located.Location.SteamPath;
            Settings.GamePath = located.Location.GamePath;
            LauncherSettingsStore.Save(Settings);
            Log.Info($"selected game {Settings.GamePath} ({located.Location.PlatformLabel}); modules {located.Location.Modules.Count}");
            return CheckAsync();
        }

        /// <summary>
        /// Only a saved dialog persists Settings and reruns the check, so edited feed or folder
        /// values take effect. A cancelled dialog changes nothing here.
        /// </summary>
        public async Task SettingsClosedAsync(bool saved)
        {
            if (!saved) return;
            LauncherSettingsStore.Save(Settings);
            await CheckAsync().ConfigureAwait(true);
        }

        public void Cancel() => _operation?.Cancel();

        /// <summary>
        /// Light refresh on window activation with no network call: it reloads the install record,
        /// re-evaluates files and reapplies the gate. It is skipped while busy, before the first
        /// check has finished, and while setup or settings is open. Any exception is only logged,
        /// so activation never shows an error.
        /// </summary>
        public void RefreshOnActivated()
        {
            if (_busy || !_checkCompleted || ShowSetup || ShowSettings)
                return;
            if (!GameLocator.IsGameRoot(Settings.GamePath))
                return;
            try
            {
                var target = CurrentInstallTarget();
                _record = InstallRecordStore.TryLoad(target.Root);
                _filesIntact = EvaluateFilesIntact(target);
                ApplyGate();
            }
            catch (Exception exception)
            {
                Log.Error("activated-refresh", exception);
            }
        }

        private Task RefreshAllAsync()
        {
            if (_busy || ShowSetup || ShowSettings)
                return Task.CompletedTask;
            return CheckAsync();
        }

        /// <summary>
        /// Runs inside RunAsync so the closing ApplyGate rebuilds the module rows and the workshop
        /// warning after the folders are removed. The record and file state are reloaded because
        /// removing folders can change what counts as intact.
        /// </summary>
        private Task CleanWorkshopAsync()
        {
            if (_busy || ShowSetup || ShowSettings || !GameLocator.IsGameRoot(Settings.GamePath))
                return Task.CompletedTask;

            return RunAsync(cancellationToken =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                var removed = GameLocator.RemoveStaleWorkshopConflicts(Settings.GamePath!, Settings.SteamPath, _manifest);
                Log.Info($"removed {removed} stale workshop folder(s)");
                var target = CurrentInstallTarget();
                _record = InstallRecordStore.TryLoad(target.Root);
                _filesIntact = EvaluateFilesIntact(target);
                return Task.CompletedTask;
            });
        }

        /// <summary>
        /// Clears _justLaunched so a game that is still running is now described as already open,
        /// not as starting.
        /// </summary>
        private Task CheckAsync() => RunAsync(async cancellationToken =>
        {
            _justLaunched = false;
            ShowProgress = false;
            ShowWorking(T("checking"), T("checkingDetail"));
            await RefreshAsync(cancellationToken).ConfigureAwait(true);
        });

        /// <summary>
        /// Closes a running game first, then refreshes the manifest. If no manifest or game path is
        /// available it returns quietly, and the gate then explains why. After installing, it
        /// reloads the record and checks the result. An incomplete install throws, so RunAsync
        /// shows the mismatch message instead of a false success.
        /// </summary>
        private Task UpdateAsync() => RunAsync(async cancellationToken =>
        {
            if (GameLauncher.IsBannerlordRunning())
            {
                ShowWorking(T("closingGame"), T("closingGameDetail"));
                await GameLauncher.CloseGameAsync(cancellationToken).ConfigureAwait(true);
            }

            await RefreshAsync(cancellationToken).ConfigureAwait(true);
            if (_manifest == null || _manifestUri == null || string.IsNullOrWhiteSpace(Settings.GamePath))
                return;

            ShowProgress = true;
            var progress = new Progress<InstallProgress>(OnProgress);
            var target = CurrentInstallTarget();
            var result = await _installer.InstallAsync(_manifest, _manifestUri, target,
                Settings.DownloadConcurrency, progress, cancellationToken).ConfigureAwait(true);
            _record = InstallRecordStore.TryLoad(target.Root);
            _filesIntact = EvaluateFilesIntact(target);
            // The install has just used the fetched manifest, so the check counts as successful
            // for HasModuleUpdateAvailable and Describe.
            _checkSucceeded = true;
            ShowProgress = false;
            var installed = InstalledModpackVersion();
            // Complete means all three hold: every module passes the file check, no module still
            // needs an update, and the installed modpack version equals the manifest version
            // exactly (ordinal compare).
            var installComplete = _filesIntact == true &&
                                  !HasModuleUpdateAvailable() &&
                                  string.Equals(installed, _manifest.Version, StringComparison.Ordinal);
            if (!installComplete)
                throw new InvalidOperationException(T("installMismatch",
                    string.IsNullOrEmpty(installed) ? T("noModpack") : installed));
            Log.Info($"installed {_manifest.Version}; downloaded={result.DownloadedFiles} ({result.DownloadedBytes} B); reused={result.ReusedFiles}; removed={result.RemovedFiles}");
        });

        private Task PlayAsync() => LaunchGameAsync(null);

        /// <summary>
        /// An empty password box is sent as null rather than as an empty password.
        /// </summary>
        private Task JoinAsync()
        {
            var selected = SelectedServer;
            if (selected == null)
                return Task.CompletedTask;
            var password = string.IsNullOrEmpty(JoinPassword) ? null : JoinPassword;
            return LaunchGameAsync(new DirectJoinRequest
            {
                Name = selected.Name,
                Address = selected.Address,
                Port = selected.Port,
                Password = password
            });
        }

        /// <summary>
        /// Rechecks right before launching, so a stale Play button cannot start an outdated pack. A
        /// blocking decision is applied and the method stops. The launch arguments combine the
        /// user's selected extra mods with the required module ids.
        /// </summary>
        private Task LaunchGameAsync(DirectJoinRequest? join) => RunAsync(async cancellationToken =>
        {
            ShowWorking(T("checking"),
                join == null ? T("playLocked") : T("joinLocked"));
            await RefreshAsync(cancellationToken).ConfigureAwait(true);
            var decision = CurrentDecision();
            if (!decision.CanPlay || _manifest == null || string.IsNullOrWhiteSpace(Settings.GamePath))
            {
                ApplyDecision(decision);
                return;
            }

            ShowWorking(T("startingGame"),
                join == null ? T("startingPlayDetail") : T("startingJoinDetail", join.Name));
            var requiredIds = CurrentRequiredModuleIds();
            var extraMods = LaunchMods.Where(mod => mod.Selected && !mod.Required).Select(mod => mod.Id);
            var args = LaunchSelection.Build(extraMods, requiredIds);
            using var process = GameLauncher.Launch(Settings.GamePath!, new LaunchSpec { Arguments = args }, join);
            _justLaunched = true;
            try
            {
                // Waits two seconds to catch a game that exits at once. Cancelling during this
                // wait returns normally, so RunAsync does not treat the run as cancelled.
                await Task.Delay(2000, cancellationToken).ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            // An immediate exit clears any pending direct join and raises an error for RunAsync to
            // show.
            if (process.HasExited)
            {
                DirectJoin.Clear();
                throw new InvalidOperationException(T("gameClosed"));
            }

            ShowWorking(T("starting"),
                join == null
                    ? T("startedPlayDetail", _manifest.Version)
                    : T("startedJoinDetail", join.Name, _manifest.Version));
            if (join != null)
                Log.Info($"join {join.Name} {join.Address}:{join.Port}");
        });

        /// <summary>
        /// Fetches the manifest and recomputes the install state that the gate reads. The install
        /// record is loaded only when the game folder is valid.
        /// </summary>
        private async Task RefreshAsync(CancellationToken cancellationToken)
        {
            _checkCompleted = false;
            var feedRaw = EffectiveManifestUrl();
            var feed = FeedAddress.Resolve(feedRaw);
            var gameFound = GameLocator.IsGameRoot(Settings.GamePath);
            var target = gameFound ? CurrentInstallTarget() : null;
            _record = target == null ? null : InstallRecordStore.TryLoad(target.Root);
            // With no feed configured there is nothing to fetch. The manifest is cleared, and
            // files are judged only by the sizes stored in the install record.
            if (feed == null)
            {
                _manifest = null;
                _manifestUri = null;
                _checkSucceeded = false;
                _feedTimedOut = false;
                _checkError = null;
                _filesIntact = target == null || _record == null
                    ? null
                    : InstallRecordStore.FilesMatchSizes(target.Root, _record);
                _checkCompleted = true;
                return;
            }

            try
            {
                var uri = FeedAddress.Parse(feed);
                // Links a 25-second timeout to the operation token. The exception filter below
                // uses the outer token to tell a timeout from a user cancel. A user cancel is not
                // caught here and reaches RunAsync as a cancellation.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                timeout.CancelAfter(TimeSpan.FromSeconds(25));
                _manifest = await _manifests.GetAsync(uri, timeout.Token).ConfigureAwait(true);
                _manifestUri = uri;
                _checkSucceeded = true;
                _feedTimedOut = false;
                _checkError = null;
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                _checkSucceeded = false;
                _feedTimedOut = true;
                _checkError = null;
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                _checkSucceeded = false;
                _feedTimedOut = false;
                _checkError = FeedAddress.DescribeNetworkError(exception);
                Log.Error("feed", exception);
            }
            finally
            {
                // Runs after success, timeout, error and cancellation alike, so file state and
                // _checkCompleted are always updated before control leaves.
                _filesIntact = target == null ? null : EvaluateFilesIntact(target);
                _checkCompleted = true;
            }
        }

        /// <summary>
        /// When the manifest lists modules, every module must pass IsModuleIntact; the first
        /// failure returns false. Without manifest modules, the result falls back to the record's
        /// file sizes, or null when there is no record.
        /// </summary>
        private bool? EvaluateFilesIntact(InstallTarget target)
        {
            if (_manifest is { Modules.Count: > 0 })
            {
                foreach (var module in _manifest.Modules)
                {
                    if (!InstallRecordStore.IsModuleIntact(target.Root, module, _record))
                        return false;
                }

                return true;
            }

            if (_record == null)
                return null;
            return InstallRecordStore.FilesMatchSizes(target.Root, _record);
        }

        /// <summary>
        /// Shared wrapper for every long operation. A call made while another run is active returns
        /// at once, without waiting and without error. It clears the previous error, switches the
        /// button to Cancel, runs the work, and records cancellation or a friendly error message.
        /// </summary>
        private async Task RunAsync(Func<CancellationToken, Task> work)
        {
            if (Interlocked.CompareExchange(ref _running, 1, 0) != 0) return;
            _operation = new CancellationTokenSource();
            _busy = true;
            Error = "";
            HasError = false;
            ApplyChrome();
            var cancelled = false;
            try
            {
                await work(_operation.Token).ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                cancelled = true;
                ShowProgress = false;
            }
            catch (Exception exception)
            {
                Error = Friendly(exception);
                HasError = true;
                ShowProgress = false;
                Log.Error(Error, exception);
            }
            finally
            {
                // _busy is cleared before ApplyGate so ApplyDecision rewrites the headline, detail
                // and primary button instead of treating the run as still in progress.
                _busy = false;
                Interlocked.Exchange(ref _running, 0);
                try
                {
                    ApplyGate();
                    // Shown after the gate, which would otherwise replace it with its own detail.
                    if (cancelled)
                        Detail = T("cancelled");
                }
                catch (Exception exception)
                {
                    // Any failure while building the gate is shown and logged, so the finally
                    // block cannot throw out of the command.
                    Error = Friendly(exception);
                    HasError = true;
                    Log.Error("gate", exception);
                }
            }
        }

        /// <summary>
        /// Dispatches on the action ApplyDecision or ApplyChrome last chose. UiAction.None falls
        /// through and does nothing.
        /// </summary>
        private async Task PrimaryAsync()
        {
            switch (_action)
            {
                case UiAction.Play:
                    await PlayAsync().ConfigureAwait(true);
                    break;
                case UiAction.Update:
                    await UpdateAsync().ConfigureAwait(true);
                    break;
                case UiAction.Check:
                    await CheckAsync().ConfigureAwait(true);
                    break;
                case UiAction.Settings:
                    await OpenSettingsAsync().ConfigureAwait(true);
                    break;
                case UiAction.Browse:
                    await OpenBrowseAsync().ConfigureAwait(true);
                    break;
                case UiAction.Cancel:
                    Cancel();
                    break;
            }
        }

        private async Task OpenSettingsAsync()
        {
            if (_busy || EditSettings == null) return;
            await EditSettings().ConfigureAwait(true);
        }

        private async Task OpenBrowseAsync()
        {
            if (_busy || Browse == null) return;
            await Browse().ConfigureAwait(true);
        }

        /// <summary>
        /// Progress&lt;T&gt; posts to the context that was current when UpdateAsync created it, so
        /// these property writes happen there. The three phases shown differ only in headline and
        /// in the progress text format.
        /// </summary>
        private void OnProgress(InstallProgress progress)
        {
            ShowProgress = true;
            ProgressValue = progress.Fraction;
            if (progress.Phase == InstallPhase.Downloading)
            {
                ShowWorking(T("downloading"), progress.Detail);
                ProgressText = DownloadStatus(progress);
                return;
            }
            if (progress.Phase == InstallPhase.Extracting)
            {
                ShowWorking(T("extracting"), progress.Detail);
                ProgressText = $"{FormatBytes(progress.CompletedBytes)} / {FormatBytes(progress.TotalBytes)} unpacked · " +
                               $"{progress.CompletedFiles}/{progress.TotalFiles} files";
                return;
            }
            // Reduces a path detail to its file name: "Modules\X\bin\a.dll" becomes "a.dll". A
            // detail ending in a slash keeps its full text. Two known detail strings are replaced
            // with localized wording.
            var file = progress.Detail.Replace('\\', '/');
            var slash = file.LastIndexOf('/');
            if (slash >= 0 && slash < file.Length - 1) file = file.Substring(slash + 1);
            if (progress.Detail == "Copying into the game folder") file = T("copying");
            else if (progress.Detail == "Removing old files") file = T("removingOld");
            var headline = progress.Phase switch
            {
                InstallPhase.Scanning => T("checkingFiles"),
                InstallPhase.Cleaning => T("cleaning"),
                _ => T("unpackingModules")
            };
            ShowWorking(headline, file);
            // With TotalFiles of zero the counter text is left empty rather than showing "0 / 0".
            ProgressText = progress.TotalFiles > 0 ? $"{progress.CompletedFiles} / {progress.TotalFiles}" : "";
        }

        /// <summary>
        /// Busy-state display: the primary button becomes an enabled Cancel, the side buttons are
        /// disabled, and the join and remove states are re-notified because they depend on _busy.
        /// </summary>
        private void ApplyChrome()
        {
            _action = UiAction.Cancel;
            PrimaryLabel = T("cancel");
            PrimaryEnabled = true;
            SideEnabled = false;
            Notify(nameof(CanJoin), nameof(CanRemoveServer), nameof(JoinHint));
        }

        private void ApplyGate()
        {
            ApplyDecision(CurrentDecision());
        }

        /// <summary>
        /// While busy, the headline, detail, status label and primary button stay with ShowWorking
        /// and ApplyChrome. Game info, module rows, pack size, notes and status flags are still
        /// refreshed.
        /// </summary>
        private void ApplyDecision(GateDecision decision)
        {
            if (!_busy)
            {
                var status = Describe(decision);
                Headline = status.Headline;
                Detail = status.Detail;
            }

            var gameFound = GameLocator.IsGameRoot(Settings.GamePath);
            // The servers tab is offered once the game is found.
            ShowServerTab = gameFound;
            // The game version and platform label are read only for a valid game root. "—" stands
            // in when no version is found.
            var gameVersion = gameFound ? GameLocator.ReadNativeVersion(Settings.GamePath!) : null;
            GameVersionText = string.IsNullOrEmpty(gameVersion) ? "—" : gameVersion!;
            GamePathText = string.IsNullOrWhiteSpace(Settings.GamePath) ? T("notSelected") : Settings.GamePath!;
            if (gameFound)
            {
                var platform = GameLocator.Locate(Settings.GamePath!).Location?.PlatformLabel ?? "PC";
                GameInstallHeader = $"{T("gameInstall")} · {platform.ToUpperInvariant()}";
            }
            else
            {
                GameInstallHeader = T("gameInstall");
            }

            RefreshModules();

            // Pack size is the sum of module sizes and extra file sizes. With no manifest it shows
            // "—" instead of zero.
            var bytes = _manifest == null ? 0L :
                _manifest.Modules.Sum(m => m.Size) + _manifest.Files.Sum(f => f.Size);
            PackSizeText = _manifest == null ? "—" : FormatBytes(bytes);
            PublishedText = _manifest?.PublishedAt?.ToLocalTime().ToString("dd MMM yyyy · HH:mm", UiText.S.Culture) ?? "—";
            Notes = _manifest?.Notes ?? "";
            HasNotes = Notes.Length > 0;

            IsOk = decision.CanPlay;
            // Warn covers blocks the user can resolve with the primary button. Bad is any other
            // blocking reason except Checking and Busy; for example Offline or NoGame are Bad.
            // Idle is set only when none of the three applies.
            IsWarn = decision.Block is PlayBlock.NoFeed or PlayBlock.NotInstalled or PlayBlock.UpdateRequired
                or PlayBlock.FilesChanged or PlayBlock.GameVersionMismatch or PlayBlock.AlreadyRunning;
            IsBad = !decision.CanPlay && !IsWarn && decision.Block is not PlayBlock.Checking and not PlayBlock.Busy;
            IsIdle = !IsOk && !IsWarn && !IsBad;
            if (!_busy)
                StatusLabel = IsOk ? T("statusReady") : IsWarn ? T("statusAction") : IsBad ? T("statusBlocked") : T("statusWorking");
            if (_busy)
            {
                Notify(nameof(CanJoin), nameof(CanRemoveServer), nameof(JoinHint));
                return;
            }

            SideEnabled = true;
            (UiAction action, string label) = decision.Block switch
            {
                PlayBlock.None => (UiAction.Play, T("play")),
                PlayBlock.NotInstalled => (UiAction.Update, T("download")),
                PlayBlock.UpdateRequired => (UiAction.Update, T("update")),
                PlayBlock.FilesChanged => (UiAction.Update, T("repair")),
                PlayBlock.NoFeed => (UiAction.Settings, T("enterFeed")),
                PlayBlock.NoGame => (UiAction.Browse, T("selectSteamBtn")),
                PlayBlock.GameVersionMismatch or PlayBlock.Offline or PlayBlock.AlreadyRunning => (UiAction.Check, T("retry")),
                _ => (UiAction.None, T("pleaseWait"))
            };
            _action = action;
            PrimaryLabel = label;
            PrimaryEnabled = action != UiAction.None;
            Notify(nameof(CanJoin), nameof(CanRemoveServer), nameof(JoinHint));
        }

        /// <summary>
        /// Reports an update only after a successful check, with manifest modules, a valid game
        /// folder and some installed modpack. Per module: a missing module means update. A module
        /// in the record is compared by archive. Any other module is compared by exact version
        /// string.
        /// </summary>
        private bool HasModuleUpdateAvailable()
        {
            if (!_checkSucceeded ||
                _manifest == null ||
                _manifest.Modules.Count == 0 ||
                !GameLocator.IsGameRoot(Settings.GamePath))
                return false;

            if (InstalledModpackVersion() == null)
                return false;

            foreach (var module in _manifest.Modules)
            {
                var installed = GameLocator.FindInstalledModule(Settings.GamePath!, module.Id, module.Folder);
                if (installed == null)
                    return true;

                var recorded = InstallRecordStore.FindRecordedModule(_record, module);
                if (recorded != null)
                {
                    if (!InstallRecordStore.ArchiveMatchesExpected(module, recorded))
                        return true;
                    continue;
                }

                if (!string.Equals(installed.Version, module.Version, StringComparison.Ordinal))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Builds the gate input from current fields and live checks: the game folder, whether the
        /// game process is running, and the installed version. Busy is passed as false; running
        /// operations are reflected by ApplyChrome and the _busy checks in ApplyDecision instead.
        /// </summary>
        private GateDecision CurrentDecision()
        {
            var feed = FeedAddress.Resolve(EffectiveManifestUrl());
            return VersionGate.Decide(new GateInput
            {
                FeedConfigured = !string.IsNullOrWhiteSpace(feed),
                GameFound = GameLocator.IsGameRoot(Settings.GamePath),
                CheckCompleted = _checkCompleted,
                CheckSucceeded = _checkSucceeded,
                CheckError = _checkError,
                RequireOnlineCheck = Settings.RequireOnlineCheck,
                InstalledVersion = InstalledModpackVersion(),
                RemoteVersion = _manifest?.Version,
                UpdateAvailable = HasModuleUpdateAvailable(),
                FilesIntact = FilesLookIntact(),
                InstalledGameVersion = null,
                RequiredGameVersion = null,
                Busy = false,
                GameRunning = GameLauncher.IsBannerlordRunning(),
                JustLaunched = _justLaunched
            });
        }

        /// <summary>
        /// Callers make sure Settings.GamePath is a valid game root before asking for a target.
        /// </summary>
        private InstallTarget CurrentInstallTarget() => InstallTarget.Game(Settings.GamePath!);

        /// <summary>
        /// Manifest modules define the required set when present. Otherwise GameLocator's default
        /// list is used.
        /// </summary>
        private IReadOnlyList<string> CurrentRequiredModuleIds()
        {
            if (_manifest is { Modules.Count: > 0 })
                return _manifest.Modules.Select(m => m.Id).ToList();
            return GameLocator.DefaultRequiredModuleIds;
        }

        /// <summary>
        /// Rebuilds both collections from scratch on every gate pass. Launch-mod rows are recreated
        /// from settings, so selections live in Settings and are not kept on the row objects.
        /// </summary>
        private void RefreshModules()
        {
            RequiredModules.Clear();
            LaunchMods.Clear();

            if (!GameLocator.IsGameRoot(Settings.GamePath))
            {
                ShowFound = false;
                HasExtraLaunchMods = false;
                HasWorkshopWarning = false;
                FoundText = "";
                UnpackPathText = T("selectSteamFirst");
                PopulateDefaultRequiredRows(null);
                return;
            }

            ShowFound = true;
            UnpackPathText = Path.Combine(Settings.GamePath!, "Modules");

            if (_manifest is { Modules.Count: > 0 })
            {
                foreach (var module in _manifest.Modules)
                {
                    var installed = GameLocator.FindInstalledModule(Settings.GamePath!, module.Id, module.Folder);
                    var recorded = InstallRecordStore.FindRecordedModule(_record, module);
                    var archiveMatches = InstallRecordStore.ArchiveMatchesExpected(module, recorded);
                    var filesIntact = InstallRecordStore.IsModuleIntact(Settings.GamePath!, module, _record);
                    // If the installed module has no detectable version, the row shows the
                    // manifest's version instead.
                    var installedVersion = installed?.Version ?? module.Version;
                    bool ready = installed != null && filesIntact;

                    // Badge priority: ready, then missing (download), then a recorded archive
                    // mismatch, then a version difference (not applied to LiveOverridden modules),
                    // then repair. For example, installed 1.2 against manifest 1.3 with an archive
                    // mismatch shows "UPDATE · 1.2 → 1.3". The same version with an archive
                    // mismatch shows "UPDATE AVAILABLE".
                    string badge;
                    if (ready)
                        badge = "INSTALLED · " + installedVersion;
                    else if (installed == null)
                        badge = "DOWNLOAD · " + module.Version;
                    else if (!archiveMatches && recorded != null)
                        badge = string.Equals(installed.Version, module.Version, StringComparison.Ordinal)
                            ? "UPDATE AVAILABLE"
                            : "UPDATE · " + installed.Version + " → " + module.Version;
                    else if (!string.Equals(installed.Version, module.Version, StringComparison.Ordinal) &&
                             !module.LiveOverridden)
                        badge = "UPDATE · " + installed.Version + " → " + module.Version;
                    else
                        badge = "REPAIR · " + installedVersion;

                    RequiredModules.Add(new RequiredModuleRow
                    {
                        Title = module.Name.Replace('_', ' '),
                        Subtitle = "Modules\\" + module.Folder + "  ·  " + FormatBytes(module.Size),
                        BadgeText = badge,
                        IsReady = ready
                    });
                }
            }
            else
            {
                PopulateDefaultRequiredRows(Settings.GamePath);
            }

            // Lists stale workshop copies that clash with the pack's modules. Names are joined
            // with " & " after removing case-insensitive duplicates.
            var warnings = GameLocator.FindStaleWorkshopConflicts(Settings.GamePath!, Settings.SteamPath, _manifest);
            HasWorkshopWarning = warnings.Count > 0;
            if (HasWorkshopWarning)
            {
                var mods = string.Join(" & ", warnings
                    .Select(c => c.ModuleName.Replace('_', ' '))
                    .Distinct(StringComparer.OrdinalIgnoreCase));
                WorkshopWarningText =
                    $"⚠ Old Steam Workshop files detected ({mods}). " +
                    "Unsubscribe in Steam Workshop or click Remove Old Workshop Files below " +
                    "so Bannerlord loads your updated mods cleanly.";
            }
            else
            {
                WorkshopWarningText = "";
            }

            // All three sets ignore case, so ids saved with different casing still match. Null
            // lists from settings count as empty.
            var required = new HashSet<string>(CurrentRequiredModuleIds(), StringComparer.OrdinalIgnoreCase);
            var selected = new HashSet<string>(
                Settings.SelectedModuleIds ?? new List<string>(),
                StringComparer.OrdinalIgnoreCase);
            var favourites = new HashSet<string>(
                Settings.FavouriteModuleIds ?? new List<string>(),
                StringComparer.OrdinalIgnoreCase);
            var order = 0;
            // The required set is passed to the listing and also skipped here, so required modules
            // never appear as optional launch choices.
            foreach (var module in GameLocator.ListLaunchModules(Settings.GamePath!, Settings.SteamPath, required))
            {
                if (required.Contains(module.Id))
                    continue;
                // The order counter keeps discovery order as the final sort tiebreak. The changed
                // callback saves settings whenever a row's selection or favourite changes.
                LaunchMods.Add(new LaunchModChoice(
                    module.Id,
                    module.Display,
                    required: false,
                    selected: selected.Contains(module.Id),
                    favourite: favourites.Contains(module.Id),
                    order: order++,
                    changed: SaveLaunchSelection));
            }

            SortLaunchMods();
            HasExtraLaunchMods = LaunchMods.Count > 0;
            FoundText = InstalledModpackVersion() != null
                ? T("foundTick")
                : T("foundNotInstalled");
        }

        /// <summary>
        /// Fallback rows used when there is no manifest module list: a fixed pair of module
        /// entries. With a null path every row shows as not installed.
        /// </summary>
        private void PopulateDefaultRequiredRows(string? gamePath)
        {
            foreach (var (title, id, folder) in new[]
                     {
                         ("DraleTra Armory", "DraleTra.Armory", "Draletra_Armory"),
                         ("DraleTra Roleplay", "DraleTra_Roleplay", "Draletra_Roleplay")
                     })
            {
                var details = string.IsNullOrWhiteSpace(gamePath)
                    ? null
                    : GameLocator.FindInstalledModule(gamePath, id, folder);
                RequiredModules.Add(new RequiredModuleRow
                {
                    Title = title,
                    Subtitle = "Modules\\" + folder,
                    BadgeText = details != null
                        ? "INSTALLED · " + (details.Version ?? "local")
                        : "NOT INSTALLED",
                    IsReady = details != null
                });
            }
        }

        /// <summary>
        /// Writes the selected and favourite ids of the non-required rows back to settings and
        /// saves them. The list is then re-sorted so a new favourite moves up.
        /// </summary>
        private void SaveLaunchSelection()
        {
            Settings.SelectedModuleIds = LaunchMods
                .Where(mod => mod.Selected && !mod.Required)
                .Select(mod => mod.Id)
                .ToList();
            Settings.FavouriteModuleIds = LaunchMods
                .Where(mod => mod.Favourite && !mod.Required)
                .Select(mod => mod.Id)
                .ToList();
            LauncherSettingsStore.Save(Settings);
            SortLaunchMods();
        }

        /// <summary>
        /// Sort order is required first, then favourites, then discovery order. Items are moved in
        /// place instead of clearing the collection, so the same row instances stay bound. For
        /// example, favouriting the third of [A,B,C] gives [C,A,B] with a single move.
        /// </summary>
        private void SortLaunchMods()
        {
            var ordered = LaunchMods
                .OrderByDescending(mod => mod.Required)
                .ThenByDescending(mod => mod.Favourite)
                .ThenBy(mod => mod.Order)
                .ToList();
            for (var index = 0; index < ordered.Count; index++)
            {
                var current = LaunchMods.IndexOf(ordered[index]);
                if (current != index)
                    LaunchMods.Move(current, index);
            }
        }

        /// <summary>
        /// Null when the game folder is invalid. Otherwise GameLocator decides from the folder,
        /// manifest and record.
        /// </summary>
        private string? InstalledModpackVersion()
        {
            if (!GameLocator.IsGameRoot(Settings.GamePath))
                return null;

            return GameLocator.EvaluateInstalledModpackVersion(Settings.GamePath!, _manifest, _record);
        }

        /// <summary>
        /// A known mismatch always wins. If a manifest exists and a modpack looks installed but no
        /// install record exists, the files are treated as changed so the gate offers a repair.
        /// Otherwise the stored tri-state passes through.
        /// </summary>
        private bool? FilesLookIntact()
        {
            if (_filesIntact == false)
                return false;

            if (_manifest != null && InstalledModpackVersion() != null && _record == null)
                return false;

            return _filesIntact;
        }

        /// <summary>
        /// Speed uses binary units: 5,242,880 B/s shows "5.0 MB/s", and anything under 1024 B/s
        /// shows no speed. With 300,000,000 B left at that rate the remaining time is about 57.2 s,
        /// shown as "57s". The time-left text is appended as it is, then the file count follows.
        /// </summary>
        private static string DownloadStatus(InstallProgress progress)
        {
            var speed = progress.BytesPerSecond >= 1024 * 1024
                ? $"{progress.BytesPerSecond / 1024d / 1024d:0.0} MB/s"
                : progress.BytesPerSecond >= 1024
                    ? $"{progress.BytesPerSecond / 1024d:0} KB/s"
                    : "";
            var eta = "";
            if (progress.BytesPerSecond > 1 && progress.TotalBytes > progress.CompletedBytes)
            {
                var remaining = TimeSpan.FromSeconds((progress.TotalBytes - progress.CompletedBytes) / progress.BytesPerSecond);
                var text = remaining.TotalHours >= 1
                    ? $"{(int)remaining.TotalHours}h {remaining.Minutes:00}m"
                    : remaining.TotalMinutes >= 1
                        ? $"{(int)remaining.TotalMinutes}m {remaining.Seconds:00}s"
                        : $"{remaining.Seconds}s";
                eta = T("timeLeft", text);
            }
            return $"{FormatBytes(progress.CompletedBytes)} / {FormatBytes(progress.TotalBytes)}" +
                   (speed.Length == 0 ? "" : " · " + speed) +
                   eta +
                   $" · {progress.CompletedFiles}/{progress.TotalFiles}";
        }

        /// <summary>
        /// Uses decimal units, unlike the speed text: 1,500,000 gives "1.50 MB", 1,500 gives "2
        /// KB", and 999 gives "999 B".
        /// </summary>
        public static string FormatBytes(long bytes)
        {
            if (bytes >= 1_000_000_000L) return $"{bytes / 1e9:0.00} GB";
            if (bytes >= 1_000_000L) return $"{bytes / 1e6:0.00} MB";
            if (bytes >= 1_000L) return $"{bytes / 1e3:0} KB";
            return $"{bytes} B";
        }

        /// <summary>
        /// Unwraps the exception first, then maps it. Manifest errors show their own message;
        /// access denials and locked-file IO errors show the folder-locked text; HTTP failures are
        /// wrapped in the download-failed text. Anything else gets the generic network description.
        /// </summary>
        private static string Friendly(Exception exception)
        {
            exception = FeedAddress.UnwrapException(exception);
            return exception switch
            {
                ManifestException manifest => manifest.Message,
                UnauthorizedAccessException => T("folderLocked"),
                IOException io when InstalledFile.IsLocked(io) => T("folderLocked"),
                HttpRequestException => T("downloadFailed", FeedAddress.DescribeNetworkError(exception)),
                _ => FeedAddress.DescribeNetworkError(exception)
            };
        }

        /// <summary>
        /// A request for the servers tab is ignored until the game folder is valid. Switching tabs
        /// closes settings, and opening servers also reloads the list.
        /// </summary>
        private Task SelectTabAsync(bool servers)
        {
            if (servers && !ShowServerTab)
                return Task.CompletedTask;
            ShowSettings = false;
            ShowServers = servers;
            ShowModpack = !servers;
            return servers ? RefreshServersAsync() : Task.CompletedTask;
        }

        /// <summary>
        /// Skipped while a main operation runs or another server refresh is in progress. The guard
        /// is released in finally, even if loading throws.
        /// </summary>
        private async Task RefreshServersAsync()
        {
            if (_busy || Interlocked.CompareExchange(ref _refreshingServers, 1, 0) != 0)
                return;
            try
            {
                await LoadServersAsync().ConfigureAwait(true);
            }
            finally
            {
                Interlocked.Exchange(ref _refreshingServers, 0);
            }
        }

        /// <summary>
        /// The remote list is fetched only after a manifest URI is known. On failure the remote
        /// list stays empty, but local entries are still merged and shown. The previous selection
        /// is matched again by port and host, with the first entry as fallback.
        /// </summary>
        private async Task LoadServersAsync()
        {
            IReadOnlyList<ServerEntry> remote = Array.Empty<ServerEntry>();
            _serverFail = null;
            try
            {
                if (_manifestUri != null)
                    remote = await ServerCatalog.FetchAsync(_http, _manifestUri, CancellationToken.None).ConfigureAwait(true);
                _serverOnline = remote.Count(server => server.Online);
                _serverTotal = remote.Count;
                _serversLoaded = true;
            }
            catch (Exception exception)
            {
                _serverFail = exception.Message;
                _serversLoaded = true;
                Log.Error("servers", exception);
            }

            var selected = SelectedServer;
            var merged = ServerCatalog.Merge(remote, ServerCatalog.LoadLocal());
            Servers.Clear();
            foreach (var server in merged)
                Servers.Add(server);
            SelectedServer = selected == null
                ? Servers.FirstOrDefault()
                : Servers.FirstOrDefault(server => server.Port == selected.Port &&
                                                  ServerEndpoint.SameHost(server.Address, selected.Address)) ??
                  Servers.FirstOrDefault();
            _serverAdded = Servers.Count(server => server.Local);
            PublishServerStatus();
        }

        /// <summary>
        /// Invalid input shows the catalog's error. A duplicate is not added; instead the existing
        /// entry is selected and an error is shown. On success the entry is saved, selected, and
        /// the input fields are cleared.
        /// </summary>
        private void AddServer()
        {
            if (!ServerCatalog.TryCreate(AddName, AddAddress, AddPort, AddPassword,
                    out var server, out var error) || server == null)
            {
                Error = UiText.S.ServerError(error);
                HasError = true;
                return;
            }
            if (Servers.Any(existing => ServerCatalog.Same(existing, server)))
            {
                Error = T("serverExists");
                HasError = true;
                SelectedServer = Servers.First(existing => ServerCatalog.Same(existing, server));
                return;
            }
            Servers.Add(server);
            ServerCatalog.SaveLocal(Servers);
            SelectedServer = server;
            AddName = AddAddress = AddPort = AddPassword = "";
            Error = "";
            HasError = false;
            _serverAdded = Servers.Count(entry => entry.Local);
            PublishServerStatus();
        }

        /// <summary>
        /// Only local entries can be removed. The remaining list is saved and the first entry is
        /// selected, or none if the list is empty.
        /// </summary>
        private void RemoveServer()
        {
            var local = SelectedServer;
            if (local == null || !local.Local)
                return;
            Servers.Remove(local);
            ServerCatalog.SaveLocal(Servers);
            SelectedServer = Servers.FirstOrDefault();
            Error = "";
            HasError = false;
            _serverAdded = Servers.Count(entry => entry.Local);
            PublishServerStatus();
        }

        /// <summary>
        /// Shows progress text and resets the status flags to the neutral working state.
        /// ApplyDecision sets them again once the run finishes.
        /// </summary>
        private void ShowWorking(string headline, string detail)
        {
            Headline = headline;
            Detail = detail;
            IsOk = IsWarn = IsBad = false;
            IsIdle = true;
            StatusLabel = T("statusWorking");
        }

        /// <summary>
        /// Turns a gate decision into headline and detail text. Some cases also look at the
        /// installed version, the remote version, the timeout flag, the last error and
        /// _justLaunched.
        /// </summary>
        private (string Headline, string Detail) Describe(GateDecision decision)
        {
            var installed = InstalledModpackVersion();
            var remote = _manifest?.Version ?? "";
            switch (decision.Block)
            {
                case PlayBlock.Busy:
                    return (T("working"), T("workingDetail"));
                case PlayBlock.NoGame:
                    return (T("selectSteam"), T("selectSteamDetail"));
                case PlayBlock.NoFeed:
                    return (T("feedMissing"), T("feedMissingDetail"));
                case PlayBlock.Checking:
                    return (T("checking"), T("checkingDetail"));
                case PlayBlock.Offline:
                    return (T("offline"),
                        _feedTimedOut ? T("feedTimeout")
                        : string.IsNullOrEmpty(_checkError) ? T("offlineFallback") : _checkError!);
                case PlayBlock.NotInstalled:
                    return (T("notInstalled"), T("notInstalledDetail", remote));
                case PlayBlock.UpdateRequired:
                    // Equal versions that still require an update mean a module archive changed
                    // without a version bump, so a separate "update available" detail is shown.
                    if (string.Equals(installed, remote, StringComparison.Ordinal))
                        return (T("updateRequired"), T("updateAvailableDetail"));
                    return (T("updateRequired"), T("updateRequiredDetail", installed ?? "", remote));
                case PlayBlock.FilesChanged:
                    // Without a successful check, the files were judged only against local data,
                    // so offline wording is used.
                    if (!_checkSucceeded)
                        return (T("filesChangedOffline"), T("filesChangedOfflineDetail"));
                    return (T("filesChanged"), T("filesChangedDetail"));
                case PlayBlock.AlreadyRunning:
                    return _justLaunched
                        ? (T("starting"), T("startingDetail"))
                        : (T("gameOpen"), T("gameOpenDetail"));
                case PlayBlock.None:
                    // When no remote version is known, the ready text names the installed version
                    // instead.
                    return _checkSucceeded
                        ? (T("ready"), T("readyDetail", string.IsNullOrEmpty(remote) ? installed ?? "" : remote))
                        : (T("readyOffline"), T("readyOfflineDetail", installed ?? ""));
                default:
                    return (T("ready"), T("readyDetail", string.IsNullOrEmpty(remote) ? installed ?? "" : remote));
            }
        }

        /// <summary>
        /// Shows a pending text until the first load finishes. After that it shows the failure, an
        /// empty list, or online/total counts, with the count of added servers appended when there
        /// are any.
        /// </summary>
        private void PublishServerStatus()
        {
            var added = _serverAdded > 0 ? " " + T("serversAdded", _serverAdded) : "";
            if (!_serversLoaded) { ServerStatus = T("serversPending"); return; }
            ServerStatus = _serverFail != null ? T("serversFailDetail", _serverFail) + added
                : _serverTotal == 0 ? T("serversEmpty") + added
                : T("serversOnline", _serverOnline, _serverTotal) + added;
        }

        /// <summary>
        /// All user-facing text goes through the current UiText formatter by key.
        /// </summary>
        private static string T(string key, params object[] args) => UiText.S.Format(key, args);
    }
}
