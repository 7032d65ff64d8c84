using Microsoft.Extensions.DependencyInjection;
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using LiveAIHost.Services;
using Serilog;

namespace LiveAIHost.ViewModels;

/// <summary>
/// Main ViewModel for LiveAIHost window.
/// Manages backend connection, stream status, and notifications.
/// </summary>
public partial class MainViewModel : ObservableObject
{
    private readonly IApiService _apiService;
    private readonly IStreamService _streamService;
    private readonly IConfigService _configService;
    private readonly INotificationService _notificationService;

    [ObservableProperty]
    private StreamStatus connectionStatus;

    [ObservableProperty]
    private bool isConnected;

    [ObservableProperty]
    private string statusMessage = "Initializing...";

    private bool _isInitializing;

    /// <summary>
    /// Initializes a new instance of the MainViewModel.
    /// </summary>
    public MainViewModel(
        IApiService apiService,
        IStreamService streamService,
        IConfigService configService,
        INotificationService notificationService)
    {
        _apiService = apiService ?? throw new ArgumentNullException(nameof(apiService));
        _streamService = streamService ?? throw new ArgumentNullException(nameof(streamService));
        _configService = configService ?? throw new ArgumentNullException(nameof(configService));
        _notificationService = notificationService ?? throw new ArgumentNullException(nameof(notificationService));

        // Subscribe to stream status changes
        _streamService.StatusChanged += OnStreamStatusChanged;

        Log.Information("MainViewModel initialized");
    }

    /// <summary>
    /// Initializes the viewModel when window activates.
    /// Establishes connection to backend and initializes state.
    /// </summary>
    public async Task OnWindowActivatedAsync()
    {
        Log.Information("Window activated");
        // The retry sequence runs only while not connected and not already running, so refocusing
        // the window keeps the live stream status and shows no second toast.
        if (IsConnected || _isInitializing)
        {
            return;
        }

        _isInitializing = true;
        try
        {
            await InitializeAsync();
        }
        finally
        {
            _isInitializing = false;
        }
    }

    /// <summary>
    /// Closes and cleans up the viewModel when window closes.
    /// </summary>
    public void OnWindowClosed()
    {
        Log.Information("Window closed");
        Cleanup();
    }

    /// <summary>
    /// Initializes the viewModel and connects to backend with retry logic.
    /// </summary>
    private async Task InitializeAsync()
    {
        // Retry connection with a fixed delay (up to 8 attempts)
        int attempt = 1;
        const int maxAttempts = 8;

        // Up to 8 attempts with a 2-second wait between them and none after the last, so giving up
        // takes at least 7 × 2 = 14 seconds plus the time spent in each connect call.
        while (attempt <= maxAttempts)
        {
            try
            {
                // The first attempt gets its own message so the attempt counter only appears on
                // retries.
                if (attempt == 1)
                {
                    StatusMessage = "Connecting to backend...";
                }
                else
                {
                    StatusMessage = $"Retrying backend connection ({attempt}/{maxAttempts})...";
                }

                Log.Information("Attempt {Attempt} to connect to backend", attempt);

                // Try to connect
                if (await _apiService.ConnectAsync("http://localhost:8000"))
                {
                    IsConnected = true;
                    StatusMessage = "Connected";
                    // Reaching the backend does not mean a stream is running, so the status starts
                    // as Offline until StatusChanged reports otherwise.
                    ConnectionStatus = StreamStatus.Offline;
                    _notificationService.ShowSuccessToast("Connection", "Connected to backend");
                    Log.Information("Backend connection established on attempt {Attempt}", attempt);
                    return;
                }

                // Connection failed, retry with delay
                if (attempt < maxAttempts)
                {
                    Log.Warning("Connection attempt {Attempt} failed, retrying in 2 seconds...", attempt);
                    await Task.Delay(2000); // Wait 2 seconds before retry
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error on connection attempt {Attempt}", attempt);
                // A thrown exception counts as a failed attempt and gets the same wait as a false
                // result.
                if (attempt < maxAttempts)
                {
                    await Task.Delay(2000); // Wait before retry after exception
                }
            }

            attempt++;
        }

        // Failed after all attempts
        IsConnected = false;
        StatusMessage = "Backend unavailable";
        ConnectionStatus = StreamStatus.Error;
        _notificationService.ShowErrorToast("Connection", "Cannot connect to backend at localhost:8000");
        Log.Warning("Failed to connect to backend after {Attempts} attempts", maxAttempts);
    }

    /// <summary>
    /// Event handler for stream status changes.
    /// </summary>
    private void OnStreamStatusChanged(object? sender, StreamStatusChangedEventArgs e)
    {
        ConnectionStatus = e.Status;
        // A null message falls back to the status name, so the status text is never null.
        StatusMessage = e.Message ?? e.Status.ToString();
        Log.Information("Stream status: {Status}", e.Status);
    }

    /// <summary>
    /// Cleans up resources when viewModel is disposed.
    /// </summary>
    private void Cleanup()
    {
        // The event keeps a reference to this view model, so without unsubscribing it would stay
        // alive and keep receiving status updates after the window closes.
        _streamService.StatusChanged -= OnStreamStatusChanged;
        Log.Information("MainViewModel cleanup completed");
    }
}
