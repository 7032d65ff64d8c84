/*
 * Wraps a single HttpClient that targets one base URL and is used for JSON GET and POST, raw byte
 * downloads, health checks and NDJSON streaming. ConnectAsync sets the base URL and probes
 * /health. DisconnectAsync disposes the client and clears it, and after that every request method
 * returns default or null without sending anything. Request failures are logged and turned into
 * default results instead of being thrown, so callers must treat null as a failure.
 */
using System.Net.Http.Json;
using Serilog;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace LiveAIHost.Services;

/// <summary>
/// HTTP service for communicating with the Python backend.
/// Handles HttpClient lifecycle.
/// </summary>
public class ApiService : IApiService
{
    /// <summary>
    /// Null after DisconnectAsync; every request method checks this first.
    /// </summary>
    private HttpClient? _httpClient;
    /// <summary>
    /// Each endpoint is appended after a slash, e.g. "{base}/ai-queue/pending".
    /// </summary>
    private string _baseUrl = "http://localhost:8000";
    private const int ConnectionRetryAttempts = 3;
    private const int ConnectionRetryDelayMs = 2000;

    /// <summary>
    /// Initialize the API service.
    /// </summary>
    public ApiService()
    {
        // Each request is given up after 10 seconds and surfaces as a caught exception.
        _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        Log.Information("ApiService initialized with HttpClient");
    }

    /// <summary>
    /// Connect to the Python backend.
    /// </summary>
    public async Task<bool> ConnectAsync(string backendUrl)
    {
        try
        {
            // The URL is stored before the health check, so later calls use it even when the check
            // fails.
            _baseUrl = backendUrl;
            _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            
            // Test connection with health check
            var response = await _httpClient.GetAsync($"{_baseUrl}/health");
            // Only a success status from /health counts as connected; any other status is logged
            // and gives false.
            if (response.IsSuccessStatusCode)
            {
                Log.Information("Connected to backend at {BackendUrl}", _baseUrl);
                return true;
            }
            
            Log.Warning("Backend returned status {StatusCode}", response.StatusCode);
            return false;
        }
        catch (HttpRequestException ex)
        {
            Log.Error(ex, "Failed to connect to backend at {BackendUrl}", _baseUrl);
            return false;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Unexpected error connecting to backend");
            return false;
        }
    }

    /// <summary>
    /// Disconnect from the Python backend.
    /// </summary>
    public async Task<bool> DisconnectAsync()
    {
        try
        {
            if (_httpClient != null)
            {
                // Clearing the field makes a second DisconnectAsync return false and sends later
                // calls down their null-client path.
                _httpClient.Dispose();
                _httpClient = null;
                Log.Information("Disconnected from backend");
                return true;
            }
            return false;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error disconnecting from backend");
            return false;
        }
    }

    /// <summary>
    /// Get data from the backend.
    /// </summary>
    public async Task<T?> GetAsync<T>(string endpoint)
    {
        // Returns default(T): null for reference types, zero or false for value types.
        if (_httpClient == null)
        {
            Log.Warning("HttpClient not initialized");
            return default;
        }

        try
        {
            var response = await _httpClient.GetAsync($"{_baseUrl}/{endpoint}");
            if (response.IsSuccessStatusCode)
            {
                // ReadFromJsonAsync uses web defaults, so JSON property names match
                // case-insensitively.
                return await response.Content.ReadFromJsonAsync<T>();
            }
            Log.Warning("GET {Endpoint} returned {StatusCode}", endpoint, response.StatusCode);
            return default;
        }
        catch (Exception ex)
        {
            // Timeouts, network errors and bad JSON all end here as a logged default result.
            Log.Error(ex, "Error calling GET {Endpoint}", endpoint);
            return default;
        }
    }

    /// <summary>
    /// Post data to the backend.
    /// </summary>
    public async Task<T?> PostAsync<T>(string endpoint, object? data = null)
    {
        if (_httpClient == null)
        {
            Log.Warning("HttpClient not initialized");
            return default;
        }

        try
        {
            // When data is null an empty POST is sent; otherwise data is serialized as the JSON
            // body.
            var response = data != null
                ? await _httpClient.PostAsJsonAsync($"{_baseUrl}/{endpoint}", data)
                : await _httpClient.PostAsync($"{_baseUrl}/{endpoint}", null);

            if (response.IsSuccessStatusCode)
            {
                return await response.Content.ReadFromJsonAsync<T>();
            }
            Log.Warning("POST {Endpoint} returned {StatusCode}", endpoint, response.StatusCode);
            return default;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error calling POST {Endpoint}", endpoint);
            return default;
        }
    }

    /// <summary>
    /// Get raw bytes from backend endpoint (untuk binary media seperti TTS audio).
    /// </summary>
    public async Task<byte[]?> GetBytesAsync(string endpoint)
    {
        if (_httpClient == null)
        {
            Log.Warning("HttpClient not initialized");
            return null;
        }

        try
        {
            var response = await _httpClient.GetAsync($"{_baseUrl}/{endpoint}");
            // The numeric status code is logged and null is returned, so a failure looks the same
            // as a missing payload.
            if (!response.IsSuccessStatusCode)
            {
                Log.Warning("GetBytesAsync {Endpoint} -> {Code}", endpoint, (int)response.StatusCode);
                return null;
            }
            return await response.Content.ReadAsByteArrayAsync();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "GetBytesAsync failed: {Endpoint}", endpoint);
            return null;
        }
    }

    /// <summary>
    /// Check if connected to backend.
    /// </summary>
    public async Task<bool> IsConnectedAsync()
    {
        // With no client it reports false without sending a request.
        if (_httpClient == null) return false;
        try
        {
            var response = await _httpClient.GetAsync($"{_baseUrl}/health");
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Clean up resources.
    /// </summary>
    public void Dispose()
    {
        _httpClient?.Dispose();
    }

    /// <summary>
    /// Consume an async NDJSON stream endpoint.
    /// </summary>
    public async IAsyncEnumerable<T?> StreamAsync<T>(string endpoint)
    {
        if (_httpClient == null)
        {
            Serilog.Log.Warning("HttpClient not initialized");
            yield break;
        }

        Stream? stream = null;
        try
        {
            // Opening is wrapped in its own try because C# forbids yield return inside a try that
            // has a catch. GetStreamAsync also throws on a non-success status, which is caught
            // here.
            stream = await _httpClient.GetStreamAsync($"{_baseUrl}/{endpoint}");
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Error streaming from {Endpoint}", endpoint);
            yield break;
        }

        using StreamReader reader = new(stream);
        // Each non-blank line is treated as one JSON value, and the loop ends when the server
        // closes the stream.
        while (!reader.EndOfStream)
        {
            string? line = await reader.ReadLineAsync();
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            T? item;
            try
            {
                // Plain JsonSerializer defaults are used here, so property names match
                // case-sensitively, unlike GetAsync and PostAsync.
                item = JsonSerializer.Deserialize<T>(line);
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "Error deserializing stream item");
                // A malformed line is logged and skipped, and the stream keeps being read.
                continue;
            }

            // A line that deserializes to null, such as the literal null, is not yielded.
            if (item is not null)
            {
                yield return item;
            }
        }
    }
}
