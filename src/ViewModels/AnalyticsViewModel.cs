/*
 * Loads event counts from the backend into bindable integer properties and saves analytics exports
 * as timestamped files under the user's Documents folder. LoadStatsAsync reads the stats object
 * through SafeGetInt and derives the total when the backend gives none. The four public export
 * methods all go through ExportAsync. It writes CSV and JSON bytes directly, while for XLSX and
 * PDF it asks the backend for a file path, handles a blocked reply and moves the produced file
 * into place. A successful export opens Explorer on the new file, and every failure ends as a
 * status message and a log entry.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using LiveAIHost.Services;

namespace LiveAIHost.ViewModels;

/// <summary>
/// Analytics with productized export policy:
///   - "/analytics/stats" returns event counts.
///   - "/analytics/export/{csv|json}" returns raw bytes that are written
///     into ~/Documents/LiveAIHost/Analytics/.
///   - "/analytics/export/{xlsx|pdf}" is plan-gated. When the export is
///     blocked, the backend returns a small JSON context that we surface
///     as a status message instead of a file.
/// </summary>
public class AnalyticsViewModel : INotifyPropertyChanged
{
    private readonly IApiService _apiService;
    private string _statusMessage = "Loading...";
    public string StatusMessage { get => _statusMessage; set => SetProperty(ref _statusMessage, value); }

    public AnalyticsViewModel(IApiService apiService)
    {
        _apiService = apiService;
    }

    /// <summary>
    /// Exceptions from an async void method are not observed by the caller, so this catch logs and
    /// reports anything thrown; LoadStatsAsync already catches its own errors, making this a second
    /// guard.
    /// </summary>
    public async void OnActivated()
    {
        try
        {
            await LoadStatsAsync();
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "OnActivated error");
            StatusMessage = $"Gagal memuat analytics: {ex.Message}";
        }
    }

    private int _totalEvents;
    private int _aiResponses;
    private int _chats;
    private int _gifts;
    private int _follows;
    private int _shares;
    public int TotalEvents { get => _totalEvents; set => SetProperty(ref _totalEvents, value); }
    public int Follows { get => _follows; set => SetProperty(ref _follows, value); }
    public int Shares { get => _shares; set => SetProperty(ref _shares, value); }
    public int AiResponses { get => _aiResponses; set => SetProperty(ref _aiResponses, value); }
    public int Chats { get => _chats; set => SetProperty(ref _chats, value); }
    public int Gifts { get => _gifts; set => SetProperty(ref _gifts, value); }

    /// <summary>
    /// Returns the raw stats element so a caller can read fields beyond the six counters, or null
    /// when the reply is not a JSON object or the request fails.
    /// </summary>
    public async Task<JsonElement?> LoadStatsAsync()
    {
        try
        {
            StatusMessage = "Loading analytics...";
            var stats = await _apiService.GetAsync<JsonElement>("analytics/stats");

            if (stats.ValueKind == JsonValueKind.Object)
            {
                try
                {
                    Chats = SafeGetInt(stats, "chats");
                    Gifts = SafeGetInt(stats, "gifts");
                    Follows = SafeGetInt(stats, "follows");
                    Shares = SafeGetInt(stats, "shares");
                    AiResponses = SafeGetInt(stats, "ai_responses");
                    var ev = SafeGetInt(stats, "total_events");
                    // A positive total_events wins; otherwise the total is summed from four
                    // counters, so chats 5, gifts 2, follows 1, shares 0 and no total_events give
                    // 8. AiResponses is not part of that sum.
                    TotalEvents = ev > 0 ? ev : (Chats + Gifts + Follows + Shares);
                }
                catch (Exception parseEx)
                {
                    Serilog.Log.Warning(parseEx, "Failed to parse analytics stats");
                    Chats = 0; Gifts = 0; AiResponses = 0; TotalEvents = 0;
                }

                StatusMessage = "✅ Analytics loaded";
                Serilog.Log.Information("Analytics loaded: {Events} events", TotalEvents);
                return stats;
            }

            // A non-object reply, such as null or an array, is treated as an empty dataset rather
            // than an error, and the counters keep their previous values.
            StatusMessage = "✅ Analytics ready (no data yet)";
            return null;
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Error loading analytics");
            StatusMessage = $"Gagal memuat analytics: {ex.Message}";
            return null;
        }
    }

    /// <summary>
    /// Yields 0 whenever a value cannot be read as an Int32. A missing key leaves v at its default,
    /// whose kind is neither Number nor String. The number 42 reads as 42 and the string "17"
    /// parses to 17, while 3.5 fails TryGetInt32 and, not being a string, gives 0.
    /// </summary>
    private static int SafeGetInt(JsonElement obj, string key)
    {
        if (obj.ValueKind != JsonValueKind.Object) return 0;
        return obj.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n :
               (v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), out var s) ? s : 0);
    }

    /// <summary>
    /// Where exports are written. Always under Documents so the user can find
    /// the files without needing to inspect the backend data directory.
    /// </summary>
    public static string ExportFolder
    {
        get
        {
            var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            return Path.Combine(documents, "LiveAIHost", "Analytics");
        }
    }

    /// <summary>Save analytics as CSV into ~/Documents/LiveAIHost/Analytics/.</summary>
    public async Task ExportCsvAsync() => await ExportAsync("csv");

    /// <summary>Save analytics as JSON into ~/Documents/LiveAIHost/Analytics/.</summary>
    public async Task ExportJsonAsync() => await ExportAsync("json");

    /// <summary>
    /// Save analytics as XLSX into ~/Documents/LiveAIHost/Analytics/.
    /// </summary>
    public async Task ExportXlsxAsync() => await ExportAsync("xlsx");

    /// <summary>
    /// Save analytics as a PDF report into ~/Documents/LiveAIHost/Analytics/.
    /// </summary>
    public async Task ExportPdfAsync() => await ExportAsync("pdf");

    /// <summary>
    /// format is the lower-case extension passed by the public wrappers. It names both the endpoint
    /// segment and the file extension, and its upper-case form is used in messages and logs.
    /// </summary>
    private async Task ExportAsync(string format)
    {
        var upper = format.ToUpperInvariant();
        try
        {
            StatusMessage = $"Export {upper}...";
            // CreateDirectory returns without error when the folder already exists, so it runs on
            // every export.
            Directory.CreateDirectory(ExportFolder);
            // The stamp has one-second resolution, so two exports of the same format within one
            // second share a name; both write paths below replace an existing file.
            var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            var target = Path.Combine(ExportFolder, $"analytics-{stamp}.{format}");

            // CSV/JSON: direct GET, backend returns bytes.
            // XLSX/PDF: GET with license_key, backend returns the path of the produced file.
            if (format is "csv" or "json")
            {
                var bytes = await _apiService.GetBytesAsync($"analytics/export/{format}");
                // An empty or null body is treated as failure, so no zero-length file is left in
                // the export folder.
                if (bytes is null || bytes.Length == 0)
                {
                    StatusMessage = $"Export {upper} gagal: backend tidak mengirim data";
                    Serilog.Log.Warning("Export {Format} returned no bytes", upper);
                    return;
                }
                await File.WriteAllBytesAsync(target, bytes);
            }
            else
            {
                // Read license key from local settings for the query string.
                var store = new LocalSettingsStore();
                // A missing key or a non-string value yields an empty key, and the request is then
                // sent without a license_key parameter.
                var licenseKey = store.TryGetValue("License.Key", out var keyVal) && keyVal is string k
                    ? k : string.Empty;

                var path = $"analytics/export/{format}";
                if (!string.IsNullOrWhiteSpace(licenseKey))
                    path += $"?license_key={Uri.EscapeDataString(licenseKey)}";

                var response = await _apiService.GetAsync<JsonElement>(path);

                if (response.ValueKind != JsonValueKind.Object)
                {
                    StatusMessage = $"Export {upper} gagal: balasan backend tidak dikenali";
                    return;
                }

                // Feature-gated response: show upgrade hint instead of file.
                if (response.TryGetProperty("status", out var statusEl)
                    && statusEl.ValueKind == JsonValueKind.String
                    && statusEl.GetString() == "blocked")
                {
                    // The backend's own message is shown when it is a string; otherwise a fixed
                    // fallback text is used.
                    var msg = response.TryGetProperty("message", out var msgEl) &&
                              msgEl.ValueKind == JsonValueKind.String
                        ? msgEl.GetString()
                        : "paket Anda belum mendukung export ini";
                    StatusMessage = $"Export {upper} ditolak: {msg}";
                    Serilog.Log.Warning("Export {Format} blocked: {Msg}", upper, msg);
                    return;
                }

                // Backend produced a real file — move it to Documents folder.
                var sourceFile = response.TryGetProperty("file_path", out var pathEl) &&
                                 pathEl.ValueKind == JsonValueKind.String
                    ? pathEl.GetString()
                    : null;

                // The path is checked on this machine's file system, so the move goes ahead only
                // when the backend wrote the file somewhere this process can reach. A missing path
                // or file ends the export with the backend's note or a fixed fallback text.
                if (string.IsNullOrWhiteSpace(sourceFile) || !File.Exists(sourceFile))
                {
                    var note = response.TryGetProperty("note", out var noteEl) &&
                               noteEl.ValueKind == JsonValueKind.String
                        ? noteEl.GetString()
                        : "file tidak terbentuk di backend";
                    StatusMessage = $"Export {upper} gagal: {note}";
                    Serilog.Log.Warning("Export {Format} no file: {Note}", upper, note);
                    return;
                }

                // Moving, not copying, removes the backend's copy; overwrite replaces an earlier
                // export with the same stamp.
                File.Move(sourceFile, target, overwrite: true);
            }

            StatusMessage = $"✅ {upper} disimpan: {target}";
            Serilog.Log.Information("Export {Format} saved to {Path}", upper, target);
            // Reached only after a file was written or moved to target, so Explorer is never
            // opened for a failed export.
            OpenExportFolder(target);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Error exporting {Format}", upper);
            StatusMessage = $"Export {upper} gagal: {ex.Message}";
        }
    }

    /// <summary>
    /// Launches Explorer with /select so the new file is highlighted. If Explorer fails to start,
    /// the error is logged and otherwise ignored, and the finished export stays in place.
    /// </summary>
    private static void OpenExportFolder(string filePath)
    {
        try
        {
            // Open Explorer and select the freshly-written file so the operator
            // sees their export right away.
            var psi = new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"/select,\"{filePath}\"",
                UseShellExecute = true,
            };
            Process.Start(psi);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Tidak bisa membuka Explorer");
        }
    }

    /// <summary>
    /// Same change-only notification as in AccountsViewModel: the assignment and PropertyChanged
    /// happen only when object.Equals reports a difference.
    /// </summary>
    private void SetProperty<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
    {
        if (!Equals(field, value))
        {
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
