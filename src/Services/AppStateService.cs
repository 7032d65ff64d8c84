using System;
using Serilog;
using CommunityToolkit.Mvvm.ComponentModel;

namespace LiveAIHost.Services;

/// <summary>
/// Global application state service for sharing state across viewmodels.
/// </summary>
public class AppStateService : ObservableObject, IAppStateService
{
    /// <summary>
    /// State read by several view models; its events fire synchronously on the thread that sets the
    /// property.
    /// </summary>
    private bool _isConnected;
    private string _currentTikTokUsername;

    /// <summary>
    /// Event fired when IsConnected changes.
    /// </summary>
    public event EventHandler IsConnectedChanged;

    /// <summary>
    /// Event fired when TikTok username changes.
    /// </summary>
    public event EventHandler UsernameChanged;

    /// <summary>
    /// Whether the backend is connected.
    /// </summary>
    public bool IsConnected
    {
        get => _isConnected;
        set
        {
            // SetProperty returns false for an equal value, so the events and the reset run only
            // on a real change. PropertyChanged is raised before IsConnectedChanged.
            if (SetProperty(ref _isConnected, value))
            {
                Log.Information($"IsConnected changed: {value}");
                Log.Information($"IsConnectedChanged event subscribers: {IsConnectedChanged?.GetInvocationList().Length ?? 0}");
                IsConnectedChanged?.Invoke(this, EventArgs.Empty);
                Log.Information($"IsConnectedChanged event invoked");
                // Only a change to false calls ResetCounters, after subscribers have run.
                if (!value)
                {
                    ResetCounters();
                }
            }
        }
    }

    /// <summary>
    /// Current TikTok username being monitored (for search display).
    /// </summary>
    public string CurrentTikTokUsername
    {
        get => _currentTikTokUsername;
        set
        {
            if (SetProperty(ref _currentTikTokUsername, value))
            {
                Log.Information("TikTok username changed: " + value);
                Log.Information($"UsernameChanged event subscribers: {UsernameChanged?.GetInvocationList().Length ?? 0}");
                UsernameChanged?.Invoke(this, EventArgs.Empty);
                Log.Information($"UsernameChanged event invoked");
                // Clearing the username to null or empty does not reset; any new non-empty name
                // does.
                if (!string.IsNullOrEmpty(value))
                {
                    // Ganti atau set username TikTok baru → mulai sesi baru, reset counter
                    ResetCounters();
                }
            }
        }
    }

    /// <summary>
    /// Reset semua counter ke 0.
    /// </summary>
    public void ResetCounters()
    {
        Log.Information("Resetting all counters");
    }
}
