using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Serilog;

namespace LiveAIHost.Services;

/// <summary>
/// Manages Python backend process lifecycle (start/stop/restart).
/// </summary>
public class BackendProcessManager : IBackendProcessManager
{
    /// <summary>
    /// One backend process per instance; _isRunning turns true only after the health check passes.
    /// </summary>
    private Process? _backendProcess;
    private bool _isRunning;
    private bool _killOnExitHooked;
    private readonly string _backendPath;
    private readonly string _pythonPath;

    // Default timeout for graceful shutdown (seconds)
    private const int DEFAULT_TIMEOUT = 10;

    /// <summary>
    /// Get whether backend is currently running.
    /// </summary>
    public bool IsRunning => _isRunning;

    /// <summary>
    /// Get current backend status string.
    /// </summary>
    public string BackendStatus
    {
        get
        {
            if (!_isRunning)
                return "Stopped";
            return "Running";
        }
    }

    public BackendProcessManager()
    {
        _backendPath = GetBackendPath();
        _pythonPath = GetPythonPath();
        Log.Information("Backend path: " + _backendPath);
        Log.Information("Python path: " + _pythonPath);
    }

    /// <summary>
    /// Start the Python backend process.
    /// </summary>
    public async Task<bool> StartBackendAsync()
    {
        try
        {
            // A second start while running does nothing and reports success.
            if (_isRunning)
            {
                Log.Warning("Backend already running");
                return true;
            }

            if (!File.Exists(_backendPath))
            {
                Log.Error("Backend main.py not found at " + _backendPath);
                return false;
            }

            // Sapu backend yatim (dari run sebelumnya yg ditinggal) sebelum spawn baru
            KillStaleBackends();

            // Stale backends were just cleared, so port 8000 is free for this process.
            Log.Information("Starting backend process...");

            // Create process start info
            var startInfo = new ProcessStartInfo
            {
                FileName = _pythonPath,
                Arguments = $"\"{_backendPath}\"",
                WorkingDirectory = Path.GetDirectoryName(_backendPath) ?? string.Empty,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            };

            _backendProcess = new Process { StartInfo = startInfo, EnableRaisingEvents = true };

            // A backend that ends by itself (a crash) no longer counts as running, so the next
            // start spawns a new one. An older process ending late leaves a newer one's flag alone.
            var process = _backendProcess;
            _backendProcess.Exited += (_, _) =>
            {
                if (_backendProcess == process)
                    _isRunning = false;
            };

            // Attach output handlers
            _backendProcess.OutputDataReceived += (sender, e) =>
            {
                if (!string.IsNullOrEmpty(e.Data))
                    Log.Information($"[Backend] {e.Data}");
            };

            _backendProcess.ErrorDataReceived += (sender, e) =>
            {
                if (!string.IsNullOrEmpty(e.Data))
                    Log.Error($"[Backend] {e.Data}");
            };

            // Start the process
            _backendProcess.Start();

            // Pastikan backend ikut mati kalau app ter-kill paksa (Kill Switch / X)
            if (!_killOnExitHooked)
            {
                _killOnExitHooked = true;
                System.AppDomain.CurrentDomain.ProcessExit += (_, _) =>
                {
                    // Hooked once: it reads the field at exit time, so it targets whichever
                    // process is current then. Any error here is ignored.
                    try { if (!_backendProcess.HasExited) _backendProcess.Kill(entireProcessTree: true); } catch { }
                };
            }
            // Reading starts only here. Both redirected pipes are drained, so the backend does not
            // block on a full output buffer.
            _backendProcess.BeginOutputReadLine();
            _backendProcess.BeginErrorReadLine();

            // Tunggu healthcheck sampai 60 detik. Kalau backend GAGAL startup,
            // app tidak boleh kelihatan "sukses" — gagal healthcheck → hard fail.
            if (!await WaitForBackendReadyAsync(60000))
            {
                Log.Error("Backend tidak sehat dalam 60 detik");
                // Kills the unhealthy process tree and releases it. _isRunning stays false, so
                // StopBackendAsync treats the backend as not running.
                try { _backendProcess.Kill(entireProcessTree: true); } catch { }
                _backendProcess.Dispose();
                _backendProcess = null;
                _isRunning = false;
                return false;
            }

            _isRunning = true;
            Log.Information("Backend started successfully");
            return true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to start backend");
            _isRunning = false;
            return false;
        }
    }

    /// <summary>
    /// Stop the Python backend gracefully.
    /// </summary>
    /// <param name="timeoutSeconds">Timeout for graceful shutdown in seconds. Default 10s.</param>
    public async Task StopBackendAsync(int timeoutSeconds = DEFAULT_TIMEOUT)
    {
        try
        {
            // There is nothing to stop unless a start passed its health check.
            if (!_isRunning || _backendProcess == null)
            {
                Log.Information("Backend not running");
                return;
            }

            Log.Information($"Stopping backend (timeout: {timeoutSeconds}s)...");

            // Waits up to timeoutSeconds for the process to end on its own (10 → 10000 ms), then
            // kills the whole tree. The wait is awaited, so the caller's thread is not held.
            if (!_backendProcess.HasExited)
            {
                // Wait for process to exit with timeout
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
                var exitSignal = await _backendProcess.WaitForExitAsync(timeout.Token).ContinueWith(t => t.IsCompletedSuccessfully);
                if (!exitSignal)
                {
                    Log.Warning("Backend did not exit gracefully, force-killing...");
                    // Force kill if timeout
                    _backendProcess.Kill(entireProcessTree: true);
                }
            }

            // The field is cleared so the next start builds a fresh Process.
            _backendProcess.Dispose();
            _backendProcess = null;
            _isRunning = false;
            Log.Information("Backend stopped");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error stopping backend");
            _isRunning = false;
        }
    }

    /// <summary>
    /// Restart the Python backend (stop + start).
    /// </summary>
    public async Task<bool> RestartBackendAsync(int timeoutSeconds = DEFAULT_TIMEOUT)
    {
        Log.Information("Backend restart requested (stop + start)");
        await StopBackendAsync(timeoutSeconds);
        await Task.Delay(500); // Brief delay between stop and start
        return await StartBackendAsync();
    }

    /// <summary>
    /// Poll the backend health endpoint until it responds or timeout elapses.
    /// </summary>
    private async Task<bool> WaitForBackendReadyAsync(int timeoutMs)
    {
        // Each attempt uses a new client with a 1 s timeout plus a 100 ms pause, so a hanging
        // backend gets about 54 attempts in 60 s. The last attempt may start just before the limit
        // and end up to 1 s past it.
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < timeoutMs)
        {
            try
            {
                using var client = new System.Net.Http.HttpClient
                {
                    Timeout = TimeSpan.FromSeconds(1)
                };
                var response = await client.GetAsync("http://127.0.0.1:8000/health");
                if (response.IsSuccessStatusCode)
                {
                    Log.Information("Backend health check passed");
                    return true;
                }
            }
            catch
            {
                // Backend belum siap, lanjut polling
            }
            await Task.Delay(100);
        }

        Log.Warning("Backend health check timeout");
        return false;
    }

    /// <summary>
    /// Bunuh proses python backend PROJECT INI yang masih hidup (mis. ditinggal
    /// run sebelumnya) supaya port 8000 kosong untuk backend baru.
    /// </summary>
    private static void KillStaleBackends()
    {
        // Matches only processes named "python" whose executable path contains "LiveAIHost". Other
        // Python processes are left alone.
        foreach (var proc in Process.GetProcessesByName("python"))
        {
            try
            {
                var path = proc.MainModule?.FileName ?? string.Empty;
                if (path.Contains("LiveAIHost", StringComparison.OrdinalIgnoreCase))
                {
                    Log.Warning($"Kill backend yatim pid={proc.Id}");
                    proc.Kill(entireProcessTree: true);
                    // Waits up to 3 s per killed process so the port can be released before the
                    // new spawn.
                    proc.WaitForExit(3000);
                }
            }
            catch { /* akses ditolak / proses sudah mati */ }
        }
    }

    /// <summary>
    /// Get backend main.py path.
    /// </summary>
    private static string GetBackendPath()
    {
        // Look for backend in app folder
        var appPath = AppContext.BaseDirectory;
        // The first existing file wins, so the bundled copy beats the other candidates. If none
        // exists, the bundle path is returned anyway and StartBackendAsync fails its File.Exists
        // check.
        var candidates = new[]
        {
            // Installer bundle: backend ikut di-bundle → ikut versi app
            Path.Combine(appPath, "Backend", "main.py"),
            // Development override path (absolute) - supaya backend yg diubah jalan
            @"C:\Users\prironex\LiveAIHost.Backend\main.py",
            Path.Combine(appPath, "..", "..", "Backend", "main.py"),
            Path.Combine(appPath, "..", "LiveAIHost.Backend", "main.py"),
        };

        foreach (var candidate in candidates)
        {
            var fullPath = Path.GetFullPath(candidate);
            if (File.Exists(fullPath))
                return fullPath;
        }

        // Default to relative path in app folder
        return Path.Combine(appPath, "Backend", "main.py");
    }

    /// <summary>
    /// Get Python executable path.
    /// </summary>
    private static string GetPythonPath()
    {
        // Check if bundled Python exists
        var appPath = AppContext.BaseDirectory;
        // Lookup order is the bundled python\python.exe, then the first PATH directory holding
        // python.exe, then the bare name for Process.Start to resolve.
        var bundledPython = Path.Combine(appPath, "python", "python.exe");
        
        if (File.Exists(bundledPython))
            return bundledPython;

        // Check PATH for Python
        var pathEnv = Environment.GetEnvironmentVariable("PATH");
        if (!string.IsNullOrEmpty(pathEnv))
        {
            // An empty PATH entry combines to a plain "python.exe", which is checked against the
            // current directory.
            var pythonPath = pathEnv.Split(Path.PathSeparator)
                .Select(p => Path.Combine(p, "python.exe"))
                .FirstOrDefault(File.Exists);

            if (pythonPath != null)
                return pythonPath;
        }

        // Default to python in PATH
        return "python.exe";
    }
}
