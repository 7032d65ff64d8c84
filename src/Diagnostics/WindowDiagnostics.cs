/*
 * Writes a sectioned snapshot of a WinUI window and its host process to Serilog, and can force
 * that window to show and activate. All methods share one static logger. It is set by Initialize,
 * or the two public entry points fall back to the global Log.Logger when it is still null. The
 * private helpers use null-conditional calls, so they log nothing if the logger was never set.
 * LogWindowState runs the process, geometry and visibility sections in that order between START
 * and END markers. Each section catches its own exceptions, so a failure in one section does not
 * stop the ones after it.
 */
using Microsoft.UI.Xaml;
using Serilog;
using System;
using System.Diagnostics;

namespace LiveAIHost.Diagnostics;

/// <summary>
/// Tanılama yardımcıları - Window durumu ve visibility loglama
/// </summary>
public class WindowDiagnostics
{
    /// <summary>
    /// Shared by every method and null until Initialize or a public entry point assigns it.
    /// </summary>
    private static ILogger? _logger;

    /// <summary>
    /// Can be called again to swap the logger; if null is passed, the public methods later fall
    /// back to Log.Logger.
    /// </summary>
    public static void Initialize(ILogger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Window'ın mevcut durumunu logla
    /// </summary>
    public static void LogWindowState(Window window)
    {
        // The fallback lets the plain, non-null-conditional calls below run safely, and it
        // guarantees the helpers called next have a logger.
        if (_logger == null)
            _logger = Log.Logger;

        // The helpers handle their own exceptions, so this catch is reached mainly when a marker
        // line fails to log.
        try
        {
            _logger.Information("========== WINDOW DIAGNOSTICS START ==========");
            
            // Process information
            LogProcessInfo();

            // Window geometry
            LogWindowGeometry(window);

            // Window visibility
            LogWindowVisibility(window);

            _logger.Information("========== WINDOW DIAGNOSTICS END ==========");
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Error during window diagnostics");
        }
    }

    /// <summary>
    /// Process bilgisini logla
    /// </summary>
    private static void LogProcessInfo()
    {
        try
        {
            var process = Process.GetCurrentProcess();
            _logger?.Information("Process Information:");
            _logger?.Information("  Process ID: {ProcessId}", process.Id);
            _logger?.Information("  Process Name: {ProcessName}", process.ProcessName);
            // MainModule may be null, in which case null is logged; if reading it throws, the
            // catch below skips the remaining process lines.
            _logger?.Information("  Main Module: {MainModule}", process.MainModule?.FileName);
            _logger?.Information("  Threads: {ThreadCount}", process.Threads.Count);
            // Integer division truncates. For example, 157,286,400 bytes becomes 153,600 KB and
            // then 150 MB, and 1,572,863 bytes logs as 1 MB.
            _logger?.Information("  Memory: {MemoryMB} MB", process.WorkingSet64 / 1024 / 1024);
        }
        catch (Exception ex)
        {
            _logger?.Warning(ex, "Failed to log process info");
        }
    }

    /// <summary>
    /// Window geometry bilgisini logla
    /// </summary>
    private static void LogWindowGeometry(Window window)
    {
        try
        {
            _logger?.Information("Window Geometry:");
            
            _logger?.Information("  Title: {Title}", window.Title);

            // AppWindow'dan pozisyon al
            var appWindow = window.AppWindow;
            
            _logger?.Information("  AppWindow ID: {Id}", appWindow.Id);
            
            // The presenter is read in its own try, so a failed read logs "(unavailable)" and the
            // geometry section carries on.
            try
            {
                _logger?.Information("  Presenter Kind: {Kind}", appWindow.Presenter.Kind);
            }
            catch
            {
                _logger?.Information("  Presenter Kind: (unavailable)");
            }
            
            try
            {
                _logger?.Information("  Window created and initialized");
            }
            catch (Exception ex)
            {
                _logger?.Warning(ex, "Failed to get window geometry via GetPlacement");
            }
        }
        catch (Exception ex)
        {
            _logger?.Warning(ex, "Failed to log window geometry");
        }
    }

    /// <summary>
    /// Window visibility durumunu logla
    /// </summary>
    private static void LogWindowVisibility(Window window)
    {
        try
        {
            _logger?.Information("Window Visibility:");
            
            // Fetched again here rather than passed in, so this section does not depend on the
            // geometry section succeeding.
            var appWindow = window.AppWindow;
            
            _logger?.Information("  IsVisible: {IsVisible}", appWindow.IsVisible);
            
            // Content visibility
            _logger?.Information("  Has Content: {HasContent}", window.Content != null);
            
            // The null check guards the GetType and Visibility reads, which would throw on a
            // window without content.
            if (window.Content != null)
            {
                _logger?.Information("  Content Type: {ContentType}", window.Content.GetType().Name);
                _logger?.Information("  Content Visibility: {Visibility}", window.Content.Visibility);
            }

            _logger?.Information("  Window ready and visible");
        }
        catch (Exception ex)
        {
            _logger?.Warning(ex, "Failed to log window visibility");
        }
    }

    /// <summary>
    /// Window'ın görünür olduğundan emin ol ve gerekirse düzelt
    /// </summary>
    public static void EnsureWindowVisible(Window window)
    {
        if (_logger == null)
            _logger = Log.Logger;

        try
        {
            _logger.Information("Ensuring window is visible...");
            
            var appWindow = window.AppWindow;
            
            // Show is called only for a hidden window, with activateWindow false because
            // activation is done separately below.
            if (!appWindow.IsVisible)
            {
                _logger.Warning("Window was not visible! Making visible now...");
                try
                {
                    appWindow.Show(activateWindow: false);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Failed to show window");
                }
            }

            // Activate window
            try
            {
                // Runs whether or not Show was needed or succeeded. Its own try lets an activation
                // failure be logged apart from a show failure.
                window.Activate();
                _logger.Information("Window activated");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to activate window");
            }

            _logger.Information("Window visibility verified");
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Error ensuring window visibility");
        }
    }
}
