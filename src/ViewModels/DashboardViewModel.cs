/*
 * Backs the dashboard screen: it toggles a simulated stream through the stream service, connects
 * and disconnects a TikTok LIVE session through backend endpoints, and shows today's metrics,
 * recent activity and license status. Each backend reply is read as a JsonElement, and anything
 * other than a JSON object counts as a failure, so the small Read helpers fall back instead of
 * throwing on missing or mistyped fields. TikTok state flows one way: LoadTikTokLiveStatusAsync
 * fetches it, and ApplyTikTokStatus turns it into the text, color, button label and connected flag
 * that the connect command then reads. OnActivated loads the saved username, stats, live status
 * and license when the view appears, while simulation status arrives separately through the stream
 * service's StatusChanged event.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveAIHost.Services;
using Microsoft.UI.Dispatching;
using Serilog;

namespace LiveAIHost.ViewModels
{
    public partial class DashboardViewModel : ObservableObject
    {
        private readonly IStreamService _streamService;
        private readonly IApiService _apiService;
        private readonly IConfigService _configService;
        private readonly INotificationService _notificationService;
        private readonly IAppStateService _appStateService;
        private readonly IBackendProcessManager _backendProcessManager;
        /// <summary>
        /// Captured when the view model is built, so it must be constructed on a UI thread; the
        /// background backend restart posts its property updates through this queue rather than
        /// touching bound properties from a thread-pool thread.
        /// </summary>
        private readonly DispatcherQueue _dispatcherQueue = DispatcherQueue.GetForCurrentThread();
        /// <summary>
        /// A private settings store instance, read here only to fetch the saved license key.
        /// </summary>
        private readonly LocalSettingsStore _local = new();

        /// <summary>
        /// The toolkit's source generator turns each annotated field into a PascalCase property
        /// that raises PropertyChanged, so the code assigns IsBackendRestarting and the other
        /// properties, not the fields.
        /// </summary>
        [ObservableProperty]
        private bool isBackendRestarting;

        [ObservableProperty]
        private string backendRestartMessage = string.Empty;

        [ObservableProperty]
        private StreamStatus streamStatus;

        /// <summary>
        /// Shown until OnActivated reads the saved config or a status reply carries a non-blank
        /// unique_id.
        /// </summary>
        [ObservableProperty]
        private string tiktokUsername = "Not configured";

        [ObservableProperty]
        private int totalRepliesToday;

        [ObservableProperty]
        private int totalGiftsToday;

        [ObservableProperty]
        private int totalLikesToday;

        [ObservableProperty]
        private int estimatedIncome;

        [ObservableProperty]
        private bool isStreamRunning;

        [ObservableProperty]
        private string actionButtonText = "Start Simulation";

        [ObservableProperty]
        private bool isLoading;

        [ObservableProperty]
        private ObservableCollection<ActivityItem> recentActivity = new();

        /// <summary>
        /// Colors are held as plain color-name strings for the view to bind to, and
        /// OnStreamStatusChanged keeps this pair in step with the stream service.
        /// </summary>
        [ObservableProperty]
        private string connectionStatusText = "Simulation offline";

        [ObservableProperty]
        private string connectionStatusColor = "Red";

        /// <summary>
        /// The TikTok LIVE status pair is written only by ApplyTikTokStatus, apart from the
        /// temporary "Connecting" values set just before the connect request.
        /// </summary>
        [ObservableProperty]
        private string tiktokLiveStatusText = "Offline";

        [ObservableProperty]
        private string tiktokLiveStatusColor = "Red";

        [ObservableProperty]
        private string tiktokLiveActionButtonText = "Connect TikTok LIVE";

        [ObservableProperty]
        private bool isTikTokLiveConnected;

        /// <summary>
        /// Acts as a reentrancy guard for the connect/disconnect command, so a second click while a
        /// request or the polling is in flight does nothing.
        /// </summary>
        [ObservableProperty]
        private bool isTikTokLiveActionEnabled = true;

        // License info
        [ObservableProperty]
        private string licensePackage = "Loading...";

        [ObservableProperty]
        private string licenseAccountsUsage = "0/0";

        [ObservableProperty]
        private string licenseDevicesUsage = "0/0";

        [ObservableProperty]
        private string licenseExpiryDisplay = "N/A";

        public DashboardViewModel(
            IStreamService streamService, 
            IApiService apiService, 
            IConfigService configService,
            INotificationService notificationService,
            IAppStateService appStateService,
            IBackendProcessManager backendProcessManager)
        {
            // All six dependencies are required; a null one fails construction immediately rather
            // than on first use.
            _streamService = streamService ?? throw new ArgumentNullException(nameof(streamService));
            _apiService = apiService ?? throw new ArgumentNullException(nameof(apiService));
            _configService = configService ?? throw new ArgumentNullException(nameof(configService));
            _notificationService = notificationService ?? throw new ArgumentNullException(nameof(notificationService));
            _appStateService = appStateService ?? throw new ArgumentNullException(nameof(appStateService));
            _backendProcessManager = backendProcessManager ?? throw new ArgumentNullException(nameof(backendProcessManager));
            
            // Subscribing here keeps the simulation status, color and running flag current even
            // when the stream changes state on its own.
            _streamService.StatusChanged += OnStreamStatusChanged;
            Log.Information("DashboardViewModel initialized");
        }

        [RelayCommand]
        public async Task StartStopStreamAsync()
        {
            try
            {
                // Each early return inside the try still reaches finally, so the loading flag is
                // cleared on every path.
                IsLoading = true;

                if (IsStreamRunning)
                {
                    // On a failed stop the running flag and button text are left unchanged, so the
                    // user can retry.
                    var success = await _streamService.StopStreamAsync();
                    if (success)
                    {
                        IsStreamRunning = false;
                        ActionButtonText = "Start Simulation";
                        _notificationService.ShowInfoToast("Simulation", "Simulation stopped");
                        AddActivity("Simulation stopped");
                    }
                    else
                    {
                        _notificationService.ShowErrorToast("Simulation", "Failed to stop simulation");
                    }
                }
                else
                {
                    // Use TikTok username from Settings
                    var username = _configService.GetConfig().TikTokUsername?.Trim();
                    // A missing config username becomes null through the null-conditional Trim,
                    // and a blank one is rejected the same way, before any call to the stream
                    // service.
                    if (string.IsNullOrWhiteSpace(username))
                    {
                        _notificationService.ShowWarningToast("Simulation", "Set the TikTok username in Settings first");
                        return;
                    }
                    // The trimmed name is shown before the start call, so it stays displayed even
                    // if the start then fails.
                    TiktokUsername = username;
                    
                    var success = await _streamService.StartStreamAsync(username);
                    if (success)
                    {
                        IsStreamRunning = true;
                        ActionButtonText = "Stop Simulation";
                        _notificationService.ShowSuccessToast("Simulation", "Simulation started");
                        AddActivity("Simulation started");
                    }
                    else
                    {
                        _notificationService.ShowErrorToast("Simulation", "Failed to start simulation");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error toggling simulation");
                _notificationService.ShowErrorToast("Simulation", ex.Message);
            }
            finally
            {
                IsLoading = false;
            }
        }

        [RelayCommand]
        public async Task ConnectDisconnectTikTokLiveAsync()
        {
            // Guard against overlapping runs: the flag is cleared for the whole operation and
            // restored in finally.
            if (!IsTikTokLiveActionEnabled)
            {
                return;
            }

            try
            {
                IsTikTokLiveActionEnabled = false;

                if (IsTikTokLiveConnected)
                {
                    // Disconnect sends no body; only the reply's JSON kind is checked, not its
                    // contents.
                    var disconnectResult = await _apiService.PostAsync<JsonElement>("tiktok/disconnect", null);
                    // Any reply that is not a JSON object is treated as a rejection, and app state
                    // stays connected, as the dashboard does.
                    if (disconnectResult.ValueKind != JsonValueKind.Object)
                    {
                        _notificationService.ShowErrorToast("TikTok LIVE", "Backend did not accept the disconnect request");
                        IsTikTokLiveActionEnabled = true;
                        return;
                    }

                    // Shared app state is cleared only after the backend accepts the disconnect.
                    _appStateService.IsConnected = false;
                    _appStateService.CurrentTikTokUsername = null;

                    // Passing the current name keeps it displayed while the status switches to
                    // offline.
                    ApplyTikTokStatus("offline", TiktokUsername, null);
                    _notificationService.ShowInfoToast("TikTok LIVE", "Disconnected. Backend restart ~60 detik, Connect nonaktif sementara.");

                    // The flag and message let the view show that a restart is running; they stay
                    // set until the background task posts its result.
                    IsBackendRestarting = true;
                    BackendRestartMessage = "Backend sedang restart, siap dalam ~60 detik...";
                    // The restart runs fire-and-forget on the thread pool, so the method returns
                    // and finally re-enables the button without waiting for the backend.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            Log.Information("Restarting backend for fresh state (background)");
                            // Whether it returns false or throws, the same flag and message are
                            // cleared, with a different toast in each case.
                            var ok = await _backendProcessManager.RestartBackendAsync(10);
                            Log.Information("Background backend restart finished, ok={Ok}", ok);
                            // TryEnqueue moves the property changes and toasts back onto the UI
                            // thread that created this view model.
                            _dispatcherQueue.TryEnqueue(() =>
                            {
                                IsBackendRestarting = false;
                                BackendRestartMessage = string.Empty;
                                if (ok)
                                {
                                    _notificationService.ShowInfoToast("Backend", "Backend siap, bisa Connect lagi.");
                                }
                                else
                                {
                                    _notificationService.ShowErrorToast("Backend", "Backend gagal restart. Tutup dan buka app.");
                                }
                            });
                        }
                        catch (Exception bex)
                        {
                            Log.Error(bex, "Background backend restart failed");
                            _dispatcherQueue.TryEnqueue(() =>
                            {
                                IsBackendRestarting = false;
                                BackendRestartMessage = string.Empty;
                                _notificationService.ShowErrorToast("Backend", bex.Message);
                            });
                        }
                    });
                    return;
                }

                // Connect reads the username from Settings each time, so a name changed in
                // Settings is used on the next connect.
                var username = _configService.GetConfig().TikTokUsername?.Trim();
                if (string.IsNullOrWhiteSpace(username))
                {
                    _notificationService.ShowWarningToast("TikTok LIVE", "Set the TikTok username in Settings first");
                    IsTikTokLiveActionEnabled = true;
                    return;
                }

                TiktokUsername = username;
                // Set by hand before the request so the button shows progress at once; the first
                // status poll replaces these values.
                TiktokLiveStatusText = "Connecting";
                TiktokLiveStatusColor = "Orange";
                TiktokLiveActionButtonText = "Connecting...";

                // The body is serialized from an anonymous object, giving a single unique_id
                // field.
                var result = await _apiService.PostAsync<JsonElement>(
                    "tiktok/connect",
                    new { unique_id = username });
                if (result.ValueKind != JsonValueKind.Object)
                {
                    ApplyTikTokStatus("error", username, "Backend did not accept the connect request");
                    _notificationService.ShowErrorToast("TikTok LIVE", "Could not start the TikTok connection");
                    IsTikTokLiveActionEnabled = true;
                    return;
                }

                // Polls every 500 ms for up to 60 tries, about 30 seconds plus request time,
                // stopping early once the backend reports connected or error; each poll also
                // updates the status fields.
                for (var attempt = 0; attempt < 60; attempt++)
                {
                    await Task.Delay(500);
                    var statusAfterConnect = await LoadTikTokLiveStatusAsync();
                    // This compares the raw status string returned by LoadTikTokLiveStatusAsync,
                    // before ApplyTikTokStatus lowercases it.
                    if (statusAfterConnect == "connected" || statusAfterConnect == "error")
                    {
                        break;
                    }
                }

                // The outcome comes from the state left by the last poll, not from the loop's
                // return value.
                if (IsTikTokLiveConnected)
                {
                    _appStateService.IsConnected = true;
                    _appStateService.CurrentTikTokUsername = TiktokUsername;
                    _notificationService.ShowSuccessToast("TikTok LIVE", $"Connected to {TiktokUsername}");
                    AddActivity($"TikTok LIVE connected: {TiktokUsername}");
                }
                else if (TiktokLiveStatusText == "Connecting")
                {
                    _notificationService.ShowWarningToast("TikTok LIVE", "Connection is still in progress");
                }
                else
                {
                    // Any other final state lands here; an offline reply, for example, shows
                    // "Connection failed: Offline".
                    _notificationService.ShowErrorToast("TikTok LIVE", $"Connection failed: {TiktokLiveStatusText}");
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error toggling TikTok LIVE connection");
                // Any exception, including one thrown during polling, sets the error state with
                // the exception message.
                ApplyTikTokStatus("error", TiktokUsername, ex.Message);
                _notificationService.ShowErrorToast("TikTok LIVE", ex.Message);
            }
            finally
            {
                // Re-enables the action on every path, the early disconnect return included.
                IsTikTokLiveActionEnabled = true;
            }
        }

        [RelayCommand]
        public async Task RefreshTikTokLiveStatusAsync()
        {
            // Unlike the polling inside the connect command, this wrapper catches failures so a
            // status refresh cannot leave the command faulted.
            try
            {
                await LoadTikTokLiveStatusAsync();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error refreshing TikTok LIVE status");
                ApplyTikTokStatus("error", TiktokUsername, "Backend unavailable");
            }
        }

        private async Task<string> LoadTikTokLiveStatusAsync()
        {
            // A reply that is not a JSON object is shown as an error and reported as "error",
            // which also ends the connect polling.
            var result = await _apiService.GetAsync<JsonElement>("tiktok/status");
            if (result.ValueKind != JsonValueKind.Object)
            {
                ApplyTikTokStatus("error", TiktokUsername, "Backend unavailable");
                return "error";
            }

            var status = result;
            // The status may come nested under a "connection" object or at the top level; for a
            // reply like {"connection":{"status":"connected"}} the inner object is read.
            if (result.TryGetProperty("connection", out var connection) &&
                connection.ValueKind == JsonValueKind.Object)
            {
                status = connection;
            }

            // A missing or non-string status counts as offline, so {"status": 3} yields "offline".
            var statusValue = ReadString(status, "status", "offline");
            var username = ReadNullableString(status, "unique_id");
            var lastError = ReadNullableString(status, "last_error");
            ApplyTikTokStatus(statusValue, username, lastError);
            return statusValue;
        }

        private void ApplyTikTokStatus(string status, string? username, string? lastError)
        {
            // Lowercasing lets the switches below match mixed-case values such as "Connected".
            var normalizedStatus = status.ToLowerInvariant();

            // A blank name leaves the current one in place, so an offline reply with no unique_id
            // keeps the last name shown.
            if (!string.IsNullOrWhiteSpace(username))
            {
                TiktokUsername = username;
            }

            IsTikTokLiveConnected = normalizedStatus == "connected";
            // Any status not listed, such as "reconnecting", shows red with the text Offline and
            // the Connect label.
            TiktokLiveStatusColor = normalizedStatus switch
            {
                "connected" => "Green",
                "connecting" => "Orange",
                "error" => "Red",
                _ => "Red"
            };
            TiktokLiveStatusText = normalizedStatus switch
            {
                "connected" => "Connected",
                "connecting" => "Connecting",
                "error" => string.IsNullOrWhiteSpace(lastError) ? "Error" : $"Error: {lastError}",
                _ => "Offline"
            };
            TiktokLiveActionButtonText = normalizedStatus switch
            {
                "connected" => "Disconnect TikTok LIVE",
                "connecting" => "Connecting...",
                _ => "Connect TikTok LIVE"
            };

            Log.Information("TikTok LIVE status: {Status}", normalizedStatus);
        }

        private static string ReadString(JsonElement root, string propertyName, string fallback)
        {
            // Missing properties and values of any other JSON kind both return the fallback.
            if (!root.TryGetProperty(propertyName, out var value) ||
                value.ValueKind != JsonValueKind.String)
            {
                return fallback;
            }

            return value.GetString() ?? fallback;
        }

        private static string? ReadNullableString(JsonElement root, string propertyName)
        {
            // Missing properties, explicit nulls and non-string values all give null.
            if (!root.TryGetProperty(propertyName, out var value))
            {
                return null;
            }

            return value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        }

        [RelayCommand]
        public async Task RefreshStatsAsync()
        {
            try
            {
                // Metrics are read only when the reply is an object; any other reply leaves every
                // counter as it was.
                var result = await _apiService.GetAsync<JsonElement>("stream/metrics/today");
                
                if (result.ValueKind == JsonValueKind.Object)
                {
                    // Each counter keeps its current value when its field is missing or not a
                    // number.
                    TotalRepliesToday = ReadInt(result, "total_messages", TotalRepliesToday);
                    TotalGiftsToday = ReadInt(result, "total_gifts", TotalGiftsToday);
                    // The likes counter is filled from the backend's total_viewers field.
                    TotalLikesToday = ReadInt(result, "total_viewers", TotalLikesToday);
                    EstimatedIncome = ReadInt(result, "total_income", EstimatedIncome);
                    Log.Information(
                        "Simulation stats refreshed: replies={Replies}, gifts={Gifts}, viewers={Viewers}, income={Income}",
                        TotalRepliesToday,
                        TotalGiftsToday,
                        TotalLikesToday,
                        EstimatedIncome);
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged, so the dashboard keeps showing its last counters.
                Log.Error(ex, "Error refreshing simulation stats");
            }
        }

        public void OnActivated()
        {
            // Display TikTok username from saved config (Settings)
            var config = _configService.GetConfig();
            // The saved username is trimmed for display; a blank one shows "Not configured".
            TiktokUsername = string.IsNullOrWhiteSpace(config.TikTokUsername)
                ? "Not configured"
                : config.TikTokUsername.Trim();

            Log.Information("DashboardViewModel activated");
            // The async relay commands are started without being awaited, so stats and live status
            // load concurrently and OnActivated returns at once.
            RefreshStatsCommand.Execute(null);
            RefreshTikTokLiveStatusCommand.Execute(null);
            // Discarding the task is possible because LoadLicenseStatusAsync catches its own
            // exceptions.
            _ = LoadLicenseStatusAsync();
        }

        private void OnStreamStatusChanged(object sender, StreamStatusChangedEventArgs e)
        {
            StreamStatus = e.Status;
            ConnectionStatusColor = e.Status switch
            {
                StreamStatus.Online => "Green",
                StreamStatus.Connecting => "Orange",
                StreamStatus.Paused => "Yellow",
                _ => "Red"
            };
            // Without a message the text falls back to the enum name, for example "Simulation
            // Paused".
            ConnectionStatusText = e.Message ?? $"Simulation {e.Status}";
            // Only Online counts as running, so Connecting and Paused both leave the start path
            // active for the toggle command.
            IsStreamRunning = e.Status == StreamStatus.Online;
            Log.Information("Simulation status: {Status}", e.Status);
        }

        private void AddActivity(string activity)
        {
            // Newest entries go at the top of the list.
            RecentActivity.Insert(0, new ActivityItem
            {
                Text = activity,
                Timestamp = DateTime.Now,
                Icon = "•"
            });

            // Caps the list at five, dropping the oldest entries from the end; a sixth insert
            // removes the item that was at the bottom.
            while (RecentActivity.Count > 5)
            {
                RecentActivity.RemoveAt(RecentActivity.Count - 1);
            }
        }

        private async Task LoadLicenseStatusAsync()
        {
            try
            {
                // Key disimpan lokal (LocalSettingsStore "License.Key").
                string? key = null;
                // The stored value is used only if it is a string; any other type is treated as no
                // key.
                if (_local.TryGetValue("License.Key", out var raw) && raw is string keyStr)
                    key = keyStr.Trim();

                if (string.IsNullOrWhiteSpace(key))
                {
                    LicensePackage = "Not Activated";
                    LicenseAccountsUsage = "-";
                    LicenseDevicesUsage = "-";
                    LicenseExpiryDisplay = "Activate a license to unlock plans";
                    return;
                }

                var verify = await _apiService.PostAsync<JsonElement>("license/verify", new { license_key = key });
                // Only a literal JSON true in valid counts; the string "true" or a missing field
                // falls to the inactive branch.
                if (verify.ValueKind == JsonValueKind.Object &&
                    verify.TryGetProperty("valid", out var validEl) &&
                    validEl.ValueKind == JsonValueKind.True)
                {
                    var plan = ReadNullableString(verify, "plan") ?? "N/A";
                    // A missing device limit reads as 0, which shows "1/0".
                    var deviceLimit = ReadInt(verify, "device_limit", 0);
                    var expiresAt = ReadNullableString(verify, "expires_at");
                    LicensePackage = plan;
                    LicenseAccountsUsage = "-";
                    // The device usage always shows 1 as the current count, set against the
                    // backend's limit.
                    LicenseDevicesUsage = $"1/{deviceLimit}";
                    LicenseExpiryDisplay = string.IsNullOrEmpty(expiresAt) ? "Valid" : $"Valid until {expiresAt}";
                    Log.Information("License loaded: plan={Plan}, devicesMax={Max}", plan, deviceLimit);
                }
                else
                {
                    LicensePackage = "Inactive";
                    LicenseAccountsUsage = "-";
                    LicenseDevicesUsage = "-";
                    LicenseExpiryDisplay = "Not Activated";
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error loading license status");
                // Only the package and expiry fields are replaced here; the two usage fields keep
                // their previous values.
                LicensePackage = "Error";
                LicenseExpiryDisplay = "Backend unavailable";
            }
        }

        private static int ReadInt(JsonElement root, string propertyName, int fallback)
        {
            // Only JSON numbers are read; a numeric string such as "12" returns the fallback.
            if (!root.TryGetProperty(propertyName, out var value) ||
                value.ValueKind != JsonValueKind.Number)
            {
                return fallback;
            }

            // GetInt32 throws for numbers with a fraction or outside the Int32 range, and the
            // callers' catch blocks handle that.
            return value.GetInt32();
        }
    }
}
