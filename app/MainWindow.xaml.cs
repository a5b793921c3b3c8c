using Microsoft.Win32;
using System.Threading.Tasks;
using System.Windows;

namespace ElteRel.App
{
    /// <summary>
    /// Hosts the view model and gives it the two things only a window can do: the folder dialog and
    /// the settings page.
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly MainWindowViewModel _model = new();
        private (string? Feed, bool RequireOnline, int Concurrency) _savedSettings;

        public MainWindow()
        {
            InitializeComponent();
            DataContext = _model;
            _model.Browse = BrowseAsync;
            _model.EditSettings = EditSettingsAsync;
            Loaded += async (_, _) => await _model.StartAsync();
            Activated += (_, _) => _model.RefreshOnActivated();
            Closing += (_, _) => _model.Cancel();
        }

        private Task BrowseAsync()
        {
            var dialog = new OpenFolderDialog { Title = "Select the Bannerlord or Steam folder" };
            return dialog.ShowDialog(this) == true ? _model.SetSelectedDirectoryAsync(dialog.FolderName) : Task.CompletedTask;
        }

        /// <summary>
        /// The view model replaces its settings object without notifying, so the page is bound to
        /// the current one each time it opens.
        /// </summary>
        private Task EditSettingsAsync()
        {
            var settings = _model.Settings;
            _savedSettings = (settings.ManifestUrl, settings.RequireOnlineCheck, settings.DownloadConcurrency);
            SettingsPage.DataContext = settings;
            _model.ShowSettingsPage();
            return Task.CompletedTask;
        }

        private async void SaveSettings(object sender, RoutedEventArgs e)
        {
            _model.HideSettingsPage();
            await _model.SettingsClosedAsync(true);
        }

        /// <summary>
        /// Puts back what the page changed, so the settings stay as they were saved.
        /// </summary>
        private async void CancelSettings(object sender, RoutedEventArgs e)
        {
            var settings = _model.Settings;
            (settings.ManifestUrl, settings.RequireOnlineCheck, settings.DownloadConcurrency) = _savedSettings;
            _model.HideSettingsPage();
            await _model.SettingsClosedAsync(false);
        }
    }
}
