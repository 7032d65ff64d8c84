using System.Reflection;
using Serilog;
using Velopack;

namespace LiveAIHost.Services;

/// <summary>
/// Velopack updates from the product site. Only an installed copy can update; a dev or portable
/// run reports its assembly version and never checks.
/// </summary>
public sealed class UpdateService
{
    private const string FeedUrl = "https://product-site.example/releases";

    private readonly UpdateManager _updateManager = new(FeedUrl);

    /// <summary>
    /// Raised with the new version once its download is staged; it may come off the UI thread.
    /// </summary>
    public event Action<string>? UpdateStaged;

    public string VersionString =>
        _updateManager.CurrentVersion?.ToString()
        ?? Assembly.GetExecutingAssembly().GetName().Version?.ToString(3)
        ?? "0.0.0";

    public bool IsInstalled => _updateManager.IsInstalled;

    public bool UpdatePending => _updateManager.UpdatePendingRestart is not null;

    /// <summary>
    /// Downloads a newer release when there is one and returns its version; null when not
    /// installed, nothing is newer, or the check fails.
    /// </summary>
    public async Task<string?> CheckInBackgroundAsync()
    {
        if (!IsInstalled)
        {
            Log.Information("Update check dilewati: aplikasi tidak dipasang lewat installer");
            return null;
        }

        try
        {
            var update = await _updateManager.CheckForUpdatesAsync();
            if (update is null)
            {
                Log.Information("Tidak ada update baru");
                return null;
            }

            await _updateManager.DownloadUpdatesAsync(update);
            var version = update.TargetFullRelease.Version.ToString();
            Log.Information("Update {Version} terunduh dan menunggu restart", version);
            UpdateStaged?.Invoke(version);
            return version;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Update check gagal");
            return null;
        }
    }

    public void ApplyAndRestart()
    {
        var pending = _updateManager.UpdatePendingRestart;
        if (pending is null)
        {
            Log.Information("Tidak ada update yang menunggu restart");
            return;
        }

        Log.Information("Memasang update {Version} dan restart", pending.Version);
        _updateManager.ApplyUpdatesAndRestart(pending);
    }
}
