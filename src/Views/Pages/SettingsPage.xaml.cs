/*
 * Code-behind for the settings page: it fetches a SettingsViewModel from the App's service
 * provider, makes it the DataContext, and hooks the save and reset buttons to its commands. The
 * API key lives in a PasswordBox that is synced by hand: edits are copied into the view model, and
 * the view model's ApiKeyChangedExternally event copies values back. If an UpdateService is
 * registered, it fills the About version and channel text and drives the check-update and restart
 * buttons. The remaining button handlers pass work on to services or to the view model.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using LiveAIHost.Services;
using LiveAIHost.ViewModels;

namespace LiveAIHost.Views.Pages
{
    public sealed partial class SettingsPage : Page
    {
        /// <summary>
        /// Exposes the same instance that becomes DataContext. It is assigned once in the
        /// constructor and never replaced.
        /// </summary>
        public SettingsViewModel ViewModel => _viewModel;
        private readonly SettingsViewModel _viewModel;

        /// <summary>
        /// Throws InvalidOperationException when the current application is not App or has no
        /// SettingsViewModel registered, so the page cannot be built without one.
        /// </summary>
        public SettingsPage()
        {
            // InitializeComponent must run first, because the later steps read and write named
            // controls such as ApiKeyBox and AboutVersionText.
            this.InitializeComponent();

            // Resolve ViewModel from DI
            _viewModel = (Microsoft.UI.Xaml.Application.Current as App)?.Services.GetService(
                typeof(SettingsViewModel)) as SettingsViewModel
                ?? throw new InvalidOperationException("SettingsViewModel not found");

            DataContext = _viewModel;

            WireUpBindings();

            // Code-behind mirror for the API key PasswordBox: restore the stored key and keep
            // this view in sync when the model changes it externally.
            ApiKeyBox.Password = _viewModel.ApiKey ?? string.Empty;
            // The comparison skips the write when the box already shows the key, and a null key is
            // shown as empty.
            _viewModel.ApiKeyChangedExternally += (_, key) =>
            {
                if (ApiKeyBox.Password != key)
                    ApiKeyBox.Password = key ?? string.Empty;
            };

            // Version/channel info.
            var update = (Microsoft.UI.Xaml.Application.Current as App)?.Services
                .GetService(typeof(UpdateService)) as UpdateService;
            // Without a registered UpdateService, the About texts and update controls are left
            // untouched.
            if (update is not null)
            {
                AboutVersionText.Text = $"v{update.VersionString}";
                AboutChannelText.Text = update.IsInstalled
                    ? "Terpasang via installer — update otomatis aktif."
                    : "Dijalankan tanpa installer (dev/portable) — update otomatis tidak aktif.";

                // A download already waiting for restart is shown on load, so the restart button
                // appears without a new check.
                if (update.UpdatePending)
                {
                    UpdateStatusText.Text = "Update sudah terunduh dan menunggu restart.";
                    RestartUpdateButton.Visibility = Visibility.Visible;
                }
            }

            Serilog.Log.Information("SettingsPage initialized");
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // Lets the view model refresh its state each time the page is navigated to.
            _viewModel.OnActivated();
        }

        /// <summary>
        /// Wires up settings controls with proper bindings and event handlers.
        /// </summary>
        private void WireUpBindings()
        {
            // Wire up save button command
            if (FindName(nameof(SaveButton)) is Button saveButton)
            {
                saveButton.Command = _viewModel.SaveSettingsCommand;
            }

            // Wire up reset button command
            if (FindName("ResetButton") is Button resetButton)
            {
                // Reset uses Click and executes the command with a null parameter, so the button's
                // enabled state is not tied to the command's CanExecute.
                resetButton.Click += (s, e) =>
                {
                    _viewModel.ResetToDefaultsCommand.Execute(null);
                };
            }

            Serilog.Log.Information("SettingsPage bindings wired");
        }

        private void ApiKeyBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Copies every edit into the view model. The _viewModel check matters only if the
            // event arrives before the constructor assigns the field.
            if (_viewModel is not null && sender is PasswordBox passwordBox)
            {
                _viewModel.ApiKey = passwordBox.Password;
            }
        }

        private async void TestBackendButton_Click(object sender, RoutedEventArgs e)
        {
            if (Microsoft.UI.Xaml.Application.Current is not App app)
            {
                _viewModel.StatusMessage = "Application services unavailable";
                return;
            }

            if (app.Services.GetService(typeof(IApiService)) is not IApiService apiService)
            {
                _viewModel.StatusMessage = "Backend service unavailable";
                return;
            }

            _viewModel.StatusMessage = "Testing backend connection...";
            var connected = await apiService.IsConnectedAsync();
            // A false result from IsConnectedAsync is reported as unreachable, through the view
            // model's StatusMessage rather than a control on this page.
            _viewModel.StatusMessage = connected
                ? "Backend connected successfully"
                : "Backend is not reachable at localhost:8000";
        }

        private async void CheckUpdateButton_Click(object sender, RoutedEventArgs e)
        {
            var update = (Microsoft.UI.Xaml.Application.Current as App)?.Services
                .GetService(typeof(UpdateService)) as UpdateService;

            if (update is null)
            {
                UpdateStatusText.Text = "Layanan update tidak tersedia.";
                return;
            }
            // Non-installed runs return here before the button is disabled, so only installed
            // builds reach the check.
            if (!update.IsInstalled)
            {
                UpdateStatusText.Text = "Update hanya tersedia pada versi yang dipasang lewat installer.";
                return;
            }

            CheckUpdateButton.IsEnabled = false;
            UpdateStatusText.Text = "Memeriksa update...";
            try
            {
                // A null result means no newer version. Otherwise the returned version is reported
                // as downloaded and the restart button is shown. The finally re-enables the button
                // even if the check throws.
                var newVersion = await update.CheckInBackgroundAsync();
                if (newVersion is null)
                {
                    UpdateStatusText.Text = $"Sudah versi terbaru (v{update.VersionString}).";
                    return;
                }
                UpdateStatusText.Text = $"Update v{newVersion} selesai diunduh. Klik Restart & Install, atau tutup lalu buka aplikasi lagi.";
                RestartUpdateButton.Visibility = Visibility.Visible;
            }
            finally
            {
                CheckUpdateButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Does nothing when no UpdateService is registered.
        /// </summary>
        private void RestartUpdateButton_Click(object sender, RoutedEventArgs e)
        {
            ((Microsoft.UI.Xaml.Application.Current as App)?.Services
                .GetService(typeof(UpdateService)) as UpdateService)
                ?.ApplyAndRestart();
        }

        private void RemoveModeratorButton_Click(object sender, RoutedEventArgs e)
        {
            // Each remove button carries its moderator name in Tag. A button whose Tag is not a
            // string is ignored.
            if (sender is Button { Tag: string name })
                _viewModel.RemoveModerator(name);
        }

        private void RemoveFaqItemButton_Click(object sender, RoutedEventArgs e)
        {
            // Same pattern as moderators, but Tag holds the FaqItem object, which is passed
            // straight to RemoveFaqItem. Other Tag values are ignored.
            if (sender is Button { Tag: FaqItem item })
                _viewModel.RemoveFaqItem(item);
        }
    }
}
