using System.Text.Json;
using Serilog;

namespace LiveAIHost.Services;

/// <summary>
/// Starts and stops the backend's simulated stream. Every change is reported through
/// StatusChanged, on the thread that awaited the call.
/// </summary>
public sealed class StreamService : IStreamService
{
    private readonly IApiService _apiService;

    public event EventHandler<StreamStatusChangedEventArgs>? StatusChanged;

    public StreamService(IApiService apiService)
    {
        _apiService = apiService ?? throw new ArgumentNullException(nameof(apiService));
    }

    public async Task<bool> StartStreamAsync(string username)
    {
        try
        {
            RaiseStatus(StreamStatus.Connecting, null);
            var result = await _apiService.PostAsync<JsonElement>("stream/start", new { username });
            // A refused or missing answer reads as Error, so the dashboard never shows a stream
            // the backend did not start.
            if (ReadStatus(result) == StreamStatus.Online)
            {
                RaiseStatus(StreamStatus.Online, null);
                Log.Information("Simulation started for {Username}", username);
                return true;
            }

            RaiseStatus(StreamStatus.Error, "Simulation gagal dimulai");
            Log.Warning("Simulation start refused for {Username}", username);
            return false;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error starting simulation");
            RaiseStatus(StreamStatus.Error, "Simulation gagal dimulai");
            return false;
        }
    }

    public async Task<bool> StopStreamAsync()
    {
        try
        {
            var result = await _apiService.PostAsync<JsonElement>("stream/stop");
            if (result.ValueKind != JsonValueKind.Object)
            {
                Log.Warning("Simulation stop was not accepted by the backend");
                return false;
            }

            RaiseStatus(StreamStatus.Offline, null);
            Log.Information("Simulation stopped");
            return true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error stopping simulation");
            return false;
        }
    }

    public async Task<StreamStatus> GetStatusAsync()
    {
        try
        {
            var result = await _apiService.GetAsync<JsonElement>("stream/status");
            // No readable answer means the backend cannot be reached, which is an error rather
            // than a stream that is merely off.
            return ReadStatus(result) ?? StreamStatus.Error;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error reading simulation status");
            return StreamStatus.Error;
        }
    }

    private static StreamStatus? ReadStatus(JsonElement result)
    {
        if (result.ValueKind == JsonValueKind.Object
            && result.TryGetProperty("status", out var status)
            && status.ValueKind == JsonValueKind.String
            && Enum.TryParse<StreamStatus>(status.GetString(), ignoreCase: true, out var parsed))
        {
            return parsed;
        }

        return null;
    }

    private void RaiseStatus(StreamStatus status, string? message)
    {
        StatusChanged?.Invoke(this, new StreamStatusChangedEventArgs { Status = status, Message = message });
    }
}
